/*
 * Forwards peak reading and monitoring to a replaceable IAudioPeaks source while keeping its own
 * monitoring count. When the source is swapped during monitoring, the old source is stopped and
 * the new one started, so monitoring follows the current source. With no source it reports 0
 * channels and 0 peaks.
 */
namespace Obvolio.Core
{
    public class AudioPeakReaderProxy : IAudioPeaks
    {
        IAudioPeaks _source;
        int _enabledCount;

        public IAudioPeaks Source
        {
            get => _source;
            set
            {
                if (_source == value)
                    return;

                // Each proxy contributes at most one start to a source, whatever its own count.
                if (_source != null && _enabledCount != 0)
                    _source.StopMonitoring();

                _source = value;

                if (_source != null && _enabledCount != 0)
                    _source.StartMonitoring();
            }
        }

        public int ChannelCount => _source == null ? 0 : _source.ChannelCount;

        public void CalculatePeaks(uint tickId)
        {
            if (_source != null)
                _source.CalculatePeaks(tickId);
        }

        public float ReadPeak(int channel)
        {
            return _source == null ? 0 : _source.ReadPeak(channel);
        }

        public void StartMonitoring()
        {
            _enabledCount++;
            if (_enabledCount == 1)
                _source?.StartMonitoring();
        }

        public void StopMonitoring()
        {
            _enabledCount--;
            if (_enabledCount == 0)
                _source?.StopMonitoring();
        }
    }
}
