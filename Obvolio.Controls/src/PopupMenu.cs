/*
 * A generic popup menu that lists items of T in a virtual list inside a themed background, with an
 * optional title above and an accessory area below. A nested Provider holds the items and calls
 * back into the menu for each row view. Row text comes from FormatItem, or from ToString when
 * FormatItem is unset. A selection gesture or Return goes to OnItemClicked, which ends tracking
 * and passes the item to ClickItem; Left or Right ends tracking without choosing. Before opening,
 * the menu picks a placement from the anchor gravity, makes the first item current if none is, and
 * recomputes the list width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio
{
    public class PopupMenu<T> : PopupWindow
    {
        public PopupMenu(string title = null)
            : base(false)
        {
            ThemeScope = "PopupMenu";
            Transparent=true;

            // The view tree is a background holding a vertical stack. The stack contains the
            // title, a horizontal container (a scroll view with the list, followed by any side
            // panel) and the accessory container.
            var bg = new PopupBackgroundView()
            {
                ContentView = _vContainer = new LinearLayout(Orientation.Vertical)
                {
                    Width = -1,
                    Height = -1,
                    InitSubViews = new View[]
                    {
                        _title = new TextView()
                        {
                            ThemeClass = "Title",
                            Text = title ?? "",
                            Gone = (title==null),
                            Width = -1,
                        },

                        _hContainer = new LinearLayout(Orientation.Horizontal)
                        {
                            ThemeClass = "Container",
                            Width = -1,
                            Height = -1,
                            InitSubViews = new View[]
                            {
                                new ScrollView()
                                {
                                    ContentView = _list = new ListView()
                                }
                                .Also(x=>_scrollView = x)
                            },

                        },

                        _accessoryContainer = new AccessoryContainer()
                    },

                }
            };

            Content = bg;

            // Items reads through this provider, and row views come back through GetItemView.
            _list.Provider = _provider = new Provider(this);

            var hLayout = _list.ListLayout as VirtualListVerticalLayout;
            // The content width is computed here and again when the menu opens, so items added
            // before opening are measured.
            hLayout.ContentWidth = hLayout.CalculateWidth();
        }

        public VirtualList List => _list;

        public Func<T, string> FormatItem { get; set; }

        public Action<T> ClickItem { get; set; }

        public IList<T> Items => _provider.Items;

        /// <summary>
        /// This property is write-only: each assignment appends to the existing items and does not
        /// replace them.
        /// </summary>
        public IEnumerable<T> LoadItems
        {
            set
            {
                Items.AddRange(value);
            }
        }

        public Action<T, ItemView> FormatItemView;

        /// <summary>
        /// Rows are reusable ItemViews. Their text comes from OnFormatItem, and FormatItemView can
        /// then restyle each view.
        /// </summary>
        protected virtual View GetItemView(T item)
        {
            var view = _list.CreateReusableView<ItemView>();
            view.Text = OnFormatItem(item);
            FormatItemView?.Invoke(item, view);
            return view;
        }


        TextView _title;
        LinearLayout _vContainer;
        LinearLayout _hContainer;

        public string Title
        {
            get { return _title.Text; }
            // A null value hides the title row, while an empty string keeps the row visible but
            // blank.
            set
            {
                _title.Text = value ?? "";
                _title.Gone = value==null;
            }
        }

        public T SelectedItem
        {
            // Both SelectedItem and SelectedIndex map onto the list's current item. An item that
            // is not in Items gives IndexOf -1.
            get
            {
                if (SelectedIndex >= 0)
                    return Items[SelectedIndex];

                return default;
            }
            set
            {
                SelectedIndex = Items.IndexOf(value);
            }
        }

        public int SelectedIndex
        {
            get
            {
                return _list.CurrentItem;
            }
            set
            {
                _list.MoveCurrentItem(value, SelectMode.None, true, true);
            }
        }

        View _accessoryView;
        public View AccessoryView
        {
            get
            {
                return _accessoryView;
            }
            // The previous view is detached before the new one is added. The container stays
            // hidden whenever no view is set.
            set
            {
                _accessoryView?.RemoveFromSuperview();
                _accessoryView = value;
                if (_accessoryView!=null)
                    _accessoryContainer.SubViews.Add(_accessoryView);

                _accessoryContainer.Gone = _accessoryView==null;
            }
        }

        View _sidePanel;
        public View SidePanel
        {
            get
            {
                return _sidePanel;
            }
            // The panel is appended after the scroll view in the horizontal container. Unlike
            // AccessoryView, no container is shown or hidden here.
            set
            {
                _sidePanel?.RemoveFromSuperview();
                _sidePanel = value;
                if (_sidePanel!=null)
                    _hContainer.SubViews.Add(_sidePanel);
            }
        }


        /// <summary>
        /// Out-of-range indexes, such as -1 when nothing is current, are ignored. Tracking ends
        /// first, and only then is the item passed to ClickItem.
        /// </summary>
        protected virtual void OnItemClicked(int index)
        {
            if (index>=0 && index<Items.Count)
            {
                EndTrack();
                ClickItem?.Invoke(Items[index]);
            }
        }

        protected override void OnWillOpen()
        {
            // Placement follows the anchor's vertical gravity. A Top anchor uses the popup's
            // left-bottom point and a Bottom anchor its left-top point, both placed above or
            // below. Any other anchor shifts up by 30 and avoids covering the anchor.
            if ((AnchorPoint & Gravity.VerticalMask)==Gravity.Top)
            {
                PopupPoint = Gravity.Left | Gravity.Bottom;
                PlacementStrategy = PopupPlacementStrategy.AboveOrBelow;
            } else
            if ((AnchorPoint & Gravity.VerticalMask)==Gravity.Bottom)
            {
                PopupPoint = Gravity.Left | Gravity.Top;
                PlacementStrategy = PopupPlacementStrategy.AboveOrBelow;
            } else
            {
                AnchorOffset = new Vector(0, -30);
                PlacementStrategy = PopupPlacementStrategy.AvoidObscuringAnchor;
            }

            // In every case, the popup is not moved sideways near a screen edge.
            PlacementStrategy |= PopupPlacementStrategy.DontHorizontallyRepositionNearScreenEdge;

            // If nothing is current and at least one item exists, the first item becomes current,
            // so Return and the arrow keys have a target.
            if (_list.CurrentItem<0 && Items.Count>0)
                _list.CurrentItem = 0;

            var hLayout = _list.ListLayout as VirtualListVerticalLayout;
            hLayout.ContentWidth = hLayout.CalculateWidth();

            base.OnWillOpen();
        }

        protected override void OnDidOpen()
        {
            // This runs after opening, once a current item may have been set, and scrolls that
            // item into view.
            _list.EnsureItemVisible(_list.CurrentItem, 0);
            base.OnDidOpen();
        }

        public virtual string OnFormatItem(T item)
        {
            if (FormatItem!=null)
                return FormatItem(item);
            else
                return item.ToString();
        }


        ScrollView _scrollView;
        ListView _list;
        Provider _provider;
        FrameLayout _accessoryContainer;

        /// <summary>
        /// The list routes a finished selection gesture and Return to the owning menu's
        /// OnItemClicked. Left and Right close the menu, and other keys fall through to the base
        /// handling.
        /// </summary>
        class ListView : VirtualList
        {
            public ListView()
            {
                Width = -1;
                Height = -1;
                MinWidth=280;
                ContentInsets = new EdgeInsets(3);
            }

            protected override void OnSelectionGestureFinished(Gesture gesture)
            {
                (ContainingWindow as PopupMenu<T>).OnItemClicked(CurrentItem);
            }

            protected override void OnKey(Key key)
            {
                if (key.IsPress)
                {
                    switch (key.KeyCode)
                    {
                        case Keys.Left:
                        case Keys.Right:
                            (ContainingWindow as PopupWindow).EndTrack();
                            return;

                        case Keys.Return:
                            (ContainingWindow as PopupMenu<T>).OnItemClicked(CurrentItem);
                            return;
                    }
                }

                base.OnKey(key);
            }
        }

        /// <summary>
        /// The provider uses a row height of 22 and hands each row view back to the owning menu.
        /// </summary>
        public class Provider : VirtualListManagedProvider<T>
        {
            public Action<T> ClickItem;

            PopupMenu<T> _owner;
            public Provider(PopupMenu<T> owner)
            {
                _owner = owner;
                RowHeight = 22;
            }

            protected override View GetItemView(T item)
            {
                return _owner.GetItemView(item);
            }

            public virtual void OnClickItem(T item)
            {
                ClickItem?.Invoke(item);
            }
        }

        public class ItemView : TextView
        {
            public ItemView()
            {
                ThemeClass = "Item";
                MaxLines = 1;
            }
        }

        /// <summary>
        /// The accessory container stays hidden until AccessoryView supplies a view, and its
        /// background is taken from the theme class data.
        /// </summary>
        class AccessoryContainer : FrameLayout
        {
            public AccessoryContainer()
            {
                ThemeClass = "AccessoryContainer";
                Width = -1;
                Height = -2;
                Gone = true;
                Padding = new EdgeInsets(5);
                Gravity = Gravity.Center;
            }



            protected override void OnLoadTheme()
            {
                base.OnLoadTheme();

                var theme = GetThemeClass<ThemeData>();
                Background = theme.Background;
            }

            class ThemeData
            {
                public IDrawable Background;
            }
        }
    }
}
