/*
 * Routes filter automation to several targets, each one claiming an inclusive range of parameter
 * ids. Add and Remove keep the managed target list and the native router in step. Name lookups go
 * to the first target whose range contains the id, and the full parameter list joins all targets'
 * lists in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Core
{
    public class MidiFilterAutomationRouter : ExecutionNode, IMidiFilterAutomationTarget
    {
        List<Target> _targets = new List<Target>();

        class Target
        {
            public IMidiFilterAutomationTarget _target;
            public long _min;
            public long _max;
        }

        public MidiFilterAutomationRouter() : base(Interop.Construct(ObjectID.MidiFilterAutomationRouter)) 
        {
        }

        #region IMidiFilterAutomationTarget
        IntPtr IMidiFilterAutomationTarget.ItfHandle
        {
            get { return Invoke((uint)InvokeID.AsIMidiFilterAutomationTarget); }
        }
        #endregion

        enum InvokeID
        {
            AsIMidiFilterAutomationTarget = 0,
            SetMin = 1,
            SetMax = 2,
            Add = 3,
            Remove = 4
        }

        /// <summary>
        /// Any earlier registration of the same target is removed first, so each target has only
        /// one range. Reversed bounds are swapped, so Add(t, 10, 5) registers 5–10. The range is
        /// sent before the target is added.
        /// </summary>
        public void Add(IMidiFilterAutomationTarget target, long min, long max)
        {
            // Sanity check
            Remove(target);

            var t = new Target()
            {
                _target = target,
                _min = Math.Min(min, max),
                _max = Math.Max(min, max)
            };

            _targets.Add(t);

            Invoke((uint)InvokeID.SetMin, t._min);
            Invoke((uint)InvokeID.SetMax, t._max);
            Invoke((uint)InvokeID.Add, target.ItfHandle);
        }

        public void Remove(IMidiFilterAutomationTarget target)
        {
            // The native remove is sent even for a target that was never added. RemoveAll matches
            // by reference.
            Invoke((uint)InvokeID.Remove, target.ItfHandle);
            _targets.RemoveAll(x => x._target == target);
        }

        IMidiFilterAutomationTarget FindTarget(long index)
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                var t = _targets[i];
                // Both bounds are inclusive and the first match in add order wins. For example,
                // with 0–99 added before 50–149, id 60 goes to the first target.
                if (index >= t._min && index <= t._max)
                {
                    return t._target;
                }
            }
            return null;
        }

        #region IMidiFilterAutomationTarget
        public string GetParameterNameById(long id)
        {
            var target = FindTarget(id);
            if (target != null)
            {
                // The id is passed on unchanged, not made relative to the target's range.
                return target.GetParameterNameById(id);
            }

            return null;
        }

        public IEnumerable<KeyValuePair<long, string>> GetParametersById()
        {
            // Concatenates every target's parameters in add order and does not check their ids
            // against the ranges.
            return _targets.SelectMany(x => x._target.GetParametersById());
        }
        #endregion
    }
}
