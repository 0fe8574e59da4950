namespace Obvolio.Racks
{
    /// <summary>
    /// Allows an object to participate in the rack muting system
    /// </summary>
    public interface IObjectWithSoloControl
    {
        /// <summary>
        /// Solo gives read and write access. SoloControl is read-only.
        /// </summary>
        bool SoloControl { get; }

        bool Solo { get; set; }
    }
}
