/*
 * Saves and loads profiler interval history, and wraps a live profile source so it can be frozen.
 * Save writes a deflate-compressed binary stream holding a signature, a version, the time-factor
 * fraction, the queue size and the intervals. StaticProfileProvider reads the same fields back, in
 * the same order, into a fixed snapshot. PauseableProfileProvider forwards the underlying
 * provider's values and events; while paused it stops forwarding new intervals and serves a copy
 * of the history taken at the moment of pausing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Obvolio.Core
{
    public static class IProfileProviderExtensions
    {
        /// <summary>
        /// Packs four characters with 'C' in the lowest byte. BinaryWriter writes the value
        /// little-endian, so the first four bytes of the decompressed stream are those characters
        /// in order.
        /// </summary>
        public static uint Signature = 'C' | ((uint)'P' << 8) | ((uint)'R' << 16) | ((uint)'H' << 24);
        /// <summary>
        /// Written by Save and required to match exactly on load; a file of any other version is
        /// rejected.
        /// </summary>
        public static int CurrentVersion = 1;

        public static void Save(this IProfileProvider This, string filename)
        {
            // FileMode.Create replaces an existing file. The nested usings dispose the writer,
            // then the deflate stream, then the file, so the compressed data is flushed before the
            // file closes.
            using (FileStream fs = new FileStream(filename, FileMode.Create))
            using (DeflateStream ds = new DeflateStream(fs, CompressionMode.Compress))
            using (BinaryWriter bw = new BinaryWriter(ds))
            {
                bw.Write(Signature);
                bw.Write(CurrentVersion);

                // This field order is the file format and must match the reads in
                // StaticProfileProvider's constructor.
                bw.Write(This.timeFactorNum);
                bw.Write(This.timeFactorDen);
                bw.Write(This.profilerQueueSize);

                // The count goes before the intervals so the reader knows how many to read.
                bw.Write(This.IntervalHistory.Count);
                foreach (var i in This.IntervalHistory)
                    i.Write(bw);
            }
        }
    }

    public class StaticProfileProvider : IProfileProvider, IDisposable
    {
        public StaticProfileProvider(string filename)
        {
            using (FileStream fs = new FileStream(filename, FileMode.Open))
            using (DeflateStream ds = new DeflateStream(fs, CompressionMode.Decompress))
            using (BinaryReader bw = new BinaryReader(ds))
            {
                // The signature is checked first and then the version, and each throws
                // InvalidDataException on a mismatch.
                if (bw.ReadUInt32() != IProfileProviderExtensions.Signature)
                    throw new InvalidDataException("Not a valid profile file");

                var version = bw.ReadInt32();
                if (version != IProfileProviderExtensions.CurrentVersion)
                    throw new InvalidDataException("Unsupported file version");

                _timeFactorNum = bw.ReadInt64();
                _timeFactorDen = bw.ReadInt64();
                _profilerQueueSize = bw.ReadInt32();

                var count = bw.ReadInt32();
                for (int i=0; i<count; i++)
                {
                    var interval = new Profiler.Interval();
                    // Each interval reads its own fields and is given the file version.
                    interval.Read(bw, version);
                    _intervalHistory.Add(interval);
                }
            }
        }

        public IReadOnlyList<Profiler.Interval> IntervalHistory
        {
            get { return _intervalHistory; }
        }

        public long timeFactorNum
        {
            get { return _timeFactorNum; }
        }

        public long timeFactorDen
        {
            get { return _timeFactorDen; }
        }

        public int profilerQueueSize
        {
            get { return _profilerQueueSize; }
        }

        public event Action<Profiler.Interval> IntervalAvailable;


        public void Dispose()
        {

        }


        long _timeFactorNum;
        long _timeFactorDen;
        int _profilerQueueSize;
        List<Profiler.Interval> _intervalHistory = new List<Profiler.Interval>();
    }


    public class PauseableProfileProvider : IProfilerProviderWithPauseControl, IProfileProvider, IDisposable
    {
        public PauseableProfileProvider(IProfileProvider underlying)
        {
            _underlying = underlying;
            _underlying.IntervalAvailable += OnUnderlyingIntervalAvailable;
        }

        public IProfileProvider Underlying
        {
            get 
            {
                return _underlying;
            }
        }

        /// <summary>
        /// Intervals from the underlying provider are dropped while paused, not queued, so they are
        /// not replayed on resume.
        /// </summary>
        private void OnUnderlyingIntervalAvailable(Profiler.Interval interval)
        {
            if (!_paused)
                IntervalAvailable?.Invoke(interval);
        }

        /// <summary>
        /// Repeat calls are ignored, so PausedChanged fires only on a real change. ToList copies
        /// the history, so intervals the underlying provider records later do not appear while
        /// paused.
        /// </summary>
        public void Pause()
        {
            if (_paused)
                return;

            _paused = true;
            _intervalHistory = _underlying.IntervalHistory.ToList();
            PausedChanged?.Invoke();
        }

        public void Resume()
        {
            if (!_paused)
                return;

            // Releases the snapshot so that IntervalHistory reads the live history again.
            _paused = false;
            _intervalHistory = null;
            PausedChanged?.Invoke();
        }

        public bool IsPaused
        {
            get 
            {
                return _paused;
            }
        }

        /// <summary>
        /// Returns the live list while running and the frozen copy while paused.
        /// </summary>
        public IReadOnlyList<Profiler.Interval> IntervalHistory
        {
            get 
            {
                if (!_paused)
                    return _underlying.IntervalHistory;
                else
                    return _intervalHistory;
            }
        }

        public long timeFactorNum
        {
            get
            {
                return _underlying.timeFactorNum;
            }
        }

        public long timeFactorDen
        {
            get
            {
                return _underlying.timeFactorDen;
            }
        }

        public int profilerQueueSize
        {
            get
            {
                return _underlying.profilerQueueSize;
            }
        }

        public event Action<Profiler.Interval> IntervalAvailable;
        public event Action PausedChanged;

        /// <summary>
        /// Unsubscribes from the underlying provider but does not dispose it.
        /// </summary>
        public void Dispose()
        {
            if (_underlying != null)
            {
                _underlying.IntervalAvailable -= OnUnderlyingIntervalAvailable;
            }
        }


        bool _paused;
        IProfileProvider _underlying;
        List<Profiler.Interval> _intervalHistory;
    }

}
