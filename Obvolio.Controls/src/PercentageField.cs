/*
 * A spinner text field that shows a fraction as a percentage string and parses it back. Values are
 * clamped to MinValue..MaxValue, which is 0 to 1 by default.
 */
using System;
using Topten.GuiKit;

namespace Obvolio
{
    public class PercentageField : TextField
    {
        public PercentageField()
        {
            Width = 80;
            HasSpinner = true;
            MinValue = 0.0;
            MaxValue = 1.0;
        }

        public double MinValue
        {
            get;
            set;
        }

        public double MaxValue
        {
            get;
            set;
        }

        public double DefaultValue
        {
            get;
            set;
        }

        /// <summary>
        /// The getter strips percent signs, parses, divides by 100 and clamps; for example, "45.5%"
        /// gives 0.455. Text that cannot be parsed returns DefaultValue as it stands.
        /// </summary>
        public double Value
        {
            get
            {
                double val;
                if (double.TryParse(Text.Replace("%", ""), out val))
                {
                    val/=100.0;

                    if (val<MinValue)
                        val = MinValue;

                    if (val>MaxValue)
                        val = MaxValue;

                    return val;
                }

                return DefaultValue;
            }
            set
            {
                // The setter clamps first and then formats with one decimal, so 0.4567 becomes
                // "45.7%".
                if (value<MinValue)
                    value = MinValue;

                if (value>MaxValue)
                    value = MaxValue;

                Text = string.Format("{0:N1}%", value*100);
            }
        }

        protected override void OnFocusPresenceChanged()
        {
            // On losing focus, Value is read and written back, which rewrites typed text in the
            // canonical form; for example, "45" becomes "45.0%".
            if (ActiveFocusPresence == Presence.None)
            {
                Value = Value;
            }
            base.OnFocusPresenceChanged();
        }

        protected override void OnSpinner(int delta)
        {
            // Each spinner step is one percentage point: a delta of 1 adds 0.01, and the setter
            // then clamps the result.
            Value += delta/100.0;
        }
    }
}
