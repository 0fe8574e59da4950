namespace Obvolio.Core
{
    /// <summary>
    /// A source of per-channel audio peak levels for meters. Monitoring is reference counted:
    /// each StartMonitoring is matched by a StopMonitoring.
    /// </summary>
    public interface IAudioPeaks
    {
        int ChannelCount { get; }

        /// <summary>
        /// Takes the peaks since the last call. Calls with the same tickId after the first
        /// return the same peaks, so several meters can share one source.
        /// </summary>
        void CalculatePeaks(uint tickId);

        /// <summary>
        /// The peak of channel found by the last CalculatePeaks.
        /// </summary>
        float ReadPeak(int channel);

        void StartMonitoring();
        void StopMonitoring();
    }
}
