// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Topten.GuiKit
{
    /// <summary>
    /// A timer that ticks on the UI thread (the Application run loop). It repeats every
    /// Period seconds until stopped or disposed.
    /// </summary>
    public class Timer : IDisposable
    {
        static readonly Stopwatch _clock = Stopwatch.StartNew();
        static readonly object _lock = new object();
        static readonly List<Timer> _active = new List<Timer>();

        Action<Timer> _callback;
        bool _repeat;
        double _due;

        /// <summary>A timer that first fires after <paramref name="seconds"/>; call Start().</summary>
        public Timer(double seconds, Action<Timer> callback)
        {
            Period = seconds;
            _callback = callback;
            _repeat = true;
        }

        /// <summary>A timer that starts at once and fires after <paramref name="seconds"/>, repeating if asked.</summary>
        public Timer(double seconds, Action callback, bool repeat)
        {
            Period = seconds;
            _callback = t => callback();
            _repeat = repeat;
            Start();
        }

        /// <summary>A timer that fires once after the delay; the callback usually disposes it.</summary>
        public static Timer OneShot(double delaySeconds, Action callback)
        {
            return new Timer(delaySeconds, callback, false);
        }

        /// <summary>Monotonic time in seconds.</summary>
        public static double TimeStamp => _clock.Elapsed.TotalSeconds;

        /// <summary>Seconds between ticks (the next tick uses the new value).</summary>
        public double Period { get; set; }

        public bool IsRunning
        {
            get { lock (_lock) return _active.Contains(this); }
        }

        public void Start()
        {
            if (_callback == null)
                return;
            lock (_lock)
            {
                _due = TimeStamp + Math.Max(0, Period);
                if (!_active.Contains(this))
                    _active.Add(this);
            }
            Application.Wake();
        }

        public void Stop()
        {
            lock (_lock)
                _active.Remove(this);
        }

        public void Restart()
        {
            Stop();
            Start();
        }

        public void Dispose()
        {
            Stop();
            _callback = null;
        }

        internal static double SecondsToNextDue()
        {
            lock (_lock)
            {
                if (_active.Count == 0)
                    return double.PositiveInfinity;
                double now = TimeStamp;
                double next = double.PositiveInfinity;
                foreach (var t in _active)
                    next = Math.Min(next, t._due - now);
                return next;
            }
        }

        internal static void FireDue()
        {
            List<Timer> due;
            double now = TimeStamp;
            lock (_lock)
            {
                due = _active.FindAll(t => t._due <= now);
                foreach (var t in due)
                {
                    if (t._repeat)
                        t._due = now + Math.Max(0.001, t.Period);
                    else
                        _active.Remove(t);
                }
            }
            foreach (var t in due)
            {
                var cb = t._callback;
                if (cb != null)
                {
                    cb(t);
                    // The callback may have changed Period: the next tick follows it
                    lock (_lock)
                    {
                        if (t._repeat && _active.Contains(t))
                            t._due = TimeStamp + Math.Max(0.001, t.Period);
                    }
                }
            }
        }
    }
}
