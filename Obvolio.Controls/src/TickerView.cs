using System;
using System.Collections.Generic;
using Topten.GuiKit;
using static Topten.GuiKit.VirtualList;

namespace Obvolio
{
    /// <summary> A scrolling view that centers a virtual list horizontally </summary>
    ///
    /// <remarks>
    /// All the items in the list must be of the same size to this only works
    /// well with square buttons.
    /// </remarks>

    public class TickerView : ScrollView
    {
        public TickerView()
        {
            Height = -2;
            Width = -1;
            TakesFocus = true;
            ThemeClass = "TickerView";
            HorizontalScrollBarStyle = ScrollBarStyle.None;
            VerticalScrollBarStyle = ScrollBarStyle.None;
            HorizontalMouseWheel = true;

            ContentView = _list = new VirtualList()
            {
                HighlightSingleSelection = false,
            };
            _list.ListLayout = new VirtualListHorizonalLayout()
            {
                Spacing = 10,
                Centered = true,
            };

            _list.SelectionChanged += OnListSelectionDidChange;
            _list.SelectionGestureFinished += OnListSelectionDidChange;
        }

        protected override bool OnShouldUseThemeClassAsOuterClass()
        {
            return true;
        }

        /// <summary>
        /// DetectDeletion lets the list adjust or clear this cursor when its item is removed. -1
        /// means no auto home item.
        /// </summary>
        Cursor _autoHomeItem = new Cursor()
        {
            DetectDeletion = true,
            Item = -1,
        };

        VirtualList _list;
        View _placeholderView;
        Timer _autoHomeTimer;

        /// <summary> Gets the virtual list </summary>
        public VirtualList List => _list;

        /// <summary> Gets or sets the view to use when there are no items in the list </summary>
        public View PlaceholderView { get => _placeholderView; set => _placeholderView = value; }

        /// <summary> Specifies if a delayed auto home should be initiated if the ticker loses focus </summary>
        public bool AutoHomeOnLostFocus
        {
            get => _autoHomeOnLostFocus;
            set
            {
                _autoHomeOnLostFocus = value;
                if (_autoHomeOnLostFocus)
                    DelayedAutoHome();
            }
        }
        bool _autoHomeOnLostFocus = true;

        public void AnimateToItem(int item, bool animated)
        {
            if (item < 0)
                return;

            var itemRect = _list.GetItemRect(item);
            var visibleRect = _list.VisibleBounds;
            // Shifts the content so the item's centre lands on the visible centre. For example,
            // with offset 0, visible centre 200 and item centre 350, the new X is -150.
            var newX = _list.ContentOffset.X + visibleRect.Center.X - itemRect.Center.X;
            var newOffset = new Vector(newX, _list.ContentOffset.Y);
            if (animated)
                AnimatedScrollTo(newOffset);
            else
                _list.ContentOffset = newOffset;
        }

        public int AutoHomeItem
        {
            get
            {
                return _autoHomeItem.Item;
            }
            set
            {
                // The cursor is registered with the list only the first time, while it still holds
                // -1.
                if (_autoHomeItem.Item == -1)
                {
                    _list.Cursors.Add(_autoHomeItem);
                }
                _autoHomeItem.Item = value;
                // Refreshes the placeholder swap and the checked state of every active view so
                // that only the home item shows as checked.
                UpdateViewState();
            }
        }

        public int SelectedItem
        {
            get
            {
                // Note: this returns the same as AutoHomeItem, at the moment
                // the distinction is artificial. However, maybe in a future version
                // AutoHomeItem might be expanded to not strictly mean the same as the
                // selected item.
                return _autoHomeItem.Item;
            }
            set
            {
                // Updates the home item, makes it current and scrolls it to the centre.
                AutoHomeItem = value;
                List.MoveCurrentItem(value, SelectMode.None, true, true);
                AnimateToItem(AutoHomeItem, true);
            }
        }

        protected void UpdateViewState()
        {
            // With no items, the placeholder replaces the list as content.
            if (_list.Provider.GetItemCount() == 0)
            {
                ContentView = _placeholderView;
            }
            else
            {
                ContentView = _list;
            }

            foreach (var v in List.GetActiveViews())
            {
                if (v.Index == AutoHomeItem)
                {
                    v.View.StateChecked = true;
                }
                else
                {
                    v.View.StateChecked = false;
                }
            }
        }

        // Selection changed
        void OnListSelectionDidChange()
        {
            // We try to ignore selection changes while dragging in gridviews
            // * Currently only works for single gesture selection though.
            if (_list.IsGestureActive)
                return;

            AnimateToItem(_list.CurrentItem, true);
            DelayedAutoHome();
        }

        // Auto home
        void DelayedAutoHome()
        {
            // One timer is shared. Restarting it pushes the auto home back by another 6 units on
            // each new selection or scroll. The callback disposes and clears it before homing so a
            // later call starts fresh.
            if (_autoHomeTimer == null)
            {
                _autoHomeTimer = new Timer(6, t => {
                    _autoHomeTimer.Dispose();
                    _autoHomeTimer = null;
                    AutoHome();
                });
            }
            _autoHomeTimer.Restart();
        }

        protected override void OnSuperVisibilityChanged()
        {
            // The current item is reset to the home item only when the home item is within range.
            if (AutoHomeItem!=_list.CurrentItem && AutoHomeItem >= 0 && AutoHomeItem < _list.Provider.GetItemCount())
                _list.MoveCurrentItem(AutoHomeItem, SelectMode.None, false, true);
            base.OnSuperVisibilityChanged();
        }

        void AutoHome()
        {
            if (AutoHomeItem!=_list.CurrentItem && AutoHomeItem >= 0 && AutoHomeItem < _list.Provider.GetItemCount())
                _list.MoveCurrentItem(AutoHomeItem, SelectMode.None, false, true);
            AnimateToItem(AutoHomeItem, true);
        }

        // Give focus to the list
        protected override View FindViewToTakeFocus()
        {
            if (_list.Superview != null )
                return _list;
            else
                return this;
        }

        // Auto home on lost focus
        protected override void OnFocusPresenceChanged()
        {
            base.OnFocusPresenceChanged();
            // Losing focus entirely returns immediately rather than waiting for the timer.
            if (ActiveFocusPresence==Presence.None)
            {
                AutoHome();
            }
        }

        // Delayed home on user scroll
        protected override void OnUserScrollStarted()
        {
            // Cancel auto home timer
            if (_autoHomeTimer != null)
            {
                _autoHomeTimer.Dispose();
                _autoHomeTimer = null;
            }
            base.OnScrollStarted();
        }

        protected override void OnUserScrollFinished()
        {
            // Restart the delayed auto home timer
            DelayedAutoHome();
            base.OnScrollFinished();
        }
    }
}
