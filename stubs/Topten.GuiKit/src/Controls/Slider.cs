// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Topten.GuiKit
{
    /// <summary>
    /// A horizontal slider. Position (0..1) maps to Value through PositionToValue/ValueToPosition.
    /// Dragging moves it (Shift for fine steps), Ctrl-click returns it to HomeValue, arrow keys
    /// step it, PageUp/PageDown step by PageSize percent or to the next tick.
    /// </summary>
    public class Slider : View
    {
        public Slider()
        {
            Width = AutoSize.Fill;
            Height = 20;
            PositionToValue = x => x;
            ValueToPosition = x => x;
            FormatValue = x => x.ToString("0.00");
            TakesFocus = true;
            TabStop = true;
        }

        /// <summary>A tick mark; Snap ticks catch a drag that passes near them.</summary>
        public class Tick
        {
            public double Value;
            public string Title;
            public bool Major;
            public bool Snap;
        }

        public Func<double, double> PositionToValue;
        public Func<double, double> ValueToPosition;
        public Func<double, string> FormatValue;

        public event Action ValueChanged;

        public List<Tick> InplaceTicks { get; } = new List<Tick>();
        public List<Tick> PopupTicks { get; } = new List<Tick>();

        public string Title { get; set; }
        public double HomeValue { get; set; }
        public double PageSize { get; set; } = 10;
        public bool PageToTicks { get; set; }
        public bool ShowValueOnChange { get; set; }
        public bool TrackInPopup { get; set; }
        public Func<bool> PointerLock { get; set; }

        double _value;

        public double Value
        {
            get => _value;
            set => SetValue(value, false, false);
        }

        public double Position
        {
            get => ValueToPosition(_value);
            set => SetValue(PositionToValue(Math.Clamp(value, 0, 1)), false, false);
        }

        /// <summary>Set the value (kept within the range of positions 0..1); fire raises ValueChanged.</summary>
        public void SetValue(double value, bool fire, bool animate)
        {
            double lo = PositionToValue(0), hi = PositionToValue(1);
            if (lo > hi)
                (lo, hi) = (hi, lo);
            value = Math.Clamp(value, lo, hi);
            if (value == _value)
                return;
            _value = value;
            Invalidate();
            if (fire)
                ValueChanged?.Invoke();
        }

        void SetPositionFromUser(double pos)
        {
            pos = Math.Clamp(pos, 0, 1);
            // Snap ticks catch positions within 1% of them
            foreach (var t in InplaceTicks.Where(x => x.Snap))
            {
                if (Math.Abs(ValueToPosition(t.Value) - pos) < 0.01)
                {
                    SetValue(t.Value, true, false);
                    return;
                }
            }
            SetValue(PositionToValue(pos), true, false);
        }

        Rectangle TrackRect
        {
            get
            {
                var r = ContentBounds;
                return new Rectangle(r.Left + 6, r.Top, Math.Max(1, r.Width - 12), r.Height);
            }
        }

        double PositionAt(Vector pt) => (pt.X - TrackRect.Left) / TrackRect.Width;

        double _dragStartPos;
        Vector _dragStartPt;

        protected override void OnTouch(Touch touch)
        {
            switch (touch.State)
            {
                case TouchState.Start:
                    if (PointerLock != null && PointerLock())
                    {
                        touch.Update(TouchState.End);
                        return;
                    }
                    touch.Update(TouchState.Dragged);
                    if (Keyboard.IsKeyPressed(KeyCode.Control))
                    {
                        SetValue(HomeValue, true, false);
                        touch.Update(TouchState.End);
                        return;
                    }
                    _dragStartPt = touch.ViewPoint(this);
                    _dragStartPos = Position;
                    // A press away from the thumb jumps there
                    if (Math.Abs(PositionAt(_dragStartPt) - Position) * TrackRect.Width > 6)
                    {
                        SetPositionFromUser(PositionAt(_dragStartPt));
                        _dragStartPos = Position;
                    }
                    break;

                case TouchState.DragFirst:
                case TouchState.Moved:
                {
                    var pt = touch.ViewPoint(this);
                    double scale = Keyboard.IsKeyPressed(KeyCode.Shift) ? 0.1 : 1;
                    SetPositionFromUser(_dragStartPos + (pt.X - _dragStartPt.X) / TrackRect.Width * scale);
                    break;
                }
            }
            base.OnTouch(touch);
        }

        protected override void OnKey(Key key)
        {
            if (key.IsPress)
            {
                double step = Keyboard.IsKeyPressed(KeyCode.Shift) ? 0.001 : 0.01;
                switch (key.KeyCode)
                {
                    case KeyCode.Left:
                    case KeyCode.Down:
                        SetPositionFromUser(Position - step);
                        key.Handled = true;
                        return;
                    case KeyCode.Right:
                    case KeyCode.Up:
                        SetPositionFromUser(Position + step);
                        key.Handled = true;
                        return;
                    case KeyCode.PageUp:
                    case KeyCode.PageDown:
                        Page(key.KeyCode == KeyCode.PageUp ? 1 : -1);
                        key.Handled = true;
                        return;
                    case KeyCode.Home:
                        SetValue(HomeValue, true, false);
                        key.Handled = true;
                        return;
                }
            }
            base.OnKey(key);
        }

        void Page(int dir)
        {
            if (PageToTicks && InplaceTicks.Count > 0)
            {
                var pos = Position;
                var ticks = InplaceTicks.Select(t => ValueToPosition(t.Value)).OrderBy(x => x).ToList();
                var next = dir > 0 ? ticks.Where(x => x > pos + 1e-9).DefaultIfEmpty(1).First() : ticks.Where(x => x < pos - 1e-9).DefaultIfEmpty(0).Last();
                SetPositionFromUser(next);
                return;
            }
            SetPositionFromUser(Position + dir * PageSize / 100);
        }

        class ThemeData
        {
            public IColor TrackColor = new StateColor(new Color(24, 25, 30));
            public IColor FillColor = new StateColor(new Color(80, 160, 230));
            public IColor ThumbColor = new StateColor(new Color(220, 220, 228));
            public IColor TickColor = new StateColor(new Color(150, 150, 160));
        }

        ThemeData _themeData;

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData = Theme.GetClass<ThemeData>(ResolvedThemeClass);
        }

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            return dpi.ToPixels(new Size(100, 20));
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);
            var td = _themeData ?? new ThemeData();
            var tr = TrackRect;
            double cy = tr.CenterY;
            ctx.FillRectangle(new Rectangle(tr.Left, cy - 2, tr.Width, 4), td.TrackColor.Resolve(ControlState));
            double pos = Math.Clamp(Position, 0, 1);
            ctx.FillRectangle(new Rectangle(tr.Left, cy - 2, tr.Width * pos, 4), td.FillColor.Resolve(ControlState));
            foreach (var t in InplaceTicks)
            {
                double tp = ValueToPosition(t.Value);
                if (tp < 0 || tp > 1)
                    continue;
                double x = tr.Left + tr.Width * tp;
                ctx.FillRectangle(new Rectangle(x - 0.5, tr.Bottom - (t.Major ? 5 : 3), 1, t.Major ? 5 : 3), td.TickColor.Resolve(ControlState));
            }
            double tx = tr.Left + tr.Width * pos;
            ctx.DrawDrawable(new ShapeDrawable(td.ThumbColor.Resolve(ControlState), null, 2), new Rectangle(tx - 3, tr.Top + 2, 6, tr.Height - 4), ControlState);
        }
    }
}
