using System;
using System.Diagnostics;
using System.Threading;
using Topten.JsonKit;

namespace Obvolio
{
    /// <summary>
    /// The application's countdown timer (the model behind Bindable.CountdownTimer). It counts
    /// Period seconds down to zero, can be paused and resumed, and reports Expired when the time
    /// is up. The period is kept in the application settings ("countdownTimer": {"period": n}).
    /// While running it ticks ten times a second, on the synchronization context it was created
    /// on (the UI thread) when there is one.
    /// </summary>
    public class CountdownTimer
    {
        public CountdownTimer(ObvolioApp owner)
        {
            _syncContext = SynchronizationContext.Current;
        }

        SynchronizationContext _syncContext;
        System.Threading.Timer _ticker;
        Stopwatch _runTime = new Stopwatch();
        long _elapsedBeforeMS;
        int _period = 300;
        int _lastRemaining = -1;

        public event Action StateChanged;
        public event Action TimesChanged;

        public CountdownTimerState State { get; private set; } = CountdownTimerState.Stopped;

        /// <summary>
        /// Total time in seconds. Changing it while running keeps the time already elapsed.
        /// </summary>
        [Json("period")]
        public int Period
        {
            get => _period;
            set
            {
                if (value < 0)
                    value = 0;
                if (_period == value)
                    return;
                _period = value;
                Update();
            }
        }

        /// <summary>
        /// Whole seconds left, rounded up (a timer with 0.2 s left shows 1)
        /// </summary>
        public int PeriodRemaining
        {
            get
            {
                long remainingMS = _period * 1000L - ElapsedMS;
                if (remainingMS <= 0)
                    return 0;
                return (int)((remainingMS + 999) / 1000);
            }
        }

        long ElapsedMS => _elapsedBeforeMS + _runTime.ElapsedMilliseconds;

        /// <summary>
        /// Starts from the full period when stopped or expired, resumes when paused
        /// </summary>
        public void Start()
        {
            if (State == CountdownTimerState.Running)
                return;

            if (State != CountdownTimerState.Paused)
                _elapsedBeforeMS = 0;

            _runTime.Restart();
            SetState(CountdownTimerState.Running);
            _ticker ??= new System.Threading.Timer(OnTick, null, 100, 100);
            Update();
        }

        /// <summary>
        /// Stops and resets the remaining time to the full period
        /// </summary>
        public void Stop()
        {
            StopTicking();
            _runTime.Reset();
            _elapsedBeforeMS = 0;
            SetState(CountdownTimerState.Stopped);
            Update();
        }

        /// <summary>
        /// Holds the remaining time; only a running timer can be paused
        /// </summary>
        public void Pause()
        {
            if (State != CountdownTimerState.Running)
                return;

            StopTicking();
            _elapsedBeforeMS += _runTime.ElapsedMilliseconds;
            _runTime.Reset();
            SetState(CountdownTimerState.Paused);
            Update();
        }

        void OnTick(object state)
        {
            if (_syncContext != null)
                _syncContext.Post(_ => Update(), null);
            else
                Update();
        }

        // Fires TimesChanged when the shown seconds change, and expires the timer at zero
        void Update()
        {
            lock (_runTime)
            {
                int remaining = PeriodRemaining;
                if (State == CountdownTimerState.Running && _period * 1000L - ElapsedMS <= 0)
                {
                    StopTicking();
                    _runTime.Reset();
                    _elapsedBeforeMS = _period * 1000L;
                    remaining = 0;
                    SetState(CountdownTimerState.Expired);
                }

                if (remaining != _lastRemaining)
                {
                    _lastRemaining = remaining;
                    TimesChanged?.Invoke();
                }
            }
        }

        void SetState(CountdownTimerState state)
        {
            if (State == state)
                return;
            State = state;
            StateChanged?.Invoke();
        }

        void StopTicking()
        {
            _ticker?.Dispose();
            _ticker = null;
        }
    }
}
