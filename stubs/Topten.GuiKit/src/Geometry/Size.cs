// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>A size in points (mutable).</summary>
    public struct Size : IEquatable<Size>
    {
        public double Width;
        public double Height;

        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public static readonly Size Empty = new Size(0, 0);

        public static Size operator /(Size a, double f) => new Size(a.Width / f, a.Height / f);
        public static Size operator *(Size a, double f) => new Size(a.Width * f, a.Height * f);
        public static Size operator +(Size a, Size b) => new Size(a.Width + b.Width, a.Height + b.Height);
        public static bool operator ==(Size a, Size b) => a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Size a, Size b) => !(a == b);

        public bool Equals(Size other) => this == other;
        public override bool Equals(object obj) => obj is Size s && this == s;
        public override int GetHashCode() => HashCode.Combine(Width, Height);
        public override string ToString() => $"{Width}x{Height}";
    }
}
