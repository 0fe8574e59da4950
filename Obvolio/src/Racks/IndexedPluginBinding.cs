/*
 * Binds to a plugin by rack and plugin index, where each index can be a number or a name. It keeps
 * the raw index values and asks the owning class to resolve the plugin on every ResolvePlugin
 * call. As a result, the binding follows whatever object currently sits at that position.
 */
using Obvolio.Core;

namespace Obvolio.Racks
{
    public class IndexedPluginBinding : PluginBinding
    {
        IndexedPluginBindingClass _owner;
        ObvolioApp _application;
        object _rackIndex;
        object _pluginIndex;

        public IndexedPluginBinding(IndexedPluginBindingClass owner, ObvolioApp application, object rackIndex, object pluginIndex)
        {
            _owner = owner;
            _application = application;
            _rackIndex = rackIndex;
            _pluginIndex = pluginIndex;
        }

        protected override Plugin ResolvePlugin()
        {
            // Both lookups run again on each call, so a missing rack or plugin yields null rather
            // than a stale reference.
            return _owner.ResolvePlugin(_rackIndex, _pluginIndex);
        }

        protected override IBindingClass GetBindingClass()
        {
            return _owner;
        }

        protected override string GetDisplayName()
        {
            // The display text is built from the stored index values, so it works even when
            // nothing resolves.
            return ObjectIndex.Format("Rack", _rackIndex, "Plugin", _pluginIndex);
        }
    }
}
