using System;

namespace Obvolio.Core
{
    /// <summary>
    /// The metronome's tempo source: its transport runs at the tempo and time signature set here.
    /// The ids of the two settings are the ones players use, so the engine reads any client alike.
    /// </summary>
    public class MetronomeSequencer : TransportClient
    {
        public MetronomeSequencer() : base(Interop.Construct(ObjectID.MetronomeSequencer, IntPtr.Zero))
        {
        }

        private enum InvokeID
        {
            SetTempo = 2002,
            SetTimeSignature = 2003,
        }

        // The engine starts every transport at 120 BPM, so the cached tempo starts there.
        private double _tempo = 120;
        public double Tempo
        {
            get { return _tempo; }
            set { Invoke(InvokeID.SetTempo, _tempo = value); }
        }

        /// <summary>
        /// Numerator in the high 16 bits and denominator in the low 16, as for players.
        /// </summary>
        public void SetTimeSignature(int numerator, int denominator)
        {
            Invoke(InvokeID.SetTimeSignature, (numerator << 16) | (denominator & 0xFFFF));
        }
    }
}
