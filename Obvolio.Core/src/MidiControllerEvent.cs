/*
 * Describes a controller event and maps each event kind to what the program shows or expects of
 * it. The struct holds plain values with no behaviour beyond ToString. Its static helpers take a
 * kind, and sometimes a controller number, and answer by switch: which family the kind belongs to,
 * how many values it carries, how its controller number reads and how the kind is named. Wildcard
 * controllers are negative numbers, or for program changes the flag bits 0x808080. The helpers
 * treat them alike when choosing a range and when formatting.
 */
using System;
using System.Runtime.InteropServices;
using Obvolio.Utils;

namespace Obvolio.Core
{
    /// <summary>
    /// One MIDI event as a controller sees it: its kind, channel (0-15), controller (note, CC or
    /// parameter number) and value, with the largest value the kind can carry. The engine passes
    /// it by value to hook entries and decoders, so the field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MidiControllerEvent
    {
        public MidiControllerEventKind Kind;
        public int Channel;
        public int Controller;
        public int Value;
        public int ValueRange;
        public uint TimeStampMS;

        /// <summary>
        /// True for the kinds FormatControllerNumber shows as a CC number; the (N)RPN kinds are not
        /// included here and are tested by IsRpn instead.
        /// </summary>
        public static bool IsController(MidiControllerEventKind kind)
        {
            switch (kind)
            {
                case MidiControllerEventKind.Controller:
                case MidiControllerEventKind.ControllerButton:
                case MidiControllerEventKind.ControllerNonEdgeButton:
                case MidiControllerEventKind.ControllerSwitch:
                case MidiControllerEventKind.FineController:
                case MidiControllerEventKind.ControlChange7:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Covers the coarse, fine and whole forms of both RPN and NRPN.
        /// </summary>
        public static bool IsRpn(MidiControllerEventKind kind)
        {
            switch (kind)
            {
                case MidiControllerEventKind.RpnCoarse:
                case MidiControllerEventKind.RpnFine:
                case MidiControllerEventKind.NRpnCoarse:
                case MidiControllerEventKind.NRpnFine:
                case MidiControllerEventKind.RPN:
                case MidiControllerEventKind.NRPN:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// How many values an event of this kind carries: 0 for a trigger (a button, a given
        /// program, a transport command), 1 for a switch, else 128 or 16384.
        /// </summary>
        public static int GetControllerValueRange(MidiControllerEventKind kind, int controller)
        {
            switch (kind)
            {
                case MidiControllerEventKind.Note:
                case MidiControllerEventKind.NoteOff:
                case MidiControllerEventKind.Controller:
                case MidiControllerEventKind.ControlChange7:
                case MidiControllerEventKind.ChannelPressure:
                case MidiControllerEventKind.KeyAftertouch:
                case MidiControllerEventKind.PerNoteController:
                // The coarse (N)RPN kinds carry 128 values, while the fine and whole forms below
                // carry 16384 (128 × 128).
                case MidiControllerEventKind.RpnCoarse:
                case MidiControllerEventKind.NRpnCoarse:
                    return 128;

                case MidiControllerEventKind.FineController:
                case MidiControllerEventKind.PitchBend:
                case MidiControllerEventKind.RpnFine:
                case MidiControllerEventKind.NRpnFine:
                case MidiControllerEventKind.RPN:
                case MidiControllerEventKind.NRPN:
                case MidiControllerEventKind.MasterVolume:
                case MidiControllerEventKind.MasterBalance:
                    return 16384;

                case MidiControllerEventKind.NoteSwitch:
                case MidiControllerEventKind.ControllerSwitch:
                    return 1;

                case MidiControllerEventKind.ProgramChange:
                case MidiControllerEventKind.SongSelect:
                    // A concrete program (0..127) is a trigger with range 0; a negative number or
                    // 0x808080 means any program, and then the event has 128 values.
                    return controller < 0 || controller == 0x808080 ? 128 : 0;

                case MidiControllerEventKind.BankedProgramChange:
                    // Any of the flag bits 0x80, 0x8000 or 0x800000 gives the full range 128 × 128
                    // × 128 = 2,097,152; with none set, as in 0x010203, it is a trigger with range
                    // 0.
                    return (controller & 0x808080) != 0 ? 128 * 128 * 128 : 0;
            }
            // Kinds not listed, such as buttons, clock commands and sys-ex, get 0 and so count as
            // triggers.
            return 0;
        }

        /// <summary>
        /// The controller number as shown to the user: a note name, a CC number, a program... A
        /// negative number means any (shown empty for a target, which must name one).
        /// </summary>
        public static string FormatControllerNumber(MidiControllerEventKind kind, int controller, bool target)
        {
            string any = target ? "" : Translation.T("Any");
            switch (kind)
            {
                case MidiControllerEventKind.Note:
                case MidiControllerEventKind.NoteOff:
                case MidiControllerEventKind.NoteSwitch:
                case MidiControllerEventKind.KeyAftertouch:
                case MidiControllerEventKind.PerNoteController:
                    return controller < 0 ? any : MusicalNote.Format(controller);

                case MidiControllerEventKind.Controller:
                case MidiControllerEventKind.ControllerButton:
                case MidiControllerEventKind.ControllerNonEdgeButton:
                case MidiControllerEventKind.ControllerSwitch:
                case MidiControllerEventKind.ControlChange7:
                    return controller < 0 ? any : string.Format("CC {0}", controller);

                case MidiControllerEventKind.FineController:
                    // A fine controller pairs a controller with the one 32 above it, so 7 shows as
                    // "CC 7/39".
                    return controller < 0 ? any : string.Format("CC {0}/{1}", controller, controller + 32);

                case MidiControllerEventKind.ProgramChange:
                    // 0x808080 is the same any-program marker that GetControllerValueRange uses;
                    // any other number goes through ProgramNumber.Format.
                    return controller < 0 || controller == 0x808080 ? any : ProgramNumber.Format(controller);

                case MidiControllerEventKind.BankedProgramChange:
                    // One set flag bit is enough to show the wildcard text, even when the other
                    // bytes hold numbers.
                    if ((controller & 0x808080) != 0)
                        return any;
                    // Bank MSB comes from bits 16-22, LSB from bits 8-14 and the program from bits
                    // 0-6, so 0x010203 shows as "1.2." followed by program 3 as
                    // ProgramNumber.Format writes it.
                    return string.Format("{0}.{1}.{2}", (controller >> 16) & 0x7F, (controller >> 8) & 0x7F, ProgramNumber.Format(controller & 0x7F));

                case MidiControllerEventKind.RpnCoarse:
                case MidiControllerEventKind.RpnFine:
                case MidiControllerEventKind.RPN:
                    // The (N)RPN number is printed as its single 14-bit value, for example "RPN
                    // 6", not in RpnNumber's "MSB.LSB" form.
                    return controller < 0 ? any : string.Format("RPN {0}", controller);

                case MidiControllerEventKind.NRpnCoarse:
                case MidiControllerEventKind.NRpnFine:
                case MidiControllerEventKind.NRPN:
                    return controller < 0 ? any : string.Format("NRPN {0}", controller);

                case MidiControllerEventKind.SongSelect:
                    // A song number is printed as it is, with no program-style numbering.
                    return controller < 0 ? any : controller.ToString();

                case MidiControllerEventKind.MasterVolume:
                case MidiControllerEventKind.MasterBalance:
                    // The controller here is a device number with no wildcard case, so it is
                    // printed even when negative.
                    return string.Format(Translation.T("Device {0}"), controller);
            }
            // Kinds with no controller number, such as pitch bend, channel pressure and the clock
            // commands, show nothing.
            return "";
        }

        /// <summary>
        /// Listed kinds get translated names; any other kind falls back to its enum name split into
        /// words, and that text is not translated.
        /// </summary>
        public static string EventKindToDisplayString(MidiControllerEventKind kind)
        {
            switch (kind)
            {
                case MidiControllerEventKind.Note: return Translation.T("Note");
                case MidiControllerEventKind.NoteOff: return Translation.T("Note Off");
                case MidiControllerEventKind.NoteSwitch: return Translation.T("Note Switch");
                case MidiControllerEventKind.Controller: return Translation.T("Controller");
                case MidiControllerEventKind.ControlChange7: return Translation.T("Controller (7-bit)");
                case MidiControllerEventKind.ControllerButton: return Translation.T("Controller Button");
                case MidiControllerEventKind.ControllerNonEdgeButton: return Translation.T("Controller Toggle");
                case MidiControllerEventKind.ControllerSwitch: return Translation.T("Controller Switch");
                case MidiControllerEventKind.FineController: return Translation.T("Fine Controller");
                case MidiControllerEventKind.ProgramChange: return Translation.T("Program Change");
                case MidiControllerEventKind.BankedProgramChange: return Translation.T("Banked Program Change");
                case MidiControllerEventKind.PitchBend: return Translation.T("Pitch Bend");
                case MidiControllerEventKind.ChannelPressure: return Translation.T("Channel Pressure");
                case MidiControllerEventKind.KeyAftertouch: return Translation.T("Key Aftertouch");
                case MidiControllerEventKind.PerNoteController: return Translation.T("Per-Note Controller");
                case MidiControllerEventKind.RpnCoarse: return Translation.T("RPN Coarse");
                case MidiControllerEventKind.RpnFine: return Translation.T("RPN Fine");
                case MidiControllerEventKind.RPN: return Translation.T("RPN");
                case MidiControllerEventKind.NRpnCoarse: return Translation.T("NRPN Coarse");
                case MidiControllerEventKind.NRpnFine: return Translation.T("NRPN Fine");
                case MidiControllerEventKind.NRPN: return Translation.T("NRPN");
                case MidiControllerEventKind.MasterVolume: return Translation.T("Master Volume");
                case MidiControllerEventKind.MasterBalance: return Translation.T("Master Balance");
                case MidiControllerEventKind.SysEx: return Translation.T("Sys-ex Expression");
                case MidiControllerEventKind.SongSelect: return Translation.T("Song Select");
                case MidiControllerEventKind.ClockStart: return Translation.T("Clock Start");
                case MidiControllerEventKind.ClockContinue: return Translation.T("Clock Continue");
                case MidiControllerEventKind.ClockStop: return Translation.T("Clock Stop");
            }

            // MMC commands and the rest show their own names, "MmcPlay" as "Mmc Play".
            var name = kind.ToString();
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                // A space goes before each capital that follows a non-capital, so a run of
                // capitals stays one word and a capital after a digit starts a new one.
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                    sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            // Channel is shown counting from 1, so channel 0 reads "ch 1"; Kind appears as its
            // enum name and Controller as the raw number.
            return string.Format("{0} ch {1} {2} = {3}", Kind, Channel + 1, Controller, Value);
        }
    }
}
