/*
 * Shows a horizontally scrollable and zoomable timeline: an x-axis strip and a content area, with
 * draggable indicators for the play position and the play range ends, and a cursor that follows
 * the mouse. World positions (long values from an IMusicalTimeScale) map linearly onto view x
 * through ContentSize.Width and _worldLength, and every zoom or scroll goes through
 * SetContentGeometry, ContentSize or ContentOffset. OnLayoutView copies that geometry to both
 * subviews and repositions the indicators. Keyboard, drag, wheel and pinch input move indicators
 * or change the zoom, and changes are reported to the ITimelineSite through the Fire* helpers,
 * which _suppressEvents can silence.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Obvolio.Core;
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// ContentSize.Width is the zoom level: it is the width in view units that the whole world of
    /// _worldLength positions is stretched across, so a wider content size means more pixels per
    /// position.
    /// </summary>
    public class TimelineView : LinearLayout, IViewWithCustomZoom
    {
        public TimelineView() : base(Orientation.Vertical)
        {
            ThemeClass = "TimelineView";
            Height = -1;
            Width = -1;
            TakesFocus = true;
            TabStop = true;
            IsLocalFocusContainer = true;

            // Create the x-axis view
            SubViews.Add(_xaxisView = new TimelineXAxisView(this));

            // Create the content view
            SubViews.Add(_contentView = new TimelineContentView(this)
            {
                Width = -1,
                Height = -1,
            });

            // Setup content insets
            ContentSize = new Size(640, 100);
            ContentInsets = new EdgeInsets(10, 0, 10, 0);

            // The indicators are children of the content view, so they scroll with it, and each
            // one positions itself with WorldToView from its enclosing TimelineView.
            _contentView.SubViews.Add(_playRangeStartIndicator);
            _contentView.SubViews.Add(_playRangeEndIndicator);
            _contentView.SubViews.Add(_playPositionIndicator);
            _contentView.SubViews.Add(_cursorIndicator);

            // The label list calls this at the end of a batch of changes, so the x-axis is redrawn
            // once per batch rather than once per label.
            _labels.onLeaveBatch = () =>
            {
                _xaxisView.Invalidate();
            };
        }

        public ITimelineSite Site
        {
            get { return _site; }
            set { _site = value; }
        }

        /// <summary>
        /// Setting a timescale resets all indicators to the start and end of its length. With null,
        /// the world length falls back to 100 and the content and indicators are hidden. It then
        /// refits the view with ZoomAll.
        /// </summary>
        public IMusicalTimeScale Timescale
        {
            get { return _timescale; }
            set
            {
                _timescale = value;
                // The world length must be set before the indicator values below, because each
                // value setter calls Reposition, which reads _worldLength through WorldToView.
                _worldLength = value?.Length ?? 100;
                _playRangeStartIndicator.Value = 0;
                _playRangeEndIndicator.Value = _worldLength;
                _cursorIndicator.Value = 0;
                _playPositionIndicator.Value = _timescale?.Position ?? 0;
                _cursorIndicator.Gone = _timescale == null;
                _playRangeStartIndicator.Gone = _timescale == null;
                _playRangeEndIndicator.Gone = _timescale == null;
                _playPositionIndicator.Gone = _timescale == null;
                _contentView.Gone = _timescale == null;
                _xaxisView.Invalidate();
                ZoomAll();
                InvalidateLayout();
            }
        }

        /// <summary>
        /// Grows the world so it always covers the timescale length and both play range ends, and
        /// keeps the current scale by resizing the content in proportion.
        /// </summary>
        void UpdateWorldLength()
        {
            if (_timescale == null)
            {
                _worldLength = 100;
                return;
            }

            // The ratio is world units per view unit. For example, a world of 1000 on a content
            // width of 500 gives 2, so a new world of 1500 gets a width of 1500 / 2 = 750 and the
            // zoom stays the same.
            var oldContentWidth = ContentSize.Width;
            var pixelsPerWorldUnit = _worldLength / oldContentWidth;

            // Update the length of the world
            {
                var previousWorldLength = _worldLength;

                _worldLength = _timescale.Length;
                // A play range end can lie past the timescale length, and the world stretches to
                // include it so the indicator stays reachable.
                if (PlayRangeStart > _worldLength)
                {
                    _worldLength = PlayRangeStart;
                }
                if (PlayRangeEnd > _worldLength)
                {
                    _worldLength = PlayRangeEnd;
                }

                // If world length has changed, update the content size
                if (_worldLength != previousWorldLength)
                {
                    var newContentWidth = _worldLength / pixelsPerWorldUnit;
                    ContentSize = new Size(newContentWidth, 0);
                }
            }
        }

        public ITimelineContentRenderer ContentRenderer
        {
            get { return _contentView.ContentRenderer; }
            set { _contentView.ContentRenderer = value; }
        }

        public TimeFormat TimeFormat
        {
            get { return _xaxisView.TimeFormat; }
            set
            {
                _xaxisView.TimeFormat = value;
            }
        }

        public bool SnapMode { get; set; }

        /// <summary>
        /// Fits the whole world into the visible width less the insets and keeps the vertical
        /// offset. _showAll records this so that OnGeometryChanged can refit after a resize.
        /// </summary>
        public void ZoomAll()
        {
            SetContentGeometry(null, new Size(VisibleBounds.Width - ContentInsets.Width, 0), new Vector(0, ContentOffset.Y));
            _showAll = true;
        }

        public void ZoomOneToOne()
        {
            // With a content width equal to the world length, one view unit maps to exactly one
            // world position, which is also the largest width Zoom allows.
            SetContentGeometry(null, new Size(_worldLength, 0), new Vector(0, ContentOffset.Y));
        }

        public void ZoomRangeMarkers()
        {
            SetViewRange(PlayRangeStart, PlayRangeEnd, true);
        }

        /// <summary>
        /// Scales the content width by the factor, clamped between fit-to-view and one unit per
        /// position. It then shifts the offset so the world point under aroundViewPoint stays under
        /// it. For example, at offset 0 with point 100 and an effective scale of 2, the offset
        /// becomes 0 - (200 - 100) = -100.
        /// </summary>
        public void Zoom(double factor, double aroundViewPoint)
        {
            if (_timescale == null)
            {
                return;
            }

            var oldContentWidth = ContentSize.Width;
            var newContentWidth = oldContentWidth * factor;

            // Don't zoom too far out
            var minContentSize = VisibleBounds.Width - ContentInsets.Width;

            if (newContentWidth < minContentSize)
            {
                newContentWidth = minContentSize;
            }

            // Don't zoom in passed the point where there are no musical positions
            if (newContentWidth > _worldLength)
            {
                newContentWidth = _worldLength;
            }

            // Get scale factor
            var scaleFactor = newContentWidth / oldContentWidth;

            // The vertical offset is reset to 0 here, unlike ZoomAll, which keeps it.
            SetContentGeometry(null, new Size(newContentWidth, ContentSize.Height), new Vector(ContentOffset.X - (aroundViewPoint * scaleFactor - aroundViewPoint), 0));
        }

        /// <summary>
        /// ZoomIn and ZoomOut pass the centre of the visible bounds, so the middle of the view
        /// stays put.
        /// </summary>
        public void ZoomIn()
        {
            Zoom(1.1, VisibleBounds.CenterX);
        }

        public void ZoomOut()
        {
            Zoom(0.9, VisibleBounds.CenterX);
        }

        /// <summary>
        /// Shows a 15-second window of real time starting 1000 microseconds (1 ms) before the play
        /// position, clamped at time zero. If that window spans the whole world, it falls back to
        /// ZoomAll.
        /// </summary>
        public void ZoomToPlayPosition()
        {
            if (_timescale == null)
            {
                return;
            }

            var microsAroundCursor = 15 * 1000000L;
            var positionMicros = _timescale.ConvertPositionToMicros(PlayPosition);
            var from = positionMicros - 1000;
            if (from < 0)
            {
                from = 0;
            }
            var to = from + microsAroundCursor;

            var posFrom = _timescale.ConvertMicrosToPosition(from);
            var posTo = _timescale.ConvertMicrosToPosition(to);

            if (posTo - posFrom >= _worldLength)
            {
                ZoomAll();
            }
            else
            {
                SetViewRange(posFrom, posTo, true);
            }
        }

        /// <summary>
        /// Scrolls and zooms so that world positions left..right fill the visible width inside the
        /// insets. For example, with a world of 10000, a visible width of 500 and a range of
        /// 2000..4000, the width becomes 10000 * 500 / 2000 = 2500 and the offset becomes -500.
        /// </summary>
        public void SetViewRange(long left, long right, bool fire)
        {
            if (_timescale == null)
            {
                return;
            }

            // An empty or reversed range makes right the world length, so the view runs from left
            // to the end.
            if (right <= left)
            {
                right = _worldLength;
            }

            // Events are muted while the geometry changes so OnGeometryChanged does not report an
            // intermediate state. At most one view range change is fired afterwards, and only when
            // asked for.
            _suppressEvents = true;
            var newContentWidth = _worldLength * ((VisibleBounds.Width - ContentInsets.Width) / (right - left));
            var newContentLeft = left * newContentWidth / _worldLength;

            SetContentGeometry(null, new Size(newContentWidth, 0), new Vector(-newContentLeft, 0));
            _suppressEvents = false;
            if (fire)
                FireViewRangeChanged();
        }

        /// <summary>
        /// Scrolls only when the position is outside the visible range, and leaves it 50 view units
        /// inside the nearer edge. Negative positions are treated as 0.
        /// </summary>
        public void EnsureVisible(long position)
        {
            if (_timescale == null)
            {
                return;
            }

            if (position < 0)
            {
                position = 0;
            }

            if (position < ViewRangeStart)
            {
                ContentOffset = new Vector(-(WorldToView(position) - 50), 0);
            }
            else if (position > ViewRangeEnd)
            {
                ContentOffset = new Vector(-(WorldToView(position) - VisibleBounds.Width + 50), 0);
            }
        }

        /// <summary>
        /// The world position at the left and right visible edges, inside the insets, so the inset
        /// margins are not counted as visible range.
        /// </summary>
        public long ViewRangeStart
        {
            get
            {
                return ViewToWorld(VisibleBounds.Left + ContentInsets.Left);
            }
        }

        public long ViewRangeEnd
        {
            get
            {
                return ViewToWorld(VisibleBounds.Right - ContentInsets.Right);
            }
        }

        public long PlayRangeStart
        {
            get { return _playRangeStartIndicator.Value; }
            set
            {
                _playRangeStartIndicator.Value = value;
                UpdateWorldLength();
            }
        }

        public long PlayRangeEnd
        {
            get { return _playRangeEndIndicator.Value; }
            set
            {
                // -1 is a request for the timescale's DisplayLength. With no timescale, -1 is
                // passed on, and the indicator's setter clamps it to 0.
                if (value == -1 && _timescale!=null)
                    value = _timescale.DisplayLength;
                _playRangeEndIndicator.Value = value;
                UpdateWorldLength();
            }
        }

        public long PlayPosition
        {
            get
            {
                return _playPositionIndicator.Value;
            }
            set
            {
                _playPositionIndicator.Value = value;
            }
        }

        /// <summary>
        /// Moves the play position, optionally scrolling so it stays in view, and fires position
        /// and selected value changes when fire is set.
        /// </summary>
        public void SetPlayPosition(long newPosition, bool autoScroll, bool fire)
        {
            // If the play position is currently within the range, don't scroll the view as it's just
            // going to bounce against the start/end of the range - don't need to scroll it.
            if (newPosition >= PlayRangeStart && newPosition <= PlayRangeEnd &&
                PlayRangeStart >= ViewRangeStart && PlayRangeStart < ViewRangeEnd &&
                PlayRangeEnd >= ViewRangeStart && PlayRangeEnd < ViewRangeEnd)
            {
                autoScroll = false;
            }

            // Handle auto scrolling when going off the edge of the view
            if (autoScroll)
            {
                // The trigger zones are the first and last 5% of the view. For example, a view of
                // 1000..2000 gives left 1050 and right 1950. The new view starts 5% before the new
                // position (never below 0) and keeps the same span.
                var viewSize = ViewRangeEnd - ViewRangeStart;
                var left = ViewRangeStart + viewSize * 5 / 100;
                var right = ViewRangeStart + viewSize * 95 / 100;

                // PlayPosition still holds the old value here, because the indicator is only
                // updated below, so these tests compare where the position was with where it is
                // going.
                if ((PlayPosition > ViewRangeStart && newPosition <= left) || (PlayPosition > ViewRangeEnd && newPosition >= right) )
                {
                    var newLeft = newPosition - viewSize * 5 / 100;
                    if (newLeft < 0)
                    {
                        newLeft = 0;
                    }

                    SetViewRange(newLeft, newLeft + viewSize, true);
                }
            }

            // Set the new position
            _playPositionIndicator.Value = newPosition;

            // Notify
            if (fire)
            {
                FirePlayPositionChanged();
                FireSelectedValueChanged();
            }
        }

        /// <summary>
        /// The value of whichever range or position indicator has local focus, or the play position
        /// otherwise. It is 0 with no timescale.
        /// </summary>
        public long SelectedValue
        {
            get
            {
                if (_timescale == null)
                {
                    return 0;
                }

                if (LocalFocus is PositionIndicator)
                    return (LocalFocus as PositionIndicator).Value;

                return _playPositionIndicator.Value;
            }
        }

        public enum IndicatorKind
        {
            Cursor,
            PlayPosition,
            PlayRangeStart,
            PlayRangeEnd,
            None,
        }

        /// <summary>
        /// Focuses the first indicator subview of the given kind, or the content view for None.
        /// Cursor matches no case and does nothing.
        /// </summary>
        public void SelectIndicator(IndicatorKind indicator)
        {
            switch (indicator)
            {
                case IndicatorKind.PlayPosition:
                case IndicatorKind.PlayRangeStart:
                case IndicatorKind.PlayRangeEnd:
                    AllSubViews(false).FirstOrDefault(x => x is PositionIndicator && (x as PositionIndicator).Kind == indicator).TakeFocus(true);
                    break;

                case IndicatorKind.None:
                    _contentView.TakeFocus(true);
                    break;
            }
        }

        public void OnLabelClicked(TimelineLabel label)
        {
            SetPlayPosition(label.Position, false, true);
            _contentView.TakeFocus(true);
        }

        /// <summary>
        /// Sets both ends directly and then grows the world if needed. With fire set, it calls the
        /// site itself, so unlike FirePlayRangeChanged it does not swap reversed ends or honour
        /// _suppressEvents, and _site must be set.
        /// </summary>
        public void SetPlayRange(long from, long to, bool fire)
        {
            _playRangeStartIndicator.Value = from;
            _playRangeEndIndicator.Value = to;
            UpdateWorldLength();
            if (fire)
            {
                _site.OnPlayRangeChanged();
                _site.OnSelectedValueChanged();
            }
        }

        /// <summary>
        /// A linear map with truncation toward zero. For example, with a world of 1000 on a content
        /// width of 500, x = 100 gives 200, and WorldToView(200) gives back 100.0.
        /// </summary>
        public long ViewToWorld(double x)
        {
            return (long)(x * _worldLength / ContentSize.Width);
        }

        public double WorldToView(long x)
        {
            return x * ContentSize.Width / _worldLength;
        }

        public IList<TimelineLabel> Labels => _labels;

        public void RedrawLabels()
        {
            _xaxisView.Invalidate();
        }

        // Find a label given view coordinates
        public TimelineLabel HitTestLabel(Vector pt)
        {
            var xaxisPt = ConvertCoordsTo(_xaxisView, pt);
            return _xaxisView.HitTestLabel(xaxisPt);
        }

        public TimelineLabel SelectedLabel
        {
            get { return _xaxisView.SelectedLabel; }
            set { _xaxisView.SelectedLabel = value; }
        }

        /// <summary>
        /// Stored on a touch so each finger keeps the world position it first touched for the whole
        /// pinch.
        /// </summary>
        class WorldInfo
        {
            public long world;
        }

        void IViewWithCustomZoom.OnWheelZoom(Vector pt, double direction)
        {
            // Each wheel step changes the zoom by 5%: direction 1 gives a factor of 1.05, and -1
            // gives 0.95, around the pointer x.
            Zoom(1 + direction * 0.05, pt.X);
        }

        void IViewWithCustomZoom.OnTouchZoom(GesturePanZoom.TouchInfo ptA, GesturePanZoom.TouchInfo ptB)
        {
            // Get or create the world position information for each touch point, so we
            // don't get any rounding errors as world coordinates change while the user
            // is dragging their fingers around.
            var infoA = ptA.User as WorldInfo;
            if (infoA == null)
                ptA.User = infoA = new WorldInfo() { world = ViewToWorld(ptA.ViewPoint.X) };

            var infoB = ptB.User as WorldInfo;
            if (infoB == null)
                ptB.User = infoB = new WorldInfo() { world = ViewToWorld(ptB.ViewPoint.X) };

            // Convert to view coordinates (assuming the world points don't change)
            var va = WorldToView(infoA.world);
            var vb = WorldToView(infoB.world);

            // Convert back to pixel coordinates, but this time based on the new zoom factor
            var vaPixels = ToHostPixels(new Vector(va, 0)).X;
            var vbPixels = ToHostPixels(new Vector(vb, 0)).X;

            // Calculate how much to zoom by
            var factor = Math.Abs(ptA.HostPixels.X - ptB.HostPixels.X) / (double)(Math.Abs(vaPixels - vbPixels));

            // Scale content size
            double newContentWidth = ContentSize.Width * factor;

            // Don't zoom too far out
            if (newContentWidth < VisibleBounds.Width)
            {
                newContentWidth = VisibleBounds.Width;
            }

            // Don't zoom in passed the point where there are no musical positions
            if (newContentWidth > _worldLength)
            {
                newContentWidth = _worldLength;
            }

            // Setting ContentSize before computing the offset means the WorldToView below already
            // uses the new zoom.
            this.ContentSize = new Size(newContentWidth, ContentSize.Height);

            // Convert touch[0] location back to a view coordinate
            var vva = FromHostPixels(ptA.HostPixels).X;

            // Figure out where it currently is
            var vri = WorldToView(infoA.world);

            // Adjust the offset
            this.ContentOffset = new Vector(this.ContentOffset.X - (vri - vva), this.ContentOffset.Y);

            // Update the touch points
            ptA.ViewPoint = ptA.Touch.ViewPoint(this);
            ptB.ViewPoint = ptB.Touch.ViewPoint(this);
        }

        public void MovePlayPositionToCursor()
        {
            // Brackets the jump with the site's drag start and finish calls, so it is handled like
            // a completed drag of the play position. It only runs while the cursor is visible.
            if (_cursorIndicator.Visible)
            {
                _site.OnStartedDraggingPlayPosition();
                SetPlayPosition(_cursorIndicator.Value, false, true);
                _site.OnFinishedDraggingPlayPosition();
            }
        }

        /// <summary>
        /// A thin draggable marker for one world position. It must live inside a TimelineView,
        /// because positioning, snapping and event firing all go through
        /// SuperviewOfType&lt;TimelineView&gt;().
        /// </summary>
        class PositionIndicator : View
        {
            public PositionIndicator(IndicatorKind kind)
            {
                RenderMode = RenderMode.NonCaching;
                // Hidden until the Timescale setter shows it. Only the cursor is never focusable,
                // since it just follows the mouse.
                Gone = true;

                Kind = kind;
                switch (kind)
                {
                    case IndicatorKind.Cursor:
                        ThemeClass = "TimelineView.CursorIndicator";
                        break;
                    case IndicatorKind.PlayPosition:
                        ThemeClass = "TimelineView.PlayPositionIndicator";
                        break;
                    case IndicatorKind.PlayRangeStart:
                        ThemeClass = "TimelineView.RangeLeftIndicator";
                        break;
                    case IndicatorKind.PlayRangeEnd:
                        ThemeClass = "TimelineView.RangeRightIndicator";
                        break;
                }
                
                TakesFocus = kind != IndicatorKind.Cursor;
            }

            public IndicatorKind Kind
            {
                get;
            }

            public long Value
            {
                get { return _value; }
                set
                {
                    // Negative positions are clamped to 0. Every assignment repositions the view
                    // immediately.
                    if (value < 0)
                        value = 0;

                    _value = value;
                    Reposition();
                }
            }

            public void Reposition()
            {
                var pos = SuperviewOfType<TimelineView>().WorldToView(Value);
                // Centres the marker width on the world position. The +0.5 offsets the left edge
                // by half a unit, and the marker spans the superview's full height.
                Frame = new Rectangle(pos - _width / 2 + 0.5, 0, _width, Superview.Frame.Height);
            }

            protected override bool OnEnsureVisible(View view, Rectangle rect)
            {
                // Prevent the scroll viewer from scrolling to the cursor after resize/move etc.
                return true;
            }

            /// <summary>
            /// The cursor is never hit, so it does not block clicks. The play position is picked in
            /// a band at the top of its frame, and range ends in a band at the bottom, each sized
            /// by 25 DPI-scaled units.
            /// </summary>
            public override View HitTest(PointerKind pointerKind, VectorI pointPixels, bool excludeDisabled)
            {
                if (Kind == IndicatorKind.Cursor)
                {
                    return null;
                }

                // Can hit test any where in range indicators
                var testRect = RectangleI.Empty;
                switch (Kind)
                {
                    case IndicatorKind.PlayPosition:
                        testRect = FramePixels.IntrudeTop(DpiContent.ToPixels(25));
                        break;

                    case IndicatorKind.PlayRangeEnd:
                    case IndicatorKind.PlayRangeStart:
                        testRect = FramePixels.IntrudeBottom(DpiContent.ToPixels(25));
                        break;
                }

                if (pointerKind == PointerKind.Touch)
                {
                    // Touch targets are enlarged by half the band's width horizontally and its
                    // full height vertically, for finger-sized hits.
                    testRect = testRect.Inflate(testRect.Width / 2, testRect.Height);
                }

                if (testRect.Contains(pointPixels))
                {
                    return this;
                }

                return null;
            }

            protected override void OnLoadTheme()
            {
                base.OnLoadTheme();
                Background = GetThemeClass<ThemeData>().Background;
                // The width is fixed at 21 view units regardless of the theme background.
                _width = 21;
            }

            protected override void OnSetCursor(Vector pt)
            {
                SetCursor(CursorKind.ResizeLeftRight);
            }

            /// <summary>
            /// Steps the value by CalculatePosition, then reports a range change for range ends
            /// (which may swap reversed ends) or a position change for the play position, followed
            /// by a selected value check.
            /// </summary>
            void MoveBy(int direction, MoveGranularity granularity)
            {
                var tv = SuperviewOfType<TimelineView>();
                Value = tv.CalculatePosition(Value, granularity, direction);

                if (Kind == IndicatorKind.PlayRangeStart || Kind== IndicatorKind.PlayRangeEnd)
                {
                    tv.FirePlayRangeChanged();
                }
                else
                {
                    tv.FirePlayPositionChanged();
                }

                tv.FireSelectedValueChanged();
            }

            protected override void OnKey(Key key)
            {
                if (key.IsPress)
                {
                    switch (key.KeyCode)
                    {
                        case Keyboard.VK_LEFT:
                            // Shift switches the arrows to the fine step. Page keys use the coarse
                            // step, and Home/End jump to 0 or the world length.
                            MoveBy(-1, Keyboard.IsKeyPressed(Keyboard.VK_SHIFT) ? MoveGranularity.Fine : MoveGranularity.Normal);
                            break;

                        case Keyboard.VK_RIGHT:
                            MoveBy(1, Keyboard.IsKeyPressed(Keyboard.VK_SHIFT) ? MoveGranularity.Fine : MoveGranularity.Normal);
                            break;

                        case Keyboard.VK_PAGE_UP:
                            MoveBy(-1, MoveGranularity.Coarse);
                            break;

                        case Keyboard.VK_PAGE_DOWN:
                            MoveBy(1, MoveGranularity.Coarse);
                            break;

                        case Keyboard.VK_HOME:
                            MoveBy(-1, MoveGranularity.End);
                            break;

                        case Keyboard.VK_END:
                            MoveBy(1, MoveGranularity.End);
                            break;

                        default:
                            // Unhandled keys go to the base view and return early, so they never
                            // scroll the timeline.
                            base.OnKey(key);
                            return;
                    }

                    // After a handled move, the timeline scrolls so the moved indicator stays on
                    // screen.
                    SuperviewOfType<TimelineView>().EnsureVisible(Value);
                }
            }

            protected override void OnTouch(Touch touch)
            {
                base.OnTouch(touch);
                if (Kind == IndicatorKind.Cursor)
                {
                    return;
                }

                // The drag gesture is created on the first primary move, not on press. It is then
                // fed every later touch, including this one, until it finishes and clears
                // _currentGesture.
                if (touch.State == TouchState.Moved && touch.IsPrimary)
                {
                    if (_currentGesture == null)
                    {
                        TakeFocus(true);
                        _currentGesture = CreateDragGesture(touch);
                    }
                }

                _currentGesture?.Update(touch);
            }

            private Gesture CreateDragGesture(Touch touch)
            {
                var sv = SuperviewOfType<TimelineView>();
                // The offset keeps the grab point relative to the marker. For example, with a
                // value of 1000 grabbed where the touch maps to 980, the offset is 20, so the
                // marker does not jump to the finger.
                var offset = Value - sv.ViewToWorld(touch.ViewPoint(sv).X);

                if (Kind == IndicatorKind.PlayPosition)
                {
                    sv._site.OnStartedDraggingPlayPosition();
                }

                return new GestureDrag(this)
                {
                    TakeCapture = true,
                    ContinueDrag = (t) =>
                    {
                        // Position it
                        Value = sv.SnapPosition(sv.ViewToWorld(t.ViewPoint(sv).X) + offset);

                        // Update 
                        switch (Kind)
                        {
                            case IndicatorKind.PlayPosition:
                                sv.FirePlayPositionChanged();
                                sv.FireSelectedValueChanged();
                                break;

                            case IndicatorKind.PlayRangeStart:
                            case IndicatorKind.PlayRangeEnd:
                                // While a range end is dragged, only the selected value is
                                // reported. The range change is fired once in Finished, which also
                                // swaps reversed ends and grows the world.
                                sv.FireSelectedValueChanged();
                                break;

                        }
                    },
                    Finished = (t) =>
                    {
                        _currentGesture = null;
                        if (Kind == IndicatorKind.PlayPosition)
                        {
                            sv._site.OnFinishedDraggingPlayPosition();
                        }
                        else
                        {
                            sv.FirePlayRangeChanged();
                        }
                    }
                };
            }

            protected override void OnControlStateChanged(ControlState oldState)
            {
                base.OnControlStateChanged(oldState);
            }

            class ThemeData
            {
                public IDrawable Background;
            }

            long _value;
            double _width;
            Gesture _currentGesture;
        }

        // -----------------------------------------------------------

        private void UpdateCursorVisibility()
        {
            // The cursor hides while an indicator has focus, with no timescale, or when the mouse
            // or active focus is absent from the view.
            _cursorIndicator.Gone = LocalFocus is PositionIndicator || _timescale == null || MousePresence == Presence.None || ActiveFocusPresence == Presence.None;
        }

        protected override RectangleI OnGetLayoutBounds()
        {
            // Subviews are laid out inside the visible bounds, not the scrollable content, so the
            // axis and content views stay on screen while their own content scrolls.
            return VisibleBoundsPixels;
        }

        protected override void OnLayoutView(View view, RectangleI newPosition, Gravity parentGravity)
        {
            base.OnLayoutView(view, newPosition, parentGravity);

            // Setup the content geometry
            view.ContentInsets = ContentInsets;
            view.ContentOffset = ContentOffset;
            view.ContentSize = ContentSize;

            if (view == _contentView)
            {
                // Indicator frames depend on ContentSize and the content view's height, so they
                // are recomputed whenever the content view is laid out.
                _cursorIndicator.Reposition();
                _playPositionIndicator.Reposition();
                _playRangeStartIndicator.Reposition();
                _playRangeEndIndicator.Reposition();
            }
        }

        /// <summary>
        /// Snap steps in milliseconds, in ascending order, for time-format snapping.
        /// </summary>
        private static long[] _snapResolutions =
        {
            1,
            5,
            10,
            50,
            100,   //  1/10 sec
            500,
            1000,  //  1 sec
            5000,
            10000, // 10 sec
            15000,
            30000,
            60000,  //  1 min
            300000, //  5 min
            600000, // 10 min
            900000, // 15 min 
            1800000, // 30 min
            3600000, // 1 hour
            3600000 * 5, // 5 hours
            3600000 * 10,
            3600000 * 15,
            3600000 * 30,
            3600000 * 60   // 60 hours
        };

        /// <summary>
        /// Returns the first step strictly greater than the value, or the largest step past the
        /// end. For example, 70 gives 100, 100 gives 500, and 0 gives 1.
        /// </summary>
        private static long RoundSnapResolutionMS(long value)
        {
            for (int i = 0; i < _snapResolutions.Length; i++)
            {
                if (value < _snapResolutions[i])
                {
                    return _snapResolutions[i];
                }
            }

            return _snapResolutions[_snapResolutions.Length - 1];
        }

        public long SnapPosition(long world)
        {
            if (_timescale == null)
            {
                return 0;
            }

            // Holding Shift inverts the SnapMode setting for this call.
            var snap = SnapMode;
            if (Keyboard.IsKeyPressed(Keyboard.VK_SHIFT))
            {
                snap = !snap;
            }

            if (!snap)
            {
                return world;
            }

            if (TimeFormat == TimeFormat.Musical)
            {
                var mp = _timescale.ConvertPositionToMusicalPosition(world);

                var barStart = _timescale.ConvertMusicalPositionToPosition(new MusicalPosition(mp.barNumber, 0));
                var vpBarStart = WorldToView(barStart);

                // Zoomed out so far we can't snap effectively to beats, snap to bars only
                var barLength = WorldToView(_timescale.ConvertMusicalPositionToPosition(new MusicalPosition(mp.barNumber, 1))) - vpBarStart;
                // If one beat is less than 15 view units wide, only whole bars are offered, and
                // the nearer of this bar's start and the next bar's start wins.
                if (barLength < 15)
                {
                    var nextBar = _timescale.ConvertMusicalPositionToPosition(new MusicalPosition(mp.barNumber + 1, 0));
                    if (Math.Abs(world - nextBar) < Math.Abs(world - barStart))
                    {
                        return nextBar;
                    }
                    else
                    {
                        return barStart;
                    }
                }

                // With n = 1, the candidates are the whole beat at or below the position and the
                // next beat. For example, beat 2.3 yields beats 2 and 3, and the nearer one is
                // returned.
                var n = 1;
                var mp1 = new MusicalPosition(mp.barNumber, (int)(mp.beat * n) / (double)n);
                var mp2 = new MusicalPosition(mp.barNumber, mp1.beat + 1.0f / n);

                var pos1 = _timescale.ConvertMusicalPositionToPosition(mp1);
                var pos2 = _timescale.ConvertMusicalPositionToPosition(mp2);

                if (Math.Abs(world - pos2) < Math.Abs(world - pos1))
                {
                    return pos2;
                }
                else
                {
                    return pos1;
                }
            }
            else
            {
                var micros = _timescale.ConvertPositionToMicros(world);

                // The grid step is the real time covered by 10 view units at the current zoom, so
                // the grid spacing in pixels is about the same at any zoom level.
                var resolution = _timescale.ConvertPositionToMicros(ViewToWorld(110)) - _timescale.ConvertPositionToMicros(ViewToWorld(100));

                // Rounding up to a snap step in milliseconds gives a step of at least 1000
                // microseconds, even when fewer than 1000 fall in 10 units, so the division below
                // never uses 0. For example, 70,000 µs becomes 70 ms, then 100 ms, then 100,000
                // µs.
                resolution = RoundSnapResolutionMS(resolution / 1000) * 1000;

                var prevTick = micros / resolution * resolution;
                var nextTick = prevTick + resolution;

                // Continuing the example, 1,260,000 µs lies between 1,200,000 and 1,300,000 and
                // snaps to 1,300,000. Exact ties go to the next tick.
                if (Math.Abs(micros - prevTick) < Math.Abs(micros - nextTick))
                {
                    micros = prevTick;
                }
                else
                {
                    micros = nextTick;
                }

                return _timescale.ConvertMicrosToPosition(micros);
            }
        }

        public enum MoveGranularity
        {
            Fine,
            Normal,
            Coarse,
            End,
        }

        /// <summary>
        /// Computes an indicator's next position for a keyboard step. End jumps to 0 or the world
        /// length. Time format moves by 0.1 s, 0.5 s or 5 s, and musical format moves by beats or
        /// bars. Results are clamped to 0.._worldLength, and steps other than End need a timescale.
        /// </summary>
        private long CalculatePosition(long from, MoveGranularity granularity, int direction)
        {
            if (granularity == MoveGranularity.End)
            {
                if (direction < 0)
                {
                    from = 0;
                }
                else
                {
                    from = _worldLength;
                }
            }
            else if (TimeFormat == TimeFormat.Time)
            {
                from = _timescale.ConvertPositionToMicros(from);
                switch (granularity)
                {
                    case MoveGranularity.Fine:
                        from += direction * 100000;
                        break;
                    case MoveGranularity.Normal:
                        from += direction * 500000;
                        break;
                    case MoveGranularity.Coarse:
                        from += direction * 5000000;
                        break;
                }
                from = _timescale.ConvertMicrosToPosition(from);
            }
            else
            {
                var mp = _timescale.ConvertPositionToMusicalPosition(from);
                switch (granularity)
                {
                    case MoveGranularity.Fine:
                        // Stepping back from a bar's first beat lands on the previous bar's last
                        // beat, found from the time signature at that bar's start. From bar 0 the
                        // bar drops to -1 and is clamped back to 0 below.
                        if (mp.beat == 0 && direction < 0)
                        {
                            mp.barNumber--;
                            mp.beat = 0;
                            if (mp.barNumber > 0)
                            {
                                var index = _timescale.FindTimeSigAtPosition(_timescale.ConvertMusicalPositionToPosition(mp));
                                mp.beat = _timescale.TimeSignatures[index].numerator - 1;
                            }
                        }
                        else
                        {
                            // Adding 0.5 before truncating rounds to a whole beat. For example,
                            // beat 2.3 stepping forward gives (int)3.8 = 3, and beat 2.7 gives 4.
                            mp.beat = (int)(mp.beat + direction + 0.5);
                        }
                        break;
                    case MoveGranularity.Normal:
                        // Going back from inside a bar first returns to that bar's start.
                        // Otherwise the step moves a whole bar to beat 0.
                        if (direction < 0 && mp.beat != 0)
                        {
                            mp.beat = 0;
                        }
                        else
                        {
                            mp.barNumber += direction;
                            mp.beat = 0;
                        }
                        break;
                    case MoveGranularity.Coarse:
                        mp.barNumber += direction * 8;
                        mp.beat = 0;
                        if (mp.barNumber < 0)
                        {
                            mp.barNumber = 0;
                        }
                        break;
                }

                if (mp.barNumber < 0)
                {
                    mp.barNumber = 0;
                }
                from = _timescale.ConvertMusicalPositionToPosition(mp);
            }

            if (from < 0)
            {
                from = 0;
            }
            if (from > _worldLength)
            {
                from = _worldLength;
            }

            return from;
        }

        /// <summary>
        /// A change of focused child can change SelectedValue and whether the cursor should show,
        /// so both are refreshed.
        /// </summary>
        protected override void OnChildFocus(View view)
        {
            base.OnChildFocus(view);
            FireSelectedValueChanged();
            UpdateCursorVisibility();
        }

        protected override void OnFocusPresenceChanged()
        {
            base.OnFocusPresenceChanged();
            UpdateCursorVisibility();
        }

        protected override void OnMousePresenceChanged()
        {
            base.OnMousePresenceChanged();
            UpdateCursorVisibility();
        }

        /// <summary>
        /// The last selected value reported, used to drop repeated notifications. It is updated
        /// even when events are suppressed.
        /// </summary>
        long _prevSelectedValue;
        bool _suppressEvents;

        void FireSelectedValueChanged()
        {
            var newVal = SelectedValue;
            if (newVal == _prevSelectedValue)
            {
                return;
            }
            _prevSelectedValue = newVal;
            if (_site != null && !_suppressEvents)
            {
                _site.OnSelectedValueChanged();
            }
        }

        void FireViewRangeChanged()
        {
            if (_site != null && !_suppressEvents)
            {
                _site.OnViewRangeChanged();
            }
        }

        void FirePlayRangeChanged()
        {
            // Ends reversed by dragging one past the other are swapped. Each property setter also
            // calls UpdateWorldLength.
            if (PlayRangeStart > PlayRangeEnd)
            {
                var oldStart = PlayRangeStart;
                var oldEnd = PlayRangeEnd;
                PlayRangeEnd = oldStart;
                PlayRangeStart = oldEnd;
            }       

            UpdateWorldLength();
            if (_site != null && !_suppressEvents)
            {
                _site.OnPlayRangeChanged();
            }
        }

        void FirePlayPositionChanged()
        {
            if (_site != null && !_suppressEvents)
            {
                _site.OnPlayPositionChanged(_playPositionIndicator.Value);
            }
        }

        /// <summary>
        /// _showAll is true while the view shows exactly the whole world. _prevFrameWidth detects
        /// width changes between geometry updates.
        /// </summary>
        bool _showAll = false;
        double _prevFrameWidth;
        protected override void OnGeometryChanged(GeometryFlag flags)
        {
            base.OnGeometryChanged(flags);
            if ((flags & GeometryFlag.AnySize) != 0)
            {
                InvalidateLayout();
            }

            if (_timescale != null)
            {
                // A view that was showing everything is refitted when its width changes, so it
                // keeps showing everything after a resize.
                if (Frame.Width != _prevFrameWidth && _showAll)
                {
                    ZoomAll();
                }

                if ((flags & GeometryFlag.AnySize) != 0)
                {
                    FireViewRangeChanged();
                    // This runs after any refit, so a ZoomAll made here is confirmed. A user zoom
                    // that no longer spans 0.._worldLength clears the flag.
                    _showAll = ViewRangeStart == 0 && ViewRangeEnd == _worldLength;
                }
            }

            _prevFrameWidth = Frame.Width;
        }

        protected override View FindViewToTakeFocus()
        {
            var viewToTakeFocus = base.FindViewToTakeFocus();
            // When the base logic finds nothing or picks the timeline itself, focus goes to the
            // content view instead.
            if (viewToTakeFocus == this || viewToTakeFocus == null)
            {
                return _contentView;
            }

            return viewToTakeFocus;
        }

        protected override void OnTouch(Touch touch)
        {
            if (touch.IsMouseMove)
            {
                var pt = touch.ViewPoint(this);
                // The cursor follows the mouse, snapped like a drag, so it previews where a click
                // or drag would land.
                _cursorIndicator.Value = SnapPosition(ViewToWorld(pt.X));
                UpdateCursorVisibility();
            }

            base.OnTouch(touch);
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData = GetThemeClass<ThemeData>();
            Background = _themeData.Background;
        }

        // References
        ITimelineSite _site;

        // State
        IMusicalTimeScale _timescale;
        /// <summary>
        /// The initial value holds only until a Timescale is assigned. The setter then uses the
        /// timescale length, or 100 for null.
        /// </summary>
        long _worldLength = 1000;

        readonly ObservableList<TimelineLabel> _labels = new ObservableList<TimelineLabel>();

        // Visual components
        TimelineXAxisView _xaxisView;
        TimelineContentView _contentView;
        ThemeData _themeData;

        PositionIndicator _cursorIndicator = new PositionIndicator(IndicatorKind.Cursor);
        PositionIndicator _playPositionIndicator = new PositionIndicator(IndicatorKind.PlayPosition);
        PositionIndicator _playRangeStartIndicator = new PositionIndicator(IndicatorKind.PlayRangeStart);
        PositionIndicator _playRangeEndIndicator = new PositionIndicator(IndicatorKind.PlayRangeEnd);

        class ThemeData
        {
            public IDrawable Background;
        }
    }
}
