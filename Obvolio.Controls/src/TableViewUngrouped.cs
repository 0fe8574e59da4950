/*
 * Adapts the table to a flat list where each row is one item. The class acts as its own list
 * provider, leaving the item count and row views to subclasses. It supplies overridable defaults:
 * 30-unit rows, no header items and no automation text. Construction sets the provider, reloads
 * the list and forwards selection changes to OnSelectionChanged.
 */
using Topten.GuiKit;
using static Topten.GuiKit.VirtualList;

namespace Obvolio
{
    public abstract class TableViewUngrouped : TableView, IVirtualListProvider
    {
        public TableViewUngrouped(ColumnHeaders.Column[] Columns) : base(Columns)
        {
            // Set the list provider and reload
            VirtualList.Provider = this;
            // The provider must be set before reloading, since the list then asks this instance
            // for its count.
            ReloadData();

            VirtualList.SelectionChanged += () => { 
                OnSelectionChanged();
            };
        }

        void ReloadData()
        {
            VirtualList.ReloadData();
        }

        protected virtual void OnSelectionChanged()
        {
        }

        public abstract int GetItemCount();

        public abstract View GetItemView(int row);

        public virtual void SetList(VirtualList list)
        {
        }

        public virtual Size GetItemSize(int row)
        {
            return new Size(0, 30);
        }

        public virtual bool IsHeaderItem(int item)
        {
            return false;
        }

        public virtual string GetItemAutomationText(int item)
        {
            return null;
        }
    }
}
