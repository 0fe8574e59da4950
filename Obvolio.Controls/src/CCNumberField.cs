using System.Linq;
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// CCNumberField contains the cc number that it mapped onto another cc number
    ///
    /// Uses ControllerKind to specify the min and max valid values
    /// </summary>
    public class CCNumberField : TextField
    {
        public CCNumberField()
        {
            Width = 60;
            HasSpinner = true;
            MinValue = 0;
            MaxValue = 127;
        }

        /// <summary>
        /// Changing the kind resets MaxValue to the kind's range; a range of 0 disables the field.
        /// </summary>
        ControllerKind _controllerKind;
        public ControllerKind ControllerKind
        {
            get { return _controllerKind; }
            set
            {
                if (_controllerKind == value)
                    return;

                _controllerKind = value;

                // Update values & range from ControllerKind
                var range = ControllerKindUtils.GetControllerNumberRange(_controllerKind);
                MaxValue = range;
                Enabled = range != 0;

                // Refresh value
                Value = Value;
            }
        }

        /// <summary>
        /// HasSame, HasNone and HasAny all map non-numeric text to -1; when more than one is set,
        /// the label shown for -1 prefers Any, then Same, then None.
        /// </summary>
        public bool HasSame { get; set; }

        /// <summary>
        /// If set to true, item "None" will be added to the list and Value=-1
        /// </summary>
        public bool HasNone { get; set; }

        /// <summary>
        /// If set to true, item "Any" will be added to the list and Value=-1
        /// </summary>
        public bool HasAny { get; set; }

        public int MinValue { get; set; }
        public int MaxValue { get; set; }

        public int Value
        {
            get
            {
                int result;
                // Parsed text is clamped to MinValue..MaxValue; unparsable text gives -1 only when
                // a special entry is enabled, otherwise 0.
                if (int.TryParse(Text, out result))
                {
                    if (result < MinValue)
                        result = MinValue;
                    if (result > MaxValue)
                        result = MaxValue;
                    return result;
                }
                else if (HasSame || HasNone || HasAny)
                {
                    return -1;
                }

                return 0;
            }

            set
            {
                if (HasSame || HasNone || HasAny)
                {
                    if (value < 0)
                    {
                        if (HasAny)
                            Text = Translation.T("Any");
                        else if (HasSame)
                            Text = Translation.T("Same");
                        else if (HasNone)
                            Text = Translation.T("None");
                        return;
                    }
                }
                if (value < MinValue)
                    value = MinValue;
                if (value > MaxValue)
                    value = MaxValue;
                Text = value.ToString();
            }
        }


        /// <summary>
        /// When fire is true, raises a text change after assigning so listeners see programmatic updates.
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

        protected override void OnSpinner(int delta)
        {
            Value += delta;
        }
    }
}
