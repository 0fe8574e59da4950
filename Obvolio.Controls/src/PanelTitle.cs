/*
 * Builds a horizontal title bar from a text button and a 22×22 menu button, neither of which takes
 * focus. Every public property forwards to one of those two buttons. The text and the title action
 * go to the first button. The menu action, tooltip and visibility go to the second.
 */
using System;
using Topten.GuiKit;

namespace Obvolio
{
    public class PanelTitle : LinearLayout
    {
        public PanelTitle() : base(Orientation.Horizontal)
        {
            ThemeClass = "PanelTitle";
            Height = -2;
            // The minimum height equals the menu button's 22, so the bar never becomes shorter
            // than that button.
            MinHeight = 22;

            // The title is listed first, so it comes before the menu button in the horizontal run.
            InitSubViews = new View[]
            {
                _title = new Button("")
                {
                    ThemeClass = ".TitleText",
                    Width = -1,
                    Height = -1,
                    MaxLines = 1,
                    TakesFocus = false,
                },

                _menuButton = new Button("")
                {
                    ThemeClass= ".MenuButton",
                    Width = 22,
                    Height = 22,
                    TakesFocus = false,
                },
            };
        }

        Button _title;
        Button _menuButton;

        /// <summary>
        /// The action is stored in the menu button's TrackPopup, the same slot that TitleClick uses
        /// on the title button.
        /// </summary>
        public Action MenuClick
        {
            get { return _menuButton.TrackPopup; }
            set { _menuButton.TrackPopup=value; }
        }
        /// <summary>
        /// The tooltip is set on the menu button only; nothing here gives the title a tooltip.
        /// </summary>
        public TooltipInfo TooltipInfo
        {
            get { return _menuButton.TooltipInfo; }
            set { _menuButton.TooltipInfo=value; }
        }

        public string Text
        {
            get { return _title.Text; }
            set { _title.Text=value; }
        }

        public Action TitleClick
        {
            get { return _title.TrackPopup; }
            set { _title.TrackPopup=value; }
        }

        /// <summary>
        /// This maps onto Gone inverted, so true shows the menu button and false removes it from
        /// the layout.
        /// </summary>
        public bool HasMenuButton
        {
            get { return !_menuButton.Gone; }
            set { _menuButton.Gone = !value; }
        }

        public Button MenuButton
        {
            get { return _menuButton; }
        }
    }
}
