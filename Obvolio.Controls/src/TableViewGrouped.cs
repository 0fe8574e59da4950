/*
 * Turns items that each have a list of sub-items into the flat rows a VirtualList shows. A list of
 * slots maps each row to an item number and a sub-item number; -1 marks the item's own header row,
 * and an expanded item's sub-item rows follow it directly. Subclasses supply item counts, row
 * views and expanded state through the abstract members. ReloadData rebuilds the slots from those
 * members. The insert, remove and move methods patch the slots and renumber later items, then make
 * the matching VirtualList calls. A change of expansion runs OnExpandItem first and then
 * ExpandedStateChanged, which adds or removes the sub-item rows.
 */
using System.Collections.Generic;
using System.Linq;
using Topten.GuiKit;
using static Topten.GuiKit.VirtualList;

namespace Obvolio
{
    public abstract class TableViewGrouped : TableView, IVirtualListProvider
    {
        /// <summary>
        /// One row: Item is the item number, SubItem is -1 for the header row or the zero-based
        /// sub-item, and Expanded, used only on header rows, says whether sub-item slots are
        /// currently present.
        /// </summary>
        class SlotInfo
        {
            public int Item;
            public int SubItem;
            public bool Expanded;
            public SlotInfo(int item, int subitem)
            {
                Item = item; SubItem = subitem;
            }
            public override string ToString()
            {
                return string.Format("Item: {0} SubItem: {1} Expanded: {2}", Item, SubItem, Expanded);
            }
        }

        /// <summary>
        /// Rows are kept ordered by Item, with each header row first. For example, item 0 expanded
        /// with two sub-items, followed by a collapsed item 1, is
        /// [(0,-1,expanded),(0,0),(0,1),(1,-1)].
        /// </summary>
        List<SlotInfo> _slots = new List<SlotInfo>();

        public TableViewGrouped(ColumnHeaders.Column[] Columns) : base(Columns)
        {
            // Set the list provider and reload
            VirtualList.Provider = this;
            // The provider is set before reloading so the list queries this instance. ReloadData
            // calls the abstract members before the subclass constructor body has run, so
            // overrides must already work at that point.
            ReloadData();

            VirtualList.SelectionChanged += () => {
                OnSelectionChanged();
            };
        }

        protected virtual void OnSelectionChanged()
        {
        }

        /// <summary>
        /// Maps a row to its item and sub-item. An out-of-range row gives -1 for both and returns
        /// false; a header row gives its item with a sub-item of -1.
        /// </summary>
        public bool ItemFromIndex(int index, out int item, out int subitem)
        {
            if (index < 0 || index >= _slots.Count)
            {
                item = -1;
                subitem = -1;
                return false;
            }
            item = _slots[index].Item;
            subitem = _slots[index].SubItem;
            return true;
        }

        // Get the slot index of an item/subitem pair
        public int IndexOfItem(int item, int subitem)
        {
            // Header row plus offset: if item 1's header is row 3, sub-item 0 is row 4. This names
            // a real row only when the item is expanded.
            return ItemToSlotIndex(item) + subitem + 1;
        }

        // Selection management
        public void SelectItem(int index)
        {
            VirtualList.MoveCurrentItem(ItemToSlotIndex(index), SelectMode.None, true, true);
        }

        public void SelectSubItem(int index, int subIndex)
        {
            VirtualList.MoveCurrentItem(ItemToSlotIndex(index) + subIndex + 1, SelectMode.None, true, true);
        }

        // Selection management
        public void SelectItemAfterUpdate(int index)
        {
            VirtualList.SelectItemAfterUpdate(ItemToSlotIndex(index));
        }

        public void SelectSubItemAfterUpdate(int index, int subIndex)
        {
            var slot = ItemToSlotIndex(index);
            // Nothing is selected unless the item's sub-item rows are currently present.
            if (_slots[slot].Expanded)
            {
                VirtualList.SelectItemAfterUpdate(ItemToSlotIndex(index) + subIndex + 1);
            }
        }
        // Insert/Remove/Move items

