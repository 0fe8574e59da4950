// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>Line-segment maths.</summary>
    public static class Line
    {
        public static double DistancePointToSegment(Vector a, Vector b, Vector pt)
        {
            var ab = b - a;
            double len2 = ab.X * ab.X + ab.Y * ab.Y;
            double t = len2 == 0 ? 0 : ((pt.X - a.X) * ab.X + (pt.Y - a.Y) * ab.Y) / len2;
            t = Math.Clamp(t, 0, 1);
            var closest = new Vector(a.X + ab.X * t, a.Y + ab.Y * t);
            return (pt - closest).Magnitude;
        }
    }
}
