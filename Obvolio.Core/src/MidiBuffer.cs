using System;

namespace Obvolio.Core
{
    /// <summary>
    /// Holds the events of one source until its owner (a buffered muxer) takes them, so the source
    /// and the owner can run in different execution groups.
    /// </summary>
    public class MidiBuffer : ExecutionNode, IMidiSource
    {
        public MidiBuffer() : base(Interop.Construct(ObjectID.MidiBuffer, IntPtr.Zero))
        {
        }

        private enum InvokeID
        {
            AsIMidiSource = 0,
            SetMidiSource = 1,
            SetOwner = 2,
            SetExecuteMidiSource = 3,
            DiscardEvents = 4,
        }

        private InteropObject _owner;
        public InteropObject Owner
        {
            get { return _owner; }
            set
            {
                _owner = value;
                Invoke(InvokeID.SetOwner, _owner.HandleSafe());
            }
        }

        private bool _executeMidiSource;
        /// <summary>
        /// Whether the buffer runs its source itself when the source has no group of its own.
        /// </summary>
        public bool ExecuteMidiSource
        {
            get { return _executeMidiSource; }
            set { Invoke(InvokeID.SetExecuteMidiSource, _executeMidiSource = value); }
        }

        private IMidiSource _midiSource;
        public IMidiSource MidiSource
        {
            get { return _midiSource; }
            set
            {
                if (_midiSource != null)
                {
                    _midiSource.ClearTarget();
                }
                _midiSource = value;
                Invoke(InvokeID.SetMidiSource, _midiSource == null ? IntPtr.Zero : _midiSource.SetTarget(this));
            }
        }

        public void DiscardEvents()
        {
            Invoke(InvokeID.DiscardEvents);
        }

        #region IMidiSource Members

        private object _midiTarget;
        nint IMidiSource.SetTarget(object target)
        {
            _midiTarget = target;
            return Invoke(InvokeID.AsIMidiSource);
        }

        void IMidiSource.ClearTarget()
        {
            _midiTarget = null;
        }

        #endregion
    }
}
