// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;

namespace Topten.GuiKit
{
    /// <summary>
    /// A bar: its items (SubViews) in a row from the left, an optional Left container before
    /// them, a Center container centred in the bar and a Right container at the right end.
    /// </summary>
    public class BarLayout : View
    {
        readonly LayoutContainer _main = new LayoutContainer();
        View _left, _center, _right;

        public BarLayout()
        {
            base.SubViews.Add(_main);
        }

        /// <summary>The bar's items (they live in its main container).</summary>
        public new IList<View> SubViews => _main.SubViews;

        public View LeftContainer
        {
            get => _left;
            set { Replace(ref _left, value); }
        }

        public View CenterContainer
        {
            get => _center;
            set { Replace(ref _center, value); }
        }

        public View RightContainer
        {
            get => _right;
            set { Replace(ref _right, value); }
        }

        void Replace(ref View slot, View value)
        {
            slot?.RemoveFromSuperview();
            slot = value;
            if (value != null)
                base.SubViews.Add(value);
            InvalidateLayout();
        }

        protected override void OnLayoutSubviews()
        {
            var dpi = DpiContent;
            var b = OnGetLayoutBounds();
            int x = b.Left, right = b.Right;
            SizeI M(View v) => v.Measure(dpi, MeasureKind.Normal, -1, b.Height);
            if (_left != null && !_left.Gone)
            {
                var s = M(_left);
                PlaceChild(_left, new RectangleI(x, b.Top, s.Width, b.Height));
                x += s.Width;
            }
            if (_right != null && !_right.Gone)
            {
                var s = M(_right);
                right -= s.Width;
                PlaceChild(_right, new RectangleI(right, b.Top, s.Width, b.Height));
            }
            var ms = M(_main);
            PlaceChild(_main, new RectangleI(x, b.Top, Math.Min(ms.Width, Math.Max(0, right - x)), b.Height));
            if (_center != null && !_center.Gone)
            {
                var s = M(_center);
                PlaceChild(_center, new RectangleI(b.Left + (b.Width - s.Width) / 2, b.Top, s.Width, b.Height));
            }
        }

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            int w = 0, h = 0;
            foreach (var v in base.SubViews)
            {
                if (v.Gone)
                    continue;
                var s = v.Measure(dpi, measureKind, -1, -1);
                w += s.Width;
                h = Math.Max(h, s.Height);
            }
            return new SizeI(w, h);
        }
    }
}
