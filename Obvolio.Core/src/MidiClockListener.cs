using System;

namespace Obvolio.Core
{
    /// <summary>
    /// Follows the MIDI clock an input device receives: start, continue and stop drive its
    /// transport, and the clock rate gives the tempo. The time signature is not in the clock, so it
    /// is set here.
    /// </summary>
    public class MidiClockListener : TransportClient, IMidiClockTarget
    {
        public MidiClockListener() : base(Interop.Construct(ObjectID.MidiClockListener, IntPtr.Zero))
        {
        }

        private enum InvokeID
        {
            AsIMidiClockTarget = 0,
            SetSensitivity = 1,
            SetPassthroughDevice = 2,
            SetTimeSignature = 2003,
        }

        private MidiClockSensitivity _sensitivity;
        public MidiClockSensitivity Sensitivity
        {
            get { return _sensitivity; }
            set { Invoke(InvokeID.SetSensitivity, (int)(_sensitivity = value)); }
        }

        private MidiClockGenerator _passthroughDevice;
        /// <summary>
        /// The generator that relays the received clock while its PassThrough is on.
        /// </summary>
        public MidiClockGenerator PassthroughDevice
        {
            get { return _passthroughDevice; }
            set
            {
                _passthroughDevice = value;
                Invoke(InvokeID.SetPassthroughDevice, _passthroughDevice.HandleSafe());
            }
        }

        /// <summary>
        /// Numerator in the high 16 bits and denominator in the low 16, as for players.
        /// </summary>
        public void SetTimeSignature(int numerator, int denominator)
        {
            Invoke(InvokeID.SetTimeSignature, (numerator << 16) | (denominator & 0xFFFF));
        }

        #region IMidiClockTarget

        IntPtr IMidiClockTarget.Handle
        {
            get { return Invoke(InvokeID.AsIMidiClockTarget); }
        }

        MidiClockGenerator IMidiClockTarget.Generator { get; set; }

        #endregion
    }
}
