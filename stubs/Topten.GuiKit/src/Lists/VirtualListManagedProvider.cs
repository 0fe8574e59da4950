// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System.Collections.Generic;

namespace Topten.GuiKit
{
    /// <summary>A provider over a list of items of one type, in rows of RowHeight points.</summary>
    public abstract class VirtualListManagedProvider<T> : IVirtualListProvider
    {
        VirtualList _list;
        readonly ItemList _items;

        protected VirtualListManagedProvider()
        {
            _items = new ItemList(this);
        }

        /// <summary>The items; changing them reloads the list.</summary>
        public IList<T> Items => _items;

        public double RowHeight { get; set; } = 20;

        protected abstract View GetItemView(T item);

        public virtual void SetList(VirtualList list) => _list = list;
        public virtual int GetItemCount() => Items.Count;
        View IVirtualListProvider.GetItemView(int item) => GetItemView(Items[item]);
        public virtual Size GetItemSize(int item) => new Size(0, RowHeight);
        public virtual bool IsHeaderItem(int item) => false;
        public virtual string GetItemAutomationText(int item) => Items[item]?.ToString();

        class ItemList : System.Collections.ObjectModel.Collection<T>
        {
            readonly VirtualListManagedProvider<T> _owner;

            public ItemList(VirtualListManagedProvider<T> owner)
            {
                _owner = owner;
            }

            protected override void InsertItem(int index, T item) { base.InsertItem(index, item); _owner._list?.ReloadData(); }
            protected override void RemoveItem(int index) { base.RemoveItem(index); _owner._list?.ReloadData(); }
            protected override void SetItem(int index, T item) { base.SetItem(index, item); _owner._list?.ReloadData(); }
            protected override void ClearItems() { base.ClearItems(); _owner._list?.ReloadData(); }
        }
    }
}
