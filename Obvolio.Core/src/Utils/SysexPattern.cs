using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obvolio.Utils
{
    /// <summary>
    /// Compiles a sys-ex pattern text into the byte code the engine's sys-ex pattern object runs
    /// (CoreSysexPattern), both to build messages (encode) and to match them and capture values
    /// (decode).
    ///
    /// The text is a list of items separated by spaces:
    ///   F0, 7f     a byte in hex (two digits);
    ///   name       the low 7 bits of a variable;
    ///   name.lsb   the same; name.msb: bits 7-13 of a variable (the high half of a 14-bit value);
    ///   10|name    a hex byte ending in 0 with the variable's low 4 bits as its low nibble;
    ///   *          any byte (written as 00 when encoding).
    /// It must start with F0 and end with F7, and every other fixed byte must be below 80.
    /// Variables name registers: RegisterVariable gives a name its register number; for a name
    /// not registered, ProvideVariable (if set) is called with it and may register it. A
    /// registered name wins over a hex byte of the same spelling (such as "cc").
    ///
    /// Byte code, one instruction after another:
    ///   01 b               the byte b;
    ///   02 r shift mask    (register r >> shift) &amp; mask;
    ///   03 b r shift mask  b | ((register r >> shift) &amp; mask);
    ///   04                 any byte;
    ///   00                 end.
    /// A pattern with an error compiles to the empty program (00), and ErrorMessage says why.
    /// </summary>
    public class SysexPattern
    {
        public const byte OpEnd = 0x00;
        public const byte OpByte = 0x01;
        public const byte OpVariable = 0x02;
        public const byte OpByteOrVariable = 0x03;
        public const byte OpAny = 0x04;

        public SysexPattern()
        {
            Compile();
        }

        Dictionary<string, byte> _variables = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        string _pattern;

        /// <summary>
        /// Called with the name of a variable the pattern uses but nobody registered.
        /// </summary>
        public Action<string> ProvideVariable { get; set; }

        public void RegisterVariable(string name, byte register)
        {
            _variables[name] = register;
        }

        /// <summary>
        /// The pattern text; setting it compiles it (null is the empty pattern).
        /// </summary>
        public string Pattern
        {
            get => _pattern;
            set
            {
                _pattern = value;
                Compile();
            }
        }

        /// <summary>
        /// Null when the pattern compiled, else what is wrong with it.
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// The compiled byte code.
        /// </summary>
        public byte[] Code { get; private set; }

        void Compile()
        {
            var code = new List<byte>();
            ErrorMessage = null;
            try
            {
                var items = (_pattern ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (items.Length > 0)
                {
                    if (!string.Equals(items[0], "F0", StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(items[items.Length - 1], "F7", StringComparison.OrdinalIgnoreCase) ||
                        items.Length < 2)
                        throw new FormatException("A sys-ex pattern must start with F0 and end with F7");

                    code.Add(OpByte);
                    code.Add(0xF0);
                    for (int i = 1; i < items.Length - 1; i++)
                        CompileItem(items[i], code);
                    code.Add(OpByte);
                    code.Add(0xF7);
                }
                code.Add(OpEnd);
            }
            catch (FormatException x)
            {
                ErrorMessage = x.Message;
                code.Clear();
                code.Add(OpEnd);
            }
            Code = code.ToArray();
        }

        void CompileItem(string item, List<byte> code)
        {
            if (item == "*")
            {
                code.Add(OpAny);
                return;
            }

            int bar = item.IndexOf('|');
            if (bar >= 0)
            {
                byte b = ParseDataByte(item.Substring(0, bar), item);
                if ((b & 0x0F) != 0)
                    throw new FormatException(string.Format("The low nibble of '{0}' must be 0 to take a variable", item));
                code.Add(OpByteOrVariable);
                code.Add(b);
                code.Add(LookupVariable(item.Substring(bar + 1)));
                code.Add(0);
                code.Add(0x0F);
                return;
            }

            byte value;
            if (!_variables.ContainsKey(item) && item.Length == 2 && byte.TryParse(item, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
            {
                code.Add(OpByte);
                code.Add(ParseDataByte(item, item));
                return;
            }

            string name = item;
            byte shift = 0;
            int dot = item.IndexOf('.');
            if (dot >= 0)
            {
                name = item.Substring(0, dot);
                var part = item.Substring(dot + 1).ToLowerInvariant();
                if (part == "msb")
                    shift = 7;
                else if (part != "lsb")
                    throw new FormatException(string.Format("Unknown part '{0}' in '{1}' (use .msb or .lsb)", part, item));
            }
            code.Add(OpVariable);
            code.Add(LookupVariable(name));
            code.Add(shift);
            code.Add(0x7F);
        }

        static byte ParseDataByte(string text, string item)
        {
            byte value;
            if (text.Length != 2 || !byte.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                throw new FormatException(string.Format("'{0}' is not a hex byte", item));
            if (value >= 0x80)
                throw new FormatException(string.Format("'{0}' is not a sys-ex data byte (must be below 80)", item));
            return value;
        }

        byte LookupVariable(string name)
        {
            if (name.Length == 0 || !(char.IsLetter(name[0]) || name[0] == '_'))
                throw new FormatException(string.Format("'{0}' is not a byte or variable", name));
            foreach (var c in name)
            {
                if (!(char.IsLetterOrDigit(c) || c == '_'))
                    throw new FormatException(string.Format("'{0}' is not a byte or variable", name));
            }

            byte register;
            if (!_variables.TryGetValue(name, out register))
            {
                ProvideVariable?.Invoke(name);
                if (!_variables.TryGetValue(name, out register))
                    throw new FormatException(string.Format("Unknown variable '{0}'", name));
            }
            return register;
        }
    }
}
