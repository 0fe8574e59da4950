/*
 * Tracks nested busy sections with a static counter and raises Changed only when the outermost
 * section starts or ends. EnterSection returns an object whose Dispose calls Leave, so a using
 * block pairs the two.
 */
using System;

namespace Obvolio
{
    public static class BusyState
    {
        public static event Action<bool> Changed;
        private static int _busyDepth;

        public static IDisposable EnterSection()
        {
            Enter();
            return new EndBusy();
        }

        public static void Enter()
        {
            _busyDepth++;
            // Only the first of nested Enter calls raises Changed(true).
            if (_busyDepth == 1)
                Changed?.Invoke(true);
        }


        public static void Leave()
        {
            _busyDepth--;
            // Only the Leave that brings depth back to 0 raises Changed(false).
            if (_busyDepth == 0)
                Changed?.Invoke(false);
        }


        public static bool IsBusy
        {
            get
            {
                return _busyDepth > 0;
            }
        }

        class EndBusy : IDisposable
        {
            /// <summary>
            /// Each Dispose call runs Leave once.
            /// </summary>
            public void Dispose()
            {
                BusyState.Leave();
            }
        }
    }
}
