using System;
using System.Collections.Generic;

namespace Obvolio
{
    /// <summary>
    /// Small enumeration helpers that LINQ lacks.
    /// </summary>
    public static class LinqyBits
    {
        /// <summary>
        /// Calls action for each item, in order.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var i in items)
                action(i);
        }

        /// <summary>
        /// The item at index, or default when index is out of range.
        /// </summary>
        public static T GetAtOrDefault<T>(this IEnumerable<T> items, int index)
        {
            if (index < 0)
                return default(T);
            foreach (var i in items)
            {
                if (index == 0)
                    return i;
                index--;
            }
            return default(T);
        }

        /// <summary>
        /// The index of the first item matching predicate, or -1.
        /// </summary>
        public static int IndexWhere<T>(this IEnumerable<T> items, Func<T, bool> predicate)
        {
            int index = 0;
            foreach (var i in items)
            {
                if (predicate(i))
                    return index;
                index++;
            }
            return -1;
        }

        /// <summary>
        /// Yields the names in order, giving each repeat of an earlier name a number suffix
        /// (" 2", " 3"...) that no other name in the sequence uses.
        /// </summary>
        public static IEnumerable<string> Uniquify(this IEnumerable<string> names)
        {
            var list = new List<string>(names);
            var used = new HashSet<string>(list);
            var seen = new HashSet<string>();
            foreach (var name in list)
            {
                if (seen.Add(name))
                {
                    yield return name;
                    continue;
                }

                int n = 2;
                string candidate;
                while (used.Contains(candidate = name + " " + n.ToString()))
                    n++;
                used.Add(candidate);
                seen.Add(candidate);
                yield return candidate;
            }
        }

        /// <summary>
        /// Yields each item followed by all its descendants, depth first. children may return null
        /// for an item with none.
        /// </summary>
        public static IEnumerable<T> SelectRecursive<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> children)
        {
            if (items == null)
                yield break;
            foreach (var i in items)
            {
                yield return i;
                foreach (var c in SelectRecursive(children(i), children))
                    yield return c;
            }
        }

        /// <summary>
        /// Calls action with obj and returns obj, so an object built inline in an expression can
        /// also be captured.
        /// </summary>
        public static T Also<T>(this T obj, Action<T> action)
        {
            action(obj);
            return obj;
        }

        /// <summary>
        /// Adds each item to the end of list.
        /// </summary>
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (var i in items)
                list.Add(i);
        }
    }
}
