// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Whether the focus (or the mouse) is on a view: absent, passive (on a descendant) or active.</summary>
    public enum Presence
    {
        None = 0,
        Gone = None,
        Absent = None,
        Passive = 1,
        Active = 2,
    }
}
