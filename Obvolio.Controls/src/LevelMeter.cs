/*
 * A horizontal multi-channel level meter driven by an IAudioPeaks provider on every animation
 * tick. OnAnimationTimer reads each channel's peak, maps it through the shared ControlCurve to a
 * 0–1 position and passes it to a per-channel ChannelLevel. ChannelLevel keeps the live value, a
 * display value that falls back with increasing speed, and a peak hold that falls more slowly. A
 * repaint is requested only when CalculateFillPoint gives a point different from what OnDraw last
 * painted, and InvalidateIfNotPending merges those requests until the next draw. Channels beyond
 * MaxChannels are folded into the last bar, clipping is shown through StateChecked and held, and
 * the static ControlCurve setter pushes a new curve to every instance in _instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Topten.GuiKit;
using Obvolio.Core;

namespace Obvolio
{
    public class LevelMeter : View
    {
        #region Implementation

        /// <summary>
        /// Read only by the static ControlCurve setter to reach every meter.
        /// </summary>
        static WeakList<LevelMeter> _instances = new WeakList<LevelMeter>();

        /// <summary>
        /// A struct stored in an array, so its methods mutate the element through _levels[i] in
        /// place.
        /// </summary>
        struct ChannelLevel
        {
            public double _value;
            public double _displayValue;
            public double _peak;

            public double _paintedFillLevel;
            public double _paintedPeak;

            public double _fallSpeedValue;
            public double _fallSpeedPeak;

            /// <summary>
            /// The fall speed starts at 0 and drops by 0.0006 per tick, so the display value falls
            /// by 0, 0.0006, 0.0012, 0.0018… on successive ticks. It never drops below the live
            /// value. The peak falls at half that rate and never drops below the display value.
            /// Returns whether a repaint is needed.
            /// </summary>
            public bool Update(LevelMeter owner)
            {
                _displayValue += _fallSpeedValue;
                if (_displayValue < _value)
                    _displayValue = _value;

                _peak += _fallSpeedPeak;
                if (_peak < _displayValue)
                    _peak = _displayValue;

                _fallSpeedValue -= 0.0006;
                _fallSpeedPeak -= 0.0003;

                return NeedsRepaint(owner);
            }

            /// <summary>
            /// A rise jumps the display value and peak up at once and restarts their fall speeds at
            /// 0; a drop leaves both to fall through Update.
            /// </summary>
            public bool SetLevel(LevelMeter owner, double value)
            {
                _value = value;

                if (value > _displayValue)
                {
                    _displayValue = value;
                    _fallSpeedValue = 0;
                }
                if (value > _peak)
                {
                    _peak = value;
                    _fallSpeedPeak = 0;
                }
                return NeedsRepaint(owner);
            }

            /// <summary>
            /// Compares in drawn units, so changes too small to move the drawn point trigger no
            /// repaint.
            /// </summary>
            bool NeedsRepaint(LevelMeter owner)
            {
                if (owner.CalculateFillPoint(_displayValue) != _paintedFillLevel)
                    return true;
                if (owner.CalculateFillPoint(_peak) != _paintedPeak)
                    return true;
                return false;
            }
        }

        class Tick
        {
            public double Position;
            public bool Major;
        }
        #endregion

        private static ControlCurve _defaultCurve;

        IAudioPeaks _provider;
        /// <summary>
        /// int.MaxValue means no folding of channels.
        /// </summary>
        int _maxChannels = int.MaxValue;

        /// <summary>
        /// Starts with two channels until the provider or OnAnimationTimer resizes the array.
        /// </summary>
        ChannelLevel[] _levels = new ChannelLevel[2];
        /// <summary>
        /// AnimationTimer.TickID of the most recent clip, used by SetClipped to hold the clip
        /// state.
        /// </summary>
        uint _clipTime;
        bool _clipped;

        ControlCurve _curve;
        List<Tick> _ticks = new List<Tick>();
        /// <summary>
        /// A curve scalar compared with raw provider peaks, not a position; it keeps its previous
        /// value when a curve has no Clip tick.
        /// </summary>
        double _clipPosition;
        /// <summary>
        /// Converted to positions at the end of SetControlCurve and compared with display values in
        /// OnDraw.
        /// </summary>
        double _startHot;
        double _endHot;
        /// <summary>
        /// Cleared at the start of OnDraw, so at most one Invalidate is requested per frame.
        /// </summary>
        bool _invalidatePending;

        ThemeData _themeData;

        class ThemeData
        {
            public IDrawable Frame;
            public Color IndicatorColorCold = Color.White;
            public Color IndicatorColorHot = Color.Black;
            public Color MajorTickColor = Color.White;
            public Color MinorTickColor = Color.White;
        }

        public LevelMeter()
        {
            ThemeClass = "LevelMeter";
            RenderMode = RenderMode.Always;
            WantsAnimationTimer = true;
            Height = 15;

            // Registered here so the static ControlCurve setter can reach this meter.
            _instances.Add(this);

            SetControlCurve(_defaultCurve);
        }

        public IAudioPeaks Provider
        {
            get
            {
                return _provider;
            }
            set
            {
                // Stops monitoring on the old provider and starts it on the new one. Channels ends
                // at 0 here, so the next animation tick sees a count mismatch and sizes the array
                // from the provider, capped by MaxChannels.
                if (_provider == value)
                    return;

                if (_provider != null)
                    _provider.StopMonitoring();

                _provider = value;

                if (_provider != null)
                {
                    _provider.StartMonitoring();
                    Channels = _provider.ChannelCount;
                }

                Channels = 0;

                ResetClip();
            }
        }

        public int MaxChannels
        {
            get
            {
                return _maxChannels;
            }

            set
            {
                // Only remeasures here; the channel array follows on the next animation tick.
                _maxChannels = value;
                InvalidateMeasure();
            }
        }

        public static ControlCurve ControlCurve
        {
            get
            {
                return _defaultCurve;
            }

            set
            {
                // Stored for future meters and applied at once to each live instance.
                _defaultCurve = value;
                foreach (var i in _instances.All())
                    i.SetControlCurve(_defaultCurve);
            }
        }

        public int Channels
        {
            get
            {
                return _levels.Length;
            }
            // Replacing the array discards all level, peak and painted state for every channel.
            private set
            {
                _levels = new ChannelLevel[value];
                Invalidate();
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// Hot start and end default to scalars 0.8 and 1, and like curve-supplied values are
        /// converted to positions at the end. Ticks are kept only when their position is strictly
        /// between 0 and 1, so ticks at the ends are not drawn.
        /// </summary>
        void SetControlCurve(ControlCurve curve)
        {
            _curve = curve;
            _startHot = 0.8;
            _endHot = 1;
            _ticks.Clear();

            ControlCurve.UIKind uiKind;
            if (curve.UIKinds.TryGetValue("levelMeter", out uiKind))
            {
                foreach (var t in uiKind.Ticks)
                {
                    switch (t.Kind)
                    {
                        case ControlCurve.UITickKind.Major:
                        case ControlCurve.UITickKind.Minor:
                            {
                                var p = curve.ScalarToPosition(t.Scalar);
                                if (p > 0 && p < 1)
                                    _ticks.Add(new Tick()
                                    {
                                        Position = p,
                                        Major = t.Kind == ControlCurve.UITickKind.Major
                                    });
                            }
                            break;

                        case ControlCurve.UITickKind.HotStart:
                            _startHot = t.Scalar;
                            break;

                        case ControlCurve.UITickKind.HotEnd:
                            _endHot = t.Scalar;
                            break;

                        case ControlCurve.UITickKind.Clip:
                            _clipPosition = t.Scalar;
                            break;
                    }
                }
            }

            _startHot = _curve.ScalarToPosition(_startHot);
            _endHot = _curve.ScalarToPosition(_endHot);
        }

        /// <summary>
        /// Requests at most one redraw until OnDraw clears the flag.
        /// </summary>
        void InvalidateIfNotPending()
        {
            if (!_invalidatePending)
            {
                _invalidatePending = true;
                Invalidate();
            }
        }

        void SetLevel(int channel, double value)
        {
            // Input is clamped to 0–1 before reaching the channel's state.
            if (value < 0)
                value = 0;
            if (value > 1)
                value = 1;

            if (_levels[channel].SetLevel(this, value))
                InvalidateIfNotPending();
        }

        // Given a 0-1 level, calculate the point to draw to
        double CalculateFillPoint(double value)
        {
            // Only the upper end is clamped. The 4 removes the 2-unit inset on each side: with
            // content width 104, value 0.5 fills to 50.
            if (value > 1)
                value = 1;

            // Each bar is on even 0.5 for crisp rendering, fill to same
            return ((ContentBounds.Width - 4) * value);
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            _invalidatePending = false;

            base.OnDraw(ctx);

            var rc = ContentBounds.ApplyInsets(new EdgeInsets(2, 2, 2, 2));
            var original = rc;

            // Split into bars 
            double barHeight = (rc.Height - (_levels.Length - 1)) / _levels.Length;
            rc.Height = barHeight;

            // Width of ticks
            double tw = DpiContent.ToPoints(1);

            for (int i = 0; i < _levels.Length; i++)
            {
                var peakPoint = CalculateFillPoint(_levels[i]._peak);
                // Recording the painted points lets NeedsRepaint skip redraws that would look
                // identical.
                _levels[i]._paintedPeak = peakPoint;

                var value = _levels[i]._displayValue;
                var fillPoint = CalculateFillPoint(value);
                _levels[i]._paintedFillLevel = fillPoint;

                // Current level
                var rcLevel = rc;
                rcLevel.Width = fillPoint;

                Color col = _themeData.IndicatorColorCold;
                // Below hot start the cold colour is used and above hot end the hot colour. In
                // between, hot is blended in with alpha in proportion: hot 0.8 to 1 and value 0.9
                // gives alpha 127.
                if (value >= _startHot)
                {
                    if (value > _endHot)
                    {
                        col = _themeData.IndicatorColorHot;
                    }
                    else
                    {
                        col = Color.Blend(col, new Color(_themeData.IndicatorColorHot, (byte)(((value - _startHot) / (_endHot - _startHot) * 255))));
                    }
                }

                ctx.FillRectangle(rcLevel, col);

                // Make sure peak indicator is more than one pixel
                if (peakPoint == fillPoint && peakPoint % 2 == 1)
                    peakPoint = peakPoint + 1;

                // Peak bar
                ctx.FillRectangle(new Rectangle(2 + peakPoint, rc.Top, tw, barHeight), _themeData.IndicatorColorHot);

                rc.Top += barHeight + 1;
            }

            // Render ticks across all bars
            for (int i = 0; i < _ticks.Count; i++)
            {
                var tick = _ticks[i];
                var tickValue = CalculateFillPoint(tick.Position);
                if (tick.Major)
                {
                    ctx.FillRectangle(new Rectangle(2 + tickValue, original.Top, tw,
                                                    original.Height), _themeData.MajorTickColor);
                }
                else
                {
                    ctx.FillRectangle(new Rectangle(2 + tickValue, (original.Top + original.Bottom) / 2 - original.Height / 4, tw,
                                                    original.Height / 2), _themeData.MinorTickColor);
                }
            }
        }

        private void ResetClip()
        {
            // Clears the clip indication at once, with no hold time.
            StateChecked = false;
            _clipped = false;
        }

        private void SetClipped(bool clipped)
        {
            // A clip sets the state at once and restarts the hold. The state clears only on a
            // later non-clipping tick more than 5000 TickID units after the last clip.
            if (clipped)
            {
                StateChecked = true;
                _clipped = true;
                _clipTime = AnimationTimer.TickID;
            }
            else
            {
                if (_clipped && (AnimationTimer.TickID - _clipTime) > 5000)
                {
                    StateChecked = false;
                    _clipped = false;
                }
            }
        }


        protected override void OnAnimationTimer()
        {
            // Never changes, so any channel peak above the clip scalar marks the tick as clipped.
            bool newClipState = true;
            bool needsInvalidateMeasure = false;


            if (_provider != null)
            {
                int providerChannels = Math.Min(_provider.ChannelCount, MaxChannels);
                // On a count mismatch the array is resized and the peaks are read without being
                // shown, and the clip state is reset; values appear from the next tick.
                if (providerChannels != _levels.Length)
                {
                    Channels = providerChannels;
                    InvalidateMeasure();

                    _provider.CalculatePeaks(AnimationTimer.TickID);
                    for (int i = 0; i < _levels.Length; i++)
                    {
                        _provider.ReadPeak(i);
                    }

                    ResetClip();
                }
                else
                {
                    _provider.CalculatePeaks(AnimationTimer.TickID);

                    bool clipped = false;

                    for (int i = 0; i < _levels.Length; i++)
                    {
                        double maxPeak = _provider.ReadPeak(i);
                        // Clipping tests each channel's own raw peak against the clip scalar,
                        // before any folding.
                        if (maxPeak > _clipPosition)
                            clipped |= newClipState;

                        // Folding: with 6 provider channels and MaxChannels 2, bar 0 shows channel
                        // 0 and bar 1 shows the maximum of channels 1–5. The loop never passes
                        // MaxChannels − 1, because the array was capped to that size.
                        if (i >= MaxChannels - 1)
                        {
                            // Knock down any channels above the max by calculating the peak across them
                            for (int j = i; j < _provider.ChannelCount; j++)
                            {
                                var value = _provider.ReadPeak(j);
                                if (value > maxPeak)
                                    maxPeak = value;
                            }

                            // Fill the last channel with the max value of all remaining channels
                            SetLevel(MaxChannels - 1, _curve.ScalarToPosition(maxPeak));
                        }
                        else
                        {
                            SetLevel(i, _curve.ScalarToPosition(maxPeak));
                        }
                    }

                    SetClipped(clipped);
                }
            }
            else if (_levels.Length != 0)
            {
                Channels = 0;
                ResetClip();
            }

            // Update level meter state
            for (int i = 0; i < _levels.Length; i++)
            {
                // The flag only leads to InvalidateIfNotPending, which is a redraw, not a
                // remeasure.
                needsInvalidateMeasure |= _levels[i].Update(this);
            }

            if (needsInvalidateMeasure)
            {
                InvalidateIfNotPending();
            }
        }


        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            // Width not important, meter sets to available width
            return dpi.ToPixels(new Size(100, 4 + Channels * 4 + (Channels - 1)));
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData = GetThemeClass<ThemeData>();
            // The theme's frame drawable is used as the background behind the bars.
            Background = _themeData.Frame;
        }

        protected override void OnSuperVisibilityChanged()
        {
            // Dropping the channels clears all state; if a provider is set, the next animation
            // tick rebuilds them from it.
            Channels = 0;
            base.OnSuperVisibilityChanged();
        }
    }
}
