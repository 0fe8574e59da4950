// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>
    /// A rectangle in points (mutable). Setting Left or Top moves it and keeps its size;
    /// setting Right or Bottom changes its Width or Height.
    /// </summary>
    public struct Rectangle : IEquatable<Rectangle>
    {
        public double Left;
        public double Top;
        public double Width;
        public double Height;

        public Rectangle(double x, double y, double width, double height)
        {
            Left = x;
            Top = y;
            Width = width;
            Height = height;
        }

        public Rectangle(Vector pos, Size size) : this(pos.X, pos.Y, size.Width, size.Height)
        {
        }

        public static readonly Rectangle Empty = new Rectangle(0, 0, 0, 0);

        public static Rectangle FromCoords(double left, double top, double right, double bottom)
        {
            return new Rectangle(left, top, right - left, bottom - top);
        }

        /// <summary>The rectangle spanning two corner points, in any order.</summary>
        public static Rectangle FromCoords(Vector a, Vector b)
        {
            return FromCoords(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        public double Right
        {
            get => Left + Width;
            set => Width = value - Left;
        }

        public double Bottom
        {
            get => Top + Height;
            set => Height = value - Top;
        }

        public bool IsEmpty => Width <= 0 || Height <= 0;
        public Size Size => new Size(Width, Height);
        public Vector TopLeft => new Vector(Left, Top);
        public Vector TopRight => new Vector(Right, Top);
        public Vector BottomLeft => new Vector(Left, Bottom);
        public Vector BottomRight => new Vector(Right, Bottom);
        public double CenterX => Left + Width / 2;
        public double CenterY => Top + Height / 2;
        public Vector Center => new Vector(CenterX, CenterY);

        public bool Contains(Vector pt) => pt.X >= Left && pt.X < Right && pt.Y >= Top && pt.Y < Bottom;

        public Rectangle ApplyInsets(EdgeInsets e)
        {
            return new Rectangle(Left + e.Left, Top + e.Top, Width - e.Left - e.Right, Height - e.Top - e.Bottom);
        }

        public Rectangle Inflate(double dx, double dy)
        {
            return new Rectangle(Left - dx, Top - dy, Width + dx * 2, Height + dy * 2);
        }

        public bool IntersectsWith(Rectangle r)
        {
            return r.Left < Right && Left < r.Right && r.Top < Bottom && Top < r.Bottom;
        }

        /// <summary>Clip this rectangle to another; returns false (and empties it) when they don't meet.</summary>
        public bool Intersect(Rectangle r)
        {
            double l = Math.Max(Left, r.Left), t = Math.Max(Top, r.Top);
            double ri = Math.Min(Right, r.Right), b = Math.Min(Bottom, r.Bottom);
            if (ri <= l || b <= t)
            {
                this = Empty;
                return false;
            }
            this = FromCoords(l, t, ri, b);
            return true;
        }

        public static Rectangle Union(Rectangle a, Rectangle b)
        {
            if (a.IsEmpty)
                return b;
            if (b.IsEmpty)
                return a;
            return FromCoords(Math.Min(a.Left, b.Left), Math.Min(a.Top, b.Top), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));
        }

        /// <summary>Round the edges to the pixel grid of a scale.</summary>
        public Rectangle Snap(ScaleFactor dpi)
        {
            return FromCoords(Left.Snap(dpi), Top.Snap(dpi), Right.Snap(dpi), Bottom.Snap(dpi));
        }

        public SKRect ToSK() => new SKRect((float)Left, (float)Top, (float)Right, (float)Bottom);

        public static bool operator ==(Rectangle a, Rectangle b) => a.Left == b.Left && a.Top == b.Top && a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Rectangle a, Rectangle b) => !(a == b);

        public bool Equals(Rectangle other) => this == other;
        public override bool Equals(object obj) => obj is Rectangle r && this == r;
        public override int GetHashCode() => HashCode.Combine(Left, Top, Width, Height);
        public override string ToString() => $"{Left},{Top} {Width}x{Height}";
    }
}
