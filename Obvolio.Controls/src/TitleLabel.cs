/*
 * A text view using the TextView_Title theme class with a 10-unit bottom margin.
 */
using Topten.GuiKit;

namespace Obvolio
{
    public class TitleLabel : TextView
    {
        public TitleLabel(string text) : base(text)
        {
            ThemeClass = "TextView_Title";
            Width = -1;
            MarginBottom = 10;
        }
    }
}
