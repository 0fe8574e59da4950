namespace Obvolio
{
    /// <summary>
    /// Where an audio channel sits front to rear, which decides how the fade position affects it.
    /// Any and PreInsertSplitter (a channel taken before the inserts) are not affected.
    /// </summary>
    public enum FadePlacement
    {
        Any,
        Center,
        Front,
        Rear,
        PreInsertSplitter,
    }
}
