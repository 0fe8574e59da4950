/*
 * Wraps a native gate node, built through Interop.Construct, that takes MIDI from an upstream
 * source, is itself a source, and can be blocked. Setting MidiSource detaches the old source and
 * links the new one by handing the native side the handle its SetTarget returns. Blocking is
 * driven through Invoke, either directly via Blocked or with a completion callback via
 * BlockAndNotify.
 */
using System;

namespace Obvolio.Core
{
    public class MidiGate : ExecutionNode, IMidiSource, IBlockable
    {
        public MidiGate() : base(Interop.Construct(ObjectID.MidiGate, IntPtr.Zero))
        {
        }

        #region Methods

        private enum InvokeID
        {
            AsIMidiSource = 0,
            SetMidiSource = 1,
            SetBlocked = 2,
            BlockAndNotify = 3,
            BlockAndRelease = 4,
        }

        private IMidiSource _midiSource;
        private bool _blocked;

        public IMidiSource MidiSource
        {
            get
            {
                return _midiSource;
            }
            set
            {
                // The old source is detached before the new one is linked. The native side
                // receives the handle returned by SetTarget(this), or IntPtr.Zero when the source
                // is null.
                if (_midiSource != null)
                {
                    _midiSource.ClearTarget();
                }
                _midiSource = value;
                Invoke(InvokeID.SetMidiSource, _midiSource == null ? IntPtr.Zero : _midiSource.SetTarget(this));
            }
        }

        public bool Blocked
        {
            get
            {
                return _blocked;
            }
            set
            {
                // _blocked only follows this setter; BlockAndNotify and BlockAndRelease leave it
                // unchanged.
                _blocked = value;
                Invoke(InvokeID.SetBlocked, value);
            }
        }

        private Action _unblockedCallback;

        public void BlockAndNotify(Action callback)
        {
            Action wrapper = null;
            // The wrapper refers to itself so that, after running callback, it clears
            // _unblockedCallback only if no later BlockAndNotify has replaced it. If callback
            // throws, the field stays set.
            wrapper = () => { callback(); if (ReferenceEquals(_unblockedCallback, wrapper)) _unblockedCallback = null; };
            // The field keeps a reference to the delegate handed to Invoke until that delegate has
            // run.
            _unblockedCallback = wrapper;
            Invoke(InvokeID.BlockAndNotify, _unblockedCallback);
        }

        public void BlockAndRelease()
        {
            Invoke(InvokeID.BlockAndRelease);
        }

        public void CancelBlock()
        {
            Blocked = false;
        }

        #endregion

        #region IMidiSource Members

        private object _midiTarget;
        /// <summary>
        /// Returns the native IMidiSource handle; the managed target is only stored.
        /// </summary>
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
