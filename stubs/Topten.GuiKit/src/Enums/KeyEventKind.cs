// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    public enum KeyEventKind
    {
        KeyDown,
        Down = KeyDown,
        KeyUp,
        Character,
    }
}
