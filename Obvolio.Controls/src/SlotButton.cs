/*
 * A single-line slot button that can carry an optional disclosure arrow sub-button at its right.
 * The arrow is created hidden and shown only while the button has active focus, or once the
 * pointer has stayed over it for 0.15 seconds. Showing it reserves padding equal to the arrow's
 * width, and layout places the arrow at the right of the content bounds. While the arrow exists,
 * key presses go to it instead of the button. Context menus and quick entry are handed to
 * caller-supplied delegates.
 */
using System;
using Topten.GuiKit;


namespace Obvolio
{
    public class SlotButton : Button, IQuickEntry
    {
        /// <summary>
        /// Null when there is no arrow; its presence is the whole HasDisclosureArrow state.
        /// </summary>
        private Button _disclosureArrow;
        /// <summary>
        /// Non-null only while the hover delay is running; while it is pending, mouse presence
        /// alone does not show the arrow.
        /// </summary>
        private Timer _hoverTimer;

        public SlotButton(string title)
            : base(title)
        {
            ThemeClass = "SlotButton";
            Height = 24;
            Gravity = Gravity.Left| Gravity.Middle;

            MaxLines = 1;
            MinWidth = 0;
            HasMnemonics = false;
        }

        public bool HasDisclosureArrow
        {
            get
            {
                return _disclosureArrow != null;
            }
            set
            {
                // Assigning the current value does nothing, so the arrow is never created twice.
                if (HasDisclosureArrow == value)
                    return;

                if (value)
                {
                    // The arrow starts hidden. Clicking it focuses this button, marks it pressed
                    // for the duration of the DisclosureArrowClick call, and then clears the
                    // pressed state; without a handler the click does nothing. The arrow also
                    // shares this button's pointer-lock check.
                    _disclosureArrow = new Button("")
                    {
                        ThemeClass = "DisclosureArrow",
                        Width = 20,
                        Height = 22,
                        TakesFocus = false,
                        Visible = false,
                        TrackPopup = () =>
                        {
                            if (DisclosureArrowClick != null)
                            {
                                TakeFocus(true);
                                StatePressed = true;
                                DisclosureArrowClick();
                                StatePressed = false;
                            }
                        },
                        PointerLock = IsPointerLocked,
                    };
                    SubViews.Add(_disclosureArrow);
                    LayoutSubviews();
                }
                else
                {
                    _disclosureArrow.RemoveFromSuperview();
                    _disclosureArrow = null;
                }
            }
        }

        /// <summary>
        /// Returns false when no PointerLock delegate is set.
        /// </summary>
        bool IsPointerLocked()
        {
            if (PointerLock == null)
                return false;
            return PointerLock();
        }

        bool DisclosureArrowVisible
        {
            get
            {
                return _disclosureArrow != null && _disclosureArrow.Visible;
            }
            set
            {
                if (_disclosureArrow == null)
                    return;

                // Padding and layout are touched only when visibility actually changes.
                if (_disclosureArrow.Visible != value)
                {
                    _disclosureArrow.Visible = value;
                    // Reserves padding equal to the arrow's width (20 as created) while it is
                    // shown, and none when it is hidden.
                    Padding = new EdgeInsets(0, 0, _disclosureArrow.Visible ? _disclosureArrow.Width : 0, 0);
                    InvalidateLayout();
                }
            }
        }

        void UpdateDisclosureArrowVisibility()
        {
            if (_disclosureArrow == null)
                Padding = EdgeInsets.Zero;
            else
            {
                // The arrow carries the PointerLocked state exactly while this button has active
                // focus.
                _disclosureArrow.SetControlStateRecursive(ControlState.PointerLocked, ActiveFocusPresence != Presence.None ? ControlState.PointerLocked : (ControlState)0);
                // Because && binds tighter than ||, this reads as (pointer over the button with no
                // hover timer pending) or active focus. A pointer that has only just entered
                // therefore leaves the arrow hidden until the timer fires, unless the button is
                // focused.
                DisclosureArrowVisible = MousePresence != Presence.None && _hoverTimer == null || ActiveFocusPresence != 0;
            }
        }

        public Action DisclosureArrowClick;

