/*
 * Wraps a native handler object through numbered Invoke calls. Mapping, SysexData and Target keep
 * a managed copy for their getters and push each new value to the native side. SequenceIndex has
 * no managed copy and asks the native side on every get and set.
 */
using System;

namespace Obvolio.Core
{
    public class MidiControllerHookHandler : InteropObject
    {
        public MidiControllerHookHandler() : base(Interop.Construct(ObjectID.MidiControllerHookHandler))
        {
        }

        /// <summary>
        /// Only the managed copy of the last mapping set; the getter never reads it back from the
        /// native object.
        /// </summary>
        private MIDICONTROLLERMAPPING _mapping;
        byte[] _sysexData;
        IMidiTarget _target;

        enum InvokeID
        {
            SetMapping = 0,
            SetSysexData = 1,
            SetTarget = 2,
            AddTargetSequence = 3,
            GetSequenceIndex = 4,
            SetSequenceIndex = 5,
        }

        public int SequenceIndex
        {
            get { return (int)Invoke((uint)InvokeID.GetSequenceIndex); }
            set { Invoke((uint)InvokeID.SetSequenceIndex, value); }
        }

        public MidiControllerHook Owner { get; internal set; }
        
        public void AddTargetSequence(float value)
        {
            Invoke((uint)InvokeID.AddTargetSequence, value);
        }

        public MIDICONTROLLERMAPPING Mapping
        {
            get { return _mapping; }
            // The native object copies the marshalled mapping during the call.
            set
            {
                _mapping = value;
                // The unmanaged buffer exists only for this call. The finally block frees it even
                // if Invoke throws. StructureToPtr is passed false because the buffer is new and
                // has no earlier contents to release.
                var ptr = System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf<MIDICONTROLLERMAPPING>());
                try
                {
                    System.Runtime.InteropServices.Marshal.StructureToPtr(_mapping, ptr, false);
                    Invoke((uint)InvokeID.SetMapping, ptr);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
                }
            }
        }

        public byte[] SysexData
        {
            get { return _sysexData; }
            set { _sysexData = value; SetByteArray((int)InvokeID.SetSysexData, _sysexData); }
        }

        public IMidiTarget Target
        {
            get { return _target; }
            // A null target is sent as a zero handle. Otherwise the target's ItfHandle is read at
            // the moment of assignment.
            set { _target = value; Invoke((int)InvokeID.SetTarget, value == null ? IntPtr.Zero : value.ItfHandle); }
        }
    }
}
