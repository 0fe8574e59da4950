// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Virtual-key codes (another spelling of KeyCode).</summary>
    public static class Keys
    {
        public const int Return = KeyCode.Return;
        public const int Alt = KeyCode.Alt;
        public const int PageUp = KeyCode.PageUp;
        public const int PageDown = KeyCode.PageDown;
        public const int Left = KeyCode.Left;
        public const int Right = KeyCode.Right;
    }
}
