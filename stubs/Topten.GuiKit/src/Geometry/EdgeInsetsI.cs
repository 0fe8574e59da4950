// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Insets in pixels.</summary>
    public struct EdgeInsetsI
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public EdgeInsetsI(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Width => Left + Right;
        public int Height => Top + Bottom;
        public SizeI Size => new SizeI(Width, Height);
    }
}
