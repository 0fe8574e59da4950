// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>How moving the current item of a list changes its selection.</summary>
    public enum SelectMode
    {
        None,
        Extend,
        Toggle,
    }
}
