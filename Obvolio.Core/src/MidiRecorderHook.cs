/*
 * Wraps a native recorder hook node that takes MIDI from an upstream source and feeds a
 * MidiRecorder. Setting MidiSource detaches the old source and sends the new one's SetTarget
 * handle. AutoRecord and TrackName keep a managed copy and forward each change through Invoke.
 */
using System;

namespace Obvolio.Core
{
    public class MidiRecorderHook : ExecutionNode, IMidiSource
    {
        public MidiRecorderHook() : base(Interop.Construct(ObjectID.MidiRecorderHook, IntPtr.Zero))
        {
        }

        /// <summary>
        /// Set and cleared by MidiRecorder as the hook joins or leaves its Inputs.
        /// </summary>
        public MidiRecorder Owner;

        private enum InvokeID
        {
            SetAutoRecord = 0,
            SetMidiSource = 1,
            SetTrackName = 2,
            /// <summary>
            /// Implicitly 3, following SetTrackName.
            /// </summary>
            AsIMidiSource,
        }

        private IMidiSource _midiSource;
        public IMidiSource MidiSource
        {
            get
            {
                return _midiSource;
            }
            set
            {
                if (_midiSource != null)
                {
                    // The old source is detached before the new source's handle, or IntPtr.Zero
                    // for null, is sent.
                    _midiSource.ClearTarget();
                }

                _midiSource = value;
                Invoke(InvokeID.SetMidiSource, _midiSource == null ? IntPtr.Zero : _midiSource.SetTarget(this));
            }
        }
        
        private bool _autoRecord;
        public bool AutoRecord
        {
            get
            {
                return _autoRecord;
            }
            set
            {
                _autoRecord = value;
                Invoke(InvokeID.SetAutoRecord, value);
            }
        }

        private string _trackName;
        public string TrackName
        {
            get
            {
                return _trackName;
            }
            set
            {
                _trackName = value;
                Invoke(InvokeID.SetTrackName, value);
            }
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
