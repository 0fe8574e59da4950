/*
 * A 1-unit-wide toolbar divider that draws only the background taken from its theme class.
 */
using Topten.GuiKit;

namespace Obvolio
{
    public class ToolbarSeparator : View
    {
        class ThemeData
        {
            public IDrawable Background;
        }

        public ToolbarSeparator()
        {
            ThemeClass = "ToolbarSeparator";
            Width = 1;
            Height = -1;
            Margins = new EdgeInsets(3, 3);
        }

        /// <summary>
        /// The background is reapplied each time the theme loads, so a theme change restyles the
        /// divider.
        /// </summary>
        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            var data = GetThemeClass<ThemeData>();
            Background = data.Background;
        }

        /// <summary>
        /// Gives accessibility clients a peer whose GetControlType reports Separator, so the
        /// divider is exposed with that control type.
        /// </summary>
        protected override AutomationPeerView OnCreateAutomationPeer()
        {
            return new AutomationToolbarSeparator(this);
        }

        class AutomationToolbarSeparator : AutomationPeerView<ToolbarSeparator>
        {
            public AutomationToolbarSeparator(ToolbarSeparator owner) : base(owner)
            {
            }

            protected override AutomationControlType GetControlType()
            {
                return AutomationControlType.Separator;
            }
        }
    }
}
