// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>A cubic Bezier curve.</summary>
    public class Bezier
    {
        public Bezier(Vector[] points)
        {
            Start = points[0];
            ControlPoint1 = points[1];
            ControlPoint2 = points[2];
            End = points[3];
        }

        public Vector Start { get; }
        public Vector ControlPoint1 { get; }
        public Vector ControlPoint2 { get; }
        public Vector End { get; }

        public Vector PointAt(double t)
        {
            double u = 1 - t;
            double a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
            return new Vector(
                a * Start.X + b * ControlPoint1.X + c * ControlPoint2.X + d * End.X,
                a * Start.Y + b * ControlPoint1.Y + c * ControlPoint2.Y + d * End.Y);
        }

        /// <summary>Bounding box of the curve (sampled).</summary>
        public Rectangle AABB
        {
            get
            {
                double l = double.MaxValue, t = double.MaxValue, r = double.MinValue, b = double.MinValue;
                for (int i = 0; i <= 32; i++)
                {
                    var p = PointAt(i / 32.0);
                    l = Math.Min(l, p.X); t = Math.Min(t, p.Y);
                    r = Math.Max(r, p.X); b = Math.Max(b, p.Y);
                }
                return Rectangle.FromCoords(l, t, r, b);
            }
        }

        /// <summary>True when the point lies within the tolerance of the curve.</summary>
        public bool HitTest(Vector pt, double tolerance)
        {
            var prev = Start;
            for (int i = 1; i <= 64; i++)
            {
                var p = PointAt(i / 64.0);
                if (Line.DistancePointToSegment(prev, p, pt) <= tolerance)
                    return true;
                prev = p;
            }
            return false;
        }
    }
}
