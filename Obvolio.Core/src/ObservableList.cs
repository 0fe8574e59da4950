using System;
using System.Collections;
using System.Collections.Generic;

namespace Obvolio.Core
{
    /// <summary>
    /// A list that reports every change through its delegate fields, so an owner can mirror it
    /// (for example into a native list). Adding and removing report the item's position before
    /// (…ing) and after (…ed) the change; Move reports the old and new positions; SetOrder reports
    /// only onOrderChanged. onLeaveBatch runs once after each outermost change.
    /// </summary>
    public class ObservableList<T> : IList<T>
    {
        public ObservableList()
        {
        }

        public Action<int, T> onItemAdding;
        public Action<int, T> onItemAdded;
        public Action<int, T> onItemRemoving;
        public Action<int, T> onItemRemoved;
        public Action<int, int> onItemMoved;
        public Action onOrderChanged;
        public Action onLeaveBatch;

        List<T> _list = new List<T>();
        int _batchDepth;

        void EnterBatch()
        {
            _batchDepth++;
        }

        void LeaveBatch()
        {
            _batchDepth--;
            if (_batchDepth == 0)
                onLeaveBatch?.Invoke();
        }

        public int Count => _list.Count;

        public bool IsReadOnly => false;

        public T this[int index]
        {
            get => _list[index];
            set
            {
                // Replacing an item is reported as a removal followed by an insertion.
                EnterBatch();
                try
                {
                    RemoveAt(index);
                    Insert(index, value);
                }
                finally
                {
                    LeaveBatch();
                }
            }
        }

        public int IndexOf(T item) => _list.IndexOf(item);

        public bool Contains(T item) => _list.Contains(item);

        public void CopyTo(T[] array, int arrayIndex) => _list.CopyTo(array, arrayIndex);

        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();

        public void ForEach(Action<T> action)
        {
            // A copy is walked so the action may change the list.
            foreach (var i in _list.ToArray())
                action(i);
        }

        public void Add(T item)
        {
            Insert(_list.Count, item);
        }

        public void AddRange(IEnumerable<T> items)
        {
            EnterBatch();
            try
            {
                foreach (var i in items)
                    Insert(_list.Count, i);
            }
            finally
            {
                LeaveBatch();
            }
        }

        public void Insert(int index, T item)
        {
            if (index < 0 || index > _list.Count)
                throw new ArgumentOutOfRangeException(nameof(index));

            EnterBatch();
            try
            {
                onItemAdding?.Invoke(index, item);
                _list.Insert(index, item);
                onItemAdded?.Invoke(index, item);
            }
            finally
            {
                LeaveBatch();
            }
        }

        public bool Remove(T item)
        {
            int index = _list.IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            var item = _list[index];
            EnterBatch();
            try
            {
                onItemRemoving?.Invoke(index, item);
                _list.RemoveAt(index);
                onItemRemoved?.Invoke(index, item);
            }
            finally
            {
                LeaveBatch();
            }
        }

        /// <summary>
        /// Removes every item matching match, each reported as a removal; returns how many.
        /// </summary>
        public int RemoveAll(Predicate<T> match)
        {
            int count = 0;
            EnterBatch();
            try
            {
                for (int i = _list.Count - 1; i >= 0; i--)
                {
                    if (match(_list[i]))
                    {
                        RemoveAt(i);
                        count++;
                    }
                }
            }
            finally
            {
                LeaveBatch();
            }
            return count;
        }

        /// <summary>
        /// Removes every item, last first, each reported as a removal.
        /// </summary>
        public void Clear()
        {
            EnterBatch();
            try
            {
                while (_list.Count > 0)
                    RemoveAt(_list.Count - 1);
            }
            finally
            {
                LeaveBatch();
            }
        }

        /// <summary>
        /// Moves the item at from so that it ends up at index to.
        /// </summary>
        public void Move(int from, int to)
        {
            if (from < 0 || from >= _list.Count)
                throw new ArgumentOutOfRangeException(nameof(from));
            if (to < 0 || to >= _list.Count)
                throw new ArgumentOutOfRangeException(nameof(to));
            if (from == to)
                return;

            EnterBatch();
            try
            {
                var item = _list[from];
                _list.RemoveAt(from);
                _list.Insert(to, item);
                onItemMoved?.Invoke(from, to);
            }
            finally
            {
                LeaveBatch();
            }
        }

        /// <summary>
        /// Puts the list's items in the given order. The new order must hold exactly the items the
        /// list holds; only onOrderChanged is reported.
        /// </summary>
        public void SetOrder(IEnumerable<T> order)
        {
            var newOrder = new List<T>(order);
            if (newOrder.Count != _list.Count)
                throw new ArgumentException("The new order must hold the same items as the list");
            var remaining = new List<T>(_list);
            foreach (var i in newOrder)
            {
                if (!remaining.Remove(i))
                    throw new ArgumentException("The new order must hold the same items as the list");
            }

            EnterBatch();
            try
            {
                _list = newOrder;
                onOrderChanged?.Invoke();
            }
            finally
            {
                LeaveBatch();
            }
        }
    }
}
