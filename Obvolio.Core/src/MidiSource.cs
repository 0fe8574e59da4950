/*
 * Wraps an existing handle, such as the one MidiRouter.MonitorSource obtains, as an IMidiSource
 * and keeps references to its creator and its current target.
 */
using System;

namespace Obvolio.Core
{
    public class MidiSource : InteropObject, IMidiSource
    {
        // Contructor
        public MidiSource(object owner, IntPtr handle) : base(handle)
        {
            _owner = owner;
        }

        private enum InvokeID
        {
            AsIMidiSource = 0,
        }

        private object _owner;
        private object _midiTarget;

        // IMidiSource Implementation
        nint IMidiSource.SetTarget(object target)
        {
            _midiTarget = target;
            // The returned handle comes from the AsIMidiSource id; ClearTarget only drops the
            // reference.
            return Invoke((int)InvokeID.AsIMidiSource);
        }
        void IMidiSource.ClearTarget()
        {
            _midiTarget = null;
        }
    }
}
