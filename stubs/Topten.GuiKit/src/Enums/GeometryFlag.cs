// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>What changed in a view's geometry.</summary>
    [Flags]
    public enum GeometryFlag
    {
        None = 0,
        Bounds = 1,
        ContentBounds = 2,
        Position = 4,
        AnySize = Bounds | ContentBounds,
    }
}
