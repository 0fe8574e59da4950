/*
 * A text field with a spinner for a musical note, whose Value is a number parsed from the text and
 * formatted back with MusicalNote. With HasNone set, the text "None" (or blank) stands for -1, and
 * the spinner switches to a function that includes that entry. Leaving the field rewrites the text
 * from the parsed value.
 */
using Topten.GuiKit;
using Topten.GuiKit.Input;
using Obvolio.Utils;

namespace Obvolio
{
    public class NoteField: TextField
    {
        public NoteField()
        {
            Width = 80;
            HasSpinner = true;
            SpinnerFunction = MusicalNote.SpinnerFunction;
        }

        private bool _hasNone;

        public int Value
        {
            get {
                if (_hasNone)
                {
                    if (string.Compare(Text, Translation.T("None"), true) == 0 || string.IsNullOrWhiteSpace(Text))
                        return -1;
                }

                try
                {
                    return MusicalNote.Parse(Text);
                }
                catch
                {
                    // Any parse failure reads as 60, so Value never throws on bad text.
                    return 60;
                }
            }
            set
            {
                if (_hasNone && value < 0)
                {
                    Text = Translation.T("None");
                    return;
                }

                // Negative values reach here when HasNone is false and are formatted like any
                // other number.
                Text = MusicalNote.FormatFull(value);
            }
        }

        /// <summary>
        /// OnTextChanged is only called here when fire is true, allowing a silent update.
        /// </summary>
        public void SetValue(int value, bool fire = true)
        {
            Value = value;
            if (fire)
                OnTextChanged();
        }

        public bool HasNone
        {
            get { return _hasNone; }
            set
            {
                _hasNone = value;
                if (value)
                    SpinnerFunction = MusicalNote.SpinnerFunctionWithNone;
                else
                    SpinnerFunction = MusicalNote.SpinnerFunction;
            }
        }

        protected override void OnFocusPresenceChanged()
        {
            if (ActiveFocusPresence == Presence.None)
            {
                // Reading and writing back normalises the text: unparseable input becomes the
                // formatted note for 60, and blank text becomes "None" when HasNone is set.
                Value = Value;
            }
            base.OnFocusPresenceChanged();
        }
    }
}
