/*
 * The binding class "global.indexedGenericObject" builds IndexedGenericObjectBinding instances
 * from two indices: index 0 is the rack and index 1 is the object. It lists candidate values for
 * each index, formats and parses them, and resolves them to a rack and a bindable object in the
 * current song. For racks, 0 means the song itself, a positive integer is a 1-based position among
 * the song's rack hosts, and any other value is a rack host name. For objects, an integer is a
 * 0-based position among the rack's bindable objects and any other value is an object name.
 */
using Obvolio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
    public class IndexedGenericObjectBindingClass : IBindingClass
    {
        public IndexedGenericObjectBindingClass(ObvolioApp application)
        {
            _application = application;
        }

        ObvolioApp _application;

        public string Name
        {
            get
            {
                return "global.indexedGenericObject";
            }
        }

        public string DisplayName
        {
            get
            {
                return Translation.T("Object by Index/Name");
            }
        }

        public IEnumerable<string> AliasNames
        {
            get
            {
                yield break;
            }
        }
        public bool IsSource
        {
            get
            {
                // The class is offered as a source only when the edition includes the indexed-rack
                // feature. It is always a target.
                return Edition.Has(Feature.Indexed_Rack);
            }
        }

        public bool IsTarget
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Two indices: 0 for the rack and 1 for the object.
        /// </summary>
        public int GetIndexCount()
        {
            return 2;
        }

        public string GetIndexDisplayName(int index)
        {
            switch (index)
            {
                case 0:
                    return Translation.T("Rack");

                case 1:
                    return Translation.T("Object");

                default:
                    return null;
            }
        }

        /// <summary>
        /// For the rack index the list is 0, the names of the song's rack hosts, then 1 to 16. For
        /// the object index it is the names of the bindable objects in the currently chosen rack,
        /// then 0 to 15. A null is yielded between groups whenever a group was produced.
        /// </summary>
        public IEnumerable<object> GetIndexValues(int index, object[] currentValues)
        {
            if (index == 0)
            {
                // Current
                yield return 0;
                yield return null;

                // Song
                if (_application.Song != null)
                {
                    bool anyOtherRacks = false;
                    foreach (var r in _application.Song.Objects.OfType<RackHost>())
                    {
                        yield return r.Name;
                        anyOtherRacks = true;
                    }
                    if (anyOtherRacks)
                        yield return null;
                }

                // Host
                for (int i = 1; i <= 16; i++)
                    yield return i;
            }
            else
            {
                // Determine racks
                if (currentValues != null && currentValues.Length > 0)
                {
                    var sourceRack = ResolveRack(currentValues[0]);
                    if (sourceRack != null)
                    {
                        bool anyPlugins = false;
                        foreach (var o in sourceRack.Objects.OfType<IGenericBindableObject>())
                        {
                            // Every IGenericBindableObject found here is cast to RoutableObject to
                            // get its name. An object that is not a RoutableObject would throw
                            // InvalidCastException.
                            yield return ((RoutableObject)o).Name;
                            anyPlugins = true;
                        }

                        if (anyPlugins)
                            yield return null;
                    }
                }

                // Default
                for (int i = 0; i < 16; i++)
                    yield return i;
            }
        }

        public string FormatIndex(int index, object indexValue, bool parsable)
        {
            switch (index)
            {
                case 0:
                    return ObjectIndex.Format("Rack", indexValue, "Song", 0, parsable);

                case 1:
                    return ObjectIndex.Format("Object", indexValue, 1, parsable);

                default:
                    return null;
            }
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            switch (index)
            {
                case 0:
                    return ObjectIndex.Parse(indexValue, "Song", 0);

                case 1:
                    return ObjectIndex.Parse(indexValue, 1);

                default:
                    return null;
            }
        }

        public IBindable CreateInstance(object[] indicies)
        {
            object objectIndex = null;
            object rackIndex = null;
            // Missing or short index arrays leave the matching index null, and a null index
            // resolves to no object.
            if (indicies!=null)
            {
                if (indicies.Length > 0)
                    rackIndex = indicies[0];
                if (indicies.Length > 1)
                    objectIndex = indicies[1];
            }
            return new IndexedGenericObjectBinding(this, _application, rackIndex, objectIndex);
        }

        public RackBase ResolveRack(object index)
        {
            if (index == null)
                return null;

            if (_application.Song == null)
                return null;
            // 0 returns the song itself. A positive integer i picks the (i-1)th rack host, e.g. 2
            // gives the second rack host's rack. Positions past the end return null through
            // GetAtOrDefault.
            if (index is int i)
            {
                if (i == 0)
                    return _application.Song;

                return _application.Song?.Objects.OfType<RackHost>().GetAtOrDefault(i - 1)?.Rack;
            }

            // Any non-integer index is turned into a string and looked up as a rack host name.
            return (_application.Song.FindObject(RoutableObjectKind.RackHost, index.ToString()) as RackHost)?.Rack;
        }

        public IGenericBindableObject ResolveObject(RackBase rack, object index)
        {
            if (rack == null)
                return null;

            if (index == null)
                return null;

            if (index is int i)
            {
                // Object integers count from 0 among bindable objects only, unlike rack integers,
                // where 0 is reserved for the song.
                return rack.Objects.OfType<IGenericBindableObject>().GetAtOrDefault(i);
            }

            // The name is matched against every object in the rack, and the result is then
            // narrowed to bindable ones. The first bindable object with that name is returned.
            return rack.Objects.Where(x => x.Name == index.ToString()).OfType<IGenericBindableObject>().FirstOrDefault();
        }

        public IGenericBindableObject ResolveObject(object rackIndex, object pluginIndex)
        {
            return ResolveObject(ResolveRack(rackIndex), pluginIndex);
        }
    }
}
