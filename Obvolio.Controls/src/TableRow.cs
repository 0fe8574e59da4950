/*
 * Abstract base for rows of column-based tables. It records whether its superview is a table
 * rather than a FrameLayout, and only then draws the theme background and bottom border. Focus is
 * kept in line with columns: each focused child's InternalId is stored as the current column ID in
 * the enclosing IColumnBasedContainer, and TakeFocus uses that ID to pick which child to focus.
 * Arrow keys and Tab move between tab stops, while Ctrl+Left and Ctrl+Right expand or collapse the
 * row in a grouped table.
 */
using System;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// The base class used for table rows.
    /// </summary>
    public abstract class TableRow : ColumnAlignedLayout
    {
        /// <summary>
        /// Filled by OnLoadTheme and read by OnDraw for the border color.
        /// </summary>
        private ThemeData _themeData;

        private class ThemeData
        {
            public IDrawable Background;
            public IColor BorderColor;
        }

        private BasicColor _slotColor;
        private bool _faded;

        // Constructor
        public TableRow(string themeClass)
        {
            ThemeClass = themeClass;
            Width = AutoSize.Fill;
            Height = AutoSize.Fill;
            TakesFocus = true;
            RenderMode = RenderMode.Offscreen;
        }

        public abstract override string OnGetClassName();


        /// <summary>
        /// Starts true and becomes false when the superview is a FrameLayout. OnTableHostedChanged
        /// runs only when the value actually flips.
        /// </summary>
        protected bool TableHosted = true;


        protected override void OnSuperviewChanged()
        {
            // Being detached (a null superview) leaves the flag as it was.
            if (Superview != null)
            {
                // Are we being hosting in a table?
                if (Superview is FrameLayout)
                {
                    if (TableHosted)
                    {
                        TableHosted = false;
                        OnTableHostedChanged();
                    }
                }
                else
                {
                    if (!TableHosted)
                    {
                        TableHosted = true;
                        OnTableHostedChanged();
                    }
                }
            }
            base.OnSuperviewChanged();
        }

        /// <summary>
        /// Hook for subclasses; does nothing here.
        /// </summary>
        protected virtual void OnTableHostedChanged()
        {
        }

        

        /// <summary>
        /// Picks the last child in subview order that is visible, takes focus and has a nonzero
        /// InternalId no greater than the current column ID. For example, with children 1, 2 and 4
        /// and current column 3, it picks child 2. If the column ID is 0 or nothing matches, it
        /// falls back to the first focusable visible child. Focusing that child changes the stored
        /// column ID through OnChildFocus, so the original ID is written back afterwards and the
        /// column is kept for the next row. The method always returns true.
        /// </summary>
        public override bool TakeFocus(bool active)
        {
            // Get the current column ID
            var container = SuperviewOfType<IColumnBasedContainer>();
            var currentColumnId = container.GetCurrentColumnID();

            // Find first view with the correct column ID
            var focus = AllSubViews(false).LastOrDefault(x => x.TakesFocus && x.Visible && x.InternalId<=currentColumnId && x.InternalId!=0 && currentColumnId!=0);
            if (focus==null)
                focus=AllSubViews(false).FirstOrDefault(x => x.TakesFocus && x.Visible);

            if (focus!=null)
                focus.TakeFocus(active);

            container.SetCurrentColumnID(currentColumnId);

            return true;
        }

        protected override void OnPreviewKey(Key key)
        {
            // Only key-down events are handled. Without Ctrl, Left and Right move to the previous
            // or next tab stop, and Tab moves forwards (backwards with Shift) using a different
            // second argument. Each of these returns without calling the base handler, even when
            // no target is found.
            if (key.EventKind == KeyEventKind.Down)
            {
                if (!Keyboard.IsKeyPressed(Keyboard.ControlKey))
                {
                    switch (key.KeyCode)
                    {
                        case Keyboard.LeftArrowKey:
                        {
                            var next = FindNextTabStop(-1, false);
                            if (next != null)
                                next.TakeFocus(false);
                            return;
                        }

                        case Keyboard.TabKey:
                        {
                            var next = FindNextTabStop(Keyboard.IsKeyPressed(Keyboard.ShiftKey) ? -1 : 1, true);
                            if (next != null)
                                next.TakeFocus(false);
                            return;
                        }

                        case Keyboard.RightArrowKey:
                        {
                            var next = FindNextTabStop(1, false);
                            if (next != null)
                                next.TakeFocus(false);
                            return;
                        }
                    }
                }
                else if (key.KeyCode == Keyboard.LeftArrowKey || key.KeyCode == Keyboard.RightArrowKey)
                {
                    // Ctrl+Right expands the row and Ctrl+Left collapses it, but only inside a
                    // TableViewGrouped; otherwise the key falls through to the base handler.
                    var grouped = SuperviewOfType<TableViewGrouped>();
                    if (grouped != null)
                    {
                        grouped.ExpandItem(this, key.KeyCode == Keyboard.RightArrowKey);
                        return;
                    }
                }
            }

            base.OnPreviewKey(key);
        }

        protected override void OnChildFocus(View view)
        {
            base.OnChildFocus(view);

            // An InternalId of 0 means "no column", so a focusable child must have a nonzero ID.
            if (view.InternalId==0)
                throw new InvalidOperationException("Child control with focus has no ID");

            var container = SuperviewOfType<IColumnBasedContainer>();
            if (container!=null)
                container.SetCurrentColumnID(view.InternalId);
        }

        public BasicColor SlotColor
        {
            get { return _slotColor; }
            set
            {
                // Assigning the same color skips the repaint.
                if (_slotColor == value)
                    return;

                _slotColor = value;
                Invalidate();
            }
        }

        public bool Faded 
        {
            get { return _faded; }
            set
            {
                _faded = value;
                // The faded state is pushed into every descendant's control state so children draw
                // faded too.
                SetControlStateRecursive(ControlState.Faded, _faded ? ControlState.Faded : (ControlState)0);
            }
        }

        protected override void OnBroadcast(object obj)
        {
            // Only a boxed int equal to 1 triggers a repaint; every other broadcast is ignored and
            // the base handler is not called.
            if (obj is int && ((int)obj==1))
            {
                Invalidate();
            }
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            // The slot color fill is drawn first and regardless of hosting, taken from
            // BackgroundColors indexed by the enum value.
            if (_slotColor != BasicColor.None)
            {
                ctx.FillRectangle(ContentBounds, BasicColors.BackgroundColors[(int)_slotColor]);
            }

            // The base drawing and the border appear only while the row is hosted in a table.
            if (TableHosted)
            {
                base.OnDraw(ctx);

                if (_themeData.BorderColor != null)
                {
                    Color borderColor = _themeData.BorderColor.Resolve(ControlState);
                    // A fully transparent resolved color skips the border.
                    if (borderColor.A != 0)
                    {
                        // The border is one unit thick, snapped to the DPI, and runs along the
                        // bottom edge across the full content width.
                        var borderWidth = (1.0).Snap((double)DpiContent);
                        ctx.FillRectangle(new Rectangle(0, ContentBounds.Height - borderWidth, ContentBounds.Width, borderWidth), borderColor);
                    }
                }
            }
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();

            // Reloaded on every theme load so OnDraw always uses the current border color.
            _themeData = GetThemeClass<ThemeData>();
            Background = _themeData.Background;
        }
    }
}
