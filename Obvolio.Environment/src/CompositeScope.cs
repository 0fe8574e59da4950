using System.Collections.Generic;

namespace Obvolio
{
    /// <summary>
    /// Combines scopes: a name is looked up in each scope in the order they were added and the
    /// first one that knows it wins.
    /// </summary>
    public class CompositeScope : IScope
    {
        public CompositeScope()
        {
        }

        public void Add(IScope scope)
        {
            _scopes.Add(scope);
        }

        public bool TryGetValue(string name, out object value)
        {
            foreach (var s in _scopes)
            {
                if (s.TryGetValue(name, out value))
                    return true;
            }
            value = null;
            return false;
        }

        public bool TryInvoke(string name, object[] args, out object value)
        {
            foreach (var s in _scopes)
            {
                if (s.TryInvoke(name, args, out value))
                    return true;
            }
            value = null;
            return false;
        }

        List<IScope> _scopes = new List<IScope>();
    }
}
