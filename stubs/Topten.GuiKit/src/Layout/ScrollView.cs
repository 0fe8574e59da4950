// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>
    /// Shows part of a larger content view: the content view is measured to its own size and
    /// moved by the scroll offset.
    /// </summary>
    public class ScrollView : View
    {
        View _contentView;

        public ScrollView()
        {
            HorizontalScrollbar = new ScrollBar(this);
        }

        public View ContentView
        {
            get => _contentView;
            set
            {
                _contentView?.RemoveFromSuperview();
                _contentView = value;
                if (value != null)
                    SubViews.Add(value);
            }
        }

        public ScrollBar HorizontalScrollbar { get; }
        public ScrollBarStyle HorizontalScrollBarStyle { get; set; }
        public ScrollBarStyle VerticalScrollBarStyle { get; set; }
        public bool HorizontalMouseWheel { get; set; }

        /// <summary>Called when the scroll position changes.</summary>
        public Action Scrolled { get; set; }

        Vector _offset;

        internal Vector ContentViewOffset => _offset;

        /// <summary>Scroll so the content's top-left is at the negative of offset.</summary>
        public void ScrollTo(Vector offset)
        {
            if (_contentView != null)
            {
                var max = new Vector(
                    Math.Max(0, _contentView.FramePixels.Width - FramePixels.Width) / DpiContent.Value,
                    Math.Max(0, _contentView.FramePixels.Height - FramePixels.Height) / DpiContent.Value);
                offset = new Vector(Math.Clamp(offset.X, -max.X, 0), Math.Clamp(offset.Y, -max.Y, 0));
            }
            if (offset == _offset)
                return;
            _offset = offset;
            InvalidateLayout();
            Scrolled?.Invoke();
        }

        /// <summary>Scroll the content view's own ContentOffset to an offset (the animation ends at once).</summary>
        public void AnimatedScrollTo(Vector offset)
        {
            OnScrollStarted();
            if (_contentView != null)
                _contentView.ContentOffset = offset;
            OnScrollFinished();
        }

        protected virtual void OnScrollStarted() { }
        protected virtual void OnScrollFinished() { }
        protected virtual void OnUserScrollStarted() { }
        protected virtual void OnUserScrollFinished() { }

        protected override void OnLayoutSubviews()
        {
            if (_contentView == null)
                return;
            var dpi = DpiContent;
            var b = OnGetLayoutBounds();
            var s = _contentView.Measure(dpi, MeasureKind.Normal, b.Width, b.Height);
            var off = dpi.ToPixels(_offset);
            PlaceChild(_contentView, new RectangleI(b.Left + off.X, b.Top + off.Y, Math.Max(s.Width, b.Width), Math.Max(s.Height, b.Height)));
        }
    }
}
