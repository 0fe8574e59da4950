using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obvolio.Utils
{
    /// <summary>
    /// A list of integer ranges written as text such as "1-3,7", or with note names "C4-D4,G4".
    /// The ranges keep the order they were given in, since their values pair up by position with
    /// another list.
    /// </summary>
    public class IntRanges
    {
        public IntRanges()
        {
        }

        List<(int from, int to)> _ranges = new List<(int, int)>();

        public bool IsEmpty => _ranges.Count == 0;

        /// <summary>
        /// How many values the ranges hold in all: "1-3,7" holds 4.
        /// </summary>
        public int IndexCount => _ranges.Sum(x => Math.Abs(x.to - x.from) + 1);

        /// <summary>
        /// Replaces the ranges with those in text: items split by commas, each a value or two
        /// values joined by '-'. With noteNames, values may also be note names (MusicalNote).
        /// Null or blank text is empty. Throws FormatException for anything else.
        /// </summary>
        public void Parse(string text, bool noteNames)
        {
            var ranges = new List<(int, int)>();
            if (!string.IsNullOrWhiteSpace(text))
            {
                foreach (var part in text.Split(','))
                {
                    var item = part.Trim();
                    if (item.Length == 0)
                        throw new FormatException(string.Format("Empty item in '{0}'", text));
                    ranges.Add(ParseItem(item, noteNames));
                }
            }
            _ranges = ranges;
        }

        static (int, int) ParseItem(string item, bool noteNames)
        {
            int value;
            if (TryParseValue(item, noteNames, out value))
                return (value, value);

            // A note name may hold a '-' of its own ("C-1"), so each '-' is tried as the joint.
            for (int i = item.IndexOf('-', 1); i > 0; i = item.IndexOf('-', i + 1))
            {
                int from, to;
                if (TryParseValue(item.Substring(0, i).Trim(), noteNames, out from) &&
                    TryParseValue(item.Substring(i + 1).Trim(), noteNames, out to))
                    return (from, to);
            }

            throw new FormatException(string.Format("'{0}' is not a value or range", item));
        }

        static bool TryParseValue(string text, bool noteNames, out int value)
        {
            if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                return true;

            if (noteNames && text.Length > 0 && char.IsLetter(text[0]))
            {
                try
                {
                    value = MusicalNote.Parse(text);
                    return true;
                }
                catch (FormatException)
                {
                }
            }

            value = 0;
            return false;
        }

        /// <summary>
        /// The ranges as text, with note names when noteNames is set: "1-3,7", "C4-D4,G4".
        /// </summary>
        public string Format(bool noteNames)
        {
            Func<int, string> fmt = noteNames ? MusicalNote.Format : x => x.ToString(CultureInfo.InvariantCulture);
            return string.Join(",", _ranges.Select(r => r.from == r.to ? fmt(r.from) : fmt(r.from) + "-" + fmt(r.to)));
        }
    }
}
