/*
 * Draws a timeline's content through a swappable renderer and turns keyboard and pointer input
 * into panning, play-cursor moves and range selections on the owning TimelineView. Drawing
 * converts the visible view rectangle into world positions through the owner and stops at the end
 * of the timescale. Keys pan by changing the owner's ContentOffset. A primary press either starts
 * a selection gesture, with only one active at a time, or moves the play cursor. Selection
 * gestures snap positions to the owner's grid and show a translucent overlay while dragging. On
 * release they pass the ordered range to a callback that sets the play range, sets the view range
 * or opens a menu.
 */
using System;
using Topten.GuiKit;
using Topten.GuiKit.Primitives;

namespace Obvolio
{
    public class TimelineContentView : View
    {
        /// <summary>
        /// The owner is kept for world/view conversion and for range changes, and the view takes
        /// focus so that key presses reach OnKey.
        /// </summary>
        public TimelineContentView(TimelineView owner)
        {
            _owner = owner;
            ThemeClass = ".Content";
            Height = -1;
            Width = -1;
            TakesFocus = true;
            RenderMode = RenderMode.CachedTexture;
        }

        ITimelineContentRenderer _contentRenderer;
        public ITimelineContentRenderer ContentRenderer
        {
            get { return _contentRenderer; }
            // Replacing the renderer unhooks the old one and disposes it, so any renderer assigned
            // here becomes the view's to dispose. Assigning null stops content drawing, and every
            // assignment redraws the view.
            set
            {
                if (_contentRenderer != null)
                {
                    _contentRenderer.Changed -= this.Invalidate;
                    _contentRenderer.Dispose();
                }
                _contentRenderer = value;
                if (_contentRenderer != null)
                {
                    _contentRenderer.Changed += this.Invalidate;
                }
                Invalidate();
            }
        }


        TimelineView _owner;

        /// <summary>
        /// Example: if the timescale ends at view x=400 and the visible bounds span 300 to 600, the
        /// rect is trimmed to 300 to 400 and the renderer gets the world positions of those edges.
        /// If the bounds start at 450, nothing is drawn.
        /// </summary>
        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);

