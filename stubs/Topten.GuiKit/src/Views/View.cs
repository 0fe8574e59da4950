// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>
    /// A node of the view tree: geometry (points, with pixel frames), measure and layout,
    /// control state, focus, theme, drawing and input. Width/Height: -1 fills the parent,
    /// -2 sizes to content, a positive value is fixed (points).
    /// </summary>
    public class View
    {
        readonly SubViewCollection _subViews;

        public View()
        {
            _subViews = new SubViewCollection(this);
        }

        #region Tree

        public View Superview { get; private set; }

        public IList<View> SubViews => _subViews;

        public View[] InitSubViews
        {
            set
            {
                foreach (var v in value)
                    _subViews.Add(v);
            }
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public int InternalId { get; set; }
        public int ColumnSpan { get; set; } = 1;
        public bool DebugFlag { get; set; }
        public Dictionary<string, object> LoadMetaData { get; set; }
        public TooltipInfo TooltipInfo { get; set; }

        public IEnumerable<View> AllSubViews(bool includeSelf)
        {
            if (includeSelf)
                yield return this;
            foreach (var v in _subViews.ToList())
            {
                foreach (var d in v.AllSubViews(true))
                    yield return d;
            }
        }

        public T SuperviewOfType<T>() where T : class
        {
            for (var v = Superview; v != null; v = v.Superview)
            {
                if (v is T t)
                    return t;
            }
            return null;
        }

        public void RemoveFromSuperview()
        {
            Superview?._subViews.Remove(this);
        }

        public View FindViewByInternalId(int id)
        {
            return AllSubViews(true).FirstOrDefault(x => x.InternalId == id);
        }

        public View FindNextView(View from, int direction, Func<View, bool> predicate)
        {
            return FindNextView(from, direction, predicate, true);
        }

        /// <summary>The next (direction 1) or previous (-1) descendant after <paramref name="from"/> that matches.</summary>
        public View FindNextView(View from, int direction, Func<View, bool> predicate, bool wrap)
        {
            var all = AllSubViews(false).Where(x => x.IsSuperVisible).ToList();
            if (all.Count == 0)
                return null;
            int index = from == null ? -1 : all.IndexOf(from);
            if (index < 0)
                index = direction > 0 ? -1 : all.Count;
            for (int n = 0; n < all.Count; n++)
            {
                index += direction > 0 ? 1 : -1;
                if (index < 0 || index >= all.Count)
                {
                    if (!wrap)
                        return null;
                    index = (index + all.Count) % all.Count;
                }
                if (all[index] != from && predicate(all[index]))
                    return all[index];
            }
            return null;
        }

        /// <summary>The next tab stop after this view (or the focused view inside it) within its local focus container.</summary>
        public View FindNextTabStop(int direction, bool wrap)
        {
            var container = this;
            while (container.Superview != null && !container.IsLocalFocusContainer)
                container = container.Superview;
            var from = ContainsActiveFocus ? ActiveFocusedView : this;
            return container.FindNextView(from, direction, x => x.TabStop && x.TakesFocus && x.Enabled, wrap);
        }

        internal void OnAdded(View superview)
        {
            Superview = superview;
            NotifySuperviewChanged();
            InvalidateMeasure();
        }

        internal void OnRemoved()
        {
            if (ContainsActiveFocus)
                ViewHost?.SetFocus(null);
            Superview = null;
            NotifySuperviewChanged();
        }

        void NotifySuperviewChanged()
        {
            OnSuperviewChanged();
            foreach (var v in AllSubViews(true))
            {
                v._themeLoaded = false;
                v.OnSuperviewChainChanged();
            }
            if (ViewHost != null)
            {
                foreach (var v in AllSubViews(true))
                    v.EnsureTheme();
                foreach (var v in AllSubViews(true))
                    v.OnHostAttached();
            }
        }

        protected virtual void OnSuperviewChanged() { }
        protected virtual void OnSuperviewChainChanged() { }
        protected virtual void OnHostAttached() { }

        internal void SendHostAttached() => OnHostAttached();

        protected virtual void OnBroadcast(object obj) { }

        #endregion

        #region Host

        internal ViewHost _host;

        /// <summary>The host of the tree (null until the root is put in a host).</summary>
        public ViewHost ViewHost
        {
            get
            {
                var v = this;
                while (v.Superview != null)
                    v = v.Superview;
                return v._host;
            }
        }

        /// <summary>The popup window this view is shown in, if any.</summary>
        public object ContainingWindow => ViewHost?.Window;

        public ScaleFactor DpiContent => ViewHost?.Dpi ?? ScaleFactor.One;
        public ScaleFactor DpiFrame => DpiContent;
        public ScaleFactor HostDpiScale => ViewHost?.Dpi ?? ScaleFactor.One;

        /// <summary>Offset of this view's content origin in host pixels.</summary>
        VectorI HostOriginPixels
        {
            get
            {
                int x = 0, y = 0;
                for (var v = this; v != null; v = v.Superview)
                {
                    var off = v.DpiContent.ToPixels(v.ContentOffset);
                    x += off.X;
                    y += off.Y;
                    if (v.Superview != null)
                    {
                        x += v.FramePixels.Left;
                        y += v.FramePixels.Top;
                    }
                }
                return new VectorI(x, y);
            }
        }

        public Vector ToHostPixels(Vector pt)
        {
            var o = HostOriginPixels;
            return new Vector(o.X + pt.X * DpiContent.Value, o.Y + pt.Y * DpiContent.Value);
        }

        public Vector FromHostPixels(VectorI pt)
        {
            var o = HostOriginPixels;
            return new Vector((pt.X - o.X) / DpiContent.Value, (pt.Y - o.Y) / DpiContent.Value);
        }

        internal Vector FromHostPixels(Vector pt)
        {
            var o = HostOriginPixels;
            return new Vector((pt.X - o.X) / DpiContent.Value, (pt.Y - o.Y) / DpiContent.Value);
        }

        public Vector ConvertCoordsTo(View other, Vector pt)
        {
            return other.FromHostPixels(ToHostPixels(pt));
        }

        #endregion

        #region Geometry

        double _width = -1, _height = -1;

        public double Width
        {
            get => _width;
            set { _width = value; InvalidateMeasure(); }
        }

        public double Height
        {
            get => _height;
            set { _height = value; InvalidateMeasure(); }
        }

        public double MinWidth { get; set; }
        public double MinHeight { get; set; }

        EdgeInsets _margins, _padding;

        public EdgeInsets Margins
        {
            get => _margins;
            set { _margins = value; InvalidateMeasure(); }
        }

        public double MarginTop { get => _margins.Top; set { _margins.Top = value; InvalidateMeasure(); } }
        public double MarginBottom { get => _margins.Bottom; set { _margins.Bottom = value; InvalidateMeasure(); } }

        public EdgeInsets Padding
        {
            get => _padding;
            set { _padding = value; InvalidateMeasure(); }
        }

        /// <summary>Where this view sits in the space its parent gives it (0 = fill it).</summary>
        public Gravity Gravity { get; set; }

        /// <summary>Extra space around the drawn background.</summary>
        public EdgeInsets? DrawPadding { get; set; }

        public Gravity RenderAlignment { get; set; }

        RectangleI _framePixels;

        /// <summary>Position and size in the superview's content coordinates, in pixels.</summary>
        public RectangleI FramePixels
        {
            get => _framePixels;
            set
            {
                if (_framePixels == value)
                    return;
                var old = _framePixels;
                _framePixels = value;
                _layoutValid = false;
                var flags = GeometryFlag.None;
                if (old.Width != value.Width || old.Height != value.Height)
                    flags |= GeometryFlag.AnySize;
                if (old.Left != value.Left || old.Top != value.Top)
                    flags |= GeometryFlag.Position;
                OnGeometryChanged(flags);
                Invalidate();
            }
        }

        /// <summary>Position and size in the superview's content coordinates, in points.</summary>
        public Rectangle Frame
        {
            get => DpiContent.ToPoints(FramePixels);
            set => FramePixels = DpiContent.ToPixels(value);
        }

        protected virtual void OnGeometryChanged(GeometryFlag flags) { }

        /// <summary>The view's own area (points, local coordinates) less its padding.</summary>
        public Rectangle ContentBounds
        {
            get
            {
                var f = DpiContent.ToPoints(new SizeI(FramePixels.Width, FramePixels.Height));
                return new Rectangle(0, 0, f.Width, f.Height).ApplyInsets(Padding);
            }
        }

        public RectangleI ContentBoundsPixels => DpiContent.ToPixels(ContentBounds);

        Vector _contentOffset;
        Size _contentSize;
        EdgeInsets _contentInsets;

        /// <summary>The negative of the scroll position.</summary>
        public Vector ContentOffset
        {
            get => _contentOffset;
            set { _contentOffset = value; Invalidate(); }
        }

        public Size ContentSize
        {
            get => _contentSize;
            set { _contentSize = value; Invalidate(); }
        }

        public EdgeInsets ContentInsets
        {
            get => _contentInsets;
            set { _contentInsets = value; Invalidate(); }
        }

        public void SetContentGeometry(EdgeInsets? insets, Size size, Vector offset)
        {
            if (insets.HasValue)
                _contentInsets = insets.Value;
            _contentSize = size;
            _contentOffset = offset;
            InvalidateLayout();
            Invalidate();
        }

        /// <summary>The visible part of the view in content coordinates: Left/Top are the scroll position.</summary>
        public Rectangle VisibleBounds
        {
            get
            {
                var f = DpiContent.ToPoints(new SizeI(FramePixels.Width, FramePixels.Height));
                return new Rectangle(-ContentOffset.X, -ContentOffset.Y, f.Width, f.Height);
            }
        }

        public RectangleI VisibleBoundsPixels => DpiContent.ToPixels(VisibleBounds);

        /// <summary>Scroll so a rectangle (content coordinates) is visible; asks the superviews first.</summary>
        public void EnsureVisible(Rectangle rect)
        {
            for (var v = Superview; v != null; v = v.Superview)
            {
                if (v.OnEnsureVisible(this, rect))
                    return;
            }
        }

        protected virtual bool OnEnsureVisible(View view, Rectangle rect) => false;

        #endregion

        #region Measure and layout

        bool _layoutValid;

        /// <summary>
        /// Size in pixels this view wants, given the space its parent offers (pixels, -1 = unbounded):
        /// fixed sizes scale, -1 takes the parent's space, -2 asks OnMeasureContent and adds padding.
        /// </summary>
        public SizeI Measure(ScaleFactor dpi, MeasureKind kind, int parentWidth, int parentHeight)
        {
            SizeI content = SizeI.Empty;
            bool needContent = Width == AutoSize.WrapContent || Height == AutoSize.WrapContent
                || (Width == AutoSize.Fill && parentWidth < 0) || (Height == AutoSize.Fill && parentHeight < 0);
            if (needContent)
            {
                var pad = dpi.ToPixels(Padding);
                int cw = parentWidth < 0 ? -1 : Math.Max(0, parentWidth - pad.Width);
                int ch = parentHeight < 0 ? -1 : Math.Max(0, parentHeight - pad.Height);
                if (Width > 0)
                    cw = dpi.ToPixels(Width) - pad.Width;
                if (Height > 0)
                    ch = dpi.ToPixels(Height) - pad.Height;
                content = OnMeasureContent(dpi, kind, cw, ch) + pad.Size;
            }

            int w = Width > 0 ? dpi.ToPixels(Width)
                : Width == AutoSize.Fill && parentWidth >= 0 ? parentWidth
                : Width == 0 ? 0
                : content.Width;
            int h = Height > 0 ? dpi.ToPixels(Height)
                : Height == AutoSize.Fill && parentHeight >= 0 ? parentHeight
                : Height == 0 ? 0
                : content.Height;
            w = Math.Max(w, dpi.ToPixels(MinWidth));
            h = Math.Max(h, dpi.ToPixels(MinHeight));
            return new SizeI(w, h);
        }

        /// <summary>Size of the content in pixels (without padding). The base sizes to the subviews.</summary>
        protected virtual SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            int w = 0, h = 0;
            foreach (var v in SubViews)
            {
                if (v.Gone)
                    continue;
                var m = dpi.ToPixels(v.Margins);
                var s = v.Measure(dpi, measureKind, parentWidth < 0 ? -1 : Math.Max(0, parentWidth - m.Width), parentHeight < 0 ? -1 : Math.Max(0, parentHeight - m.Height));
                w = Math.Max(w, s.Width + m.Width);
                h = Math.Max(h, s.Height + m.Height);
            }
            return new SizeI(w, h);
        }

        public void InvalidateMeasure()
        {
            for (var v = this; v != null; v = v.Superview)
                v._layoutValid = false;
            Invalidate();
        }

        public void InvalidateLayout()
        {
            _layoutValid = false;
            Invalidate();
        }

        /// <summary>Lay out the subviews now if their layout is out of date, then theirs.</summary>
        public void LayoutSubviews()
        {
            if (!_layoutValid)
            {
                _layoutValid = true;
                OnLayoutSubviews();
            }
            foreach (var v in SubViews.ToList())
                v.LayoutSubviews();
        }

        /// <summary>The area (pixels, content coordinates) the subviews are laid out in.</summary>
        protected virtual RectangleI OnGetLayoutBounds()
        {
            return new RectangleI(0, 0, FramePixels.Width, FramePixels.Height).ApplyInsets(DpiContent.ToPixels(Padding));
        }

        /// <summary>Place the subviews. A plain view leaves them where their frames put them; layouts override this.</summary>
        protected virtual void OnLayoutSubviews()
        {
        }

        /// <summary>Measure a child and place it inside a rectangle by its gravity and margins.</summary>
        protected void LayoutChildInRect(View v, RectangleI rect)
        {
            var dpi = DpiContent;
            var area = rect.ApplyInsets(dpi.ToPixels(v.Margins));
            var size = v.Measure(dpi, MeasureKind.Normal, area.Width, area.Height);
            var g = v.Gravity;
            int w = Math.Min(size.Width, area.Width), h = Math.Min(size.Height, area.Height);
            if (g == 0 && v.Width < 0 && v.Width != AutoSize.WrapContent)
                w = area.Width;
            if (g == 0 && v.Height < 0 && v.Height != AutoSize.WrapContent)
                h = area.Height;
            int x = Align(g & Gravity.HorizontalMask, Gravity.Left, Gravity.Right, area.Left, area.Width, w);
            int y = Align(g & Gravity.VerticalMask, Gravity.Top, Gravity.Bottom, area.Top, area.Height, h);
            OnLayoutView(v, new RectangleI(x, y, w, h), Gravity);
        }

        internal static int Align(Gravity g, Gravity near, Gravity far, int start, int space, int size)
        {
            if (g == near)
                return start;
            if (g == far)
                return start + space - size;
            if (g == (near | far))
                return start + (space - size) / 2;
            return start;
        }

        /// <summary>Place a subview at a position (pixels, content coordinates).</summary>
        protected virtual void OnLayoutView(View view, RectangleI newPosition, Gravity parentGravity)
        {
            view.FramePixels = newPosition;
        }

        internal void PlaceChild(View view, RectangleI rect) => OnLayoutView(view, rect, Gravity);

        #endregion

        #region Visibility and state

        bool _visible = true;
        bool _gone;

        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value)
                    return;
                _visible = value;
                NotifySuperVisibility();
            }
        }

        public bool Gone
        {
            get => _gone;
            set
            {
                if (_gone == value)
                    return;
                _gone = value;
                Superview?.InvalidateMeasure();
                NotifySuperVisibility();
            }
        }

        public Visibility Visibility
        {
            get => _gone ? Visibility.Gone : _visible ? Visibility.Visible : Visibility.Hidden;
            set
            {
                Gone = value == Visibility.Gone;
                Visible = value == Visibility.Visible;
            }
        }

        /// <summary>True when this view and every superview is visible.</summary>
        public bool IsSuperVisible
        {
            get
            {
                for (var v = this; v != null; v = v.Superview)
                {
                    if (!v._visible || v._gone)
                        return false;
                }
                return true;
            }
        }

        void NotifySuperVisibility()
        {
            Invalidate();
            foreach (var v in AllSubViews(true))
                v.OnSuperVisibilityChanged();
        }

        protected virtual void OnSuperVisibilityChanged() { }

        ControlState _controlState;

        public ControlState ControlState
        {
            get => _controlState;
            set
            {
                if (_controlState == value)
                    return;
                var old = _controlState;
                _controlState = value;
                // Controls read their theme data when their state changes, so load it first
                EnsureTheme();
                OnControlStateChanged(old);
                Invalidate();
            }
        }

        protected virtual void OnControlStateChanged(ControlState oldState) { }

        public void SetControlStateRecursive(ControlState mask, ControlState value)
        {
            foreach (var v in AllSubViews(true))
                v.ControlState = (v.ControlState & ~mask) | (value & mask);
        }

        bool GetState(ControlState s) => (_controlState & s) != 0;

        void SetState(ControlState s, bool on)
        {
            ControlState = on ? _controlState | s : _controlState & ~s;
        }

        public bool StateChecked { get => GetState(ControlState.Checked); set => SetState(ControlState.Checked, value); }
        public bool StateIndeterminate { get => GetState(ControlState.Indeterminate); set => SetState(ControlState.Indeterminate, value); }
        public bool StateSelected { get => GetState(ControlState.Selected); set => SetState(ControlState.Selected, value); }
        public bool StateDisabled { get => GetState(ControlState.Disabled); set => SetState(ControlState.Disabled, value); }
        public bool StateFocused { get => GetState(ControlState.Focused); set => SetState(ControlState.Focused, value); }
        public bool StatePressed { get => GetState(ControlState.Pressed); set => SetState(ControlState.Pressed, value); }
        public bool StateError { get => GetState(ControlState.Error); set => SetState(ControlState.Error, value); }

        public bool Enabled
        {
            get => !StateDisabled;
            set => StateDisabled = !value;
        }

        /// <summary>True when it reacts to input: visible and enabled, and so are its superviews.</summary>
        public bool IsInteractive => IsSuperVisible && AllSuperviewsEnabled;

        bool AllSuperviewsEnabled
        {
            get
            {
                for (var v = this; v != null; v = v.Superview)
                {
                    if (!v.Enabled)
                        return false;
                }
                return true;
            }
        }

        #endregion

        #region Focus

        public bool TakesFocus { get; set; }
        public bool TabStop { get; set; }
        public bool TakesFocusOnClick { get; set; } = true;
        public bool IsLocalFocusContainer { get; set; }

        /// <summary>The descendant that last had the focus inside this local focus container.</summary>
        public View LocalFocus { get; internal set; }

        Presence _activeFocusPresence;

        /// <summary>Active when this view has the focus, Passive when a descendant has it.</summary>
        public Presence ActiveFocusPresence
        {
            get => _activeFocusPresence;
            internal set
            {
                if (_activeFocusPresence == value)
                    return;
                _activeFocusPresence = value;
                if (value == Presence.Active)
                    _controlState |= ControlState.Focused;
                else
                    _controlState &= ~ControlState.Focused;
                OnFocusPresenceChanged();
                Invalidate();
            }
        }

        protected virtual void OnFocusPresenceChanged() { }

        public View ActiveFocusedView => ViewHost?.FocusedView;

        public bool ContainsActiveFocus => _activeFocusPresence != Presence.None;

        /// <summary>The view to focus when this one is asked to: itself, or its first focusable descendant.</summary>
        protected virtual View FindViewToTakeFocus()
        {
            if (TakesFocus)
                return this;
            if (LocalFocus != null && LocalFocus.TakesFocus && LocalFocus.IsSuperVisible)
                return LocalFocus;
            return AllSubViews(false).FirstOrDefault(x => x.TakesFocus && x.IsSuperVisible && x.Enabled);
        }

        /// <summary>Move the keyboard focus to this view (or the descendant it picks).</summary>
        public virtual bool TakeFocus(bool active)
        {
            var target = FindViewToTakeFocus();
            if (target == null)
                return false;
            var host = ViewHost;
            if (host == null)
                return false;
            host.SetFocus(target);
            return true;
        }

        protected virtual void OnChildFocus(View view) { }

        internal void NotifyChildFocus(View view)
        {
            if (IsLocalFocusContainer)
                LocalFocus = view;
            OnChildFocus(view);
        }

        #endregion

        #region Mouse

        Presence _mousePresence;

        public Presence MousePresence
        {
            get => _mousePresence;
            internal set
            {
                if (_mousePresence == value)
                    return;
                _mousePresence = value;
                if (value == Presence.Active)
                    _controlState |= ControlState.MouseOver;
                else
                    _controlState &= ~ControlState.MouseOver;
                OnMousePresenceChanged();
                Invalidate();
            }
        }

        protected virtual void OnMousePresenceChanged() { }

        /// <summary>The cursor shape this view last asked for.</summary>
        public CursorKind Cursor { get; private set; }

        public void SetCursor(CursorKind kind)
        {
            Cursor = kind;
        }

        protected virtual void OnSetCursor(Vector pt)
        {
            Cursor = CursorKind.Arrow;
        }

        #endregion

        #region Input

        /// <summary>The deepest interactive view under a point (pixels, the superview's content coordinates; host pixels for the root), this one included.</summary>
        public virtual View HitTest(PointerKind pointerKind, VectorI pointPixels, bool excludeDisabled)
        {
            if (!IsSuperVisible || (excludeDisabled && !Enabled))
                return null;
            var frame = FramePixelsLocal;
            if (!frame.Contains(pointPixels))
                return null;
            var off = DpiContent.ToPixels(ContentOffset);
            var local = new VectorI(pointPixels.X - frame.Left - off.X, pointPixels.Y - frame.Top - off.Y);
            for (int i = SubViews.Count - 1; i >= 0; i--)
            {
                var hit = SubViews[i].HitTest(pointerKind, local, excludeDisabled);
                if (hit != null)
                    return hit;
            }
            return this;
        }

        // This view's frame in its superview's content pixels
        RectangleI FramePixelsLocal => Superview == null ? new RectangleI(0, 0, FramePixels.Width, FramePixels.Height) : FramePixels;

        /// <summary>
        /// A touch (pointer) event for this view. The base passes it on to the superview until
        /// the touch ends or a view marks it handled.
        /// </summary>
        protected virtual void OnTouch(Touch touch)
        {
            if (touch.PropagationStopped || (touch.Flags & TouchFlags.HandledByView) != 0)
                return;
            Superview?.OnTouch(touch);
        }

        internal void DispatchTouch(Touch touch) => OnTouch(touch);

        protected virtual void OnWheel(Vector pt, Vector delta)
        {
            if (Superview != null)
                Superview.OnWheel(ConvertCoordsTo(Superview, pt), delta);
        }

        /// <summary>A key for the focused view; the base passes it on to the superview.</summary>
        protected virtual void OnKey(Key key)
        {
            if (key.Handled)
                return;
            // A key a view forwarded to its own subview does not come back to it
            if (Superview != null && key.Reached.Add(Superview))
                Superview.OnKey(key);
        }

        /// <summary>A key seen by each superview of the focused view (outermost first) before it gets it.</summary>
        protected virtual void OnPreviewKey(Key key) { }

        /// <summary>Deliver a key to this view as if typed while it had the focus.</summary>
        public void SendKey(Key key)
        {
            if (key.EventKind == KeyEventKind.KeyDown)
                Keyboard.SetKeyPressed(key.KeyCode, true);
            else if (key.EventKind == KeyEventKind.KeyUp)
                Keyboard.SetKeyPressed(key.KeyCode, false);
            key.Reached.Add(this);
            var chain = new List<View>();
            for (var v = Superview; v != null; v = v.Superview)
                chain.Insert(0, v);
            foreach (var v in chain)
            {
                v.OnPreviewKey(key);
                if (key.Handled)
                    return;
            }
            OnKey(key);
        }

        protected virtual void OnContextMenu(PointerKind pointerKind, View subView, Vector? pt)
        {
            Superview?.OnContextMenu(pointerKind, subView, pt);
        }

        internal void DispatchContextMenu(PointerKind kind, View sub, Vector? pt) => OnContextMenu(kind, sub, pt);

        /// <summary>Show a menu at a point; the stand-in has no menu window and shows none.</summary>
        public void TrackPopupMenu(Menu menu, Vector pt, PointerKind pointerKind)
        {
        }

        #endregion

        #region Theme

        bool _themeLoaded;
        string _themeClass;

        public string ThemeClass
        {
            get => _themeClass;
            set
            {
                _themeClass = value;
                if (_themeLoaded)
                {
                    foreach (var v in AllSubViews(true))
                        v._themeLoaded = false;
                    if (ViewHost != null)
                        foreach (var v in AllSubViews(true))
                            v.EnsureTheme();
                }
            }
        }

        /// <summary>The full theme class: a name starting with '.' is relative to the superview's.</summary>
        public string ResolvedThemeClass
        {
            get
            {
                var cls = _themeClass ?? OnGetClassName();
                if (cls != null && cls.StartsWith("."))
                {
                    var outer = Superview;
                    while (outer != null && outer._themeClass == null)
                        outer = outer.Superview;
                    return (outer?.ResolvedThemeClass ?? "") + cls;
                }
                return cls;
            }
        }

        public virtual string OnGetClassName() => null;

        protected virtual bool OnShouldUseThemeClassAsOuterClass() => false;

        Theme _theme;

        /// <summary>The theme in force: the one loaded into this view or a superview, else the default theme.</summary>
        public Theme Theme
        {
            get
            {
                for (var v = this; v != null; v = v.Superview)
                {
                    if (v._theme != null)
                        return v._theme;
                }
                return ViewHost?.Theme ?? Theme.Default;
            }
        }

        /// <summary>Use a theme for this view and its subviews, and reload them.</summary>
        public void LoadTheme(Theme theme)
        {
            _theme = theme;
            foreach (var v in AllSubViews(true))
            {
                v._themeLoaded = true;
                v.OnLoadTheme();
            }
        }

        public T GetThemeClass<T>() where T : class, new()
        {
            return Theme.GetClass<T>(ResolvedThemeClass);
        }

        protected virtual void OnLoadTheme() { }

        /// <summary>Load the theme once, when first needed (the stand-in has no theme changes at run time).</summary>
        internal void EnsureTheme()
        {
            if (_themeLoaded)
                return;
            _themeLoaded = true;
            OnLoadTheme();
        }

        IDrawable _background;

        public IDrawable Background
        {
            get => _background;
            set { _background = value; Invalidate(); }
        }

        #endregion

        #region Drawing

        public RenderMode RenderMode { get; set; }

        /// <summary>Mark this view as needing to be drawn again (the stand-in's host draws the whole tree on every Render).</summary>
        public void Invalidate()
        {
        }

        /// <summary>Draw the view: the base draws the Background over the visible bounds.</summary>
        protected virtual void OnDraw(DrawingContext ctx)
        {
            if (Background != null)
            {
                var r = VisibleBounds;
                if (DrawPadding.HasValue)
                    r = r.ApplyInsets(DrawPadding.Value);
                ctx.DrawDrawable(Background, r, ControlState);
            }
        }

        internal void Render(SkiaDrawingContext ctx)
        {
            if (!_visible || _gone)
                return;
            EnsureTheme();
            var canvas = ctx.Canvas;
            var dpi = DpiContent;
            canvas.Save();
            if (Superview != null)
                canvas.Translate(FramePixels.Left, FramePixels.Top);
            canvas.ClipRect(new SKRect(0, 0, FramePixels.Width, FramePixels.Height));
            var off = dpi.ToPixels(ContentOffset);
            canvas.Translate(off.X, off.Y);

            canvas.Save();
            canvas.Scale((float)dpi.Value);
            OnDraw(ctx);
            canvas.Restore();

            foreach (var v in SubViews.ToList())
                v.Render(ctx);
            canvas.Restore();
        }

        bool _wantsAnimationTimer;

        public bool WantsAnimationTimer
        {
            get => _wantsAnimationTimer;
            set => _wantsAnimationTimer = value;
        }

        protected virtual void OnAnimationTimer() { }

        internal void TickAnimation()
        {
            if (_wantsAnimationTimer && IsSuperVisible)
                OnAnimationTimer();
            foreach (var v in SubViews.ToList())
                v.TickAnimation();
        }

        #endregion

        #region Tooltips and automation

        /// <summary>Text for a {placeholder} in this view's tooltip.</summary>
        public virtual string GetTooltipPlaceholder(string name) => null;

        protected virtual AutomationPeerView OnCreateAutomationPeer() => new AutomationPeerView();

        #endregion

        public override string ToString() => $"{GetType().Name} {Id ?? Name} {FramePixels}";

        class SubViewCollection : Collection<View>
        {
            readonly View _owner;

            public SubViewCollection(View owner)
            {
                _owner = owner;
            }

            protected override void InsertItem(int index, View item)
            {
                item.RemoveFromSuperview();
                base.InsertItem(index, item);
                item.OnAdded(_owner);
                _owner.InvalidateMeasure();
            }

            protected override void RemoveItem(int index)
            {
                var item = this[index];
                base.RemoveItem(index);
                item.OnRemoved();
                _owner.InvalidateMeasure();
            }

            protected override void SetItem(int index, View item)
            {
                RemoveItem(index);
                InsertItem(index, item);
            }

            protected override void ClearItems()
            {
                while (Count > 0)
                    RemoveItem(Count - 1);
            }
        }
    }
}
