// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Topten.GuiKit
{
    /// <summary>
    /// The application's UI thread: a single-thread run loop with its own SynchronizationContext.
    /// Run() makes the calling thread the UI thread and runs posted work and due timers on it
    /// until Quit(). No window: views are drawn into images.
    /// </summary>
    public static class Application
    {
        static readonly object _lock = new object();
        static readonly Queue<Action> _queue = new Queue<Action>();
        static readonly UISynchronizationContext _context = new UISynchronizationContext();
        static Thread _uiThread;
        static bool _quit;

        /// <summary>True while a text field holds the keyboard focus.</summary>
        public static bool IsTextFieldFocused => TextField.FocusedField != null;

        /// <summary>True on the thread running the loop (or on any thread while no loop runs).</summary>
        public static bool IsUIThread => _uiThread == null || _uiThread == Thread.CurrentThread;

        /// <summary>Queue an action to run on the UI thread.</summary>
        public static void Post(Action action)
        {
            lock (_lock)
            {
                _queue.Enqueue(action);
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>Run an action on the UI thread and wait for it; an exception it throws is rethrown here.</summary>
        public static void Invoke(Action action)
        {
            if (IsUIThread)
            {
                action();
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                Post(() =>
                {
                    try { action(); }
                    catch (Exception x) { error = x; }
                    finally { done.Set(); }
                });
                done.Wait();
                if (error != null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        /// <summary>
        /// Run the loop on the calling thread until Quit() is called.
        /// </summary>
        public static void Run()
        {
            var oldContext = SynchronizationContext.Current;
            _uiThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(_context);
            try
            {
                while (true)
                {
                    Action work = null;
                    lock (_lock)
                    {
                        if (_quit)
                            break;
                        if (_queue.Count > 0)
                        {
                            work = _queue.Dequeue();
                        }
                        else
                        {
                            double wait = Timer.SecondsToNextDue();
                            if (wait > 0)
                            {
                                int ms = double.IsInfinity(wait) ? Timeout.Infinite : Math.Max(1, (int)Math.Ceiling(wait * 1000));
                                Monitor.Wait(_lock, ms);
                                continue;
                            }
                        }
                    }
                    if (work != null)
                        work();
                    else
                        Timer.FireDue();
                }
            }
            finally
            {
                lock (_lock)
                    _quit = false;
                _uiThread = null;
                SynchronizationContext.SetSynchronizationContext(oldContext);
            }
        }

        /// <summary>Stop the loop (from any thread); Run() returns after the current work item.</summary>
        public static void Quit()
        {
            lock (_lock)
            {
                _quit = true;
                Monitor.PulseAll(_lock);
            }
        }

        /// <summary>Wake the loop so it recomputes its wait (a timer was added or changed).</summary>
        internal static void Wake()
        {
            lock (_lock)
                Monitor.PulseAll(_lock);
        }

        /// <summary>Calls back once the current input filter has gone, i.e. on the next loop pass.</summary>
        public static void NotifyInputFilterRemoved(Action callback)
        {
            Post(callback);
        }

        class UISynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                Application.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                Application.Invoke(() => d(state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }
}
