using System.Numerics;
using Topten.JsonKit;

namespace Obvolio
{
    /// <summary>
    /// A time signature such as 3/4. Part of the tempo map entries handed to the engine, so it
    /// holds just the two ints, numerator first. A zero numerator means "no signature".
    /// </summary>
    public struct TimeSignature
    {
        public TimeSignature(int numerator, int denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        [Json("numerator")]
        public int Numerator { get; set; }

        [Json("denominator")]
        public int Denominator { get; set; }

        /// <summary>
        /// The denominator as a power of two: 4 gives 2, 8 gives 3.
        /// </summary>
        public int Denominator2Power => DenomPower2FromDenom(Denominator);

        /// <summary>
        /// The power of two of a denominator (rounded down for one that is not a power of two); 0
        /// for 1 or less.
        /// </summary>
        public static int DenomPower2FromDenom(int denominator)
        {
            if (denominator <= 1)
                return 0;
            return BitOperations.Log2((uint)denominator);
        }

        public override string ToString()
        {
            return string.Format("{0}/{1}", Numerator, Denominator);
        }
    }
}
