// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Messages sent to every view of a tree (boxed as int).</summary>
    public enum Broadcasts
    {
        ThemeUpdate = 1,
    }
}
