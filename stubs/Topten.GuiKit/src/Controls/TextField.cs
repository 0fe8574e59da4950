// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>
    /// A one-line text entry. Typed characters edit the text (focus selects it all, so typing
    /// replaces it), Backspace deletes, Return commits; Up/Down (or the spinner) step it.
    /// Setting Text from code doesn't call OnTextChanged; user edits do.
    /// </summary>
    public class TextField : View
    {
        /// <summary>The field holding the keyboard focus, if any.</summary>
        public static TextField FocusedField { get; internal set; }

        public TextField()
        {
            Width = 100;
            Height = AutoSize.WrapContent;
            Padding = new EdgeInsets(4, 2, 4, 2);
            TakesFocus = true;
            TabStop = true;
        }

        string _text = "";
        public string Text
        {
            get => _text;
            set
            {
                value = value ?? "";
                if (_text == value)
                    return;
                _text = value;
                Invalidate();
            }
        }

        public bool HasSpinner { get; set; }

        /// <summary>Steps the text: (text, delta) gives the new text (a Func&lt;string, int, string&gt;).</summary>
        public object SpinnerFunction { get; set; }

        bool _selectAll;

        protected virtual void OnTextChanged() { }

        /// <summary>Step the value: the spinner's arrows, or Up/Down.</summary>
        public void Spin(int delta)
        {
            OnSpinner(delta);
            OnTextChanged();
        }

        protected virtual void OnSpinner(int delta)
        {
            if (SpinnerFunction is Func<string, int, string> f)
                Text = f(Text, delta);
        }

        protected override void OnFocusPresenceChanged()
        {
            _selectAll = ActiveFocusPresence == Presence.Active;
            base.OnFocusPresenceChanged();
        }

        protected override void OnKey(Key key)
        {
            if (key.EventKind == KeyEventKind.Character && key.Characters != null)
            {
                foreach (var ch in key.Characters)
                {
                    if (ch == '\b')
                    {
                        if (_selectAll)
                            Text = "";
                        else if (Text.Length > 0)
                            Text = Text.Substring(0, Text.Length - 1);
                    }
                    else if (ch == '\r' || ch == '\n')
                    {
                        Commit();
                    }
                    else if (!char.IsControl(ch))
                    {
                        Text = _selectAll ? ch.ToString() : Text + ch;
                    }
                    _selectAll = false;
                }
                OnTextChanged();
                key.Handled = true;
                return;
            }
            if (key.IsPress)
            {
                switch (key.KeyCode)
                {
                    case KeyCode.Return:
                        Commit();
                        key.Handled = true;
                        return;
                    case KeyCode.Up:
                        if (HasSpinner) { Spin(1); key.Handled = true; return; }
                        break;
                    case KeyCode.Down:
                        if (HasSpinner) { Spin(-1); key.Handled = true; return; }
                        break;
                }
            }
            base.OnKey(key);
        }

        /// <summary>Finish editing: the field gives up the focus (fields re-format when it goes).</summary>
        void Commit()
        {
            var host = ViewHost;
            if (host != null && host.FocusedView == this)
                host.SetFocus(null);
            _selectAll = false;
        }

        class ThemeData
        {
            public IDrawable Background = new ShapeDrawable(new Color(24, 25, 30), null, 2);
            public IColor TextColor;
            public Font Font;
        }

        ThemeData _themeData;

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData = GetThemeClass<ThemeData>();
            Background = _themeData.Background;
        }

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            var font = _themeData?.Font ?? SystemMetrics.DefaultFont;
            return new SizeI(dpi.ToPixels(40), (int)Math.Ceiling(font.LineHeight * dpi.Value));
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);
            var font = _themeData?.Font ?? SystemMetrics.DefaultFont;
            var color = _themeData?.TextColor?.Resolve(ControlState) ?? Theme.TextColor;
            var r = ContentBounds;
            if (HasSpinner)
            {
                var sr = new Rectangle(r.Right - 8, r.Top, 8, r.Height);
                ctx.DrawText("▴", new Rectangle(sr.Left, sr.Top, sr.Width, sr.Height / 2), font, color.WithAlpha(0.6f), Gravity.Center, 1);
                ctx.DrawText("▾", new Rectangle(sr.Left, sr.Top + sr.Height / 2, sr.Width, sr.Height / 2), font, color.WithAlpha(0.6f), Gravity.Center, 1);
                r.Width -= 10;
            }
            ctx.DrawText(Text, r, font, Enabled ? color : color.WithAlpha(0.5f), Gravity.CenterLeft, 1);
            if (ActiveFocusPresence == Presence.Active)
                ctx.StrokeRectangle(VisibleBounds.Inflate(-0.5, -0.5), Theme.AccentColor);
        }
    }
}
