/*
 * Configures a slider for one of several value kinds (tempo, gain, percent, pan, fade) by
 * installing delegates for formatting, parsing and value-to-position mapping, together with tick
 * marks. Setting Kind first resets ParseValue to plain number parsing and then runs that kind's
 * setup. Gain sliders get their mapping from a shared static control curve. Each constructed
 * slider is added to a static list, so assigning DefaultGainCurve reconfigures every existing gain
 * slider. Typed quick entry goes through ParseValue and then ValueToPosition, and text that fails
 * to parse or maps outside 0..1 is rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio
{
    public class Slider : Topten.GuiKit.Slider, IQuickEntry
    {
        // Constructor
        public Slider()
        {
            ThemeClass = "ObvolioSlider";
            // Registering here lets the DefaultGainCurve setter find this slider later and re-run
            // its gain setup.
            _sliders.Add(this);

            this.Height = 20;
            this.TakesFocus = true;
            this.PageSize = 10;
            this.TrackInPopup = true;
            this.ShowValueOnChange = true;
        }


        // Special handling for each different kind
        SliderKind _kind;

        // Default gain curve
        static ControlCurve _defaultGainCurve;
        /// <summary>
        /// Holds every slider the constructor has created; the DefaultGainCurve setter walks it to
        /// find gain sliders.
        /// </summary>
        static WeakList<Slider> _sliders = new WeakList<Slider>();

        // Parsing and string conversion
        public Func<string, double> ParseValue;

        /// <summary>
        /// Maps values through the curve's scalar/position functions and shows and parses them in
        /// decibels. Value is read before the delegates are swapped and written back afterwards, so
        /// the slider keeps the same scalar value, though its position may change under the new
        /// curve.
        /// </summary>
        public void SetControlCurve(ControlCurve c)
        {
            // Save value
            double value = Value;

            // Setup value delegates
            this.FormatValue = (v) => Decibel.Format(Decibel.FromScalar(v), "-∞");
            // Typed text is taken as a decibel number and converted back to a scalar, so "-6"
            // becomes Decibel.ToScalar(-6).
            this.ParseValue = (str) => Decibel.ToScalar(double.Parse(str));
            this.ValueToPosition = (x) => c.ScalarToPosition(x);
            this.PositionToValue = (x) => c.PositionToScalar(x);

            // Build in line ticks
            this.InplaceTicks.Clear();
            ControlCurve.UIKind tp;
            // In-track ticks come from the curve's "horizontalSlider" entry, and only Major and
            // Minor ticks are used. If the entry is missing, the list stays empty.
            if (c.UIKinds.TryGetValue("horizontalSlider", out tp))
            {
                foreach (var t in tp.Ticks.Where(x => x.Kind == ControlCurve.UITickKind.Major || x.Kind == ControlCurve.UITickKind.Minor))
                {
                    // Skip ticks out of the range of this slider
                    double pos = this.ValueToPosition(t.Scalar);
                    // This uses the ValueToPosition installed above, so it must run after the
                    // delegates are set. Ticks that map outside 0..1 fall outside this slider's
                    // range and are dropped.
                    if (pos >= 0 && pos <= 1.0f)
                    {
                        this.InplaceTicks.Add(new Topten.GuiKit.Slider.Tick()
                        {
                            Value = t.Scalar,
                            Title = t.Label,
                            Major = t.Kind == ControlCurve.UITickKind.Major,
                            Snap = t.Snap,
                        });
                    }
                }
            }

            // Build out of line ticks
            this.PopupTicks.Clear();
            // Popup ticks are built the same way, from the "horizontalSliderPopup" entry.
            if (c.UIKinds.TryGetValue("horizontalSliderPopup", out tp))
            {
                foreach (var t in tp.Ticks.Where(x => x.Kind == ControlCurve.UITickKind.Major || x.Kind == ControlCurve.UITickKind.Minor))
                {
                    // Skip ticks out of the range of this slider
                    double pos = this.ValueToPosition(t.Scalar);
                    if (pos >= 0 && pos <= 1.0f)
                    {
                        this.PopupTicks.Add(new Topten.GuiKit.Slider.Tick()
                        {
                            Value = t.Scalar,
                            Title = t.Label,
                            Major = t.Kind == ControlCurve.UITickKind.Major,
                            Snap = t.Snap,
                        });
                    }
                }
            }

            // Restore value
            this.Value = value;
        }

        // Set the slider to one of the special kinds of slider
        public SliderKind Kind
        {
            get { return _kind; }
            // ParseValue is reset to plain double parsing before each setup, so kinds that don't
            // install their own parser (such as Tempo) read typed text as a bare number, e.g.
            // "140" gives 140. A kind with no case here gets only this reset.
            set
            {
                _kind = value;
                ParseValue = (x) => double.Parse(x);
                switch (_kind)
                {
                    case SliderKind.Tempo:
                        SetupTempoSlider();
                        break;

                    case SliderKind.Gain:
                        SetupGainSlider();
                        break;

                    case SliderKind.Percent:
                        SetupPercentSlider();
                        break;

                    case SliderKind.Pan:
                        SetupPanSlider();
                        break;

                    case SliderKind.Fade:
                        SetupFadeSlider();
                        break;
                }
            }
        }

        // Initialise as a percentage slider
        private void SetupPercentSlider()
        {
            InplaceTicks.Clear();
            // Eleven ticks from 0 to 100 in steps of 10, with values 0.0 to 1.0, and only the 0
            // and 100 ends marked major.
            for (int i = 0; i <= 100; i += 10)
            {
                InplaceTicks.Add(new Topten.GuiKit.Slider.Tick() { Value = i / 100.0, Title = i.ToString(), Major = (i==0||i==100) });
            }

            // The value is a fraction shown as a percentage: 0.5 formats as "50.0%", and typing
            // "50" parses back to 0.5. The identity mapping means values run over 0..1.
            this.FormatValue = (val) => string.Format("{0:0.0}%", val * 100);
            this.ParseValue = (str) => double.Parse(str) / 100.0;
            this.ValueToPosition = (val) => val;
            this.PositionToValue = (val) => val;

            // A title the caller has already assigned is kept; the default is used only when none
            // is set.
            if (this.Title==null)
                this.Title = Translation.T("Percent:");

            HomeValue = 1.0;
        }


        // Initialise as a pan slider
        private void SetupPanSlider()
        {
            InplaceTicks.Clear();
            InplaceTicks.Add(new Topten.GuiKit.Slider.Tick() { Value = -1, Title = Translation.T("Left"), Major = true });
            InplaceTicks.Add(new Topten.GuiKit.Slider.Tick() { Value = 0, Title = Translation.T("Center"), Major = true });
            InplaceTicks.Add(new Topten.GuiKit.Slider.Tick() { Value = 1, Title = Translation.T("Right"), Major = true });

            this.FormatValue = PanAndFade.FormatPan;
            this.ParseValue = PanAndFade.ParsePan;
            // Pan values -1..1 are spread over positions 0..1: -1 maps to 0, 0 to 0.5 and 1 to 1.
            this.ValueToPosition = (val) => (val + 1) / 2;
            this.PositionToValue = (val) =>
            {
                val = val * 2 - 1;
                // Positions within 0.01 of the centre snap to exactly 0. For example, position
                // 0.505 gives 0.01, which becomes 0.
                if (val > -0.02f && val < 0.02f)
                    val = 0;
                return val;
            };

            if (this.Title == null)
                this.Title = Translation.T("Pan:");

            HomeValue = 0;
        }

        // Initialise as a fade slider
        private void SetupFadeSlider()
        {
            InplaceTicks.Clear();
            InplaceTicks.Add(new Topten.GuiKit.Slider.Tick() { Value = -1, Title = Translation.T("Rear"), Major = true });
            InplaceTicks.Add(new Topten.GuiKit.Slider.Tick() { Value = 0, Title = Translation.T("Middle"), Major = true });
            InplaceTicks.Add(new Topten.GuiKit.Slider.Tick() { Value = 1, Title = Translation.T("Front"), Major = true });

            this.FormatValue = PanAndFade.FormatFade;
            this.ParseValue = PanAndFade.ParseFade;
            // Uses the same -1..1 to 0..1 mapping and centre snap as the pan slider.
            this.ValueToPosition = (val) => (val + 1) / 2;
            this.PositionToValue = (val) =>
            {
                val = val * 2 - 1;
                if (val > -0.02f && val < 0.02f)
                    val = 0;
                return val;
            };

            if (this.Title == null)
                this.Title = "Fade:";

            HomeValue = 0;
        }

        /// <summary>
        /// Get/Set the default gain curve.  Setting the value updates any gain
        /// sliders to use the new curve
        /// </summary>
        public static ControlCurve DefaultGainCurve
        {
            get { return _defaultGainCurve; }
            set
            {
                _defaultGainCurve = value;
                // Only sliders whose Kind is Gain are reconfigured. If the new curve is null,
                // SetupGainSlider skips SetControlCurve and their previous delegates stay in
                // place.
                foreach (var s in _sliders.All().Where(x => x.Kind == SliderKind.Gain))
                {
                    s.SetupGainSlider();
                }
            }
        }

        // Show the gain slider with the specified curve
        public void SetupGainSlider()
        {
            if (this.Title==null)
                this.Title = Translation.T("Gain:");

            HomeValue = 1;

            // Without a default curve the mapping, format and tick delegates are left as they
            // were; only the title, home value and paging change.
            if (DefaultGainCurve != null)
                SetControlCurve(DefaultGainCurve);

            PageToTicks = true;
        }

        // Show the slider for a tempo slider
        public void SetupTempoSlider()
        {
            InplaceTicks.Clear();
            // Ten major ticks at 30, 60, … 300 bpm.
            for (int i = 1; i * 30 <= 300; i++)
            {
                InplaceTicks.Add(new Topten.GuiKit.Slider.Tick() { Value = i * 30, Title = (i * 30).ToString(), Major = true });
            }

            // The value is truncated to a whole number for display, so 120.7 shows as 120.
            this.FormatValue = (val) => string.Format(Translation.T("{0}bpm"), (int)val);
            // Values span 5 to 300 bpm. For example, 120 maps to (120-5)/295 ≈ 0.39, and position
            // 1 maps back to 300.
            this.ValueToPosition = (val) => (val - 5) / (300 - 5);
            this.PositionToValue = (val) => val * (300 - 5) + 5;
            this.Title = Translation.T("Tempo:");
            HomeValue = 120;

            // Raises any value below the 5 bpm bottom of the mapped range up to 5.
            if (Value < 5)
                Value = 5;
        }

        #region IQuickEntry Members

        /// <summary>
        /// Any exception from ParseValue is replaced by an "Invalid value" error. A parsed value
        /// whose position falls outside 0..1 is refused; for example, typing 400 on a tempo slider
        /// gives position 395/295 &gt; 1. The method returns true only after the value is set.
        /// </summary>
        bool IQuickEntry.OnQuickEntry(string str)
        {
            // Parse the string
            double value;
            try
            {
                value = ParseValue(str);
            }
            catch
            {
                throw new InvalidOperationException("Invalid value");
            }

            // Convert to a position and check valid range
            double pos = ValueToPosition(value);
            if (pos < 0 || pos > 1)
            {
                throw new InvalidOperationException("Value out of range");
            }

            // Set the value
            SetValue(value, true, false);

            return true;
        }

        #endregion

        // Set the value binding target.  Used by skin previews only.
        public string BindingTarget
        {
            set
            {
                // Write-only: each assignment replaces LoadMetaData with a new dictionary holding
                // just this one key.
                LoadMetaData = new Dictionary<string, object> { { "BindingTarget", value } };
            }
        }

    }
}
