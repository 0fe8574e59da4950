using System;
using System.Collections.Generic;
using System.Threading;

namespace Obvolio
{
    /// <summary>
    /// Wraps callbacks that arrive on other threads (e.g. MIDI controller hooks) so that they run
    /// on the thread that created them (through its SynchronizationContext, when it has one), and
    /// holds them back while blocked. Block/Unblock nest; the calls queued while blocked run in
    /// order when the last Unblock is made.
    /// </summary>
    public class BlockableCallbacks
    {
        public BlockableCallbacks()
        {
        }

        object _lock = new object();
        int _blockCount;
        List<Action> _queued = new List<Action>();

        public void Block()
        {
            lock (_lock)
                _blockCount++;
        }

        public void Unblock()
        {
            List<Action> run = null;
            lock (_lock)
            {
                _blockCount--;
                if (_blockCount == 0 && _queued.Count > 0)
                {
                    run = _queued;
                    _queued = new List<Action>();
                }
            }

            if (run != null)
            {
                foreach (var cb in run)
                    cb();
            }
        }

        public Action<T> Create<T>(Action<T> callback)
        {
            var context = SynchronizationContext.Current;
            return arg =>
            {
                if (context != null && SynchronizationContext.Current != context)
                    context.Post(_ => Dispatch(() => callback(arg)), null);
                else
                    Dispatch(() => callback(arg));
            };
        }

        void Dispatch(Action action)
        {
            lock (_lock)
            {
                if (_blockCount > 0)
                {
                    _queued.Add(action);
                    return;
                }
            }
            action();
        }
    }
}
