// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Topten.GuiKit
{
    /// <summary>
    /// A list of items supplied by a provider, each shown by a view the provider makes,
    /// arranged by ListLayout. It keeps a current item and a selection, and follows
    /// inserts, deletes and moves (batched between StartUpdates and EndUpdates).
    /// </summary>
    public class VirtualList : View
    {
        public VirtualList()
        {
            ListLayout = new VirtualListVerticalLayout();
            TakesFocus = true;
        }

        /// <summary>An item's view as shown now.</summary>
        public struct ActiveView
        {
            public int Index;
            public View View;
        }

        VirtualListLayout _layout;
        public VirtualListLayout ListLayout
        {
            get => _layout;
            set
            {
                _layout = value;
                if (value != null)
                    value.List = this;
                InvalidateLayout();
            }
        }

        IVirtualListProvider _provider;
        public IVirtualListProvider Provider
        {
            get => _provider;
            set
            {
                _provider = value;
                _provider?.SetList(this);
                ReloadData();
            }
        }

        public bool MultiSelect { get; set; }
        public bool HighlightSingleSelection { get; set; } = true;
        public bool IsGestureActive => false;
        public IList<Cursor> Cursors { get; } = new List<Cursor>();

        public event Action SelectionChanged;
        public event Action SelectionGestureFinished;

        readonly List<View> _itemViews = new List<View>();
        Rectangle[] _itemRects = new Rectangle[0];
        readonly SortedSet<int> _selected = new SortedSet<int>();
        int _currentItem = -1;
        int _updateDepth;
        int _selectAfterUpdate = -1;

        public int ItemCount => _itemViews.Count;

        public int CurrentItem
        {
            get => _currentItem;
            set
            {
                _currentItem = value;
                Invalidate();
            }
        }

        public IEnumerable<int> SelectedItems => _selected.ToList();

        /// <summary>The selection and current item, to save and restore.</summary>
        public object ViewState
        {
            get => new Tuple<int, int[]>(_currentItem, _selected.ToArray());
            set
            {
                if (value is Tuple<int, int[]> t)
                {
                    _selected.Clear();
                    foreach (var i in t.Item2.Where(x => x < ItemCount))
                        _selected.Add(i);
                    _currentItem = t.Item1 < ItemCount ? t.Item1 : -1;
                    UpdateItemStates();
                }
            }
        }

        public T CreateReusableView<T>() where T : View, new()
        {
            return new T();
        }

        /// <summary>Rebuild every item view from the provider.</summary>
        public void ReloadData()
        {
            foreach (var v in _itemViews)
                v.RemoveFromSuperview();
            _itemViews.Clear();
            int count = _provider?.GetItemCount() ?? 0;
            for (int i = 0; i < count; i++)
            {
                var v = _provider.GetItemView(i);
                _itemViews.Add(v);
                if (v != null)
                {
                    v.InternalId = i;
                    SubViews.Add(v);
                }
            }
            _selected.RemoveWhere(x => x >= count);
            if (_currentItem >= count)
                _currentItem = count - 1;
            UpdateItemStates();
            InvalidateLayout();
        }

        public void ReloadItem(int item)
        {
            if (item < 0 || item >= _itemViews.Count)
                return;
            var old = _itemViews[item];
            int index = old == null ? SubViews.Count : SubViews.IndexOf(old);
            old?.RemoveFromSuperview();
            var v = _provider.GetItemView(item);
            _itemViews[item] = v;
            if (v != null)
            {
                v.InternalId = item;
                SubViews.Insert(Math.Max(0, Math.Min(index, SubViews.Count)), v);
            }
            UpdateItemStates();
            InvalidateLayout();
        }

        public void StartUpdates()
        {
            _updateDepth++;
        }

        public void EndUpdates()
        {
            if (--_updateDepth > 0)
                return;
            _updateDepth = 0;
            ReloadData();
            if (_selectAfterUpdate >= 0)
            {
                MoveCurrentItem(_selectAfterUpdate, SelectMode.None, true, false);
                _selectAfterUpdate = -1;
            }
        }

        public void SelectItemAfterUpdate(int item)
        {
            if (_updateDepth > 0)
                _selectAfterUpdate = item;
            else
                MoveCurrentItem(item, SelectMode.None, true, false);
        }

        /// <summary>An item was inserted at an index: later items, the selection and cursors shift up.</summary>
        public void InsertItem(int item)
        {
            Shift(x => x >= item ? x + 1 : x, -1);
            if (_updateDepth == 0)
                ReloadData();
        }

        /// <summary>An item was deleted: later items shift down; a deleted selection goes.</summary>
        public void DeleteItem(int item)
        {
            Shift(x => x == item ? -1 : x > item ? x - 1 : x, item);
            if (_updateDepth == 0)
                ReloadData();
        }

        /// <summary>An item moved from one index to another.</summary>
        public void MoveItem(int from, int to)
        {
            Shift(x =>
            {
                if (x == from) return to;
                if (from < to && x > from && x <= to) return x - 1;
                if (from > to && x >= to && x < from) return x + 1;
                return x;
            }, -1);
            if (_updateDepth == 0)
                ReloadData();
        }

        void Shift(Func<int, int> map, int deleted)
        {
            var sel = _selected.Select(map).Where(x => x >= 0).ToList();
            _selected.Clear();
            foreach (var s in sel)
                _selected.Add(s);
            if (_currentItem >= 0)
                _currentItem = map(_currentItem) < 0 ? Math.Min(deleted, ItemCount - 2) : map(_currentItem);
            foreach (var c in Cursors)
            {
                if (c.Item < 0)
                    continue;
                int n = map(c.Item);
                c.Item = n < 0 ? (c.DetectDeletion ? -1 : Math.Max(0, c.Item - 1)) : n;
            }
        }

        /// <summary>Make an item current and change the selection as the mode says (None: it alone is selected).</summary>
        public void MoveCurrentItem(int item, SelectMode mode, bool ensureVisible, bool animate)
        {
            if (item < 0 || item >= ItemCount)
                return;
            switch (mode)
            {
                case SelectMode.Toggle when MultiSelect:
                    if (!_selected.Remove(item))
                        _selected.Add(item);
                    break;
                case SelectMode.Extend when MultiSelect && _currentItem >= 0:
                    for (int i = Math.Min(item, _currentItem); i <= Math.Max(item, _currentItem); i++)
                        _selected.Add(i);
                    break;
                default:
                    _selected.Clear();
                    _selected.Add(item);
                    break;
            }
            _currentItem = item;
            UpdateItemStates();
            if (ensureVisible)
                EnsureItemVisible(item, 0);
            SelectionChanged?.Invoke();
        }

        public void EnsureItemVisible(int item, double margin)
        {
            if (item < 0 || item >= _itemRects.Length)
                return;
            EnsureVisible(_itemRects[item].Inflate(0, margin));
        }

        public T FindActiveItem<T>(int item) where T : class
        {
            return item >= 0 && item < _itemViews.Count ? _itemViews[item] as T : null;
        }

        /// <summary>Index of the item whose view is, or contains, the given view (-1 if none).</summary>
        public int IndexOfView(View anySubview)
        {
            for (var v = anySubview; v != null; v = v.Superview)
            {
                int i = _itemViews.IndexOf(v);
                if (i >= 0)
                    return i;
            }
            return -1;
        }

        public IEnumerable<ActiveView> GetActiveViews()
        {
            for (int i = 0; i < _itemViews.Count; i++)
            {
                if (_itemViews[i] != null)
                    yield return new ActiveView { Index = i, View = _itemViews[i] };
            }
        }

        public Rectangle GetItemRect(int item)
        {
            LayoutSubviews();
            return item >= 0 && item < _itemRects.Length ? _itemRects[item] : Rectangle.Empty;
        }

        void UpdateItemStates()
        {
            for (int i = 0; i < _itemViews.Count; i++)
            {
                var v = _itemViews[i];
                if (v == null)
                    continue;
                bool sel = _selected.Contains(i) && (HighlightSingleSelection || _selected.Count > 1 || MultiSelect);
                v.StateSelected = sel;
            }
            Invalidate();
        }

        protected override SizeI OnMeasureContent(ScaleFactor dpi, MeasureKind measureKind, int parentWidth, int parentHeight)
        {
            var rects = Arrange(new Size(dpi.ToPoints(Math.Max(0, parentWidth)), dpi.ToPoints(Math.Max(0, parentHeight))));
            double w = 0, h = 0;
            foreach (var r in rects)
            {
                w = Math.Max(w, r.Right);
                h = Math.Max(h, r.Bottom);
            }
            return dpi.ToPixels(new Size(w, h));
        }

        Rectangle[] Arrange(Size available)
        {
            var sizes = new Size[_itemViews.Count];
            for (int i = 0; i < sizes.Length; i++)
                sizes[i] = _provider?.GetItemSize(i) ?? Size.Empty;
            return (_layout ?? new VirtualListVerticalLayout()).Arrange(sizes, available);
        }

        protected override void OnLayoutSubviews()
        {
            var dpi = DpiContent;
            _itemRects = Arrange(dpi.ToPoints(new SizeI(FramePixels.Width, FramePixels.Height)));
            for (int i = 0; i < _itemViews.Count; i++)
            {
                if (_itemViews[i] != null)
                    PlaceChild(_itemViews[i], dpi.ToPixels(_itemRects[i]));
            }
        }

        protected override void OnTouch(Touch touch)
        {
            if (touch.State == TouchState.End)
            {
                var pt = touch.ViewPoint(this);
                for (int i = 0; i < _itemRects.Length; i++)
                {
                    if (_itemRects[i].Contains(pt) && !(_provider?.IsHeaderItem(i) ?? false))
                    {
                        var mode = Keyboard.IsKeyPressed(KeyCode.Control) ? SelectMode.Toggle : Keyboard.IsKeyPressed(KeyCode.Shift) ? SelectMode.Extend : SelectMode.None;
                        MoveCurrentItem(i, mode, false, false);
                        OnSelectionGestureFinished(null);
                        break;
                    }
                }
            }
            base.OnTouch(touch);
        }

        protected virtual void OnSelectionGestureFinished(Gesture gesture)
        {
            SelectionGestureFinished?.Invoke();
        }

        protected override void OnKey(Key key)
        {
            if (key.IsPress && ItemCount > 0)
            {
                bool vertical = !(_layout is VirtualListHorizonalLayout);
                int prev = vertical ? KeyCode.Up : KeyCode.Left;
                int next = vertical ? KeyCode.Down : KeyCode.Right;
                if (key.KeyCode == prev || key.KeyCode == next)
                {
                    int i = Math.Clamp(_currentItem + (key.KeyCode == next ? 1 : -1), 0, ItemCount - 1);
                    MoveCurrentItem(i, Keyboard.IsKeyPressed(KeyCode.Shift) ? SelectMode.Extend : SelectMode.None, true, true);
                    key.Handled = true;
                    return;
                }
            }
            base.OnKey(key);
        }
    }
}
