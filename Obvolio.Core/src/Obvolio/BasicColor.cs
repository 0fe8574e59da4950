namespace Obvolio
{
    /// <summary>
    /// The fifteen colours an object can be tagged with (0..14, indexes into BasicColors), or
    /// Automatic (-1): use the owning object's colour.
    /// </summary>
    public enum BasicColor
    {
        Automatic = -1,
        None = 0,
        Red,
        Orange,
        Yellow,
        Lime,
        Green,
        Teal,
        Cyan,
        Blue,
        Indigo,
        Purple,
        Magenta,
        Pink,
        Brown,
        White,
    }
}