        /// <summary>
        /// When neither the base class nor a subview claims the point, any point within the frame's
        /// horizontal extent counts as a hit on this button. Buttons that are not Visible never
        /// hit.
        /// </summary>
        public override View HitTest(PointerKind pointerKind, VectorI pointPixels, bool excludeDisabled)
        {
            if (Visibility != Visibility.Visible)
                return null;

            var hit = base.HitTest(pointerKind, pointPixels, excludeDisabled);
            if (hit != null)
                return hit;

            var frame = FramePixels;

            // Only X is compared with the frame here; Y is not checked.
            if (pointPixels.X < frame.Left || pointPixels.X >= FramePixels.Right)
                return null;

            return this;
        }



        /// <summary>
        /// A change in focus can change the arrow's visibility and pointer-lock state, so both are
        /// re-evaluated.
        /// </summary>
        protected override void OnFocusPresenceChanged()
        {
            base.OnFocusPresenceChanged();
            UpdateDisclosureArrowVisibility();
        }

        protected override void OnLayoutSubviews()
        {
            if (_disclosureArrow != null)
            {
                var bounds = ContentBoundsPixels;
                // The arrow's width is converted from DPI-independent units to pixels. The arrow
                // sits flush with the right of the content bounds, from the top, at full content
                // height.
                var arrow_width = DpiContent.ToPixels(_disclosureArrow.Width);
                _disclosureArrow.FramePixels = new RectangleI(bounds.Right - arrow_width, 0, arrow_width, bounds.Height);
            }

            base.LayoutSubviews();
        }

        protected override void OnGeometryChanged(GeometryFlag flags)
        {
            base.OnGeometryChanged(flags);

            // When width changes, relayout the subviews, need to update the position
            // of the extra right aligned button
            InvalidateLayout();
        }

        public Func<Menu> GetContextMenu;

        /// <summary>
        /// On entry, one 0.15-second timer starts; when it fires it disposes itself and clears the
        /// field before updating visibility. On exit, any pending timer is cancelled and visibility
        /// is updated at once, which hides the arrow unless the button has focus.
        /// </summary>
        protected override void OnMousePresenceChanged()
        {
            if (MousePresence != Presence.None)
            {
                if (_hoverTimer == null)
                {
                    _hoverTimer = new Timer(0.15, (timer) =>
                    {
                        _hoverTimer.Dispose();
                        _hoverTimer = null;
                        UpdateDisclosureArrowVisibility();
                    });
                    _hoverTimer.Start();
                }
            }
            else
            {
                if (_hoverTimer != null)
                {
                    _hoverTimer.Dispose();
                    _hoverTimer = null;
                }
                UpdateDisclosureArrowVisibility();
            }

            base.OnMousePresenceChanged();
        }

        /// <summary>
        /// While an arrow exists, every key is forwarded to it and the base handling is skipped.
        /// </summary>
        protected override void OnKey(Key key)
        {
            if (_disclosureArrow != null)
            {
                _disclosureArrow.SendKey(key);
            }
            else
            {
                base.OnKey(key);
            }
        }

        /// <summary>
        /// The caller's menu is shown only when the button is not selected and GetContextMenu
        /// returns a menu. It opens at the given point, or at the content centre when there is
        /// none. Otherwise the default handling runs.
        /// </summary>
        protected override void OnContextMenu(PointerKind pointerKind, View subView, Vector? pt)
        {
            if (GetContextMenu != null)
            {
                if (!StateSelected)
                {
                    var menu = GetContextMenu();
                    if (menu != null)
                    {
                        TrackPopupMenu(menu, pt != null ? pt.Value : ContentBounds.Center, pointerKind);
                        return;
                    }
                }
            }
            base.OnContextMenu(pointerKind, subView, pt);
        }

        #region IQuickEntry Members

        public Func<string, bool> QuickEntry;

        /// <summary>
        /// Returns false when no QuickEntry delegate is set.
        /// </summary>
        bool IQuickEntry.OnQuickEntry(string str)
        {
            return QuickEntry != null ? QuickEntry(str) : false;
        }

        #endregion

        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);
        }
    }
}
