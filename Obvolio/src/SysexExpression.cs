using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Obvolio
{
    /// <summary>
    /// The expression of a binding's sys-ex target. It is a list of items, separated by spaces,
    /// commas or new lines, whose bytes are joined into one message:
    ///   x"F0 7E F7"   a byte string: pairs of hex digits, with spaces allowed between them
    ///   65 or 0x41    a number: one byte (0 to 255)
    ///   value         a name looked up in the scope when evaluated: a number gives one byte
    ///                 (rounded), a string that reads as a number that byte and any other string
    ///                 its characters, true/false 1/0, a byte array its bytes, null nothing
    /// For example x"F0 43 10 4C 08 00" value x"F7". Syntax errors are thrown by the constructor;
    /// unknown names and values that don't fit in a byte are thrown by Eval.
    /// </summary>
    public class SysexExpression
    {
        public SysexExpression(string expression)
        {
            Parse(expression ?? "");
        }

        /// <summary>
        /// The bytes of the expression, with its names looked up in the scope
        /// </summary>
        public byte[] Eval(IScope scope)
        {
            var bytes = new List<byte>();
            foreach (var item in _items)
            {
                if (item.Name == null)
                {
                    bytes.AddRange(item.Bytes);
                    continue;
                }

                object value;
                if (!scope.TryGetValue(item.Name, out value))
                    throw new InvalidOperationException(string.Format("Unknown name '{0}' in sys-ex expression", item.Name));
                AppendValue(bytes, item.Name, value);
            }
            return bytes.ToArray();
        }

        static void AppendValue(List<byte> bytes, string name, object value)
        {
            switch (value)
            {
                case null:
                    return;

                case byte[] data:
                    bytes.AddRange(data);
                    return;

                case bool b:
                    bytes.Add(b ? (byte)1 : (byte)0);
                    return;

                case string s:
                    double number;
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        bytes.Add(ToByte(name, number));
                    else
                        bytes.AddRange(Encoding.ASCII.GetBytes(s));
                    return;

                case IConvertible c when !(c is char) && !(c is DateTime):
                    bytes.Add(ToByte(name, c.ToDouble(CultureInfo.InvariantCulture)));
                    return;
            }

            throw new InvalidOperationException(string.Format("The value of '{0}' can't be sent as sys-ex bytes", name));
        }

        static byte ToByte(string what, double number)
        {
            var rounded = Math.Round(number);
            if (double.IsNaN(rounded) || rounded < 0 || rounded > 255)
                throw new InvalidOperationException(string.Format("'{0}' is {1}, which doesn't fit in a byte", what, number.ToString(CultureInfo.InvariantCulture)));
            return (byte)rounded;
        }

        void Parse(string text)
        {
            int pos = 0;
            while (pos < text.Length)
            {
                char ch = text[pos];

                // Separators
                if (char.IsWhiteSpace(ch) || ch == ',')
                {
                    pos++;
                    continue;
                }

                // Byte string x"..."
                if ((ch == 'x' || ch == 'X') && pos + 1 < text.Length && text[pos + 1] == '\"')
                {
                    int start = pos;
                    int end = text.IndexOf('\"', pos + 2);
                    if (end < 0)
                        throw new FormatException(string.Format("Missing closing quote of the byte string at position {0}", start + 1));
                    _items.Add(new Item() { Bytes = ParseHex(text.Substring(pos + 2, end - pos - 2), start) });
                    pos = end + 1;
                    continue;
                }

                // Number
                if (char.IsDigit(ch))
                {
                    int start = pos;
                    while (pos < text.Length && char.IsLetterOrDigit(text[pos]))
                        pos++;
                    var str = text.Substring(start, pos - start);

                    int number;
                    bool ok = str.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                        ? int.TryParse(str.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out number)
                        : int.TryParse(str, NumberStyles.None, CultureInfo.InvariantCulture, out number);
                    if (!ok)
                        throw new FormatException(string.Format("Invalid number '{0}' at position {1}", str, start + 1));
                    _items.Add(new Item() { Bytes = new byte[] { ToByte(str, number) } });
                    continue;
                }

                // Name
                if (char.IsLetter(ch) || ch == '_')
                {
                    int start = pos;
                    while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
                        pos++;
                    _items.Add(new Item() { Name = text.Substring(start, pos - start) });
                    continue;
                }

                throw new FormatException(string.Format("Unexpected character '{0}' at position {1}", ch, pos + 1));
            }
        }

        static byte[] ParseHex(string str, int start)
        {
            var digits = new List<int>();
            foreach (var ch in str)
            {
                if (char.IsWhiteSpace(ch))
                    continue;
                if (!Uri.IsHexDigit(ch))
                    throw new FormatException(string.Format("Invalid hex digit '{0}' in the byte string at position {1}", ch, start + 1));
                digits.Add(Convert.ToInt32(ch.ToString(), 16));
            }

            if (digits.Count % 2 != 0)
                throw new FormatException(string.Format("Odd number of hex digits in the byte string at position {0}", start + 1));

            var bytes = new byte[digits.Count / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)(digits[i * 2] * 16 + digits[i * 2 + 1]);
            return bytes;
        }

        /// <summary>
        /// Bytes known when parsed, or a name to look up when evaluated
        /// </summary>
        class Item
        {
            public byte[] Bytes;
            public string Name;
        }

        List<Item> _items = new List<Item>();
    }
}
