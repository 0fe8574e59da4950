using System;
using System.Globalization;

namespace Obvolio.Core
{
    /// <summary>
    /// A program change with optional bank select, held in one int: the program in bits 0-6,
    /// the bank select LSB in bits 8-14 (bit 15 set when present) and the MSB in bits 16-22
    /// (bit 23 set when present); negative for none. Written "MSB.LSB.Program" with "-" for a
    /// bank byte that is absent, or just "Program" when neither is there; the program counts
    /// from ProgramNumber.BaseProgram and the bank bytes from 0. Negative reads "None" for a
    /// mask to send and "Any" for a mask to match.
    /// </summary>
    public static class ProgramMask
    {
        const int LsbPresent = 1 << 15;
        const int MsbPresent = 1 << 23;

        public static int Make(int program, int lsb = -1, int msb = -1)
        {
            int mask = program & 0x7F;
            if (lsb >= 0)
                mask |= ((lsb & 0x7F) << 8) | LsbPresent;
            if (msb >= 0)
                mask |= ((msb & 0x7F) << 16) | MsbPresent;
            return mask;
        }

        public static string Format(int mask, bool forSend)
        {
            if (mask < 0)
                return forSend ? Translation.T("None") : Translation.T("Any");

            string program = ((mask & 0x7F) + ProgramNumber.BaseProgram).ToString(CultureInfo.InvariantCulture);
            if ((mask & (LsbPresent | MsbPresent)) == 0)
                return program;

            string lsb = (mask & LsbPresent) != 0 ? ((mask >> 8) & 0x7F).ToString(CultureInfo.InvariantCulture) : "-";
            string msb = (mask & MsbPresent) != 0 ? ((mask >> 16) & 0x7F).ToString(CultureInfo.InvariantCulture) : "-";
            return msb + "." + lsb + "." + program;
        }

        public static bool TryParse(string text, out int mask)
        {
            mask = -1;
            if (text == null)
                return false;
            text = text.Trim();
            if (text.Length == 0 || string.Equals(text, Translation.T("None"), StringComparison.OrdinalIgnoreCase) || string.Equals(text, Translation.T("Any"), StringComparison.OrdinalIgnoreCase))
                return true;

            var parts = text.Split('.');
            if (parts.Length != 1 && parts.Length != 3)
                return false;

            if (!int.TryParse(parts[parts.Length - 1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int program))
                return false;
            program -= ProgramNumber.BaseProgram;
            if (program < 0 || program > 127)
                return false;

            int msb = -1, lsb = -1;
            if (parts.Length == 3 && (!ParseByte(parts[0], out msb) || !ParseByte(parts[1], out lsb)))
                return false;

            mask = Make(program, lsb, msb);
            return true;
        }

        static bool ParseByte(string s, out int value)
        {
            value = -1;
            s = s.Trim();
            if (s == "-" || s == "*" || s.Length == 0)
                return true;
            return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value <= 127;
        }
    }
}
