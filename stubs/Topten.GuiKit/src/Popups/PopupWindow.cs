// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Topten.GuiKit
{
    /// <summary>
    /// A popup. Track() opens it: its Content gets a ViewHost of its own, sized to the
    /// content and placed next to the anchor view in screen pixels (there is no real window).
    /// EndTrack() closes it.
    /// </summary>
    public class PopupWindow
    {
        static readonly List<PopupWindow> _open = new List<PopupWindow>();

        public PopupWindow(bool modal)
        {
        }

        public View Content { get; set; }
        public bool Transparent { get; set; }
        public string ThemeScope { get; set; }
        public Gravity AnchorPoint { get; set; } = Gravity.TopLeft;
        public Gravity PopupPoint { get; set; } = Gravity.TopLeft;
        public Vector AnchorOffset { get; set; }
        public PopupPlacementStrategy PlacementStrategy { get; set; }

        View _anchorView;
        Gravity _anchorGravity;

        public ViewHost Host { get; private set; }

        public bool IsOpen => _open.Contains(this);

        public static IReadOnlyList<ViewHost> OpenHosts => _open.Select(x => x.Host).ToList();

        public static IReadOnlyList<PopupWindow> OpenWindows => _open.ToList();

        /// <summary>Anchor the popup to a point of a view (its gravity picks the corner/edge).</summary>
        public void AnchorToView(View view, Gravity gravity)
        {
            _anchorView = view;
            _anchorGravity = gravity;
        }

        /// <summary>Open the popup.</summary>
        public void Track()
        {
            if (IsOpen || Content == null)
                return;
            var dpi = _anchorView?.ViewHost?.Dpi ?? ScaleFactor.One;
            Host = new ViewHost(Content, 1, 1, dpi.Value)
            {
                Window = this,
                Theme = _anchorView?.Theme,
            };
            OnWillOpen();
            var size = Content.Measure(dpi, MeasureKind.Normal, -1, -1);
            if (size.Width <= 0) size.Width = dpi.ToPixels(100);
            if (size.Height <= 0) size.Height = dpi.ToPixels(24);

            // Anchor point on the view, in screen pixels
            var anchor = VectorI.Zero;
            if (_anchorView != null)
            {
                var host = _anchorView.ViewHost;
                var b = _anchorView.VisibleBounds;
                double ax = (_anchorGravity & Gravity.HorizontalMask) == Gravity.Right ? b.Right : (_anchorGravity & Gravity.HorizontalMask) == Gravity.CenterH ? b.CenterX : b.Left;
                double ay = (_anchorGravity & Gravity.VerticalMask) == Gravity.Bottom ? b.Bottom : (_anchorGravity & Gravity.VerticalMask) == Gravity.CenterV ? b.CenterY : b.Top;
                var hp = _anchorView.ToHostPixels(new Vector(ax, ay) + AnchorOffset);
                anchor = new VectorI((int)hp.X + (host?.ScreenOrigin.X ?? 0), (int)hp.Y + (host?.ScreenOrigin.Y ?? 0));
            }

            // The popup's AnchorPoint goes at the anchor
            int x = anchor.X, y = anchor.Y;
            var ah = AnchorPoint & Gravity.HorizontalMask;
            var av = AnchorPoint & Gravity.VerticalMask;
            if (ah == Gravity.Right) x -= size.Width; else if (ah == Gravity.CenterH) x -= size.Width / 2;
            if (av == Gravity.Bottom) y -= size.Height; else if (av == Gravity.CenterV) y -= size.Height / 2;

            Host.SizePoints = new Size(dpi.ToPoints(size.Width), dpi.ToPoints(size.Height));
            Host.ScreenOrigin = new VectorI(x, y);
            Host.Layout();
            if (Host.FocusedView == null)
                Content.TakeFocus(true);
            _open.Add(this);
            OnDidOpen();
        }

        /// <summary>Close the popup.</summary>
        public void EndTrack()
        {
            if (!_open.Remove(this))
                return;
            Host.SetFocus(null);
            Content._host = null;
            OnDidClose();
        }

        /// <summary>Close every open popup.</summary>
        public static void EndTrackAll()
        {
            foreach (var p in _open.ToList())
                p.EndTrack();
        }

        protected virtual void OnWillOpen() { }
        protected virtual void OnDidOpen() { }
        protected virtual void OnDidClose() { }
    }
}
