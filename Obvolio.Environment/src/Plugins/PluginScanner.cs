/*
 * Scans semicolon-separated folders for VST 2 (.dll, .vst) and VST 3 (.vst3) plugin files and
 * builds the plugin list. Run drives one scan, and every helper shares its per-run fields: the
 * cache map, the progress object, the cache file stream and its append position. A file whose
 * write time is within 3 seconds of its cached entry is reused; any other file is probed, VST 2 in
 * a separate server process and VST 3 in-process. Before each probe WillScanPlugin writes a
 * provisional "not found" entry, and DidScanPlugin then replaces it with the result, so a crash
 * leaves a marker in the cache. At the end the results are written atomically to the database file
 * and returned sorted by name; a callback that returns false cancels the scan, and Run returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Obvolio.Core;
using Topten.JsonKit;

namespace Obvolio.Plugins
{
    /// <summary>
    /// Run is private and all scan state is kept in fields, so one instance serves one scan;
    /// callers go through the static Scan, which creates a new instance each time.
    /// </summary>
    public class PluginScanner
    {
        /// <summary>
        /// One instance is kept in _progress, changed in place and passed to every callback.
        /// </summary>
        public class ScanProgress
        {
            /// <summary>
            /// Current starts at -1 and is incremented before each file, so it holds the zero-based
            /// index of the file being processed; Total is the count of VST 2 files plus VST 3
            /// files.
            /// </summary>
            public int Current;
            public int Total;
            public string CurrentPlugin;

            /// <summary>
            /// These track progress through the sub-plugins of a VST 2 shell, and both are set back
            /// to 0 once the shell's entries are done.
            /// </summary>
            public int ShellCurrent;
            public int ShellCount;
        }

        /// <summary>
        /// Keyed by plugin path; shell sub-plugins and VST 3 classes use the form "file&gt;id", so
        /// one file can own several keys.
        /// </summary>
        Dictionary<string, PluginInfo> _cacheMap = new Dictionary<string, PluginInfo>();
        /// <summary>
        /// The raw list as loaded; the VST 3 cache hit searches it for every entry belonging to one
        /// file, which a single key lookup cannot do.
        /// </summary>
        List<PluginInfo> _cacheList = new List<PluginInfo>();
        List<PluginInfo> _finalPluginList = new List<PluginInfo>();
        ScanProgress _progress = new ScanProgress();
        Func<ScanProgress, bool> _callback;
        FileStream _cacheFile;
        StreamWriter _cacheStream;
        /// <summary>
        /// Byte offset just past the last committed entry, where the closing "]" starts; the next
        /// write overwrites from here.
        /// </summary>
        long _appendPos;

        /// <summary>
        /// Set only for the duration of ProcessVst2Plugins, which disposes it when it returns.
        /// </summary>
        Vst2PluginScanServer _vst2ObvolioScanServer;


        /// <summary>
        /// Returns an empty list on any failure, such as a missing or malformed file, so an
        /// unreadable cache only means that every file is probed.
        /// </summary>
        public static List<PluginInfo> Load(string filename)
        {
            try
            {
                return Json.ParseFile<List<PluginInfo>>(filename);
            }
            catch (Exception x)
            {
                Log.Exception("Failed to load - " + filename, x);
                return new List<PluginInfo>();
            }
        }

        List<PluginInfo> Run(string databaseFile, string path, bool quick, Func<ScanProgress, bool> callback)
        {
            // Splitting an empty path gives one empty folder name, which Directory.Exists rejects,
            // so no files are found.
            if (path == null)
                path = "";

            Log.WriteLine("Starting plugin scan ({0})", quick ? "quick" : "full");

            _callback = callback;

            // Setup cache filename
            string cacheFilename = Path.ChangeExtension(databaseFile, ".cache.json");

            // Try to narrow scan with cache file
            _cacheList = quick ? PluginScanner.Load(cacheFilename) : new List<PluginInfo>();

            // Index cache contents
            foreach (var p in _cacheList)
            {
                // If a path appears more than once, the last entry wins.
                _cacheMap[p.Path] = p;
            }
            Log.WriteLine("Plugin cache contains {0} entries", _cacheMap.Count);


            // Open cache file for writing
            try
            {
                // File.Create truncates the old cache, which is why its contents were loaded first
                // and are written back below; failing to create the file aborts the scan.
                _cacheFile = File.Create(cacheFilename);
            }
            catch (Exception x)
            {
                Log.Exception("Failed to create plugin scan cache file: " + cacheFilename, x);
                throw new InvalidOperationException(string.Format("Plugin scan failed, failed to create cache file - {0}\n\n{1}", cacheFilename, x.Message));
            }

            // Duplicates are detected by file name only, so a plugin with the same file name in
            // two folders is scanned once, from the first folder listed.
            var foundVst2Files = new HashSet<string>();
            var foundList2 = new List<FileInfo>();

            var foundVst3Files = new HashSet<string>();
            var foundList3 = new List<FileInfo>();

            foreach (var d in path.Split(';').Where(x => Directory.Exists(x)))
            {
                try
                {
                    var di = new DirectoryInfo(d);

                    // The EndsWith filters are needed because a search pattern with a
                    // three-character extension also matches longer extensions; without them
                    // "*.vst" would also return ".vst3" files and list them as VST 2.
                    foreach (var f in di.GetFiles("*.dll", SearchOption.AllDirectories)
                        .Where(x => x.Name.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase))
                        .Concat(di.GetFiles("*.vst", SearchOption.AllDirectories)
                        .Where(x => x.Name.EndsWith(".vst", StringComparison.InvariantCultureIgnoreCase))))
                    {
                        var name = Path.GetFileName(f.FullName);
                        if (!foundVst2Files.Contains(name))
                        {
                            foundVst2Files.Add(name);
                            foundList2.Add(f);
                        }
                    }

                    if (PluginUtils.EnableVst3Support)
                    {
                        foreach (var f in di.GetFiles("*.vst3", SearchOption.AllDirectories)
                            .Where(x => x.Name.EndsWith(".vst3", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            var name = Path.GetFileName(f.FullName);
                            if (!foundVst3Files.Contains(name))
                            {
                                foundVst3Files.Add(name);
                                foundList3.Add(f);
                            }
                        }
                    }
                }
                catch (Exception x)
                {
                    // A failing folder is logged and the remaining folders are still searched.
                    Log.Exception("Error scanning folder: " + d, x);
                }
            }

            Log.WriteLine("Found {0} files on VST 2 path", foundList2.Count);
            Log.WriteLine("Found {0} files on VST 3 path", foundList3.Count);

            _progress.Total = foundList2.Count + foundList3.Count;
            _progress.Current = -1;

            // Write the cached entries to the new cache file
            _cacheStream = new StreamWriter(_cacheFile, Encoding.UTF8);
            // The layout is "[", then one line per cached entry ending with ",", then "]"; each
            // new entry is written over that "]".
            _cacheStream.WriteLine("[");
            _cacheMap.ForEach(kv =>
            {
                _cacheStream.Write(Json.Format(kv.Value));
                _cacheStream.WriteLine(",");
            });
            _cacheStream.Flush();

            // Recorded before the "]" is written, so the first scanned entry overwrites the
            // bracket.
            _appendPos = _cacheFile.Position;
            _cacheStream.Write("]\n");
            _cacheStream.Flush();

            // The using blocks close the file and writer on every exit, including a cancelled
            // scan, so the cache keeps everything committed up to that point.
            using (_cacheFile)
            using (_cacheStream)
            {
                // Process VST 2 Plugins
                if (!ProcessVst2Plugins(foundList2))
                    return null;

                // Process VST 3 plugins
                if (!ProcessVst3Plugins(foundList3))
                    return null;

                _cacheStream.Flush();
                _cacheFile.Flush();
                // An entry can be shorter than the provisional entry it overwrote, which leaves
                // stale bytes after the final "]"; truncating at the current position removes
                // them.
                _cacheFile.SetLength(_cacheFile.Position);
            }

            // Write final updated database file
            Log.WriteLine("Updating plugin database file...");
            // The list is written before it is sorted, so the database file keeps scan order and
            // only the returned list is sorted by name.
            Json.WriteFileAtomic(databaseFile, _finalPluginList);
            Log.WriteLine("Plugin scan finished.");


            // Garbage collect to unload scanned plugins.
            GC.Collect();

            // Sort by name (case insensitive)
            _finalPluginList.Sort((a, b) => String.Compare(a.Name, b.Name, true));

            // Return the new list
            return _finalPluginList;
        }



        /// <summary>
        /// The scan server process lives only for this loop; the using block stops it even when the
        /// scan is cancelled.
        /// </summary>
        bool ProcessVst2Plugins(List<FileInfo> files)
        {
            Log.WriteLine("Processing {0} VST 2 plugins", files.Count);
            using (var scanServer = _vst2ObvolioScanServer = new Vst2PluginScanServer())
            {
                foreach (var f in files)
                {
                    // Do it
                    _progress.Current++;
                    // Passing null shell arguments marks a top-level file rather than a shell
                    // sub-plugin.
                    if (!ProcessVst2Plugin(f, null, null))
                    {
                        Log.WriteLine("Plugin scan cancelled");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Shell sub-plugins come back through this same method with a shell id, so each one gets
        /// its own cache key "file&gt;shellId" and its own cache check.
        /// </summary>
        bool ProcessVst2Plugin(FileInfo f, string shellId, string shellName)
        {
            // Work out the full path that we use to id the plugin
            string pathname = f.FullName;
            if (shellId != null)
                pathname += String.Format(">{0}", shellId);

            // See if this entry needs a re-scan
            PluginInfo pi;
            // For example, a cached time of 12:00:00 and a file time of 12:00:02 differ by 2
            // seconds, so the entry is reused. Multi entries are never reused, so shell containers
            // are always probed again to list their sub-plugins.
            if (_cacheMap.TryGetValue(pathname, out pi))
            {
                // Same date (allowing up to 3 seconds due to file system time variances)?  and not a container of multiple plugins? return it
                if (Math.Abs(f.LastWriteTimeUtc.Subtract(pi._dateTimeModified).TotalSeconds) < 3 && pi.Category != PluginCategory.Multi)
                {
                    // Add to results
                    _finalPluginList.Add(pi);
                    return true;
                }
            }


            // Report progress
            if (_callback != null)
            {
                if (shellName != null)
                    _progress.CurrentPlugin = String.Format("{0} ({1})", PluginUtils.StripShellId(pathname), shellName);
                else
                    _progress.CurrentPlugin = pathname;

                // A false return is passed back up through every caller and ends the whole scan.
                if (!_callback(_progress))
                    return false;
            }

            // New plugin or file has changed, scan it
            pi = new PluginInfo()
            {
                Path = pathname,
                Category = PluginCategory.NotFound,
                _dateTimeModified = f.LastWriteTimeUtc
            };

            // From here on a crash leaves this "not found" entry in the cache; with an unchanged
            // write time, a quick scan then reuses that entry instead of probing the file again.
            WillScanPlugin(pi);
            Dictionary<string, string> shells = null;
            try
            {
                // Scan the plugin in another process to protect this process from crashes, etc...
                Log.Write(LogLevel.Debug, "Scanning plugin: {0}", pathname);
                // If the server reports an error or throws, pi keeps the NotFound category and is
                // still cached below.
                var t = _vst2ObvolioScanServer.Scan(pathname);

                // Populate the plugin info
                pi.Name = shellName ?? System.IO.Path.GetFileNameWithoutExtension(f.FullName);
                if (t.error == null)
                {
                    pi.Category = t.Category;
                    pi.Product = t.product;
                    pi.Version = t.version;
                    pi.Vendor = t.vendor;
                    pi.Id = t.id;
                    pi.Technology = "VST2" + (t.synthEdit ? " + SynthEdit" : "");
                    var capabilities = new List<string>();
                    // The capabilities string for a stereo plugin with MIDI input might read "2/2,
                    // MIDI In, 32 and 64-bit audio".
                    capabilities.Add(String.Format("{0}/{1}", t.numInputs, t.numOutputs));
                    if (t.wantsMidi)
                        capabilities.Add("MIDI In");
                    if (t.sendsMidi)
                        capabilities.Add("MIDI Out");
                    if (t.audio64)
                        capabilities.Add("32 and 64-bit audio");
                    else
                        capabilities.Add("32 - bit audio only");
                    pi.Capabilities = String.Join(", ", capabilities);
                    pi.Platform = t.platform;
                    // Shells are only enumerated after a successful probe.
                    shells = t.shells;
                }
            }
            catch (Exception x)
            {
                Log.Exception("Error during plugin scan", x);
            }

            // Cache the result
            DidScanPlugin(pi);

            // Enumerate shell plugins
            if (shells != null)
            {
                // Each sub-plugin goes through the cache check, so unchanged sub-plugins are
                // reused even though their container was probed again.
                _progress.ShellCount = shells.Count;
                int n = 0;
                foreach (var i in shells)
                {
                    // Do shell plugin as well...
                    _progress.ShellCurrent = n++;
                    // A cancel inside the shell loop stops the whole scan, not just this shell.
                    if (!ProcessVst2Plugin(f, i.Key, i.Value))
                        return false;
                }

                // Clear the "shell" progress info.
                _progress.ShellCount = 0;
                _progress.ShellCurrent = 0;
            }

            return true;
        }

        /// <summary>
        /// Writes at _appendPos without moving it, so the next DidScanPlugin overwrites this
        /// provisional entry.
        /// </summary>
        private void WillScanPlugin(PluginInfo pi)
        {
            // Write the provisional entry to the cache so that if 
            // a crash happens while scanning, we get a zombie entry
            // in the cache flagged with category "not found" so we know 
            // not to scan it
            _cacheMap[pi.Path] = pi;

            // The writer was flushed after every earlier write, so moving the file position here
            // does not strand buffered text.
            _cacheFile.Seek(_appendPos, SeekOrigin.Begin);
            _cacheStream.Write(Json.Format(pi));
            _cacheStream.WriteLine(",");
            _cacheStream.WriteLine("]");
            _cacheStream.Flush();
            _cacheFile.Flush();
        }

        /// <summary>
        /// Moves _appendPos past the new entry, which commits it. Multi and NotFound entries are
        /// cached but left out of the results.
        /// </summary>
        private void DidScanPlugin(PluginInfo pi)
        {
            // Store in master list
            if (pi.Category != PluginCategory.Multi && pi.Category != PluginCategory.NotFound)
                _finalPluginList.Add(pi);

            // Write new entry to the cache
            _cacheFile.Seek(_appendPos, SeekOrigin.Begin);
            _cacheStream.Write(Json.Format(pi));
            _cacheStream.WriteLine(",");
            _cacheStream.Flush();

            // Taken after the flush, so it points just past the "," line and before the closing
            // bracket.
            _appendPos = _cacheFile.Position;
            _cacheStream.WriteLine("]");
            _cacheStream.Flush();
            _cacheFile.Flush();
        }

        bool ProcessVst3Plugins(List<FileInfo> files)
        {
            Log.WriteLine("Processing {0} VST 3 plugins", files.Count);
            foreach (var f in files)
            {
                // Report progress
                _progress.Current++;
                // Current is zero-based, so the log shows a one-based file number.
                Log.WriteLine("Processing discovered plugin file #{0} - {1}", _progress.Current + 1, f.FullName);

                if (!ProcessVst3Plugin(f))
                {
                    Log.WriteLine("Plugin scan cancelled");
                    return false;
                }
            }

            return true;
        }

        bool ProcessVst3Plugin(FileInfo f)
        {
            // See if this entry needs a re-scan
            PluginInfo pi;
            // The lookup finds the container entry under the bare file path. On a hit, every
            // cached entry belonging to that file with a matching time is added; the Multi filter
            // leaves the container itself out.
            if (_cacheMap.TryGetValue(f.FullName, out pi))
            {
                // Same date (allowing up to 3 seconds due to file system time variances)? return the cached entries
                if (Math.Abs(f.LastWriteTimeUtc.Subtract(pi._dateTimeModified).TotalSeconds) < 3)
                {
                    // Add to results
                    _finalPluginList.AddRange(_cacheList.Where(x => PluginUtils.StripShellId(x.Path) == f.FullName 
                        && x.Category != PluginCategory.Multi 
                        && Math.Abs(f.LastWriteTimeUtc.Subtract(x._dateTimeModified).TotalSeconds) < 3));
                    return true;
                }
            }


            // Report progress
            if (_callback != null)
            {
                // Progress is reported only for files that are actually probed; cache hits return
                // before this point.
                _progress.CurrentPlugin = f.FullName;

                if (!_callback(_progress))
                    return false;
            }

            // New plugin or file has changed, scan it
            pi = new PluginInfo()
            {
                Path = f.FullName,
                Category = PluginCategory.NotFound,
                _dateTimeModified = f.LastWriteTimeUtc
            };

            // As with VST 2, a crash during enumeration leaves this "not found" container entry in
            // the cache.
            WillScanPlugin(pi);
            try
            {
                // Scanned in-process, on the calling thread.
                PluginUtils.EnumerateVst3PluginClasses(f.FullName, (info) =>
                {
                    // Split the category string
                    var categories = info.category.Split('|').ToList();

                    // Work out plugin category
                    PluginCategory category = PluginCategory.None;
                    if (categories.Contains("Surround"))
                        category = PluginCategory.Surround;
                    else if (categories.Contains("Mastering"))
                        category = PluginCategory.Mastering;
                    else if (categories.Contains("Generator"))
                        category = PluginCategory.Source;
                    else if (categories.Contains("Restoration"))
                        category = PluginCategory.Source;
                    else if (categories.Contains("Fx"))
                        category = PluginCategory.Fx;
                    else if (categories.Contains("Instrument"))
                        category = PluginCategory.Instrument;
                    else if (categories.Contains("Analyzer"))
                        category = PluginCategory.Analyzer;
                    else if (categories.Contains("Spatial"))
                        category = PluginCategory.Spatial;

                    // Write a entry for it
                    var c = new PluginInfo()
                    {
                        Path = f.FullName + ">" + info.cid.ToString(),
                        Id = info.cid.ToString(),
                        Name = info.name,
                        Vendor = info.vendor,
                        Version = info.version,
                        _dateTimeModified = f.LastWriteTimeUtc,
                        Capabilities = String.Join(", ", categories),
                        Category = category,
                        Platform = System.Environment.Is64BitProcess ? "x64" : "x86",
                        Technology = "VST3"
                    };
                    // The class entry is committed, then the container's provisional entry is
                    // written again after it, so a crash partway through still leaves a marker for
                    // the file.
                    DidScanPlugin(c);
                    WillScanPlugin(pi);
                });

                // Reached only if enumeration finishes without throwing; the container is then
                // cached as Multi and kept out of the results.
                pi.Category = PluginCategory.Multi;
            }
            catch (Exception x)
            {
                Log.Exception("Error during plugin scan", x);
            }

            // Returns true even when the probe failed; only a callback can cancel the scan.
            DidScanPlugin(pi);

            return true;
        }


        /// <summary>
        /// Legacy entry point into plugin scan engine
        /// </summary>
        public static List<PluginInfo> Scan(string databaseFile, string path, bool quick, Func<ScanProgress, bool> callback)
        {
            // A new scanner for each call means no cache or result state carries over from an
            // earlier scan.
            var scanner = new PluginScanner();
            return scanner.Run(databaseFile, path, quick, callback);
        }


        /// <summary>
        /// Builds an entry from a loaded plugin host instead of a scan; the name is the file name
        /// with the shell suffix stripped, category, vendor and product are filled only for VST
        /// 2.x, and the modification time is not set.
        /// </summary>
        public static PluginInfo CreatePluginInfo(PluginHost plugin)
        {
            var pi = new PluginInfo();

            pi.Path = plugin.Path;
            pi.Id = plugin.PluginID;
            pi.Name = Path.GetFileNameWithoutExtension(PluginUtils.StripShellId(pi.Path));
            if (plugin.Technology == PluginTechnology.Vst2x)
            {
                var vst2info = plugin.GetVst2Info();
                pi.Category = vst2info.category;
                pi.Vendor = vst2info.vendor;
                pi.Product = vst2info.product;
            }

            return pi;
        }
    }

    /// <summary>
    /// The JSON reply the scan server returns for one path; a non-null error means the probe
    /// failed, and the other fields are not copied.
    /// </summary>
    public class Vst2PluginInfo
    {
        [Json("id")] public string id;
        [Json("name")] public string name;
        [Json("vendor")] public string vendor;
        [Json("product")] public string product;
        [Json("version")] public string version;
        [Json("error")] public string error;
        [Json("numInputs")] public int numInputs;
        [Json("numOutputs")] public int numOutputs;
        [Json("wantsMidi")] public bool wantsMidi;
        [Json("sendsMidi")] public bool sendsMidi;
        [Json("category")] public int _category;
        [Json("platform")] public string platform;
        [Json("audio64")] public bool audio64;
        [Json("synthEdit")] public bool synthEdit;
        [Json("shells")] public Dictionary<string, string> shells;

        /// <summary>
        /// Casts the raw integer from the reply to the enum without checking its range.
        /// </summary>
        public PluginCategory Category { get { return (PluginCategory)_category; } }
    }

    /// <summary>
    /// Simple helper class for managing an instantiation of the ObvolioScanServer
    /// process for examining plugins without crashing the main process
    /// </summary>
    class Vst2PluginScanServer : IDisposable
    {
        /// <summary>
        /// No process is started here; Scan starts one on first use.
        /// </summary>
        public Vst2PluginScanServer()
        {
        }

        /// <summary>
        /// Dropping the host and resetting the kind means the next Scan creates a new host for
        /// whatever platform it needs.
        /// </summary>
        public void Stop()
        {
            if (_host != null)
            {
                _host.Stop();
            }
            _host = null;
            _hostKind = PlatformKind.Unknown;
        }

        /// <summary>
        /// One request is one line holding the path, and the reply is one line of JSON.
        /// </summary>
        public Vst2PluginInfo Scan(string path)
        {
            // Work out the required server process type for this module
            string module = PluginUtils.StripShellId(path);
            var platformKind = CoreEngine.GetModulePlatform(module);
            // This throws before any process is touched; ProcessVst2Plugin catches it and caches
            // the file as not found.
            if (platformKind == PlatformKind.Unknown)
            {
                throw new InvalidOperationException("Unrecognized or unsupported plugin platform (check jBridge is installed)");
            }

            // Use a new scan process if the module needs a different platform
            bool recreateProcess = (platformKind != _hostKind);

            // WaveShell modules (without a shell id) always get a clean scan process
            if (module.ToLower().Contains("waveshell") && !path.Contains('>'))
                recreateProcess = true;
        
            if (recreateProcess)
            {
                // Stop the old scan host process
                if (_host != null)
                {
                    _host.Stop();
                }
                // Resetting the kind keeps a stopped host from being mistaken for a running
                // process of the right platform.
                _hostKind = PlatformKind.Unknown;
            }

            // Start server process if not already
            bool bNewProcess = false;
            if (_host == null || !_host.IsStarted)
            {
                // Create the host
                if (_host == null)
                {
                    _host = new ServerHost();
                }

                // Work out the host process path
                var scanServerEntry = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
                    String.Format("ObvolioScanServer.{0}.exe", platformKind == PlatformKind.x64 ? "x64" : "x86"));
                // Records which platform the running process serves, which drives the reuse
                // decision on the next call.
                _hostKind = platformKind;
                _host.Start(scanServerEntry);

                // Remove the legacy server ready string
                _host.Read();
                bNewProcess = true;
            }

            // Write the path
            try
            {
                _host.WriteLine(path);

                // Get response
                return Json.Parse<Vst2PluginInfo>(_host.Read());
            }
            catch (Exception x)
            {
                // Corrupted response, maybe a crash in the scan tool.  If we've got a server that's been going for a 
                // while, shut it down and try again with a new process
                Log.Exception("Error parsing plugin scanner response", x);
                // A process started in this call rethrows, which stops the retries. A
                // longer-running process is stopped and Scan is called once more; if that call
                // starts a new process, a second failure is rethrown.
                _host.Stop();
                if (bNewProcess)
                    throw;
                else
                {
                    Log.Exception("Exception thrown during plugin scan, retrying with clean scan server", x);
                    return Scan(path);
                }
            }
        }

        ServerHost _host;
        /// <summary>
        /// Unknown whenever no usable process is running.
        /// </summary>
        PlatformKind _hostKind;

        /// <summary>
        /// Stops the server process, so a using block ends the child process as well.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }

}
