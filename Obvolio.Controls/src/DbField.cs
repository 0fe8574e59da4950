/*
 * Edits a gain whose text is in decibels while Value is a scalar. The getter parses the dB text
 * and converts it to a scalar, falling back to DefaultValue on empty or unparseable text. The
 * setter formats the scalar as dB, passing "-∞ dB" as the second argument.
 */
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// A text field for entering decibel values
    /// </summary>
    public class DbField : TextField
    {
        public DbField()
        {
            Width = 80;
            HasSpinner = true;
        }

        public double Value
        {
            get
            {
                if (string.IsNullOrEmpty(Text))
                    return DefaultValue;

                double dbvalue;
                if (!Decibel.TryParse(Text, out dbvalue))
                    return DefaultValue;

                return Decibel.ToScalar(dbvalue);
            }

            set
            {
                Text = Decibel.Format(Decibel.FromScalar(value), "-∞ dB");
            }
        }

        public double DefaultValue { get; set; }

        protected override void OnFocusPresenceChanged()
        {
            // Leaving the field rewrites the text from the parsed value, so invalid text becomes
            // DefaultValue formatted as dB.
            if (ActiveFocusPresence == Presence.Gone)
            {
                // Fix text value
                Value = Value;
            }

            base.OnFocusPresenceChanged();
        }

        protected override void OnSpinner(int delta)
        {
            // A zero scalar has no finite dB value, so it is stepped separately. Only a delta of
            // exactly 1 moves it up to -79.9 dB, and any other delta leaves it at 0.
            if (Value == 0)
            {
                if (delta == 1)
                    Value = Decibel.ToScalar(-79.9);
                else
                    Value = 0;
            }
            else
            {
                // Each spinner step is 0.1 dB, so -6.0 dB with delta 1 becomes -5.9. Below -120 dB
                // the value snaps to a zero scalar, and the top is capped at +30 dB.
                double dbVal = Decibel.FromScalar(Value) + delta * 0.1;
                if (dbVal < -120)
                    Value = 0;
                else
                {
                    if (dbVal > 30)
                        dbVal = 30;
                    Value = Decibel.ToScalar(dbVal);
                }
            }
        }
    }
}
