/*
 * Turns a time in seconds into a transport-position string; both public methods share one
 * formatter that rounds to whole milliseconds, splits the total into fields and writes hours only
 * from one hour on.
 */
using System;
using System.Globalization;

namespace Obvolio.Utils
{
    /// <summary>
    /// Real-time transport positions: "m:ss.fff", or "h:mm:ss.fff" from one hour on; the short
    /// form leaves out the milliseconds. Negative times get a leading "-".
    /// </summary>
    public static class RealTime
    {
        public static string Format(double seconds)
        {
            return Format(seconds, true);
        }

        public static string FormatShort(double seconds)
        {
            return Format(seconds, false);
        }

        static string Format(double seconds, bool withMillis)
        {
            var sign = seconds < 0 ? "-" : "";
            // Rounds half up on the magnitude, with the sign added separately: 1.2345 s gives 1235
            // ms, and 59.9996 s gives 60000 ms, shown as "1:00.000".
            long totalMillis = (long)Math.Floor(Math.Abs(seconds) * 1000 + 0.5);
            // The short form truncates the rounded total to whole seconds: 1.9994 s gives 1999 ms,
            // then 1000, shown as "0:01".
            if (!withMillis)
                totalMillis = totalMillis / 1000 * 1000;

            long millis = totalMillis % 1000;
            long totalSeconds = totalMillis / 1000;
            long secs = totalSeconds % 60;
            long mins = (totalSeconds / 60) % 60;
            // Hours are not wrapped, while minutes are: 3725 s gives 1 hour, 2 minutes, 5 seconds,
            // "1:02:05".
            long hours = totalSeconds / 3600;

            string str = hours > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2:00}:{3:00}", sign, hours, mins, secs)
                : string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2:00}", sign, mins, secs);
            if (withMillis)
                str += string.Format(CultureInfo.InvariantCulture, ".{0:000}", millis);
            return str;
        }
    }
}
