using System.Collections.Generic;

namespace Obvolio
{
    /// <summary>
    /// A timeline's scale: positions in opaque units, with the conversions to bars and beats
    /// and to microseconds, and the time signatures in force along it.
    /// </summary>
    public interface IMusicalTimeScale
    {
        long Length { get; }
        long DisplayLength { get; }
        long Position { get; }
        long ShortestBarInOpaqueUnits { get; }
        IReadOnlyList<TimeScaleSignature> TimeSignatures { get; }
        int FindTimeSigAtPosition(long position);
        MusicalPosition ConvertPositionToMusicalPosition(long position);
        long ConvertMusicalPositionToPosition(MusicalPosition position);
        long ConvertPositionToMicros(long position);
        long ConvertMicrosToPosition(long micros);
    }
}
