namespace Obvolio.Core
{
    /// <summary>
    /// The MIDI activity seen on a port or node since it was last read, as the engine reports it
    /// (an int). Levels are ordered: a higher value means more activity, so the greater of two
    /// readings wins.
    /// </summary>
    public enum MidiActivityLevel
    {
        /// <summary>
        /// Nothing received.
        /// </summary>
        None = 0,
        Idle = None,

        /// <summary>
        /// Only keep-alive traffic (active sensing, clock).
        /// </summary>
        Sensed = 1,

        /// <summary>
        /// MIDI commands (notes, controllers, programs...): the highest level.
        /// </summary>
        Data = 2,
        Command = Data,
    }
}
