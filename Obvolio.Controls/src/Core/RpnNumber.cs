using System;
using System.Globalization;

namespace Obvolio.Core
{
    /// <summary>
    /// A (N)RPN parameter number, 14 bits (0..16383): parameter MSB * 128 + LSB. Written
    /// "MSB.LSB" (e.g. "0.0" for pitch bend range); a plain number is read as the 14-bit value.
    /// </summary>
    public static class RpnNumber
    {
        public const int MaxValue = 16383;

        public static string Format(int number)
        {
            number = Math.Clamp(number, 0, MaxValue);
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", number >> 7, number & 0x7F);
        }

        public static bool TryParse(string text, out int number)
        {
            number = 0;
            if (text == null)
                return false;
            var parts = text.Trim().Split('.');
            if (parts.Length == 1)
                return int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out number) && number <= MaxValue;
            if (parts.Length != 2)
                return false;
            if (!int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int msb) || msb > 127)
                return false;
            if (!int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int lsb) || lsb > 127)
                return false;
            number = (msb << 7) | lsb;
            return true;
        }

        /// <summary>Step a number by delta, stopping at 0 and MaxValue.</summary>
        public static int Add(int number, int delta)
        {
            return Math.Clamp(number + delta, 0, MaxValue);
        }
    }
}
