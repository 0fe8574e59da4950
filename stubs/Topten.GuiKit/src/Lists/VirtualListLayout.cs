// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>How a VirtualList arranges its items.</summary>
    public abstract class VirtualListLayout
    {
        internal VirtualList List;

        /// <summary>Item rectangles (points, list content coordinates) for the given item sizes.</summary>
        internal abstract Rectangle[] Arrange(Size[] sizes, Size available);
    }
}
