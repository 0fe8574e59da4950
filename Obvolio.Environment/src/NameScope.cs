using System;
using System.Collections.Generic;

namespace Obvolio
{
    /// <summary>
    /// A scope of fixed name/value pairs, e.g. the "value" a binding passes to a script command
    /// </summary>
    public class NameScope : IScope
    {
        public NameScope()
        {
        }

        /// <summary>
        /// Adds a name, or replaces the value of a name already added
        /// </summary>
        public void Add(string name, object value)
        {
            _values[name] = value;
        }

        public bool TryGetValue(string name, out object value)
        {
            return _values.TryGetValue(name, out value);
        }

        public bool TryInvoke(string name, object[] args, out object value)
        {
            value = null;
            return false;
        }

        Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }
}
