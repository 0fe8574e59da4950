/*
 * Draws one bar per beat of the bar, centred horizontally in the content area. On each animation
 * timer tick it polls an IBeatProvider for the beats per bar and the current beat, and redraws
 * only when either value has changed. The first bar uses its own theme colour only while it is the
 * current beat. All other bars use a second colour, stronger for the current beat and faint for
 * the rest. The measured width follows the same beat count and indicator size.
 */
using Topten.GuiKit;

namespace Obvolio
{
    public class BeatIndicator : View
    {
        class ThemeData
        {
            public Color FirstBeatColor = Color.Green;
            public Color OtherBeatsColor = Color.Red;
        }

        /// <summary>
        /// Filled in OnLoadTheme. OnDraw reads it for the beat colours.
        /// </summary>
        ThemeData _themeData;
        int _beatsPerBar;
        int _currentBeat;
        IBeatProvider _provider;
        Size _indicatorSize;
        double _gapSize;

        public BeatIndicator()
        {
            IndicatorSize = new Size(20, 4);
            ThemeClass = "BeatIndicator";
            _gapSize = 1;
            WantsAnimationTimer = true;
        }

        public Size IndicatorSize
        {
            get { return _indicatorSize; }
            set
            {
                _indicatorSize = value;
                InvalidateMeasure();
            }
        }

        public double GapSize
        {
            get { return _gapSize; }
            set
            {
                _gapSize = value;
                InvalidateMeasure();
            }
        }

        public IBeatProvider Provider
        {
            get { return _provider; }
            set { _provider = value; }
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);

            // Any beats?
            if (_beatsPerBar == 0)
                return;

            // Half of the unused pixel width is left on each side, then converted back to points.
            // For example, 100 px of content and 83 px of bars gives (100-83)/2 = 8 px after
            // integer division.
            double x = DpiContent.ToPoints((DpiContent.ToPixels(ContentBounds.Width) - CalculateTotalWidthAtDpi(DpiContent)) / 2);
            for (int i=0; i<_beatsPerBar; i++)
            {
                // Bar 0 gets the solid first-beat colour only while it is the current beat.
                // Otherwise it falls through to the faint branch like any other bar.
                if (i==0 && _currentBeat == 0)
                {
                    // Play beat
                    ctx.FillRectangle(new Rectangle(x, 0, IndicatorSize.Width, ContentBounds.Height), _themeData.FirstBeatColor);
                }
                else
                {
                    // The current beat is drawn at 0.7 alpha and every other bar at 0.2.
                    ctx.FillRectangle(new Rectangle(x, 0, IndicatorSize.Width, ContentBounds.Height), _themeData.OtherBeatsColor.WithAlpha(i == _currentBeat ? 0.7f : 0.2f));
                }
                x += IndicatorSize.Width + _gapSize;
            }
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData = GetThemeClass<ThemeData>();
        }

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            return new SizeI(CalculateTotalWidthAtDpi(dpi), dpi.ToPixels(IndicatorSize).Height);
        }

        protected override void OnAnimationTimer()
        {
            UpdateFromProvider();
        }

        int CalculateTotalWidthAtDpi(ScaleFactor dpi)
        {
            // The total is every bar's width plus one gap between each neighbouring pair. For
            // example, 4 beats of 20 px with 1 px gaps give 80 + 3 = 83 px.
            int total = DpiContent.ToPixels(IndicatorSize).Width * _beatsPerBar;
            if (_beatsPerBar > 1)
                total += (_beatsPerBar - 1) * DpiContent.ToPixels(_gapSize);
            return total;
        }

        private void UpdateFromProvider()
        {
            // Without a provider the count drops to zero, which makes OnDraw return before drawing
            // any bars.
            if (_provider == null)
                _beatsPerBar = 0; 
            else
            {
                int bpm = _provider.BeatsPerBar;
                int cb = _provider.CurrentBeat;
                // Comparing first keeps the per-tick polling from repainting when nothing has
                // changed.
                if (bpm != _beatsPerBar || cb != _currentBeat)
                {
                    _beatsPerBar = bpm;
                    _currentBeat = cb;
                    Invalidate();
                }
            }
        }

    }
}
