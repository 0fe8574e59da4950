using System;
using System.Globalization;

namespace Obvolio
{
    /// <summary>
    /// Conversions between gain scalars (1.0 = unity) and decibels: dB = 20 log10(scalar), so a
    /// scalar of 0 is minus infinity dB.
    /// </summary>
    public static class Decibel
    {
        /// <summary>Levels at or below this many dB format as minus infinity.</summary>
        public const double MinusInfinityDb = -120;

        public static double FromScalar(double scalar)
        {
            if (scalar <= 0)
                return double.NegativeInfinity;
            return 20 * Math.Log10(scalar);
        }

        public static double ToScalar(double db)
        {
            if (double.IsNegativeInfinity(db))
                return 0;
            return Math.Pow(10, db / 20);
        }

        /// <summary>"-6.0 dB", "+3.5 dB"; minusInfinityText for minus infinity.</summary>
        public static string Format(double db, string minusInfinityText)
        {
            if (double.IsNaN(db) || db <= MinusInfinityDb)
                return minusInfinityText;
            db = Math.Round(db, 1);
            return (db > 0 ? "+" : "") + db.ToString("0.0", CultureInfo.InvariantCulture) + " dB";
        }

        /// <summary>
        /// Parse a level in dB: a number with an optional "dB" suffix, or "-∞"/"-inf" for minus
        /// infinity.
        /// </summary>
        public static bool TryParse(string str, out double db)
        {
            db = 0;
            if (string.IsNullOrWhiteSpace(str))
                return false;
            str = str.Trim();
            if (str.EndsWith("db", StringComparison.OrdinalIgnoreCase))
                str = str.Substring(0, str.Length - 2).Trim();
            if (str == "-∞" || str == "∞" || string.Equals(str, "-inf", StringComparison.OrdinalIgnoreCase))
            {
                db = double.NegativeInfinity;
                return true;
            }
            if (!double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out db))
                return false;
            if (db <= MinusInfinityDb)
                db = double.NegativeInfinity;
            return true;
        }
    }
}
