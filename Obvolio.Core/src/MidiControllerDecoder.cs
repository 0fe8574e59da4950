using System;

namespace Obvolio.Core
{
    /// <summary>
    /// Turns raw MIDI events into controller events: notes, controllers, 14-bit controller pairs,
    /// RPN/NRPN data entry, banked program changes, pitch bend and the like. It keeps the running
    /// state (controller MSBs, selected parameter, bank) between events.
    /// </summary>
    public class MidiControllerDecoder : InteropObject
    {
        public MidiControllerDecoder() : base(Interop.Construct(ObjectID.MidiControllerDecoder, IntPtr.Zero))
        {
            // The field keeps the delegate alive while native code holds it.
            _internalCallback = e => OnControllerEvent?.Invoke(e);
            Invoke(InvokeID.SetCallback, _internalCallback);
        }

        private enum InvokeID
        {
            SetCallback = 0,
            Decode = 1,
        }

        private MidiControllerCallback _internalCallback;

        /// <summary>
        /// Called during Decode for each controller event the MIDI event makes (none, one or more).
        /// </summary>
        public Action<MidiControllerEvent> OnControllerEvent;

        public unsafe void Decode(ref MidiEvent e)
        {
            var me = e.ToMIDIEVENT();
            Invoke(InvokeID.Decode, (IntPtr)(&me));
            // ToMIDIEVENT made a blob of any sys-ex data; the decoder only reads it.
            if (me.pData != IntPtr.Zero)
                Interop.BlobRelease(me.pData);
        }
    }
}
