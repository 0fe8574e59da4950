namespace Obvolio
{
    /// <summary>
    /// How a channel's level falls as the pan or fade position moves away from it.
    /// </summary>
    public enum PanningLaw
    {
        /// <summary>
        /// The level falls in proportion to the distance moved.
        /// </summary>
        Linear,
    }
}
