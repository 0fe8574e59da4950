/*
 * Models a rack that owns audio and MIDI port lists plus two execution groups, one for input
 * processing and one for output processing. The constructor builds the group names, then the
 * groups, then the default ports. On start, each port is started and attached to a group before
 * the groups themselves start on the engine. On stop, the groups stop first and the ports release
 * their groups afterwards. Modification flags, display names and gain move between the rack and
 * its PrimaryHost, and custom buttons are stored by index and announced through an event.
 */
using Obvolio.Bindable;
using Obvolio.Core;
using static Obvolio.Core.Profiler;
using System;
using System.Collections.Generic;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    /// <summary>
    /// Represents a rack (collection of effect and instrument plugins that can be be embedded, linked or hosted in parent window)
    /// </summary>
    public class Rack : RackBase
    {
        /// <summary>
        /// The names are created before the groups because each ExecutionGroup takes its name
        /// object. The default ports come last, once both groups exist. SortOrder is set to
        /// int.MaxValue - 1, which places the rack near the end of any ordering by that value.
        /// </summary>
        public Rack()
        {
            _inputExecutionGroupName = new GroupName(this, Translation.T("Input Processing"));
            _outputExecutionGroupName = new GroupName(this, Translation.T("Output Processing"));

            _inputExecutionGroup = new ExecutionGroup(_inputExecutionGroupName);
            _outputExecutionGroup = new ExecutionGroup(_outputExecutionGroupName);

            CreateDefaultPorts();

            SortOrder = int.MaxValue - 1;
        }

        private GroupName _inputExecutionGroupName;
        private GroupName _outputExecutionGroupName;
        /// <summary>
        /// Builds the group's display name each time it is read, from the owner's current
        /// DisplayName. A rename therefore shows up without rebuilding anything: a rack named
        /// "Piano" yields "Piano - Input Processing".
        /// </summary>
        class GroupName : IRootObjectName
        {
            private Rack _owner;
            private string _name;

            public GroupName(Rack owner, string name)
            {
                _owner = owner;
                _name = name;
            }

            string IRootObjectName.Name { get { return $"{_owner.DisplayName} - {_name}"; } }
            int IRootObjectName.SortOrder { get { return 0; } }
        }


        // Save the rack if linked
        public void Save()
        {
            if (IsLinked)
                Save(FileName, true);
        }

        // Get the UI name of the rack
        public override string QualifiedDisplayName
        {
            // Falls back to the base name unless the primary host's owner is itself a Rack. In
            // that case the parent's qualified name is prefixed, recursively, so a rack "Sub"
            // hosted in rack "Main" reads "Main - Sub".
            get
            {
                if (PrimaryHost == null)
                    return base.QualifiedDisplayName;

                if (PrimaryHost.Owner == null)
                    return base.QualifiedDisplayName;

                if (!(PrimaryHost.Owner is Rack rootParent))
                    return base.QualifiedDisplayName;

                return rootParent.QualifiedDisplayName + " - " + base.QualifiedDisplayName;
            }
        }

        // Collection of audio port init plugin ports
        [JsonAttribute("audioPorts")]
        List<RackAudioPort> _audioPorts = new List<RackAudioPort>();
        public event Action AudioPortsChanged;
        public List<RackAudioPort> AudioPorts
        {
            get { return _audioPorts; }
            // The swap runs inside ReconnectAllRoutes. Old ports lose their Owner and new ports
            // gain this rack as Owner, and a null list is tolerated by the ?. calls. The change
            // events, the port notifications and the modified flag follow only after the callback
            // returns.
            set
            {
                ReconnectAllRoutes(() => {
                    _audioPorts?.ForEach(x => x.Owner = null);
                    _audioPorts = value;
                    _audioPorts?.ForEach(x => x.Owner = this);
                });
                AudioPortsChanged?.Invoke();
                InputPorts.OnPortsChanged();
                OutputPorts.OnPortsChanged();
                SetModified(false, ModifySource.RackAudioPorts);
                PrimaryHost?.OnPortsChanged();
            }
        }

        // Collection of midi ports
        [JsonAttribute("midiPorts")]
        List<RackMidiPort> _midiPorts = new List<RackMidiPort>();
        public event Action MidiPortsChanged;
        public List<RackMidiPort> MidiPorts
        {
            get { return _midiPorts; }
            // Same swap as AudioPorts, except that the change event, the port notifications,
            // SetModified and the host notification all run inside the ReconnectAllRoutes
            // callback.
            set
            {
                ReconnectAllRoutes(() => {
                    _midiPorts?.ForEach(x => x.Owner = null);
                    _midiPorts = value;
                    _midiPorts?.ForEach(x => x.Owner = this);

                    MidiPortsChanged?.Invoke();
				    InputPorts.OnPortsChanged();
				    OutputPorts.OnPortsChanged();
                    SetModified(false, ModifySource.RackMidiPorts);
                    PrimaryHost?.OnPortsChanged();
                });
            }
        }

        /// <summary>
        /// Adds directly to the lists through the getters, so no change events fire and the rack is
        /// not marked modified. Each initializer sets IsInput before Channels, so
        /// CreateMixerChannels already sees the port's direction. Owners are assigned at the end,
        /// once all four ports exist.
        /// </summary>
        void CreateDefaultPorts()
        {
            AudioPorts.Add(new RackAudioPort()
            {
                Name = Translation.T("Stereo In"),
                IsInput = true,
                Channels = new List<RackAudioPortChannel>
                {
                    new RackAudioPortChannel() { Name = Translation.T("Left") },
                    new RackAudioPortChannel() { Name = Translation.T("Right") },
                },
            });

            AudioPorts.Add(new RackAudioPort()
            {
                Name = Translation.T("Stereo Out"),
                IsInput = false,
                Channels = new List<RackAudioPortChannel>
                {
                    new RackAudioPortChannel() { Name = Translation.T("Left") },
                    new RackAudioPortChannel() { Name = Translation.T("Right") },
                },
            });

            MidiPorts.Add(new RackMidiPort()
            {
                Name = Translation.T("MIDI In"),
                IsInput = true,
            });

            MidiPorts.Add(new RackMidiPort()
            {
                Name = Translation.T("MIDI Out"),
                IsInput = false,
            });

            _midiPorts.ForEach(x => x.Owner = this);
            _audioPorts.ForEach(x => x.Owner = this);
        }

        /// <summary>
        /// Fails fast with InvalidOperationException if a group or a port list is null. Ports are
        /// started before the groups because each port's Start reads InputExecutionGroup and
        /// OutputExecutionGroup to attach its mixers.
        /// </summary>
        internal override void OnWillStart()
        {
            base.OnWillStart();

            if (_inputExecutionGroup == null)
                throw new InvalidOperationException("Attempt to start rack with null input execution group");

            if (_outputExecutionGroup == null)
                throw new InvalidOperationException("Attempt to start rack with null output execution group");

            if (_audioPorts == null)
                throw new InvalidOperationException("Attempt to start rack with null audio ports collection");

            if (_midiPorts == null)
                throw new InvalidOperationException("Attempt to start rack with null midi ports collection");

            _inputExecutionGroup.DebugName = $"Rack Inputs Ports: '{DebugName}'";
            _outputExecutionGroup.DebugName = $"Rack Outputs Ports: '{DebugName}'";

            _audioPorts.ForEach(x => x.Start());
            _midiPorts.ForEach(x => x.Start());

            _inputExecutionGroup.Start(Environment.Engine);
            _outputExecutionGroup.Start(Environment.Engine);

        }

        /// <summary>
        /// Only the execution groups stop here. The ports keep their group assignments until
        /// OnDidStopFinal.
        /// </summary>
        internal override void OnDidStop()
        {
            base.OnDidStop();

            _inputExecutionGroup.Stop();
            _outputExecutionGroup.Stop();
        }

        /// <summary>
        /// Runs after OnDidStop and clears each port's processor groups, undoing what Start
        /// assigned.
        /// </summary>
        internal override void OnDidStopFinal()
        {
            base.OnDidStopFinal();
            _audioPorts.ForEach(x => x.Stopped());
            _midiPorts.ForEach(x => x.Stopped());
        }


        public ExecutionGroup InputExecutionGroup => _inputExecutionGroup;
        public ExecutionGroup OutputExecutionGroup => _outputExecutionGroup;

        ExecutionGroup _inputExecutionGroup;
        ExecutionGroup _outputExecutionGroup;

        /// <summary>
        /// Saves according to AutoSave unless the close is part of a revert. The ports are detached
        /// before the base close runs.
        /// </summary>
        protected override void OnWillClose()
        {
            if (!IsReverting)
                AutoSave();

            _audioPorts.ForEach(x => x.OnDetached());
            _midiPorts.ForEach(x => x.OnDetached());

            base.OnWillClose();

        }

        /// <summary>
        /// _embeddingHost marks the rack as embedded in a host, while _primaryHost is the host used
        /// for naming, gain and modification forwarding.
        /// </summary>
        RackHost _embeddingHost;
        RackHost _primaryHost;

        /// <summary>
        /// If this rack is a linked child, holds a reference to the parent
        /// </summary>
		public bool IsEmbedded => _embeddingHost != null;
		/// <summary>
		/// Always the exact opposite of IsEmbedded, so a rack is either linked or embedded, never
		/// both.
		/// </summary>
		public bool IsLinked => _embeddingHost == null;
        public RackHost EmbeddingHost
        {
            get { return _embeddingHost; }
            set { _embeddingHost = value; }
        }

        /// <summary>
        /// Denied only when the rack is embedded in a host whose owner is itself a rack, so nested
        /// racks lose access while top-level ones keep it.
        /// </summary>
        public override bool CanAccessEnvironmentPorts => _embeddingHost == null || !_embeddingHost.Owner.IsRack;
        /// <summary>
        /// The app's background rack always shows environment ports. Every other rack follows the
        /// application-wide setting.
        /// </summary>
        public override bool ShowEnvironmentPorts => ObvolioApp.Instance.BackgroundRack == this ? true : ObvolioApp.Instance.ShowEnvironmentPortsInRacks;
        public override bool CanHostLinkedRacks => _embeddingHost == null || !_embeddingHost.Owner.IsRack;

        public event Action PrimaryHostChanged;
        public event Action ExternalGainChanged;

        public RackHost PrimaryHost
        {
            get { return _primaryHost; }
            // Both events fire only on an actual change. ExternalGainChanged is included because
            // ExternalGain reads its value from the primary host.
            set
            {
                if (_primaryHost != value)
                {
                    _primaryHost = value;
                    PrimaryHostChanged?.Invoke();
                    ExternalGainChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Does nothing while modification is suspended. With an embedded primary host, the change
        /// is forwarded to the host and the rack itself is not marked. Otherwise the rack is
        /// marked, and the host is notified only when notifyParentSong is true.
        /// </summary>
        public override void SetModified(bool notifyParentSong, ModifySource source)
        {
            if (IsModifySuspended)
                return;

            if (PrimaryHost != null && PrimaryHost.IsEmbedded)
            {
                ((ISongObject)PrimaryHost).OnModified(false, ModifySource.RackParentNotify);
                return;
            }

            base.SetModified(notifyParentSong, source);

            if (notifyParentSong && PrimaryHost != null)
            {
                ((ISongObject)PrimaryHost).OnModified(false, ModifySource.RackParentNotify);
            }
        }

        /// <summary>
        /// Returns the highest activity across input MIDI ports, or None when there are no input
        /// ports. This relies on MidiActivityLevel values comparing in order of intensity.
        /// </summary>
        public MidiActivityLevel ReadMidiInPortActivity()
        {
            MidiActivityLevel result = MidiActivityLevel.None;
            for (int i = 0; i < MidiPorts.Count; i++)
            {
                var port = MidiPorts[i];
                if (port.IsInput)
                {
                    var level = port.ReadActivity();
                    if (level > result)
                        result = level;
                }
            }
            return result;
        }
        /// <summary>
        /// Mirror of the input version, taking the maximum across output ports only.
        /// </summary>
        public MidiActivityLevel ReadMidiOutPortActivity()
        {
            MidiActivityLevel result = MidiActivityLevel.None;
            for (int i = 0; i < MidiPorts.Count; i++)
            {
                var port = MidiPorts[i];
                if (!port.IsInput)
                {
                    var level = port.ReadActivity();
                    if (level > result)
                        result = level;
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the larger of the base level and this rack's own MIDI input ports. For example, a
        /// base of None with a port at a higher level returns the port's level.
        /// </summary>
        public override MidiActivityLevel ReadMidiInActivityLevel()
        {
            var result = base.ReadMidiInActivityLevel();
            var nodeActivity = ReadMidiInPortActivity();
            if (nodeActivity > result)
                result = nodeActivity;
            return result;
        }

        public override MidiActivityLevel ReadMidiOutActivityLevel()
        {
            var result = base.ReadMidiOutActivityLevel();
            var nodeActivity = ReadMidiOutPortActivity();
            if (nodeActivity > result)
                result = nodeActivity;
            return result;
        }

        /// <summary>
        /// Takes the maximum MIDI input activity over the rack's hosts, with None when there are no
        /// hosts.
        /// </summary>
        public MidiActivityLevel ReadMidiInternalActivity()
        {
            MidiActivityLevel level = MidiActivityLevel.None;
            foreach (var rh in RackHosts)
            {
                var l = rh.ReadMidiInActivity();
                if (l > level)
                    level = l;
            }
            return level;
        }



        float _hostGain = 1.0f;
        /// <summary>
        /// The value is always stored. Output ports receive it only when SongControlled is true and
        /// get 1 (unity) otherwise. Setting 0.5 while not song-controlled leaves the ports at 1 but
        /// keeps 0.5 here, so turning song control back on restores it.
        /// </summary>
        internal float HostGain
        {
            get { return _hostGain; }
            set {
                _hostGain = value;
                if (OutputPorts != null)
                    OutputPorts.SetHostGain(SongControlled ? value: 1);
                ExternalGainChanged?.Invoke();
            }
        }

        /// <summary>
        /// Reads 1 when there is no primary host, and a set without a host is ignored.
        /// </summary>
        public float ExternalGain
        {
            get { return PrimaryHost != null ? PrimaryHost.Gain : 1; }
            set { if (PrimaryHost != null) PrimaryHost.Gain = value; }
        }

        RackStates _rackStateAssignments;
        RackLevels _rackBindings;
        /// <summary>
        /// Both objects are created on first request and then reused. RackStates is yielded only
        /// when the edition has the BasicModifierStates feature, while RackLevels is always
        /// yielded.
        /// </summary>
        public override IEnumerable<IBindingClass> GetOtherBindableObjects()
        {
            if (Edition.Has(Feature.BasicModifierStates))
            {
                if (_rackStateAssignments == null)
                    _rackStateAssignments = new RackStates(this);
                yield return _rackStateAssignments;
            }

            if (_rackBindings == null)
                _rackBindings = new RackLevels(this);
            yield return _rackBindings;
        }

        /// <summary>
        /// The getter always returns false, and any loaded value is kept in _saveWithParentSong for
        /// OnLoaded to translate.
        /// </summary>
        [JsonAttribute("saveWithParentSong", Deprecated = true)]
        public bool SaveWithParentSong
        {
            get { return false; }
            set { _saveWithParentSong = value; }
        }

        bool _saveWithParentSong;

        /// <summary>
        /// A true legacy flag becomes ModifiedBehaviour.Always. Owners are reassigned on every port
        /// after loading. MidiPortsChanged is raised only when reverting, and the base handler runs
        /// last.
        /// </summary>
        protected override void OnLoaded()
        {
            // Backwards compatibility
            if (_saveWithParentSong)
                ModifiedBehaviour = ModifiedBehaviour.Always;

            // Fixup
            _audioPorts?.ForEach(x => x.Owner = this);
            _midiPorts?.ForEach(x => x.Owner = this);

            if (IsReverting)
                MidiPortsChanged?.Invoke();

            base.OnLoaded();
        }

        bool _songControlled = true;
        [JsonAttribute("songControlled")]
        public bool SongControlled
        {
            // Embedded racks always report true. The setter ignores unchanged values and embedded
            // racks, and reassigning HostGain pushes either the stored gain or unity to the output
            // ports.
            get { return IsEmbedded ? true : _songControlled; }
            set { 
                if (_songControlled == value)
                    return;
                if (IsEmbedded)
                    return;

                _songControlled = value;
                SetModified(false, ModifySource.RackSongControlled);

                // Push the host gain onto the output ports
                // But make sure override volume if disabling song control
                HostGain = _hostGain;
            }
        }

        /// <summary>
        /// Reads the field, not the property, so the embedded override to true does not apply here.
        /// </summary>
        protected override bool UseGlobalStateList()
        {
            return !_songControlled;
        }

        /// <summary>
        /// Custom buttons in setup window don't require pres of running rack so they can
        /// be used for things like a next-song switch.  Use the Bindings to detect button trigger
        /// </summary>
        public class CustomButtonInfo
        {
            [JsonAttribute("caption")]
            public string title;
        }

		/// <summary>
		/// Maps a button index to its caption, and SetCustomButton replaces any entry already at
		/// that index.
		/// </summary>
		[JsonAttribute("customButtons", KeepInstance=true)]
		Dictionary<int, CustomButtonInfo> _customButtons = new Dictionary<int, CustomButtonInfo>();


        /// <summary>
        /// Does nothing without a FileName. Never skips saving. The three change-based modes save
        /// only when Modified is set and jump to default to do it. Always, and any other value,
        /// saves unconditionally.
        /// </summary>
        public void AutoSave()
        {
            if (FileName == null)
                return;

            switch (ModifiedBehaviour)
            {
                case ModifiedBehaviour.Never:
                    break;

                case ModifiedBehaviour.SignificantChanges:
                case ModifiedBehaviour.AnyChange:
                case ModifiedBehaviour.AnyChangeExceptViaBindings:
                    if (!Modified)
                        break;
                    goto default;

                case ModifiedBehaviour.Always:
                default:
                    Save(FileName, true);
                    break;

            }
        }

        /// <summary>
        /// Static hook shared by all racks, so OpenEditor does nothing until some code assigns it.
        /// </summary>
        public static Action<Rack> OpenEditorHandler;

        public void OpenEditor()
        {
            OpenEditorHandler?.Invoke(this);
        }


        /// <summary>
        /// Ports are told about the rename before the base handler runs.
        /// </summary>
        protected override void OnDisplayNameChanged()
        {
            _midiPorts.ForEach(x => x.OnRackDisplayNameChanged());
            _audioPorts.ForEach(x => x.OnRackDisplayNameChanged());
            base.OnDisplayNameChanged();
        }

        public event Action<int> CustomButton;

        /// <summary>
        /// Raises the event for any index, whether or not a button is stored for it.
        /// </summary>
        public void FireCustomButton(int index)
        {
            CustomButton?.Invoke(index);
        }

        /// <summary>
        /// Overwrites any entry already at this index and marks the rack modified without notifying
        /// the parent song.
        /// </summary>
        public void SetCustomButton(int index, CustomButtonInfo info)
        {
            _customButtons[index] = info;
            SetModified(false, ModifySource.RackCustomButton);
        }

        /// <summary>
        /// Returns null when no button has been set at the index.
        /// </summary>
        public CustomButtonInfo GetCustomButton(int index)
        {
            if (_customButtons.TryGetValue(index, out var button))
                return button;

            return null;
        }
    }
}
