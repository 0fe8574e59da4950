using System.Collections.Generic;
using Obvolio.Core;

namespace Obvolio
{
    /// <summary>
    /// Handles a list of dynamically bound audio peaks
    /// Needed because evaluating peaks usually means enumerating all child plugins
    /// in a window which is so expensive that it's more than we want to do 
    /// every tick.
    /// </summary>
    public class AudioPeakBindingsManager
    {
        public AudioPeakBindingsManager()
        {
        }

        /// <summary>
        /// Get the maximum value across all channels
        /// </summary>
        float CombinedChannelValue(IAudioPeaks peaks)
        {
            float f = 0;

            // Starts at 0, so a zero channel count or all-negative readings report 0.
            for (int i = peaks.ChannelCount - 1; i >= 0; i--)
            {
                var peak = peaks.ReadPeak(i);
                if (peak > f)
                    f = peak;
            }

            return f;
        }

        /// <summary>
        /// Register for an audio range update
        /// </summary>
        public void Register(IAudioPeaks peaks, IAudioPeakBindingListener listener)
        {
            // Ensure monitoring started
            peaks.StartMonitoring();

            var e = new Entry()
            {
                peaks = peaks,
                listener = listener,
                lastValue = -1,
            };

            _entries.Add(e);
        }

        class Entry
        {
            public IAudioPeaks peaks;
            public IAudioPeakBindingListener listener;
            public float lastValue;
        }

        /// <summary>
        /// Revoke an audio peak binding (all peaks for a listener)
        /// </summary>
        public bool Revoke(IAudioPeakBindingListener listener)
        {
            bool bFound = false;

            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (_entries[i].listener == listener)
                {
                    // Every Register called StartMonitoring once, so each removed entry releases
                    // exactly one.
                    _entries[i].peaks.StopMonitoring();
                    // Iterating backwards lets RemoveAt run without skipping the entry that shifts
                    // into slot i.
                    _entries.RemoveAt(i);
                    bFound = true;
                }
            }

            return bFound;
        }

        /// <summary>
        /// Replace IAudioPeaks
        /// </summary>
        public bool Replace(IAudioPeaks oldPeaks, IAudioPeaks newPeaks)
        {
            bool bFound = false;

            for (int i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                if (entry.peaks == oldPeaks)
                {
                    entry.peaks.StopMonitoring();

                    entry.peaks = newPeaks;
                    // Resetting forces a notification from the new peaks on its next visit even if
                    // the level matches.
                    entry.lastValue = -1;

                    entry.peaks.StartMonitoring();
                    bFound = true;
                }
            }

            return bFound;
        }

        /// <summary>
        /// Update audio peaks (once per tick!)
        /// </summary>
        public void Update(uint tickId)
        {
            // Limit the engine wide tick rate to around 50ms or 20 cycles per second
            if ((tickId - _lastTickId) < 50)
                return;
            
            _lastTickId = tickId;

            // Abitrarily chosen limit of the number of updates per cycle
            int updateCount = 0;

            // Each tick visits at most every entry once, and stops early after 10 notifications;
            // unchanged entries are read but don't count toward the limit.
            for (int i = 0; i < _entries.Count && updateCount < maxUpdatesPerCycle; i++)
            {
                // Round robin through the entries
                _roundRobin %= _entries.Count;
                var entry = _entries[_roundRobin++];

                // Calculate new peaks
                entry.peaks.CalculatePeaks(tickId);
                float newVal = CombinedChannelValue(entry.peaks);

                // If changed since last time, notify listener
                if (newVal != entry.lastValue)
                {
                    entry.lastValue = newVal;
                    entry.listener.OnAudioPeakChanged(newVal);
                    updateCount++;
                }
            }
        }

        /// <summary>
        /// Keeps advancing across ticks so a long list is covered over several cycles rather than
        /// always from the front.
        /// </summary>
        private int _roundRobin;
        uint _lastTickId;

        List<Entry> _entries = new List<Entry>();

        const int maxCyclesPerSecond = 20;
        const int maxUpdatesPerCycle = 10;
    }
}
