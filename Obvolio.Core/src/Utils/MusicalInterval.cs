using System;
using System.Globalization;
using System.Text;

namespace Obvolio.Utils
{
    /// <summary>
    /// Transpositions in semitones as text.
    /// </summary>
    public static class MusicalInterval
    {
        static readonly string[] _names =
        {
            "unison", "minor second", "major second", "minor third", "major third", "perfect fourth",
            "tritone", "perfect fifth", "minor sixth", "major sixth", "minor seventh", "major seventh",
        };

        /// <summary>
        /// Signed semitones ("+7", "-12"), or zeroText for no transposition.
        /// </summary>
        public static string FormatShort(int semitones, string zeroText = "0")
        {
            if (semitones == 0)
                return zeroText;
            return semitones > 0 ? "+" + semitones.ToString(CultureInfo.InvariantCulture) : semitones.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Words for a description: "up 1 octave and 2 semitones", "down 3 semitones".
        /// </summary>
        public static string FormatLong(int semitones)
        {
            if (semitones == 0)
                return Translation.T("by 0 semitones");

            int abs = Math.Abs(semitones);
            int octaves = abs / 12;
            int rest = abs % 12;

            var s = new StringBuilder(semitones > 0 ? Translation.T("up") : Translation.T("down"));
            if (octaves > 0)
                s.AppendFormat(" {0} {1}", octaves, octaves == 1 ? Translation.T("octave") : Translation.T("octaves"));
            if (octaves > 0 && rest > 0)
                s.Append(" " + Translation.T("and"));
            if (rest > 0)
                s.AppendFormat(" {0} {1}", rest, rest == 1 ? Translation.T("semitone") : Translation.T("semitones"));
            return s.ToString();
        }

        /// <summary>
        /// Signed semitones with the interval's name: "+7 (perfect fifth up)",
        /// "-14 (octave and major second down)", "0 (unison)". Parse reads it back.
        /// </summary>
        public static string FormatComplete(int semitones)
        {
            int abs = Math.Abs(semitones);
            int octaves = abs / 12;
            int rest = abs % 12;

            string name;
            if (octaves == 0)
                name = Translation.T(_names[rest]);
            else
            {
                name = octaves == 1 ? Translation.T("octave") : string.Format(Translation.T("{0} octaves"), octaves);
                if (rest > 0)
                    name += " " + Translation.T("and") + " " + Translation.T(_names[rest]);
            }

            if (semitones != 0)
                name += " " + (semitones > 0 ? Translation.T("up") : Translation.T("down"));

            return string.Format("{0} ({1})", FormatShort(semitones, "0"), name);
        }

        /// <summary>
        /// Reads the signed number of semitones at the start of the text ("+7", "-12",
        /// FormatComplete's text). Text that does not start with one reads as 0.
        /// </summary>
        public static int Parse(string text)
        {
            var str = (text ?? "").Trim();
            int end = 0;
            if (end < str.Length && (str[end] == '+' || str[end] == '-'))
                end++;
            while (end < str.Length && char.IsDigit(str[end]))
                end++;

            int semitones;
            if (!int.TryParse(str.Substring(0, end), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out semitones))
                return 0;
            return semitones;
        }

        /// <summary>
        /// Steps an interval field's text by delta semitones, within ±127.
        /// </summary>
        public static readonly Func<string, int, string> SpinnerFunction = (text, delta) =>
        {
            return FormatComplete(Math.Clamp(Parse(text) + delta, -127, 127));
        };
    }
}