        public void InsertItem(int index)
        {
            VirtualList.StartUpdates();

            // There is no header for this number when appending, for example when inserting item 3
            // into items 0 to 2, so the slot goes at the end.
            int slot = ItemToSlotIndex(index);
            if ( slot < 0 )
            {
                slot = _slots.Count;
            }

            // Items from the insertion point onward move up one number so the new item can take
            // this index; for example, inserting at 1 turns the old item 1 into 2.
            for (int i=slot; i<_slots.Count; i++)
            {
                _slots[i].Item++;
            }
            _slots.Insert(slot, new SlotInfo(index, -1));
            VirtualList.InsertItem(slot);

            // The subclass data must already contain the new item, since it is asked for its
            // expanded state and sub-item count.
            if (IsItemExpanded(index))
            {
                InsertExpandedSlots(index, slot, true);
            }

            VirtualList.EndUpdates();
        }

        public void RemoveItem(int index)
        {
            VirtualList.StartUpdates();
            int position = ItemToSlotIndex(index);

            int count = 0;
            // Counts the header row and any sub-item rows, which sit together directly after it.
            for (int i=position; i<_slots.Count && _slots[i].Item==index; i++)
            {
                count++;
            }

            for (int i=0; i<count; i++)
            {
                _slots.RemoveAt(position);
                VirtualList.DeleteItem(position);
            }

            // Later items drop one number to close the gap left by the removed item.
            for (int i=position; i<_slots.Count; i++)
            {
                _slots[i].Item--;
            }

            VirtualList.EndUpdates();
        }

        public void MoveItem(int from, int to)
        {
            VirtualList.StartUpdates();

            int fromSlot = ItemToSlotIndex(from);
            // The header's Expanded flag is saved here because the slots are rebuilt below and the
            // flag would otherwise be lost.
            bool wasExpanded = _slots[fromSlot].Expanded;

            // Work out number of slots for this item
            int countSlots = 0;
            for (int i = fromSlot; i < _slots.Count && _slots[i].Item == from; i++)
            {
                countSlots++;
            }

            // Remove them
            for (int i = 0; i < countSlots; i++)
            {
                _slots.RemoveAt(fromSlot);
            }

            // Renumber slots after the source
            for (int i = fromSlot; i < _slots.Count; i++)
            {
                _slots[i].Item--;
            }

            // Find where to reinsert (if -1 insert before)
            int toSlot = ItemToSlotIndex(to);
            if (toSlot < 0)
            {
                toSlot = _slots.Count;
            }

            // Renumber slots starting at new item
            for (int i = toSlot; i < _slots.Count; i++)
            {
                _slots[i].Item++;
            }

            // Reinsert the item and any expanded slots
            for (int i = 0; i < countSlots; i++)
            {
                // Index 0 becomes the header row (-1); the rest become sub-items 0, 1 and so on.
                var si = new SlotInfo(to, -1 + i);
                if (i == 0)
                    si.Expanded = wasExpanded;
                _slots.Insert(toSlot + i, si);
            }

            // Move in the VirtualList
            for (int i = 0; i < countSlots; i++)
            {
                // Rows are moved one at a time. For example, moving expanded item 0, which has one
                // sub-item, to position 2 in [0h,0s,1h,2h] calls MoveItem(0,3) twice:
                // [0s,1h,2h,0h] and then [1h,2h,0h,0s], matching the new slots.
                if ( from > to )
                {
                    VirtualList.MoveItem(fromSlot + i, toSlot + i);
                }
                else
                {
                    VirtualList.MoveItem(fromSlot, toSlot + countSlots - 1);
                }
            }

            VirtualList.EndUpdates();
        }

        public void InsertSubItem(int index, int subIndex)
        {
            int position = ItemToSlotIndex(index);
            // A collapsed item gets no slot now; its sub-items are counted again when it is
            // expanded.
            if (_slots[position].Expanded)
            {
                int pos = position + subIndex + 1;
                _slots.Insert(pos, new SlotInfo(index, subIndex));

                // Renumber slots after the source
                for (int i = pos + 1; i < _slots.Count && _slots[i].Item == index; i++)
                {
                    _slots[i].SubItem++;
                }

                VirtualList.InsertItem(pos);
            }
        }

        public void RemoveSubItem(int index, int subIndex)
        {
            int position = ItemToSlotIndex(index);
            if (_slots[position].Expanded)
            {
                int pos = position + subIndex + 1;
                _slots.RemoveAt(pos);
                // Later sub-items of the same item shift down one to close the gap.
                for (int i = pos; i < _slots.Count && _slots[i].Item == index; i++)
                {
                    _slots[i].SubItem--;
                }

                VirtualList.DeleteItem(position + subIndex + 1);
            }
        }

