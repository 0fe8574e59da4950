namespace Obvolio
{
    /// <summary>
    /// An object the user can tag with a colour.
    /// </summary>
    public interface IObjectWithBasicColor
    {
        BasicColor Color { get; set; }
    }
}
