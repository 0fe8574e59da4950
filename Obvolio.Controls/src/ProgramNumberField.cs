/*
 * A spinner text field for a program number. Parsing, formatting and stepping are all delegated to
 * ProgramNumber. IsValid reports whether the text parses, and leaving the field rewrites the text
 * in formatted form.
 */
using Topten.GuiKit;
using Obvolio.Core;

namespace Obvolio
{
    public class ProgramNumberField : TextField
    {
        public ProgramNumberField()
        {
            Width = 120;
            HasSpinner = true;
        }

        public bool IsValid
        {
            get
            {
                int value;
                return ProgramNumber.TryParse(Text, out value);
            }
        }

        public int Value
        {
            get
            {
                int value;
                // If parsing fails, the getter returns whatever TryParse leaves in its out value.
                ProgramNumber.TryParse(Text, out value);
                return value;
            }
            set
            {
                Text=ProgramNumber.Format(value);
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

        protected override void OnSpinner(int delta)
        {
            // Stepping goes through ProgramNumber.Add rather than plain integer addition.
            int value = ProgramNumber.Add(Value, delta);
            Value = value;
        }
    }
}
