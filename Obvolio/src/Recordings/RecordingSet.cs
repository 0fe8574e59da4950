/*
 * Holds one recording set: the naming rules, the recording ports and a name counter, persisted as
 * JSON with its list of saved recordings. Activate links the set to a Recorder. Each recorder
 * start then picks a free file name, and each stop saves the take, puts it at the top of the list
 * and re-saves the set. Deactivate unlinks the set and saves pending changes. Load converts legacy
 * files and prunes old recordings, and an untouched auto set is deleted rather than saved.
 */
using System;
using System.Linq;
using System.IO;
using Obvolio.Core;
using Obvolio.Utils;
using System.Collections.Generic;
using Topten.JsonKit;

namespace Obvolio.Recordings
{
    public class RecordingSet
    {
        /// <summary>
        /// Defaults are a Recordings folder under the user folder, the "Recording $(####)" format
        /// and Counter 1. The list callbacks keep each item's Owner pointing at this set and
        /// forward list changes as events.
        /// </summary>
        public RecordingSet()
        {
            RecordingFolder = Path.Combine(Edition.UserFolder, "Recordings");
            RecordingFileNameFormat = "Recording $(####)";
            Counter = 1;
            // On removal the event fires before Owner is cleared, and on add Owner is set before
            // the event, so handlers see the item still owned by this set.
            _recordings.onItemRemoved = (pos, item) =>
            {
                if (RecordingRemoved != null && !_loading)
                    RecordingRemoved(pos, item);
                item.Owner = null;
            };
            _recordings.onItemAdded = (pos, item) =>
            {
                item.Owner = this;
                if (RecordingAdded != null && !_loading)
                    RecordingAdded(pos, item);
            };
            _recordings.onItemMoved = (from, to) =>
            {
                if (RecordingMoved != null)
                    RecordingMoved(from, to);
            };
        }

        /// <summary>
        /// Set only from inside the assembly; CanDiscard returns false unless it is true.
        /// </summary>
        public bool IsAutoRecSet
        {
            get;
            internal set;
        }


        // Filename
        string _filename;
        public string FileName
        {
            get { return _filename; }
            internal set { _filename = value; }
        }

        /// <summary>
        /// The file name without folder or extension, so "Live.obvolioRecSet" shows as "Live".
        /// </summary>
        public string DisplayName
        {
            get { return Path.GetFileNameWithoutExtension(_filename); }
        }

        // Save
        public void Save(string filename = null)
        {
            // Discard, rather than saving an empty recording set
            if (filename == null && this.CanDiscard)
            {
                // Only a plain save can discard. The current file is deleted, any delete error
                // (such as a missing file) is ignored, and the recordings' OnWillSave hooks are
                // not called.
                try
                {
                    File.Delete(_filename);
                }
                catch
                {
                }
                // Past this point each recording's OnWillSave receives the target name before the
                // set is written atomically. A save-as then adopts the new name and notifies the
                // app if this is its current set.
                return;
            }

            // Use current filename if no filename specified
            string newFileName = filename ?? _filename;

            // Let recordings do any previous save processing
            _recordings.ForEach(x => x.OnWillSave(newFileName));

            // Write the file
                Json.WriteFileAtomic(newFileName, this);

            // Save as
            if (filename != null)
            {
                // Switch filename
                _filename = filename;

                // Fire event
                if (ObvolioApp.Instance.RecordingSet == this)
                    ObvolioApp.Instance.FireRecordingSetNameChanged();
            }
        }

        // Load
        bool _loading;
        /// <summary>
        /// Replaces the set's contents from a file. _loading stays set through parsing, OnDidLoad
        /// and cleanup, so list changes raise no per-item add or remove events. Listeners get one
        /// Reload at the end instead.
        /// </summary>
        public void Load(string filename)
        {
            _filename = filename;

            _loading = true;
            // This legacy file holds only the recordings list. After conversion the folder becomes
            // the file's directory and the set is renamed to ObvolioRecordingInfo.obvolioRecSet
            // beside it. That name differs from the loaded one, which triggers the re-save below.
            if (Path.GetFileName(_filename) == @"ObvolioRecordingInfo.json")
            {
                // Convert from legacy file
                Json.ParseFileInto(filename, _recordings);
                
                // Fixup new recording settings
                this.RecordingFolder = Path.GetDirectoryName(_filename);
                this.RecordingFileNameFormat = @"Recording $(####)";
                _filename = Path.Combine(this.RecordingFolder, "ObvolioRecordingInfo.obvolioRecSet");
            }
            else
            {
                Json.ParseFileInto(filename, this);
            }
            // OnDidLoad receives the path that was read, not a converted name.
            _recordings.ForEach(x => x.OnDidLoad(filename));
            CleanUpRecordingList();
            _loading = false;

            // Re-save if filename has changed
            if (_filename != filename)
            {
                // Save(null) can still discard the file instead of writing it when CanDiscard
                // holds.
                Save(null);
            }

            if (Reload != null)
                Reload();
        }

