// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;

namespace Topten.GuiKit
{
    /// <summary>
    /// A list that holds its items weakly: items that have been collected drop out.
    /// </summary>
    public class WeakList<T> where T : class
    {
        readonly List<WeakReference<T>> _items = new List<WeakReference<T>>();

        public void Add(T item)
        {
            lock (_items)
                _items.Add(new WeakReference<T>(item));
        }

        public void Remove(T item)
        {
            lock (_items)
                _items.RemoveAll(w => !w.TryGetTarget(out var t) || ReferenceEquals(t, item));
        }

        /// <summary>The live items (a snapshot).</summary>
        public IEnumerable<T> All()
        {
            var live = new List<T>();
            lock (_items)
            {
                _items.RemoveAll(w => !w.TryGetTarget(out var t));
                foreach (var w in _items)
                {
                    if (w.TryGetTarget(out var t))
                        live.Add(t);
                }
            }
            return live;
        }
    }
}
