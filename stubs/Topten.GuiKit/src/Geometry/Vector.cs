// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>A point or offset in points (mutable).</summary>
    public struct Vector : IEquatable<Vector>
    {
        public double X;
        public double Y;

        public Vector(double x, double y)
        {
            X = x;
            Y = y;
        }

        public static readonly Vector Zero = new Vector(0, 0);

        public double Magnitude => Math.Sqrt(X * X + Y * Y);

        public Vector Normalized
        {
            get
            {
                var m = Magnitude;
                return m == 0 ? Zero : new Vector(X / m, Y / m);
            }
        }

        public Size ToSize() => new Size(X, Y);
        public SKPoint ToSK() => new SKPoint((float)X, (float)Y);

        /// <summary>Rotate a point about a centre by an angle in radians.</summary>
        public static Vector Rotate(Vector pt, Vector center, double angle)
        {
            double s = Math.Sin(angle), c = Math.Cos(angle);
            double dx = pt.X - center.X, dy = pt.Y - center.Y;
            return new Vector(center.X + dx * c - dy * s, center.Y + dx * s + dy * c);
        }

        public static Vector operator +(Vector a, Vector b) => new Vector(a.X + b.X, a.Y + b.Y);
        public static Vector operator -(Vector a, Vector b) => new Vector(a.X - b.X, a.Y - b.Y);
        public static Vector operator +(Vector a, Size b) => new Vector(a.X + b.Width, a.Y + b.Height);
        public static Vector operator -(Vector a, Size b) => new Vector(a.X - b.Width, a.Y - b.Height);
        public static Vector operator -(Vector a) => new Vector(-a.X, -a.Y);
        public static Vector operator *(Vector a, double f) => new Vector(a.X * f, a.Y * f);
        public static Vector operator /(Vector a, double f) => new Vector(a.X / f, a.Y / f);
        public static bool operator ==(Vector a, Vector b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Vector a, Vector b) => !(a == b);

        public bool Equals(Vector other) => this == other;
        public override bool Equals(object obj) => obj is Vector v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"{X},{Y}";
    }
}