        /// <summary>
        /// Ages are in days, and a limit of 0 or less turns that pass off. Pinned recordings past
        /// their limit are only dropped from the list, keeping their files. Unpinned ones go
        /// through DeleteRecording, which also deletes the files and marks the set modified. Both
        /// passes work on a ToList snapshot so removals don't disturb the enumeration. Example:
        /// with MaximumUnpinnedAge 30, an unpinned recording whose TimeStamp is 31 days before
        /// DateTime.Now is deleted.
        /// </summary>
        void CleanUpRecordingList()
        {
            var recorder = ObvolioApp.Instance.Recorder;


            // Delete recordings past pinned age
            if (recorder.MaximumPinnedAge > 0)
            {
                foreach (var item in _recordings.Where(x => x.Pinned && DateTime.Now.Subtract(x.TimeStamp) > TimeSpan.FromDays(recorder.MaximumPinnedAge)).ToList())
                {
                    _recordings.Remove(item);
                }
            }

            // Delete recordings past unpinned age
            if (recorder.MaximumUnpinnedAge > 0)
            {
                foreach (var item in _recordings.Where(x => !x.Pinned && DateTime.Now.Subtract(x.TimeStamp) > TimeSpan.FromDays(recorder.MaximumUnpinnedAge)).ToList())
                {
                    DeleteRecording(item);
                }
            }
        }

        // Mark as modified
        bool _modified;
        /// <summary>
        /// Only Deactivate reads this flag, to decide whether to write the set.
        /// </summary>
        public void OnModified()
        {
            _modified = true;
        }

        // Recorder linkage
        Recorder _recorder;
        /// <summary>
        /// Pushes the set's folder, ports and auto-record switch into the recorder and subscribes
        /// to its events. Deactivate undoes both, so each Activate pairs with one Deactivate to
        /// avoid duplicate handlers.
        /// </summary>
        public void Activate(Recorder recorder)
        {
            // Setup recorder
            _recorder = recorder;
            _recorder.TargetFolder = this.RecordingFolderResolved;
            _recorder.RecordPorts = this.RecordPorts.ToArray();
            _recorder.AutoRecordPorts = this.AutoRecordPorts;
            _recorder.EnableAutoRecord = this.EnableAutoRecord;
            _recorder.RecordingStarted += OnRecordingStarted;
            _recorder.RecordingStopped += OnRecordingStopped;
            _recorder.SettingsChanged += OnSettingsChanged;
        }

        /// <summary>
        /// Stops any recording in progress, clears the recorder's target folder and unsubscribes
        /// before dropping the link, then writes the set if it was marked modified.
        /// </summary>
        public void Deactivate()
        {
            // Stop recorder
            if (_recorder != null)
                _recorder.StopRecording();

            // Tear down recorder
            _recorder.TargetFolder = null;
            _recorder.RecordingStarted -= OnRecordingStarted;
            _recorder.RecordingStopped -= OnRecordingStopped;
            _recorder.SettingsChanged -= OnSettingsChanged;
            _recorder = null;

            // Save?
            if (_modified)
            {
                Save(null);
            }
        }


        /// <summary>
        /// True only for an auto-record set nobody has used or customised. The counter must still
        /// be 1, the list empty and auto-record off. The folder, name format and both port sets
        /// must also equal those of the app's default set.
        /// </summary>
        public bool CanDiscard
        {
            get
            {
                // Only if an auto rec set
                if (!IsAutoRecSet)
                    return false;

                // Has the counter been used?
                if (Counter != 1)
                    return false;

                // Any recordings in the list?
                if (_recordings.Count > 0)
                    return false;

                // Compare settings
                var defaultSet = ObvolioApp.Instance.DefaultRecordingSet;
                if (this.RecordingFolder != defaultSet.RecordingFolder)
                    return false;
                if (this.RecordingFileNameFormat != defaultSet.RecordingFileNameFormat)
                    return false;
                if (this.EnableAutoRecord)
                    return false;
                if (!AreEqual(this._recordPorts, defaultSet._recordPorts))
                    return false;
                if (!AreEqual(_autoRecordPorts, defaultSet._autoRecordPorts))
                    return false;

                // Done
                return true;
            }
        }

