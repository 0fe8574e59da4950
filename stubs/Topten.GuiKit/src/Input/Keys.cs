// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Virtual-key codes (another spelling of KeyCode).</summary>
    public static class Keys
    {
        public const int Tab = KeyCode.Tab;
        public const int Return = KeyCode.Return;
        public const int Shift = KeyCode.Shift;
        public const int Control = KeyCode.Control;
        public const int Alt = KeyCode.Alt;
        public const int Escape = KeyCode.Escape;
        public const int PageUp = KeyCode.PageUp;
        public const int PageDown = KeyCode.PageDown;
        public const int End = KeyCode.End;
        public const int Home = KeyCode.Home;
        public const int Left = KeyCode.Left;
        public const int Up = KeyCode.Up;
        public const int Right = KeyCode.Right;
        public const int Down = KeyCode.Down;
    }
}
