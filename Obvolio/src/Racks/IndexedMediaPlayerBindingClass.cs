/*
 * Describes a binding kind that addresses a media player by two indices: a rack, then a media
 * player inside it. It supplies the value choices, formatting and parsing for each index. It also
 * creates IndexedMediaPlayerBinding instances, which call back into ResolveMediaPlayer. For racks,
 * 0 means the song itself, other ints count rack hosts from 1, and any other value is taken as a
 * rack-host name. Media players are counted from 0 or found by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
    public class IndexedMediaPlayerBindingClass : IBindingClass
    {
        ObvolioApp _application;

        public IndexedMediaPlayerBindingClass(ObvolioApp application)
        {
            _application = application;
        }

        public string Name => "global.indexedMediaPlayer";

        public string DisplayName => Translation.T("Media Player by Index/Name");

        public IEnumerable<string> AliasNames
        {
            get
            {
                yield break;
            }
        }

        /// <summary>
        /// Offered as a source only when the edition includes the rack-master feature; always
        /// usable as a target.
        /// </summary>
        public bool IsSource => Edition.Has(Feature.RackMaster);

        public bool IsTarget => true;

        public int GetIndexCount() => 2;

        public string GetIndexDisplayName(int index)
        {
            switch (index)
            {
                case 0:
                    return Translation.T("Rack");
                case 1:
                    return Translation.T("Media Player");
            }
            return null;
        }

        public IEnumerable<object> GetIndexValues(int index, object[] currentValues)
        {
            // Rack choices come in this order: 0 for the song, a null, the song's rack-host names,
            // another null if any names were given, then 1 to 16.
            if (index == 0)
            {
                // Return index
                yield return 0;

                // Return all names;
                yield return null;
                if (_application.Song != null)
                {
                    bool nulls = false;
                    foreach (var i in _application.Song.Objects.OfType<RackHost>())
                    {
                        yield return i.Name;
                        nulls = true;
                    }
                    if (nulls)
                    {
                        yield return null;
                    }
                }

                // And all indicies
                for (int i = 1; i <= 16; i++)
                {
                    yield return i;
                }
            }
            else
            {
                // Try to resolve rack
                if (currentValues != null && currentValues.Length >= 1)
                {
                    var rb = ResolveRack(currentValues[0]);
                    if (rb != null)
                    {
                        bool nulls = false;
                        foreach (var i in rb.Objects.OfType<MediaPlayer>())
                        {
                            yield return i.Name;
                            nulls = true;
                        }

                        if (nulls)
                            yield return null;
                    }
                }

                // Return all indicies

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
                    return ObjectIndex.Format("Rack", indexValue, "Song", 0, parsable);

                case 1:
                    return ObjectIndex.Format("Media Player", indexValue, 1, parsable);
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
        /// Missing indices stay null, which makes the binding resolve to no media player.
        /// </summary>
        public IBindable CreateInstance(object[] indicies)
        {
            object rackIndex = null;
            object MediaPlayerIndex = null;

            if (indicies != null)
            {
                if (indicies.Length >= 1)
                    rackIndex = indicies[0];

                if (indicies.Length >= 2)
                    MediaPlayerIndex = indicies[1];
            }

            return new IndexedMediaPlayerBinding(this, _application, rackIndex, MediaPlayerIndex);
        }

        public RackBase ResolveRack(object index)
        {
            if (index == null)
                return null;

            // Only a boxed int counts as a position; any other type, a long 2 included, is looked
            // up as a name through ToString.
            if (index is int)
            {
                int i = (int) index;
                // 0 selects the song itself rather than a rack host.
                if (i == 0)
                    return _application.Song;

                var song = _application.Song;
                if (song == null)
                    return null;

                // Rack hosts are numbered from 1 because 0 is taken by the song, e.g. 2 selects
                // the second RackHost among the song's objects.
                var rh = song.Objects.OfType<RackHost>().GetAtOrDefault(i - 1);
                if (rh == null)
                    return null;

                return rh.Rack;
            }
            else
            {
                // With no song loaded the lookup yields null.
                var rh = _application.Song?.FindObject(RoutableObjectKind.RackHost, index.ToString()) as RackHost;
                if (rh == null)
                    return null;

                return rh.Rack;
            }
        }

        public MediaPlayer ResolveMediaPlayer(RackBase rack, object index)
        {
            if (rack == null)
                return null;

            if (index == null)
                return null;

            if (index is int)
            {
                int i = (int) index;
                // Media players are numbered from 0 within the rack, unlike racks, e.g. 1 selects
                // the second MediaPlayer.
                return rack.Objects.OfType<MediaPlayer>().GetAtOrDefault(i);
            }
            else
            {
                return rack.FindObject(RoutableObjectKind.MediaPlayer, index.ToString()) as MediaPlayer;
            }
        }

        public MediaPlayer ResolveMediaPlayer(object rackIndex, object mediaPlayerIndex)
        {
            // Null at either stage, from an unknown rack or an unknown player, yields null.
            return ResolveMediaPlayer(ResolveRack(rackIndex), mediaPlayerIndex);
        }
    }
}