            if (_contentRenderer != null)
            {
                var tsLength = _owner.Timescale.Length;
                var tsRight = _owner.WorldToView(tsLength);

                var clipRect = VisibleBounds;
                if (clipRect.Left > tsRight)   // Not any content to the right?
                    return;         // Nothing to draw;

                // For calculations below, clip the right of the clip rect to account
                // for the out-of-bounds area beyond the end of the timescale
                if (clipRect.Right > tsRight)   
                    clipRect.Right = tsRight;

                // The focus state goes to the renderer, which is why OnFocusPresenceChanged
                // invalidates the view.
                _contentRenderer.Draw(ctx, _themeData.Color, clipRect, _owner.ViewToWorld(clipRect.Left), _owner.ViewToWorld(clipRect.Right), StateFocused);
            }
        }

        protected override void OnFocusPresenceChanged()
        {
            base.OnFocusPresenceChanged();
            Invalidate();
        }

        /// <summary>
        /// With Shift, Left/Right pan by a fiftieth of the visible width, and without it by a
        /// tenth. PageUp/PageDown pan by a full width, so a 500-wide view moves 10, 50 or 500. The
        /// key is passed on to the base class whether or not it was handled.
        /// </summary>
        protected override void OnKey(Topten.GuiKit.Key key)
        {
            if (key.IsPress)
            {
                switch (key.KeyCode)
                {
                    case Topten.GuiKit.KeyCode.Left:
                        if (Keyboard.IsKeyPressed(Topten.GuiKit.KeyCode.Shift))
                            Pan(-VisibleBounds.Width / 50);
                        else
                            Pan(-VisibleBounds.Width / 10);
                        break;

                    case Topten.GuiKit.KeyCode.Right:
                        if (Keyboard.IsKeyPressed(Topten.GuiKit.KeyCode.Shift))
                            Pan(VisibleBounds.Width / 50);
                        else
                            Pan(VisibleBounds.Width / 10);
                        break;

                    case Topten.GuiKit.KeyCode.PageUp:
                        Pan(-VisibleBounds.Width);
                        break;

                    case Topten.GuiKit.KeyCode.PageDown:
                        Pan(VisibleBounds.Width);
                        break;

                    case Topten.GuiKit.KeyCode.Home:
                        PanTo(0);
                        break;

                    case Topten.GuiKit.KeyCode.End:
                        // This puts the far edge of the content, insets included, at the right
                        // edge of the view. For example, content 2000 wide with no insets in a
                        // 500-wide view pans to 1500.
                        PanTo(ContentSize.Width + ContentInsets.Width - VisibleBounds.Width);
                        break;

                }
            }
            base.OnKey(key);
        }

        protected override bool OnEnsureVisible(View view, Rectangle rect)
        {
            // Block the view from making adjustments - the timeline panning is driven
            // explicitly by the calling class
            return true;
        }


        /// <summary>
        /// A positive delta moves further into the content by lowering the owner's X offset. Y is
        /// left unchanged.
        /// </summary>
        void Pan(double delta)
        {
            var owner = SuperviewOfType<TimelineView>();
            owner.ContentOffset = new Vector(owner.ContentOffset.X - delta, owner.ContentOffset.Y);
        }

        void PanTo(double position)
        {
            var owner = SuperviewOfType<TimelineView>();
            // The offset is the negated position, so PanTo(0) shows the start of the content.
            owner.ContentOffset = new Vector(-position, owner.ContentOffset.Y);
        }


        /// <summary>
        /// This holds the active selection gesture. Its Finished handler clears it, and while it is
        /// set, touches only update it instead of starting anything new.
        /// </summary>
        Gesture _gesture;

        protected override void OnTouch(Touch touch)
        {
            base.OnTouch(touch);

            // Only allow one gesture at a time
            if (_gesture == null)
            {
                // Non-touchpad presses without Alt or Z move the play cursor and capture the
                // pointer without creating a gesture, so _gesture stays null.
                if (touch.State == TouchState.Began && touch.IsPrimary)
                {
                    // Touch pad tap/drag to select time range
                    if (touch.Kind == TouchKind.Touchpad)
                    {
                        _gesture = CreateSelectionGesture(touch, (l, r) =>
                        {
                            ShowTouchMenu(touch, l, r);
                        });
                    }
                    else
                    {
                        if (Keyboard.IsKeyPressed(KeyCode.Alt))
                        {
                            // Select time range
                            _gesture = CreateSelectionGesture(touch, (l, r) =>
                            {
                                _owner.SetPlayRange(l, r, true);
                            });
                        }
                        else if (Keyboard.IsKeyPressed(KeyCode.Z))
                        {
                            // Select zoom range
                            _gesture = CreateSelectionGesture(touch, (l, r) =>
                            {
                                _owner.SetViewRange(l, r, true);
                            });
                        }
                        else
                        {
                            // Move play cursor
                            _owner.MovePlayPositionToCursor();

                            // Capture pointer
                            touch.Update(TouchState.Dragged);

                            TakeFocus(true);
                        }
                    }
                }
            }

            // The touch that created a gesture is fed into it straight away, and so is each later
            // touch while the gesture is active.
            _gesture?.Update(touch);
        }

        /// <summary>
        /// A translucent band marks the range being dragged. HitTest returns null so the band never
        /// takes pointer input away from the content view.
        /// </summary>
        class SelectionRangeView : View
        {
            public SelectionRangeView()
            {
                Background = Color.Green.WithAlpha(0.3f);
                RenderMode = RenderMode.NoCache;
            }

            public override View HitTest(PointerKind pointerKind, VectorI pointPixels, bool excludeDisabled)
            {
                return null;
            }
        }

        /// <summary>
        /// Start and end live in captured locals that the drag callbacks share. Touchpad gestures
        /// start on a long tap and take capture, while other pointers get a horizontal-resize
        /// cursor. A press with no movement leaves start equal to end, so the callback never fires.
        /// </summary>
        Gesture CreateSelectionGesture(Touch touch, Action<long, long> selected)
        {
            // Always take focus when starting a selection gesture
            TakeFocus(true);

            // Get start and end points of selection, snap to the grid
            long startPosition = _owner.SnapPosition(_owner.ViewToWorld(touch.ViewPoint(this).X));
            long endPosition = startPosition;

            // Move cursor to indicate selection
            if (touch.Kind != TouchKind.Touchpad)
                SetCursor(CursorKind.ResizeWE);

            return new GestureDrag(this)
            {
                StartOnLongTap = touch.Kind == TouchKind.Touchpad,
                TakeCapture = touch.Kind == TouchKind.Touchpad,
                StartDrag = (t) =>
                {
                    if (t.Kind == TouchKind.Touchpad)
                        ViewHost.ShowTapOverlay(touch);
                },
                ContinueDrag = (t) =>
                {
                    // Each drag step snaps the end again, so the overlay moves in grid-sized
                    // steps.
                    endPosition = _owner.SnapPosition(_owner.ViewToWorld(touch.ViewPoint(this).X));

                    // Update the visual marker for the selection
                    ShowSelectionRange(startPosition, endPosition);

                    // Make sure the tap overlay is hidden
                    if (startPosition != endPosition)
                        ViewHost.ShowTapOverlay(null);
                },
                ReleaseDrag = (t) =>
                {
                    if (startPosition != endPosition)
                    {
                        // The callback always gets the smaller position first, whichever way the
                        // drag went.
                        selected(Math.Min(startPosition, endPosition), Math.Max(startPosition, endPosition));
                    }
                },
                Finished = (t) =>
                {
                    // Clearing the field lets the next primary press start a new gesture. Passing
                    // equal positions removes the overlay.
                    _gesture = null;

                    // Clear the selection marker
                    ShowSelectionRange(0, 0);
                }
            };
        }

        /// <summary>
        /// The dragged range is offered for either zooming or setting the play range, in a menu
        /// opened at the touch point.
        /// </summary>
        void ShowTouchMenu(Touch touch, long l, long r)
        {
            var menu = new Menu()
            {
                InitItems = new MenuItem[]
                {
                    new MenuItem("&Zoom")
                    {
                        Clicked = (mi) =>
                        {
                            _owner.SetViewRange(l, r, true);
                        }
                    },
                    new MenuItem("&Set Play Range")
                    {
                        Clicked = (mi) =>
                        {
                            _owner.SetPlayRange(l, r, true);
                        }
                    },
                }
            };

            TrackPopupMenu(menu, touch.ViewPoint(this), touch.PointerKind);
        }

        /// <summary>
        /// The overlay is created on the first non-empty range and removed when the range collapses
        /// to a single point.
        /// </summary>
        View _selectionOverlay;

        void ShowSelectionRange(long from, long to)
        {
            if (from == to)
            {
                if (_selectionOverlay != null)
                {
                    _selectionOverlay.RemoveFromSuperview();
                    _selectionOverlay = null;
                }
                return;
            }

            if (_selectionOverlay == null)
            {
                _selectionOverlay = new SelectionRangeView();
                SubViews.Insert(0, _selectionOverlay);
            }

            // Dragging leftwards gives to < from, and the swap keeps the frame's width positive.
            if (to < from)
            {
                var tmp = from;
                from = to;
                to = tmp;
            }

            // The band covers the full visible height between the two positions converted to view
            // x.
            _selectionOverlay.Frame = Rectangle.FromCoords(_owner.WorldToView(from), VisibleBounds.Top, _owner.WorldToView(to), VisibleBounds.Bottom);
        }

        /// <summary>
        /// Holds the colour passed to the renderer in OnDraw. OnLoadTheme gets the instance from
        /// the theme.
        /// </summary>
        class ThemeData
        {
            public IColor Color = (IColor)Topten.GuiKit.Color.FromARGB(0x0FF00000);
        }

        /// <summary>
        /// This is only assigned in OnLoadTheme, and OnDraw reads it when a renderer is set.
        /// </summary>
        ThemeData _themeData;

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();
            _themeData = GetThemeClass<ThemeData>();
        }
    }
}
