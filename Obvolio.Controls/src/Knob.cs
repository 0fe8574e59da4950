/*
 * A rotary control that holds one value and shows it as a 0–1 position, converted both ways
 * through the PositionToValue and ValueToPosition delegates. Input comes from touch, keyboard, the
 * mouse wheel, a drag inside the popup and typed quick entry. Every change goes through
 * SetPosition or SetValue, which clamp to the range, redraw, and raise ValueChanged only for
 * user-driven changes. A touch or Return/Space opens a PopupPanel that stores itself in _popup,
 * shows the formatted value, takes focus and turns drags on its label into changes. OnDraw picks
 * one tile of the theme drawable by position.
 */
using System;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio
{
    // A really basic knob
    public class Knob : View, IQuickEntry
    {
        /// <summary>
        /// Static, so one setting covers every knob. Normal and SelectWhenFocused (without Control)
        /// hand the wheel to the base view; any other mode falls through and adjusts the value.
        /// </summary>
        public static MouseWheelMode MouseWheelMode = MouseWheelMode.SelectWhenFocused;

        /// <summary>
        /// Raised only when a change is made with fire set (touch, keys, wheel, drag, quick entry);
        /// assigning Value or Position from code never raises it.
        /// </summary>
        public Action<double> ValueChanged;

        /// <summary>
        /// Used for the popup text, the "value" tooltip placeholder and the default popup sizing
        /// string.
        /// </summary>
        public Func<double, string> FormatValue;
        /// <summary>
        /// Called by quick entry, which turns any exception into an InvalidOperationException.
        /// </summary>
        public Func<string, double> ParseValue;

        // The x axis in these functions is the external linear do-re-mi position
        public Func<double, double> PositionToValue;
        /// <summary>
        /// SetValue clamps to PositionToValue(0)..PositionToValue(1), so that pair sets the value
        /// range; the two delegates are expected to invert each other for Position to round-trip.
        /// </summary>
        public Func<double, double> ValueToPosition;

        /// <summary>
        /// Null until OnLoadTheme runs; OnControlStateChanged checks for this, OnDraw does not.
        /// </summary>
        ThemeData _themeData;

        double _value;
        /// <summary>
        /// Set by the PopupPanel constructor and cleared in OnDidClose; OnTouch opens no new popup
        /// while it is non-null.
        /// </summary>
        PopupPanel _popup;

        /// <summary>
        /// Null means SizePopupToFitString falls back to FormatValue(1.0), "1.00" with the default
        /// formatter.
        /// </summary>
        string _sizePopupToFitString;
        /// <summary>
        /// Divisor in the drag formula in CreateDragGesture.
        /// </summary>
        double _sensitivity = 1;

        public Knob()
        {
            ThemeClass = "Knob";

            Width = -2;
            Height = -2;

            TakesFocus = true;
            TabStop = true;

            SmallIncrement = 0.01;
            LargeIncrement = 0.1;

            PositionToValue = x => x;
            ValueToPosition = x => x;

            FormatValue = x => x.ToString("0.00");
            ParseValue = x => double.Parse(x);
        }

        /// <summary>
        /// The setter clamps to 0–1 and doesn't raise ValueChanged.
        /// </summary>
        public double Position
        {
            get
            {
                return ValueToPosition(_value);
            }
            set
            {
                SetPosition(value, false);
            }
        }

        /// <summary>
        /// The setter clamps to the delegate range and doesn't raise ValueChanged.
        /// </summary>
        public double Value
        {
            get
            {
                return _value;
            }
            set
            {
                SetValue(value, false);
            }
        }

        /// <summary>
        /// Restored by Control+touch or Control+Home, both of which raise ValueChanged.
        /// </summary>
        public double HomeValue
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        }

        public string SizePopupToFitString
        {
            get
            {
                return _sizePopupToFitString ?? FormatValue(1.0);
            }
            set
            {
                _sizePopupToFitString = value;
            }
        }

        // Pixels per 100%
        public double Sensitivity
        {
            // Multiplied by 100 in the drag formula: at 1, an upward mouse drag of 100 view units
            // covers the whole range. A touch drag needs 250, and holding Shift makes it ten times
            // as many.
            get
            {
                return _sensitivity;
            }
            set
            {
                _sensitivity = value;
            }
        }

        public double SmallIncrement
        {
            get;
            set;
        }

        public double LargeIncrement
        {
            get;
            set;
        }

        /// <summary>
        /// For touch only, the hit area grows by 10 DPI-scaled units on each side of the frame, so
        /// small knobs are easier to hit.
        /// </summary>
        public override View HitTest(PointerKind pointerKind, VectorI pointPixels, bool excludeDisabled)
        {
            if (pointerKind == PointerKind.Touch)
            {
                var hitRect = FramePixels.Inflate(DpiFrame.ToPixels(10), DpiFrame.ToPixels(10));
                if (hitRect.Contains(pointPixels))
                    return this;
            }

            return base.HitTest(pointerKind, pointPixels, excludeDisabled);
        }

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            // The size comes from the theme drawable's point size, or 32×32 points if there is no
            // theme or no point size.
            return dpi.ToPixels(_themeData?.Knob?.PointSize ?? new Size(32, 32));
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);

            // This colossal kludge supports both vertical strip and horizontal strip knobs
            var tileCount = _themeData.Knob.TryGetSizeInTiles() ?? new SizeI(1, 1);

            // Position selects a tile in reading order. In a 1×64 vertical strip, position 0.5
            // gives (64−1)×0.5 = 31.5, truncated to 31, so TileX 0 and TileY 31. In a 64×1 strip
            // the same position gives TileX 31 and TileY 0.
            var tileOffset = (int)((tileCount.Width * tileCount.Height - 1) * Position);
            var options = new DrawableOptions()
            {
                ControlState = ControlState,
                TileX = tileOffset % tileCount.Width,
                TileY = tileOffset / tileCount.Width % tileCount.Height
            };

            ctx.DrawDrawable(_themeData.Knob, ContentBounds, options);
        }

        protected override void OnControlStateChanged(ControlState oldState)
        {
            // Redraws only when the theme drawable reports that the state change alters its look.
            if (_themeData != null && _themeData.Knob.DoesNeedRedraw(oldState, ControlState))
                Invalidate();
        }

        /// <summary>
        /// If set and returning true, a touch start ends the touch after taking focus, with no
        /// popup and no value change.
        /// </summary>
        public Func<bool> PointerLock { get; set; }

        protected override void OnTouch(Touch touch)
        {
            base.OnTouch(touch);

            // Only the primary touch starts anything, and only at its start while no popup is
            // open.
            if (!touch.IsPrimary)
                return;

            if (touch.State == TouchState.Start && _popup == null)
            {
                TakeFocus(true);

                if (PointerLock != null && PointerLock())
                {
                    touch.Update(TouchState.End);
                    return;
                }

                // Control held at touch start resets to HomeValue instead of opening the popup.
                if (Keyboard.IsKeyPressed(Key.CONTROL))
                {
                    SetValue(HomeValue, true);
                    return;
                }

                // The PopupPanel constructor transfers this touch to its value label, so a
                // following drag is handled by KeyTextView.OnTouch.
                ShowPopup(touch);
                touch.Update(TouchState.End);
            }
        }

        /// <summary>
        /// A parse failure is rethrown as "Invalid value" without the original exception. A value
        /// whose position falls outside 0–1 is rejected rather than clamped. An accepted value
        /// raises ValueChanged.
        /// </summary>
        bool IQuickEntry.OnQuickEntry(string str)
        {
            double val;
            try
            {
                val = ParseValue(str);
            }
            catch
            {
                throw new InvalidOperationException("Invalid value");
            }

            double pos = ValueToPosition(val);
            if (pos < 0 || pos > 1)
                throw new InvalidOperationException("Value out of range");

            SetValue(val, true);
            return true;
        }

        protected override void OnWheel(Vector pt, Vector delta)
        {
            switch (MouseWheelMode)
            {
                case MouseWheelMode.Normal:
                    base.OnWheel(pt, delta);
                    return;

                case MouseWheelMode.SelectWhenFocused:
                    if (!Keyboard.IsKeyPressed(Key.CONTROL))
                    {
                        base.OnWheel(pt, delta);
                        return;
                    }
                    break;
            }

            // Vertical wheel delta is used unless there is horizontal delta. Each delta unit moves
            // a quarter of an increment in value units: with LargeIncrement 0.1, delta 1 moves
            // 0.025, or 0.0025 with Shift and SmallIncrement 0.01.
            if (delta.X == 0)
            {
                MoveBy((Keyboard.IsKeyPressed(Key.SHIFT) ? delta.Y * SmallIncrement : delta.Y * LargeIncrement) / 4);
            }
            else
            {
                MoveBy((Keyboard.IsKeyPressed(Key.SHIFT) ? delta.X * SmallIncrement : delta.X * LargeIncrement) / 4);
            }
        }

        protected override void OnKey(Key key)
        {
            // Only presses are handled. Return and Space open the popup with no touch, so it
            // anchors as in the non-indirect case. Other keys go to ProcessKeyPress, and unhandled
            // keys go to the base view.
            if (key.IsPress)
            {
                switch (key.KeyCode)
                {
                    case Key.RETURN:
                    case Key.SPACE:
                        ShowPopup(null);
                        return;
                }

                if (ProcessKeyPress(key))
                    return;
            }

            base.OnKey(key);
        }

        public override string GetTooltipPlaceholder(string name)
        {
            // Supplies the formatted current value for a "value" placeholder in tooltip text.
            if (name == "value")
                return FormatValue(Value);

            return base.GetTooltipPlaceholder(name);
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();

            _themeData = GetThemeClass<ThemeData>();
        }

        /// <summary>
        /// Also called by the popup's KeyTextView, so the same keys work while the popup has focus.
        /// Arrow and Page keys step in value units through MoveBy, while Home and End jump to the
        /// position extremes.
        /// </summary>
        bool ProcessKeyPress(Key key)
        {
            switch (key.KeyCode)
            {
                case Key.UP:
                case Key.RIGHT:
                    MoveBy(Keyboard.IsKeyPressed(Key.CONTROL) ? LargeIncrement : SmallIncrement);
                    return true;

                case Key.DOWN:
                case Key.LEFT:
                    MoveBy(Keyboard.IsKeyPressed(Key.CONTROL) ? -LargeIncrement : -SmallIncrement);
                    return true;

                case Key.PAGEUP:
                    MoveBy(LargeIncrement);
                    return true;

                case Key.PAGEDOWN:
                    MoveBy(-LargeIncrement);
                    return true;

                case Key.HOME:
                    if (Keyboard.IsKeyPressed(Key.CONTROL))
                        SetValue(HomeValue, true);
                    else
                        SetPosition(0, true);
                    return true;

                case Key.END:
                    SetPosition(1, true);
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The locals are captured by the lambdas and act as per-gesture state. Pressing or
        /// releasing Shift mid-drag rebases the start point and position, so switching fine mode
        /// doesn't make the value jump. Upward movement increases the position: a 50-unit mouse
        /// drag with Sensitivity 1 adds 0.5, or 0.05 with Shift; the same drag by touch adds 0.2.
        /// Finishing the drag hides the popup.
        /// </summary>
        Gesture CreateDragGesture()
        {
            bool _fineMode = false;
            double _startPosition = 0;
            Vector _startPoint = Vector.Zero;

            return new GestureDrag(this)
            {
                TakeCapture = true,
                StartDrag = (t) =>
                {
                    _fineMode = Keyboard.IsKeyPressed(Key.SHIFT);
                    _startPosition = Position;
                    _startPoint = t.ViewPoint(this);
                },

                ContinueDrag = (t) =>
                {
                    bool fine = Keyboard.IsKeyPressed(Key.SHIFT);
                    if (fine != _fineMode)
                    {
                        _startPoint = t.ViewPoint(this);
                        _startPosition = Position;
                        _fineMode = fine;
                    }

                    double dy = _startPoint.Y - t.ViewPoint(this).Y;
                    double max = t.PointerKind == PointerKind.Touch ? 2.5 : 1.0;
                    // SetPosition clamps the result, so overshooting the ends just pins at 0 or 1.
                    SetPosition(_startPosition + (dy / (_sensitivity * max * 100 * (_fineMode ? 10 : 1))), true);
                },

                Finished = (t) =>
                {
                    // PopupWindow.EndTrackAll ends tracking for every popup window, not only this
                    // knob's.
                    HidePopup();
                }
            };
        }

        /// <summary>
        /// Clamps to 0–1 and returns early when the current Position already equals the target. It
        /// then converts through PositionToValue and refreshes any open popup's text.
        /// </summary>
        void SetPosition(double value, bool fire)
        {
            if (value < 0)
                value = 0;
            if (value > 1)
                value = 1;
            if (Position == value)
                return;

            SetValue(PositionToValue(value), fire);
            UpdatePopup();
        }

        /// <summary>
        /// Clamps to the delegate range, so a value past either end lands on PositionToValue(0) or
        /// PositionToValue(1). An unchanged value returns before Invalidate and before
        /// ValueChanged.
        /// </summary>
        private void SetValue(double value, bool fire)
        {
            if (value < PositionToValue(0))
                value = PositionToValue(0);
            if (value > PositionToValue(1))
                value = PositionToValue(1);
            if (_value == value)
                return;

            _value = value;
            Invalidate();

            if (fire && ValueChanged != null)
                ValueChanged(value);
            return;
        }

        void ShowPopup(Touch touch)
        {
            // touch is null for keyboard opening; the constructor also stores the panel in _popup
            // itself.
            _popup = new PopupPanel(this, touch);
        }

        void HidePopup()
        {
            PopupWindow.EndTrackAll();
        }

        void UpdatePopup()
        {
            _popup?.Update();
        }

        /// <summary>
        /// Steps in value units, not position units, so the effect of an increment depends on the
        /// PositionToValue mapping; SetValue clamps the result.
        /// </summary>
        void MoveBy(double delta)
        {
            SetValue(Value + delta, true);
            UpdatePopup();
        }

        /// <summary>
        /// A horizontal row with the title and a focusable value label. Keyboard and drag input on
        /// the label are routed back to the owning knob.
        /// </summary>
        class PopupPanel : PopupWindow
        {
            Knob _owner;
            TextView _valueLabel;

            class KeyTextView : TextView
            {
                Gesture _gesture;
                PopupPanel _owner;

                public KeyTextView(string text, PopupPanel owner) : base(text)
                {
                    _owner = owner;
                }

                protected override void OnKey(Key key)
                {
                    // Return and Escape close the popup; other keys reuse the owner's
                    // ProcessKeyPress, and anything unhandled goes to the base TextView.
                    if (key.EventKind == KeyEventKind.KeyDown)
                    {
                        switch (key.KeyCode)
                        {
                            case Key.RETURN:
                            case Key.ESCAPE:
                                _owner._owner.HidePopup();
                                return;
                        }

                        if (_owner._owner.ProcessKeyPress(key))
                            return;
                    }

                    base.OnKey(key);
                }


                protected override void OnTouch(Touch touch)
                {
                    // The drag gesture is created lazily on the first DragFirst and kept for the
                    // panel's lifetime, so every later touch on the label is fed to it.
                    if (_gesture == null && touch.State == TouchState.DragFirst)
                        _gesture = _owner._owner.CreateDragGesture();

                    _gesture?.Update(touch);
                    base.OnTouch(touch);
                }
            }

            public PopupPanel(Knob owner, Touch touch) : base(false)
            {
                _owner = owner;
                // Registered before the content is built so the owner sees the popup at once.
                _owner._popup = this;

                var bg = new PopupBackgroundView()
                {
                    ContentScale = owner.DpiContent / owner.HostDpiScale
                };

                bg.ContentView = new LinearLayout(Orientation.Horizontal)
                {
                    Padding = new EdgeInsets(3, 3, 3, 3),
                    Spacing = string.IsNullOrEmpty(_owner.Title) ? 0 : 5,
                    Width = -2,
                    Height = -2,

                    InitSubViews = new View[] { 
                                    new TextView(_owner.Title)
                                    {
                                        Gravity = Gravity.Left
                                    },

                                    _valueLabel = new KeyTextView("Value", this)
                                    {
                                        MeasurementText = _owner.SizePopupToFitString,
                                        TakesFocus=true,
                                    },
                                },
                };
                Content = bg;
                Transparent = true;

                // For an indirect touch, the popup's top-left sits at the knob's centre-right.
                // Otherwise, including keyboard opening, the popup's centre-right sits at the
                // knob's top-left, to its left.
                if (touch != null && touch.Kind == TouchKind.Indirect)
                {
                    AnchorToView(owner, Gravity.CenterRight);
                    AnchorPoint = Gravity.TopLeft;
                }
                else
                {
                    AnchorToView(owner, Gravity.TopLeft);
                    AnchorPoint = Gravity.CenterRight;
                }

                Track();

                // Hands the opening touch to the label so its drag reaches KeyTextView.OnTouch.
                touch?.Transfer(_valueLabel);
            }

            protected override void OnWillOpen()
            {
                base.OnWillOpen();
                Update();
                // Focusing the label routes keys to KeyTextView.OnKey while the popup is open.
                _valueLabel.TakeFocus(true);
            }

            protected override void OnDidClose()
            {
                // Clearing the reference lets the next touch open a new popup.
                _owner._popup = null;
                base.OnDidClose();
            }

            public void Update()
            {
                _valueLabel.Text = _owner.FormatValue(_owner.Value);
            }


        }

        class ThemeData
        {
            /// <summary>
            /// Defaults to a plain colour; OnDraw uses 1×1 tiles when the drawable reports no tile
            /// size.
            /// </summary>
            public IDrawable Knob = Color.Black;
        }
    }
}
