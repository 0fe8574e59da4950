/*
 * A 22 by 22 untitled button whose appearance comes entirely from the theme class name passed in.
 */
using Topten.GuiKit;


namespace Obvolio
{
    public class SymbolButton : Topten.GuiKit.Button
    {
        public SymbolButton(string themeName) : base("")
        {
            ThemeClass = themeName;
            Width = 22;
            Height = 22;
        }
    }
}
