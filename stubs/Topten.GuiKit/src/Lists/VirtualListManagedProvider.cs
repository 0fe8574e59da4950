// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System.Collections.Generic;

namespace Topten.GuiKit
{
    /// <summary>A provider over a list of items of one type, in rows of RowHeight points.</summary>
    public abstract class VirtualListManagedProvider<T> : IVirtualListProvider
    {
        VirtualList _list;

        public IList<T> Items { get; } = new List<T>();

        public double RowHeight { get; set; } = 20;

        protected abstract View GetItemView(T item);

        public virtual void SetList(VirtualList list) => _list = list;
        public virtual int GetItemCount() => Items.Count;
        View IVirtualListProvider.GetItemView(int item) => GetItemView(Items[item]);
        public virtual Size GetItemSize(int item) => new Size(0, RowHeight);
        public virtual bool IsHeaderItem(int item) => false;
        public virtual string GetItemAutomationText(int item) => Items[item]?.ToString();
    }
}
