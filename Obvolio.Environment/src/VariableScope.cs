using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio
{
    /// <summary>
    /// The named variables ($(Name) in a string), each registered with a function that returns
    /// its current value (a string, bool, number or IValue). Whoever owns a variable calls
    /// VariableChanged when its value changes, so that monitored strings using it are called back.
    /// Names match ignoring case. "Time" and "Date" are built in and refreshed by
    /// UpdateTimeBasedVariables.
    /// </summary>
    public class VariableScope : IScope
    {
        public VariableScope()
        {
            RegisterTimeBased("Time", () => DateTime.Now.ToShortTimeString());
            RegisterTimeBased("Date", () => DateTime.Now.ToShortDateString());
        }

        /// <summary>
        /// Registers a variable, replacing any variable of the same name
        /// </summary>
        public void Register(string name, Func<object> getter)
        {
            lock (_lock)
            {
                _variables[name] = getter;
            }
        }

        /// <summary>
        /// Removes a variable. Strings that use it no longer resolve it.
        /// </summary>
        public void Revoke(string name)
        {
            lock (_lock)
            {
                _variables.Remove(name);
            }
        }

        /// <summary>
        /// Tells the monitors of strings that use the variable that its value has changed
        /// </summary>
        public void VariableChanged(string name)
        {
            Changed?.Invoke(name);
        }

        /// <summary>
        /// Raised by VariableChanged (the global scope passes it on to the resolver)
        /// </summary>
        public event Action<string> Changed;

        /// <summary>
        /// Re-reads the time based variables and reports those whose text has changed since the
        /// last call.
        /// </summary>
        public void UpdateTimeBasedVariables()
        {
            List<KeyValuePair<string, string>> current;
            lock (_lock)
            {
                current = _timeBased.Select(x => new KeyValuePair<string, string>(x.Key, x.Value())).ToList();
            }

            foreach (var kv in current)
            {
                string last;
                if (_lastTimeBasedValues.TryGetValue(kv.Key, out last) && last == kv.Value)
                    continue;

                _lastTimeBasedValues[kv.Key] = kv.Value;
                VariableChanged(kv.Key);
            }
        }

        void RegisterTimeBased(string name, Func<string> getter)
        {
            _timeBased[name] = getter;
            Register(name, () => getter());
        }

        public bool TryGetValue(string name, out object value)
        {
            Func<object> getter;
            lock (_lock)
            {
                _variables.TryGetValue(name, out getter);
            }

            if (getter == null)
            {
                value = null;
                return false;
            }

            value = getter();
            return true;
        }

        public bool TryInvoke(string name, object[] args, out object value)
        {
            value = null;
            return false;
        }

        object _lock = new object();
        Dictionary<string, Func<object>> _variables = new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, Func<string>> _timeBased = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> _lastTimeBasedValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
