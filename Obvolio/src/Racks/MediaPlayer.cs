/*
 * Holds a list of media files, one of them selected, and plays that file through named MIDI and
 * audio output ports. Changing the selection prepares a new connected file, marks the old one for
 * teardown and opens an empty update on the owner. The route-operation hooks further down then use
 * `_fileToConnect` and `_fileToDisconnect`: they ramp down the outgoing file, attach the incoming
 * one to the execution group, swap `_connectedFile` and move the transport event subscriptions to
 * it. A state manager saves and restores the selected file, gain, speed, pan/fade, notes, color,
 * sync mode and solo flags, using per-behaviour bit flags. The file list also serves as the preset
 * list, so preset index and file index are the same number.
 */
using Obvolio.Core;
using static Obvolio.Core.Profiler;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    /// <summary>
    /// Acts as a routable source only: it exposes MIDI and audio sources but no targets. It also
    /// serves as the state-manager site for its own `SavedState` type.
    /// </summary>
    public class MediaPlayer : RoutableObject, IObjectWithDescription, IObjectWithObjects, IObjectWithState, IStateManagerSite<MediaPlayer.SavedState>, IObjectWithPresets, IBindingClass, IJsonLoaded, IObjectWithTransport, IObjectWithSoloControl, IGenericBindableObject, IRootObjectName
    {
        #region Constructors and Destructors

        /// <summary>
        /// The constructor builds the state manager and the execution group before any JSON load.
        /// The `KeepInstance` fields can then be filled into these existing objects.
        /// </summary>
        public MediaPlayer()
        {
            UISettings = new Dictionary<string, object>();
            // The state manager starts with `Behaviour.Default` (selected file, gain, pan/fade,
            // play range) enabled out of the full `Behaviour.Implemented` set.
            _stateManager = new StateManager<MediaPlayer.SavedState>(this, Behaviour.Default, Behaviour.Implemented);
            _executionGroup = new ExecutionGroup(this) { DebugName = "Media Player" };
        }

        /// <summary>
        /// When the owner is a rack, the name is prefixed with the rack's qualified display name,
        /// giving "&lt;rack&gt; - Media Player "&lt;name&gt;"". Otherwise only the translated
        /// "Media Player" label with the name is used.
        /// </summary>
        string IRootObjectName.Name
        {
            get
            {
                if (Owner != null && Owner.IsRack)
                    return ((RackBase)Owner).QualifiedDisplayName + " - " + string.Format(Translation.T("Media Player \"{0}\""), Name);
                else
                    return string.Format(Translation.T("Media Player \"{0}\""), Name);
            }
        }

        /// <summary>
        /// Always reports 0, so every media player shares the same sort position among root object
        /// names.
        /// </summary>
        int IRootObjectName.SortOrder
        {
            get
            {
                return 0;
            }
        }

        #endregion

        #region Protected Virtual Methods

        /// <summary>
        /// Follows the same pattern as the other setters: the first argument to `OnModified` is the
        /// state manager's external-behaviour answer for the behaviour that changed, here
        /// `SlotColor`.
        /// </summary>
        protected override void OnSlotColorModified()
        {
            OnModified(_stateManager.GetExternalBehaviour(Behaviour.SlotColor), ModifySource.SlotColor);
        }

        public override void AllSoundsOff()
        {
            base.AllSoundsOff();
        }

        #endregion

        #region Public Properties

        public override RoutableObjectKind Kind
        {
            get { return RoutableObjectKind.MediaPlayer; }
        }

        public override bool CanUserRename
        {
            get { return true; }
        }

        public override bool CanUserMove
        {
            get { return true; }
        }

        /// <summary>
        /// Runs after deserialization. It links every loaded MIDI port, audio port and file back to
        /// this player, because the JSON reader builds them without an owner. Each list is
        /// null-checked because a document may lack the key.
        /// </summary>
        void IJsonLoaded.OnJsonLoaded(IJsonReader r)
        {
            if (_midiPorts != null)
            {
                _midiPorts.ForEach(x => x.Owner = this);
            }


            if (_audioPorts != null)
            {
                _audioPorts.ForEach(x => x.Owner = this);
            }

            if (_files != null)
            {
                _files.ForEach(x => x.Owner = this);
            }

        }

        /// <summary>
        /// Only the MIDI ports are reported as child objects; audio ports and files are not
        /// included.
        /// </summary>
        IEnumerable<object> IObjectWithObjects.GetObjects()
        {
            return _midiPorts;
        }


        #endregion

        #region Activation

        /// <summary>
        /// MIDI ports get their owner before `base.Open` runs, so they are already linked when the
        /// base class opens the object. The app is then told that media-player variables changed.
        /// </summary>
        public override void Open()
        {
            foreach (var p in _midiPorts)
            {
                p.Owner = this;
            }
            base.Open();
            ObvolioApp.Instance.MediaPlayerVariablesChanged();
        }

        /// <summary>
        /// This is the reverse of `Open`: the base class closes first, and only then are the MIDI
        /// ports unlinked from this player.
        /// </summary>
        public override void Close()
        {
            base.Close();
            foreach (var p in _midiPorts)
            {
                p.Owner = null;
            }
            ObvolioApp.Instance.MediaPlayerVariablesChanged();
        }




        #endregion

        #region Preset Management

        /// <summary>
        /// Builds the preset label from the selection. For example, index 2 named "Intro" with play
        /// range "Verse" gives "3: Intro (Verse)". An error turns it into "Failed: 3: Intro
        /// (Verse)". No selection gives "-". Without the media-player feature the result is
        /// "(Unsupported)", which overrides everything else.
        /// </summary>
        public string SelectedPresetName
        {
            get
            {
                string name = SelectedFileName != null ? string.Format("{0}: {1}", SelectedFileIndex + 1, SelectedFileName) : "-";
                if (SelectedFile != null && SelectedFile.CurrentPlayRange != null)
                    name = name + " (" + SelectedFile.CurrentPlayRange.Name + ")";
                if (ErrorMessage != null)
                    name = string.Format("Failed: {0}", name);
                if (!Edition.Has(Feature.MediaPlayer))
                    name = "(Unsupported)";
                return name;
            }
        }

        /// <summary>
        /// The getter guards against a stale stored index. If files were removed and
        /// `_selectedFileIndex` now points past the end, it reports -1 instead.
        /// </summary>
        public int SelectedFileIndex
        {
            get
            {
                if (_selectedFileIndex < 0 || _selectedFileIndex >= Files.Count)
                    return -1;
                return _selectedFileIndex;
            }

            // Any out-of-range value, including one past the end, is normalised to -1. The change
            // path runs when the index differs, or when an error message is set. So re-selecting a
            // file that failed to connect retries the connection.
            set
            {
                if (value < 0 || value >= Files.Count)
                    value = -1;

                if (value != _selectedFileIndex || _errorMessage != null)
                {
                    _selectedFileIndex = value;
                    OnSelectedFileChanged();
                    OnModified(true, ModifySource.MediaPlayerSelectedFile);
                    ObvolioApp.Instance.MediaPlayerVariablesChanged();
                }
            }
        }

        /// <summary>
        /// Serialized as "selectedFile". The setter goes through `FileFromName`, and any negative
        /// or out-of-range result is turned into -1 by the `SelectedFileIndex` setter.
        /// </summary>
        [JsonAttribute("selectedFile")]
        public string SelectedFileName
        {
            get
            {
                if (_selectedFileIndex >= 0 && _selectedFileIndex<Files.Count)
                    return Files[_selectedFileIndex].Name;
                return null;
            }
            set
            {
                SelectedFileIndex = FileFromName(value);
            }
        }

        /// <summary>
        /// Returns 0 when no file is selected, so callers can use it without checking
        /// `SelectedFile`.
        /// </summary>
        public int PlayRangeCount
        {
            get
            {
                if (SelectedFile == null)
                    return 0;
                return SelectedFile.PlayRanges.Count;
            }
        }

        /// <summary>
        /// Returns -1 when no file is selected. It also returns -1 when the file has no current
        /// play range, because `IndexOf(null)` finds nothing.
        /// </summary>
        public int SelectedPlayRangeIndex
        {
            get
            {
                if (SelectedFile == null)
                    return -1;
                return SelectedFile.PlayRanges.IndexOf(SelectedFile.CurrentPlayRange);
            }
        }

        /// <summary>
        /// Setting an unknown non-null name changes nothing. Setting null clears the range, because
        /// `FirstOrDefault` then returns null and the null check lets it through. With no selected
        /// file, the setter is ignored.
        /// </summary>
        public string SelectedPlayRange
        {
            get
            {
                if (SelectedFile != null && SelectedFile.CurrentPlayRange != null)
                    return SelectedFile.CurrentPlayRange.Name;
                return null;
            }
            set
            {
                if (SelectedFile != null)
                {
                    var pr = SelectedFile.PlayRanges.FirstOrDefault(x => x.Name == value);
                    if (pr != null || value == null)
                    {
                        SelectedFile.CurrentPlayRange = pr;
                    }
                }
            }
        }

        /// <summary>
        /// Steps through the files with wrap-around. With 5 files: index 4 and delta +1 gives 0;
        /// index 0 and delta -1 gives 4; no selection (-1) and delta +1 gives 0. A delta larger
        /// than the list does not wrap modulo. For example, +7 from index 1 gives 8, which is ≥ 5,
        /// so the result is 0. An empty list gives -1.
        /// </summary>
        public void NextFile(int delta)
        {
            int newIndex = SelectedFileIndex + delta;
            if (newIndex < 0)
                newIndex = Files.Count - 1;
            else if (newIndex >= Files.Count)
                newIndex = Files.Count > 0 ? 0 : -1;
            SelectedFileIndex = newIndex;
        }

        /// <summary>
        /// Uses positions 0..Count, where 0 means "no play range" and position n means
        /// `PlayRanges[n-1]`. With 3 ranges, going +1 from the last range (position 3) reaches 4,
        /// which is greater than 3, so it wraps to 0 and clears the range. Going -1 from no range
        /// gives -1, which wraps to 3, the last range. A current range that is not in the list
        /// counts as position 0.
        /// </summary>
        public void NextPlayRange(int delta)
        {
            var file = SelectedFile;
            if (file == null)
                return;

            int newIndex = 0;
            if (file.CurrentPlayRange != null)
                newIndex = file.PlayRanges.IndexOf(file.CurrentPlayRange) + 1;

            newIndex = newIndex + delta;

            if (newIndex < 0)
                newIndex = file.PlayRanges.Count;
            else if (newIndex > file.PlayRanges.Count)
                newIndex = 0;

            if (newIndex == 0)
                file.CurrentPlayRange = null;
            else
                file.CurrentPlayRange = file.PlayRanges[newIndex - 1];
        }

        /// <summary>
        /// Returns null only for a negative stored index; otherwise it indexes `_files` directly
        /// with the raw field.
        /// </summary>
        public MediaFile SelectedFile
        {
            get
            {
                if (_selectedFileIndex < 0)
                    return null;
                return _files[_selectedFileIndex];
            }
        }

        /// <summary>
        /// `IndexWhere` finds the file whose name matches; the result is fed into
        /// `SelectedFileIndex`, which normalises any miss.
        /// </summary>
        int FileFromName(string name)
        {
            return _files.IndexWhere(x => x.Name == name);
        }

        /// <summary>
        /// `AllExtensions` is the union of the audio and MIDI lists. Matching in
        /// `DetermineMediaFileType` is case-insensitive and done without the leading dot.
        /// </summary>
        public static string[] AllExtensions =
        {
            "wav", "w64", "mp3", "flac", "mid", "midi",
        };

        public static string[] AudioExtensions =
        {
            "wav", "w64", "mp3", "flac",
        };

        public static string[] MidiExtensions =
        {
            "mid", "midi"
        };

        #endregion

        #region Playback

        /// <summary>
        /// Holds the message of the last failed file connection. `OnSelectedFileChanged` clears the
        /// field directly, and the property setter also refreshes the display.
        /// </summary>
        string _errorMessage;

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }

            set
            {
                _errorMessage = value;
                OnUpdateDisplay();
            }
        }

        /// <summary>
        /// Wraps `ConnectedMediaFile.Create` so that any exception is logged and recorded in
        /// `ErrorMessage`, and null is returned instead. A successful connect clears an earlier
        /// error. Callers treat a null result as "nothing to connect".
        /// </summary>
        ConnectedMediaFile CreateConnectedFile()
        {
            try
            {
                var file = ConnectedMediaFile.Create(this, SelectedFile);
                ErrorMessage = null;
                return file;
            }
            catch (Exception x)
            {
                Log.Exception("Error connecting media file '" + SelectedFile.FileName + "'", x);
                ErrorMessage = x.Message;
                return null;
            }
        }

        /// <summary>
        /// Starts the file swap. A new connected file is created, and the current one is marked for
        /// disconnect. An owner update is opened only when there is something to connect or
        /// disconnect. If routes are not connected, nothing is created here; `OnRoutesWillConnect`
        /// creates the file later.
        /// </summary>
        void OnSelectedFileChanged()
        {
            _errorMessage = null;
            OnUpdateDisplay();

            if (RoutesConnected)
            {
                _fileToConnect = CreateConnectedFile();
                _fileToDisconnect = _connectedFile;
                if (_fileToConnect != null || _fileToDisconnect != null)
                {
                    // The update pair has nothing in between. It lets the owner's update cycle
                    // run, and the route-operation hooks below consume the pending
                    // `_fileToConnect` and `_fileToDisconnect`.
                    Owner.StartUpdate("switch media files");
                    Owner.EndUpdate();
                }
            }
        }

        /// <summary>
        /// `FileWillDisconnect` is raised in `OnRouteOperationDidFinish` before the outgoing file
        /// is unsubscribed and disconnected. `FileDidConnect` is raised after the swap. Its
        /// argument is null when a file was only disconnected.
        /// </summary>
        public event Action<ConnectedMediaFile> FileWillDisconnect;
        public event Action<ConnectedMediaFile> FileDidConnect;

        void OnFileWillDisconnect(ConnectedMediaFile file)
        {
            FileWillDisconnect?.Invoke(file);
        }

        /// <summary>
        /// Runs after `_connectedFile` has been swapped. It applies the stored sync mode to the new
        /// transport and, for a song owner, has the transport manager re-read this object's
        /// transport. It then raises `FileDidConnect` and points the peak proxy at the new file's
        /// peaks, or at null when nothing is connected.
        /// </summary>
        void OnFileDidConnect(ConnectedMediaFile next)
        {
            SetupPlayerSlaveMode();
            if (Owner is Song song)
            {
                song.TransportManager.UpdateObjectTransport(this);
            }
            FileDidConnect?.Invoke(next);
            _audioPeaksProxy.Source = _connectedFile?.GetAudioPeaks();
        }

        /// <summary>
        /// A single proxy object is handed out through `AudioPeaks`, so consumers keep one
        /// reference while its `Source` changes with each connected file.
        /// </summary>
        AudioPeakReaderProxy _audioPeaksProxy = new AudioPeakReaderProxy();

        public ConnectedMediaFile ConnectedFile
        {
            get
            {
                return _connectedFile;
            }
        }

        public IAudioPeaks AudioPeaks
        {
            get
            {
                return _audioPeaksProxy;
            }
        }

        /// <summary>
        /// `Play`, `Pause` and `StopPlay` are silent no-ops when no file is connected.
        /// </summary>
        public void Play()
        {
            _connectedFile?.FilePlayer.Transport.Play();
        }

        public void Pause()
        {
            _connectedFile?.FilePlayer.Transport.Pause();
        }

        public void StopPlay()
        {
            _connectedFile?.FilePlayer.Transport.StopPlay();
        }

        /// <summary>
        /// Plays when stopped or paused. While playing, it stops; the pause variant below pauses
        /// instead.
        /// </summary>
        public void TogglePlayStop()
        {
            if (TransportState == TransportState.Playing)
                StopPlay();
            else
                Play();
        }

        public void TogglePlayPause()
        {
            if (TransportState == TransportState.Playing)
                Pause();
            else
                Play();
        }

        /// <summary>
        /// Holds the last transport state that was reported, so `TransportStateChanged` fires only
        /// on a real change and not on every notification from the transport.
        /// </summary>
        TransportState _prevState;

        public TransportState TransportState
        {
            get
            {
                // Reports `Stopped` when no file is connected.
                return _connectedFile?.FilePlayer.Transport.State ?? TransportState.Stopped;
            }
        }

        /// <summary>
        /// Subscribed to the connected transport's `StateChanged` in `OnRouteOperationDidFinish`.
        /// The event fires only when the state differs from `_prevState`, but the display refresh
        /// happens on every call.
        /// </summary>
        void FireTransportChangeEvent()
        {
            if (TransportState != _prevState)
            {
                _prevState = TransportState;
                if (TransportStateChanged != null)
                    TransportStateChanged();
            }

            OnUpdateDisplay();
        }

        public event Action TransportStateChanged;

        public event Action EndOfTrack;

        /// <summary>
        /// Forwarded from the connected transport's `EndOfTrack`, which is subscribed and
        /// unsubscribed together with `StateChanged`.
        /// </summary>
        void FireEndOfTrack()
        {
            EndOfTrack?.Invoke();
        }

        /// <summary>
        /// The marker methods delegate to the connected file and do nothing when none is connected.
        /// </summary>
        public void NextMarker()
        {
            _connectedFile?.NextMarker();
        }

        public void PreviousMarker()
        {
            _connectedFile?.PreviousMarker();
        }

        public void JumpToMarker(int markerNumber)
        {
            _connectedFile?.JumpToMarker(markerNumber);
        }

        public void JumpToMarker(MediaMarker m)
        {
            _connectedFile?.JumpToMarker(m);
        }

        /// <summary>
        /// Replacing the list detaches the old files and attaches the new ones. It also tries to
        /// keep the current selection by name, and renames saved preset entries for files whose
        /// `Name` differs from their `OriginalName`.
        /// </summary>
        public List<MediaFile> Files
        {
            get
            {
                return _files;
            }

            set
            {
                if (_files != null)
                {
                    _files.ForEach(x => x.Owner = null);
                }

                // The `SelectedFileIndex` getter still checks against the old list here. With no
                // selection, the first file is selected automatically only when the old list was
                // empty and the new one is not.
                if (SelectedFileIndex < 0)
                {
                    if (_files.Count == 0 && value.Count != 0)
                    {
                        _files = value;
                        // Setting the index through the property runs the full selection-change
                        // path, so the first file gets connected when routes are up.
                        SelectedFileIndex = 0;
                    }
                    else
                    {
                        _files = value;
                    }
                }
                else
                {
                    // Keeps the selection by name. If that name is missing from the new list, the
                    // raw index becomes whatever `FileFromName` returns, and the getter reports -1
                    // for it.
                    var currentFileName = SelectedFileName;
                    _files = value;
                    _selectedFileIndex = FileFromName(currentFileName);
                    // Called even when the same file stays selected at the same index, so the
                    // selected file is reconnected from the new list entry.
                    OnSelectedFileChanged();
                }

                // Update any state managers with renamed file info
                foreach (var f in _files.Where(x => x.Name != x.OriginalName))
                {
                    // Saved states still refer to a renamed file by its old name. They are
                    // rewritten so that loading a preset selects the renamed file.
                    foreach (var sf in _stateManager.SavedStates.Where(x => x.SelectedFileName == f.OriginalName))
                    {
                        sf.SelectedFileName = f.Name;
                    }
                }

                if (_files != null)
                {
                    _files.ForEach(x => x.Owner = this);
                }

                // The first argument is false here, unlike setters that ask the state manager for
                // an external-behaviour flag.
                OnModified(false, ModifySource.MediaPlayerFiles);
            }
        }

        /// <summary>
        /// Appends the files, sets this player as owner of all files again, and selects the first
        /// added file. For example, with 3 existing files, adding 2 selects index 3. Adding an
        /// empty sequence changes neither the selection nor the modified state.
        /// </summary>
        public void AddFiles(IEnumerable<MediaFile> files)
        {
            int oldCount = _files.Count;
            _files.AddRange(files);
            _files.ForEach(x => x.Owner = this);
            if (_files.Count > oldCount)
            {
                SelectedFileIndex = oldCount;
                OnModified(_stateManager.GetExternalBehaviour(Behaviour.SelectedFile), ModifySource.MediaPlayerAddFiles);
            }
        }

        /// <summary>
        /// Does nothing when no file is selected. Otherwise, the selected list slot is replaced in
        /// place and the index is unchanged.
        /// </summary>
        public void ReplaceSelectedFile(MediaFile file)
        {
            if (SelectedFileIndex < 0)
                return;

            // Remap all preset state saved entries
            var oldName = SelectedFile.Name;
            // This sets the list element directly, bypassing the Files setter, so ownership is
            // assigned here and the rename remap in that setter does not run.
            _files[SelectedFileIndex] = file;
            file.Owner = this;
            // Saved states that named the old file are pointed at the replacement, so presets keep
            // selecting this slot.
            if (file.Name != oldName)
            {
                foreach (var sf in _stateManager.SavedStates.Where(x => x.SelectedFileName == oldName))
                {
                    sf.SelectedFileName = file.Name;
                }
            }

            // The index did not change, so the `SelectedFileIndex` setter would not fire.
            // `OnSelectedFileChanged` is called directly so the replacement gets connected.
            OnSelectedFileChanged();
            OnModified(_stateManager.GetExternalBehaviour(Behaviour.SelectedFile), ModifySource.MediaPlayerReplaceFile);
        }

        /// <summary>
        /// Adds one stereo audio port with "Left" and "Right" channels and one MIDI port, each
        /// owned by this player. It appends to the existing lists rather than replacing them.
        /// </summary>
        public void CreateDefaultPorts()
        {
            var audioPort = new MediaPlayerAudioPort();
            audioPort.Name = Translation.T("Stereo Out");
            audioPort.Channels.Add(new MediaPlayerAudioPortChannel() { Name = Translation.T("Left") });
            audioPort.Channels.Add(new MediaPlayerAudioPortChannel() { Name = Translation.T("Right") });
            audioPort.Owner = this;

            _audioPorts.Add(audioPort);


            var midiPort = new MediaPlayerMidiPort();
            midiPort.Name = Translation.T("MIDI Out");
            midiPort.Owner = this;

            _midiPorts.Add(midiPort);
        }

        /// <summary>
        /// Serialized as "midiPorts". `CommitMidiPortEdits` may replace the whole list.
        /// </summary>
        [JsonAttribute("midiPorts")]
        List<MediaPlayerMidiPort> _midiPorts = new List<MediaPlayerMidiPort>();
        public List<MediaPlayerMidiPort> MidiPorts
        {
            get
            {
                return _midiPorts;
            }
        }

        /// <summary>
        /// Serialized as "audioPorts". `CommitAudioPortEdits` may replace the whole list.
        /// </summary>
        [JsonAttribute("audioPorts")]
        List<MediaPlayerAudioPort> _audioPorts = new List<MediaPlayerAudioPort>();
        public List<MediaPlayerAudioPort> AudioPorts
        {
            get
            {
                return _audioPorts;
            }
        }

        /// <summary>
        /// Makes a JSON round-trip copy of the ports, so the editor works on detached objects. Each
        /// MIDI file's port assignments are registered on the copied port with the same name.
        /// Assignments that name a port missing from the copy do not appear in the edit view.
        /// </summary>
        public List<MediaPlayerMidiPort> CloneMidiPortsForEditing()
        {
            var result = Json.Clone(_midiPorts);
            foreach (var f in _files.Where(x => x.Type == MediaFileType.Midi))
            {
                if (f.MidiPortAssignments != null)
                {
                    foreach (var a in f.MidiPortAssignments)
                    {
                        var port = result.FirstOrDefault(x => x.Name == a.PortName);
                        if (port != null)
                        {
                            port.RegisterAssignmentForEditing(f, a);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Holds the MIDI port list that an edit has just replaced. The disconnect hooks prefer it
        /// over `_midiPorts`, and `OnRouteOperationDidFinish` clears it.
        /// </summary>
        List<MediaPlayerMidiPort> _oldMidiPorts;

        /// <summary>
        /// Order matters: every file's MIDI assignments are cleared first, and then each edited
        /// port writes its assignments back. Assignments end up exactly as edited, with nothing
        /// left over from ports that were removed.
        /// </summary>
        public void CommitMidiPortEdits(List<MediaPlayerMidiPort> ports)
        {
            // Clear existing assignments
            Files.ForEach(x => x.MidiPortAssignments = null);

            // Apply assignments from all ports
            ports.ForEach(x => x.ApplyMidiAssignmentsAfterEditing());

            // Switch to new ports
            _oldMidiPorts = _midiPorts;
            // `_oldMidiPorts` is set before the reroute, so the disconnect hooks tear down the
            // ports that were actually connected, not the new list.
            _midiPorts = ports;
            _midiPorts.ForEach(x => x.Owner = this);

            // Reconnect
            ReconnectRoutes();

            OnModified(false, ModifySource.MediaPlayerCommitMidiPorts);
            OnPortsChanged();
        }


        /// <summary>
        /// Works like the MIDI version, but each assignment is matched by port name and then by
        /// channel name. A miss at either level drops that assignment from the edit view.
        /// </summary>
        public List<MediaPlayerAudioPort> CloneAudioPortsForEditing()
        {
            var result = Json.Clone(_audioPorts);
            foreach (var f in _files.Where(x => x.Type == MediaFileType.Audio && x.AudioPortAssignments != null))
            {
                foreach (var a in f.AudioPortAssignments)
                {
                    var port = result.FirstOrDefault(x => x.Name == a.PortName);
                    if (port != null)
                    {
                        var portChannel = port.Channels.FirstOrDefault(x => x.Name == a.PortChannel);
                        if (portChannel != null)
                        {
                            portChannel.RegisterAssignmentForEditing(f, a);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Holds the audio port list that an edit has just replaced. The disconnect hooks and
        /// `OnRoutesDidDisconnectFinal` use it, and it is cleared after the route operation.
        /// </summary>
        List<MediaPlayerAudioPort> _oldAudioPorts;

        public void CommitAudioPortEdits(List<MediaPlayerAudioPort> ports)
        {
            // Clear existing assignments
            Files.ForEach(x => x.AudioPortAssignments = null);

            // Apply assignments from all ports
            ports.ForEach(x => x.ApplyAudioAssignmentsAfterEditing());

            // Switch to new ports
            _oldAudioPorts = _audioPorts;
            // The replaced list stays in `_oldAudioPorts` until `OnRoutesDidDisconnectFinal`
            // releases its ports' owner links.
            _audioPorts = ports;
            _audioPorts.ForEach(x => x.Owner = this);

            // Reconnect
            ReconnectRoutes();

            OnModified(false, ModifySource.MediaPlayerAudioPorts);
            OnPortsChanged();
        }

        /// <summary>
        /// Serialized as "gain"; the default is 1.
        /// </summary>
        [JsonAttribute("gain")]
        private float _gain = 1;
        public float Gain
        {
            get
            {
                return _gain;
            }

            // Returns early when the value is unchanged, so a repeated set does not reapply or
            // mark the document modified. The gain goes both to the connected file and, while
            // routes are up, to every audio port's mixer.
            set
            {
                if (_gain == value)
                    return;

                _gain = value;

                if (_connectedFile != null)
                {
                    _connectedFile.SetGain(_gain);
                }

                if (RoutesConnected)
                {
                    foreach (var p in _audioPorts)
                    {
                        p.Mixer.Gain = value;
                    }
                }

                OnUpdateDisplay();
                OnModified(_stateManager.GetExternalBehaviour(Behaviour.GainLevel), ModifySource.MediaPlayerGain);
            }
        }


        /// <summary>
        /// Serialized as "speed"; the default is 1.
        /// </summary>
        [JsonAttribute("speed")]
        private float _speed = 1;
        public float Speed
        {
            get
            {
                return _speed;
            }

            // Speed applies only to the connected file. A file connected later gets the stored
            // value in `OnRouteOperationWillFinish`. Unlike `Gain`, this setter always notifies,
            // even when the value is unchanged.
            set
            {
                _speed = value;
                if (_connectedFile != null)
                    _connectedFile.SetSpeed(_speed);

                OnUpdateDisplay();
                OnModified(_stateManager.GetExternalBehaviour(Behaviour.Speed), ModifySource.MediaPlayerSpeed);
            }
        }
        /// <summary>
        /// Serialized as "panPosition". Pan and fade share the `PanAndFadeLevel` behaviour, so
        /// presets save and restore them together.
        /// </summary>
        [JsonAttribute("panPosition")]
        private float _panPosition;
        public float PanPosition
        {
            get
            {
                return _panPosition;
            }

            // Pushed to the port mixers only while routes are connected; otherwise only the field
            // changes.
            set
            {
                _panPosition = value;

                if (RoutesConnected)
                {
                    foreach (var p in _audioPorts)
                    {
                        p.Mixer.PanPosition = _panPosition;
                    }
                }

                OnUpdateDisplay();
                OnModified(_stateManager.GetExternalBehaviour(Behaviour.PanAndFadeLevel), ModifySource.MediaPlayerPan);
            }
        }

        /// <summary>
        /// Serialized as "fadePosition"; the default is 1.
        /// </summary>
        [JsonAttribute("fadePosition")]
        private float _fadePosition = 1;
        public float FadePosition
        {
            get
            {
                return _fadePosition;
            }

            set
            {
                _fadePosition = value;

                if (RoutesConnected)
                {
                    foreach (var p in _audioPorts)
                    {
                        p.Mixer.FadePosition = _fadePosition;
                    }
                }

                OnUpdateDisplay();
                OnModified(_stateManager.GetExternalBehaviour(Behaviour.PanAndFadeLevel), ModifySource.MediaPlayerFade);
            }
        }

        /// <summary>
        /// `KeepInstance` makes the JSON reader fill the dictionary created in the constructor
        /// instead of replacing it.
        /// </summary>
        [JsonAttribute("uiSettings", KeepInstance = true)]
        public Dictionary<string, object> UISettings
        {
            get;
            set;
        }


        [JsonAttribute("userNotes")]
        string _userNotes;
        public string UserNotes
        {
            get
            {
                return _userNotes;
            }

            // The document is marked modified before the display refresh. Notes are not gated by a
            // state-manager external behaviour.
            set
            {
                _userNotes = value;
                OnModified(false, ModifySource.MediaPlayerUserNotes);
                OnUpdateDisplay();
            }
        }


        /// <summary>
        /// Serialized and defaulting to true. The setter only stores the value, with no modify
        /// notification or display refresh.
        /// </summary>
        [JsonAttribute("musicalTimeFormat")]
        bool _musicalTimeFormat = true;

        public bool MusicalTimeFormat
        {
            get
            {
                return _musicalTimeFormat;
            }
            set
            {
                _musicalTimeFormat = value;
            }
        }



        /// <summary>
        /// The player can be routed only in editions that have the media-player feature;
        /// `SelectedPresetName` is gated by the same check.
        /// </summary>
        public override bool IsAvailableForRouting
        {
            get
            {
                return Edition.Has(Feature.MediaPlayer);
            }
        }

        /// <summary>
        /// Created in the constructor. It is named and started on the owner's engine in
        /// `OnRoutesWillConnect` and stopped in `OnRoutesDidDisconnect`. Incoming files attach
        /// their objects to it in `OnRouteOperationWillFinish`.
        /// </summary>
        ExecutionGroup _executionGroup;

        public ExecutionGroup ExecutionGroup
        {
            get { return _executionGroup; }
        }

        /// <summary>
        /// The document filename is passed on to each file before saving and after loading.
        /// </summary>
        public override void OnWillSave(string filename)
        {
            base.OnWillSave(filename);
            Files.ForEach(x => x.OnWillSave(filename));
        }

        public override void OnDidLoad(string filename)
        {
            base.OnDidLoad(filename);
            Files.ForEach(x => x.OnDidLoad(filename));
        }


        #endregion

        #region Route Connection

        /// <summary>
        /// Records the sync mode at the start of each route operation.
        /// </summary>
        public override void OnRouteOperationWillStart()
        {
            _preRouteSyncMode = _syncMode;
            base.OnRouteOperationWillStart();
        }

        /// <summary>
        /// Ports get ready to connect. If no file is pending from a selection change, one is
        /// created now, so a fresh connect (after opening, for example) attaches the selected file.
        /// The execution group is renamed to the player's current name and started before
        /// connections are made.
        /// </summary>
        public override void OnRoutesWillConnect()
        {
            base.OnRoutesWillConnect();
            MidiPorts.ForEach(x => x.OnRoutesConnecting());
            AudioPorts.ForEach(x => x.OnRoutesConnecting());

            if (_fileToConnect == null)
                _fileToConnect = CreateConnectedFile();

            _executionGroup.DebugName = Name;
            _executionGroup.Start(Owner.Environment.Engine);
        }

        /// <summary>
        /// Uses the replaced port lists when an edit has just swapped them. The currently connected
        /// file becomes the outgoing one; after a selection change this is the same object
        /// `OnSelectedFileChanged` already stored.
        /// </summary>
        public override void OnRoutesWillDisconnect()
        {
            base.OnRoutesWillDisconnect();
            (_oldMidiPorts ?? _midiPorts).ForEach(x => x.OnRoutesWillDisconnect());
            (_oldAudioPorts ?? _audioPorts).ForEach(x => x.OnRoutesWillDisconnect());
            _fileToDisconnect = _connectedFile;
        }

        public override void OnRouteOperationDidStart()
        {
            base.OnRouteOperationDidStart();
        }

        /// <summary>
        /// Ramps down the outgoing file as the reroute animation begins; its transport is stopped
        /// when the animation finishes.
        /// </summary>
        public override void OnRerouteAnimationStarting()
        {
            base.OnRerouteAnimationStarting();
            if (_fileToDisconnect != null)
            {
                _fileToDisconnect.RampDown();
            }
        }

        public override void OnRerouteAnimationFinished()
        {
            base.OnRerouteAnimationFinished();
            if (_fileToDisconnect != null)
            {
                _fileToDisconnect.FilePlayer.Transport.StopPlay();
            }
        }

        /// <summary>
        /// The incoming file is connected into the execution group and given the current gain and
        /// speed, because `ConnectedMediaFile.Create` received neither. The outgoing file's objects
        /// are stopped here but disconnected only in `OnRouteOperationDidFinish`.
        /// </summary>
        public override void OnRouteOperationWillFinish()
        {
            base.OnRouteOperationWillFinish();

            if (_fileToConnect != null)
            {
                _fileToConnect.ConnectAndStartObjects(_executionGroup);
                _fileToConnect.SetGain(_gain);
                _fileToConnect.SetSpeed(_speed);
            }

            if (_fileToDisconnect != null)
            {
                _fileToDisconnect.StopObjects();
            }
        }

        public override void OnRoutesDidConnect()
        {
            base.OnRoutesDidConnect();
        }

        /// <summary>
        /// The execution group is stopped before the base class handles the disconnect.
        /// </summary>
        public override void OnRoutesDidDisconnect()
        {
            _executionGroup.Stop();
            base.OnRoutesDidDisconnect();
        }

        /// <summary>
        /// Final teardown runs on the ports that were connected, which may be the replaced lists.
        /// The replaced lists are then unlinked from this player, since they are no longer part of
        /// it.
        /// </summary>
        public override void OnRoutesDidDisconnectFinal()
        {
            (_oldMidiPorts ?? _midiPorts).ForEach(x => x.OnRoutesDidDisconnectFinal());
            (_oldAudioPorts ?? _audioPorts).ForEach(x => x.OnRoutesDidDisconnectFinal());
            if (_oldAudioPorts != null)
                _oldAudioPorts.ForEach(x => x.Owner = null);
            if (_oldMidiPorts != null)
                _oldMidiPorts.ForEach(x => x.Owner = null);
            base.OnRoutesDidDisconnectFinal();
        }

        /// <summary>
        /// Completes the swap. The incoming file becomes `_connectedFile` and gets the transport
        /// subscriptions first. The outgoing file announces its disconnect, loses its subscriptions
        /// and is disconnected. `_connectedFile` is cleared only when nothing replaced it.
        /// </summary>
        public override void OnRouteOperationDidFinish()
        {
            base.OnRouteOperationDidFinish();

            if (_fileToConnect != null)
            {
                _connectedFile = _fileToConnect;
                _connectedFile.FilePlayer.Transport.StateChanged += FireTransportChangeEvent;
                _connectedFile.FilePlayer.Transport.EndOfTrack += FireEndOfTrack;
            }

            if (_fileToDisconnect != null)
            {
                OnFileWillDisconnect(_fileToDisconnect);

                _fileToDisconnect.FilePlayer.Transport.StateChanged -= FireTransportChangeEvent;
                _fileToDisconnect.FilePlayer.Transport.EndOfTrack -= FireEndOfTrack;
                _fileToDisconnect.Disconnect();
                if (_fileToConnect == null)
                    _connectedFile = null;
            }

            // `OnFileDidConnect` also covers a disconnect-only operation: with a null argument it
            // clears the peak source.
            if (_fileToDisconnect != null || _fileToConnect != null)
            {
                OnFileDidConnect(_fileToConnect);
            }

            // Cleanup
            _fileToConnect = null;
            // The pending fields and replaced port lists are reset, so the next route operation
            // starts empty and stale objects are not reused.
            _fileToDisconnect = null;
            _oldAudioPorts = null;
            _oldMidiPorts = null;
        }


        #endregion

        #region Dynamic Routing

        /// <summary>
        /// Lists MIDI port names as sources. The view filter is ignored, and an absent list gives
        /// an empty sequence.
        /// </summary>
        public override IEnumerable<string> GetMidiSources(bool viewFiltered)
        {
            if (MidiPorts == null)
                return Enumerable.Empty<string>();
            return MidiPorts.Select(x => x.Name);
        }

        /// <summary>
        /// There are no MIDI or audio targets, so the target methods return empty sequences or
        /// null.
        /// </summary>
        public override IEnumerable<string> GetMidiTargets(bool viewFiltered)
        {
            yield break;
        }

        public override IEnumerable<string> GetAudioSources(bool viewFiltered)
        {
            if (_audioPorts == null)
                return Enumerable.Empty<string>();
            return _audioPorts.Select(x => x.Name);
        }

        public override IEnumerable<string> GetAudioTargets(bool viewFiltered)
        {
            yield break;
        }

        /// <summary>
        /// Looks the port up by name and returns its controller hook. With duplicate names the
        /// first port wins; an unknown name gives null.
        /// </summary>
        public override MidiControllerHook GetMidiSourceControllerHook(string name)
        {
            if (MidiPorts == null)
                return null;

            var port = MidiPorts.FirstOrDefault(x => x.Name == name);
            if (port != null)
                return port._midiControllerHook;
            return null;
        }

        /// <summary>
        /// Returns the named port's output router, which is what downstream routes receive MIDI
        /// from.
        /// </summary>
        public override MidiRouter GetMidiSource(string name)
        {
            if (MidiPorts == null)
                return null;

            var port = MidiPorts.FirstOrDefault(x => x.Name == name);
            if (port != null)
                return port._midiOutputRouter;
            return null;
        }

        public override MidiMuxer GetMidiTarget(string name)
        {
            return null;
        }

        /// <summary>
        /// Only ports not marked as input are offered. The returned mixer is the same object the
        /// `Gain`, `PanPosition` and `FadePosition` setters write to.
        /// </summary>
        public override IAudioSource GetAudioSource(string name)
        {
            if (_audioPorts == null)
                return null;

            var port = _audioPorts.FirstOrDefault(x => x.IsInput == false && x.Name == name);
            if (port == null)
                return null;
            return port.Mixer;
        }

        public override AudioMixer GetAudioTarget(string name)
        {
            return null;
        }

        /// <summary>
        /// Resolution is exact: the name is returned unchanged if a port has it, otherwise null.
        /// </summary>
        public override string ResolveMidiSource(string name)
        {
            if (MidiPorts != null && MidiPorts.Any(x => x.Name == name))
            {
                return name;
            }
            return null;
        }

        public override string ResolveMidiTarget(string name)
        {
            return null;
        }

        public override string ResolveAudioSource(string name)
        {
            if (_audioPorts != null && _audioPorts.Any(x => x.Name == name))
            {
                return name;
            }
            return null;
        }

        public override string ResolveAudioTarget(string name)
        {
            return null;
        }

        #endregion

        #region State Management

        /// <summary>
        /// Serialized as "files" with `KeepInstance`, so the JSON reader fills the existing list;
        /// `OnJsonLoaded` then sets each file's owner.
        /// </summary>
        [JsonAttribute("files", KeepInstance = true)]
        List<MediaFile> _files = new List<MediaFile>();

        /// <summary>
        /// Stored under the JSON key "resendControllers"; the property is `ResetControllers`.
        /// </summary>
        [JsonAttribute("resendControllers")]
        bool _resetControllers = false;



        /// <summary>
        /// The two deprecated keys are setter-only. Older documents pass their saved states and
        /// behaviour value to the state manager's `Upgrade`, and these keys are never written back.
        /// </summary>
        [JsonAttribute("states", Deprecated = true)]
        private Dictionary<long, SavedState> UpdatedSavedStates
        {
            set
            {
                _stateManager.Upgrade(value);
            }
        }

        [JsonAttribute("stateBehaviour", Deprecated = true)]
        private int UpdatedStateBehaviour
        {
            set
            {
                _stateManager.Upgrade(value);
            }
        }

        /// <summary>
        /// `KeepInstance` reuses the manager built in the constructor, so it keeps this player as
        /// its site along with the default and implemented behaviour masks.
        /// </summary>
        [JsonAttribute("stateManager", KeepInstance = true)]
        StateManager<SavedState> _stateManager;



        /// <summary>
        /// -1 means no selection. This raw field can fall out of range after list changes, which is
        /// why `SelectedFileIndex` validates it on read.
        /// </summary>
        [JsonAttribute("selectedFileIndex")]
        int _selectedFileIndex = -1;

        #endregion

        #region IStateManagerSite

        string IStateManagerSite<SavedState>.ObjectKindName
        {
            get
            {
                return "MediaPlayer";
            }
        }

        /// <summary>
        /// Captures every value whatever the behaviours argument holds; the behaviour set is
        /// applied when states are loaded or merged.
        /// </summary>
        SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
        {
            return new SavedState
            {
                SelectedFileName = SelectedFileName,
                SelectedPlayRange = SelectedPlayRange,
                Solo = Solo,
                SoloControl = SoloControl,
                GainLevel = Gain,
                Speed = Speed,
                PanPosition = PanPosition,
                FadePosition = FadePosition,
                UserNotes = UserNotes,
                Color = Color,
                SyncMode = SyncMode,
            };
        }

        /// <summary>
        /// A placeholder state that saves only the selected-file behaviour with a null name. A null
        /// name normally matches no file, so applying it clears the selection.
        /// </summary>
        SavedState IStateManagerSite<SavedState>.CreateMissingState()
        {
            return new SavedState
            {
                SavedBehaviour = Behaviour.SelectedFile,
                SelectedFileName = null,
            };
        }

        /// <summary>
        /// The play range is restored only inside the selected-file branch, because it is looked up
        /// by name on the file just selected. Solo and solo control are written to their fields
        /// directly, skipping those setters' owner update and modify notification. The other values
        /// go through their setters, so their side effects run.
        /// </summary>
        void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.SelectedFile))
            {
                SelectedFileName = state.SelectedFileName;
                if (behaviours.Contains(Behaviour.SelectedPlayRange))
                    SelectedPlayRange = state.SelectedPlayRange;
            }

            if (behaviours.Contains(Behaviour.Solo))
            {
                _solo = state.Solo;
            }

            if (behaviours.Contains(Behaviour.SoloControl))
            {
                _soloControl = state.SoloControl;
            }


            if (behaviours.Contains(Behaviour.GainLevel))
            {
                Gain = state.GainLevel;
            }

            if (behaviours.Contains(Behaviour.Speed))
            {
                Speed = state.Speed;
            }

            if (behaviours.Contains(Behaviour.PanAndFadeLevel))
            {
                PanPosition = state.PanPosition;
                FadePosition = state.FadePosition;
            }

            if (behaviours.Contains(Behaviour.UserNotes))
            {
                UserNotes = state.UserNotes;
            }

            if (behaviours.Contains(Behaviour.SlotColor))
            {
                Color = state.Color;
            }

            if (behaviours.Contains(Behaviour.SyncMode))
            {
                SyncMode = state.SyncMode;
            }

            CoreEngine.SystemTimeMS();
        }

        /// <summary>
        /// Copies from the external state into the internal one only the fields whose behaviour is
        /// in the set. The play-range field follows the same nesting under the selected-file
        /// behaviour as in `LoadState`.
        /// </summary>
        void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState stateExternal, StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.SelectedFile))
            {
                stateInternal.SelectedFileName = stateExternal.SelectedFileName;
                if (behaviours.Contains(Behaviour.SelectedPlayRange))
                {
                    stateInternal.SelectedPlayRange = stateExternal.SelectedPlayRange;
                }
            }

            if (behaviours.Contains(Behaviour.Solo))
            {
                stateInternal.Solo = stateExternal.Solo;
            }

            if (behaviours.Contains(Behaviour.SoloControl))
            {
                stateInternal.SoloControl = stateExternal.SoloControl;
            }


            if (behaviours.Contains(Behaviour.GainLevel))
            {
                stateInternal.GainLevel = stateExternal.GainLevel;
            }

            if (behaviours.Contains(Behaviour.Speed))
            {
                stateInternal.Speed = stateExternal.Speed;
            }

            if (behaviours.Contains(Behaviour.PanAndFadeLevel))
            {
                stateInternal.PanPosition = stateExternal.PanPosition;
                stateInternal.FadePosition = stateExternal.FadePosition;
            }

            if (behaviours.Contains(Behaviour.UserNotes))
            {
                stateInternal.UserNotes = stateExternal.UserNotes;
            }

            if (behaviours.Contains(Behaviour.SlotColor))
            {
                stateInternal.Color = stateExternal.Color;
            }

            if (behaviours.Contains(Behaviour.SyncMode))
            {
                stateInternal.SyncMode = stateExternal.SyncMode;
            }

        }

        /// <summary>
        /// Forwards to the owner, tagged with the state-manager modify source.
        /// </summary>
        void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
        {
            Owner.SetModified(notifyParentSong, ModifySource.MediaPlayerStateManager);
        }

        #endregion

        #region IObjectWithState

        /// <summary>
        /// The state id is built from `UniqueID`, so it survives renames; the binding and transport
        /// ids below use `Name` and change when the player is renamed.
        /// </summary>
        public string id
        {
            get { return string.Format("mediaPlayer.{0}", UniqueID); }
        }


        /// <summary>
        /// One preset snapshot of the player. Each field matches a property captured in
        /// `SaveState`.
        /// </summary>
        public class SavedState : StateBase
        {
            [JsonAttribute("selectedFileName")]
            public string SelectedFileName;
            [JsonAttribute("selectedFilePlayRange")]
            public string SelectedPlayRange;
            [JsonAttribute("solo")]
            public bool Solo;
            [JsonAttribute("soloControl")]
            public bool SoloControl;
            [JsonAttribute("gainLevel")]
            public float GainLevel;
            [JsonAttribute("speed")]
            public float Speed;
            [JsonAttribute("panPosition")]
            public float PanPosition;
            [JsonAttribute("fadePosition")]
            public float FadePosition;
            [JsonAttribute("userNotes")]
            public string UserNotes;
            [JsonAttribute("slotColor")]
            public BasicColor Color;
            [JsonAttribute("syncMode")]
            public SyncMode SyncMode;
        }

        /// <summary>
        /// Each constant is a distinct bit, so sets combine with OR. `Implemented` holds bits 0 to
        /// 9 (1023). `Default` is `SelectedFile`, `GainLevel`, `PanAndFadeLevel` and
        /// `SelectedPlayRange`: 1 + 2 + 8 + 64 = 75.
        /// </summary>
        public class Behaviour
        {
            public const int SelectedFile = 1 << 0;
            public const int GainLevel = 1 << 1;
            public const int Speed = 1 << 2;
            public const int PanAndFadeLevel = 1 << 3;
            public const int UserNotes = 1 << 4;
            public const int SlotColor = 1 << 5;
            public const int SelectedPlayRange = 1 << 6;
            public const int SyncMode = 1 << 7;
            public const int SoloControl = 1 << 8;
            public const int Solo = 1 << 9;

            public const int Implemented = SelectedFile | GainLevel | Speed | PanAndFadeLevel | UserNotes | SlotColor | SelectedPlayRange | SyncMode | SoloControl | Solo;
            public const int Default = SelectedFile | GainLevel | PanAndFadeLevel | SelectedPlayRange;
        }

        /// <summary>
        /// The yield order sets the order the behaviours are listed in, and it differs from the bit
        /// order.
        /// </summary>
        IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours()
        {
            yield return new StateBehaviour(Behaviour.SyncMode, Translation.T("Sync Mode"));
            yield return new StateBehaviour(Behaviour.Solo, Translation.T("Solo"));
            yield return new StateBehaviour(Behaviour.SoloControl, Translation.T("Solo Control"));
            yield return new StateBehaviour(Behaviour.SelectedFile, Translation.T("Selected File"));
            yield return new StateBehaviour(Behaviour.SelectedPlayRange, Translation.T("Selected Play Range"));
            yield return new StateBehaviour(Behaviour.GainLevel, Translation.T("Gain Level"));
            yield return new StateBehaviour(Behaviour.Speed, Translation.T("Playback Speed"));
            yield return new StateBehaviour(Behaviour.PanAndFadeLevel, Translation.T("Pan and Fade"));
            yield return new StateBehaviour(Behaviour.UserNotes, Translation.T("Comments"));
            yield return new StateBehaviour(Behaviour.SlotColor, Translation.T("Color"));
        }

        IStateManager IObjectWithState.StateManager
        {
            get { return _stateManager; }
        }

        string IObjectWithState.ObjectKindDisplayName
        {
            get { return Translation.T("MediaPlayer"); }
        }

        RackBase IObjectWithState.RackBase
        {
            get
            {
                return Owner as RackBase;
            }
        }


        #endregion

        #region IBindingClass

        /// <summary>
        /// The binding name is "mediaPlayer." plus the current name, so renaming the player changes
        /// it.
        /// </summary>
        string IBindingClass.Name
        {
            get { return string.Format("mediaPlayer.{0}", Name); }
        }

        string IBindingClass.DisplayName
        {
            get
            {
                return Name;
            }
        }

        IEnumerable<string> IBindingClass.AliasNames
        {
            get
            {
                yield break;
            }
        }

        /// <summary>
        /// The player acts as a binding source only in editions with MIDI device object access; it
        /// is always a target.
        /// </summary>
        bool IBindingClass.IsSource
        {
            get { return Edition.Has(Feature.MidiDeviceObjectAccess); }
        }

        bool IBindingClass.IsTarget
        {
            get { return true; }
        }

        /// <summary>
        /// Reports no indices, and the index-related methods below throw if called.
        /// </summary>
        int IBindingClass.GetIndexCount()
        {
            return 0;
        }

        string IBindingClass.GetIndexDisplayName(int index)
        {
            throw new NotImplementedException();
        }

        IEnumerable<Object> IBindingClass.GetIndexValues(int index, object[] currentValues)
        {
            throw new NotImplementedException();
        }

        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
        {
            throw new NotImplementedException();
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The index arguments are ignored. One binding is created on first use and returned for
        /// every later call.
        /// </summary>
        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            if (_binding == null)
            {
                _binding = new MediaPlayerInstanceBinding(this);
            }
            return _binding;
        }

        MediaPlayerInstanceBinding _binding;

        #endregion

        /// <summary>
        /// `Path.GetExtension` keeps the leading dot, which is stripped before a case-insensitive
        /// lookup. For example, "Take.WAV" gives ".WAV", then "WAV", then `Audio`. A name without
        /// an extension gives an empty string and `Unknown`.
        /// </summary>
        public static MediaFileType DetermineMediaFileType(string filename)
        {
            if (filename == null)
                return MediaFileType.Unknown;

            string ext = System.IO.Path.GetExtension(filename);
            if (ext.StartsWith(".")) ext = ext.Substring(1);
            if (AudioExtensions.Contains(ext, StringComparer.InvariantCultureIgnoreCase))
                return MediaFileType.Audio;
            if (MidiExtensions.Contains(ext, StringComparer.InvariantCultureIgnoreCase))
                return MediaFileType.Midi;

            return MediaFileType.Unknown;
        }

        /// <summary>
        /// Throws `FileNotFoundException` when the file is absent and `InvalidOperationException`
        /// for an unrecognised extension. Otherwise it returns an audio or MIDI player for the
        /// path.
        /// </summary>
        public static Player CreatePlayer(string filename)
        {
            // Check file exists
            if (!System.IO.File.Exists(filename))
                throw new System.IO.FileNotFoundException(string.Format("File not found - {0}", filename));

            // Handle file/stream type
            var fileType = DetermineMediaFileType(filename);
            if (fileType == MediaFileType.Audio)
                return new AudioPlayer(filename);
            if (fileType == MediaFileType.Midi)
                return new MidiPlayer(filename);

            throw new InvalidOperationException(string.Format("Unknown file type - {0}", filename));
        }


        /// <summary>
        /// The preset interface maps presets one-to-one onto files, so preset numbers are file
        /// indices.
        /// </summary>
        public int PresetCount
        {
            get
            {
                return Files.Count;
            }
        }

        public int SelectedPreset
        {
            get
            {
                return SelectedFileIndex;
            }

            set
            {
                SelectedFileIndex = value;
            }
        }


        /// <summary>
        /// Indexes `Files` directly, so the argument must be between 0 and `PresetCount` - 1.
        /// </summary>
        public string GetPresetName(int preset)
        {
            return Files[preset].Name;
        }

        /// <summary>
        /// The new value is passed straight to the connected file when there is one. A file
        /// connected later gets no value from this setter.
        /// </summary>
        public bool ResetControllers
        {
            get
            {
                return _resetControllers;
            }
            set
            {
                _resetControllers = value;
                if (_connectedFile != null)
                {
                    _connectedFile.SetResetControllers(value);
                }
                OnModified(false, ModifySource.MediaPlayerResendControllers);
            }
        }


        /// <summary>
        /// Serialized as "syncMode". `Master` is not stored here by the setter; the getter derives
        /// it from the song's transport manager.
        /// </summary>
        [JsonAttribute("syncMode")]
        SyncMode _syncMode;
        SyncMode _preRouteSyncMode;

        /// <summary>
        /// Reports `Master` whenever the owning song's transport manager names this player as
        /// master; otherwise it returns the stored mode.
        /// </summary>
        public SyncMode SyncMode
        {
            get
            {
                if (Owner is Song song && song.TransportManager.MasterObject == this)
                    return SyncMode.Master;
                return _syncMode;
            }
            // Ignored without an owner or when the value is unchanged. Choosing `Master` only
            // registers this player with the song's transport manager. Leaving `Master` clears
            // that registration and returns early: the stored mode is not updated and no
            // notification is sent. For example, stored `SlaveRealtime`, then `Master`, then
            // `None` leaves the getter reporting `SlaveRealtime`.
            set
            {
                if (Owner == null)
                    return;
                if (SyncMode == value)
                    return;

                if (value == SyncMode.Master)
                {
                    (Owner as Song).TransportManager.MasterObject = this;
                }
                else
                {
                    if (SyncMode == SyncMode.Master)
                    {
                        (Owner as Song).TransportManager.MasterObject = null;
                        return;
                    }
                    _syncMode = value;
                    SetupPlayerSlaveMode();
                }

                OnUpdateDisplay();
                OnModified(false, ModifySource.MediaPlayerSyncMode);
            }
        }

        string IGenericBindableObject.DisplayName
        {
            get { return Name; }
        }

        string IGenericBindableObject.Notes
        {
            get { return UserNotes; }
        }

        string IGenericBindableObject.SelectedPresetName
        {
            get { return SelectedPresetName; }
        }

        /// <summary>
        /// Always reports 0, and assigning a value has no effect.
        /// </summary>
        float IGenericBindableObject.WetDryBalance
        {
            get
            {
                return 0f;
            }

            set
            {
            }
        }

        /// <summary>
        /// Maps the stored mode onto the connected transport. Any other value, such as `Master`,
        /// leaves the transport's slave mode unchanged. It does nothing when no file or transport
        /// is connected, so it runs again in `OnFileDidConnect` after each swap.
        /// </summary>
        void SetupPlayerSlaveMode()
        {
            // Safety check
            if (_connectedFile == null)
                return;
            var t = _connectedFile.FilePlayer.Transport;
            if (t == null)
                return;

            switch (_syncMode)
            {
                case SyncMode.None:
                    t.TransportSlaveMode = TransportSlaveMode.None;
                    break;

                case SyncMode.SlaveRealtime:
                    t.TransportSlaveMode = TransportSlaveMode.SlaveRealtime;
                    break;

                case SyncMode.SlaveMusicalTime:
                    t.TransportSlaveMode = TransportSlaveMode.SlaveMusicalTime;
                    break;
            }
        }

        #region IObjectWithTransport

        string IObjectWithTransport.GetTransportDisplayName()
        {
            return Name;
        }

        /// <summary>
        /// Built from the current name, so the id changes when the player is renamed.
        /// </summary>
        string IObjectWithTransport.GetTransportId()
        {
            return "mediaPlayer." + Name;
        }

        /// <summary>
        /// Null when nothing is connected.
        /// </summary>
        Transport IObjectWithTransport.GetTransport()
        {
            return _connectedFile?.FilePlayer?.Transport;
        }

        /// <summary>
        /// Gaining or losing master status only refreshes the display, so the derived `Master`
        /// value from the `SyncMode` getter gets shown.
        /// </summary>
        void IObjectWithTransport.OnSetMaster()
        {
            OnUpdateDisplay();
        }

        void IObjectWithTransport.OnLostMaster()
        {
            OnUpdateDisplay();
        }

        #endregion

        #region Static Helpers

        /// <summary>
        /// Tries the bare name first, then numbered copies starting at 2. For example, with "Loop"
        /// and "Loop (2)" taken, the result is "Loop (3)".
        /// </summary>
        static string MakeUniqueName(IEnumerable<MediaFile> files, string name)
        {
            int suffix = 1;
            string qualifiedName = name;
            while (true)
            {
                if (!files.Any(x => x.Name == qualifiedName))
                    return qualifiedName;
                suffix++;
                qualifiedName = string.Format("{0} ({1})", name, suffix);
            }
        }

        /// <summary>
        /// An iterator: no files are created until enumeration, and each fresh enumeration starts
        /// over with a new copy of `existingFiles`. Names are made unique against the existing
        /// files and against the ones already produced in the same pass. Files of unknown type are
        /// skipped.
        /// </summary>
        public static IEnumerable<MediaFile> CreateFiles(MediaPlayer player, IEnumerable<MediaFile> existingFiles, IEnumerable<string> filenames)
        {
            var existingFilesUpdated = existingFiles.ToList();

            // Picks a tempo out of an audio file's name. For example, "Groove 96 BPM" gives 96. A
            // value outside 5 to 300, a number too large for `int`, or no match falls back to 120.
            // MIDI files get no tempo or time signature here.
            Regex rxBpm = new Regex(@"([0-9]+)\s*bpm", RegexOptions.IgnoreCase);
            foreach (var filename in filenames)
            {
                var type = MediaPlayer.DetermineMediaFileType(filename);
                if (type == MediaFileType.Unknown)
                    continue;

                var file = new MediaFile()
                {
                    Name = MakeUniqueName(existingFilesUpdated, System.IO.Path.GetFileNameWithoutExtension(filename)),
                    FileName = filename,
                };

                if (type == MediaFileType.Audio)
                {
                    var match = rxBpm.Match(file.Name);
                    if (match.Success && int.TryParse(match.Groups[1].ToString(), out int bpm))
                    {
                        if (bpm >= 5 && bpm <= 300)
                            file.Tempo = bpm;
                        else
                            file.Tempo = 120;
                    }
                    else
                    {
                        file.Tempo = 120;
                    }

                    file.TimeSignature = new TimeSignature(4, 4);
                }

                // Port assignments are created against the player's current ports, so the ports
                // should exist before files are created.
                file.CreateDefaultPortAssignments(player);

                existingFilesUpdated.Add(file);

                yield return file;
            }
        }

        #endregion

        /// <summary>
        /// Serialized as "solo". `LoadState` writes this field directly.
        /// </summary>
        [JsonAttribute("solo")]
        bool _solo;

        public bool Solo
        {
            get
            {
                return _solo;
            }
            // The change is wrapped in an owner update, so routing picks it up. The setter needs a
            // non-null owner.
            set
            {
                Owner.StartUpdate("solo");
                _solo = value;
                Owner.EndUpdate();

                OnModified(_stateManager.GetExternalBehaviour(Behaviour.Solo), ModifySource.PluginSolo);
            }
        }

        /// <summary>
        /// The default comes from the app-wide setting when the player is constructed. A loaded
        /// document overrides it through the "soloControl" key.
        /// </summary>
        [JsonAttribute("soloControl")]
        bool _soloControl = ObvolioApp.Instance.DefaultSoloControlOn;
        public bool SoloControl
        {
            get
            {
                return _soloControl;
            }
            set
            {
                Owner.StartUpdate("solo control");
                _soloControl = value;
                Owner.EndUpdate();
                OnModified(_stateManager.GetExternalBehaviour(Behaviour.SoloControl), ModifySource.PluginSoloControl);
            }
        }

        /// <summary>
        /// Pending swap targets. Selection changes or `OnRoutesWillConnect` fill them, the route
        /// hooks use them, and `OnRouteOperationDidFinish` resets them.
        /// </summary>
        ConnectedMediaFile _fileToConnect = null;
        ConnectedMediaFile _fileToDisconnect = null;

        /// <summary>
        /// The file currently wired into the routes. It changes only in
        /// `OnRouteOperationDidFinish`, which keeps the transport event subscriptions in step with
        /// it.
        /// </summary>
        ConnectedMediaFile _connectedFile = null;
    }

}
