/*
 * Places child views side by side in widths taken from the column headers of the nearest enclosing
 * IColumnBasedContainer, so they line up with those columns. Each child takes as many consecutive
 * columns as its ColumnSpan. Whenever the superview chain changes, the header source is looked up
 * again and the ColumnLayoutChanged subscription moves to it. That event triggers a fresh layout.
 */
using System;
using Topten.GuiKit;

namespace Obvolio
{
   public class ColumnAlignedLayout : View
    {
        IColumnHeaders _headers;

        public ColumnAlignedLayout()
        {
            Width = 0;
            Height = 0;
        }

        protected override void OnSuperviewChainChanged()
        {
            base.OnSuperviewChainChanged();

            // Work out what header source we're are attached to
            var container = SuperviewOfType<IColumnBasedContainer>();
            var newHeaders = container == null ? null : container.GetColumnHeaders();
            // Comparing references skips the rehook when the source is unchanged. Unhooking the
            // old source stops it from invalidating this view after it is detached.
            if (!object.ReferenceEquals(newHeaders, _headers))
            {
                // Unhook old
                if (_headers != null)
                    _headers.ColumnLayoutChanged -= OnColumnLayoutChanged;

                // Store
                _headers = newHeaders;

                // Hook new
                if (_headers != null)
                {
                    _headers.ColumnLayoutChanged += OnColumnLayoutChanged;
                    // The new source may have different column widths, so layout is redone.
                    InvalidateLayout();
                }
            }
        }

        protected override void OnLayoutSubviews()
        {
            // Check
            if (_headers == null)
                return;

            // Layout items
            var height = VisibleBoundsPixels.Height; 
            int x = 0;
            int column = 0;
            for (int i = 0; i < SubViews.Count; i++)
            {
                var child = SubViews[i];
                // Gone children take no columns.
                if (child.Gone)
                    continue;

                // Get column span
                var columnSpan = child.ColumnSpan;
                // A child that does not fit the remaining columns is skipped without advancing
                // column. For example, with 3 columns, spans 2, 2 and 1 place the first child and
                // the third, and the third takes column 2.
                if (column + columnSpan > _headers.Columns.Count)
                    continue;

                // Calculate column width
                int width = 0;
                for (int j = 0; j < columnSpan; j++)
                    width += DpiContent.ToPixels(_headers.Columns[column++].Width);

                // Calculate child frame
                var childframe = new RectangleI(x, 0, width, height).ApplyInsets(DpiContent.ToPixels(child.Margins));

                // Handle child height
                if (child.Height > 0)
                {
                    var childHeight = DpiContent.ToPixels(child.Height);
                    // A fixed-height child is centred vertically. For example, a 30 px row with a
                    // 20 px child moves its top down by 5.
                    childframe.Top += (height - childHeight) / 2;
                    childframe.Height = childHeight;
                }

                // Set child frame
                child.FramePixels = childframe;

                x += width;
            }
        }

        void OnColumnLayoutChanged()
        {
            InvalidateLayout();
        }
    }
}
