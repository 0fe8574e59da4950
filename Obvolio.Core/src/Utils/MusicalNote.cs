using System;
using System.Globalization;

namespace Obvolio.Utils
{
    /// <summary>
    /// MIDI note numbers (0..127) as note names such as "C#4". Note 0 is in octave
    /// OctaveOffset - 2, so with the default offset of 1 middle C (60) is "C4".
    /// </summary>
    public static class MusicalNote
    {
        static readonly string[] _names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

        /// <summary>
        /// Shifts the octave numbers: 1 names middle C "C4", 0 names it "C3".
        /// </summary>
        public static int OctaveOffset { get; set; } = 1;

        public static NoteNames NoteName(int note)
        {
            return (NoteNames)(((note % 12) + 12) % 12);
        }

        static int Octave(int note)
        {
            return (int)Math.Floor(note / 12.0) - 2 + OctaveOffset;
        }

        /// <summary>
        /// The note's name and octave, e.g. "C#4".
        /// </summary>
        public static string Format(int note)
        {
            return _names[(int)NoteName(note)] + Octave(note).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The name and the note number, e.g. "C4 (60)"; Parse reads it back.
        /// </summary>
        public static string FormatFull(int note)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1})", Format(note), note);
        }

        /// <summary>
        /// Reads a note number ("60"), a name with octave ("C#4", "Db4", "c4") or FormatFull's
        /// text. Throws FormatException for anything else or a note outside 0..127.
        /// </summary>
        public static int Parse(string text)
        {
            var str = (text ?? "").Trim();

            // FormatFull's text: the number in brackets decides.
            int open = str.IndexOf('(');
            if (open >= 0 && str.EndsWith(")"))
                str = str.Substring(open + 1, str.Length - open - 2).Trim();

            int note;
            if (int.TryParse(str, NumberStyles.None, CultureInfo.InvariantCulture, out note))
                return CheckRange(note, text);

            if (str.Length < 2)
                throw new FormatException(string.Format("'{0}' is not a note", text));

            int semitone = "C D EF G A B".IndexOf(char.ToUpperInvariant(str[0]));
            if (semitone < 0)
                throw new FormatException(string.Format("'{0}' is not a note", text));

            int pos = 1;
            if (str[pos] == '#')
            {
                semitone++;
                pos++;
            }
            else if (str[pos] == 'b' && pos + 1 < str.Length)
            {
                semitone--;
                pos++;
            }

            int octave;
            if (!int.TryParse(str.Substring(pos), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out octave))
                throw new FormatException(string.Format("'{0}' is not a note", text));

            return CheckRange((octave + 2 - OctaveOffset) * 12 + semitone, text);
        }

        static int CheckRange(int note, string text)
        {
            if (note < 0 || note > 127)
                throw new FormatException(string.Format("'{0}' is outside the MIDI note range", text));
            return note;
        }

        /// <summary>
        /// Steps a note field's text by delta notes, staying within 0..127; unreadable text
        /// starts from middle C.
        /// </summary>
        public static readonly Func<string, int, string> SpinnerFunction = (text, delta) =>
        {
            return FormatFull(Math.Clamp(TryParse(text, 60) + delta, 0, 127));
        };

        /// <summary>
        /// As SpinnerFunction, but below note 0 is "None" (and stepping up from "None" gives note
        /// 0).
        /// </summary>
        public static readonly Func<string, int, string> SpinnerFunctionWithNone = (text, delta) =>
        {
            int note = TryParse(text, -1) + delta;
            if (note < 0)
                return Translation.T("None");
            return FormatFull(Math.Min(note, 127));
        };

        static int TryParse(string text, int fallback)
        {
            try
            {
                return Parse(text);
            }
            catch (FormatException)
            {
                return fallback;
            }
        }
    }
}
