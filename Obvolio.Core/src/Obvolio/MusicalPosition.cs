using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Obvolio
{
    /// <summary>
    /// A position in bars and beats, both counted from 0: bar 0 beat 0 is the start. The engine
    /// returns and takes it by value, so the two fields and their order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MusicalPosition
    {
        public int barNumber;
        public double beat;

        public MusicalPosition(int barNumber, double beat)
        {
            this.barNumber = barNumber;
            this.beat = beat;
        }

        /// <summary>
        /// Bar, beat and hundredths of a beat, counted from 1 as musicians do: bar 0 beat 1.5
        /// gives "1.2.50".
        /// </summary>
        public static string Format(int barNumber, double beat)
        {
            int wholeBeat = (int)Math.Floor(beat);
            int hundredths = (int)Math.Floor((beat - wholeBeat) * 100);
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2:00}", barNumber + 1, wholeBeat + 1, hundredths);
        }

        /// <summary>
        /// Bar and beat counted from 1: bar 0 beat 1.5 gives "1.2".
        /// </summary>
        public static string FormatShort(int barNumber, double beat)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", barNumber + 1, (int)Math.Floor(beat) + 1);
        }

        public override string ToString()
        {
            return Format(barNumber, beat);
        }
    }
}
