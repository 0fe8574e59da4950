/*
 * Caches the state names read from rack files, keyed by file path, so repeated lookups avoid
 * reloading them. GetStates returns empty for a null, empty or missing path or a failed load. It
 * takes names from the app's current song when the file names match, and reuses a cached entry
 * whose stored write time is within three seconds of the file's. Otherwise it loads the file and
 * stores a new entry in the dictionary held by the single lazily created instance.
 */
using Ease;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obvolio.SetLists
{
    public class RackStateCache
    {
        private static RackStateCache _instance;
        private RackStateCache()
        {
        }

        private class Entry
        {
            public string FileName;
            public DateTime ModificationDate;
            public List<string> States;
        }

        private Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        public IEnumerable<string> GetSongs()
        {
            // Only paths loaded from file through GetStates appear here.
            return _entries.Keys;
        }

        public IEnumerable<string> GetStates(string rackfile)
        {
            if (string.IsNullOrEmpty(rackfile))
                return Enumerable.Empty<string>();

            // Obvolio can still work if the rack file doesn't exist (ie: errors loading)
            // Just bail so we don't end up caching invalid information.
            var fi = new FileInfo(rackfile);
            if (!fi.Exists)
                return Enumerable.Empty<string>();

            // Is this the current song?
            if (ObvolioApp.Instance.Song != null && rackfile == ObvolioApp.Instance.Song.FileName)
            {
                // These names come from the open song on each call and are not cached.
                return ObvolioApp.Instance.Song.States.Select(x => x.Name);
            }

            // Do we have a cached entry?
            Entry entry;
            if (_entries.TryGetValue(rackfile, out entry))
            {
                // Check not stale
                if ((entry.ModificationDate - fi.LastWriteTimeUtc).Duration() <= TimeSpan.FromSeconds(3))
                {
                    return entry.States;
                }

                // Removing the stale entry keeps the later Add from throwing on a duplicate key.
                _entries.Remove(rackfile);
            }

            // Need to load it from file
            entry = new Entry();
            entry.FileName = rackfile;
            entry.ModificationDate = fi.LastWriteTimeUtc;
            try
            {
                var loader = new Obvolio.Racks.Song();
                loader.Load(rackfile);
                entry.States = loader.States.Select(x => x.Name).ToList();
            }
            catch
            {
                // Nothing is cached on failure, so the next call tries loading again.
                return Enumerable.Empty<string>();
            }

            _entries.Add(rackfile, entry);

            return entry.States;
        }

        public static RackStateCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RackStateCache();
                }

                return _instance;
            }
        }

    }
}
