using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Utils
{
    /// <summary>
    /// Unique ids of items in a list (routes, objects, bindings, show notes). 0 means not yet
    /// assigned.
    /// </summary>
    public static class Unique
    {
        /// <summary>
        /// Gives id a fresh number when it is 0 or already used by another item, and keeps nextId
        /// above every id handed out or seen, so loaded ids are never reissued.
        /// </summary>
        public static void Check(ref int id, ref int nextId, IEnumerable<int> existing)
        {
            var used = new HashSet<int>(existing);
            if (id == 0 || used.Contains(id))
            {
                while (used.Contains(nextId) || nextId == 0)
                    nextId++;
                id = nextId;
            }

            if (nextId <= id)
                nextId = id + 1;
        }
    }
}
