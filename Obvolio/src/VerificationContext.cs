/*
 * Walks a set list and everything it reaches (songs, racks hosted by file or embedded, routes,
 * plugins, media players and bindings) and writes an HTML report of problems and usage listings.
 * Verify is the entry point. It verifies each song whose file exists, then works through a queue
 * of racks found via rack hosts, then writes the usage tabs and a deduplicated missing-file list.
 * While this runs, a stack holds the rack being verified, and that stack gives usage names and
 * state enumeration their context. Object and state context fields are saved and restored around
 * nested calls. Racks loaded during the run are cached, and Close, called as Verify finishes,
 * unloads embedded racks and drops the cache.
 */
using Obvolio.Core;
using Obvolio.Plugins;
using Obvolio.Racks;
using Obvolio.SetLists;
using Obvolio.Triggers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obvolio
{
    /// <summary>
    /// Holds all state for one verification run: the report writer, the rack stack, load caches,
    /// the verification queue and usage tables. Report and AnyErrors expose the outcome once Verify
    /// returns.
    /// </summary>
    public class VerificationContext
    {
        // Info about each unique plugin used by the set list
        class PluginUsageInfo
        {
            public PluginUsageInfo(PluginInfo plugin)
            {
                _plugin = plugin;
            }

            public void Add(string usedBy)
            {
                _usage.Add(usedBy);
            }

            public PluginInfo Plugin => _plugin;
            /// <summary>
            /// Gets one entry per plugin object found, duplicates kept, so Usage.Count is the "xN"
            /// figure in the report. A rack that uses the same plugin twice appears twice.
            /// </summary>
            public List<string> Usage => _usage;

            PluginInfo _plugin;
            List<string> _usage = new List<string>();
        }

        // Info about each unique unknown plugin used by the set list
        class UnknownPluginUsageInfo
        {
            public UnknownPluginUsageInfo(string plugin)
            {
                _plugin = plugin;
            }

            public void Add(string usedBy)
            {
                _usage.Add(usedBy);
            }

            public string Plugin => _plugin;
            /// <summary>
            /// Grows the same way as the located-plugin list, one entry per plugin object whose
            /// path could not be resolved to a PluginInfo.
            /// </summary>
            public List<string> Usage => _usage;

            string _plugin;
            List<string> _usage = new List<string>();
        }


        // Info about each unique media file used by the set list
        class MediaFileUsageInfo
        {
            public MediaFileUsageInfo(string mediaFile)
            {
                _mediaFile = mediaFile;
            }

            public void Add(string usedBy)
            {
                _usage.Add(usedBy);
            }

            /// <summary>
            /// Set only when VerifyMediaPlayer first creates the entry; later uses of the same path
            /// don't change it.
            /// </summary>
            public bool Missing
            {
                get;
                set;
            }

            public string MediaFile => _mediaFile;
            public List<string> Usage => _usage;

            string _mediaFile;
            List<string> _usage = new List<string>();
        }

        // Info about each unique rack file used by the set list
        class RackUsageInfo
        {
            public RackUsageInfo(string rack)
            {
                _rack = rack;
            }

            public void Add(string usedBy)
            {
                _usage.Add(usedBy);
            }

            /// <summary>
            /// Taken from the CheckFileExists result when VerifyRackHost first meets this rack
            /// file.
            /// </summary>
            public bool Missing
            {
                get;
                set;
            }

            public string Rack => _rack;
            /// <summary>
            /// Holds song file names rather than the full rack chain, because only hosts owned by a
            /// Song record usage here.
            /// </summary>
            public List<string> Usage => _usage;

            string _rack;
            List<string> _usage = new List<string>();
        }

        /// <summary>
        /// The single report writer; every section this instance opens, including those of nested
        /// racks, goes into it.
        /// </summary>
        public VerificationContext()
        {
            _report = new HtmlReportWriter();
        }

        public HtmlReportWriter Report => _report;

        /// <summary>
        /// The outer "setlist" section is opened before the try block and closed in the finally
        /// block, after Close, so it is ended even if verification throws.
        /// </summary>
        public void Verify(SetList setList)
        {
            _report.StartSection(string.Format("Set List {0}", Path.GetFileNameWithoutExtension(setList.FileName)), "setlist");
            try
            {
                _report.StartSection("Songs", "songsAndRacks");

                // Verify each entry
                foreach (var song in setList.Entries.OfType<SetListSong>())
                {
                    // Only SetListSong entries are verified and other entry kinds are ignored. A
                    // missing song file is logged and recorded by CheckFileExists, then skipped.
                    if (CheckFileExists(song.SongFile))
                        VerifySong(song.SongFile);
                }

                _report.EndSection(true);


                // Verify any embedded racks
                if (_racksPendingVerification.Count > 0)
                {
                    _report.StartSection("Racks", "songsAndRacks");

                    // The indexed loop lets the queue grow during iteration: verifying a rack can
                    // reach VerifyRackHost, which appends further racks, and the loop reads Count
                    // afresh each pass. Example: a song hosts A and A hosts B, so the list is [A];
                    // verifying A appends B, and i=1 then verifies B. A foreach would throw on the
                    // modification.
                    for (int i = 0; i < _racksPendingVerification.Count; i++)
                    {
                        VerifyRack(_racksPendingVerification[i]);
                    }

                    _report.EndSection(true);
                }


                _report.StartSection("Usage Information", "songsAndRacks");


                // List rack files
                if (_rackUsageInfo.Any())
                {
                    _report.StartSection("Racks", "mainTab");

                    // Sorted by full path so the listing does not depend on the order in which
                    // racks were visited.
                    foreach (var rf in _rackUsageInfo.Keys.OrderBy(x => x))
                    {
                        var info = _rackUsageInfo[rf];

                        // Builds a heading such as "Drums x3 (missing)" for a rack file used by
                        // three song hosts and absent on disk.
                        _report.StartSection(string.Format("{0} x{1}{2}", Path.GetFileNameWithoutExtension(rf), info.Usage.Count, info.Missing ? " (missing)" : ""), "object");
                        if (info.Missing)
                            _report.SetError();
                        _report.Write("{0}\n", rf);

                        _report.Write("\nUsed by:\n");
                        foreach (var u in info.Usage)
                        {
                            _report.Write(u);
                            _report.Write("\n");
                        }
                        _report.EndSection(false);
                    }

                    _report.EndSection(false);
                }


                // List plugins
                if (_pluginUsageInfo.Any())
                {
                    _report.StartSection("Plugins", "mainTab");

                    // Sorted by plugin display name. Entries are keyed by PluginInfo, so two
                    // installed plugins can share a name and still be listed separately.
                    foreach (var p in _pluginUsageInfo.Keys.OrderBy(x => x.Name))
                    {
                        var info = _pluginUsageInfo[p];

                        _report.StartSection(string.Format("{0} ({1}, {2}) x{3}", info.Plugin.Name, info.Plugin.Platform, info.Plugin.Technology, info.Usage.Count), "object");
                        _report.Write("{0}\n", info.Plugin.Vendor);
                        _report.Write("{0}\n", info.Plugin.Path);
                        _report.Write("{0}\n", info.Plugin.DisplayCaps);

                        _report.Write("\nUsed by:\n");
                        foreach (var u in info.Usage)
                        {
                            _report.Write(u);
                            _report.Write("\n");
                        }
                        _report.EndSection(false);
                    }

                    _report.EndSection(false);
                }


                // Listed unknown plugins
                if (_unknownPluginUsageInfo.Any())
                {
                    _report.StartSection("Unknown Plugins", "mainTab");

                    // Flags both the tab and each entry beneath it, because every plugin listed
                    // here failed to resolve to a PluginInfo.
                    _report.SetError();

                    foreach (var p in _unknownPluginUsageInfo.Keys.OrderBy(x => x))
                    {
                        var info = _unknownPluginUsageInfo[p];

                        _report.StartSection(string.Format("{0} x{1}", info.Plugin, info.Usage.Count), "object");
                        _report.SetError();

                        _report.Write("\nUsed by:\n");
                        foreach (var u in info.Usage)
                        {
                            _report.Write(u);
                            _report.Write("\n");
                        }
                        _report.EndSection(false);
                    }

                    _report.EndSection(false);
                }


                // Media files
                if (_mediaFileUsageInfo.Any())
                {
                    _report.StartSection("Media Files", "mainTab");

                    foreach (var mf in _mediaFileUsageInfo.Keys.OrderBy(x => x))
                    {
                        var info = _mediaFileUsageInfo[mf];

                        _report.StartSection(string.Format("{0} x{1}{2}", Path.GetFileNameWithoutExtension(mf), info.Usage.Count, info.Missing ? " (missing)" : ""), "object");

                        if (info.Missing)
                            _report.SetError();
                        _report.Write("{0}\n", mf);

                        _report.Write("\nUsed by:\n");
                        foreach (var u in info.Usage)
                        {
                            _report.Write(u);
                            _report.Write("\n");
                        }
                        _report.EndSection(false);
                    }

                    _report.EndSection(false);
                }

                // Closes the "Usage Information" section opened before the listings.
                _report.EndSection(false);




                // Missing files
                if (_missingFiles.Count > 0)
                {
                    // _missingFiles keeps one entry per failed check, so Distinct collapses
                    // repeats before sorting. These messages carry no state prefix, since no state
                    // enumeration is running at this point.
                    _report.StartSection("Missing Files", "songsAndRacks");
                    _report.SetError();
                    foreach (var f in _missingFiles.Distinct().OrderBy(x => x))
                    {
                        LogError(f);
                    }
                    _report.EndSection(false);
                }
            }
            finally
            {
                // Close runs before the outer section ends, even after an exception, so racks
                // loaded into embedded hosts are unloaded and the load cache is emptied.
                Close();
                _report.EndSection(true);
            }
        }

        /// <summary>
        /// Stack.Peek throws InvalidOperationException on an empty stack, so this is usable only
        /// while VerifyRackBase has a rack pushed.
        /// </summary>
        RackBase currentRack => _rackStack.Peek();

        /// <summary>
        /// Becomes true on the first LogError and is never reset.
        /// </summary>
        public bool AnyErrors => _anyErrors;

        /// <summary>
        /// Besides writing the message, marks the current report section as an error. While
        /// EnumerateStates is running, it prefixes "[State name]: " so a failing state override can
        /// be told apart from a failing base setting.
        /// </summary>
        public void LogError(string fmt, params object[] args)
        {
            _anyErrors = true;
            _report.SetError();
            if (_contextState != null)
            {
                _report.Write("[State {0}]: ", _contextState.Name);
            }
            _report.Write(fmt, args);
            _report.Write("\n");
        }


        /// <summary>
        /// Each failure appends the path, duplicates included, and Verify dedupes them for the
        /// summary. The false result lets callers skip loading the file.
        /// </summary>
        public bool CheckFileExists(string filename)
        {
            if (File.Exists(filename))
                return true;

            _missingFiles.Add(filename);
            LogError(Translation.T("'{0}' - not found"), filename);
            return false;
        }


        /// <summary>
        /// Load has already logged any failure, so a null result just ends the check.
        /// </summary>
        public void VerifySong(string filename)
        {
            var song = Load<Song>(filename);
            if (song == null)
                return;

            VerifySong(song);
        }

        public void VerifySong(Song song)
        {
            // Makes a song verified only once even if several set list entries name it. This
            // relies on Load handing back the instance it already has for a file.
            if (_verifiedRacks.Contains(song))
                return;

            _verifiedRacks.Add(song);

            VerifyRackBase(song);
        }

        /// <summary>
        /// Applies the same guard as for songs, so a rack file shared by several hosts is checked
        /// at most once.
        /// </summary>
        public void VerifyRack(Rack rack)
        {
            if (_verifiedRacks.Contains(rack))
                return;

            _verifiedRacks.Add(rack);

            VerifyRackBase(rack);
        }

        public void VerifyRackBase(RackBase rb)
        {
            // Pushed first so CurrentUsageName, currentRack and EnumerateStates refer to this rack
            // while its objects and bindings are verified; the rack is popped in the finally
            // block.
            _rackStack.Push(rb);

            // Inherit the rack base environment from the application
            var oldRackBaseEnvironment = rb.Environment;
            // A rack without an environment borrows the application's for the duration. Its
            // original value, null or not, is put back in the finally block.
            if (rb.Environment == null)
            {
                rb.Environment = ObvolioApp.Instance.Environment;
            }

            // Load any rack hosts
            var lrh = new Dictionary<RackHost, Rack>();
            // Only hosts with no rack attached are loaded. A file-backed host whose file is
            // missing is skipped here; VerifyRackHost reports it later.
            foreach (var rh in rb.Objects.OfType<RackHost>().Where(x => x.Rack == null))
            {
                if (!string.IsNullOrEmpty(rh.RackFile))
                {
                    if (File.Exists(rh.RackFile))
                    {
                        var r = Load<Rack>(rh.RackFile);
                        // Attached only for inspection and remembered in lrh, so the finally block
                        // can detach it once this rack is finished.
                        rh.SetRackForInspectionOnly(r);
                        lrh.Add(rh, r);
                    }
                }
                else
                {
                    // Embedded racks loaded here are not detached in the finally block. They stay
                    // loaded until Close, which Verify calls after the queued racks have been
                    // verified.
                    rh.LoadRack();
                    _loadedEmbeddedRacks.Add(rh);
                }
            }

            // Embedded racks have no file name, so their heading falls back to "Embedded Rack
            // '<display name>'".
            _report.StartSection(string.IsNullOrEmpty(rb.FileName) ? string.Format("Embedded Rack '{0}'", rb.DisplayName) : Path.GetFileNameWithoutExtension(rb.FileName), "songOrRack");
            try
            {
                _report.StartSection("Routing", "mainTab");

                // Verify objects
                foreach (var o in rb.Objects)
                {
                    VerifyObject(o);
                }

                _report.EndSection(false);


                // Verify bindings
                if (rb.Bindings.AllBindings.Count() > 0)
                {
                    _report.StartSection("Bindings", "mainTab");
                    // Snapshots the bindings so each gets its position, shown one-based: the first
                    // binding's heading is "Binding #1".
                    var bl = rb.Bindings.AllBindings.ToList();
                    for (int i = 0; i < bl.Count; i++)
                    {
                        VerifyBinding(bl[i], i);
                    }
                    _report.EndSection(false);
                }

                // Show error if the rack has any triggers that couldn't be mapped to a binding
                if (rb.TriggerConversionError)
                {
                    _report.StartSection("Triggers", "mainTab");
                    LogError("One or more triggers couldn't be correctly mapped to a binding because it has a state behaviour of 'Event' which isn't supported by the new bindings mechanism. See {0} for more information.", Trigger.InfoUrl);
                    _report.EndSection(false);
                }
            }
            finally
            {
                // Cleanup mirrors setup: close the rack section, pop the stack, restore the
                // environment, then detach the racks loaded from files.
                _report.EndSection(false);
                _rackStack.Pop();

                // Restore the rack base environment
                rb.Environment = oldRackBaseEnvironment;

                // Unload any rack hosts that were loaded
                foreach (var kv in lrh)
                {
                    kv.Key.SetRackForInspectionOnly(null);
                }
            }
        }

        public void VerifyObject(RoutableObject o)
        {
            // Saved and restored in the finally block so a nested verification leaves the outer
            // object in place.
            var oldContextObject = _contextObject;
            _contextObject = o;

            _report.StartSection(o.Name, "object");
            try
            {
                // Verify routes
                foreach (var r in o.Routes)
                {
                    VerifyRoute(r);
                }

                // Object specific verification
                switch (o.Kind)
                {
                    // Object kinds not listed in this switch only get the route checks above.
                    case RoutableObjectKind.MediaPlayer:
                        VerifyMediaPlayer(o as MediaPlayer);
                        break;

                    case RoutableObjectKind.Plugin:
                        VerifyPlugin(o as Plugin);
                        break;

                    case RoutableObjectKind.RackHost:
                        VerifyRackHost(o as RackHost);
                        break;
                }
            }
            finally
            {
                _contextObject = oldContextObject;
                _report.EndSection(false);
            }
        }

        /// <summary>
        /// Calls cb once per state of the rack on top of the stack, with _contextState set so
        /// LogError prefixes messages with that state's name. The previous value is restored even
        /// if cb throws. Without LiveSwitching, nothing runs.
        /// </summary>
        void EnumerateStates(Action<State> cb)
        {
            // States are a bit pointless in community mode any more
            if (!Edition.Has(Feature.LiveSwitching))
                return;

            if (currentRack == null)
                return;

            var oldContextState = _contextState;
            try
            {
                // Evaluate the state
                foreach (var s in currentRack.States)
                {
                    // Set state context
                    _contextState = s;

                    // Invoke callback
                    cb(s);
                }
            }
            finally
            {
                _contextState = oldContextState;
            }
        }

        public void VerifyRoute(Route r)
        {
            // Base route settings are checked only for enabled routes. The state overrides below
            // are examined for disabled routes too, but only if flag 1 is set.
            if (r.Enabled)
            {
                if (r is AudioRoute)
                {
                    // Check the source port exists
                    if (r.Owner.ResolveAudioSource(r.SourcePort) == null)
                        LogError("Route error - unknown source audio port '{0}'", r.SourcePort);
                }
                else
                {
                    // Check the source port exists
                    if (r.Owner.ResolveMidiSource(r.SourcePort) == null)
                        LogError("Route error - unknown source MIDI port '{0}'", r.SourcePort);
                }

                // Check the target if it isn't None
                if (!string.IsNullOrEmpty(r.TargetName) && r.TargetKind != RoutableObjectKind.None)
                {
                    var tgt = r.Owner.Owner.FindObject(r.TargetKind, r.TargetName);
                    if (tgt == null)
                    {
                        LogError("Route error - unknown target object '{0}.{1}'", r.TargetKind.ToString(), r.TargetName);
                        // This return also skips the state override checks further down for this
                        // route.
                        return;
                    }

                    if (r is AudioRoute)
                    {
                        if (tgt.ResolveAudioTarget(r.TargetPort) == null)
                            LogError("Route error - unknown target audio port '{0}' on '{1}", r.TargetPort, tgt.Name);
                    }
                    else
                    {
                        if (tgt.ResolveMidiTarget(r.TargetPort) == null)
                            LogError("Route error - unknown target MIDI port '{0}' on '{1}'", r.TargetPort, tgt.Name);
                    }
                }
            }

            // Check override state
            var sm = r.StateManager;
            // Any route that is not a MidiRoute goes to the else branch, which casts its saved
            // states to AudioRoute.SavedState.
            if (r is MidiRoute)
            {
                // Verify states...
                EnumerateStates(s =>
                {
                    // A null state means there is no override for this state, so there is nothing
                    // to check.
                    var state = (MidiRoute.SavedState)sm.GetState(s.id);
                    if (state == null)
                        return;

                    // A disabled route's overrides are checked only when behaviour flag 1 is set,
                    // and a disabled override is never checked. Further down, flag 2 gates the
                    // source port check and flag 4 the target check.
                    if (!r.Enabled && !sm.GetBehaviour(1L))
                        return;
                    if (!state.Enabled)
                        return;

                    if (sm.GetBehaviour(2L))
                    {
                        // Check the source port exists
                        if (r.Owner.ResolveMidiSource(state.SourcePort) == null)
                            LogError("Route error - unknown source MIDI port '{0}'", state.SourcePort);
                    }

                    // Check the target object and port exist
                    if (sm.GetBehaviour(4L))
                    {
                        var tgt = r.Owner.Owner.FindObject(state.TargetKind, state.TargetName);
                        if (tgt == null)
                        {
                            LogError("Route error - unknown target object '{0}.{1}'", state.TargetKind.ToString(), state.TargetName);
                            // This return only leaves the callback for the current state; the
                            // remaining states are still checked.
                            return;
                        }

                        if (tgt.ResolveMidiTarget(state.TargetPort) == null)
                            LogError("Route error - unknown target MIDI port '{0}' on '{1}'", state.TargetPort, tgt.Name);
                    }
                });
            }
            else
            {
                // Verify states...
                EnumerateStates(s =>
                {
                    // Mirrors the MIDI branch, using the audio source and target resolvers
                    // instead.
                    var state = (AudioRoute.SavedState)sm.GetState(s.id);
                    if (state == null)
                        return;

                    if (!r.Enabled && !sm.GetBehaviour(1L))
                        return;
                    if (!state.Enabled)
                        return;

                    if (sm.GetBehaviour(2L))
                    {
                        // Check the source port exists
                        if (r.Owner.ResolveAudioSource(state.SourcePort) == null)
                            LogError("Route error - unknown source audio port '{0}'", state.SourcePort);
                    }

                    // Check the target object and port exist
                    if (sm.GetBehaviour(4L))
                    {
                        var tgt = r.Owner.Owner.FindObject(state.TargetKind, state.TargetName);
                        if (tgt == null)
                        {
                            LogError("Route error - unknown target object '{0}.{1}'", state.TargetKind.ToString(), state.TargetName);
                            return;
                        }

                        if (tgt.ResolveAudioTarget(state.TargetPort) == null)
                            LogError("Route error - unknown target audio port '{0}' on '{1}'", state.TargetPort, tgt.Name);
                    }
                });
            }
        }


        /// <summary>
        /// The stack enumerates from the top, so the innermost rack comes first; a rack hosted in a
        /// song gives "Rack.obvolioRack → Song.obvolioSong". Racks without a file name use
        /// their display name.
        /// </summary>
        string CurrentUsageName
        {
            get
            {
                // An empty rack stack yields an empty string.
                var temp = new List<string>();
                foreach (var o in _rackStack)
                {
                    if (o.FileName == null)
                    {
                        temp.Add(o.DisplayName);
                    }
                    else
                    {
                        temp.Add(o.FileName);
                    }
                }
                return string.Join(" → ", temp);
            }
        }

        /// <summary>
        /// A plugin that LocatePlugin resolves is keyed by the returned PluginInfo, so instances
        /// pointing at the same installed plugin share one entry. If PluginId is null, LocatePlugin
        /// is unset or nothing is found, the stored PluginPath string is the key, and the plugin is
        /// listed under Unknown Plugins.
        /// </summary>
        void RegisterPluginUsage(Plugin plugin)
        {
            if (plugin.PluginId != null && Plugin.LocatePlugin != null)
            {
                var pi = Plugin.LocatePlugin(plugin.PluginId, plugin.PluginPath);
                if (pi != null)
                {
                    if (!_pluginUsageInfo.TryGetValue(pi, out var info))
                    {
                        info = new PluginUsageInfo(pi);
                        _pluginUsageInfo.Add(pi, info);
                    }
                    info.Add(CurrentUsageName);
                    return;
                }
            }

            if (!_unknownPluginUsageInfo.TryGetValue(plugin.PluginPath, out var info2))
            {
                info2 = new UnknownPluginUsageInfo(plugin.PluginPath);
                _unknownPluginUsageInfo.Add(plugin.PluginPath, info2);
            }
            info2.Add(CurrentUsageName);
        }

        /// <summary>
        /// Usage is registered before the file check, so a plugin whose file is missing still
        /// appears in the usage listings.
        /// </summary>
        public void VerifyPlugin(Plugin plugin)
        {
            RegisterPluginUsage(plugin);

            // Check plugin file exists
            if (plugin.ResolvePluginLocation() == null)
                CheckFileExists(plugin.PluginPath);

        }

        /// <summary>
        /// Every file is checked on disk each time it is seen, so a missing file used by two
        /// players is logged twice in the rack sections. It appears once in Missing Files and once
        /// under Media Files.
        /// </summary>
        public void VerifyMediaPlayer(MediaPlayer mp)
        {
            foreach (var f in mp.Files)
            {
                var ok = CheckFileExists(f.FileName);

                // Uses the dictionary's default ordinal comparer, so paths differing only by
                // letter case become separate entries.
                if (!_mediaFileUsageInfo.TryGetValue(f.FileName, out var info))
                {
                    info = new MediaFileUsageInfo(f.FileName);
                    info.Missing = !ok;
                    _mediaFileUsageInfo.Add(f.FileName, info);
                }
                info.Add(CurrentUsageName);
            }
        }

        public void VerifyRackHost(RackHost rh)
        {
            Rack r;
            if (!string.IsNullOrEmpty(rh.RackFile))
            {
                // Check the rack file exists
                var ok = CheckFileExists(rh.RackFile);

                // Track rack usage
                if (rh.Owner is Song song)
                {
                    if (!_rackUsageInfo.TryGetValue(rh.RackFile, out var info))
                    {
                        info = new RackUsageInfo(rh.RackFile);
                        info.Missing = !ok;
                        _rackUsageInfo.Add(rh.RackFile, info);
                    }
                    info.Add(song.FileName);
                }

                // A missing rack file is neither loaded nor queued, so its states are not checked
                // either.
                if (!ok)
                    return;

                // Load returns the instance it already holds for a file, so the Contains check
                // below queues a shared rack once.
                r = Load<Rack>(rh.RackFile);
                if (r == null)
                    return;
            }
            else
            {
                // Get the embedded rack
                r = rh.Rack;
            }

            // Queue the rack for verification
            if (!_racksPendingVerification.Contains(r))
                _racksPendingVerification.Add(r);

            // If not song controlled, then ignore rack states
            if (!r.SongControlled)
                return;

            // States are a bit pointless in community mode any more
            if (!Edition.Has(Feature.LiveSwitching))
                return;

            // Check rack state exists
            if (!string.IsNullOrEmpty(rh.RackState))
            {
                // A non-empty rack state name must match a state in the hosted rack; an empty name
                // selects none and is not checked.
                if (r.FindState(rh.RackState) == null)
                {
                    LogError("rack state '{0}' doesn't exist in rack '{1}'", rh.RackState, r.DisplayName);
                }
            }

            // Also check rack state overrides
            var sm = rh.StateManager;
            // Flag 2 on the host's state manager gates checking the rack state selected in each
            // state override.
            if (sm.GetBehaviour(2L))
            {
                // Verify states...
                EnumerateStates(s =>
                {
                    // Each state of the hosting rack may override which hosted-rack state is
                    // selected. A null override or an empty selection is skipped.
                    var state = (RackHost.SavedState)sm.GetState(s.id);
                    if (state == null)
                        return;
                    if (!string.IsNullOrEmpty(state.SelectedState) && r.FindState(state.SelectedState) == null)
                    {
                        LogError("rack state '{0}' doesn't exist in rack '{1}'", state.SelectedState, r.DisplayName);
                    }
                });
            }
        }

        /// <summary>
        /// index is the binding's zero-based position in AllBindings and is used only for the
        /// heading. Without ControlSurfaceBindings, no section is written.
        /// </summary>
        public void VerifyBinding(Binding b, int index)
        {
            // Bindings are only checked when the edition supports them
            if (!Edition.Has(Feature.ControlSurfaceBindings))
                return;

            var oldContextObject = _contextObject;
            _contextObject = b;

            _report.StartSection(string.Format("Binding #{0}", index + 1), "object");
            try
            {
                // Source and target are checked only for enabled bindings, and only when named; an
                // empty name means unset.
                if (b.Enabled)
                {
                    // Check source exists
                    if (!string.IsNullOrEmpty(b.SourceObject) && b.ResolveSource() == null)
                    {
                        LogError("unknown binding source '{0}'", b.SourceObject);
                    }

                    // Check target exists
                    if (!string.IsNullOrEmpty(b.TargetObject) && b.ResolveTarget() == null)
                    {
                        LogError("unknown binding target '{0}'", b.TargetObject);
                    }
                }

                // States are a bit pointless in community mode any more
                if (Edition.Has(Feature.LiveSwitching))
                { 
                    // Also check state overrides for target
                    var sm = b.StateManager;
                    // Flag 8 gates the per-state target checks. Inside them, flag 1 lets a
                    // disabled binding's overrides be checked, as with routes.
                    if (sm.GetBehaviour(8L))
                    {
                        // Verify states...
                        EnumerateStates(s =>
                        {
                            var state = (Binding.SavedState)sm.GetState(s.id);
                            if (state == null)
                                return;

                            if (!b.Enabled && !sm.GetBehaviour(1L))
                                return;
                            if (!state.Enabled)
                                return;

                            if (!string.IsNullOrEmpty(state.TargetObject) && b.ResolveTarget(state.TargetObject) == null)
                            {
                                LogError("unknown binding target '{0}'", state.TargetObject);
                            }
                        });
                    }
                }
            }
            finally
            {
                _report.EndSection(false);
                _contextObject = oldContextObject;
            }
        }

        /// <summary>
        /// Verify calls this in its finally block. It unloads every embedded rack that
        /// VerifyRackBase loaded and empties the load cache, so a later Load will not reuse those
        /// instances.
        /// </summary>
        public void Close()
        {
            // Unload embedded racks
            foreach (var r in _loadedEmbeddedRacks)
            {
                r.UnloadRack();
            }
            _loadedRacks.Clear();
        }

        /// <summary>
        /// Looks in three places in turn: the application's RackManager, then racks this context
        /// loaded (matched with RackManager.IsSameFile), then a new T read from disk and cached.
        /// Any exception is written to the app log and the report, and null is returned. That
        /// includes the cast failing when a cached rack of another type matches.
        /// </summary>
        public T Load<T>(string filename) where T : RackBase, new()
        {
            try
            {
                var r = ObvolioApp.Instance.RackManager.Get<T>(filename);
                if (r != null)
                    return r;

                r = (T)_loadedRacks.FirstOrDefault(x => RackManager.IsSameFile(x.FileName, filename));
                if (r != null)
                    return r;

                r = new T();
                r.Load(filename);
                // FileName is set after Load so the cache lookup and usage names see the path that
                // was passed in.
                r.FileName = filename;

                _loadedRacks.Add(r);

                return r;
            }
            catch (Exception x)
            {
                Log.Exception("Failed to load '" + filename + "'", x);
                LogError("Failed to load '{0}' - {1}", filename, x.Message);
                return null;
            }
        }

        HtmlReportWriter _report;
        /// <summary>
        /// The object or binding being verified, swapped in and restored by VerifyObject and
        /// VerifyBinding.
        /// </summary>
        object _contextObject;
        /// <summary>
        /// Set only inside EnumerateStates' loop and otherwise back to its earlier value; while it
        /// is non-null, LogError adds the state prefix.
        /// </summary>
        State _contextState;
        /// <summary>
        /// The top of this stack is the rack being verified; racks beneath it are the ones that led
        /// here.
        /// </summary>
        Stack<RackBase> _rackStack = new Stack<RackBase>();
        List<RackBase> _loadedRacks = new List<RackBase>();
        /// <summary>
        /// A queue appended to by VerifyRackHost and worked through by index in Verify; Contains
        /// keeps each rack in it once.
        /// </summary>
        List<Rack> _racksPendingVerification = new List<Rack>();
        /// <summary>
        /// Hosts whose embedded rack VerifyRackBase loaded; Close unloads them.
        /// </summary>
        List<RackHost> _loadedEmbeddedRacks = new List<RackHost>();
        /// <summary>
        /// Songs and racks already verified, so each is walked at most once per run.
        /// </summary>
        HashSet<RackBase> _verifiedRacks = new HashSet<RackBase>();
        bool _anyErrors;
        /// <summary>
        /// May hold the same path several times; Verify applies Distinct when reporting.
        /// </summary>
        List<string> _missingFiles = new List<string>();
        Dictionary<PluginInfo, PluginUsageInfo> _pluginUsageInfo = new Dictionary<PluginInfo, PluginUsageInfo>();
        Dictionary<string, UnknownPluginUsageInfo> _unknownPluginUsageInfo = new Dictionary<string, UnknownPluginUsageInfo>();
        Dictionary<string, MediaFileUsageInfo> _mediaFileUsageInfo = new Dictionary<string, MediaFileUsageInfo>();
        Dictionary<string, RackUsageInfo> _rackUsageInfo = new Dictionary<string, RackUsageInfo>();
    }
}
