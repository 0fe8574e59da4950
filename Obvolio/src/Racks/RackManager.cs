/*
 * Tracks every loaded rack or song in one list, with two reference counts per entry. The loaded
 * count drives Open and Close. The activated count drives registration with the route manager and
 * the blocking of the rack. Load and LoadEmbeddedRack raise the loaded count, and Unload lowers
 * it, closing and dropping the entry at zero. Activate and Deactivate do the same for activation,
 * but expect the rack to be loaded already. File names are matched case-insensitively, and the
 * loaded count is published as the LoadedRackCount variable, with change notices whenever entries
 * are added or removed.
 */
using Obvolio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
    public class RackManager
    {
        // Constructor
        public RackManager(ObvolioApp application)
        {
            _application = application;

            // The variable's value is computed on demand. Each add or remove below calls
            // VariableChanged so listeners refresh.
            _application.Environment.VariableScope.Register("LoadedRackCount", () => _loadedRacks.Count.ToString());
        }

        // Handle a file rename
        public void FileRenamed(string oldName, string newName)
        {
            // Renames of files that are not loaded are ignored.
            var entry = FindByName(oldName);
            if (entry == null)
                return;

            entry.rack.FileName = newName;
            // For a Rack the cast yields null, and null is what gets passed.
            _application.OnSongNameChanged(entry.rack as Song);
        }

        // Is this song loaded
        public bool IsLoaded(string filename)
        {
            return FindByName(filename) != null;
        }

        // Find a rack in the internal collection
        private RackEntry FindByName(string filename)
        {
            // This is a linear search that returns the first entry whose file name matches,
            // ignoring case.
            foreach (var r in _loadedRacks)
            {
                if (IsSameFile(r.rack.FileName, filename))
                {
                    return r;
                }
            }
            return null;
        }

        // Get a loaded song (if it is loaded)
        public T Get<T>(string filename) where T : RackBase
        {
            var entry = FindByName(filename);
            if (entry == null)
                return null;

            // The exact runtime type must equal T unless T is RackBase. For example, Get<Song> on
            // a loaded Rack throws, while Get<RackBase> returns either kind.
            if (entry.rack.GetType() != typeof(T) && typeof(T) != typeof(RackBase))
                throw new InvalidOperationException($"The file '{filename}' is already loaded as a {(entry.rack.GetType() == typeof(Song) ? "Song" : "Rack")}");

            return entry.rack as T;
        }

        public T Load<T>(string filename, string templateFile, IRackOpener progress = null) where T : RackBase, new()
        {
            Log.WriteLine("Rack loading '{0}' (template:{1})", filename, templateFile);
            T result;
            using (Log.Indent())
            {
                RackEntry entry = null;
                if (filename != null)
                {
                    entry = FindByName(filename);
                    // Unlike Get, there is no RackBase exemption here: the loaded type must be
                    // exactly T.
                    if (entry != null && entry.rack.GetType() != typeof(T))
                        throw new InvalidOperationException($"The file '{filename}' is already loaded as a {(entry.rack.GetType() == typeof(Song) ? "Song" : "Rack")}");
                }

                if (entry == null)
                {
                    // Create the rack
                    entry = new RackEntry();
                    entry.rack = new T();

                    // Load
                    if (filename != null || templateFile != null)
                    {
                        Log.WriteLine("not found, loading...");
                        using (Log.Indent())
                        {
                            // A template, when given, is the content that gets loaded. FileName is
                            // then set to filename, which is null when only a template is passed,
                            // and such a rack cannot be found by name later.
                            entry.rack.Load(templateFile ?? filename);
                            entry.rack.FileName = filename;
                        }
                    }

                    // Save new rack immediately, so that subsequent load attempts find it
                    if (filename != null && templateFile != null)
                    {
                        // The file is written only when both a file name and a template are given.
                        entry.rack.Save(filename, true);
                    }

                    // Add to loaded racks
                    _loadedRacks.Add(entry);
                    _application.Environment.VariableScope.VariableChanged("LoadedRackCount");
                }

                // If this is the load count is zero, then need to open
                if (entry.loadedRefCount == 0)
                {
                    // The rack is opened only on its first reference. A supplied opener takes over
                    // the open step.
                    if (progress != null)
                        progress.OpenRack(entry.rack);
                    else
                        entry.rack.Open(_application.Environment, null);
                }

                // Increment load count
                entry.loadedRefCount += 1;
                // The count rises on every call, including for racks already loaded, so each Load
                // needs a matching Unload.
                Log.WriteLine("ref count {0}", entry.loadedRefCount);
                LogSummary();

                // Return the rack
                result = entry.rack as T;
            }
            Log.WriteLine("Rack loaded");
            return result;
        }

        public void LoadEmbeddedRack(Rack rack, IRackOpener progress = null)
        {
            Log.WriteLine("Embedded rack loading {0}", rack.DisplayName);

            using (Log.Indent())
            {
                // Embedded racks are matched by reference, not by file name.
                var entry = _loadedRacks.FirstOrDefault(x => x.rack == rack);
                if (entry == null)
                {

                    // Add to loaded racks
                    entry = new RackEntry();
                    entry.rack = rack;
                    _loadedRacks.Add(entry);
                    _application.Environment.VariableScope.VariableChanged("LoadedRackCount");
                }

                // If this is the load count is zero, then need to open
                if (entry.loadedRefCount == 0)
                {
                    if (progress != null)
                        progress.OpenRack(entry.rack);
                    else
                        entry.rack.Open(_application.Environment, null);
                }

                // Increment load count
                entry.loadedRefCount += 1;
                Log.WriteLine(" - ref count {0}", entry.loadedRefCount);
                LogSummary();
            }
            Log.WriteLine("Embedded rack loaded");
        }


        // Check that a rack's file can be loaded again
        public void RunRevertConfidenceCheck(RackBase rack)
        {
            // Racks without a file are skipped. Otherwise the file is loaded into a throwaway
            // instance of the same kind, and any exception from Load reaches the caller while the
            // loaded rack stays untouched.
            if (rack.FileName == null)
                return;

            RackBase temp;

            if (rack is Song)
                temp = new Song();
            else
                temp = new Rack();

            temp.Load(rack.FileName);
        }

        public void Revert(RackBase rack, IRackOpener progress = null)
        {
            // Check it's loaded
            if (rack == null || string.IsNullOrEmpty(rack.FileName))
                return;
            // The entry and both its counts stay in place. The rack is closed, reloaded from its
            // file and opened again, with IsReverting true throughout.
            var entry = _loadedRacks.SingleOrDefault(x => x.rack == rack);
            if (entry == null)
                return;

            Log.WriteLine("Reverting rack {0}", rack.DebugName);
            using (Log.Indent())
            {
                // Close the rack
                entry.rack.IsReverting = true;
                if (progress != null)
                    progress.CloseRack(entry.rack);
                else
                    entry.rack.Close();

                // Load the rack again
                entry.rack.OnWillRevert();
                try
                {
                    // A failed load is swallowed, and the rack is reopened in whatever state Load
                    // left it.
                    entry.rack.Load(rack.FileName);
                }
                catch
                {
                    // if the load fails, continue to open 
                }

                // Open the rack
                if (progress != null)
                    progress.OpenRack(entry.rack);
                else
                    entry.rack.Open(_application.Environment, null);

                entry.rack.IsReverting = false;
            }
        }

        public bool IsLastReference(RackBase rack)
        {
            // Single throws if the rack is not loaded.
            var entry = _loadedRacks.Single(x => x.rack == rack);
            return entry.loadedRefCount == 1;
        }

        // Unload a rack/song
        public void Unload(RackBase rack, IRackOpener progress = null)
        {
            if (rack == null)
                return;

            var entry = _loadedRacks.SingleOrDefault(x => x.rack == rack);
            if (entry == null)
                return;

            Log.WriteLine("Unloading rack {0}", rack.DebugName);
            using (Log.Indent())
            {
                // Decrement reference count
                entry.loadedRefCount--;
                Log.WriteLine("ref count {0}", entry.loadedRefCount);

                // While other references remain, the method returns here without closing the rack
                // or writing the final log line.
                if (entry.loadedRefCount != 0)
                    return;

                Log.WriteLine("unloading");

                // Remove from collection
                _loadedRacks.Remove(entry);
                _application.Environment.VariableScope.VariableChanged("LoadedRackCount");
                LogSummary();

                // Close the rack
                if (progress != null)
                    progress.CloseRack(entry.rack);
                else
                    entry.rack.Close();
            }
            Log.WriteLine("Rack unloaded");
        }

        public void Activate(RackBase rack)
        {
            // Single requires the rack to be loaded, and throws otherwise.
            var entry = _loadedRacks.Single(x => x.rack == rack);

            Log.WriteLine("Activating rack {0} - ref count {1}", rack.DebugName, entry.activatedRefCount + 1);

            // Increment the reference count
            using (Log.Indent())
            {
                entry.activatedRefCount++;

                // Activate
                if (entry.activatedRefCount == 1)
                {
                    // Unblock if necessary
                    if (entry.blocked)
                    {
                        entry.blocked = false;
                        // Resetting blockComplete lets the next deactivation to zero block the
                        // rack again.
                        entry.blockComplete = false;
                        ((IBlockable)rack).CancelBlock();
                    }

                    // Activate
                    Log.WriteLine("rack activating");
                    LogSummary();
                    entry.rack.OnWillActivate();
                    _application.RouteManager.Register(entry.rack);
                    entry.rack.OnDidActivate();
                    Log.WriteLine("rack activated");
                }
                else
                {
                    Log.WriteLine("rack already active");
                    LogSummary();
                }
            }

            Log.WriteLine("Rack activated");
        }

        public void Deactivate(RackBase rack, bool invokeWillDeactivate)
        {
            var entry = _loadedRacks.SingleOrDefault(x => x.rack == rack);
            if (entry == null)
                return;

            Log.WriteLine("Deactivating rack {0} - ref count {1}", rack.DebugName, entry.activatedRefCount - 1);

            // Decrement reference count
            using (Log.Indent())
            {
                entry.activatedRefCount--;
                // At zero the rack is blocked unless it is already marked blocked. The engine is
                // then given one cycle before the hooks run and the routes are revoked.
                if (entry.activatedRefCount == 0)
                {
                    if (!entry.blockComplete)
                    {
                        ((IBlockable)rack).BlockAndRelease();
                        entry.blocked = true;
                        entry.blockComplete = true;
                        _application.Environment.Engine.WaitOneCycle();
                    }

                    Log.WriteLine("rack deactivating");
                    LogSummary();
                    // When invokeWillDeactivate is false, only OnDidDeactivate runs.
                    if (invokeWillDeactivate)
                        entry.rack.OnWillDeactivate();
                    _application.RouteManager.Revoke(entry.rack);
                    entry.rack.OnDidDeactivate();
                    Log.WriteLine("rack deactivated");
                }
                else
                {
                    Log.WriteLine("rack still active");
                    LogSummary();
                }
            }

            Log.WriteLine("Rack deactivated");
        }

        void LogSummary()
        {
            Log.WriteLine("{0} loaded racks, {1} active racks", _loadedRacks.Count, _loadedRacks.Count(x => x.activatedRefCount > 0));
        }

        // Compare two filenames
        public static bool IsSameFile(string a, string b)
        {
            // This is an ordinal comparison that ignores case, and two nulls compare as equal.
            return string.Compare(a, b, true) == 0;
        }

        // Rebind bindings
        public void RebindBindings()
        {
            foreach (var v in _loadedRacks)
            {
                v.rack.Bindings.Rebind();
            }
        }

        public int LoadedRackCount
        {
            get { return _loadedRacks.Count; }
        }

        // Save modified racks
        public void SaveInactiveItems()
        {
            // Only racks with no active references are saved. Racks use their own AutoSave, while
            // songs are saved only when modified and given a file name.
            foreach (var entry in _loadedRacks.Where(x => x.activatedRefCount == 0))
            {
                if (entry.rack.IsRack)
                {
                    ((Rack)entry.rack).AutoSave();
                }
                else
                {
                    if (entry.rack.Modified && !string.IsNullOrEmpty(entry.rack.FileName))
                        entry.rack.Save(entry.rack.FileName, true);
                }
            }
        }

        // Increment the ref count on loaded rack
        public IDisposable LockLoadedRacks()
        {
            // Every loaded Rack (not Song) gets an extra loaded reference until the returned
            // object is disposed, so none of them can close while the lock is held.
            return new UnlockRacks(this);
        }

        public IEnumerable<RackBase> GetAllLoaded()
        {
            return _loadedRacks.Select(x => x.rack);
        }



        private class RackEntry
        {
            public RackBase rack;
            /// <summary>
            /// Counts Load and LoadEmbeddedRack calls not yet matched by Unload.
            /// </summary>
            public int loadedRefCount;
            /// <summary>
            /// Counts Activate calls not yet matched by Deactivate.
            /// </summary>
            public int activatedRefCount;
            /// <summary>
            /// Set when Deactivate blocks the rack, and cleared when Activate cancels the block.
            /// </summary>
            public bool blocked;
            public bool blockComplete;
        }

        private class UnlockRacks : IDisposable
        {
            private RackManager _owner;
            private List<RackEntry> _lockedRacks;

            public UnlockRacks(RackManager owner)
            {
                _owner = owner;
                // The set of racks is fixed at lock time, so racks loaded afterwards are not held.
                _lockedRacks = owner._loadedRacks.Where(x => x.rack is Rack).ToList();
                foreach (var r in _lockedRacks)
                {
                    r.loadedRefCount++;
                }
            }

            public void Dispose()
            {
                foreach (var r in _lockedRacks)
                {
                    // Each Unload drops the extra reference and closes any rack whose count
                    // reaches zero. Clearing the list afterwards makes a second Dispose do
                    // nothing.
                    _owner.Unload(r.rack);
                }
                _lockedRacks.Clear();
            }
        }

        private ObvolioApp _application;
        private List<RackEntry> _loadedRacks = new List<RackEntry>();
    }

}
