// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>A size in pixels.</summary>
    public struct SizeI : IEquatable<SizeI>
    {
        public int Width;
        public int Height;

        public SizeI(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public static readonly SizeI Empty = new SizeI(0, 0);

        public static SizeI operator +(SizeI a, SizeI b) => new SizeI(a.Width + b.Width, a.Height + b.Height);
        public static bool operator ==(SizeI a, SizeI b) => a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(SizeI a, SizeI b) => !(a == b);

        public bool Equals(SizeI other) => this == other;
        public override bool Equals(object obj) => obj is SizeI s && this == s;
        public override int GetHashCode() => HashCode.Combine(Width, Height);
        public override string ToString() => $"{Width}x{Height}";
    }
}
