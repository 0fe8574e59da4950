// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Topten.GuiKit
{
    /// <summary>The header row of a table: column titles and widths.</summary>
    public class ColumnHeaders : View
    {
        /// <summary>A column: title and width in points.</summary>
        public class Column
        {
            public string Title { get; set; }

            double _width = 80;
            public double Width
            {
                get => _width;
                set
                {
                    _width = value;
                    Owner?.RaiseLayoutChanged();
                }
            }

            internal ColumnHeaders Owner;
        }

        readonly List<Column> _columns = new List<Column>();

        public ColumnHeaders()
        {
            Width = AutoSize.Fill;
            Height = 20;
            ThemeClass = "ColumnHeaders";
        }

        public IList<Column> Columns => _columns;

        public Column[] InitColumns
        {
            set
            {
                _columns.Clear();
                foreach (var c in value)
                {
                    c.Owner = this;
                    _columns.Add(c);
                }
                RaiseLayoutChanged();
            }
        }

        public double TotalWidth => _columns.Sum(x => x.Width);

        public event Action ColumnLayoutChanged;

        internal void RaiseLayoutChanged()
        {
            ColumnLayoutChanged?.Invoke();
            Invalidate();
        }

        class ThemeData
        {
            public IDrawable Background = new ShapeDrawable(new Color(52, 54, 62), null, 0);
            public IColor TextColor;
            public Font Font = new Font(null, 11, true);
        }

        ThemeData _themeData;

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData = GetThemeClass<ThemeData>();
            Background = _themeData.Background;
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);
            double x = 0;
            var color = _themeData?.TextColor?.Resolve(ControlState) ?? Theme.TextColor;
            foreach (var c in _columns)
            {
                ctx.DrawText(c.Title, new Rectangle(x + 4, 0, c.Width - 8, ContentBounds.Height), _themeData?.Font, color, Gravity.CenterLeft, 1);
                x += c.Width;
                ctx.FillRectangle(new Rectangle(x - 1, 3, 1, ContentBounds.Height - 6), color.WithAlpha(0.3f));
            }
        }
    }
}
