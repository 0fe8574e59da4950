using System;
using System.Globalization;

namespace Obvolio.Core
{
    /// <summary>
    /// A banked MIDI program number held in one int: bank * 128 + program, where the program is
    /// 0..127 and the bank is the 14-bit bank select (MSB * 128 + LSB). Numbers below 128 have no
    /// bank. Negative means no program. Shown to the user from BaseProgram (1 by default), with
    /// the bank (counted from 0) before a colon when there is one: "5", "2:5".
    /// </summary>
    public static class ProgramNumber
    {
        public const int MaxBank = 16383;
        public const int MaxValue = (MaxBank + 1) * 128 - 1;

        /// <summary>
        /// The number the first program is shown as: 1, or 0 for those who count from 0.
        /// </summary>
        public static int BaseProgram { get; set; } = 1;

        public static string Format(int programNumber)
        {
            if (programNumber < 0)
                return Translation.T("None");

            int bank = programNumber >> 7;
            int program = programNumber & 0x7F;
            if (bank == 0)
                return (program + BaseProgram).ToString(CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", bank, program + BaseProgram);
        }

        /// <summary>
        /// Reads Format's text. False for text that is not a program number in range; the value
        /// is then -1.
        /// </summary>
        public static bool TryParse(string text, out int programNumber)
        {
            programNumber = -1;
            if (text == null)
                return false;

            var parts = text.Trim().Split(':');
            if (parts.Length > 2)
                return false;

            int bank = 0;
            if (parts.Length == 2)
            {
                if (!int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out bank) || bank > MaxBank)
                    return false;
            }

            int program;
            if (!int.TryParse(parts[parts.Length - 1].Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out program))
                return false;
            program -= BaseProgram;
            if (program < 0 || program > 127)
                return false;

            programNumber = (bank << 7) | program;
            return true;
        }

        /// <summary>
        /// Steps a program number by delta, running on into the next or previous bank and
        /// stopping at the first and last numbers.
        /// </summary>
        public static int Add(int programNumber, int delta)
        {
            return (int)Math.Clamp((long)Math.Max(programNumber, 0) + delta, 0, MaxValue);
        }

        /// <summary>
        /// Converts the program mask older files stored (program in bits 0-7, bank select LSB in
        /// bits 8-15, MSB in bits 16-23; negative for none) to a program number.
        /// </summary>
        public static int FromProgramMask(int mask)
        {
            if (mask < 0)
                return -1;
            int program = mask & 0x7F;
            int lsb = (mask >> 8) & 0x7F;
            int msb = (mask >> 16) & 0x7F;
            return (((msb << 7) | lsb) << 7) | program;
        }
    }
}
