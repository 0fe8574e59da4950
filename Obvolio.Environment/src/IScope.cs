namespace Obvolio
{
    /// <summary>
    /// A source of named values for the variable resolver (and sys-ex expressions). GlobalScope,
    /// VariableScope, ReflectionScope, NameScope and CompositeScope all are one.
    /// </summary>
    public interface IScope
    {
        /// <summary>
        /// Looks up a plain name. Returns false when this scope does not know the name.
        /// </summary>
        bool TryGetValue(string name, out object value);

        /// <summary>
        /// Calls a name with arguments, e.g. "cc(7, 1)". Returns false when this scope does not
        /// know the name or has no form of it that takes these arguments.
        /// </summary>
        bool TryInvoke(string name, object[] args, out object value);
    }
}
