// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>State flags of a control, used to pick how it draws.</summary>
    [Flags]
    public enum ControlState
    {
        Normal = 0,
        Enabled = 0,
        Focused = 1 << 0,
        Selected = 1 << 1,
        MouseOver = 1 << 2,
        Pressed = 1 << 3,
        Pushed = Pressed,
        Disabled = 1 << 4,
        Highlighted = 1 << 5,
        Faded = 1 << 6,
        PointerLocked = 1 << 7,
        TextHidden = 1 << 8,
        Checked = 1 << 9,
        Indeterminate = 1 << 10,
        Error = 1 << 11,
    }
}
