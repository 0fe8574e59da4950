// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    [Flags]
    public enum TouchFlags
    {
        None = 0,
        HandledByView = 1,
    }
}
