/*
 * A fixed 4/4 scale in ticks, 960 per beat and 3840 per bar, with a single time signature at
 * position 0; microsecond conversions use 500000 µs per beat, which is 120 bpm.
 */
using System.Collections.Generic;
using Obvolio;

namespace ControlsExample
{
    /// <summary>32 bars of 4/4 at 120 bpm; positions are ticks, 960 to the beat.</summary>
    class DemoTimeScale : IMusicalTimeScale
    {
        const long TicksPerBeat = 960;
        const long MicrosPerBeat = 500000;

        public long Length => 32 * 4 * TicksPerBeat;
        public long DisplayLength => Length;
        public long Position => 5 * 4 * TicksPerBeat;
        public long ShortestBarInOpaqueUnits => 4 * TicksPerBeat;

        public IReadOnlyList<TimeScaleSignature> TimeSignatures { get; } = new[]
        {
            new TimeScaleSignature { position = 0, numerator = 4, opaqueUnitsPerBeat = TicksPerBeat },
        };

        public int FindTimeSigAtPosition(long position) => 0;

        public MusicalPosition ConvertPositionToMusicalPosition(long position)
        {
            // Bars count from 0: position 20160 gives bar 5, remainder 960 ticks, beat 1.0.
            long bar = position / (4 * TicksPerBeat);
            return new MusicalPosition((int)bar, (position - bar * 4 * TicksPerBeat) / (double)TicksPerBeat);
        }

        public long ConvertMusicalPositionToPosition(MusicalPosition position)
        {
            return (long)((position.barNumber * 4 + position.beat) * TicksPerBeat);
        }

        /// <summary>
        /// Multiplying before dividing keeps precision: 960 ticks give 500000 µs, and 480 ticks
        /// give 250000.
        /// </summary>
        public long ConvertPositionToMicros(long position) => position * MicrosPerBeat / TicksPerBeat;
        public long ConvertMicrosToPosition(long micros) => micros * TicksPerBeat / MicrosPerBeat;
    }
}
