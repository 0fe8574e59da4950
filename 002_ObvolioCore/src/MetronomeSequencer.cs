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

        // The engine starts every transport at 120 BPM in 4/4, so the cached values start there.
        private double _tempo = 120;
        public double Tempo
        {
            get { return _tempo; }
            set { Invoke(InvokeID.SetTempo, _tempo = value); }
        }

        private int _timeSignatureNumerator = 4;
        public int TimeSignatureNumerator
        {
            get { return _timeSignatureNumerator; }
        }

        private int _timeSignatureDenominator = 4;
        public int TimeSignatureDenominator
        {
            get { return _timeSignatureDenominator; }
        }

        /// <summary>
        /// Numerator in the high 16 bits and denominator in the low 16, as for players.
        /// </summary>
        public void SetTimeSignature(int numerator, int denominator)
        {
            _timeSignatureNumerator = numerator;
            _timeSignatureDenominator = denominator;
            Invoke(InvokeID.SetTimeSignature, (numerator << 16) | (denominator & 0xFFFF));
        }
    }
}
