/*
 * A set of behaviour values of two kinds: plain flags, and indexed behaviours that carry bit 62
 * with a parameter in the lower bits. Mask and Parameters each read and replace only their own
 * kind and leave the other kind untouched. AddMask and RemoveMask split a bit mask into single-bit
 * values before changing the set. Filtered keeps every indexed entry, plus each flag that shares a
 * bit with a given mask, and StateManager uses it when it merges states.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
    public class StateBehaviourSet
    {
        private HashSet<long> _behaviours = new HashSet<long>();

        public StateBehaviourSet()
        {
        }

        public StateBehaviourSet(IEnumerable<long> behaviours)
        {
            Add(behaviours);
        }


        public IEnumerable<long> All
        {
            get
            {
                // Returns the live set rather than a copy, so later changes show through.
                return _behaviours;
            }
        }

        public bool IsEmpty
        {
            get
            {
                return _behaviours.Count == 0;
            }
        }

        public bool Contains(long behaviour)
        {
            return _behaviours.Contains(behaviour);
        }

        public void Set(long behaviour, bool enabled)
        {
            // Adding a value already present, or removing one that is absent, has no effect.
            if (enabled)
                _behaviours.Add(behaviour);
            else
                _behaviours.Remove(behaviour);
        }

        public void Merge(StateBehaviourSet other)
        {
            Add(other._behaviours);
        }

        public StateBehaviourSet Filtered(long mask)
        {
            var b = new StateBehaviourSet();
            // Example: with flags 1 and 2, one indexed value and a mask of 1, the result holds 1
            // and the indexed value.
            foreach (var v in _behaviours)
            {
                // Indexed behaviours all merge regardless
                if ((v & StateBase.IndexedBehaviour) != 0)
                {
                    b._behaviours.Add(v);
                }
                // Otherwise filter by mask
                else if ((v & mask) != 0)
                {
                    b._behaviours.Add(v);
                }
            }
            return b;
        }

        public void Clear()
        {
            _behaviours.Clear();
        }

        public long Mask
        {
            get
            {
                // Example: flags 1 and 4 give 5. Indexed values are skipped, so bit 62 never
                // appears in the mask.
                long mask = 0;
                foreach (var v in _behaviours.Where(x => (x & StateBase.IndexedBehaviour) == 0))
                {
                    mask |= v;
                }
                return mask;
            }
            set
            {
                // Only plain flags are replaced; indexed behaviours survive a change to the mask.
                _behaviours.RemoveWhere(x => (x & StateBase.IndexedBehaviour) == 0);
                AddMask(value);
            }
        }

        public long[] Parameters
        {
            get
            {
                // Bit 62 is stripped so callers see the bare parameter, and null is returned
                // instead of an empty array.
                var param = _behaviours.Where(x => (x & StateBase.IndexedBehaviour) != 0).Select(x => x & StateBase.IndexedBehaviourMask).ToArray();
                if (param.Length == 0)
                    return null;
                else
                    return param;
            }
            set
            {
                // Old indexed entries are dropped even when value is null, so setting null clears
                // them.
                _behaviours.RemoveWhere(x => (x & StateBase.IndexedBehaviour) != 0);
                if (value != null)
                {
                    // Bit 62 is set on each parameter again before it is stored.
                    Add(value.Select(x => x | StateBase.IndexedBehaviour));
                }
            }
        }

        /// <summary>
        /// Sets a mask of flags
        /// </summary>
        /// <param name="behaviours"></param>
        public void AddMask(long behaviours)
        {
            Add(EnumBits(behaviours));
        }

        /// <summary>
        /// Clears a mask of flags
        /// </summary>
        /// <param name="behaviours"></param>
        public void RemoveMask(long behaviours)
        {
            Remove(EnumBits(behaviours));
        }


        public void Add(IEnumerable<long> behaviours)
        {
            // Null input is ignored.
            if (behaviours == null)
                return;

            foreach (var b in behaviours)
                _behaviours.Add(b);
        }

        public void Remove(IEnumerable<long> behaviours)
        {
            if (behaviours == null)
                return;

            foreach (var b in behaviours)
                _behaviours.Remove(b);
        }

        private static IEnumerable<long> EnumBits(long value)
        {
            // Walks the bits upward from the lowest and clears each one it finds, so the loop ends
            // after the highest set bit; for example, 5 yields 1 and then 4.
            long mask = 1;
            while (value != 0)
            {
                if ((value & mask) != 0)
                {
                    value &= ~mask;
                    yield return mask;
                }
                mask <<= 1;
            }
        }
    }
}
