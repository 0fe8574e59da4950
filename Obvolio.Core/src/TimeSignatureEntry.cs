using System.Runtime.InteropServices;

namespace Obvolio.Core
{
    /// <summary>
    /// One time signature of a transport's time scale, as the engine fills it in
    /// (GetTransportTimeSignatureEntry). Positions are in the transport's own units; the field
    /// order must match the engine's.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TimeSignatureEntry
    {
        /// <summary>
        /// Where this signature starts.
        /// </summary>
        public long position;

        /// <summary>
        /// The bar (from 0) at which this signature starts.
        /// </summary>
        public int barNumber;

        public int numerator;
        public int denominator;

        /// <summary>
        /// The length of one beat (1/denominator of a whole note) in position units.
        /// </summary>
        public long opaqueUnitsPerBeat;
    }
}
