// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;

namespace Topten.GuiKit
{
    /// <summary>A drop-down choice of Items; shows the selected one (OnFormatItem makes the text).</summary>
    public class ComboBox<T> : View
    {
        public ComboBox()
        {
            Width = 120;
            Height = AutoSize.WrapContent;
            Padding = new EdgeInsets(4, 2, 4, 2);
            TakesFocus = true;
            TabStop = true;
        }

        public List<T> Items { get; } = new List<T>();

        T _selectedItem;
        public T SelectedItem
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                Invalidate();
            }
        }

        public int SelectedIndex
        {
            get => Items.IndexOf(_selectedItem);
            set => SelectedItem = value >= 0 && value < Items.Count ? Items[value] : default(T);
        }

        protected virtual string OnFormatItem(T item) => item?.ToString();


        /// <summary>Select by user action: next/previous item (Up/Down keys).</summary>
        protected override void OnKey(Key key)
        {
            if (key.IsPress && (key.KeyCode == KeyCode.Up || key.KeyCode == KeyCode.Down) && Items.Count > 0)
            {
                int i = Math.Clamp(SelectedIndex + (key.KeyCode == KeyCode.Down ? 1 : -1), 0, Items.Count - 1);
                SelectedItem = Items[i];
                key.Handled = true;
                return;
            }
            base.OnKey(key);
        }

        class ThemeData
        {
            public IDrawable Background = new ShapeDrawable(new Color(60, 62, 70), null, 3);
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
            return new SizeI(dpi.ToPixels(60), (int)Math.Ceiling(font.LineHeight * dpi.Value));
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);
            var font = _themeData?.Font ?? SystemMetrics.DefaultFont;
            var color = _themeData?.TextColor?.Resolve(ControlState) ?? Theme.TextColor;
            var r = ContentBounds;
            ctx.DrawText("▾", new Rectangle(r.Right - 10, r.Top, 10, r.Height), font, color, Gravity.Center, 1);
            r.Width -= 12;
            ctx.DrawText(Items.Contains(_selectedItem) ? OnFormatItem(_selectedItem) : "", r, font, color, Gravity.CenterLeft, 1);
        }
    }
}