        public void MoveSubItem(int index, int from, int to)
        {
            int position = ItemToSlotIndex(index);
            if (_slots[position].Expanded)
            {
                VirtualList.StartUpdates();
                // Rows are found as offsets from the header: with the header at row 5, moving
                // sub-item 0 to 2 moves row 6 to row 8.
                VirtualList.MoveItem(position + from + 1, position + to + 1);
                VirtualList.EndUpdates();
            }
        }

        // Expanded state

        void InsertExpandedSlots(int item, int position, bool updateList)
        {
            // The count is read here and read again in RemoveExpandedSlots. It must not change
            // while the item is expanded, or a different number of rows is removed than was
            // inserted.
            var count = GetSubItemCount(item);
            _slots[position].Expanded = true;
            for (int i=0; i<count; i++)
            {
                _slots.Insert(position + i + 1, new SlotInfo(item, i));
            }

            // ReloadData passes false because it calls VirtualList.ReloadData afterwards.
            if (updateList)
            {
                // Update the list itself
                VirtualList.StartUpdates();
                for (int i = 0; i < count; i++)
                {
                    VirtualList.InsertItem(position + i + 1);
                }
                VirtualList.EndUpdates();
            }
        }

        void RemoveExpandedSlots(int item, int position, bool updateList)
        {
            var count = GetSubItemCount(item);
            _slots[position].Expanded = false;
            _slots.RemoveRange(position + 1, count);

            if (updateList)
            {
                VirtualList.StartUpdates();
                for (int i = 0; i < count; i++)
                {
                    VirtualList.DeleteItem(position + 1);
                }
                VirtualList.EndUpdates();
            }
        }

