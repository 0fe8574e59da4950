/*
 * Edits an integer held as text, clamped to a range set directly by SetRange or taken from a
 * ControllerKind through ControllerKindUtils. With rebase on, Value is measured from the minimum:
 * the getter subtracts the minimum after clamping, and the setter adds it back before clamping.
 * With HasAny, negative values show a translated "Any" text, and unparseable text reads back as
 * -1. Losing focus and spinning both go through Value, so the text is always rewritten clamped.
 */
using Topten.GuiKit;

namespace Obvolio
{
    public class CCValueField : TextField
    {
        int _minValue;
        int _maxValue;
        bool _rebase;
        ControllerKind _controllerKind;

        public CCValueField() 
        {
            Width = 60;
            HasSpinner = true;
            // The field starts at 0..127, where rebasing subtracts 0 and changes nothing.
            SetRange(0, 127, true);
        }

        public bool HasAny { get; set; } 


        public void SetRange(int min, int max, bool rebase)
        {
            // Only the bounds are compared, so a call that differs only in rebase leaves _rebase
            // unchanged.
            if (_minValue == min && _maxValue == max)
                return;

            _rebase = rebase;
            _minValue = min;
            _maxValue = max;

            // Refresh value
            Value = Value;
        }


        /// <summary>
        /// Controller kind which determines range of values
        /// </summary>
        public ControllerKind ControllerKind
        {
            get => _controllerKind;
            set
            {
                _controllerKind = value;
                SetControllerKind(value);
            }
        }


        /// <summary>
        /// Sets the controller kind which determines the range, but doesn't set ControllerKind property
        /// </summary>
        /// <param name="k"></param>
        public void SetControllerKind(ControllerKind k)
        {
            ControllerKindUtils.GetControllerValueRange(k, out int min, out int max);
            SetRange(min, max, true);
        }


        public int Value
        {
            get
            {
                int result;
                if (!int.TryParse(Text, out result))
                {
                    if (HasAny)
                        return -1;
                    // Without HasAny, unparseable text counts as 0 before clamping, so a range of
                    // 20..40 yields its minimum.
                    result = 0;
                }
                if (result < _minValue)
                    result = _minValue;
                if (result > _maxValue)
                    result = _maxValue;
                // For example, with the range -64..63 rebased, the text "-64" reads as 0 and "0"
                // reads as 64.
                if (_rebase)
                    result -= _minValue;
                return result;
            }

            set
            {
                if (HasAny && value < 0)
                {
                    Text = Translation.T("Any");
                    return;
                }

                // The reverse of the getter: with the same range, 64 becomes 0 and is written as
                // "0".
                if (_rebase)
                    value += _minValue;
                if (value < _minValue)
                    value = _minValue;
                if (value > _maxValue)
                    value = _maxValue;
                Text = value.ToString();
            }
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
            // The delta applies in the same rebased units as Value and is clamped at the ends of
            // the range.
            Value += delta;
        }
    }

}
