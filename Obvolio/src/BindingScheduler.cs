using Obvolio.Core;

namespace Obvolio
{
    /*
     * Implements the logic that ensures binding actions are performed
     * in the order they're triggered.
     * 
     * An instance of this object is shared between all bindings to
     * keep time.
     */
    class BindingScheduler
    {
        private uint _scheduleTime;
        public uint ScheduleBinding(int preDelay, int postDelay)
        {
            // The reference start time, now
            uint now = CoreEngine.SystemTimeMS();
            // Zero means nothing is queued; if the queue time is already past, scheduling restarts
            // from now rather than from a stale time.
            if (_scheduleTime == 0 || now > _scheduleTime)
            {
                _scheduleTime = now;
            }

            // The actual start time of this binding
            uint start = _scheduleTime + (uint)preDelay;

            // Next binding in queue starts after this one and it's post delay
            _scheduleTime = start + (uint)postDelay;

            // start time
            return start;
        }

        public void Reset()
        {
            _scheduleTime = 0;
        }

    }
}
