// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>A point in pixels.</summary>
    public struct VectorI : IEquatable<VectorI>
    {
        public int X;
        public int Y;

        public VectorI(int x, int y)
        {
            X = x;
            Y = y;
        }

        public static readonly VectorI Zero = new VectorI(0, 0);

        public static VectorI operator +(VectorI a, VectorI b) => new VectorI(a.X + b.X, a.Y + b.Y);
        public static VectorI operator -(VectorI a, VectorI b) => new VectorI(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(VectorI a, VectorI b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(VectorI a, VectorI b) => !(a == b);

        public bool Equals(VectorI other) => this == other;
        public override bool Equals(object obj) => obj is VectorI v && this == v;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"{X},{Y}";
    }
}
