// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>Rounding of point values to the device pixel grid.</summary>
    public static class SnapExtensions
    {
        public static double Snap(this double value, ScaleFactor dpi)
        {
            return Snap(value, dpi.Value);
        }

        public static double Snap(this double value, double scale)
        {
            if (scale <= 0)
                scale = 1;
            return Math.Round(value * scale) / scale;
        }
    }
}
