// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Linq;

namespace Topten.GuiKit
{
    /// <summary>
    /// Lays its subviews out in a row or a column, Spacing points apart. Subviews that fill
    /// (-1) along the axis share the space the others leave.
    /// </summary>
    public class LinearLayout : View
    {
        public LinearLayout(Orientation orientation)
        {
            Orientation = orientation;
        }

        public LinearLayout() : this(Orientation.Horizontal)
        {
        }

        public Orientation Orientation { get; set; }

        double _spacing;
        public double Spacing
        {
            get => _spacing;
            set { _spacing = value; InvalidateMeasure(); }
        }

        bool Horizontal => Orientation == Orientation.Horizontal;

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            int along = 0, across = 0, count = 0;
            int spacing = dpi.ToPixels(Spacing);
            foreach (var v in SubViews.Where(x => !x.Gone))
            {
                var m = dpi.ToPixels(v.Margins);
                var s = Horizontal
                    ? v.Measure(dpi, measureKind, -1, parentHeight < 0 ? -1 : Math.Max(0, parentHeight - m.Height))
                    : v.Measure(dpi, measureKind, parentWidth < 0 ? -1 : Math.Max(0, parentWidth - m.Width), -1);
                along += Horizontal ? s.Width + m.Width : s.Height + m.Height;
                across = Math.Max(across, Horizontal ? s.Height + m.Height : s.Width + m.Width);
                count++;
            }
            if (count > 1)
                along += spacing * (count - 1);
            return Horizontal ? new SizeI(along, across) : new SizeI(across, along);
        }

        protected override void OnLayoutSubviews()
        {
            var dpi = DpiContent;
            var bounds = OnGetLayoutBounds();
            var views = SubViews.Where(x => !x.Gone).ToList();
            if (views.Count == 0)
                return;
            int spacing = dpi.ToPixels(Spacing);
            int space = (Horizontal ? bounds.Width : bounds.Height) - spacing * (views.Count - 1);
            int crossSpace = Horizontal ? bounds.Height : bounds.Width;

            // Measure the ones that don't fill along the axis
            var sizes = new SizeI[views.Count];
            int used = 0, fillers = 0;
            for (int i = 0; i < views.Count; i++)
            {
                var v = views[i];
                var m = dpi.ToPixels(v.Margins);
                bool fills = (Horizontal ? v.Width : v.Height) == AutoSize.Fill;
                if (fills)
                {
                    fillers++;
                    used += Horizontal ? m.Width : m.Height;
                    continue;
                }
                sizes[i] = Horizontal
                    ? v.Measure(dpi, MeasureKind.Normal, -1, Math.Max(0, crossSpace - m.Height))
                    : v.Measure(dpi, MeasureKind.Normal, Math.Max(0, crossSpace - m.Width), -1);
                used += Horizontal ? sizes[i].Width + m.Width : sizes[i].Height + m.Height;
            }
            int fillEach = fillers == 0 ? 0 : Math.Max(0, (space - used) / fillers);

            int pos = Horizontal ? bounds.Left : bounds.Top;
            for (int i = 0; i < views.Count; i++)
            {
                var v = views[i];
                var m = dpi.ToPixels(v.Margins);
                bool fills = (Horizontal ? v.Width : v.Height) == AutoSize.Fill;
                int len = fills ? fillEach : (Horizontal ? sizes[i].Width : sizes[i].Height);
                int crossAvail = crossSpace - (Horizontal ? m.Height : m.Width);
                int cross;
                double crossSetting = Horizontal ? v.Height : v.Width;
                if (crossSetting == AutoSize.Fill)
                    cross = crossAvail;
                else if (fills)
                {
                    var s = Horizontal ? v.Measure(dpi, MeasureKind.Normal, len, crossAvail) : v.Measure(dpi, MeasureKind.Normal, crossAvail, len);
                    cross = Math.Min(crossAvail, Horizontal ? s.Height : s.Width);
                }
                else
                    cross = Math.Min(crossAvail, Horizontal ? sizes[i].Height : sizes[i].Width);

                var g = v.Gravity;
                RectangleI rect;
                if (Horizontal)
                {
                    var vg = g & Gravity.VerticalMask;
                    int y = Align(vg == 0 ? Gravity.Top : vg, Gravity.Top, Gravity.Bottom, bounds.Top + m.Top, crossAvail, cross);
                    rect = new RectangleI(pos + m.Left, y, len, cross);
                    pos += m.Width + len + spacing;
                }
                else
                {
                    var hg = g & Gravity.HorizontalMask;
                    int x = Align(hg == 0 ? Gravity.Left : hg, Gravity.Left, Gravity.Right, bounds.Left + m.Left, crossAvail, cross);
                    rect = new RectangleI(x, pos + m.Top, cross, len);
                    pos += m.Height + len + spacing;
                }
                PlaceChild(v, rect);
            }
        }
    }
}
