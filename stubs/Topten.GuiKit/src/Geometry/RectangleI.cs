// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>A rectangle in pixels (mutable; same rules as Rectangle).</summary>
    public struct RectangleI : IEquatable<RectangleI>
    {
        public int Left;
        public int Top;
        public int Width;
        public int Height;

        public RectangleI(int x, int y, int width, int height)
        {
            Left = x;
            Top = y;
            Width = width;
            Height = height;
        }

        public static readonly RectangleI Empty = new RectangleI(0, 0, 0, 0);

        public int Right
        {
            get => Left + Width;
            set => Width = value - Left;
        }

        public int Bottom
        {
            get => Top + Height;
            set => Height = value - Top;
        }

        public bool Contains(VectorI pt) => pt.X >= Left && pt.X < Right && pt.Y >= Top && pt.Y < Bottom;

        public RectangleI ApplyInsets(EdgeInsetsI e)
        {
            return new RectangleI(Left + e.Left, Top + e.Top, Width - e.Left - e.Right, Height - e.Top - e.Bottom);
        }

        public RectangleI Inflate(int dx, int dy) => new RectangleI(Left - dx, Top - dy, Width + dx * 2, Height + dy * 2);

        /// <summary>The top strip of the given height.</summary>
        public RectangleI IntrudeTop(int height) => new RectangleI(Left, Top, Width, Math.Min(height, Height));

        /// <summary>The bottom strip of the given height.</summary>
        public RectangleI IntrudeBottom(int height)
        {
            height = Math.Min(height, Height);
            return new RectangleI(Left, Bottom - height, Width, height);
        }

        public static bool operator ==(RectangleI a, RectangleI b) => a.Left == b.Left && a.Top == b.Top && a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(RectangleI a, RectangleI b) => !(a == b);

        public bool Equals(RectangleI other) => this == other;
        public override bool Equals(object obj) => obj is RectangleI r && this == r;
        public override int GetHashCode() => HashCode.Combine(Left, Top, Width, Height);
        public override string ToString() => $"{Left},{Top} {Width}x{Height}";
    }
}
