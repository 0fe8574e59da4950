using System;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio
{
    // A replacement for TabControl.  
    public class TabBar : BarLayout
    {
        #region ThemeData

        private ThemeData _themeData;

        private class ThemeData
        {
            public IDrawable Background;
            public Color BorderColor = Color.White;
        }

        #endregion

        // Constructor
        public TabBar()
        {
            ThemeClass = "TabBar";
            Width = AutoSize.Fill;
            Height = AutoSize.WrapContent;
            Gravity = Gravity.Left | Gravity.Top;
        }

        public Action<Button, bool> SelectedTabChanged;
        protected virtual void OnSelectedTabChanged(Button button, bool byUser)
        {
            if (SelectedTabChanged != null)
                SelectedTabChanged(button, byUser);
        }

        // Find a tab of a specific type
        public Button FindTabOfType<T>()
        {
            foreach (Button button in SubViews.OfType<Button>())
            {
                // Matches on the type of the tab's content view, not of the button. The first
                // match in subview order wins.
                if (button.ContentView != null && button.ContentView is T)
                    return button;
            }
            return null;
        }

        // Handle double click to fire DoubleClick event
        protected override void OnTouch(Touch touch)
        {
            // Reacts only to taps on the bar itself or its layout containers, so a double click on
            // a tab does not fire DoubleClick.
            if (touch.TargetView == this || (touch.TargetView is LayoutContainer))
            {
                if (touch.IsPrimary && touch.TapCount == 2)
                {
                    // The double tap is ended here so it does not go on to act as a plain tap.
                    touch.Update(TouchState.Ended);

                    if (DoubleClick != null)
                        DoubleClick();
                }
            }

            base.OnTouch(touch);
        }

        /// <summary>
        /// Get/Set the index of the current selected tab
        /// </summary>
        public int SelectedTabIndex
        {
            get
            {
                return AllSubViews(false).OfType<Button>().IndexWhere(x => x.StateSelected);
            }
            set
            {
                // Get the button at the requested index
                var tabs = AllSubViews(false).OfType<Button>().ToList();
                // An index out of range falls back to the first tab. With no tabs at all, nothing
                // is selected.
                if (tabs.Count == 0)
                    return;
                if (value < 0 || value >= tabs.Count)
                    value = 0;
                var button = tabs[value];

                // Bit cheesy - but if button is visible, select it
                if (button != null && !button.Gone)
                {
                    SelectedTab = button;
                }

                //  Hmmm.. button is not visible, best try the first
                else if (SelectedTabIndex < 0)
                {
                    SelectedTab = tabs.FirstOrDefault(x => !x.Gone);
                }
            }
        }

        public void SetSelectedTab(Button value, bool byUser)
        {
            if (SelectedTab == value)
                return;

            // Ignore attempts to change to disabled tabs
            if (value.Gone)
                return;

            // Set the selected tab
            foreach (var b in AllSubViews(false).OfType<Button>())
                b.StateSelected = b == value;
            
            // Notify
            OnSelectedTabChanged(value, byUser);
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();

            _themeData = GetThemeClass<ThemeData>();
            Background = _themeData.Background;

            // Content views of tabs that are not showing are not in the view tree, so they are
            // themed here. That way they are styled when they are shown later.
            foreach (var c in AllSubViews(false).OfType<Button>().Select(x=>x.ContentView).Where(x=>x.Superview==null))
            {
                c.LoadTheme(Theme);
            }
        }

        // Get the currently selected tab
        public Button SelectedTab
        {
            // SingleOrDefault throws if more than one tab is marked selected. SetSelectedTab keeps
            // at most one marked.
            get { return AllSubViews(false).OfType<Button>().SingleOrDefault((x) => x.StateSelected); }
            // A change counts as made by the user when the surrounding view has focus. This needs
            // a superview.
            set { SetSelectedTab(value, Superview.ActiveFocusPresence!=Presence.None); }
        }

        public class ButtonBase : Topten.GuiKit.Button
        {
            public ButtonBase(string text) : base(text)
            {
                DrawPadding = new EdgeInsets(1, 0, 1, 0);
                Height = AutoSize.Fill;
                Gravity = Gravity.Left | Gravity.Top;
                TakesFocus = false;
                MinWidth = 10;
                MaxLines = 1;
            }
        }

        public class EjectButton : ButtonBase
        {
            public EjectButton() : base("")
            {
                ThemeClass = ".EjectButton";
                DrawPadding = null;
            }

            // Instead of the default of hiding the contentView, we'll just hide the text
            protected override void OnGeometryChanged(GeometryFlag flags)
            {
                // Narrow eject buttons hide their text and skip the base geometry handling, so the
                // icon stays visible.
                if (ContentBounds.Width < 50)
                {
                    ControlState |= ControlState.TextHidden;
                    return;
                }
                else
                {
                    ControlState &= ~ControlState.TextHidden;
                }

                base.OnGeometryChanged(flags);
            }

        }

        public class Button : ButtonBase
        {
            public Button(string text, View contentView) : base(text)
            {
                ThemeClass = ".Tab";
                _contentView = contentView;
            }

            // The content view for this item
            View _contentView;
            public View ContentView
            {
                get { return _contentView; }
            }

            public override void OnClick()
            {
                // The button's direct parent is a layout container, so the search for the bar
                // starts from there.
                var tabBar = Superview.SuperviewOfType<TabBar>();
                if (tabBar == null)
                {
                    base.OnClick();
                    return;
                }

                tabBar.SetSelectedTab(this, true);
            }
        }

        public Action DoubleClick;
    }
}
