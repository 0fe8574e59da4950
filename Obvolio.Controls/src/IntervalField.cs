/*
 * Edits an integer whose text is parsed and formatted by MusicalInterval, with spinner steps
 * computed by MusicalInterval.SpinnerFunction. Leaving the field rewrites the text through Value.
 */
using Obvolio.Utils;
using Topten.GuiKit;

namespace Obvolio
{
    public class IntervalField : TextField
    {
        public IntervalField()
        {
            Width = 290;
            HasSpinner = true;
            SpinnerFunction = MusicalInterval.SpinnerFunction;
            Value = 0;
        }

        public int Value
        {
            get => MusicalInterval.Parse(Text);
            set => Text = MusicalInterval.FormatComplete(value);
        }


        /// <summary>
        /// When fire is true, raises a text change after assigning so listeners see programmatic
        /// updates. Passing false sets the value silently.
        /// </summary>
        public void SetValue(int value, bool fire = true)
        {
            Value = value;
            if (fire)
                OnTextChanged();
        }


        protected override void OnFocusPresenceChanged()
        {
            if (ActiveFocusPresence == Presence.Gone)
            {
                // Fix text value
                Value = Value;
            }

            base.OnFocusPresenceChanged();
        }

    }
}
