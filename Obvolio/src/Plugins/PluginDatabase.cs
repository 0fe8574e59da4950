using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obvolio.Core;
using Topten.JsonKit;

namespace Obvolio.Plugins
{
    /// <summary>
    /// The list of known plugins, kept in the settings folder: plugins.json holds the list found
    /// by the last scan, plugins.cache.json the scanner's per-file cache (so a quick scan only
    /// looks again at new or changed files) and plugins.user.json the user's own data (favourites,
    /// tags, compatibility flags). The plugin folders are part of the settings ("plugins").
    /// </summary>
    public class PluginDatabase
    {
        public PluginDatabase(ObvolioApp app)
        {
            _app = app;
        }

        ObvolioApp _app;
        List<PluginInfo> _plugins = new List<PluginInfo>();
        PluginUserData _userData = new PluginUserData();

        /// <summary>
        /// The folders scanned for plugins; null means the platform's default plugin folders.
        /// </summary>
        [Json("folders")]
        public List<string> Folders { get; set; }

        string DatabaseFile => _app.PluginsFile;

        string CacheFile => Path.ChangeExtension(DatabaseFile, ".cache.json");

        string UserDataFile => Path.ChangeExtension(DatabaseFile, ".user.json");

        /// <summary>
        /// Reads the user data and the plugin list. The list is read from the last scan when
        /// skipPluginScan is set and there is one; otherwise the folders are scanned, the scanner
        /// reusing its cache, when there is one, for files that haven't changed.
        /// </summary>
        public void Load(bool skipPluginScan)
        {
            _userData = new PluginUserData();
            if (File.Exists(UserDataFile))
            {
                try
                {
                    _userData = Json.ParseFile<PluginUserData>(UserDataFile);
                }
                catch (Exception x)
                {
                    Log.Exception("Failed to load - " + UserDataFile, x);
                }
            }

            List<PluginInfo> plugins;
            if (skipPluginScan && File.Exists(DatabaseFile))
            {
                plugins = PluginScanner.Load(DatabaseFile);
                plugins.Sort((a, b) => String.Compare(a.Name, b.Name, true));
            }
            else
            {
                var folders = Folders ?? new List<string>() { PluginUtils.DefaultVst2PluginPath, PluginUtils.DefaultVst3PluginPath };
                plugins = PluginScanner.Scan(DatabaseFile, string.Join(";", folders), File.Exists(CacheFile), null);
            }

            _plugins = plugins;
            Log.WriteLine("Plugin database has {0} plugins", _plugins.Count);
        }

        /// <summary>
        /// Every known plugin, sorted by name
        /// </summary>
        public IEnumerable<PluginInfo> Everything => _plugins;

        /// <summary>
        /// Finds a plugin by its id (ignoring case). Where several plugins share the id, the one
        /// at the given path wins, and otherwise the one best suited to this process.
        /// </summary>
        public PluginInfo FindById(string id, string path)
        {
            var found = _plugins.Where(x => string.Compare(x.Id, id, true) == 0).ToList();
            if (found.Count == 0)
                return null;

            return found.FirstOrDefault(x => string.Compare(x.Path, path, true) == 0)
                ?? found.OrderByDescending(x => x.SuitabilityWeighting).First();
        }

        /// <summary>
        /// The compatibility flags (PluginCompatibilityFlags) the user set for the plugin at a
        /// path; they are passed to the plugin host when the plugin loads.
        /// </summary>
        public uint GetFlagsStatic(string path)
        {
            uint flags;
            if (_userData.Flags.TryGetValue(path, out flags))
                return flags;
            return 0;
        }
    }
}
