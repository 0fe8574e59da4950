/*
 * A vertical layout with a TabBar at index 0 and the selected tab's content view below it. When
 * the bar reports a selection change, all views after the bar are removed and the new tab's
 * content is added. The panel selects the first tab when it becomes visible with nothing selected,
 * and Ctrl+Tab or Ctrl+Shift+Tab move between tabs. The container properties just pass through to
 * the bar.
 */
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// Panel with a tab control which contains a container for each page
    /// </summary>
    public class TabbedPanel : LinearLayout
    {
        TabBar _tabBar;

        public TabbedPanel() : base(Orientation.Vertical)
        {
            SubViews.Add(_tabBar = new TabBar());
            // Content swapping depends on this handler; tab changes made anywhere on the bar
            // arrive here.
            _tabBar.SelectedTabChanged = OnSelectedTabChanged;
        }

        public TabBar TabBar
        {
            get 
            {
                return _tabBar;
            }
        }

        public View LeftContainer
        {
            get
            {
                return _tabBar.LeftContainer;
            }
            set
            {
                _tabBar.LeftContainer = value;
            }
        }

        public View RightContainer
        {
            get
            {
                return _tabBar.RightContainer;
            }
            set
            {
                _tabBar.RightContainer = value;
            }
        }

        public View CenterContainer
        {
            get
            {
                return _tabBar.CenterContainer;
            }
            set
            {
                _tabBar.CenterContainer = value;
            }
        }

        void OnSelectedTabChanged(TabBar.Button button, bool byUser)
        {
            // Index 0 is always the tab bar added in the constructor, so removing from index 1
            // onward leaves only the bar before the new content is added.
            while (SubViews.Count > 1)
            {
                SubViews[1].RemoveFromSuperview();
            }
            SubViews.Add(button.ContentView);
            // Focus moves into the new content only when the user made the change.
            if (byUser) button.ContentView.TakeFocus(false);
            InvalidateLayout();
        }

        protected override void OnSuperVisibilityChanged()
        {
            // Makes sure a panel that becomes visible shows some content, by selecting tab 0 when
            // nothing is selected.
            if (IsSuperVisible && TabBar.SelectedTabIndex < 0)
                TabBar.SelectedTabIndex = 0;

            base.OnSuperVisibilityChanged();
        }

        protected override void OnKey(Key key)
        {
            if (key.IsPress)
            {
                if (key.KeyCode == Keyboard.TabKey)
                {
                    if (key.Modifiers.HasFlag(KeyModifier.Control))
                    {
                        // Shift reverses direction. Disabled and invisible tabs are skipped.
                        int dir = key.Modifiers.HasFlag(KeyModifier.Shift) ? -1 : 1;
                        var newTab = FindNextView(TabBar.SelectedTab, dir, x => x is TabBar.Button && !x.StateDisabled && x.Visible) as TabBar.Button;
                        if (newTab != null)
                        {
                            TabBar.SelectedTab = newTab;
                        }
                        // Ctrl+Tab is consumed even when no other tab qualifies, so it never
                        // reaches the base handler.
                        return;
                    }
                }
            }

            base.OnKey(key);
        }
    }

}
