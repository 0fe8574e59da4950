/*
 * A single-line button styled for toolbars that does not take focus.
 */
using Topten.GuiKit;

namespace Obvolio
{
    public class ToolbarTextButton : Button
    {
        public ToolbarTextButton(string text) : base(text)
        {
            ThemeClass = "ToolbarTextButton";
            TakesFocus = false;
            MaxLines = 1;
        }
    }
}
