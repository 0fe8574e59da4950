/*
 * Stacks three views over one frame: a LevelMeter inset by Padding, a Slider that takes input and
 * holds the value, and a HandleView that draws the themed handle. The slider's changes are
 * forwarded to this view's ValueChanged, and the handle is repainted. The handle is placed from
 * the slider's Position across the meter's frame, and its view never becomes a hit target, so
 * pointer input reaches the other views. Focus, the pointer lock and tooltip placeholders are
 * delegated to the slider. The measured size is the meter's size plus the padding.
 */
using System;
using Obvolio.Core;
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// Combines a level meter with a slider (used for the final output fader)
    /// </summary>
    public class CombinedSlider : View
    {
        /// <summary>
        /// A public delegate field invoked with the slider's new value, not an event.
        /// </summary>
        public Action<double> ValueChanged;
        /// <summary>
        /// Static, so every instance shares it for both the meter inset and the measured size.
        /// </summary>
        public static EdgeInsets Padding = new EdgeInsets(5, 0, 2, 5);
        Slider _slider;
        LevelMeter _levelMeter;
        HandleView _handleView;

        class ThemeData
        {
            public IDrawable Handle;
        }
        ThemeData _themeData;

        public CombinedSlider()
        {
            ThemeClass = "CombinedSliderMeter";
            _levelMeter = new LevelMeter();
            _slider = new Slider();
            _slider.RenderAlignment = default(Gravity);
            _slider.Kind = SliderKind.Gain;
            _slider.TakesFocus = true;
            _handleView = new HandleView(this);

            SubViews.Add(_levelMeter);
            SubViews.Add(_slider);
            SubViews.Add(_handleView);

            _slider.ValueChanged += () =>
            {
                ValueChanged?.Invoke(_slider.Value);
                // The handle position depends on the slider position, and the HandleView caches
                // its content, so it must be invalidated to move.
                _handleView.Invalidate();
            };
        }

        public Func<bool> PointerLock
        {
            get => _slider.PointerLock;
            set => _slider.PointerLock = value;
        }

        public Slider Slider => _slider;
        public LevelMeter LevelMeter => _levelMeter;

        public int MaxChannels
        {
            get => _levelMeter.MaxChannels;
            set => _levelMeter.MaxChannels = value;
        }

        public IAudioPeaks Provider
        {
            get => _levelMeter.Provider;
            set => _levelMeter.Provider = value;
        }

        public double Value
        {
            get => _slider.Value;
            set => _slider.Value = value;
        }

        protected override void OnLayoutSubviews()
        {
            _slider.FramePixels = ContentBoundsPixels;
            // Only the meter is inset, and the handle drawing uses the meter's frame for its
            // horizontal range.
            _levelMeter.FramePixels = ContentBoundsPixels.ApplyInsets(DpiContent.ToPixels(Padding));
            _handleView.FramePixels = ContentBoundsPixels;
            base.OnLayoutSubviews();
        }

        public override string GetTooltipPlaceholder(string name)
        {
            return _slider.GetTooltipPlaceholder(name);
        }

        protected override void OnGeometryChanged(GeometryFlag flags)
        {
            // Child frames are derived from this view's bounds, so any geometry change needs a new
            // layout.
            InvalidateLayout();
            base.OnGeometryChanged(flags);
        }

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            // The padding size is converted to pixels and added to the meter's own measurement.
            return _levelMeter.Measure(dpi, measureKind, parentWidth, parentHeight) + DpiContent.ToPixels(Padding.Size);
        }


        protected override View FindViewToTakeFocus()
        {
            return _slider;
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData = GetThemeClass<ThemeData>();
        }

        protected override void OnControlStateChanged(ControlState oldState)
        {
            // Assumes the theme has loaded before state changes; Handle may be null.
            if (_themeData.Handle != null && _themeData.Handle.DoesNeedRedraw(oldState, ControlState))
                Invalidate();

            base.OnControlStateChanged(oldState);
        }

        void OnDrawHandle(DrawingContext ctx)
        {
            if (_themeData.Handle != null)
            { 
                // Calculate position of handle view
                var handleSize = _themeData.Handle.PointSize.Value;
                // The handle is centred over the point at Position along the meter's inner width.
                // For example, a meter at left 5 and width 100, position 0.5 and a handle 10 wide
                // give 5 + 2 + 97×0.5 - 5 = 50.5. Its bottom sits on the bottom of the content.
                var handlePosX = _levelMeter.Frame.Left + 2 + (_levelMeter.Frame.Width - 3) * _slider.Position - handleSize.Width / 2;

                // Draw it
                ctx.DrawDrawable(_themeData.Handle, new Rectangle(handlePosX, ContentBounds.Height - handleSize.Height, handleSize.Width, handleSize.Height), ControlState);
            }
        }

        class HandleView : View
        {
            CombinedSlider _owner;

            public HandleView(CombinedSlider owner)
            {
                _owner = owner;
                // Its drawing is cached, so it is repainted only when invalidated from the
                // slider's change handler.
                RenderMode = RenderMode.CacheContent;
            }

            protected override void OnDraw(DrawingContext ctx)
            {
                _owner.OnDrawHandle(ctx);
            }


            public override View HitTest(PointerKind pointerKind, VectorI pointPixels, bool excludeDisabled)
            {
                // Returning null keeps this overlay from ever taking pointer input.
                return null;
            }
        }
    }
}
