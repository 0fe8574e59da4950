/*
 * Builds a vertical stack of a tip panel, column headers and a scroll view holding a multi-select
 * virtual list, and keeps the headers and list aligned. When the header column layout changes, the
 * list content width is widened to match. When the view scrolls, the headers are shifted by the
 * negative horizontal scroll position. The class is both the column layout source and, through
 * explicit forwarding to the inner headers, the column headers for column-based containers. It
 * also keeps an overridable current column ID.
 */
using System;
using System.Collections.Generic;
using Topten.GuiKit;
using static Topten.GuiKit.ColumnHeaders;

namespace Obvolio
{
    /// <summary> A base class that makes it easy to construct table like views </summary>
    ///
    /// <remarks>
    /// Call ReloadData() to rebuild the table after the content changes
    /// </remarks>

    public abstract class TableView : LinearLayout, IColumnBasedContainer, IColumnHeaders
    {
        public TableView(Column[] Columns) : base(Orientation.Vertical)
        {
            ThemeClass = "TableView";
            Width = -1;
            Height = -1;
            // The child views are created inside the initializer, so the fields are set before the
            // header and scroll handlers below capture them.
            InitSubViews = new View[] {
                _tipPanel = new TipPanel(),
                _columnHeaders = new ColumnHeaders() { Id ="columnHeaders", InitColumns = Columns },
                _scrollView = new ScrollView()
                {
                    ContentView = _list = new VirtualList()
                    {
                        Id = "listContent",
                        Width = -1,
                        Height = -1,
                        MultiSelect = true,
                        IsLocalFocusContainer = true,
                    },
                },
            };

            // Link the header columns to the list layout
            var layout = _list.ListLayout as VirtualListVerticalLayout;
            // The "as" cast gives null if the list's layout is not a VirtualListVerticalLayout,
            // and this line then throws.
            layout.ContentWidth = _columnHeaders.TotalWidth;
            _columnHeaders.ColumnLayoutChanged += () => {
                layout.ContentWidth = _columnHeaders.TotalWidth + 20;
            };

            // Keep the column headers in sync with horizontal scrolling
            _scrollView.Scrolled = () => {
                // The offset is negative, so when the content is scrolled 120 units right the
                // headers move 120 units left and stay over their columns.
                if (_columnHeaders != null)
                    _columnHeaders.ContentOffset = new Vector(-_scrollView.HorizontalScrollbar.Position, 0);
            };

            _list.HighlightSingleSelection = false;
        }

        ScrollView _scrollView;
        VirtualList _list;
        ColumnHeaders _columnHeaders;
        TipPanel _tipPanel;

        public VirtualList VirtualList => _list;

        // Accessors
        public IVirtualListProvider Provider { get => _list.Provider; set => _list.Provider = value; }
        public object ViewState { get => _list.ViewState; set => _list.ViewState = value; }
        public TipPanel TipPanel => _tipPanel;

        // IColumnBasedContainer

        public ColumnHeaders GetColumnLayout()
        {
            return _columnHeaders;
        }

        /// <summary>
        /// Returns this, not the inner headers, so callers go through the explicit IColumnHeaders
        /// members below, which forward to _columnHeaders.
        /// </summary>
        public IColumnHeaders GetColumnHeaders()
        {
            return this;
        }

        // IColumnHeader

        IList<Column> IColumnHeaders.Columns => _columnHeaders.Columns;
        /// <summary>
        /// The add and remove handlers attach directly to the inner headers' event, so subscribers
        /// are called by the headers themselves.
        /// </summary>
        event Action IColumnHeaders.ColumnLayoutChanged
        {
            add => _columnHeaders.ColumnLayoutChanged += value;
            remove => _columnHeaders.ColumnLayoutChanged -= value;
        }

        // Column selection support

        int _currentColumnID;
        /// <summary>
        /// The ID starts at the int default of 0 until SetCurrentColumnID is called.
        /// </summary>
        public virtual int GetCurrentColumnID()
        {
            return _currentColumnID;
        }

        public virtual void SetCurrentColumnID(int columnID)
        {
            _currentColumnID = columnID;
        }
    }
}