        /// <summary>
        /// Order-free set equality: matching counts plus every item of a being in b suffice because
        /// a HashSet holds no duplicates, so {"A","B"} equals {"B","A"}.
        /// </summary>
        static bool AreEqual(HashSet<string> a, HashSet<string> b)
        {
            if (a.Count != b.Count)
                return false;

            foreach (var i in a)
            {
                if (!b.Contains(i))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the recorder's settings back into the set as fresh arrays whenever they change
        /// there, and marks the set for saving on Deactivate.
        /// </summary>
        void OnSettingsChanged()
        {
            RecordPorts = _recorder.RecordPorts.ToArray();
            AutoRecordPorts = _recorder.AutoRecordPorts.ToArray();
            EnableAutoRecord = _recorder.EnableAutoRecord;
            OnModified();
        }

        // Resolved recording folder
        public string RecordingFolderResolved
        {
            get
            {
                // With no folder configured, recordings go beside the .obvolioRecSet file
                // itself.
                if (string.IsNullOrEmpty(RecordingFolder))
                {
                    return Path.GetDirectoryName(_filename);
                }
                else
                {
                    return RecordingFolder;
                }
            }
        }

        // Settings
        [JsonAttribute("recordingFolder")]
        public string RecordingFolder
        {
            get;
            set;
        }

        [JsonAttribute("recordingFilename")]
        public string RecordingFileNameFormat
        {
            get;
            set;
        }

        [JsonAttribute("counter")]
        public int Counter
        {
            get;
            set;
        }

        [JsonAttribute("enableAutoRecord")]
        public Boolean EnableAutoRecord
        {
            get;
            set;
        }

        /// <summary>
        /// Both port properties hand out a new array on each get, so editing a returned array
        /// doesn't change the set. Setting builds a new HashSet, which drops duplicate port names.
        /// </summary>
        [JsonAttribute("autoRecordPorts")]
        public string[] AutoRecordPorts
        {
            get { return _autoRecordPorts.ToArray(); }
            set { _autoRecordPorts = new HashSet<string>(value); }
        }

        [JsonAttribute("recordPorts")]
        public string[] RecordPorts
        {
            get { return _recordPorts.ToArray(); }
            set { _recordPorts = new HashSet<string>(value); }
        }

        HashSet<string>  _autoRecordPorts = new HashSet<string>();
        HashSet<string> _recordPorts = new HashSet<string>();

        // Recordings list
        [JsonAttribute("recordings", KeepInstance = true)]
        ObservableList<Recording> _recordings = new ObservableList<Recording>();
        /// <summary>
        /// Returns the live list instance. Load fills it in place (the field is marked
        /// KeepInstance, and the legacy path parses straight into it), so the constructor's
        /// ownership callbacks stay attached.
        /// </summary>
        public ObservableList<Recording> Recordings
        {
            get { return _recordings; }
        }


        // Handle recording started
        void OnRecordingStarted()
        {
            // Work out the filename
            string currentFullPath;
            // Loops until a usable name is found. If the format used the counter and a .wav, .w64
            // or .mid with that base name exists, Counter is bumped and the name rebuilt. A name
            // without a counter is accepted even if files exist. Example: "Recording $(####)" with
            // Counter 7 gives "Recording 0007"; if "Recording 0007.wav" exists, Counter becomes 8
            // and "Recording 0008" is tried.
            while (true)
            {
                // Format full path filename
                string fileName = FormatFileName(out _currentRecordingUsedCounter);
                currentFullPath = Path.Combine(RecordingFolderResolved, fileName);

                // Ensure path exists
                string dir = Path.GetDirectoryName(currentFullPath);
                // Failing to create the folder is only logged; the chosen name is still used.
                try
                {
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }
                catch (Exception x)
                {
                    Log.Exception("Failed to create recording directory " + dir, x);
                }

                // Check if file exists
                if (_currentRecordingUsedCounter && (File.Exists(currentFullPath + ".wav") || File.Exists(currentFullPath + ".w64") || File.Exists(currentFullPath + ".mid")))
                {
                    Counter++;
                    continue;
                }

                // Good enough
                break;
            }

            // The new take is held only in this field and is not yet listed; writing the field
            // directly raises no CurrentRecordingChanged.
            _currentRecording = new Recording()
            {
                FullName = currentFullPath,
                TimeStamp = DateTime.UtcNow,
                Pinned = ObvolioApp.Instance.Recorder.PinNewRecordings,
            };
        }

        // Handle recording stopped
        void OnRecordingStopped()
        {
            // Nothing happens unless a start was handled by this set. Takes shorter than the
            // recorder's minimum length are discarded. Otherwise the take is saved to its chosen
            // path, listed first, and the set is saved. Any failure is logged, the take discarded
            // and an error shown.
            if (_currentRecording != null)
            {
                // Get the recording length
                _currentRecording.Length = _recorder.Controller.RecordingLength;

                // Abort if recording was too short
                if (_currentRecording.Length < _recorder.MinimumRecordingLength)
                {
                    // Discard the recording
                    _recorder.Controller.DiscardRecording();
                }
                else
                {
                    try
                    {
                        // Ensure the target folder exists
                        if (!Directory.Exists(this.RecordingFolderResolved))
                        {
                            Directory.CreateDirectory(this.RecordingFolderResolved);
                        }

                        // Save the recording to disk
                        _recorder.Controller.SaveRecording(_currentRecording.FullName);

                        // Increment only if used
                        if (_currentRecordingUsedCounter)
                        {
                            // Advances past the number just used, so after saving "Recording 0007"
                            // the next start tries 8.
                            Counter++;
                            OnModified();
                        }

                        // Save changes
                        _recordings.Insert(0, _currentRecording);
                        OnModified();
                        // The list is now non-empty, so CanDiscard is false and this writes the
                        // file.
                        Save(null);
                    }
                    catch (Exception x)
                    {
                        Log.Exception("Failed to save recording", x);
                        _recorder.Controller.DiscardRecording();
                        ObvolioApp.Instance.ShowError(string.Format("Failed to save recording - {0}", x.Message));
                    }
                }

            }

            // Cleared whether the take was saved, discarded or failed, so a later stop without a
            // start does nothing.
            _currentRecording = null;
        }

        // Format a filename for a new recording
        string FormatFileName(out bool counterUsed)
        {
            // Register counter (#### etc...)
            bool localCounterUsed = false;
            // Registers variables of 1 to 9 '#' characters for this one resolve, each giving
            // Counter zero-padded to its length, then revokes them all.
            var vs = ObvolioApp.Instance.Environment.VariableScope;
            for (int i = 1; i < 10; i++)
            {
                // Copying i gives each closure its own width; with Counter 5, "##" yields "05" and
                // "####" yields "0005".
                int digits = i;
                vs.Register(new string('#', digits), () =>
                    {
                        // Set only if the resolver actually uses a counter variable, which tells
                        // OnRecordingStarted whether bumping Counter can avoid a name clash.
                        localCounterUsed = true;
                        return Counter.ToString("D" + digits.ToString());
                    });
            }

            // Resolve file name, substituting $(###)
            string fileName = ObvolioApp.Instance.Environment.VariableResolver.Resolve(RecordingFileNameFormat);

            // Revoke counter
            for (int i = 1; i < 10; i++)
            {
                vs.Revoke(new string('#', i));
            }

            counterUsed = localCounterUsed;
            return fileName;
        }

        // Events
        public event Action<int, Recording> RecordingAdded;
        /// <summary>
        /// RecordingAdded and RecordingRemoved are suppressed while _loading is set; RecordingMoved
        /// is not.
        /// </summary>
        public event Action<int, Recording> RecordingRemoved;
        public event Action<int, int> RecordingMoved;
        public event Action<int, Recording> RecordingChanged;
        public event Action CurrentRecordingChanged;

        // Recording changed notification
        void OnRecordingChanged(int index, Recording r)
        {
            if (RecordingChanged != null)
                RecordingChanged(index, r);
        }

        // Find a recording that matches a given display name
        // (Used when webinterface refers to a recording by display name)
        public Recording FindRecording(string displayName)
        {
            // Builds the path from RecordingFolder rather than RecordingFolderResolved and
            // compares it with FullName ignoring case; returns null when nothing matches.
            var fullname = Path.Combine(RecordingFolder, displayName);
            return _recordings.FirstOrDefault(x => string.Compare(x.FullName, fullname, true) == 0);
        }

        // Delete a recording
        public void DeleteRecording(Recording r)
        {
            // File delete errors are ignored, so the entry is removed and the set marked modified
            // even when a file remains.
            try
            {
                if (r.AudioFile != null)
                    File.Delete(r.AudioFile);
            }
            catch { }
            try
            {
                if (r.MidiFile != null)
                    File.Delete(r.MidiFile);
            }
            catch { }

            _recordings.Remove(r);

            OnModified();
        }

        // Delete all recordings
        public void ClearList()
        {
            // _loading silences RecordingRemoved for the clear and one Reload replaces it; the
            // files on disk are left in place.
            _loading = true;
            _recordings.Clear();
            _loading = false;
            if (Reload != null)
                Reload();
            OnModified();
        }

        // Rearrange the list
        public void MoveRecording(int from, int to)
        {
            // Raises RecordingMoved, which, unlike add and remove, isn't gated by _loading.
            _recordings.Move(from, to);
            OnModified();
        }

        /// <summary>
        /// Keeps folder and extension, swapping the base name: ("C:\a\x.wav", "y") gives
        /// "C:\a\y.wav".
        /// </summary>
        string ChangeFileName(string file, string newName)
        {
            return Path.Combine(Path.GetDirectoryName(file), newName + Path.GetExtension(file));
        }

        // Renames a recording
        public void RenameRecording(Recording recording, string newName)
        {
            // The comparison is case-sensitive, so changing only the letter case still renames.
            // The new base name goes in RecordingFolderResolved; MIDI keeps .mid and audio keeps
            // its own extension, so "Recording 0003.w64" renamed to "Take" becomes "Take.w64".
            // Missing files are skipped, and an exception from File.Move propagates before
            // FullName changes.
            if (recording.DisplayName == newName)
                return;
            
            // Work out new full name
            string newFullName = Path.Combine(RecordingFolderResolved, newName);

            // Rename the MIDI file if it exists
            if (recording.MidiFile != null)
            {
                string newMidiName = newFullName + ".mid";
                if (File.Exists(recording.MidiFile))
                {
                    File.Move(recording.MidiFile, newMidiName);
                }
            }

            // Rename the .wav file if it exists
            if (recording.AudioFile != null)
            {
                string ext = Path.GetExtension(recording.AudioFile);
                string newWavName = newFullName + ext;
                if (File.Exists(recording.AudioFile))
                {
                    File.Move(recording.AudioFile, newWavName);
                }
            }

            // Change the full filename
            recording.FullName = newFullName;

            // Notify
            OnRecordingChanged(_recordings.IndexOf(recording), recording);

            // Mark as modifed
            OnModified();
        }

        /// <summary>
        /// Does nothing when the flag already matches; otherwise raises RecordingChanged with the
        /// list index (-1 if not listed) and marks the set modified.
        /// </summary>
        public void SetRecordingPinned(Recording r, bool pinned)
        {
            if (r.Pinned == pinned)
                return;

            r.Pinned = pinned;

            // Notify
            OnRecordingChanged(_recordings.IndexOf(r), r);

            // Mark as modifed
            OnModified();
        }

        Recording _currentRecording;
        /// <summary>
        /// The setter raises CurrentRecordingChanged; OnRecordingStarted and OnRecordingStopped
        /// write the field directly and raise nothing.
        /// </summary>
        public Recording CurrentRecording
        {
            get { return _currentRecording; }
            set
            {
                _currentRecording = value;
                if (CurrentRecordingChanged != null)
                    CurrentRecordingChanged();
            }
        }


        /// <summary>
        /// Set in OnRecordingStarted from FormatFileName and read in OnRecordingStopped to decide
        /// whether to advance Counter.
        /// </summary>
        bool _currentRecordingUsedCounter;

        /// <summary>
        /// Raised after Load and ClearList, where per-item events were suppressed, so listeners
        /// rebuild from Recordings.
        /// </summary>
        public event Action Reload;
    }

}
