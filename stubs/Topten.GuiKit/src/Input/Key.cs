// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System.Collections.Generic;

namespace Topten.GuiKit
{
    /// <summary>A key event: key down/up (KeyCode) or a typed character (Characters).</summary>
    public class Key
    {
        public const int RETURN = Topten.GuiKit.KeyCode.Return;
        public const int SHIFT = Topten.GuiKit.KeyCode.Shift;
        public const int CONTROL = Topten.GuiKit.KeyCode.Control;
        public const int ESCAPE = Topten.GuiKit.KeyCode.Escape;
        public const int SPACE = Topten.GuiKit.KeyCode.Space;
        public const int PAGEUP = Topten.GuiKit.KeyCode.PageUp;
        public const int PAGEDOWN = Topten.GuiKit.KeyCode.PageDown;
        public const int END = Topten.GuiKit.KeyCode.End;
        public const int HOME = Topten.GuiKit.KeyCode.Home;
        public const int LEFT = Topten.GuiKit.KeyCode.Left;
        public const int UP = Topten.GuiKit.KeyCode.Up;
        public const int RIGHT = Topten.GuiKit.KeyCode.Right;
        public const int DOWN = Topten.GuiKit.KeyCode.Down;
        public const int Tab = Topten.GuiKit.KeyCode.Tab;
        public const int Shift = Topten.GuiKit.KeyCode.Shift;
        public const int Control = Topten.GuiKit.KeyCode.Control;

        public KeyEventKind EventKind { get; set; }
        public int KeyCode { get; set; }
        public KeyModifier Modifiers { get; set; }
        public string Characters { get; set; }

        /// <summary>The first typed character (0 for a key event).</summary>
        public int CharCode => string.IsNullOrEmpty(Characters) ? 0 : Characters[0];

        public bool IsPress => EventKind == KeyEventKind.KeyDown;

        /// <summary>Set by a handler that used the event, so it goes no further.</summary>
        public bool Handled { get; set; }

        /// <summary>The views whose OnKey this event has reached.</summary>
        internal readonly HashSet<View> Reached = new HashSet<View>();

        public static Key Down(int keyCode, KeyModifier modifiers = KeyModifier.None) => new Key { EventKind = KeyEventKind.KeyDown, KeyCode = keyCode, Modifiers = modifiers };
        public static Key Up(int keyCode, KeyModifier modifiers = KeyModifier.None) => new Key { EventKind = KeyEventKind.KeyUp, KeyCode = keyCode, Modifiers = modifiers };
        public static Key Chars(string text) => new Key { EventKind = KeyEventKind.Character, Characters = text };
    }
}
