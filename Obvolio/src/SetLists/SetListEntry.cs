/*
 * Defines the items a set list holds: a plain break with a title, and a song entry that points at
 * a song file and carries a program number, a color and optional tempo and transpose overrides.
 * Saving writes a "kind" key that the registered type factory reads back to choose the subclass. A
 * song entry can keep its song rack preloaded through the rack manager, and it mirrors that rack's
 * modified flag to its owning set list. Its overrides are applied to the app's live song by
 * installing the entry itself as the override object.
 */
using Obvolio.Core;
using Obvolio.Racks;
using Obvolio.Utils;
using System.IO;
using Topten.JsonKit;

namespace Obvolio.SetLists
{
    public class SetListEntry : IJsonWriting
    { 
        /// <summary>
        /// Set by the owning SetList when the entry is added and cleared when it is removed, so it
        /// is null while the entry is detached.
        /// </summary>
        public SetList Owner { get; internal set; }

        [JsonAttribute("color")]
        BasicColor _color;

        public BasicColor Color
        {
            get => _color;
            set
            {
                _color = value;
            }
        }

        /// <summary>
        /// These hooks do nothing here because a break has nothing to load; SetList calls them on
        /// every entry without checking its type.
        /// </summary>
        internal virtual void Preload(IRackOpener progress = null)
        {
        }

        internal virtual void PreloadCancelled()
        {
        }

        internal virtual void Unpreload()
        {
        }

        internal virtual void ResolveAfterLoad()
        {
        }

        void IJsonWriting.OnJsonWriting(IJsonWriter w)
        {
            w.WriteKey("kind");
            // Any entry that is not a SetListSong is written as "break", which is the value the
            // type factory below maps back to SetListBreak.
            w.WriteStringLiteral("" + (this is SetListSong ? "song" : "break"));
        }

        /// <summary>
        /// The factory is given a key read from the entry's object and returns null when that key
        /// does not identify a subclass.
        /// </summary>
        public static void RegisterJson()
        {
            // We need to handle reading SetListEntry via the base class. Here we
            // register a custom translator to create the correct subclass.
            Json.RegisterTypeFactory(typeof(SetListEntry), (reader, key) =>
                {
                    // Legacy support
                    if (key == "songFile" || key == "songFileRelative")
                        return new SetListSong();

                    // An unknown kind value throws InvalidDataException, so loading fails instead
                    // of creating the wrong type of entry.
                    if (key == "kind")
                        return reader.ReadLiteral(value => ((string)value)
                                switch
                                {
                                    "song" => new SetListSong(),
                                    "break" => new SetListBreak(),
                                    _ => throw new InvalidDataException(string.Format("Unknown set list entry kind: '{0}'", value)),
                                });

                    return null;
                });
        }
    }

    public class SetListBreak : SetListEntry
    {
        [JsonAttribute("title")]
        public string Title { get; set; }
    }

    /// <summary>
    /// Represents an entry in the set list (typically a song)
    /// </summary>
    public class SetListSong : SetListEntry, ITempoOverride, ITransposeOverride
    {
        // The pre-loaded song rack (or null if not pre-loaded)
        Song _preloaded = null;

        /// <summary>
        /// Mirrors the preloaded song rack's unsaved state, not changes to this entry's own
        /// settings.
        /// </summary>
        bool _modified = false;

        /// <summary>
        /// Defaults to true, so each song preloads whenever its set list has Preload on, unless
        /// this is switched off for that song.
        /// </summary>
        [JsonAttribute("shouldPreload")]
        bool _shouldPreload = true;


        /// <summary>
        /// Get the preloaded song
        /// </summary>
        public Song PreloadedSong => _preloaded;

        public bool ShouldPreload
        {
            get => _shouldPreload;
            set
            {
                if (_shouldPreload == value)
                    return;

                // Owner must be non-null here; the change is marked directly and does not go
                // through the undo manager.
                Owner.Modified = true;

                _shouldPreload = value;
                if (_shouldPreload)
                {
                    // Preload() checks _shouldPreload again, which is now true, so the song loads
                    // only if it is not already loaded and the set list preloads.
                    if (_preloaded == null && Owner.Preload)
                    {
                        Preload();
                    }
                }
                else
                {
                    if (_preloaded != null)
                        Unpreload();
                }
            }
        }



