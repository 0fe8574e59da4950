// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>
    /// Alignment. Horizontal bits Left/Right (both = centred), vertical bits Top/Bottom
    /// (both = centred); 0 = default (fill).
    /// </summary>
    [Flags]
    public enum Gravity
    {
        Default = 0,
        Left = 1,
        Right = 2,
        CenterH = Left | Right,
        HorizontalMask = CenterH,
        Top = 4,
        Bottom = 8,
        CenterV = Top | Bottom,
        CenterVertical = CenterV,
        Middle = CenterV,
        VerticalMask = CenterV,
        Center = CenterH | CenterV,
        TopLeft = Top | Left,
        TopCenter = Top | CenterH,
        CenterLeft = CenterV | Left,
        CentreLeft = CenterLeft,
        VCenterLeft = CenterLeft,
        CenterRight = CenterV | Right,
        CentreRight = CenterRight,
    }
}
