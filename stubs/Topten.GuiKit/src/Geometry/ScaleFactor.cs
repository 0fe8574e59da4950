// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>The point-to-pixel scale (1.0 = 96 dpi).</summary>
    public struct ScaleFactor : IEquatable<ScaleFactor>
    {
        readonly double _scale;

        public ScaleFactor(double scale)
        {
            _scale = scale;
        }

        /// <summary>The scale, 1 when unset.</summary>
        public double Value => _scale == 0 ? 1 : _scale;

        public static readonly ScaleFactor One = new ScaleFactor(1);

        public int ToPixels(double points) => (int)Math.Round(points * Value);
        public SizeI ToPixels(Size s) => new SizeI(ToPixels(s.Width), ToPixels(s.Height));
        public VectorI ToPixels(Vector v) => new VectorI(ToPixels(v.X), ToPixels(v.Y));
        public EdgeInsetsI ToPixels(EdgeInsets e) => new EdgeInsetsI(ToPixels(e.Left), ToPixels(e.Top), ToPixels(e.Right), ToPixels(e.Bottom));

        public RectangleI ToPixels(Rectangle r)
        {
            int l = ToPixels(r.Left), t = ToPixels(r.Top);
            return new RectangleI(l, t, ToPixels(r.Right) - l, ToPixels(r.Bottom) - t);
        }

        public double ToPoints(double pixels) => pixels / Value;
        public Size ToPoints(SizeI s) => new Size(ToPoints(s.Width), ToPoints(s.Height));
        public Vector ToPoints(VectorI v) => new Vector(ToPoints(v.X), ToPoints(v.Y));
        public Rectangle ToPoints(RectangleI r) => new Rectangle(ToPoints(r.Left), ToPoints(r.Top), ToPoints(r.Width), ToPoints(r.Height));

        public static explicit operator ScaleFactor(double v) => new ScaleFactor(v);
        public static explicit operator double(ScaleFactor s) => s.Value;
        public static ScaleFactor operator /(ScaleFactor a, ScaleFactor b) => new ScaleFactor(a.Value / b.Value);
        public static ScaleFactor operator *(ScaleFactor a, ScaleFactor b) => new ScaleFactor(a.Value * b.Value);
        public static bool operator ==(ScaleFactor a, ScaleFactor b) => a.Value == b.Value;
        public static bool operator !=(ScaleFactor a, ScaleFactor b) => a.Value != b.Value;

        public bool Equals(ScaleFactor other) => this == other;
        public override bool Equals(object obj) => obj is ScaleFactor s && this == s;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }
}
