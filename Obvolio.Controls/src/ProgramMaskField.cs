/*
 * A text field for a program mask that parses and formats through ProgramMask. The constructor
 * flag is passed to every Format call. On losing focus, the typed text is rewritten in formatted
 * form. IsValid reports whether the current text parses.
 */
using Topten.GuiKit;
using Obvolio.Core;

namespace Obvolio
{
    public class ProgramMaskField : TextField
    {
        bool _forSend;

        public ProgramMaskField(bool forSend)
        {
            Width = 120;
            _forSend = forSend;
        }

        public bool IsValid
        {
            get
            {
                int value;
                return ProgramMask.TryParse(Text, out value);
            }
        }

        public int Value
        {
            get
            {
                int value;
                // If parsing fails, the getter returns whatever TryParse leaves in its out value.
                ProgramMask.TryParse(Text, out value);
                return value;
            }
            set
            {
                Text=ProgramMask.Format(value, _forSend);
            }
        }

        protected override void OnFocusPresenceChanged()
        {
            if (ActiveFocusPresence == Presence.None)
            {
                // Reading Value and assigning it back reformats whatever was typed.
                Value = Value;
            }
            base.OnFocusPresenceChanged();
        }
    }
}
