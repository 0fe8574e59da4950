using System;
using System.Collections.Generic;

namespace Obvolio
{
    /// <summary>
    /// The root scope of the variable system: the registered variables (VariableScope) and named
    /// sub-scopes such as ".osk" (so "$(.osk.cc(7))" reads through the onscreen keyboard's scope).
    /// Changes made between StartUpdates and EndUpdates are batched: each monitor is called back
    /// once, when the outermost EndUpdates is reached.
    /// </summary>
    public class GlobalScope : IScope
    {
        public GlobalScope()
        {
            VariableScope = new VariableScope();
            VariableScope.Changed += name => VariableChanged?.Invoke(name);
        }

        /// <summary>
        /// The registered variables
        /// </summary>
        public VariableScope VariableScope { get; }

        /// <summary>
        /// Adds a named sub-scope, replacing any of the same name
        /// </summary>
        public void Add(string name, IScope scope)
        {
            lock (_lock)
            {
                _scopes[name] = scope;
            }
        }

        /// <summary>
        /// Starts a batch of changes. Calls nest; each needs a matching EndUpdates.
        /// </summary>
        public void StartUpdates()
        {
            lock (_lock)
            {
                _updateDepth++;
            }
        }

        /// <summary>
        /// Ends a batch of changes. At the outermost level the callbacks queued during the batch
        /// run, each once, in the order they were first queued.
        /// </summary>
        public void EndUpdates()
        {
            List<Action> pending;
            lock (_lock)
            {
                if (_updateDepth == 0)
                    return;
                _updateDepth--;
                if (_updateDepth > 0 || _pending.Count == 0)
                    return;
                pending = _pending;
                _pending = new List<Action>();
                _pendingSet.Clear();
            }

            foreach (var callback in pending)
            {
                callback();
            }
        }

        /// <summary>
        /// Raised for each VariableChanged of the variable scope
        /// </summary>
        internal event Action<string> VariableChanged;

        /// <summary>
        /// Runs a change callback now, or queues it (once) until the current batch ends
        /// </summary>
        internal void Notify(Action callback)
        {
            lock (_lock)
            {
                if (_updateDepth > 0)
                {
                    if (_pendingSet.Add(callback))
                        _pending.Add(callback);
                    return;
                }
            }

            callback();
        }

        public bool TryGetValue(string name, out object value)
        {
            if (VariableScope.TryGetValue(name, out value))
                return true;

            lock (_lock)
            {
                IScope scope;
                if (_scopes.TryGetValue(name, out scope))
                {
                    value = scope;
                    return true;
                }
            }

            value = null;
            return false;
        }

        public bool TryInvoke(string name, object[] args, out object value)
        {
            value = null;
            return false;
        }

        object _lock = new object();
        int _updateDepth;
        List<Action> _pending = new List<Action>();
        HashSet<Action> _pendingSet = new HashSet<Action>();
        Dictionary<string, IScope> _scopes = new Dictionary<string, IScope>(StringComparer.OrdinalIgnoreCase);
    }
}
