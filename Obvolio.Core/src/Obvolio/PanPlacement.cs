namespace Obvolio
{
    /// <summary>
    /// Where an audio channel sits left to right, which decides how the pan position affects it.
    /// Any means the pan position does not affect it.
    /// </summary>
    public enum PanPlacement
    {
        Any,
        Center,
        Left,
        Right,
    }
}
