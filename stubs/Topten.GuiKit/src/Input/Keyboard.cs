// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System.Collections.Generic;

namespace Topten.GuiKit
{
    /// <summary>Key codes (virtual-key codes) and which keys are held down now.</summary>
    public static class Keyboard
    {
        public const int TabKey = 0x09;
        public const int ShiftKey = 0x10;
        public const int ControlKey = 0x11;
        public const int LeftArrowKey = 0x25;
        public const int RightArrowKey = 0x27;

        public const int VK_SHIFT = 0x10;
        public const int VK_PAGE_UP = 0x21;
        public const int VK_PAGE_DOWN = 0x22;
        public const int VK_END = 0x23;
        public const int VK_HOME = 0x24;
        public const int VK_LEFT = 0x25;
        public const int VK_RIGHT = 0x27;

        static readonly HashSet<int> _pressed = new HashSet<int>();

        public static bool IsKeyPressed(int keyCode)
        {
            lock (_pressed)
                return _pressed.Contains(keyCode);
        }

        public static bool IsLetterPressed(char letter)
        {
            return IsKeyPressed(char.ToUpperInvariant(letter));
        }

        /// <summary>Record a key as held or released (key events delivered through a view do this).</summary>
        public static void SetKeyPressed(int keyCode, bool pressed)
        {
            lock (_pressed)
            {
                if (pressed)
                    _pressed.Add(keyCode);
                else
                    _pressed.Remove(keyCode);
            }
        }
    }
}
