namespace Obvolio
{
    /// <summary>
    /// A time signature as a musical time scale lists it: where it starts, its beats per bar
    /// and the length of a beat in the scale's own (opaque) position units.
    /// </summary>
    public struct TimeScaleSignature
    {
        public long position;
        public int numerator;
        public long opaqueUnitsPerBeat;
    }
}
