// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    [Flags]
    public enum PopupPlacementStrategy
    {
        Default = 0,
        AboveOrBelow = 1,
        AvoidObscuringAnchor = 2,
        DontHorizontallyRepositionNearScreenEdge = 4,
    }
}