        // Preload the song
        // (assume called only when pre-load is enabled in the set list)
        internal override void Preload(IRackOpener progress = null)
        {
            if (_shouldPreload)
            {
                // The subscription added here is removed again in PreloadCancelled, Unpreload and
                // Repreload, so each loaded rack has exactly one handler from this entry.
                _preloaded = ObvolioApp.Instance.RackManager.Load<Song>(SongFile, null, progress);
                _preloaded.ModifiedChanged += OnPreloadedModifiedChanged;
                Modified = _preloaded.Modified;
            }
        }

        /// <summary>
        /// Get whether this song has been modified
        /// </summary>
        public bool Modified
        {
            get => _modified;

            set
            {
                if (_modified != value)
                {
                    _modified = value;
                    // FirePreloadedSongModified raises EntryChanged without setting the set list's
                    // own Modified flag, because edits to the rack are not edits to the list.
                    if (Owner != null)
                        Owner.FirePreloadedSongModified(this);
                }
            }
        }

        private void OnPreloadedModifiedChanged()
        {
            if (_preloaded != null)
                Modified = _preloaded.Modified;
        }

        /// <summary>
        /// Called if the preload operation is cancelled
        /// </summary>
        internal override void PreloadCancelled()
        {
            // Unlike Unpreload, this drops the reference without calling RackManager.Unload.
            if (_preloaded != null)
            {
                _preloaded.ModifiedChanged -= OnPreloadedModifiedChanged;
                _preloaded = null;
                Modified = false;
            }
        }

        /// <summary>
        /// Unload the preloaded song
        /// </summary>
        internal override void Unpreload()
        {
            if (_preloaded != null)
            {
                _preloaded.ModifiedChanged -= OnPreloadedModifiedChanged;
                ObvolioApp.Instance.RackManager.Unload(_preloaded);
                _preloaded = null;
                Modified = false;
            }
        }

        /// <summary>
        /// Replace the song rack with a new instance of the song
        /// </summary>
        void Repreload()
        {
            // Does nothing if the song is not loaded. When it is, the new file is loaded before
            // the old rack is unloaded. If _shouldPreload is false, Preload leaves _preloaded null
            // and Modified ends up false.
            if (_preloaded != null)
            {
                var oldSong = _preloaded;
                _preloaded.ModifiedChanged -= OnPreloadedModifiedChanged;
                _preloaded = null;
                Preload();
                ObvolioApp.Instance.RackManager.Unload(oldSong);
                Modified = _preloaded != null && _preloaded.Modified;
            }
        }

        /// <summary>
        /// Takes the file name without its folder or extension, so "/sets/Ballad.song" gives
        /// "Ballad".
        /// </summary>
        public string Name => Path.GetFileNameWithoutExtension(_songFile);

        public string SongFile
        {
            get { return _songFile; }
            set
            {
                if (_songFile != value)
                {
                    _songFile = value;
                    // Re-preloads only when the path really changes and the set list preloads;
                    // Repreload is a no-op if nothing was loaded.
                    if (Owner != null && Owner.Preload)
                        Repreload();
                }
            }
        }

        [JsonAttribute("songFile")]
        string _songFile;

        /// <summary>
        /// While saving, SerializingName is the target file, so this writes a path relative to the
        /// set list's file; otherwise it returns the absolute path. On load, the setter only stores
        /// the value until ResolveAfterLoad runs.
        /// </summary>
        [JsonAttribute("songFileRelative")]
        string SongFileRelative
        {
            get => string.IsNullOrEmpty(Owner?.SerializingName) ? SongFile : RelativePath.FindToFile(Owner.SerializingName, SongFile);
            set => _songFileRelative = value;
        }
        string _songFileRelative;

        /// <summary>
        /// Runs from SetList.OnJsonLoaded while SerializingName still holds the file being loaded.
        /// The relative path replaces songFile only if the file it resolves to exists; the field is
        /// then cleared so it cannot be applied again.
        /// </summary>
        internal override void ResolveAfterLoad()
        {
            if (!string.IsNullOrEmpty(_songFileRelative))
            {
                string resolved = RelativePath.ResolveFromFile(Owner.SerializingName, _songFileRelative);
                if (File.Exists(resolved))
                    SongFile = resolved;
            }
            _songFileRelative = null;
        }
        
        public int ProgramNumber
        {
            get => _programNumber;
            set => _programNumber = value;
        }

