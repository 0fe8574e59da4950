/*
 * Throttles a callback so it runs at most once per interval, measured in Timer.TimeStamp units.
 * Invoke runs it at once when a full interval has passed since the last run. Otherwise it
 * schedules one deferred run for the remaining time and ignores further calls until that run
 * fires. Dispose cancels a pending run.
 */
using System;
using Topten.GuiKit;

namespace Obvolio.Network
{
    internal class CoalescedUpdate : IDisposable
    {
        Action _callback;
        double _interval;
        double _timeLast;
        Timer _pending;

        public CoalescedUpdate(Action callback, double interval)
        {
            _callback = callback;
            _interval = interval;
            // Starting the clock at construction means an Invoke made within one interval of
            // creating the object is deferred, not run at once.
            _timeLast = Timer.TimeStamp;
        }

        public void Dispose()
        {
            if (_pending != null)
            {
                _pending.Dispose();
                _pending = null;
            }
            _callback = null;
        }

        public void Invoke()
        {
            // Already pending?
            if (_pending != null)
                return;

            var now = Timer.TimeStamp;
            if (now < _timeLast + _interval)
            {
                // Example: with interval 0.5, last run at 10.0 and Invoke at 10.2, a run is
                // scheduled 0.3 later; calls at 10.3 and 10.4 return early, and the deferred run
                // resets _timeLast.
                _pending = Timer.OneShot(_timeLast + _interval - now, () =>
                {
                    _pending.Dispose();
                    _pending = null;
                    _timeLast = Timer.TimeStamp;
                    _callback();
                });
            }
            else
            {
                _timeLast = now;
                _callback();
            }
        }
    }
}
