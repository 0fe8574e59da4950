/*
 * Runs an audio recorder and a MIDI recorder under one RecorderController inside a dedicated
 * ExecutionGroup, and forwards most settings to those components while Json attributes persist
 * them. Start patches the recorder hooks of enabled ports in the record set into each recorder's
 * input list, then starts the group on the engine, and Stop undoes this in reverse with
 * engine-cycle waits between steps. Later changes to the record or auto-record port sets go
 * through ReconnectRecorders, which stops the group, re-patches the inputs and restarts it. The
 * recording state follows controller events and is published as environment variables, and old
 * Json fields can be turned into a RecordingSet.
 */
using Obvolio.Core;
using static Obvolio.Core.Profiler;
using Obvolio.Ports;
using Obvolio.Utils;
using Ease;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Recordings
{
    public class Recorder : IRootObjectName
    {
        /// <summary>
        /// Set only after Start has connected inputs and started the group; Stop, StopRecording,
        /// ReconnectRecorders and ConfigureAutoRecord all check it.
        /// </summary>
        bool _started;
        ExecutionGroup _executionGroup;
        RecorderController _recorderController;
        AudioRecorder _audioRecorder;
        MidiRecorder _midiRecorder;
        /// <summary>
        /// Changed only by the controller's start and stop events and by Stop, never by polling the
        /// controller.
        /// </summary>
        bool _isRecording;

        /// <summary>
        /// Read only by CreateUpdatedRecordingSet, where each set flag adds the current ports of
        /// that kind to the auto-record set.
        /// </summary>
        [Json("autoRecordPorts", Deprecated = true)]
        AutoRecordPortFlags _deprecatedAutoRecordPorts = AutoRecordPortFlags.MidiInput | AutoRecordPortFlags.AudioInput;

        public Recorder()
        {
            _executionGroup = new ExecutionGroup(this)
            {
                DebugName = "Recorder"
            };

            // Both recorders are added to the controller's Recorders list before its events are
            // hooked and before the defaults below are assigned.
            _audioRecorder = new AudioRecorder();
            _midiRecorder = new MidiRecorder();

            _recorderController = new RecorderController();
            _recorderController.Recorders.Add(_audioRecorder);
            _recorderController.Recorders.Add(_midiRecorder);

            _recorderController.RecordingStarted += OnRecordingStarted;
            _recorderController.RecordingStopped += OnRecordingStopped;

            // These defaults go through the properties, so all but MinimumRecordingLength are
            // stored on the sub-recorders or the controller.
            AudioFormat = SampleType.S16;
            AutoRecordTimeout = 5;
            MinimumRecordingLength = 5;
            AudioNoiseThreshold = 0.05f;
        }

        public void RegisterVariableProviders()
        {
            // The lambdas are read at lookup time, and changes are announced through
            // VariableChanged in the state handlers and the EnableAutoRecord setter.
            ObvolioApp.Instance.Environment.VariableScope.Register("IsRecording", () => _isRecording);
            ObvolioApp.Instance.Environment.VariableScope.Register("IsAutoRecord", () => EnableAutoRecord);
        }

        string IRootObjectName.Name => Translation.T("Recorder");
        int IRootObjectName.SortOrder => 100;

        internal void Start()
        {
            // Without the feature, Start returns with _started still false, so a later Stop only
            // logs and any reconnect returns early.
            if (!Edition.Has(Feature.RecorderFilesize))
                return;

            if (_started)
            {
                Log.WriteLine("Recorder already started");
                return;
            }

            Log.WriteLine("Recorder Starting");

            // Inputs are patched before the groups are assigned and the group starts, so the group
            // starts with its hooks already connected.
            ConnectRecorders();
            _audioRecorder.Group = _executionGroup;
            _midiRecorder.Group = _executionGroup;
            _recorderController.Group = _executionGroup;
            _executionGroup.Start(ObvolioApp.Instance.Environment.Engine);
            _started = true;

            // Must follow setting _started, because ConfigureAutoRecord does nothing while it is
            // false.
            ConfigureAutoRecord();

            Log.WriteLine("Recorder Started");
        }

        internal void Stop()
        {
            if (!_started)
            {
                Log.WriteLine("Recorder not started");
                return;
            }

            Log.WriteLine("Recorder Stopping");

            var engine = _executionGroup.Engine;

            // Cleared before stopping the controller, so the ReconnectRecorders call in
            // OnRecordingStopped returns early rather than restarting the group.
            _started = false;

            if (IsRecording)
            {
                _recorderController.StopRecording();
                // Gives the engine one cycle to handle the stop request before the group itself is
                // stopped.
                engine.WaitOneCycle();
            }

            _executionGroup.Stop();
            // Waits a cycle after stopping the group before its inputs are cleared and the
            // components are detached from it.
            engine.WaitOneCycle();

            DisconnectRecorders();
            _audioRecorder.Group = null;
            _midiRecorder.Group = null;
            _recorderController.Group = null;

            // Cleared here directly rather than left to a stopped event.
            _isRecording = false;

            Log.WriteLine("Recorder Stopped");
        }


        /// <summary>
        /// Has no Json attribute here and lives on the audio recorder; a null or empty folder makes
        /// CanStartRecording false.
        /// </summary>
        public string TargetFolder
        {
            get
            {
                return _audioRecorder.TargetFolder;
            }
            set
            {
                _audioRecorder.TargetFolder = value;
            }
        }

        [Json("audioFormat")]
        public SampleType AudioFormat
        {
            get => _audioRecorder.SampleFormat;
            set => _audioRecorder.SampleFormat = value;
        }

        [Json("midiTimeFormat")]
        public MidiRecorderTimeFormat MidiTimeFormat
        {
            get => _midiRecorder.TimeFormat;
            set => _midiRecorder.TimeFormat = value;
        }

        [Json("waveFormat")]
        public WaveWriterFormat WaveFormat
        {
            get => _audioRecorder.WaveFormat;
            set => _audioRecorder.WaveFormat = value;
        }

        [Json("autoRecordTimeout")]
        public float AutoRecordTimeout
        {
            get
            {
                return _recorderController.AutoRecordTimeout;
            }
            set
            {
                _recorderController.AutoRecordTimeout = value;
            }
        }

        [Json("audioNoiseThreshold")]
        public float AudioNoiseThreshold
        {
            get => _audioRecorder.NoiseThreshold;
            set => _audioRecorder.NoiseThreshold = value;
        }

        /// <summary>
        /// Stored on Recorder itself rather than forwarded to a component.
        /// </summary>
        [Json("minimumRecordingLength")]
        public float MinimumRecordingLength { get; set; }

        public event Action SettingsChanged;
        public event Action EnableAutoRecordChanged;
        public event Action PortsChanged;
        public event Action RecordingStarted;
        public event Action RecordingStopped;
        public event Action RecorderStateChanged;


        [Json("pinNewRecordings")]
        public bool PinNewRecordings = true;

        [Json("maximumUnpinnedAge")]
        public int MaximumUnpinnedAge = 7;

        [Json("maximumPinnedAge")]
        public int MaximumPinnedAge = 7;



        /// <summary>
        /// Reads and writes the controller's armed flag; it has no Json attribute, and the older
        /// enableAutoRecord field is only used during the upgrade.
        /// </summary>
        public bool EnableAutoRecord
        {
            get { return _recorderController.AutoRecordArmed; }
            set
            {
                // Arming is refused when recording cannot start, so setting true with no target
                // folder or no connected inputs stores false.
                if (!CanStartRecording)
                    value = false;

                // Events and the variable notice fire only on a real change, so repeated sets are
                // silent.
                if (EnableAutoRecord != value)
                {
                    _recorderController.AutoRecordArmed = value;
                    SettingsChanged?.Invoke();
                    EnableAutoRecordChanged?.Invoke();
                    ObvolioApp.Instance.Environment.VariableScope.VariableChanged("IsAutoRecord");
                }
            }
        }

        void OnRecordingStarted()
        {
            _isRecording = true;
            RecordingStarted?.Invoke();
            RecorderStateChanged?.Invoke();
            ObvolioApp.Instance.Environment.VariableScope.VariableChanged("IsRecording");
        }

        /// <summary>
        /// _isRecording is cleared before ReconnectRecorders, which returns early while recording;
        /// port changes made during a recording are applied here.
        /// </summary>
        void OnRecordingStopped()
        {
            _isRecording = false;
            RecordingStopped?.Invoke();
            RecorderStateChanged?.Invoke();
            ObvolioApp.Instance.Environment.VariableScope.VariableChanged("IsRecording");

            ReconnectRecorders();
        }

        /// <summary>
        /// True only if a target folder is set and at least one input is connected.
        /// </summary>
        public bool CanStartRecording
        {
            get
            {
                if (string.IsNullOrEmpty(_audioRecorder.TargetFolder))
                    return false;

                return AnyPortsSelected;
            }
        }

        public bool AnyPortsSelected
        {
            get
            {
                // Counts the recorders' connected inputs, not the configured key sets, so it stays
                // false until Start or a reconnect has patched inputs.
                return _audioRecorder.Inputs.Count > 0 || _midiRecorder.Inputs.Count > 0;
            }
        }

        public void StartRecording()
        {
            if (!Edition.Has(Feature.RecorderFilesize))
                return;

            if (!CanStartRecording)
                return;

            // _isRecording becomes true only when the controller raises RecordingStarted.
            _recorderController.StartRecording();
        }

        public void StopRecording()
        {
            if (_started && _isRecording)
            {
                _recorderController.StopRecording();

                // Group is non-null here because _started is true, and the wait lets the stop take
                // effect before returning.
                _recorderController.Group.Engine.WaitOneCycle();
            }
        }

        public bool IsRecording => _isRecording;

        public RecorderController Controller => _recorderController;

        /// <summary>
        /// Port keys chosen for recording and for auto-record; a key may be in either set, both, or
        /// neither.
        /// </summary>
        HashSet<string> _recordPorts = new HashSet<string>();
        HashSet<string> _autoRecordPorts = new HashSet<string>();

        public IEnumerable<string> RecordPorts
        {
            get => _recordPorts;
            set
            {
                // The incoming sequence is copied into a new set, so duplicate keys collapse and
                // later changes to the caller's collection have no effect.
                _recordPorts = new HashSet<string>(value);
                ReconnectRecorders();

                // The bulk setters raise PortsChanged, while the per-port setters below raise
                // SettingsChanged.
                PortsChanged?.Invoke();
            }
        }

        public bool GetRecordPort(Port port)
        {
            return _recordPorts.Contains(port.Key);
        }

        public void SetRecordPort(Port port, bool record)
        {
            // Nothing happens, not even a reconnect, when the port is already in the requested
            // state.
            if (GetRecordPort(port) != record)
            {
                if (record)
                    _recordPorts.Add(port.Key);
                else
                    _recordPorts.Remove(port.Key);
                ReconnectRecorders();

                SettingsChanged?.Invoke();
            }
        }

        public IEnumerable<string> AutoRecordPorts
        {
            get => _autoRecordPorts;
            set
            {
                _autoRecordPorts = new HashSet<string>(value);
                ReconnectRecorders();

                PortsChanged?.Invoke();
            }
        }

        public bool GetAutoRecordPort(Port port)
        {
            return _autoRecordPorts.Contains(port.Key);
        }

        public void SetAutoRecordPort(Port port, bool record)
        {
            if (GetAutoRecordPort(port) != record)
            {
                if (record)
                    _autoRecordPorts.Add(port.Key);
                else
                    _autoRecordPorts.Remove(port.Key);
                ReconnectRecorders();

                SettingsChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns without work unless started, not recording and the environment is running; key
        /// sets still change, and those changes apply at the next Start or when a recording stops.
        /// </summary>
        private void ReconnectRecorders()
        {
            // Don't connect if recorder not started
            if (!_started)
                return;

            // Don't connect while recording
            if (IsRecording)
                return;

            // No point if the environment isn't running yet
            if (!ObvolioApp.Instance.Environment.IsStarted)
                return;

            // Stop the execution group
            var engine = _executionGroup.Engine;
            _executionGroup.Stop();
            // Waits at most 200 engine cycles for the group to report stopped, then continues
            // whether or not it has.
            for (int i = 0; i < 200 && _executionGroup.IsStarted; i++)
            {
                engine.WaitOneCycle();
            }

            // Reconnect the recorders
            ConfigureAutoRecord();
            ConnectRecorders();

            // Restart the execution group
            _executionGroup.Start(engine);
        }

        /// <summary>
        /// Only enabled ports are visited, so a disabled port keeps whatever AutoRecord value it
        /// had before.
        /// </summary>
        void ConfigureAutoRecord()
        {
            if (_started)
            {
                foreach (var port in ObvolioApp.Instance.Environment.AllPorts.Where(x => x.Enabled))
                {
                    if (port is EnvironmentAudioPort a)
                    {
                        // A port is set to auto-record only if its key is in the auto-record set;
                        // any other enabled port is set back to false.
                        a.RecorderHook.AutoRecord = port.Enabled && _autoRecordPorts.Contains(a.Key);
                    }
                    else if (port is EnvironmentMidiPort m)
                    {
                        m.RecorderHook.AutoRecord = port.Enabled && _autoRecordPorts.Contains(m.Key);
                    }
                }
            }
        }

        /// <summary>
        /// The hook lists follow the environment's port order, and PatchList edits the recorders'
        /// existing lists in place rather than replacing them.
        /// </summary>
        void ConnectRecorders()
        {
            var connectedAudio = ObvolioApp.Instance.Environment.AudioPorts.Where(x => x.Enabled && GetRecordPort(x)).Select(x => x.RecorderHook).ToList();
            PatchList(_audioRecorder.Inputs, connectedAudio);

            var connectedMidi = ObvolioApp.Instance.Environment.MidiPorts.Where(x => x.Enabled && GetRecordPort(x)).Select(x => x.RecorderHook).ToList();
            PatchList(_midiRecorder.Inputs, connectedMidi);
        }

        void DisconnectRecorders()
        {
            _audioRecorder.Inputs.Clear();
            _midiRecorder.Inputs.Clear();
        }
        

        // Update a current list of items to match a required list
        private static void PatchList<T>(IList<T> current, IList<T> required) where T: class
        {
            // Walks required by index; for current [A,B,C] and required [A,C,D], B is not required
            // and is removed, C then matches, and D is appended, giving [A,C,D].
            for (int i = 0; i < required.Count; i++)
            {
                if (i >= current.Count)
                {
                    current.Add(required[i]);
                }
                else if (!Object.ReferenceEquals(current[i], required[i]))
                {
                    // If the current item is still needed further on, the required item is
                    // inserted before it, so current [B] with required [A,B] becomes [A,B].
                    if (required.Contains(current[i]))
                    {
                        current.Insert(i, required[i]);
                    }
                    else
                    {
                        current.RemoveAt(i);
                        // Steps back so the same index is compared again against the shortened
                        // list.
                        i--;
                    }
                }
            }

            // Trims whatever is left past the required length.
            while (current.Count > required.Count)
                current.RemoveAt(required.Count);
        }

        /// <summary>
        /// Fields read from old settings; they exist only so CreateUpdatedRecordingSet can build a
        /// RecordingSet from them.
        /// </summary>
        [Json("location", Deprecated = true)]
        private string _deprecatedLocation;

        [Json("filename", Deprecated = true)]
        public string _deprecatedFilename;

        [Json("counter", Deprecated = true)]
        private int _deprecatedCounter;

        [Json("enableAutoRecord", Deprecated = true)]
        private bool _deprecatedEnableAutoRecord;

        [Json("recordPorts", Deprecated = true)]
        private Dictionary<string, bool> _deprecatedRecordPorts;

        /// <summary>
        /// Returns null when there is no old location or no metadata file in it, and also returns
        /// null after logging when any step throws.
        /// </summary>
        public RecordingSet CreateUpdatedRecordingSet()
        {
            try
            {
                if (_deprecatedLocation == null)
                    return null;

                var metaFile = Path.Combine(_deprecatedLocation, "ObvolioRecordingInfo.json");
                if (!SafeFileSystem.FileExists(metaFile))
                    return null;

                var newRecset = new RecordingSet()
                {
                    RecordingFolder = _deprecatedLocation,
                    RecordingFileNameFormat = _deprecatedFilename,
                    Counter = _deprecatedCounter,
                    EnableAutoRecord = _deprecatedEnableAutoRecord,
                    RecordPorts = _deprecatedRecordPorts.Where(x => x.Value).Select(x => x.Key).ToArray()
                };

                var autoRecordPorts = new HashSet<string>();
                if (_deprecatedAutoRecordPorts.HasFlag(AutoRecordPortFlags.MidiInput))
                {
                    // Uses ContainsKey, so a port listed in the old dictionary with a false value
                    // can still become an auto-record port.
                    foreach (var x in ObvolioApp.Instance.Environment.MidiInputPorts.Where(x => _deprecatedRecordPorts.ContainsKey(x.Key)))
                        autoRecordPorts.Add(x.Key);
                }

                if (_deprecatedAutoRecordPorts.HasFlag(AutoRecordPortFlags.MidiOutput))
                {
                    foreach (var x in ObvolioApp.Instance.Environment.MidiOutputPorts.Where(x => _deprecatedRecordPorts.ContainsKey(x.Key)))
                        autoRecordPorts.Add(x.Key);
                }

                if (_deprecatedAutoRecordPorts.HasFlag(AutoRecordPortFlags.AudioInput))
                {
                    foreach (var x in ObvolioApp.Instance.Environment.AudioInputPorts.Where(x => _deprecatedRecordPorts.ContainsKey(x.Key)))
                        autoRecordPorts.Add(x.Key);
                }

                if (_deprecatedAutoRecordPorts.HasFlag(AutoRecordPortFlags.AudioOutput))
                {
                    foreach (var x in ObvolioApp.Instance.Environment.AudioOutputPorts.Where(x => _deprecatedRecordPorts.ContainsKey(x.Key)))
                        autoRecordPorts.Add(x.Key);
                }

                newRecset.AutoRecordPorts = autoRecordPorts.ToArray();

                // Recordings are parsed straight into the new set's list; OnDidLoad then resolves
                // each stored relative name against the metadata file's path.
                Json.ParseFileInto(metaFile, newRecset.Recordings);

                newRecset.Recordings.ForEach(x => x.OnDidLoad(metaFile));

                var newPath = Path.Combine(_deprecatedLocation, "Recordings.ObvolioRecSet");
                // The new set is saved in the same folder as the old metadata file.
                newRecset.Save(newPath);

                return newRecset;
            }
            catch (Exception x)
            {
                Log.WriteError(string.Format(Translation.T("Failed to upgrade recording list - {0}"), x.Message));
                return null;
            }
        }
    }

    public class RecorderPortSet
    {
        [Json("recordPorts")]
        public string[] RecordPorts;

        [Json("autoRecordPorts")]
        public string[] AutoRecordPorts;
    }

    public class Recording
    {
        public Recording()
        {

        }

        public RecordingSet Owner { get; internal set; }


        /// <summary>
        /// Stores FullName as a path relative to the file being saved, which is what the name Json
        /// field holds.
        /// </summary>
        public void OnWillSave(string filename)
        {
            RelativeName = RelativePath.FindToFile(filename, FullName);
        }

        public void OnDidLoad(string filename)
        {
            // Must run after parsing, because only the relative name is read from Json and
            // FullName stays unset until it is resolved here.
            FullName = RelativePath.ResolveFromFile(filename, RelativeName);
        }

        [Json("name")]
        string RelativeName { get; set; }

        public string FullName { get; internal set; }

        public string DisplayName
        {
            get
            {
                // Depends on Owner being set, and shows the path relative to the owner's resolved
                // recording folder, so "./take1" is shown as "take1".
                var n = RelativePath.FindToFolder(Owner.RecordingFolderResolved, FullName);
                if (n.StartsWith(@".\") || n.StartsWith("./"))
                    return n.Substring(2);
                return n;
            }
        }

        [Json("pinned")]
        public bool Pinned { get; internal set; }

        [Json("length")]
        public float Length { get; internal set; }

        [Json("timestamp")]
        public DateTime TimeStamp { get; internal set; }

        public string MidiFile
        {
            get
            {
                // Checks the disk on every read and returns null when the file is absent.
                var file = FullName + ".mid";
                if (System.IO.File.Exists(file))
                    return file;
                return null;
            }
        }

        public string AudioFile
        {
            get
            {
                // A .wav file takes precedence over a .w64 file with the same base name.
                var file = FullName + ".wav";
                if (System.IO.File.Exists(file))
                    return file;

                file = FullName + ".w64";
                if (System.IO.File.Exists(file))
                    return file;

                return null;
            }
        }
    }
}