        [JsonAttribute("bankedProgramNumber")]
        int _programNumber;

        /// <summary>
        /// The deprecated key can only be read; its value is converted by
        /// ProgramNumber.FromProgramMask into the same banked field that bankedProgramNumber uses.
        /// </summary>
        [JsonAttribute("programNumber", Deprecated = true)]
        int OldProgramNumber
        {
            set => _programNumber = Obvolio.Core.ProgramNumber.FromProgramMask(value);
        }

        /// <summary>
        /// Empty when the edition lacks song overrides or no tempo override is set.
        /// </summary>
        public string TempoOverrideString => !Edition.Has(Feature.SongOverrides) ? "" :
            TempoOverride == null ? "" : $"{Tempo.Format(TempoOverride.Value)} bpm";

        /// <summary>
        /// A transpose of 0 is shown as nothing, the same as having no override.
        /// </summary>
        public string TransposeOverrideString => !Edition.Has(Feature.SongOverrides) ? "" :
            TransposeOverride == null || TransposeOverride.Value == 0 ? "" : "Tr: " + MusicalInterval.FormatShort(TransposeOverride.Value);

        public string OverridesString
        {
            get
            {
                if (!Edition.Has(Feature.SongOverrides))
                    return "";

                var t = TempoOverrideString;
                var s = TransposeOverrideString;
                // The comma is added only when both parts are non-empty, e.g. "120 bpm, Tr: …" or
                // just "120 bpm".
                if (s.Length > 0 && t.Length > 0)
                    return t + ", " + s;
                else
                    return t + s;
            }
        }

        public double? TempoOverride
        {
            get => _tempoOverride;
            // Takes effect on the live song at once when this entry is the current song, but it
            // neither records undo nor sets Modified.
            set
            {
                _tempoOverride = value;
                if (IsActiveSong)
                    ApplyOverrides(ObvolioApp.Instance.Song);
            }
        }
        [JsonAttribute("tempoOverride")]
        double? _tempoOverride;

        public int? TransposeOverride
        {
            get => _transposeOverride;
            set
            {
                _transposeOverride = value;
                if (IsActiveSong)
                    ApplyOverrides(ObvolioApp.Instance.Song);
            }
        }
        [JsonAttribute("transposeOverride")]
        int? _transposeOverride;

        /// <summary>
        /// Compared against the app's active set list, so an entry in any other set list never
        /// counts as active.
        /// </summary>
        bool IsActiveSong => ObvolioApp.Instance.SetList?.CurrentSong == this;

        Song _overridingSong;

        /// <summary>
        /// Clears the markers on the last song that was overridden, but keeps _overridingSong.
        /// </summary>
        public void ReleaseOverrides()
        {
            if (_overridingSong != null)
            {
                _overridingSong.Metronome.TempoOverride = null;
                _overridingSong.InputPorts.TransposeOverride = null;
            }
        }

        /// <summary>
        /// This entry is installed as the override object and its interface members supply the
        /// values. Releasing first makes sure a previously overridden song does not keep this
        /// entry's markers.
        /// </summary>
        public void ApplyOverrides(Song song)
        {
            if (!Edition.Has(Feature.SongOverrides))
                return;

            if (_overridingSong != song)
                ReleaseOverrides();

            _overridingSong = song;

            if (TempoOverride != null)
            {
                // Leave a marker
                song.Metronome.TempoOverride = this;
            }
            else
            {
                song.Metronome.TempoOverride = null;
            }

            if (TransposeOverride != null)
            {
                // Leave a marker
                song.InputPorts.TransposeOverride = this;
            }
            else
            {
                song.InputPorts.TransposeOverride = null;
            }

        }

        double ITempoOverride.Tempo
        {
            // .Value throws if no override is set; ApplyOverrides installs this entry only when
            // the override is non-null.
            get => _tempoOverride.Value;
            set
            {
                _tempoOverride = value;
                // OnEntryChanged marks the set list modified and raises EntryChanged, but the
                // change bypasses the undo manager.
                Owner?.OnEntryChanged(SwitchSongReason.General, this);
            }
        }

        int ITransposeOverride.Transpose
        {
            get => _transposeOverride.Value;
            set
            {
                _transposeOverride = value;
                Owner?.OnEntryChanged(SwitchSongReason.General, this);
            }
        }
    }

}
