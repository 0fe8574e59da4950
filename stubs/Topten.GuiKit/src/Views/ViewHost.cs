// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>
    /// Hosts a view tree in place of a window: sizes and lays it out, draws it into an image
    /// through SkiaSharp, keeps the keyboard focus, and delivers pointer, wheel and key
    /// events to its views. Popup windows get hosts of their own, placed in the same
    /// pixel space ("screen") at ScreenOrigin.
    /// </summary>
    public class ViewHost
    {
        public ViewHost(View root, double width, double height, double scale = 1.0)
        {
            RootView = root;
            Dpi = new ScaleFactor(scale);
            SizePoints = new Size(width, height);
            root._host = this;
            foreach (var v in root.AllSubViews(true))
                v.EnsureTheme();
            foreach (var v in root.AllSubViews(true))
                v.SendHostAttached();
        }

        public View RootView { get; }
        public ScaleFactor Dpi { get; }
        public Size SizePoints { get; set; }
        public Theme Theme { get; set; }

        /// <summary>The popup window shown by this host, or null for a main host.</summary>
        public object Window { get; internal set; }

        /// <summary>Top-left of this host in screen pixels.</summary>
        public VectorI ScreenOrigin { get; internal set; }

        /// <summary>Show (or hide, for null) a tap overlay: the stand-in draws none.</summary>
        public void ShowTapOverlay(Touch touch)
        {
        }

        public SizeI SizePixels => Dpi.ToPixels(SizePoints);

        /// <summary>Size the root view to the host and lay the tree out.</summary>
        public void Layout()
        {
            var size = SizePixels;
            RootView.FramePixels = new RectangleI(0, 0, size.Width, size.Height);
            RootView.LayoutSubviews();
        }

        /// <summary>Lay out and draw the tree into a new image.</summary>
        public SKImage Render()
        {
            Layout();
            var size = SizePixels;
            var info = new SKImageInfo(Math.Max(1, size.Width), Math.Max(1, size.Height), SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var surface = SKSurface.Create(info))
            {
                surface.Canvas.Clear(SKColors.Transparent);
                var ctx = new SkiaDrawingContext(surface, Dpi);
                RootView.Render(ctx);
                ctx.Dispose();
                return surface.Snapshot();
            }
        }

        /// <summary>Draw the tree and the open popups over it, and write a PNG file.</summary>
        public void SavePng(string fileName, bool includePopups = true)
        {
            Layout();
            var size = SizePixels;
            var info = new SKImageInfo(Math.Max(1, size.Width), Math.Max(1, size.Height), SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var surface = SKSurface.Create(info))
            {
                surface.Canvas.Clear(SKColors.Transparent);
                using (var img = Render())
                    surface.Canvas.DrawImage(img, 0, 0);
                if (includePopups)
                {
                    foreach (var p in PopupWindow.OpenHosts)
                    {
                        using (var img = p.Render())
                            surface.Canvas.DrawImage(img, p.ScreenOrigin.X - ScreenOrigin.X, p.ScreenOrigin.Y - ScreenOrigin.Y);
                    }
                }
                using (var snap = surface.Snapshot())
                using (var data = snap.Encode(SKEncodedImageFormat.Png, 100))
                using (var fs = System.IO.File.Create(fileName))
                    data.SaveTo(fs);
            }
        }

        /// <summary>Give every view that wants it an animation tick.</summary>
        public void TickAnimation()
        {
            AnimationTimer.NextTick();
            RootView.TickAnimation();
            foreach (var p in PopupWindow.OpenHosts.ToList())
                p.RootView.TickAnimation();
        }

        #region Focus

        public View FocusedView { get; private set; }

        internal void SetFocus(View view)
        {
            if (FocusedView == view)
                return;
            var old = FocusedView;
            FocusedView = view;

            var newChain = new HashSet<View>();
            for (var v = view; v != null; v = v.Superview)
                newChain.Add(v);

            // Clear presence on the old chain not in the new one
            for (var v = old; v != null; v = v.Superview)
            {
                if (!newChain.Contains(v))
                    v.ActiveFocusPresence = Presence.None;
            }

            TextField.FocusedField = view as TextField;

            if (view != null)
            {
                for (var v = view.Superview; v != null; v = v.Superview)
                {
                    v.ActiveFocusPresence = Presence.Passive;
                    v.NotifyChildFocus(view);
                }
                view.ActiveFocusPresence = Presence.Active;
            }
        }

        #endregion

        #region Input

        /// <summary>The host (this one or an open popup's) under a screen point, topmost first.</summary>
        static ViewHost HostAt(ViewHost main, VectorI screen)
        {
            foreach (var p in PopupWindow.OpenHosts.AsEnumerable().Reverse())
            {
                var r = new RectangleI(p.ScreenOrigin.X, p.ScreenOrigin.Y, p.SizePixels.Width, p.SizePixels.Height);
                if (r.Contains(screen))
                    return p;
            }
            return main;
        }

        VectorI ToScreen(Vector pt) => new VectorI(ScreenOrigin.X + Dpi.ToPixels(pt.X), ScreenOrigin.Y + Dpi.ToPixels(pt.Y));

        View _hovered;

        /// <summary>
        /// Move the mouse, no button pressed, to a point (points, host coordinates): the view under
        /// it gets the mouse presence (Active; its superviews Passive) and a mouse-move touch.
        /// </summary>
        public void PointerHover(Vector pt)
        {
            Layout();
            var screen = ToScreen(pt);
            var host = HostAt(this, screen);
            var target = host.RootView.HitTest(PointerKind.Mouse, new VectorI(screen.X - host.ScreenOrigin.X, screen.Y - host.ScreenOrigin.Y), true);
            var chain = new HashSet<View>();
            for (var v = target; v != null; v = v.Superview)
                chain.Add(v);
            for (var v = _hovered; v != null; v = v.Superview)
            {
                if (!chain.Contains(v))
                    v.MousePresence = Presence.None;
            }
            _hovered = target;
            if (target == null)
                return;
            for (var v = target.Superview; v != null; v = v.Superview)
                v.MousePresence = Presence.Passive;
            target.MousePresence = Presence.Active;
            Deliver(new Touch
            {
                PointerKind = PointerKind.Mouse,
                Kind = TouchKind.Indirect,
                IsMouseMove = true,
                ScreenPixels = new Vector(screen.X, screen.Y),
                TargetView = target,
                State = TouchState.None,
            });
        }

        /// <summary>Press a pointer at a point (points, host coordinates); returns the live touch. A mouse moves there first.</summary>
        public Touch PointerDown(Vector pt, PointerKind kind = PointerKind.Mouse, bool alternate = false, int tapCount = 1)
        {
            if (kind == PointerKind.Mouse)
                PointerHover(pt);
            Layout();
            var screen = ToScreen(pt);
            var host = HostAt(this, screen);
            var hostPt = new VectorI(screen.X - host.ScreenOrigin.X, screen.Y - host.ScreenOrigin.Y);
            var target = host.RootView.HitTest(kind, hostPt, true);
            var touch = new Touch
            {
                PointerKind = kind,
                Kind = kind == PointerKind.Mouse ? TouchKind.Indirect : TouchKind.Direct,
                IsAlternate = alternate,
                TapCount = tapCount,
                ScreenPixels = new Vector(screen.X, screen.Y),
                TargetView = target,
                State = TouchState.Start,
            };
            if (target == null)
                return touch;

            if (target.TakesFocus && target.TakesFocusOnClick)
                target.TakeFocus(true);

            if (alternate)
                target.DispatchContextMenu(kind, target, touch.ViewPoint(target));

            Deliver(touch);
            return touch;
        }

        /// <summary>Move a pressed pointer to a point (points, host coordinates).</summary>
        public void PointerMove(Touch touch, Vector pt)
        {
            if (touch.IsFinished)
                return;
            var screen = ToScreen(pt);
            touch.ScreenPixels = new Vector(screen.X, screen.Y);
            touch.State = touch.HasMoved ? TouchState.Moved : TouchState.DragFirst;
            touch.HasMoved = true;
            Deliver(touch);
        }

        /// <summary>Release a pressed pointer at a point (points, host coordinates).</summary>
        public void PointerUp(Touch touch, Vector pt)
        {
            if (touch.IsFinished)
                return;
            var screen = ToScreen(pt);
            touch.ScreenPixels = new Vector(screen.X, screen.Y);
            touch.State = TouchState.End;
            Deliver(touch);
            touch.IsFinished = true;
        }

        /// <summary>A whole drag: press at one point, move there in steps, release.</summary>
        public void Drag(Vector from, Vector to, int steps = 8)
        {
            var t = PointerDown(from);
            for (int i = 1; i <= steps; i++)
                PointerMove(t, new Vector(from.X + (to.X - from.X) * i / steps, from.Y + (to.Y - from.Y) * i / steps));
            PointerUp(t, to);
        }

        /// <summary>A click: press and release at a point.</summary>
        public void Click(Vector pt, int tapCount = 1)
        {
            var t = PointerDown(pt, PointerKind.Mouse, false, tapCount);
            PointerUp(t, pt);
        }

        void Deliver(Touch touch)
        {
            if (touch.IsFinished)
                return;
            var target = touch.CaptureView ?? touch.TargetView;
            if (target == null)
                return;
            touch.BeginDispatch();
            target.DispatchTouch(touch);
            if (touch.Transferred != null)
            {
                // The touch goes on in the view it was handed to
                touch.TargetView = touch.Transferred;
                touch.CaptureView = touch.Transferred;
                touch.Transferred = null;
                touch.EndedByView = false;
            }
            else if (touch.EndedByView && touch.State != TouchState.End)
            {
                touch.IsFinished = true;
            }
        }

        /// <summary>
        /// Deliver a key to the focused view (of the topmost popup, if any): its superviews
        /// preview it first, then the focused view gets it (and passes it up if unused).
        /// </summary>
        public void SendKey(Key key)
        {
            var host = PopupWindow.OpenHosts.LastOrDefault() ?? this;
            var target = host.FocusedView ?? host.RootView;
            target.SendKey(key);
        }

        /// <summary>Key down then up.</summary>
        public void PressKey(int keyCode)
        {
            SendKey(Key.Down(keyCode));
            SendKey(Key.Up(keyCode));
        }

        /// <summary>Type text (character events) to the focused view.</summary>
        public void TypeText(string text)
        {
            SendKey(Key.Chars(text));
        }

        #endregion
    }
}
