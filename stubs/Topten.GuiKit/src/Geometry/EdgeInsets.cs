// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Insets in points.</summary>
    public struct EdgeInsets
    {
        public double Left;
        public double Top;
        public double Right;
        public double Bottom;

        public EdgeInsets(double all) : this(all, all, all, all)
        {
        }

        public EdgeInsets(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical)
        {
        }

        public EdgeInsets(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public static readonly EdgeInsets Zero = new EdgeInsets(0);

        public double Width => Left + Right;
        public double Height => Top + Bottom;
        public Size Size => new Size(Width, Height);

        public static bool operator ==(EdgeInsets a, EdgeInsets b) => a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
        public static bool operator !=(EdgeInsets a, EdgeInsets b) => !(a == b);
        public override bool Equals(object obj) => obj is EdgeInsets e && this == e;
        public override int GetHashCode() => System.HashCode.Combine(Left, Top, Right, Bottom);
    }
}
