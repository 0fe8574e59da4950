// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Topten.GuiKit
{
    /// <summary>
    /// Keyboard shortcuts as text ("Ctrl+Shift+F5", "Alt+A", "Space") and as tokens: the
    /// virtual-key code in the low 16 bits and the modifiers (KeyModifier) above them.
    /// Token 0 means no usable key.
    /// </summary>
    public static class ShortcutKey
    {
        static readonly Dictionary<string, int> _names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "Backspace", KeyCode.Back }, { "Back", KeyCode.Back }, { "Tab", KeyCode.Tab },
            { "Enter", KeyCode.Return }, { "Return", KeyCode.Return }, { "Esc", KeyCode.Escape },
            { "Escape", KeyCode.Escape }, { "Space", KeyCode.Space }, { "PageUp", KeyCode.PageUp },
            { "PgUp", KeyCode.PageUp }, { "PageDown", KeyCode.PageDown }, { "PgDn", KeyCode.PageDown },
            { "End", KeyCode.End }, { "Home", KeyCode.Home }, { "Left", KeyCode.Left }, { "Up", KeyCode.Up },
            { "Right", KeyCode.Right }, { "Down", KeyCode.Down }, { "Insert", 0x2D }, { "Ins", 0x2D },
            { "Delete", KeyCode.Delete }, { "Del", KeyCode.Delete },
        };

        static int TokenOf(int keyCode, KeyModifier modifiers)
        {
            return keyCode == 0 ? 0 : (keyCode & 0xFFFF) | ((int)modifiers << 16);
        }

        /// <summary>Parse "Modifier+...+Key"; 0 when the text names no key.</summary>
        public static int ParseKeyToToken(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;
            var parts = text.Split('+');
            var mods = KeyModifier.None;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                switch (parts[i].Trim().ToLowerInvariant())
                {
                    case "ctrl": case "control": mods |= KeyModifier.Control; break;
                    case "shift": mods |= KeyModifier.Shift; break;
                    case "alt": mods |= KeyModifier.Alt; break;
                    default: return 0;
                }
            }
            var name = parts[parts.Length - 1].Trim();
            if (name.Length == 0)
                return 0;
            return TokenOf(ParseKeyName(name), mods);
        }

        static int ParseKeyName(string name)
        {
            if (_names.TryGetValue(name, out int code))
                return code;
            if (name.Length == 1 && char.IsLetterOrDigit(name[0]) && name[0] < 128)
                return char.ToUpperInvariant(name[0]);
            if ((name[0] == 'F' || name[0] == 'f') && int.TryParse(name.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out int f) && f >= 1 && f <= 24)
                return 0x70 + f - 1;
            return 0;
        }
    }
}