        /// <summary>
        /// A linear scan from the top; because of the slot order, the first match is always the
        /// item's header row. Returns -1 when there is none.
        /// </summary>
        int ItemToSlotIndex(int item)
        {
            for (int i=0; i<_slots.Count; i++)
            {
                if (_slots[i].Item == item)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Each item's expanded state is read from IsItemExpanded at reload time, and its sub-item
        /// slots are built without per-row list notifications.
        /// </summary>
        public void ReloadData()
        {
            _slots.Clear();
            int count = GetItemCount();
            for (int i=0; i<count; i++)
            {
                _slots.Add(new SlotInfo(i, -1));
                if (IsItemExpanded(i))
                {
                    InsertExpandedSlots(i, _slots.Count - 1, false);
                }
            }
            VirtualList.ReloadData();
        }

        void UpdateExpandedButton(int item)
        {
            // Only a row the list currently holds is updated; rows built later get the button
            // state in GetItemView.
            var row = VirtualList.FindActiveItem<TableRow>(ItemToSlotIndex(item));
            if (row != null)
            {
                var but = row.AllSubViews(false).FirstOrDefault(x => x is ExpandButton) as ExpandButton;
                if (but != null)
                    but.StateChecked = IsItemExpanded(item);
            }
        }

        /// <summary>
        /// Brings the slot's Expanded flag in line with IsItemExpanded. It does nothing when the
        /// two already agree, so calling it twice has no extra effect.
        /// </summary>
        public void ExpandedStateChanged(int item)
        {
            int slot = ItemToSlotIndex(item);
            if (IsItemExpanded(item))
            {
                if (!_slots[slot].Expanded)
                {
                    InsertExpandedSlots(item, slot, true);
                    UpdateExpandedButton(item);
                    return;
                }
            }
            else
            {
                if (_slots[slot].Expanded)
                {
                    RemoveExpandedSlots(item, slot, true);
                    UpdateExpandedButton(item);
                }
            }
        }
        public void ExpandItem(View anySubviewOfItem, bool expanded)
        {
            // A negative index means the view is not part of any row in the list.
            int index = VirtualList.IndexOfView(anySubviewOfItem);
            if (index < 0)
                return;

            int item = _slots[index].Item;
            ExpandItem(item, expanded);
        }

        public void ExpandItem(int item, bool expanded)
        {
            if (IsItemExpanded(item)!=expanded)
            {
                // The header row becomes current first, so the current row is not among the
                // sub-item rows removed on collapse.
                VirtualList.CurrentItem = ItemToSlotIndex(item);
                OnExpandItem(item, expanded);
                ExpandedStateChanged(item);
            }
        }

        public void ToggleExpandItem(View anySubviewOfItem)
        {
            int index = VirtualList.IndexOfView(anySubviewOfItem);
            if (index < 0)
                return;
            int item = _slots[index].Item;
            // Unlike ExpandItem, this always flips the state, and it moves the current row without
            // the flags ExpandItem's direct assignment uses.
            VirtualList.MoveCurrentItem(ItemToSlotIndex(item), SelectMode.None, false, true);
            OnExpandItem(item, !IsItemExpanded(item));
            ExpandedStateChanged(item);
        }

        public KeyValuePair<int, int> CurrentItem
        {
            get
            {
                int index = VirtualList.CurrentItem;
                if (index == -1)
                    return new KeyValuePair<int, int>(-1, -1);
                // The current row index is mapped back through the slots to an (item, sub-item)
                // pair.
                var slot = _slots[index];
                return new KeyValuePair<int,int>(slot.Item, slot.SubItem);
            }
        }

        public IEnumerable<int> SelectedItems
        {
            get
            {
                // Only header rows are kept, so a selected sub-item row does not count as its
                // item.
                return VirtualList.SelectedItems.Select(x=>_slots[x]).Where(x=>x.SubItem==-1).Select(x=>x.Item);
            }
        }

        public IEnumerable<KeyValuePair<int, int>> SelectedItemsAndSubItems
        {
            get
            {
                return VirtualList.SelectedItems.Select(x => new KeyValuePair<int, int>(_slots[x].Item, _slots[x].SubItem));
            }
        }

        public IEnumerable<KeyValuePair<int, int>> SelectedSubItems
        {
            get
            {
                return VirtualList.SelectedItems.Select(x => _slots[x]).Where(x => x.SubItem >= 0).Select(x => new KeyValuePair<int, int>(x.Item, x.SubItem));
            }
        }

        public IEnumerable<KeyValuePair<int, int>> SelectedSubItemsOfSingleItem
        {
            get
            {
                var items = SelectedSubItems;
                // Returns the selected sub-items only when they all belong to one item, and an
                // empty sequence when none are selected or they span several items.
                if (items.Select(x => x.Key).Distinct().Count() == 1)
                    return items;
                else
                    return Enumerable.Empty<KeyValuePair<int, int>>();
            }
        }

        public void EnsureCurrentItemNotSubItem()
        {
            // The pair's Value is the sub-item; 0 or more means the current row is a sub-item, so
            // the current row moves up to its parent's header.
            if (CurrentItem.Value >= 0)
            {
                VirtualList.MoveCurrentItem(ItemToSlotIndex(CurrentItem.Key), SelectMode.None, true, true);
            }
        }
        // IVirtualListProvider
        int IVirtualListProvider.GetItemCount()
        {
            return _slots.Count;
        }

        Size IVirtualListProvider.GetItemSize(int row)
        {
            // Every row is a fixed 30 units high, whether it is a header or a sub-item.
            return new Size(0, 30);
        }

        View IVirtualListProvider.GetItemView(int row)
        {
            var slot = _slots[row];
            if (slot.SubItem == -1)
            {
                var row_view = GetItemSlot(slot.Item);

                // Update checked state of expanded button
                var but = row_view.AllSubViews(false).FirstOrDefault(x => x is ExpandButton) as ExpandButton;
                if (but != null)
                    but.StateChecked = IsItemExpanded(slot.Item);

                return row_view;
            }
            else
            {
                return GetSubItemSlot(slot.Item, slot.SubItem);
            }
        }

        void IVirtualListProvider.SetList(VirtualList list)
        {
        }

        bool IVirtualListProvider.IsHeaderItem(int index)
        {
            return false;
        }

        string IVirtualListProvider.GetItemAutomationText(int item)
        {
            return null;
        }

        /// <summary>
        /// Subclasses provide the data: item and sub-item counts, the row view for each, the
        /// expanded state, and the handler that records a change of expansion.
        /// </summary>
        public abstract int GetItemCount();
        public abstract int GetSubItemCount(int item);
        public abstract TableRow GetItemSlot(int item);
        public abstract TableRow GetSubItemSlot(int item, int subitem);
        public abstract bool IsItemExpanded(int item);
        public abstract void OnExpandItem(int item, bool expanded);
    }
}
