/*
 * A spinner text field for an RPN number. Parsing, formatting and stepping are all delegated to
 * RpnNumber. IsValid reports whether the text parses, and leaving the field rewrites the text in
 * formatted form.
 */
using Topten.GuiKit;
using Obvolio.Core;

namespace Obvolio
{
    public class RpnNumberField : TextField
    {
        public RpnNumberField()
        {
            Width = 120;
            HasSpinner = true;
        }

        public bool IsValid
        {
            get
            {
                int value;
                return RpnNumber.TryParse(Text, out value);
            }
        }

        public int Value
        {
            get
            {
                int value;
                // If parsing fails, the getter returns whatever TryParse leaves in its out value.
                RpnNumber.TryParse(Text, out value);
                return value;
            }
            set
            {
                Text = RpnNumber.Format(value);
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
            // Stepping goes through RpnNumber.Add rather than plain integer addition.
            int value = RpnNumber.Add(Value, delta);
            Value = value;
        }
    }
}
