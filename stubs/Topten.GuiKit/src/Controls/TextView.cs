// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>A text label, sized to its text (or to MeasurementText when set).</summary>
    public class TextView : View
    {
        public TextView() : this(null)
        {
        }

        public TextView(string text)
        {
            _text = text;
            Width = AutoSize.WrapContent;
            Height = AutoSize.WrapContent;
            Padding = new EdgeInsets(2, 1, 2, 1);
        }

        string _text;
        public string Text
        {
            get => _text;
            set
            {
                if (_text == value)
                    return;
                _text = value;
                InvalidateMeasure();
            }
        }

        Font _font;
        public Font Font
        {
            get => _font ?? _themeData?.Font ?? SystemMetrics.DefaultFont;
            set { _font = value; InvalidateMeasure(); }
        }

        int _maxLines;
        public int MaxLines
        {
            get => _maxLines;
            set { _maxLines = value; InvalidateMeasure(); }
        }

        /// <summary>Text to size the view by instead of its own (so it doesn't jump as the text changes).</summary>
        public string MeasurementText { get; set; }

        /// <summary>How the text sits in the view (default: left, vertically centred).</summary>
        public Gravity TextAlignment { get; set; } = Gravity.CenterLeft;

        protected class TextThemeData
        {
            public IColor TextColor;
            public Font Font;
        }

        TextThemeData _themeData;

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData = Theme.GetClass<TextThemeData>(ResolvedThemeClass);
        }

        protected Color ResolveTextColor()
        {
            return _themeData?.TextColor?.Resolve(ControlState) ?? Theme.TextColor;
        }

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            var text = MeasurementText ?? Text;
            var sz = Font.MeasureString(string.IsNullOrEmpty(text) ? " " : text);
            if (!string.IsNullOrEmpty(MeasurementText) && !string.IsNullOrEmpty(Text))
            {
                var own = Font.MeasureString(Text);
                sz.Width = Math.Max(sz.Width, own.Width);
            }
            if (MaxLines == 1)
                sz.Height = Font.LineHeight;
            return new SizeI((int)Math.Ceiling(sz.Width * dpi.Value), (int)Math.Ceiling(sz.Height * dpi.Value));
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);
            if (!ControlState.HasFlag(ControlState.TextHidden))
                ctx.DrawText(Text, ContentBounds, Font, ResolveTextColor(), TextAlignment, MaxLines);
        }
    }
}
