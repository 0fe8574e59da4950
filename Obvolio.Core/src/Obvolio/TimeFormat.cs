namespace Obvolio
{
    /// <summary>
    /// How a time is shown: in bars and beats (BarsBeats, also called Musical or Bar) or as a
    /// clock time (Timecode, also called Time). Saved as "timeFormat".
    /// </summary>
    public enum TimeFormat
    {
        BarsBeats = 0,
        Musical = BarsBeats,
        Bar = BarsBeats,
        Timecode = 1,
        Time = Timecode,
    }
}
