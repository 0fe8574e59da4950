/*
 * Lets a binding refer to a rack host by position or by name, and finds that rack host only when
 * it is needed. IndexedRackHostBindingClass describes the single index, offers candidate values
 * for it and creates IndexedRackHostBinding instances. Each instance keeps the raw index. Whenever
 * a rack host is requested, the instance asks its owner to resolve the index against the
 * application's current song.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Utils;


namespace Obvolio.Racks
{
    /// <summary>
    /// A RackHost that resolves the actual rack to use by index or name
    /// </summary>
    public class IndexedRackHostBinding : RackHostBinding
    {
        public IndexedRackHostBinding(IndexedRackHostBindingClass owner, ObvolioApp application, object rackIndex)
        {
            _owner = owner;
            _application = application;
            _rackIndex = rackIndex;
        }


        /// <summary>
        /// The result is not stored here; each call asks the owner to search the current song
        /// again, so the answer follows changes to the song.
        /// </summary>
        protected override RackHost ResolveRackHost()
        {
            return _owner.ResolveRackHost(_rackIndex);
        }

        protected override IBindingClass GetBindingClass()
        {
            return _owner;
        }

        protected override string GetDisplayName()
        {
            return ObjectIndex.Format("Rack", _rackIndex, 1, false);
        }

        IndexedRackHostBindingClass _owner;
        ObvolioApp _application;
        object _rackIndex;
    }

    /// <summary>
    /// A binding class representing a RackHost that resolves the actual rack to use by index or name
    /// </summary>
    public class IndexedRackHostBindingClass : IBindingClass
    {
        public IndexedRackHostBindingClass(ObvolioApp application)
        {
            _application = application;
        }

        public string Name => "global.indexedRack";

        public string DisplayName => Translation.T("Rack by Index/Name");

        public IEnumerable<string> AliasNames => Enumerable.Empty<string>();

        /// <summary>
        /// Offered as a source only when the edition includes indexed bindings; it is always
        /// available as a target.
        /// </summary>
        public bool IsSource => Edition.Has(Feature.IndexedBindings);

        public bool IsTarget => true;

        public int GetIndexCount() => 1;

        public string GetIndexDisplayName(int index)
        {
            if (index==0)
                return "Rack";

            return null;
        }

        /// <summary>
        /// Lists the names of every RackHost in the current song, then a null entry if at least one
        /// name was listed, then the integers 0 to 15. With no song loaded, only the integers
        /// appear.
        /// </summary>
        public IEnumerable<object> GetIndexValues(int index, object[] currentValues)
        {
            if (_application.Song!=null)
            {
                var somePresent = false;
                foreach (var i in _application.Song.Objects.OfType<RackHost>())
                {
                    yield return i.Name;
                    somePresent = true;
                }

                if (somePresent)
                {
                    yield return null;
                }
            }

            for (int i=0; i<16; i++)
            {
                yield return i;
            }
        }

        public string FormatIndex(int index, object indexValue, bool parsable)
        {
            if (index==0)
                return ObjectIndex.Format("Rack", indexValue, 1, parsable);

            return null;
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            return ObjectIndex.Parse(indexValue, 1);
        }

        public IBindable CreateInstance(object[] indicies)
        {
            // A missing or empty index array falls back to index 0.
            var rackHostIndex = (indicies != null && indicies.Length >= 1) ? indicies[0] : 0;
            return new IndexedRackHostBinding(this, _application, rackHostIndex);
        }


        /// <summary>
        /// A null rack or a null index gives null. An int selects by position among the RackHost
        /// objects, in rack.Objects order, so 2 picks the third one. Any other value is turned into
        /// a string and looked up by name as a RackHost object.
        /// </summary>
        public RackHost ResolveRackHost(RackBase rack, object index)
        {
            if (rack==null)
                return null;

            if (index==null)
                return null;

            if (index is int)
            {
                // Find by index
                var i = (int)index;
                return rack.Objects.OfType<RackHost>().GetAtOrDefault(i);
            }
            else
            {
                // Find by name
                var indexString = index.ToString();
                return (RackHost)rack.FindObject(RoutableObjectKind.RackHost, indexString);
            }
        }

        public RackHost ResolveRackHost(object rackHostIndex)
        {
            // We only search the current song
            return ResolveRackHost(_application.Song, rackHostIndex);
        }

        ObvolioApp _application;
    }
}
