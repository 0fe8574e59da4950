/*
 * Merges peak levels from several IAudioPeaks sources into one channel array, and exposes that
 * merge as an IAudioPeaks itself. Each entry maps one source channel to one destination channel.
 * CalculatePeaks refreshes every source and keeps the largest value for each destination, and
 * ReadPeak returns that value multiplied by Scale. Monitoring is reference-counted: while this
 * reader is enabled, each distinct source it holds has been sent StartMonitoring. A source is sent
 * StopMonitoring when it is removed, on Reset, or when the count falls back to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Core
{
    public class CoalescedAudioPeakReader : IAudioPeaks
    {
        /// <summary>
        /// Several entries may target one destination channel; their peaks are combined by taking
        /// the maximum.
        /// </summary>
        class Entry
        {
            public IAudioPeaks source;
            public int sourceChannel;
            public int destChannel;
        }

        List<IAudioPeaks> _sources = new List<IAudioPeaks>();
        List<Entry> _entries = new List<Entry>();

        public void Reset()
        {
            if (_enabled)
            {
                _sources.ForEach(x => x.StopMonitoring());
            }

            _sources.Clear();
            _entries.Clear();
            _peaks = null;
        }

        /// <summary>
        /// Maps each source channel to the destination channel with the same index. Two stereo
        /// sources added this way therefore both land on channels 0 and 1.
        /// </summary>
        public void AddSource(IAudioPeaks source)
        {
            // Add all channels
            for (int i = 0; i < source.ChannelCount; i++)
            {
                AddInput(source, i, i);
            }
        }

        public void RemoveSource(IAudioPeaks source)
        {
            // The removed source is sent StopMonitoring when this reader had enabled it.
            if (_sources.Remove(source) && _enabled)
                source.StopMonitoring();
            _entries.RemoveAll(x => x.source == source);
            if (_entries.Any())
            {
                // The array is reallocated to fit the highest remaining destination channel, so it
                // may shrink here.
                _peaks = new float[_entries.Max(x => x.destChannel) + 1];
            }
            else
            {
                _peaks = null;
            }
        }

        public void AddInput(IAudioPeaks source, int sourceChannel, int destChannel)
        {
            // The array only grows here. A reallocation drops the earlier peak values until the
            // next CalculatePeaks.
            if (_peaks == null || destChannel >= _peaks.Length)
                _peaks = new float[destChannel + 1];

            if (!_sources.Contains(source))
            {
                _sources.Add(source);
                if (_enabled)
                    source.StartMonitoring();
            }

            _entries.Add(new Entry()
            {
                source = source,
                sourceChannel = sourceChannel,
                destChannel = destChannel,
            });
        }

        /// <summary>
        /// uint.MaxValue means no tick has been processed yet. A second call with the same tick id
        /// returns at once, so the work is done only once per tick.
        /// </summary>
        uint _lastTickID = uint.MaxValue;
        public void CalculatePeaks(uint tickId)
        {
            if (_lastTickID == tickId)
                return;
            _lastTickID = tickId;

            if (_peaks == null)
                return;

            for (int i = 0; i < _peaks.Length; i++)
                _peaks[i] = 0;


            for (int i = _sources.Count - 1; i >= 0; i--)
                _sources[i].CalculatePeaks(tickId);

            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var entry = _entries[i];
                float value = entry.source.ReadPeak(entry.sourceChannel);
                // Destination channels outside the array, including negative ones, are skipped.
                if (entry.destChannel >= 0 && entry.destChannel < _peaks.Length && value > _peaks[entry.destChannel])
                    _peaks[entry.destChannel] = value;
            }
        }

        /// <summary>
        /// Only the change from 0 to 1 and from 1 to 0 sets Enabled, which then starts or stops
        /// every current source.
        /// </summary>
        int _enabledRef = 0;
        public void StartMonitoring()
        {
            _enabledRef++;
            if (_enabledRef == 1)
                Enabled = true;
        }

        public void StopMonitoring()
        {
            _enabledRef--;
            if (_enabledRef == 0)
                Enabled = false;
        }

        bool _enabled = false;

        bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
                for (int  i=0; i<_sources.Count; i++)
                {
                    if (_enabled)
                        _sources[i].StartMonitoring();
                    else
                        _sources[i].StopMonitoring();
                }
            }
        }

        float[] _peaks;

        public float ReadPeak(int channel)
        {
            // There is no bounds check here. The channel must be below ChannelCount, and at least
            // one input must have been added so that the array exists.
            return _peaks[channel] * _scale;
        }

        public int ChannelCount
        {
            get
            {
                if (_peaks != null)
                    return _peaks.Length;
                else
                    return 0;
            }
        }

        float _scale = 1;
        public float Scale
        {
            get
            {
                return _scale;
            }

            set
            {
                _scale = value;
            }
        }
    }
}
