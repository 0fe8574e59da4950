/*
 * Parses and formats transport positions as either musical or real-time text. TryParse picks the
 * form by the presence of a colon and fills one of two value fields, and IsRealTime says which one
 * holds. FromMusical and FromSeconds build the two kinds. Format writes text that TryParse reads
 * back. Musical text counts bars and beats from 1, while MusicalValue holds them counted from 0.
 */
using System;
using System.Globalization;

namespace Obvolio.Utils
{
    /// <summary>
    /// A position of the transport, musical ("bar.beat.hundredths" counted from 1, e.g.
    /// "5.1.00"; "5.1" and "5" too) or real time ("m:ss.fff" or "h:mm:ss.fff").
    /// </summary>
    public struct TransportPosition
    {
        /// <summary>
        /// When false, only MusicalValue is meaningful; when true, only RealTimeValue is.
        /// </summary>
        public bool IsRealTime;
        public double RealTimeValue;
        public MusicalPosition MusicalValue;

        public static TransportPosition FromMusical(int barNumber, double beat)
        {
            return new TransportPosition { MusicalValue = new MusicalPosition(barNumber, beat) };
        }

        /// <summary>
        /// Seconds may be negative; Format then writes a leading minus sign.
        /// </summary>
        public static TransportPosition FromSeconds(double seconds)
        {
            return new TransportPosition { IsRealTime = true, RealTimeValue = seconds };
        }

        public static bool TryParse(string str, out TransportPosition value)
        {
            value = new TransportPosition();
            if (string.IsNullOrWhiteSpace(str))
                return false;
            str = str.Trim();

            // Any colon selects real time, so a string like "5.1:00" goes down this path and then
            // fails the number checks.
            if (str.Contains(':'))
            {
                // Real time: [h:]m:ss[.fff]
                bool negative = str.StartsWith("-");
                if (negative)
                    str = str.Substring(1);
                var parts = str.Split(':');
                if (parts.Length > 3)
                    return false;
                double seconds = 0;
                for (int i = 0; i < parts.Length; i++)
                {
                    bool last = i == parts.Length - 1;
                    if (last)
                    {
                        // Only the last part may have a fraction, and it must be below 60, so
                        // "5:60" is rejected.
                        if (!double.TryParse(parts[i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var s) || s >= 60)
                            return false;
                        seconds = seconds * 60 + s;
                    }
                    else
                    {
                        // The first part is unbounded, so "90:00" reads as 5400 seconds. Any later
                        // whole part must be below 60.
                        if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var n) || (i > 0 && n >= 60))
                            return false;
                        // Each part shifts the total by 60. For example, "1:02:03.5" gives
                        // ((1*60)+2)*60+3.5 = 3723.5 seconds.
                        seconds = seconds * 60 + n;
                    }
                }
                value = FromSeconds(negative ? -seconds : seconds);
                return true;
            }

            // Musical: bar[.beat[.hundredths]], counted from 1
            var mp = str.Split('.');
            if (mp.Length > 3)
                return false;
            if (!int.TryParse(mp[0], NumberStyles.None, CultureInfo.InvariantCulture, out var bar) || bar < 1)
                return false;
            int beat = 1, hundredths = 0;
            if (mp.Length > 1 && (!int.TryParse(mp[1], NumberStyles.None, CultureInfo.InvariantCulture, out beat) || beat < 1))
                return false;
            // The third part is a count of hundredths, not decimal digits: "5.1.5" adds 0.05 of a
            // beat, while "5.1.50" adds 0.5.
            if (mp.Length > 2 && (!int.TryParse(mp[2], NumberStyles.None, CultureInfo.InvariantCulture, out hundredths) || hundredths > 99))
                return false;
            // This converts to 0-based values: "5.2.50" becomes bar 4, beat 1.5.
            value = FromMusical(bar - 1, beat - 1 + hundredths / 100.0);
            return true;
        }

        /// <summary>The position as text, in the form TryParse reads.</summary>
        public string Format()
        {
            if (!IsRealTime)
                return MusicalPosition.Format(MusicalValue.barNumber, MusicalValue.beat);

            var sign = RealTimeValue < 0 ? "-" : "";
            // Rounding to whole milliseconds happens before the split, so 59.9996 seconds becomes
            // "1:00.000" rather than "0:60.000".
            long totalMillis = (long)Math.Floor(Math.Abs(RealTimeValue) * 1000 + 0.5);
            long millis = totalMillis % 1000;
            long totalSeconds = totalMillis / 1000;
            long secs = totalSeconds % 60;
            long mins = (totalSeconds / 60) % 60;
            long hours = totalSeconds / 3600;
            // Hours appear only when nonzero. For example, 3723.5 seconds formats as
            // "1:02:03.500", and 65 seconds as "1:05.000".
            return hours > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2:00}:{3:00}.{4:000}", sign, hours, mins, secs, millis)
                : string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2:00}.{3:000}", sign, mins, secs, millis);
        }

        public override string ToString() => Format();
    }
}
