/*
 * Supplies constant two-channel peaks: channel 0 reads Left, any other channel reads Right, and
 * the calculation and monitoring calls do nothing.
 */
using Obvolio.Core;

namespace ControlsExample
{
    /// <summary>Fixed stereo peaks for the level meter.</summary>
    class DemoPeaks : IAudioPeaks
    {
        public float Left = 0.5f;
        public float Right = 0.3f;

        public int ChannelCount => 2;
        public void CalculatePeaks(uint tickId) { }
        public float ReadPeak(int channel) => channel == 0 ? Left : Right;
        public void StartMonitoring() { }
        public void StopMonitoring() { }
    }
}
