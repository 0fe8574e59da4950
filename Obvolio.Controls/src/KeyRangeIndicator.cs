/*
 * Draws a strip for notes 21 to 108. It contains the themed frame, octave lines every 12 notes, a
 * bar for KeyRangeMin to KeyRangeMax in the lower half and, when Transpose is non-zero, a bar for
 * the shifted range in the upper half. Content and background are cached, so every property setter
 * invalidates to trigger a redraw.
 */
using System;
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// Visual indicator of a key range
    /// </summary>
    public class KeyRangeIndicator : View
    {
        /// <summary>
        /// 108 - 21 + 1 = 88 notes, which is the divisor used throughout OnDraw.
        /// </summary>
        const int lowestNote = 21;
        const int highestNote = 108;

        public KeyRangeIndicator()
        {
            RenderMode = RenderMode.CacheContentAndBackground;
            ThemeClass = "KeyRangeIndicator";
            Height = 15;
        }

        int _keyRangeMin;
        public int KeyRangeMin 
        {
            get { return _keyRangeMin; }
            set 
            { 
                _keyRangeMin = value;
                Invalidate();
            }
        }

        int _keyRangeMax = 127;
        public int KeyRangeMax
        {
            get { return _keyRangeMax; }
            set 
            {
                _keyRangeMax = value;
                Invalidate();
            }
        }

        int _transpose;
        public int Transpose
        {
            get { return _transpose; }
            set 
            {
                _transpose = value;
                Invalidate();
            }
        }

        class ThemeData
        {
            public IDrawable Frame;
            public IDrawable KeyRangeIndicator;
            public IDrawable TransposeIndicator;

            public Color OctaveIndicatorColor = Color.Black;
        }
        ThemeData _themeData;

        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);

            ctx.DrawDrawable(_themeData.Frame, ContentBounds);

            // Lines fall at notes 0, 12 and so on up to 120, each mapped by 1 +
            // (width-2)×(note-21)/88. For example, width 90 puts note 24 at 1 + 88×3/88 = 4.
            for (int i = 0; i < 127; i += 12)
            {
                double x = 1 + (ContentBounds.Width - 2) * (i - lowestNote) / 88;
                // Notes below 21 map to negative x, and lines near either edge would overlap the
                // frame, so both are skipped.
                if (x >= 2 && x <= ContentBounds.Width - 2)
                {
                    ctx.FillRectangle(new Rectangle(x.Snap(DpiContent), 1, 0.5, ContentBounds.Height - 2), _themeData.OctaveIndicatorColor);
                }
            }

            // The range is clamped to the strip's keyboard, so the default max of 127 draws up to
            // note 108.
            int start = Math.Max(KeyRangeMin, lowestNote);
            int end = Math.Min(KeyRangeMax, highestNote);

            double x1 = 1 + (ContentBounds.Width - 2) * (start - lowestNote) / 88;
            // end + 1 makes the bar cover the whole last key. For example, width 90 with range
            // 60..71 gives x1 = 40 and x2 = 52, which is 12 keys wide.
            double x2 = 1 + (ContentBounds.Width - 2) * (end + 1 - lowestNote) / 88;
            ctx.DrawDrawable(_themeData.KeyRangeIndicator, new Rectangle(x1, ContentBounds.Height/2+1, x2 - x1, ContentBounds.Height/2-3));

            if (_transpose != 0)
            {
                // The range is shifted first and clamped afterwards, so a shift past either end is
                // cut off at the strip's edge.
                start = Math.Max(KeyRangeMin + _transpose, lowestNote);
                end = Math.Min(KeyRangeMax + _transpose, highestNote);
                x1 = 1 + (ContentBounds.Width - 2) * (start - lowestNote) / 88;
                x2 = 1 + (ContentBounds.Width - 2) * (end + 1 - lowestNote) / 88;
                ctx.DrawDrawable(_themeData.TransposeIndicator, new Rectangle(x1, 2, x2-x1, ContentBounds.Height/2-3));
            }

        }

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            // The measured size is a fixed 40×15 points, converted at the given DPI.
            return dpi.ToPixels(new Size(40, 15));
        }


        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData = GetThemeClass<ThemeData>();
        }


    }
}
