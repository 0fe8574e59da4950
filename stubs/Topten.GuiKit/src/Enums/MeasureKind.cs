// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Why a view is measured.</summary>
    public enum MeasureKind
    {
        Normal,
    }
}
