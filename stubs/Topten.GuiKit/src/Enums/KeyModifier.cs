// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    [Flags]
    public enum KeyModifier
    {
        None = 0,
        Shift = 1,
        Control = 2,
        Ctrl = Control,
        Alt = 4,
    }
}
