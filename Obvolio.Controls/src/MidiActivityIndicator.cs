/*
 * Shows recent MIDI activity as a control state. SetActivity timestamps Data and Sensed events;
 * each animation tick first polls LevelProvider if set, then UpdateDisplay chooses Data, Sensed or
 * Idle from how long ago each was seen compared with DisplayPeriodSeconds. Only a change of level
 * updates StateChecked and StateIndeterminate, which the theme's Indicator drawable, used as the
 * background, presents.
 */
using Obvolio.Core;
using System;
using Topten.GuiKit;

namespace Obvolio
{
    public class MidiActivityIndicator : View
    {
        ThemeData _themeData;

        MidiActivityLevel _displayedLevel;
        double _timeOfLastData;
        double _timeOfLastSense;

        public MidiActivityIndicator()
        {
            DisplayPeriodSeconds = 0.2;
            RenderMode = RenderMode.Always;
            WantsAnimationTimer = true;
            ThemeClass = "MidiActivityIndicator";
        }

        public void SetActivity(MidiActivityLevel level)
        {
            // Any other level, such as Idle, records nothing; the display goes idle only when the
            // timestamps age out.
            switch (level)
            {
                case MidiActivityLevel.Data:
                    _timeOfLastData = AnimationTimer.CurrentTime;
                    break;
                case MidiActivityLevel.Sensed:
                    _timeOfLastSense = AnimationTimer.CurrentTime;
                    break;
            }
        }

        /// <summary>
        /// Polled on every animation tick, so a provider that keeps returning Data keeps the
        /// indicator in the Data state.
        /// </summary>
        public Func<MidiActivityLevel> LevelProvider;


        public double DisplayPeriodSeconds
        {
            get;
            set;
        }

        protected override void OnAnimationTimer()
        {
            if (LevelProvider != null)
            {
                SetActivity(LevelProvider());
            }

            UpdateDisplay();
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData = GetThemeClass<ThemeData>();
            Background = _themeData.Indicator;
        }

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            return dpi.ToPixels(new Size(20, 20));
        }


        MidiActivityLevel CalculateDisplayLevel()
        {
            double now = AnimationTimer.CurrentTime;

            // Data
            if (now - _timeOfLastData < DisplayPeriodSeconds)
                return MidiActivityLevel.Data;

            // Sensing
            if (now - _timeOfLastSense < DisplayPeriodSeconds)
                return MidiActivityLevel.Sensed;

            // Idle
            return MidiActivityLevel.Idle;
        }

        void UpdateDisplay()
        {
            var displayLevel = CalculateDisplayLevel();

            // State properties are set only when the level changes.
            if (displayLevel != _displayedLevel)
            {
                _displayedLevel = displayLevel;

                switch (_displayedLevel)
                {
                    case MidiActivityLevel.Data:
                        StateChecked = true;
                        StateIndeterminate = false;
                        break;

                    case MidiActivityLevel.Sensed:
                        StateChecked = false;
                        StateIndeterminate = true;
                        break;

                    case MidiActivityLevel.Idle:
                        StateIndeterminate = false;
                        StateChecked = false;
                        break;
                }
            }
        }

        class ThemeData
        {
            public IDrawable Indicator = Color.Black;
        }
    }
}
