/*
 * Draws the horizontal time ruler of a TimelineView and lets the user click the labels drawn along
 * its top half. OnDraw gets the owner's Timescale and, according to TimeFormat, lays out either
 * bar and beat ticks (DrawMusical) or clock-time ticks (DrawRealtime) across the visible world
 * range, then paints each owner label over them. All placement goes through the owner's
 * WorldToView and ViewToWorld mappings. Fonts and colors come from _themeData, which OnLoadTheme
 * must fill before any drawing or hit testing. A press on a label is reported back to the owner
 * through OnLabelClicked.
 */
using System;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio
{
    public class TimelineXAxisView : View
    {
        /// <summary>
        /// Theme values read by GetThemeClass for this view's theme class. Minor ticks are the
        /// short lower marks, major ticks are the longer marks that carry the bar number or time
        /// text, and the Label members style the owner's labels in the top half.
        /// </summary>
        private class ThemeData
        {
            public IDrawable Background;
            public Color MinorTickColor = Color.White;
            public Font MinorTickFont;
            public Color MinorTickTextColor = Color.White;
            public Color MajorTickColor = Color.White;
            public Font MajorTickFont;
            public Color MajorTickTextColor = Color.White;
            public IDrawable SelectedLabelBackground;
            public Font LabelFont;
            public IColor LabelTickColor;
            public IColor LabelTextColor;
        }

        /// <summary>
        /// Time units in microseconds, the unit DrawRealtime gets from the timescale;
        /// MicrosPerMillisecond also turns microseconds into the milliseconds that
        /// TimeSpan.FromMilliseconds expects.
        /// </summary>
        private const long MicrosPerMillisecond = 1000;
        private const long MicrosPerSecond = 1000000;
        private const long MicrosPerMinute = MicrosPerSecond * 60;
        private const long MicrosPerHour = MicrosPerMinute * 60;

        private ThemeData _themeData;
        /// <summary>
        /// Source of the timescale, the world/view coordinate mapping and the label list, and the
        /// receiver of label clicks.
        /// </summary>
        private TimelineView _owner;

        public TimelineXAxisView(TimelineView owner)
        {
            MarginTop = 1;
            _owner = owner;
            ThemeClass = ".XAxis";
            Height = 30;
            Width = -1;
            TakesFocus = false;
            RenderMode = RenderMode.AutomaticCached;
        }

        private TimeFormat _timeFormat;
        /// <summary>
        /// Bar draws the ruler in bars and beats; any other value draws clock time. Assigning the
        /// current value does not trigger a redraw.
        /// </summary>
        public TimeFormat TimeFormat
        {
            get { return _timeFormat; }
            set
            {
                if (_timeFormat != value)
                {
                    _timeFormat = value;
                    Invalidate();
                }
            }
        }

        private TimelineLabel _selectedLabel;
        /// <summary>
        /// OnDraw compares each label against this one and draws the match with the selected
        /// background and Selected-state colors.
        /// </summary>
        public TimelineLabel SelectedLabel
        {
            get { return _selectedLabel; }
            set
            {
                if (_selectedLabel != value)
                {
                    _selectedLabel = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Returns the label whose box contains pt, or null. Each box uses the same geometry as
        /// OnDraw: it starts at the label's view x, is the text width plus 2 wide, and is half the
        /// view height tall. The list is searched from the end, so where boxes overlap the later
        /// label in the list is returned.
        /// </summary>
        public TimelineLabel HitTestLabel(Vector pt)
        {
            var labels = SuperviewOfType<TimelineView>().Labels;
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                var label = labels[i];
                var x = _owner.WorldToView(label.Position);
                var tm = _themeData.LabelFont.MeasureString(label.Text);
                var rc = new Rectangle(x, 0, tm.Width + 2, Height / 2);
                if (rc.Contains(pt))
                    return label;
            }

            return null;
        }

        /// <summary>
        /// Only a primary press is checked against the labels. A press on a label goes to the owner
        /// and the touch is updated to EventPropagation instead of being passed to the base view;
        /// any other touch, or a press elsewhere, gets the default handling.
        /// </summary>
        protected override void OnTouch(Touch touch)
        {
            if (touch.IsPrimary && touch.State == TouchState.Pressed)
            {
                var l = HitTestLabel(touch.ViewPoint(this));
                if (l != null)
                {
                    _owner.OnLabelClicked(l);
                    touch.Update(TouchState.EventPropagation);
                }
                else
                {
                    base.OnTouch(touch);
                }
            }
            else
            {
                base.OnTouch(touch);
            }
        }

        /// <summary>
        /// Without a timescale only the base background is drawn, and no labels either. Ticks are
        /// drawn first so labels paint over them.
        /// </summary>
        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);

            if (_owner.Timescale == null)
                return;

            if (_timeFormat==TimeFormat.Bar)
                DrawMusical(ctx);
            else
                DrawRealtime(ctx);

            // Draw Labels
            foreach (var label in _owner.Labels)
            {
                var x = _owner.WorldToView(label.Position);

                var tm = _themeData.LabelFont.MeasureString(label.Text);
                var rc = new Rectangle(x, 0, tm.Width + 2, Height / 2);
                var cs = label == SelectedLabel ? ControlState.Selected : ControlState.Normal;
                // The selected label uses the theme's selected background; the others use the
                // shared background color at the index of their Color value.
                ctx.DrawDrawable(SelectedLabel == label ? _themeData.SelectedLabelBackground : (IDrawable)BasicColors.BackgroundColors[(int)label.Color], rc);
                ctx.DrawText(label.Text, rc, _themeData.LabelFont, _themeData.LabelTextColor.Resolve(cs), Gravity.Left | Gravity.CenterV, 1);
                // A 1-pixel line from the top edge down to the middle marks the label's exact
                // position, since the text box extends to the right of it.
                ctx.FillRectangle(new Rectangle(x, 0, 1, VisibleBounds.Height / 2).Snap(DpiContent), _themeData.LabelTickColor.Resolve(cs));
            }
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();

            // HitTestLabel and OnDraw read fonts and colors from _themeData, so they depend on
            // this having run.
            _themeData = GetThemeClass<ThemeData>();
            Background = _themeData.Background;

            Invalidate();
        }

        /// <summary>
        /// Chooses a bar spacing that leaves room for the bar numbers, then draws minor bar ticks,
        /// bar numbers with their major ticks, and, when every bar is numbered, beat and half-beat
        /// ticks inside each bar. Bar indexes are zero-based internally and shown one-based.
        /// </summary>
        private void DrawMusical(DrawingContext ctx)
        {
            // Work out time range we're displaying
            var timeScale = _owner.Timescale;
            var bounds = VisibleBounds;
            long startPos = _owner.ViewToWorld(bounds.Left);
            long endPos = _owner.ViewToWorld(bounds.Right);
            var startMusicPos = timeScale.ConvertPositionToMusicalPosition(startPos);
            var endMusicPos = timeScale.ConvertPositionToMusicalPosition(endPos);
            // The end bar is moved one past the bar at the right edge, because the loops below
            // stop before endMusicPos.barNumber and the partly visible last bar must still be
            // drawn.
            endMusicPos.barNumber++;

            var viewXOfWorldZero = _owner.WorldToView(0);

            // Work out the minimum gap between major ticks
            long minUnits = timeScale.ShortestBarInOpaqueUnits;
            // Spacing is worked out for the shortest bar, so longer bars are at least as far
            // apart; the text of the last bar number stands in for the widest label.
            double labelWidth = _themeData.MajorTickFont.MeasureString(endMusicPos.barNumber.ToString()).Width;

            int majorMultiplier = 1;
            int minorMultiplier = 0;
            int div = 0;
            // Grows the bar step until one step is more than labelWidth + 10 pixels wide. div
            // cycles 1, 2, 3, so the major step runs 1, 2, 5, 10, 20, 50, 100 with minor steps 1,
            // 1, 5, 10, 10, 50. A minor step narrower than labelWidth is dropped to 0. If bars are
            // already wide enough the loop never runs, leaving every bar numbered and no minor bar
            // ticks.
            while (_owner.WorldToView(minUnits * majorMultiplier) - viewXOfWorldZero <= labelWidth + 10)
            {
                // double and go for another go
                div++;
                switch (div)
                {
                    case 1:
                        minorMultiplier = majorMultiplier;
                        majorMultiplier *= 2;
                        break;

                    case 2:
                        minorMultiplier = majorMultiplier / 2;
                        majorMultiplier = majorMultiplier * 5 / 2;
                        break;
                    case 3:
                        minorMultiplier = majorMultiplier;
                        div = 0;
                        majorMultiplier *= 2;
                        break;
                }

                // Check if there's room for minor ticks
                if (_owner.WorldToView(minUnits * minorMultiplier) - viewXOfWorldZero < labelWidth)
                    minorMultiplier = 0;
            }

            // Round down to next lowest major multiplier
            int startBar = startMusicPos.barNumber;
            // Starts on a multiple of the step so ticks land on the same bars while scrolling.
            // With startBar 37 and a step of 10, drawing begins at bar index 30, shown as 31.
            // Negative positions are clamped to bar 0.
            if (majorMultiplier > 0)
                startBar = startBar - (startBar % majorMultiplier);
            if (startBar < 0)
                startBar = 0;

            // draw stronger line every major bar, weaker line every minor bar
            if (minorMultiplier > 0)
            {
                // Minor bar ticks sit in the bottom part only, starting 10 pixels below the
                // middle.
                for (int i = startBar; i < endMusicPos.barNumber; i += minorMultiplier)
                {
                    var worldX = timeScale.ConvertMusicalPositionToPosition(new MusicalPosition(i, 0));
                    var x = _owner.WorldToView(worldX);
                    ctx.FillRectangle(new Rectangle(x, bounds.Height / 2 + 10, 1, bounds.Height / 2 - 10).Snap(DpiContent), _themeData.MinorTickColor);
                }
            }

            // Draw bar numbers
            for (int i = startBar; i < endMusicPos.barNumber; i += majorMultiplier)
            {
                // Each major bar gets its number and a tick spanning the lower half; beat detail
                // is added only when every bar is numbered.
                var worldX = timeScale.ConvertMusicalPositionToPosition(new MusicalPosition(i, 0));
                bool labelBeats = false;
                if (majorMultiplier == 1)
                {
                    // Get time sig for this bar
                    var ts = timeScale.TimeSignatures[timeScale.FindTimeSigAtPosition(worldX)];
                    var perBeat = _owner.WorldToView(ts.opaqueUnitsPerBeat) - viewXOfWorldZero;
                    // The time signature found at the bar's start decides the beat length and
                    // count. Beat numbers appear only when a beat is over 80 pixels wide.
                    labelBeats = perBeat > 80;

                    // Draw minor ticks
                    if (_owner.WorldToView(ts.opaqueUnitsPerBeat / 2) - viewXOfWorldZero > 15)
                    {
                        // Half-beat ticks, one after each beat, are added only when half a beat is
                        // over 15 pixels wide. They start 15 pixels below the middle, lower than
                        // the beat ticks.
                        for (int j = 0; j < ts.numerator; j++)
                        {
                            var px = _owner.WorldToView(worldX + ts.opaqueUnitsPerBeat * j + ts.opaqueUnitsPerBeat / 2);
                            ctx.FillRectangle(new Rectangle(px, bounds.Height / 2 + 15, 1, bounds.Height / 2 - 15).Snap(DpiContent), _themeData.MinorTickColor);
                        }
                    }

                    // Draw ticks and beat labels if enough room
                    if (perBeat > 15)
                    {
                        // Beat ticks start at the second beat, since the first beat coincides with
                        // the bar tick. Labels read bar:beat, one-based, so the third beat of bar
                        // index 4 shows 5:3.
                        for (int j = 1; j < ts.numerator; j++)
                        {
                            var px = _owner.WorldToView(worldX + ts.opaqueUnitsPerBeat * j);
                            ctx.FillRectangle(new Rectangle(px, bounds.Height / 2 + 10, 1, bounds.Height / 2 - 10).Snap(DpiContent), _themeData.MinorTickColor);

                            if (labelBeats)
                            {
                                // Draw little tick label
                                var str = string.Format("{0}:{1}", i + 1, j + 1);
                                var textWidth = _themeData.MinorTickFont.MeasureString(str).Width;
                                ctx.DrawText(str, new Rectangle(px, bounds.Height / 2 - 2, textWidth + 4, bounds.Height / 2), _themeData.MinorTickFont, _themeData.MinorTickTextColor, Gravity.Left | Gravity.CenterV);
                            }
                        }
                    }
                }


                // Draw big tick
                var xx = _owner.WorldToView(worldX);
                // When beats are labelled, the bar's own label becomes bar:1 to match its beat
                // labels.
                var strW = string.Format(labelBeats ? "{0}:1" : "{0}", i + 1);
                var txtWidth = _themeData.MajorTickFont.MeasureString(strW).Width;
                ctx.DrawText(strW, new Rectangle(xx, bounds.Height / 2 - 2, txtWidth + 4, bounds.Height / 2), _themeData.MajorTickFont, _themeData.MajorTickTextColor, Gravity.Left | Gravity.CenterV);
                ctx.FillRectangle(new Rectangle(xx, bounds.Height / 2, 1, bounds.Height / 2).Snap(DpiContent), _themeData.MajorTickColor);
            }
        }

        /// <summary>
        /// Turns the visible range into microseconds and estimates how many labels fit. It then
        /// snaps the raw spacing up to a step from a fixed ladder, which also sets the minor step
        /// and decimal places. Finally it walks the range drawing labelled major ticks and
        /// unlabelled minor ticks.
        /// </summary>
        private void DrawRealtime(DrawingContext ctx)
        {
            // Work out time range we're displaying
            var timeScale = _owner.Timescale;
            var bounds = VisibleBounds;
            long startPos = _owner.ViewToWorld(bounds.Left);
            long endPos = _owner.ViewToWorld(bounds.Right);
            long startMicros = timeScale.ConvertPositionToMicros(startPos);
            long endMicros = timeScale.ConvertPositionToMicros(endPos);
            long totalMicros = endMicros - startMicros;

            // Work out reasonable time format
            string BaseFormat = @"m\:ss";
            // Past one hour an hours field is added; prepending hh\:m to m\:ss yields hh\:mm\:ss,
            // so minutes get two digits.
            if (endMicros > MicrosPerHour)
                BaseFormat = @"hh\:m" + BaseFormat;

            var LabelFormat = BaseFormat;
            // These decimal places are only for measuring a likely label width: 3 below one second
            // of visible span, 2 below five seconds, 1 below a minute, and none above that.
            if (totalMicros < MicrosPerSecond)
                LabelFormat += @"\.fff";
            else if (totalMicros < MicrosPerSecond * 5)
                LabelFormat += @"\.ff";
            else if (totalMicros < MicrosPerMinute)
                LabelFormat += @"\.f";

            // work out text size
            var txt = TimeSpan.FromMilliseconds(endMicros/MicrosPerMillisecond).ToString(LabelFormat);
            // The end time is formatted as the sample label because it is the largest value shown.
            var sz = _themeData.MajorTickFont.MeasureString(txt);

            // Number of labels that fit with 20 pixels of gap each, and at least 1. For example,
            // if the sample measures 40 pixels, a 600-pixel view gives 10 steps.
            int steps = (int)(bounds.Width / (sz.Width+20));
            if (steps < 1)
                steps = 1;

            LabelFormat = BaseFormat;
            // The even share of the span per label is rounded up to the next ladder step. For a
            // 12-second span and 10 steps the raw step is 1.2 s, which becomes a 5 s major step
            // and a 1 s minor step. Steps up to 500 ms keep 1 to 3 decimal places; longer ones use
            // whole seconds.
            long majorTimeStep = totalMicros / steps;
            long minorTimeStep;
            if (majorTimeStep <= MicrosPerMillisecond*5)
            {
                LabelFormat = BaseFormat + @"\.fff";
                majorTimeStep = MicrosPerMillisecond*5;
                minorTimeStep = MicrosPerMillisecond;
            }
            else if (majorTimeStep <= MicrosPerMillisecond*10)
            {
                LabelFormat = BaseFormat + @"\.ff";
                majorTimeStep = MicrosPerMillisecond*10;
                minorTimeStep = MicrosPerMillisecond*5;
            }
            else if (majorTimeStep <= MicrosPerMillisecond*50)
            {
                LabelFormat = BaseFormat + @"\.ff";
                majorTimeStep = MicrosPerMillisecond*50;
                minorTimeStep = MicrosPerMillisecond*10;
            }
            else if (majorTimeStep <= MicrosPerMillisecond*100)
            {
                LabelFormat = BaseFormat + @"\.f";
                majorTimeStep = MicrosPerMillisecond*100;
                minorTimeStep = MicrosPerMillisecond*50;
            }
            else if (majorTimeStep <= MicrosPerMillisecond*500)
            {
                LabelFormat = BaseFormat + @"\.f";
                majorTimeStep = MicrosPerMillisecond*500;
                minorTimeStep = MicrosPerMillisecond*100;
            }
            else if (majorTimeStep <= MicrosPerSecond)
            {
                majorTimeStep = MicrosPerSecond;
                minorTimeStep = MicrosPerMillisecond*500;
            }
            else if (majorTimeStep <= MicrosPerSecond*5)
            {
                majorTimeStep = MicrosPerSecond*5;
                minorTimeStep = MicrosPerSecond;
            }
            else if (majorTimeStep < MicrosPerSecond*10)
            {
                majorTimeStep = MicrosPerSecond*10;
                minorTimeStep = MicrosPerSecond*5;
            }
            else if (majorTimeStep < MicrosPerSecond*15)
            {
                majorTimeStep = MicrosPerSecond*15;
                minorTimeStep = MicrosPerSecond*5;
            }
            else if (majorTimeStep <= MicrosPerSecond*30)
            {
                majorTimeStep = MicrosPerSecond*30;
                minorTimeStep = MicrosPerSecond*10;
            }
            else if (majorTimeStep <= MicrosPerMinute)
            {
                majorTimeStep = MicrosPerMinute;
                minorTimeStep = MicrosPerSecond*15;
            }
            else if (majorTimeStep <= MicrosPerMinute*5)
            {
                majorTimeStep = MicrosPerMinute*5;
                minorTimeStep = MicrosPerSecond*10;
            }
            else if (majorTimeStep <= MicrosPerMinute*15)
            {
                majorTimeStep = MicrosPerMinute*15;
                minorTimeStep = MicrosPerMinute*5;
            }
            else if (majorTimeStep <= MicrosPerMinute*30)
            {
                majorTimeStep = MicrosPerMinute*30;
                minorTimeStep = MicrosPerMinute*10;
            }
            else if (majorTimeStep <= MicrosPerHour)
            {
                majorTimeStep = MicrosPerHour;
                minorTimeStep = MicrosPerMinute*15;
            }
            else
            {
                // Beyond an hour, the one-hour step and its 15-minute minor step are doubled
                // together until the step reaches the raw value: 1 h, 2 h, 4 h and so on.
                long m = majorTimeStep;
                majorTimeStep = MicrosPerHour;
                minorTimeStep = MicrosPerMinute*15;
                while (m > majorTimeStep)
                {
                    majorTimeStep *= 2;
                    minorTimeStep *= 2;
                }
            }

            // Rounds the start down to a whole major step so labels fall on round times; a start
            // of 7.3 s with a 5 s step begins at 5 s, left of the view.
            long iTime = (startMicros / majorTimeStep) * majorTimeStep;
            // Round down to a major step
            double lastX = -10000;
            while (iTime < endMicros)
            {
                long ticks = timeScale.ConvertMicrosToPosition(iTime);

                double x = _owner.WorldToView(ticks);
                // A major tick whose x falls inside the previous label's space is skipped, label
                // and tick both, so text does not overlap; its minor ticks below are still drawn.
                if (x >= lastX)
                {
                    // Draw the tick
                    var label = TimeSpan.FromMilliseconds(iTime/MicrosPerMillisecond).ToString(LabelFormat);
                    var textWidth = _themeData.MajorTickFont.MeasureString(label).Width;
                    ctx.DrawText(label, new Rectangle(x, bounds.Height / 2 - 2, textWidth + 4, bounds.Height / 2), _themeData.MajorTickFont, _themeData.MajorTickTextColor, Gravity.Left | Gravity.CenterV);
                    ctx.FillRectangle(new Rectangle(x, bounds.Height / 2, 1, bounds.Height / 2).Snap(DpiContent), _themeData.MajorTickColor);
                    lastX = x + textWidth + 4 + 10;
                }

                // Minor ticks fill the gap up to, but not including, the next major time, and
                // start 10 pixels below the middle.
                for (long i = iTime + minorTimeStep; i < iTime + majorTimeStep; i += minorTimeStep)
                {
                    ticks = timeScale.ConvertMicrosToPosition(i);
                    x = _owner.WorldToView(ticks);

                    // Draw the tick
                    ctx.FillRectangle(new Rectangle(x, bounds.Height / 2 + 10, 1, bounds.Height / 2 - 10).Snap(DpiContent), _themeData.MinorTickColor);
                }
                iTime += majorTimeStep;
            }
        }
    }
}
