/*
 * Kinds of MIDI control for an on-screen keyboard controller: controllers, program changes, pitch
 * bend, channel pressure, and coarse or fine RPN and NRPN values.
 */
using System.Reflection;

namespace Obvolio.Network
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum OnscreenKeyboardControllerKind
    {
        Controller = 0,
        FineController = 1,
        ProgramChange = 2,
        BankedProgramChange = 3,
        PitchBend = 4,
        ChannelPressure = 5,
        RpnCoarse = 6,
        RpnFine = 7,
        NRpnCoarse = 8,
        NRpnFine = 9,
    }
}
