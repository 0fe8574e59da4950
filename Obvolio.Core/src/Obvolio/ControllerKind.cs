namespace Obvolio
{
    /// <summary>
    /// The kind of MIDI controller a filter item reads or writes. Passed to the engine as an int
    /// and saved in files, so existing values never change.
    /// </summary>
    public enum ControllerKind
    {
        Unknown = 0,
        CCCoarse = 1,
        CCFine = 2,
        ChannelPressure = 3,
        PitchBend = 4,
        ProgramNumber = 5,
        SongSelect = 6,
        RPNCoarse = 7,
        RPNFine = 8,
        NRPNCoarse = 9,
        NRPNFine = 10,
    }
}
