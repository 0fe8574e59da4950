namespace Obvolio.SetLists
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Topten.GuiKit;
	using Topten.JsonKit;
    using Obvolio.Racks;
    using System.IO;
    using Obvolio.Utils;
    using Obvolio.Core;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Manage a set list
    /// </summary>
    public class SetList : IJsonLoading, IJsonLoaded
    {
        /// <summary>
        /// Event fired when the modified state of this set list changes
        /// </summary>
        public event Action ModifiedChanged;

        /// <summary>
        /// Event fired when the Preload option of the this set list changes
        /// </summary>
        public event Action PreloadChanged;

        /// <summary>
        /// Event fired when a new entry is added
        /// </summary>
        public event Action<int, SetListEntry> EntryAdded;

        /// <summary>
        /// Event fired when a entry is removed
        /// </summary>
        public event Action<int, SetListEntry> EntryRemoved;

        /// <summary>
        /// Event fired when an entry is moved to a new position
        /// </summary>
        public event Action<int, int> EntryMoved;

        /// <summary>
        /// Event fired when the properties of an entry are changed
        /// </summary>
        public event Action<int, SetListEntry> EntryChanged;

        /// <summary>
        /// Event fired when the entry sort order is changed
        /// </summary>
        public event Action EntryOrderChanged;

        /// <summary>
        /// The name of the file containing this set list (or null if not yet saved)
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Get the name of this set list (the file name without the path or extension)
        /// </summary>
        public string Title => FileName == null ? "NewSetList" : Path.GetFileNameWithoutExtension(FileName);

        /// <summary>
        /// Get the raw set list entries
        /// </summary>
        public ObservableList<SetListEntry> Entries => _entries;

        /// <summary>
        /// Get just the songs from the set list
        /// </summary>
        public ReadOnlyCollection<SetListSong> JustSongs => _justSongs.AsReadOnly();

        /// <summary>
        /// Callback used to actually load a song
        /// </summary>
        public Func<SwitchSongReason, SetListSong, string, bool> LoadSong;

        /// <summary>
        /// Set while LoadSong runs so SelectSongFromCurrentSong ignores the song change the load
        /// itself triggers; the entry chosen here stays current instead of being re-derived from
        /// the file name.
        /// </summary>
        bool _suppressTrackApplicationSong;

        /// <summary>
        /// The song chosen for a delayed load that has not yet run; null when no delayed load is
        /// pending. Delayed navigation steps from this rather than from the current song.
        /// </summary>
        SetListSong _currentDelayedSong;

        /// <summary>
        /// Directly load a song without sending any messages or checking bindings etc.
        /// </summary>
        /// <param name="value"></param>
        public void LoadSongDirect(SwitchSongReason reason, SetListSong value, string state = "(first)")
        {
            // A null song or one owned by another set list is ignored without any change.
            if (value == null)
                return;
            if (value.Owner != this)
                return;

            // Get current song
            var oldSong = ObvolioApp.Instance.Song;

            // Update set
            var oldSongEntry = _currentSong;
            // Set before loading so the current entry is already the new one while the song
            // activates; restored if LoadSong reports failure.
            _currentSong = value;

            // Create handler to configure tempo/transpose
            Action<Song> configTempoTranspose = (song) =>
            {
                // Overrides apply only when the song being activated is this entry's file; any
                // other song has its overrides cleared.
                if (song.FileName == value.SongFile)
                {
                    value.ApplyOverrides(song);
                }
                else
                {
                    song.Metronome.TempoOverride = null;
                    song.InputPorts.TransposeOverride = null;
                }
            };

            // Configure handlers
            ObvolioApp.Instance.WillActivateSong += configTempoTranspose;
            // The handler and the suppress flag are removed in finally so a throwing LoadSong
            // cannot leave them attached.
            _suppressTrackApplicationSong = true;
            try
            {
                // Load the song
                if (!LoadSong(reason, value, state))
                {
                    // Switch failed, restore song entry
                    _currentSong = oldSongEntry;
                    return;
                }
            }
            finally
            {
                _suppressTrackApplicationSong = false;
                ObvolioApp.Instance.WillActivateSong -= configTempoTranspose;
            }

            // Fire event for old song
            OnCurrentSongChanged(_entries.IndexOf(oldSongEntry), oldSongEntry);

            // Runs only after a successful load, because the failure path returns before it.
            ObvolioApp.Instance.SetListSongVariablesChanged();
        }

        public void LoadSongInteractive(SwitchSongReason reason, SetListSong value, DelayLoadMode mode, string state = "(first)")
        {
            if (value == null)
                return;
            // Prefixes the display text with the formatted program number, e.g. "12: " plus the
            // song name; when the number formats as blank, only the name is shown.
            string songNoString = ProgramNumber.Format(value.ProgramNumber);
            if (!string.IsNullOrWhiteSpace(songNoString))
            songNoString = $"{songNoString}: ";

            // A delayed load gets no completion action; every other mode completes the binding's
            // async action once the load has run.
            var callback = mode == DelayLoadMode.Delayed ? null : Binding.GetAsyncCompleteAction();
            _currentDelayedSong = value;
            ObvolioApp.Instance.DoDelayedLoad(mode, DelayLoadKind.Song, songNoString + value.Name, Binding.CreateTrackBindingsCallback(
                () =>
                {
                    // The set list may have been replaced while the load was pending, so the song
                    // loads only if this list is still the active one. The completion callback
                    // runs either way.
                    if (ObvolioApp.Instance.SetList == this)
                    {
                        _currentDelayedSong = null;
                        LoadSongDirect(reason, value, state);
                    }
                    callback?.Invoke();
                })
                );
            ObvolioApp.Instance.SetListSongVariablesChanged();
        }

        /// <summary>
        /// Get the current song
        /// </summary>
        public SetListSong CurrentSong
        {
            get => _currentSong;
        }

        /// <summary>
        /// Get the first song in the set list
        /// </summary>
        public SetListSong FirstSong => JustSongs.Count > 0 ? JustSongs[0] : null;

        /// <summary>
        /// Get the last song in the set list
        /// </summary>
        public SetListSong LastSong => JustSongs.Count > 0 ? JustSongs[JustSongs.Count - 1] : null;

        /// <summary>
        /// Get the song relative to the specified song
        /// </summary>
        /// <param name="from">The song to get the next song from (or null to get the first song)</param>
        /// <param name="direction">The direction to move (-1 for previous, 1 for next, other numbers for multi-song forward/reverse</param>
        /// <param name="wrap">Whether to wrap at the end of the list (applies only to next/previous)</param>
        /// <returns>The next song or null if at end and not wrapping or set list is empty</returns>
        public SetListSong GetNextSong(SetListSong from, int direction, bool wrap)
        {
            // From nothing?
            if (from == null)
                return FirstSong;

            // A song not in the list gives IndexOf -1, so direction 1 lands on the first song.
            int newIndex = JustSongs.IndexOf(from) + direction;

            if (wrap)
            {
                // Wrapping jumps to the opposite end, not by the overshoot: from index 1 with
                // direction -3 the result is the last song, not the one two from the end.
                if (newIndex < 0)
                    newIndex = JustSongs.Count - 1;
                if (newIndex >= JustSongs.Count)
                    newIndex = 0;
            }

            // Check if valid range
            if (newIndex >= 0 && newIndex < JustSongs.Count)
                return JustSongs[newIndex];

            return null;
        }
        /// <summary>
        /// Only in delayed mode does the pending song count as current, so repeated delayed presses
        /// step from the queued song. Other modes step from the loaded song.
        /// </summary>
        SetListSong GetCurrentSongDelayed(DelayLoadMode mode) => mode == DelayLoadMode.Delayed && _currentDelayedSong != null ? _currentDelayedSong : CurrentSong;
        public SetListSong CurrentSongDelayed => GetCurrentSongDelayed(DelayLoadMode.Delayed);

        /// <summary>
        /// Get the song number (position in set list) of current song
        /// </summary>
        public string SongNumberDelayed
        {
            get
            {
                var song = CurrentSongDelayed;
                if (song == null)
                    return "-";

                // One-based position among songs only, with breaks not counted.
                return (_justSongs.IndexOf(song) + 1).ToString();
            }
        }

        /// <summary>
        /// Gets the total number of songs in the set list (excluding breaks)
        /// </summary>
        public string SongCount => _justSongs.Count == 0 ? "-" : _justSongs.Count.ToString();

        /// <summary>
        /// Load the first song in the set
        /// </summary>
        public void LoadFirstSong(SwitchSongReason reason,DelayLoadMode mode)
        {
            LoadSongInteractive(reason, FirstSong, mode);
        }

        /// <summary>
        /// Load the last song in the set
        /// </summary>
        public void LoadLastSong(SwitchSongReason reason, DelayLoadMode mode)
        {
            LoadSongInteractive(reason, LastSong, mode);
        }

        /// <summary>
        /// Load the next song relative to the current song
        /// </summary>
        /// <param name="direction">The direction to move (-1 for previous, 1 for next, other numbers for multi-song forward/reverse</param>
        public void LoadNextSong(SwitchSongReason reason, int direction, DelayLoadMode mode, bool wrap, string state = "(first)")
        {
            // Navigation starts from the pending delayed song when there is one, so several
            // presses in a row move several songs.
            LoadSongInteractive(reason, GetNextSong(GetCurrentSongDelayed(mode), direction, wrap), mode, state);
        }

        /// <summary>
        /// Steps through the current song's states first. A set list song change happens only when
        /// the song reports it could not move within itself.
        /// </summary>
        public static void LoadNextSongPart(SwitchSongReason reason, int direction, DelayLoadMode mode)
        {
            var song = ObvolioApp.Instance.Song;
            if (song != null && song.NextState(direction, mode, false))
                return;

            if (ObvolioApp.Instance.SetList == null)
                return;

            // Disable previous song navigation when there's a delayed song change in progress
            if (direction < 0 && ObvolioApp.Instance.SetList._currentDelayedSong != null)
                return;

            // Load next/previous song
            ObvolioApp.Instance.SetList.LoadNextSong(reason, direction, mode, /*wrap*/false, direction < 0 ? "(last)" : "(first)");
        }


        /// <summary>
        /// Returns an empty string instead of null when there is no next song, so it can be
        /// displayed directly.
        /// </summary>
        public string NextSongNameDelayed
        {
            get
            {
                SetListSong next = GetNextSong(CurrentSongDelayed, 1, ObvolioApp.Instance.WrapAtEndOfSetList);
                return next == null ? "" : next.Name;
            }
        }
        public string PreviousSongNameDelayed
        {
            get
            {
                SetListSong next = GetNextSong(CurrentSongDelayed, -1, ObvolioApp.Instance.WrapAtEndOfSetList);
                return next == null ? "" : next.Name;
            }
        }

        string _serializingName;

        /// <summary>
        /// The file name currently being saved or loaded (or null)
        /// </summary>
        internal string SerializingName => _serializingName;

        /// <summary>
        /// Load all preloaded songs (synchronously)
        /// </summary>
        public void LoadAll()
        {
            // Check licensing
            if (!Edition.Has(Feature.SetListPreload))
                return;

            // If preloading any entry throws, everything already preloaded is unloaded before the
            // error reaches the outer handlers. Either outer handler turns preload off without
            // raising PreloadChanged.
            using (var busy = BusyState.EnterSection())
            {
                try
                {
                    // Async load all entries
                    var progress = new Racks.LoadProgress(ObvolioApp.Instance);
                    try
                    {
                        _entries.ForEach(x => x.Preload(progress));
                    }
                    catch
                    {
                        _entries.ForEach(x => x.Unpreload());
                        throw;
                    }

                    // Runs after every entry has queued its load; cancellation from here clears
                    // preloaded references without unloading them.
                    progress.Process();
                }
                catch (OperationCanceledException)
                {
                    _entries.ForEach(x => x.PreloadCancelled());
                    _preload = false;
                }
                catch (Exception e)
                {
                    Log.Exception("Failed to pre-load set list '" + FileName + "'", e);
                    _entries.ForEach(x => x.PreloadCancelled());
                    ObvolioApp.Instance.ShowError(string.Format("An error occurred while pre-loading the set list\n\n{0}\n\nPre-load has been turned off for this list", e.Message));
                    _preload = false;
                }
            }
        }

        /// <summary>
        /// Unload all preloaded songs
        /// </summary>
        public void UnloadAll()
        {
            // Check licensing
            if (!Edition.Has(Feature.SetListPreload))
                return;

            using (var busy = BusyState.EnterSection())
            {
                _entries.ForEach(x => x.Unpreload());
            }
        }


        public bool Preload
        {
            get => _preload;
            set
            {
                // Setting the same value does nothing: no reload, no Modified change, no event.
                if (_preload == value)
                    return;

                _preload = value;
                Modified = true;

                // Do immediate pre-loading
                if (_preload)
                {
                    // Runs synchronously before PreloadChanged fires. LoadAll may turn _preload
                    // back off on failure or cancel.
                    LoadAll();
                }
                else
                {
                    UnloadAll();
                }

                Action evt = PreloadChanged;
                if (evt != null)
                {
                    evt();
                }
            }
        }

        /// <summary>
        /// Save this set list to a file
        /// </summary>
        /// <param name="fileName">The name of the file to save</param>
        /// <param name="clearModified">True to clear this object's modified state</param>
        public void Save(string fileName, bool clearModified)
        {
            // Write as JSON
            _serializingName = fileName;
            // _serializingName is set around the write so each song's SongFileRelative is computed
            // against the target file. An exception here leaves it set.
            Json.WriteFileAtomic(fileName, this, JsonOptions.AutoSavePreviousVersion);
            if (clearModified)
                Modified = false;
            _serializingName = null;

            // Notify
            ObvolioApp.Instance.FireDidSaveFile(fileName);
        }

        /// <summary>
        /// Load this set list from a file
        /// </summary>
        /// <param name="fileName">The name of the file to load</param>
        public void Load(string fileName)
        {
            // Read JSON
            _serializingName = fileName;
            // _serializingName must be set while parsing because ResolveAfterLoad resolves
            // relative song paths against it.
            Json.ParseFileInto(fileName, this);
            UndoManager.Clear();
            UndoManager.Clear();
            _serializingName = null;
            // Cleared last, after the undo history is cleared, so the freshly loaded list starts
            // clean.
            Modified = false;
        }

        /// <summary>
        /// Get/set the dirty state of this set list.
        /// </summary>
        public bool Modified
        {
            get => _modified;
            set
            {
                if (_modified != value)
                {
                    _modified = value;

                    if (ModifiedChanged != null)
                        ModifiedChanged();
                }
            }
        }
        bool _modified;

        internal void FireCurrentSongPartChanged()
        {
            if (CurrentSongPartChanged != null)
                CurrentSongPartChanged();
        }
        /// <summary>
        /// Event fired when the song part changes in the currently playing song
        /// </summary>
        public event Action CurrentSongPartChanged;

        /// <summary>
        /// Preload state (ie: does this set list pre-load songs)
        /// </summary>
        [JsonAttribute("Preload")]
        bool _preload = false;

        /// <summary>
        /// List of songs making up this set list
        /// </summary>
        [JsonAttribute("songs", KeepInstance = true)]
        ObservableList<SetListEntry> _entries = new ObservableList<SetListEntry>();

        List<SetListSong> _justSongs = new List<SetListSong>();

        // Undo/Redo
        UndoManager<SetList> _undoManager = new UndoManager<SetList>();

        /// <summary>
        /// Get the undo manager for this set list
        /// </summary>
        public UndoManager<SetList> UndoManager => _undoManager;

        /// <summary>
        /// Entry list callbacks keep _justSongs, ownership and preloading in step with every
        /// insert, remove and move, including those done by undo units. Any undo action marks the
        /// list modified.
        /// </summary>
        public SetList()
        {
            // Hook event handlers
            _entries.onItemAdded = this.OnEntryAdded;
            _entries.onItemRemoving = this.OnEntryRemoving;
            _entries.onItemRemoved = this.OnEntryRemoved;
            _entries.onItemMoved = this.OnEntryMoved;
            _entries.onOrderChanged += this.OnSortOrderChanged;
            _undoManager.Modified += () => { Modified = true; };
        }


        // Edit functions all use  UndoManager

        /// <summary>
        /// Add an entry into the set list
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="entry"></param>
        public void InsertEntry(int pos, SetListEntry entry)
        {
            // A negative position appends at the end.
            if (pos < 0)
                pos = _entries.Count;
            _undoManager.Do(this, new InsertEntryUndoUnit(pos, entry));
        }

        /// <summary>
        /// Remove an entry from the set list
        /// </summary>
        /// <param name="s"></param>
        public void DeleteEntry(SetListEntry s)
        {
            DeleteEntry(_entries.IndexOf(s));
        }

        /// <summary>
        /// Remove an entry from the set list
        /// </summary>
        /// <param name="pos"></param>
        public void DeleteEntry(int pos)
        {
            // Throws if pos is out of range, including the -1 from the entry overload when the
            // entry is not in the list.
            _undoManager.Do(this, new UndoInsertDeleteSong(pos, _entries[pos]));
        }

        /// <summary>
        /// Make an edit the an entry
        /// </summary>
        /// <param name="entry">The entry to be edited</param>
        /// <param name="editCallback">A callback to make the edit</param>
        public void EditEntry(SetListEntry entry, Action editCallback)
        {
            var undo = new UndoEditEntry(entry, editCallback);
            _undoManager.Do(this, undo);
        }

        /// <summary>
        /// Move an entry
        /// </summary>
        /// <param name="from">The original entry index</param>
        /// <param name="to">The new entry index</param>
        public void MoveSong(int from, int to)
        {
            _undoManager.Do(this, new UndoMoveSong(from, to));
        }



        /// <summary>
        /// Change the program number of a song
        /// </summary>
        /// <param name="song">The song to change</param>
        /// <param name="newProgramNumber">The new program number</param>
        public void ChangeProgramNumber(SetListSong song, int newProgramNumber)
        {
            _undoManager.Do(this, new UndoProgramNumber(song, newProgramNumber));
        }

        public void SetColor(SetListEntry entry, BasicColor color)
        {
            _undoManager.Do(this, new UndoSetColor(entry, color));
        }

        public class SectionInfo
        {
            public int startIndex;
            public int count;
        }

        public class SectionMap : List<SectionInfo>
        {
            /// <summary>
            /// Returns the index of the section containing the entry index, or -1 if none does.
            /// </summary>
            public int SectionFromIndex(int index)
            {
                for (int i = 0; i < this.Count; i++)
                {
                    var s = this[i];
                    if (index >= s.startIndex && index < s.startIndex + s.count)
                        return i;
                }
                return -1;
            }
        }

        /// <summary>
        /// Each section starts at a break and counts the break plus the songs after it. Songs
        /// before the first break get a section starting at -1 that also counts an imaginary break.
        /// For [song, song, break, song] this gives {-1, 3} and {2, 2}.
        /// </summary>
        public SectionMap BuildSectionMap()
        {
            var sectionMap = new SectionMap();
            // Without this leading section, songs before the first break would have no section to
            // add to.
            if (this._entries.Count > 0 && !(this._entries[0] is SetListBreak))
            { 
                sectionMap.Add(new SectionInfo() { startIndex = -1, count = 1 });
            }
            for (int i = 0; i < this._entries.Count; i++)
            {
                if (_entries[i] is SetListBreak)
                {
                    sectionMap.Add(new SectionInfo() { startIndex = i, count = 1 });
                }
                else
                {
                    sectionMap[sectionMap.Count - 1].count++;
                }
            }
            return sectionMap;
        }

        /// <summary>
        /// Sort entries
        /// </summary>
        /// <param name="selectedItems">Enumerable of selected indicies</param>
        /// <param name="comparer">Comparison delegate</param>
        public void SortSelection(IEnumerable<int> selectedItems, IComparer<SetListEntry> comparer)
        {
            // Get the map of sections on the set list. A section is a group of songs separated by breaks.
            var map = BuildSectionMap();

            // Convert the enumerable list of indicies into a new list that only includes
            // one entry for each section - ie: all entries that select the same section are removed.
            var sections = selectedItems.Select(x => map.SectionFromIndex(x)).Distinct();

            // Copy the key list
            var sorted = _entries.ToList();

            // Sort each section independently
            foreach (var s in sections)
            {
                var section = map[s];
                // Skips the break at startIndex and sorts only the songs after it. For the {-1, 3}
                // section this sorts indices 0 and 1.
                sorted.Sort(section.startIndex + 1, section.count - 1, comparer);
            }

            // The whole reordered list is passed so a single undo step covers all sorted sections.
            _undoManager.Do(this, new UndoSongOrder(sorted));
        }

        public SetListSong FindSongByProgramNumber(int programNumber)
        {
            return _justSongs.FirstOrDefault(x => x.ProgramNumber == programNumber);
        }

        void OnCurrentSongChanged(int index, SetListEntry oldSong)
        {
            if (CurrentSongChanged != null)
                CurrentSongChanged(index, oldSong);
        }
        public event Action<int, SetListEntry> CurrentSongChanged;

        void RebuildSongList()
        {
            // Rebuilt as a new list, so a caller holding an older JustSongs view keeps the old
            // contents.
            _justSongs = _entries.OfType<SetListSong>().ToList();
        }

        void OnEntryAdded(int pos, SetListEntry song)
        {
            // During JSON load the rebuild happens once in OnJsonLoaded instead of once per entry.
            if (!_isLoading)
                RebuildSongList();

            song.Owner = this;

            if (EntryAdded != null)
                EntryAdded(pos, song);

            // No preload during JSON load; that waits until ResolveAfterLoad has fixed up the song
            // paths.
            if (!_isLoading && _preload)
                song.Preload();

            if (ObvolioApp.Instance.SetList == this)
                ObvolioApp.Instance.Environment.VariableScope.VariableChanged("SongCount");
        }

        void OnEntryRemoving(int pos, SetListEntry song)
        {
        }

        void OnEntryRemoved(int pos, SetListEntry song)
        {
            RebuildSongList();
            if (EntryRemoved != null)
                EntryRemoved(pos, song);

            // When the current entry is removed, the current song is re-found by file name,
            // possibly another entry with the same file, or null.
            if (_currentSong == song)
                SelectSongFromCurrentSong(ObvolioApp.Instance.Song.FileName);

            // Unloads before ownership is cleared.
            song.Unpreload();
            song.Owner = null;

            if (ObvolioApp.Instance.SetList == this)
                ObvolioApp.Instance.Environment.VariableScope.VariableChanged("SongCount");
        }

        void OnEntryMoved(int from, int to)
        {
            RebuildSongList();
            if (EntryMoved != null)
                EntryMoved(from, to);

            if (ObvolioApp.Instance.SetList == this)
                ObvolioApp.Instance.Environment.VariableScope.VariableChanged("SongNumber");
        }

        void OnSortOrderChanged()
        {
            RebuildSongList();
            if (EntryOrderChanged != null)
                EntryOrderChanged();
        }

        public void SelectSongFromCurrentSong(string songFile)
        {
            // Ignored while LoadSongDirect is loading, so the entry it chose stays current even if
            // another entry shares the file.
            if (_suppressTrackApplicationSong)
                return;

            // Track current song entry
            var songEntry = _justSongs.FirstOrDefault(x => x.SongFile == songFile);
            // The first song entry whose file matches is used; null when no entry matches.
            if (songEntry != _currentSong)
            {
                var oldCurrentSong = _currentSong;
                int oldCurrentSongIndex = _entries.IndexOf(_currentSong);
                _currentSong = songEntry;
                OnCurrentSongChanged(oldCurrentSongIndex, oldCurrentSong);
            }

        }

        internal void OnEntryChanged(SwitchSongReason reason, SetListEntry entry)
        {
            Modified = true;
            if (EntryChanged != null)
                EntryChanged(_entries.IndexOf(entry), entry);
        }

        internal void FirePreloadedSongModified(SetListEntry entry)
        {
            if (EntryChanged != null)
                EntryChanged(_entries.IndexOf(entry), entry);
        }

        /// <summary>
        /// The set list entry corresponding to the current song
        /// </summary>
        SetListSong _currentSong;

        void IJsonLoading.OnJsonLoading(IJsonReader r)
        {
            _isLoading = true;
        }
        /// <summary>
        /// Preload is forced off while entries resolve so changing a SongFile does not start
        /// loading racks mid-load. The saved flag is then restored.
        /// </summary>
        void IJsonLoaded.OnJsonLoaded(IJsonReader r)
        {
            // Rebuild the song list
            RebuildSongList();

            // Resolve entries with pre-loading suspended
            bool preload = _preload;
            _preload = false;
            _entries.ForEach(x => x.ResolveAfterLoad());
            _preload = preload;

            _isLoading = false;

            // Clear modified flag because reading from a file inevitably calls lots of property setters
            Modified = false;
        }
        bool _isLoading;


        public string DisplayName
        {
            get
            {
                if (string.IsNullOrEmpty(FileName))
                    return Translation.T("Set List");
                else
                    return Path.GetFileNameWithoutExtension(FileName);
            }
        }

    }

}
