/*
 * Defines the "plugin by index or name" binding kind: two indexes, a rack and then a plugin, that
 * are resolved against the current song. CreateInstance packs the index values into
 * IndexedPluginBinding objects, which call back into ResolvePlugin whenever they need the target.
 * GetIndexValues supplies the choices for an index picker, with names first and then numbers.
 * FormatIndex and ParseIndex convert single index values to and from text. All lookups read
 * _application.Song when they run, so results change as songs load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;
using Obvolio.Ports;

namespace Obvolio.Racks
{
    public class IndexedPluginBindingClass : IBindingClass
    {
        ObvolioApp _application;

        public IndexedPluginBindingClass(ObvolioApp application)
        {
            _application = application;
        }

        public string Name
        {
            get { return "global.indexedPlugin"; }
        }

        public string DisplayName
        {
            get { return Translation.T("Plugin by Index/Name");}
        }

        public IEnumerable<string> AliasNames
        {
            get { yield break; }
        }

        public bool IsSource
        {
            // Whether this kind can act as a source depends on the licensed edition, while it can
            // always act as a target.
            get { return Edition.Has(Feature.ObvolioRemote); }
        }

        public bool IsTarget
        {
            get { return true; }
        }

        public int GetIndexCount()
        {
            // The two indexes are 0 for the rack and 1 for the plugin, matching
            // GetIndexDisplayName, FormatIndex and ParseIndex.
            return 2;
        }

        public string GetIndexDisplayName(int index)
        {
            switch (index)
            {
                case 0:
                    return "Rack";

                case 1:
                    return "Plugin";
            }
            return null;
        }


        /// <summary>
        /// Integer rack index 0 selects the song itself, and any other integer n selects the
        /// (n-1)th RackHost among the song's objects. For example, 2 gives the second rack host.
        /// Any other value is turned into a string and looked up by name.
        /// </summary>
        public RackBase ResolveRack(object index)
        {
            if (index == null)
                return null;


            if (index is int)
            {
                var ii = (int)index;
                if (ii == 0)
                {
                    return _application.Song;
                }
                else
                {
                    // Like the name lookup below, this returns null when no song is loaded.
                    return _application.Song?.Objects.OfType<RackHost>().GetAtOrDefault(ii - 1)?.Rack;
                }
            }
            else
            {
                // When no song is loaded, the ?. yields null, and the cast passes that null
                // through.
                return ((RackHost)_application.Song?.FindObject(RoutableObjectKind.RackHost, index.ToString()))?.Rack;
            }
        }

        public Plugin ResolvePlugin(RackBase rack, object index)
        {
            if (rack == null)
                return null;

            if (index == null)
                return null;

            if (index is int)
            {
                // Plugin numbers start at 0 and count only the Plugin objects in the rack's object
                // list, unlike rack numbers, which reserve 0 for the song.
                return rack.Objects.OfType<Plugin>().GetAtOrDefault((int)index);
            }
            else
            {
                return (Plugin)rack.FindObject(RoutableObjectKind.Plugin, index.ToString());
            }
        }

        public Plugin ResolvePlugin(object rackIndex, object pluginIndex)
        {
            return ResolvePlugin(ResolveRack(rackIndex), pluginIndex);
        }

        /// <summary>
        /// For the rack index, the list is 0 (the song), then the rack host names, then the numbers
        /// 1 to 16. For the plugin index, it lists the plugin names of the rack chosen in
        /// currentValues[0], followed by 0 to 15. Null entries are yielded between these groups.
        /// </summary>
        public IEnumerable<object> GetIndexValues(int index, object[] currentValues)
        {
            if (index == 0)
            {
                yield return 0;
                yield return null;

                if (_application.Song != null)
                {
                    bool someFound = false;
                    foreach (var o in _application.Song.Objects.OfType<RackHost>())
                    {
                        yield return o.Name;
                        someFound = true;
                    }

                    // The null after the names is yielded only if at least one name was listed, so
                    // no two nulls end up next to each other.
                    if (someFound)
                        yield return null;
                }

                for (int i = 1; i <= 16; i++)
                {
                    yield return i;
                }
            }
            else
            {
                // With no rack chosen yet, or one that does not resolve, only the numeric plugin
                // choices are offered.
                if (currentValues != null && currentValues.Length >= 1)
                {
                    var rack = ResolveRack(currentValues[0]);
                    if (rack != null)
                    {
                        bool someFound = false;
                        foreach (var o in rack.Objects.OfType<Plugin>())
                        {
                            yield return o.Name;
                            someFound = true;
                        }

                        if (someFound)
                            yield return null;
                    }
                }

                for (int i = 0; i < 16; i++)
                {
                    yield return i;
                }
            }
        }

        public string FormatIndex(int index, object indexValue, bool parsable)
        {
            switch (index)
            {
                case 0:
                    // Each case passes the same extra arguments as the matching ParseIndex case,
                    // so formatting and parsing stay paired.
                    return ObjectIndex.Format("Rack", indexValue, "Song", 0, parsable);

                case 1:
                    return ObjectIndex.Format("Plugin", indexValue, 1, parsable);
            }
            return null;
        }
        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            switch (index)
            {
                case 0:
                    return ObjectIndex.Parse(indexValue, "Song", 0);

                case 1:
                    return ObjectIndex.Parse(indexValue, 1);
            }

            return null;
        }

        /// <summary>
        /// Missing entries stay null; a null rack or plugin index makes ResolvePlugin return null.
        /// Entries beyond the second are ignored.
        /// </summary>
        public IBindable CreateInstance(object[] indicies)
        {
            object plugin = null;
            object rack = null;
            if (indicies != null)
            {
                if (indicies.Length >= 1)
                    rack = indicies[0];
                if (indicies.Length > 1)
                    plugin = indicies[1];
            }

            return new IndexedPluginBinding(this, _application, rack, plugin);
        }
    }
}
