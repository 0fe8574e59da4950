using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Utils
{
    /// <summary>
    /// Tap tempo. Each Update is a tap at a time in seconds; the tempo is the average interval of
    /// the last taps (up to MaxTaps). A gap longer than ResetTime starts a new series, so the
    /// first tap after a pause only starts counting. Kept in the application settings
    /// ("tempoDetector").
    /// </summary>
    public class TempoDetector
    {
        public TempoDetector()
        {
        }

        /// <summary>
        /// Number of taps averaged
        /// </summary>
        [Json("maxTaps")]
        public int MaxTaps { get; set; } = 4;

        /// <summary>
        /// Seconds without a tap after which the next tap starts again
        /// </summary>
        [Json("resetTime")]
        public double ResetTime { get; set; } = 2.0;

        List<double> _taps = new List<double>();

        public void Update(double seconds)
        {
            if (_taps.Count > 0)
            {
                var interval = seconds - _taps[_taps.Count - 1];
                if (interval <= 0 || interval > ResetTime)
                    _taps.Clear();
            }

            _taps.Add(seconds);
            int max = MaxTaps < 2 ? 2 : MaxTaps;
            while (_taps.Count > max)
                _taps.RemoveAt(0);
        }

        /// <summary>
        /// True once two taps of a series have been made
        /// </summary>
        public bool HasTempo => _taps.Count >= 2;

        /// <summary>
        /// Beats per minute (0 until HasTempo)
        /// </summary>
        public double Tempo
        {
            get
            {
                if (!HasTempo)
                    return 0;
                var averageInterval = (_taps.Last() - _taps.First()) / (_taps.Count - 1);
                return 60.0 / averageInterval;
            }
        }
    }
}
