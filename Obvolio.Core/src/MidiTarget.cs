/*
 * Wraps an existing handle as an IMidiTarget connected to one IMidiSource at a time, using the
 * same detach-then-attach sequence as MidiRouter.MidiSource.
 */
using System;

namespace Obvolio.Core
{
    public class MidiTarget : InteropObject, IMidiTarget
    {
        public MidiTarget(object owner, IntPtr handle) : base(handle)
        {
            _owner = owner;
        }

        private enum InvokeID
        {
            AsIMidiTarget = 0,
            SetMidiSource = 1,
        }

        private object _owner;

        private IMidiSource _midiSource;

        public IMidiSource MidiSource
        {
            get { return _midiSource; }
            set
            {
                if (_midiSource != null)
                    _midiSource.ClearTarget();
                _midiSource = value;
                // A null source sends IntPtr.Zero; otherwise the source records this target and
                // supplies the handle that is sent.
                Invoke((int)InvokeID.SetMidiSource, (_midiSource == null) ? IntPtr.Zero : _midiSource.SetTarget(this));
            }
        }

        IntPtr IMidiTarget.ItfHandle
        {
            get
            {
                // Not cached: each read makes a fresh Invoke.
                return Invoke((int)InvokeID.AsIMidiTarget);
            }
        }
    }
}
