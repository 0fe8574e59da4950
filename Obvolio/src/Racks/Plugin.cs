using static Obvolio.Core.Profiler;
using Ease;
using System;
using Topten.JsonKit;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using Topten.GuiKit;
using Obvolio.Core;
using Obvolio.Utils;
using Obvolio.Plugins;

namespace Obvolio.Racks
{
	/// <summary>
	/// Represents a plugin within a rack
	/// </summary>
	public class Plugin : RoutableObject, IObjectWithDescription, IObjectWithObjects, IObjectWithState, IStateManagerSite<Plugin.SavedState>, IStateManagerSiteWithDispose<Plugin.SavedState>, IStateManagerSiteWithExportedState<Plugin.SavedState>, IObjectWithSoloControl, IObjectWithPresets, IBindingClass, IJsonLoaded, IGenericBindableObject, IRootObjectName
	{
		// This class is pretty convoluted with loads of property getters/setters that
		// check whether the plugin is loaded or not getting either the local backup variable
		// or the real variable from the _plugin.  This is needed because the plugin object
		// can be destroyed and recreated to resolve plugin update/patching issues.
        static Plugin()
        {
            PluginMidiPort.RegisterJson();
        }

        MidiFilterAutomationRouter _automationRouter;
        PluginMidiFilterAutomationTarget _automationTarget;
        bool _canOpenEditors;
        bool _manipulatingEditors;
        bool _internalStop;
        bool _internalStart;
        ProgramState _undoState;
        PluginHost _plugin;
        ExecutionGroup _executionGroup;
        AudioMixer _audioInputMixer;
        AudioMixer _audioOutputMixer;
        Dictionary<PluginAudioPort, AudioMixer> _portMixers;
        List<AudioMixerEntry> _outputGainMixerEntries;
        public string _failedMessage;
        PluginInfo _info;
        Dictionary<int, double> _pendingParameters;
        List<AudioMixerEntry> _dryMixerEntries;
        PluginBinding _binding;
        bool _suppressMorphParameterUpdates;
        Random _random;
        AudioPeakReader _peakReader = new AudioPeakReader();

        // Construst a new plugin object
		public Plugin()
		{
			// Initialize a new UISettings property (persistable under "uiSettings")
			UISettings = new Dictionary<string, object>();

			// Create a new state manager
			_stateManager = new StateManager<SavedState>(this, Behaviour.Default, Behaviour.Implemented);

            // Create automation target
		    _automationRouter = new MidiFilterAutomationRouter();

            _automationTarget = new PluginMidiFilterAutomationTarget(this);

            // The filter automation target is registered for the range int.MinValue to -1.
            // LoadPlugin registers the plugin host for 0 to int.MaxValue, so the two ranges never
            // overlap and each automation id reaches exactly one of them.
            _automationRouter.Add(_automationTarget, int.MinValue, -1);
        }

        // IRootObjectName implementation
        string IRootObjectName.Name
        {
            get
            {
                if (this.Owner != null && this.Owner.IsRack)
                    return ((RackBase)this.Owner).QualifiedDisplayName + " - " + string.Format(Translation.T("Plugin \"{0}\""), Name);
                else
                    return string.Format(Translation.T("Plugin \"{0}\""), Name);
            }
        }
        int IRootObjectName.SortOrder
        {
            get { return 0; }
        }

        public IMidiFilterAutomationTarget AutomationRouter
        {
            get { return _automationRouter; }
        }

        protected override void OnSlotColorModified()
        {
            OnModified(_stateManager.GetExternalBehaviour(Behaviour.SlotColor), ModifySource.SlotColor);
        }

        /// <summary>
        /// Does nothing plugin-specific while the plugin is unloaded, because the input port
        /// targets come from the live host.
        /// </summary>
        public override void AllSoundsOff()
        {
            base.AllSoundsOff();

            // Send controller message to all channels on plugin midi input ports
            // Clear volume, expression, all notes off
            if (_plugin != null)
            {
                for (int i = 0; i < _plugin.GetMidiPortCount(true); i++)
                {
                    for (int chan = 0; chan < 16; chan++)
                    {
                        // Controllers 64 (sustain pedal), 120 (all sound off) and 123 (all notes
                        // off) are sent on all 16 MIDI channels of every plugin MIDI input port,
                        // so held or sustained notes are silenced whatever channel they arrived
                        // on.
                        Owner.Environment.MidiInjector.Inject(_plugin.GetMidiInputPortTarget(i), true, MidiEvent.MakeController(chan, 64, 0, 0));
                        Owner.Environment.MidiInjector.Inject(_plugin.GetMidiInputPortTarget(i), true, MidiEvent.MakeController(chan, 120, 0, 0));
                        Owner.Environment.MidiInjector.Inject(_plugin.GetMidiInputPortTarget(i), true, MidiEvent.MakeController(chan, 123, 0, 0));
                    }
                }
            }
        }


        // True if the GUI editor is currently docked
        public bool GuiEditorDocked
        {
            get
            {
                object val;
                return UISettings.TryGetValue("guiEditorDocked", out val) && (bool) val;
            }
            set
            {
                if (value)
                    UISettings["guiEditorDocked"] = true;
                else
                    UISettings.Remove("guiEditorDocked");
            }
        }

        // True if we want the GUI editor to be open
        public bool GuiEditorOpen
		{
			get 
			{
			    object value;
				return UISettings.TryGetValue("GuiEditorOpen", out value) && (bool)value;
			}
			set
			{
				// Setting an unchanged value returns early, so no editor is opened or closed
				// twice.
				if (GuiEditorOpen == value)
					return;
				// Re-entrancy guard: opening or closing an editor can call back into this setter,
				// and OpenEditors/CloseEditors also set the flag so their own editor changes are
				// not echoed back here.
				if (_manipulatingEditors)
					return;

				_manipulatingEditors = true;
				// The wish is stored even when no editor can be opened yet, so OpenEditors can
				// honour it once the plugin is loaded and editors are allowed.
				UISettings["GuiEditorOpen"] = value;
				if (_plugin != null && _canOpenEditors)
				{
					if (value)
						ObvolioApp.Instance?.OpenPluginEditor(this, false, null, true);
					else
					{
						if (_plugin.GuiEditor != null)
							_plugin.GuiEditor.Close();
					}
				}
				_manipulatingEditors = false;
			}
		}

		// True if we want the parameter editor to be open
		public bool ParameterEditorOpen
		{
			get 
			{
			    object value;
				return UISettings.TryGetValue("ParameterEditorOpen", out value) && (bool)value;
			}
			set
			{
				if (ParameterEditorOpen == value)
					return;
				if (_manipulatingEditors)
					return;

				_manipulatingEditors = true;
				UISettings["ParameterEditorOpen"] = value;
				if (_plugin != null && _canOpenEditors)
				{
					if (value)
						ObvolioApp.Instance?.OpenPluginEditor(this, true, null, true);
					else
					{
						if (_plugin.ParameterEditor != null)
							_plugin.ParameterEditor.Close();
					}
				}
				_manipulatingEditors = false;
			}
		}

		// True if the GUI editor is currently open
		public bool IsGuiEditorOpen
		{
			get
			{
				return _plugin != null && _plugin.GuiEditor != null;
			}
		}

		// True if the parameter (alternative editor) is currently open
		public bool IsParameterEditorOpen
		{
			get
			{
				return _plugin != null && _plugin.ParameterEditor != null;
			}
		}

		// Close the GUI editor now (used when hiding child windows when the parent song window loses focus)
		public void CloseGuiEditor()
		{
			if (_plugin != null && _plugin.GuiEditor != null)
			{
				_plugin.GuiEditor.Close();
			}
		}

		// Close the parameter editor (used when hiding child windows when the parent song window loses focus)
		public void CloseParameterEditor()
		{
			if (_plugin != null && _plugin.ParameterEditor != null)
			{
				_plugin.ParameterEditor.Close();
			}
		}

		// Called when loaded to open the editors now
		public override void OpenEditors()
		{
			// Editors may be opened from now on, even if the plugin is not loaded yet; the setters
			// check this flag together with a non-null plugin.
			_canOpenEditors = true;
			if (_plugin == null)
				return;
			_manipulatingEditors = true;
			// The stored open flags are replayed here, which is how saved editor visibility is
			// restored after loading.
			if (ParameterEditorOpen)
				ObvolioApp.Instance.OpenPluginEditor(this, true, false, false);
			if (GuiEditorOpen)
				ObvolioApp.Instance.OpenPluginEditor(this, false, null, false);
			_manipulatingEditors = false;
		}

		// Called to close the editors
		public override void CloseEditors()
		{
			// Clearing the flag first stops the property setters from reopening editors until
			// OpenEditors is called again.
			_canOpenEditors = false;
			_manipulatingEditors = true;
			if (_plugin != null)
				_plugin.CloseEditors();
			_manipulatingEditors = false;
        }

        public override void OnWillSave(string filename)
        {
            base.OnWillSave(filename);

            if (_plugin != null)
                _plugin.SaveEditorLayout();
        }

        // Returns the kind of this object
        public override RoutableObjectKind Kind { get { return RoutableObjectKind.Plugin; } }

        // Get the output peak reader
        public IAudioPeaks AudioPeaks
        {
            get 
            { 
                return _peakReader; 
            }
        }

        // Check if it can be renamed
        public override bool CanUserRename
        {
            get { return true; }
        }

        // Check if it can be moved up/down
        public override bool CanUserMove
        {
            get { return true; }
        }

        // Check if this plugin can have routes to it
        public override bool IsAvailableForRouting
        {
            get { return _runMode != RunMode.Disabled && !IsFailed; }
        }

        void OnStartPlugin(float initialSoftGain)
        {
            // Starting needs the execution group, host and output mixer that OnRoutesWillConnect
            // creates, so calling this outside a route operation fails loudly rather than
            // half-wiring the plugin.
            if (ExecutionGroup == null)
                throw new InvalidOperationException("Attempt to start plugin will null execution group");
            
            if (_plugin == null)
                throw new InvalidOperationException("Attempt to start plugin will null plugin object");

            if (_audioOutputMixer == null)
                throw new InvalidOperationException("Attempt to start plugin will null output mixer object");

            // Setup input
            _plugin.AudioSource = _audioInputMixer;

            // Output soft gain is faded up/down when starting/stopping
            for (int i = 0; i < Math.Min(_plugin.OutputChannelCount, PluginOutputChannelCount); i++)
            {
                // initialSoftGain is 1 for an immediate start and 0 when OnRouteOperationDidStart
                // starts the plugin for a fade-in; OnRerouteAnimationStarting later raises it to
                // 1.
                _audioOutputMixer.Channels[i].Entries.Add(new AudioMixerEntry(_plugin, i, 1) { SoftGainLevel = initialSoftGain });
            }

            // Notify MIDI ports
            MidiPorts.ForEach(x => x.OnPluginStarting());

            // Connect to the execution group
            _plugin.Group = ExecutionGroup;
        }

        void OnStopPlugin()
        {
            // A plugin being disabled is about to be unloaded, so its tail sounds are not flushed.
            // This dereferences _plugin before the null check below, so callers must only stop a
            // loaded plugin.
            if (_runMode == RunMode.Disabled)
                _plugin.ShouldFlushTailSounds = false;

            // Notify MIDI ports
            MidiPorts.ForEach(x => x.OnPluginWillStop());

            // Disconnect from the execution group
            if (_plugin != null)
                _plugin.Group = null;
        }

        // The overall execution group for this rack
        public ExecutionGroup ExecutionGroup
        {
            get { return _executionGroup; }
        }

        void OnPluginDidStop()
        {
            // Undoes the input and output wiring made in OnStartPlugin; the host is detached from
            // the output mixer so it no longer feeds audio.
            if (_plugin != null)
            {
                // Cleanup from audio input
                _plugin.AudioSource = null;

                // Detach output (a plugin stopped by being disabled is stopped only after
                // OnRoutesDidDisconnectFinal has already disposed the output mixer)
                if (_audioOutputMixer != null)
                    _audioOutputMixer.DisconnectSource(_plugin, true);
            }

            // Notify MIDI ports
            MidiPorts.ForEach(x => x.OnPluginDidStop());

            // Disconnect from the execution group
            if (_plugin != null)
                _plugin.Group = null;
        }

        // Called when route operation started
        public override void OnRouteOperationWillStart()
        {
            base.OnRouteOperationWillStart();
        }

        // Called when route operation started and routes were connected
        public override void OnRoutesWillConnect()
        {
            // Everything built here is torn down again in OnRoutesDidDisconnectFinal, so each
            // route operation rebuilds the mixers from the current port assignments.
            base.OnRoutesWillConnect();

            // Create new execution group
            _executionGroup = new ExecutionGroup(this);

            // Create mixers
            _audioInputMixer = new AudioMixer();
            for (int i = 0; i < PluginInputChannelCount; i++)
            {
                // The input mixer has one channel per plugin input channel; these channels are
                // what the host reads as its AudioSource.
                _audioInputMixer.Channels.Add(new AudioMixerChannel() { ResolvePendingGain = true });
            }

            _audioOutputMixer = new AudioMixer();
            for (int i = 0; i < PluginOutputChannelCount; i++)
                _audioOutputMixer.Channels.Add(new AudioMixerChannel());

            // The output mixer carries the wet signal. For example, gain 0.8 with wet/dry 0.25
            // gives 0.2 here and 0.6 on the dry entries; with audio bypass the wet/dry value
            // resolves to 0, so the output is silent and the dry path carries the full gain.
            _audioOutputMixer.Gain = _gain * ResolvedWetDryBalance;
            _audioOutputMixer.PanPosition = _panPosition;
            _audioOutputMixer.FadePosition = _fadePosition;
            _portMixers = new Dictionary<PluginAudioPort, AudioMixer>();
            foreach (var p in _audioPorts)
            {
                AudioMixer mixer = new AudioMixer();
                mixer.DebugName = p.Name;
                // Each audio port gets its own mixer, keyed by the port instance, which is how
                // GetAudioSource and GetAudioTarget find the mixer for a routed port.
                _portMixers.Add(p, mixer);

                mixer.PanPosition = _panPosition;
                mixer.FadePosition = _fadePosition;

                // Create channels
                foreach (var ch in p.Channels)
                {
                    AudioMixerChannel mixerch = new AudioMixerChannel();
                    mixer.Channels.Add(mixerch);
                }
            }

            // Track type of gain mixer entries - when the wet/dry balance of the plugin is adjusted post bypass
            // the easiest way is to set the gain level of the relevant mixer entries
            _outputGainMixerEntries = new List<AudioMixerEntry>();


            // Connect them all
            foreach (var port in _audioPorts)
            {
                var mixer = _portMixers[port];
                if (port.IsInput)
                {
                    // Feed the port mixer's inputs
                    int num = 0;
                    foreach (var ch in port.Channels)
                    {
                        // Connect it to the right source
                        foreach (var ass in ch.Assignments)
                        {
                            // An input port assignment names a plugin input channel index; indices
                            // that fail to parse or fall outside the input mixer are skipped
                            // instead of throwing.
                            int assch = HashNumber.Parse(ass.AssignedChannel);
                            if (assch >= 0 && assch < _audioInputMixer.Channels.Count)
                            {
                                var e = new AudioMixerEntry();
                                e.MixLevel = ass.MixLevel;
                                e.SoftGainLevel = 1;
                                e.Source = mixer;
                                // The entry reads channel num (the port channel's position) from
                                // the port mixer and feeds it into the plugin input channel assch.
                                e.Channel = num;
                                _audioInputMixer.Channels[assch].Entries.Add(e);
                            }
                        }
                        num++;
                    }
                }
                else
                {
                    // Feed the rack output channels
                    int num = 0;
                    foreach (var ch in port.Channels)
                    {
                        // Connect it to the right source
                        foreach (var ass in ch.Assignments)
                        {
                            // Output assignments have the form "prefix\channel", split at the
                            // first backslash only, e.g. "pluginOutput\1" or "pluginInput\0".
                            // Values without a backslash are ignored.
                            var parts = ass.AssignedChannel.Split(new char[] {'\\'}, 2);
                            if (parts.Length == 2)
                            {
                                // "pluginOutput" reads the plugin's processed (wet) output
                                // channel.
                                if (parts[0] == "pluginOutput")
                                {
                                    int assch = HashNumber.Parse(parts[1]);
                                    if (assch >= 0 && assch < _audioOutputMixer.Channels.Count)
                                    {
                                        var e = new AudioMixerEntry();
                                        e.MixLevel = ass.MixLevel;
                                        e.SoftGainLevel = 1;
                                        e.Source = _audioOutputMixer;
                                        e.Channel = assch;
                                        e.FadePlacement = ass.FadePlacement;
                                        e.PanPlacement = ass.PanPlacement;
                                        mixer.Channels[num].Entries.Add(e);
                                    }
                                }
                                else if (parts[0] == "pluginInput")
                                {
                                    int assch = HashNumber.Parse(parts[1]);
                                    if (assch >= 0 && assch < _audioInputMixer.Channels.Count)
                                    {
                                        var e = new AudioMixerEntry();
                                        e.MixLevel = ass.MixLevel;
                                        e.SoftGainLevel = 1;
                                        // The dry gain is the complement of the wet balance. These
                                        // entries are kept in _dryMixerEntries so UpdateMixerGains
                                        // can change them later without a reroute.
                                        e.GainLevel = _gain * (1 - ResolvedWetDryBalance);
                                        e.Source = _audioInputMixer;
                                        e.Channel = assch;
                                        e.FadePlacement = ass.FadePlacement;
                                        e.PanPlacement = ass.PanPlacement;
                                        mixer.Channels[num].Entries.Add(e);

                                        // Track special wet/dry gain entry
                                        if (_dryMixerEntries == null)
                                            _dryMixerEntries = new List<AudioMixerEntry>();
                                        _dryMixerEntries.Add(e);
                                    }
                                }
                                else
                                {
                                    // Any other prefix is treated as the name of another audio
                                    // port of this plugin and the suffix as one of its channel
                                    // names, so one port can feed another port's channel.
                                    var extraPort = AudioPorts.FirstOrDefault(x => x.Name == parts[0]);
                                    if (extraPort != null)
                                    {
                                        var extraChannel = extraPort.Channels.FirstOrDefault(x => x.Name == parts[1]);
                                        if (extraChannel != null)
                                        {
                                            int chidx = extraPort.Channels.IndexOf(extraChannel);
                                            var e = new AudioMixerEntry();
                                            e.MixLevel = ass.MixLevel;
                                            e.SoftGainLevel = 1;
                                            // The source is the other port's mixer, so port mixers
                                            // reference each other. This is why teardown
                                            // disconnects all of them before disposing any.
                                            e.Source = _portMixers[extraPort];
                                            e.Channel = chidx;
                                            mixer.Channels[num].Entries.Add(e);
                                        }
                                    }
                                }
                            }
                        }
                        num++;
                    }
                }
            }

            // Notify MIDI ports
            MidiPorts.ForEach(x => x.OnRoutesConnecting());

            // Create peak reader
            _peakReader.AudioSource = _audioOutputMixer;


            // Connect the mixers to the execution group
            _portMixers.Values.ForEach(x => x.Group = _executionGroup);
            _audioOutputMixer.Group = _executionGroup;
            _audioOutputMixer.DebugName = "Output Mixer";
            _audioInputMixer.Group = _executionGroup;
            _audioInputMixer.DebugName = "Input Mixer";
            _peakReader.Group = _executionGroup;
            _peakReader.DebugName = "Output Peaks";

            _automationTarget.Group = _executionGroup;

            // Connect plugin to execution group
            if (_runMode == RunMode.Enabled && !IsFailed)
                OnStartPlugin(1);

            // Start the execution group
            _executionGroup.Start(Environment.Engine);
        }

        // Called when a route operation finishes analyzing starting/stopping and route changes are committed
        public override void OnRouteOperationDidStart()
        {
            base.OnRouteOperationDidStart();

            // Check we're starting from disabled
            _internalStart = !IsFailed && _runMode == RunMode.Enabled && _plugin != null && !_plugin.IsStarted;
            _internalStop = !IsFailed && _runMode != RunMode.Enabled && _plugin != null && _plugin.IsStarted;

            // If the parent rack is about to start, don't start
            if (!Owner.IsStarted)
                _internalStart = false;

            // Soft fade in
            if (_internalStart)
                OnStartPlugin(0);
        }

        // Called at the beginning of a route operation before routes are disconnected
        public override void OnRoutesWillDisconnect()
        {
            base.OnRoutesWillDisconnect();

            // Notify MIDI ports
            MidiPorts.ForEach(x => x.OnRoutesWillDisconnect());
        }

        // Called midway in a routing operation after the routes are disconnected but before they are reconnected
        public override void OnRoutesDidDisconnect()
        {
            // If started, stop it
            if (_runMode == RunMode.Enabled && !IsFailed)
            {
                // Stop the plugin exec state machine
                OnStopPlugin();
            }

            // Notify the MIDI ports
            MidiPorts.ForEach(x => x.OnRoutesDidDisconnect());


            // Stop the execution group
            if (_executionGroup != null)
                _executionGroup.Stop();

            base.OnRoutesDidDisconnect();
        }

        // Called at the end of a route operation, after routes are reconnected
        public override void OnRoutesDidDisconnectFinal()
        {
            // If started, stop it
            if (_runMode == RunMode.Enabled && !IsFailed)
            {
                OnPluginDidStop();
            }

            // Notify the MIDI ports
            MidiPorts.ForEach(x => x.OnRoutesDidDisconnectFinal());

            // Disconnect peak reader and execution groups
            _automationTarget.Group = null;

            _peakReader.Group = null;
            if (_audioInputMixer != null)
                _audioInputMixer.Group = null;
            if (_audioOutputMixer != null)
                _audioOutputMixer.Group = null;
            if (_portMixers != null)
                _portMixers.Values.ForEach(x => x.Group = null);

            // Destroy mixers
            if (_audioInputMixer != null)
            {
                // DisconnectAll runs before Dispose so no other mixer keeps an entry pointing at a
                // disposed source.
                _audioInputMixer.DisconnectAll();
                _audioInputMixer.Dispose();
                _audioInputMixer = null;
            }
            if (_portMixers != null)
            {
                // Disconnect all entries
                foreach (var v in _portMixers.Values)
                {
                    v.DisconnectAll();
                }

                // Then destory them
                foreach (var v in _portMixers.Values)
                {
                    v.Dispose();
                }
                _portMixers.Clear();
                _portMixers = null;
            }
            if (_dryMixerEntries != null)
            {
                _dryMixerEntries.Clear();
                _dryMixerEntries = null;
            }
            _peakReader.AudioSource = null;
            if (_audioOutputMixer != null)
            {
                _audioOutputMixer.DisconnectAll();
                _audioOutputMixer.Dispose();
                _audioOutputMixer = null;
            }

            base.OnRoutesDidDisconnectFinal();
        }

        public override void OnRerouteAnimationStarting()
        {
            base.OnRerouteAnimationStarting();

            // Adjust gain to zero if about to start/stop
            if (_internalStart || _internalStop)
            {
                // Only entries whose source is the host are touched, so the fade affects the wet
                // output and not the dry entries.
                foreach (var x in _audioOutputMixer.Channels.SelectMany(x=>x.Entries).Where(x => x.Source == _plugin))
                {
                    // The soft gain target is 1 when starting and 0 when stopping.
                    x.SoftGainLevel = _internalStart ? 1 : 0;
                }
            }
        }

        public override void OnRerouteAnimationFinished()
        {
            base.OnRerouteAnimationFinished();

            // Stop plugin now that fade out is finished
            if (_internalStop)
                OnStopPlugin();
        }

        // Called after all route operations
        public override void OnRouteOperationDidFinish()
        {
            base.OnRouteOperationDidFinish();

            // Pending parameters are dropped once routing settles; LoadPlugin has already applied
            // them if the plugin loaded during this operation.
            _pendingParameters = null;

            // Notify MIDI ports
            if (_internalStop)
                OnPluginDidStop();

            // If disabled, unload the plugin
            if (_plugin != null && _runMode == RunMode.Disabled)
                UnloadPlugin(true);
        }

        // Called to start the plugin
        public override void Open()
        {
            if (_runMode != RunMode.Disabled)
                LoadPlugin();

            base.Open();
        }

        // Called to shutdown the plugin
        public override void Close()
        {
            // saveState is false on close, so unsaved bank changes in the live host are not copied
            // back to _pluginData here.
            UnloadPlugin(false);
            if (_executionGroup != null)
            {
                _executionGroup.Dispose();
                _executionGroup = null;
            }
            base.Close();
        }

        public string ResolvePluginLocation()
        {
            // Try via plugin id
            if (_pluginId != null && LocatePlugin != null)
            {
                var fi = LocatePlugin(_pluginId, _pluginPath);

                if (fi != null && File.Exists(PluginUtils.StripShellId(fi.Path)))
                    return fi.Path;
            }

            // Try original path
            if (File.Exists(PluginUtils.StripShellId(_pluginPath)))
                return _pluginPath;

            return null;
        }
        public static Func<string, string, PluginInfo> LocatePlugin;

		[JsonAttribute("shouldFlushTailSounds")]
		bool _shouldFlushTailSounds;

        public bool ShouldFlushTailSounds
        {
            get => _shouldFlushTailSounds;
            set
            {
                _shouldFlushTailSounds = value;
                if (_plugin != null)
                    _plugin.ShouldFlushTailSounds = value;
                OnModified(false, ModifySource.PluginTailSounds);
            }
        }


        // Called to load the plugin
        public void LoadPlugin()
        {
            // Already loaded?
            if (_plugin != null)
                return;

            // Clearing the previous failure first means a successful retry also clears IsFailed.
            _failedMessage = null;

            try
            {
                // Resolve where the plugin actually lives
                string resolvedPath = ResolvePluginLocation();
                if (resolvedPath == null)
                    throw new InvalidOperationException(string.Format(Translation.T("Unable to load plugin '{0}'.\n\nThe plugin Id '{1}' is not known and couldn't be found at '{2}'"), Name, _pluginId, _pluginPath));

                // Get plugin flags
                uint flags = ObvolioApp.Instance.PluginDatabase.GetFlagsStatic(resolvedPath);

                // Load the plugin
                _plugin = new PluginHost(resolvedPath, flags);
                // The tail-sound setting is copied to the new host because this property is
                // persisted here while the host is recreated on every load.
                _plugin.ShouldFlushTailSounds = _shouldFlushTailSounds;

                // Route automation to plugin
                _automationRouter.Add(_plugin, 0, int.MaxValue);


                // The resolved path replaces the stored one, so the next save records where the
                // plugin was actually found.
                _pluginPath = resolvedPath;

                // Create ports
                CreateAudioPorts();
                CreateMidiPorts();

                // Unpack program
                if (_pluginData != null)
                {
                    // Bank data stored while the plugin was unloaded is applied once, then
                    // cleared; from then on the PluginData getter reads live from the host.
                    _plugin.LoadBank(Compression.Decompress(_pluginData));
                    CaptureUndoState();
                    _pluginData = null;
                }

                // Pending parameters
                if (_pendingParameters != null)
                {
                    // Parameters are applied in ascending id order inside a batch update, matching
                    // the order LoadState uses when the plugin is already loaded.
                    _plugin.InBatchParameterUpdate = true;
                    foreach (var kp in _pendingParameters.OrderBy(x=>x.Key))
                    {
                        var pparam = _plugin.ParameterById(kp.Key);
                        if (pparam != null)
                        {
                            pparam.Value = kp.Value;
                            pparam.FireChange();
                        }
                    }
                    _plugin.InBatchParameterUpdate = false;
                    _pendingParameters = null;
                }

                // Selected program
                _plugin.SelectedProgram = _selectedProgram;

                // Hook plugin events
                _plugin.ProgramChange += OnProgramChange;
                _plugin.ParameterChanged += OnParameterChanged;
                _plugin.UpdateDisplay += OnUpdateDisplay;
                _plugin.Modified += OnPluginModified;

                // Notify MIDI ports
                MidiPorts.ForEach(x => x.OnPluginLoaded());

                // Rebind any connected bindings
                if (Owner is RackBase rack)
                {
                    if (_binding != null)
                        rack.RebindBindings(_binding);
                }
            }
            catch (Exception x)
            {
                Log.Exception("Failed to load plugin '" + Name + "'", x);

                // Unloading on failure removes a half-created host from the automation router and
                // disposes it. The message is set afterwards so IsFailed is true once loading
                // ends.
                UnloadPlugin(false);

                _failedMessage = x.Message;
            }

        }

        // Called to unload the plugin
        void UnloadPlugin(bool saveState)
        {
            if (_plugin != null)
            {
                // Notify ports its unloading
                MidiPorts.ForEach(x => x.OnPluginUnloading());

                // Save all state
                if (saveState)
                {
                    // Captures the live bank and program so a later LoadPlugin restores them.
                    _pluginData = Compression.Compress(_plugin.SaveBank());
                    _selectedProgram = _plugin.SelectedProgram;
                }

                // Unhook events
                _plugin.UpdateDisplay -= OnUpdateDisplay;
                _plugin.ProgramChange -= OnProgramChange;
                _plugin.ParameterChanged -= OnParameterChanged;
                _plugin.Modified -= OnPluginModified;

                // Remove from automation router
                _automationRouter.Remove(_plugin);

                // Close plugin
                _plugin.Dispose();
                _plugin = null;

                // Rebind any connected bindings
                if (Owner is RackBase rack)
                {
                    if (_binding != null)
                        rack.RebindBindings(_binding);
                }
            }
        }

        // Capture an undo state
        public void CaptureUndoState()
        {
            // No undo state is taken while the host is still loading, or for plugins without a
            // native program format, because CaptureProgramState relies on SaveProgram.
            if (_plugin == null || _plugin.IsLoading)
                return;

            // Don't capture for plugins that don't support programs
            if (_plugin.NativeProgramExtension == null)
                return;

            _undoState = CaptureProgramState();
        }

        // Roll program change back to current undo state
        public void RestoreUndoState()
        {
            // Restore last saved state (ie: the current one)
            if (_undoState != null)
                RestoreProgramState(_undoState);
        }

        // Called when the plugin program changes
        public void OnProgramChange()
        {
            // Check if we need to update our saved state
            OnModified(_stateManager.GetExternalBehaviour(Behaviour.SelectedProgram), ModifySource.PluginProgramChange);

            if (MorphModeChanged != null)
                MorphModeChanged();

            if (RandomizeSettingsChanged != null)
                RandomizeSettingsChanged();

            // Capture undo state
            ObvolioApp.Instance.PostedCallback(new Action(CaptureUndoState));
        }

        // Called when a plugin's parameter changes
        public void OnParameterChanged(PluginParameter pparam)
        {
            // Check if this needs to trigger a state dirty
            OnModified(_stateManager.GetExternalBehaviour(0x4000000000000000 | (uint)(pparam.Id)), ModifySource.PluginParameterChange);

            ParameterChanged?.Invoke(pparam);

            // The new value is also written into the morph set, unless morph updates are being
            // suppressed.
            UpdateMorphParameter(pparam.Id, pparam.Value);
        }

        public event Action<PluginParameter> ParameterChanged;

        // Called when something about the bank data changes
        public void OnPluginModified(bool significant)
        {
            // Check if we need to update our saved state
            OnModified(_stateManager.GetExternalBehaviour(Behaviour.EntireBank), significant ? 
                                                                (ModifySource.PluginData | ModifySource.PluginDataSignificant)
                                                                : (ModifySource.PluginData));

        }

        // Set the run mode directly - bypasses unloading etc...
        internal void SetRunModeNoLoad(RunMode value)
        {
            _runMode = value;
        }

        // Runmode of this plugin
        public RunMode RunMode
        {
            get
            {
                return _runMode;
            }
            set
            {
                // A failed plugin never returns early here, so setting any run mode, even the same
                // one, retries the load.
                if (_runMode == value && !IsFailed)
                    return;

                _failedMessage = null;

                using (BusyState.EnterSection())
                {
                    // Load and reconnect if needed
                    if (value != RunMode.Disabled)
                    {
                        if (_plugin == null)
                        {
                            LoadPlugin();

                            // Set the run mode to disabled, so that the below will see as a change
                            _runMode = RunMode.Disabled;
                        }
                    }

                    // Clear and reconnect if needed - otherwise just set
                    if (Owner != null && Owner.RouteManager != null)
                    {
                        Owner.StartUpdate("plugin run mode");
                        _runMode = value;
                        Owner.EndUpdate();
                    }
                    else
                    {
                        // Set new run mode
                        _runMode = value;

                        // Only if disabling (need this extra bit becauase when loading there is no owner)
                        if (_plugin != null && _runMode == RunMode.Disabled)
                            UnloadPlugin(true);
                    }

                    OnUpdateDisplay();
                    OnModified(_stateManager.GetExternalBehaviour(Behaviour.ProcessingMode), ModifySource.PluginProcessingMode);
                }
            }
        }

        // Check if the plugin failed to load for some reason
        public bool IsFailed
        {
            get
            {
                return _failedMessage != null;
            }
        }

        public string FailedMessage
        {
            get
            {
                return _failedMessage;
            }
        }

        // Get the underlying plugin object
        public PluginHost PluginHost
        {
            get
            {
                return _plugin;
            }
        }

        // Internal helper to get/set a plugin info for this plugin
        public PluginInfo PluginInfo
        {
            get
            {
                // The info is cached. ReplacePlugin and UndoUpgrade reset _info to null so it is
                // looked up again for the new plugin, falling back to info built from the loaded
                // host when the database has no entry.
                if (_info == null)
                {
                    _info = ObvolioApp.Instance.PluginDatabase.FindById(PluginId, _pluginPath);
                    if (_info == null && _plugin != null)
                        _info = PluginScanner.CreatePluginInfo(_plugin);
                }
                return _info;
            }
        }

        // The absolute path of the plugin
        string _pluginPath;
        [JsonAttribute("pluginPath")]
        public string PluginPath
        {
            get
            {
                return _pluginPath;
            }
            set
            {
                _pluginPath = value;
            }
        }

        [JsonAttribute("userNotes")]
        string _userNotes;


        // The Plugin GUID
        string _pluginId;
        [JsonAttribute("pluginId")]
        public string PluginId
        {
            get
            {
                // While loaded, the id comes from the host, so a plugin found by path reports its
                // real id rather than the stored one.
                if (_plugin != null)
                    return _plugin.PluginID;
                else
                    return _pluginId;
            }
            set
            {
                _pluginId = value;
            }
        }

        // Selected program as index
		int _selectedProgram;
        [JsonAttribute("selectedProgram")]
		public int SelectedProgram
		{
			get
			{
				if (_plugin == null)
					return _selectedProgram;
				else
					return _plugin.SelectedProgram;
			}
			set
			{
				if (_plugin == null)
					_selectedProgram = value;
				else
					_plugin.SelectedProgram = value;
				OnModified(_stateManager.GetExternalBehaviour(Behaviour.SelectedProgram), ModifySource.PluginSelectedProgram);
			}
		}

		// Bank data data
		byte[] _pluginData;
		[JsonAttribute("pluginData")]
		public byte[] PluginData
		{
			get
			{
				// While loaded, the live bank is authoritative: the stale copy is dropped and a
				// freshly compressed bank is returned on every read.
				if (_plugin != null)
				{
					_pluginData = null;
					return Compression.Compress(_plugin.SaveBank());
				}
				return _pluginData;
			}
			set
			{
				if (_plugin != null)
				{
					_pluginData = null;
					// Loading a new bank is followed by re-syncing morph values and taking a fresh
					// undo state. UpdateAllMorphParameters only acts when the morph position is
					// exactly 0 or 1.
					_plugin.LoadBank(Compression.Decompress(value));
					UpdateAllMorphParameters(MorphPosition);
					CaptureUndoState();
				}
				else
					_pluginData = value;
			}
		}

		// Gets/sets the list of midi ports provided by this plugin
		[JsonAttribute("midiPorts")]
		List<PluginMidiPort> _midiPorts = new List<PluginMidiPort>();
		public List<PluginMidiPort> MidiPorts
		{
			get
			{
				return _midiPorts;
			}
			set
			{
				if (_midiPorts != null)
				{
					// Ownership moves over: ports in the old list lose their owner before the new
					// list's ports are attached to this plugin. Routes are then reconnected to
					// match.
					_midiPorts.ForEach(x => x.Owner = null);
				}

				_midiPorts = value;

				if (_midiPorts != null)
				{
					_midiPorts.ForEach(x => x.Owner = this);
				}

				ReconnectRoutes();

				OnModified(false, ModifySource.PluginMidiPorts);
			}
		}

		[JsonAttribute("audioPorts")]
		List<PluginAudioPort> _audioPorts = new List<PluginAudioPort>();
		public List<PluginAudioPort> AudioPorts
		{
			get
			{
				return _audioPorts;
			}
			set
			{
				if (_audioPorts != null)
				{
					_audioPorts.ForEach(x => x.Owner = null);
				}

				_audioPorts = value;

				if (_audioPorts != null)
				{
					_audioPorts.ForEach(x => x.Owner = this);
				}

				// Replacing the port list rebuilds the mixers through a reroute, because
				// _portMixers is keyed by port instance.
				ReconnectRoutes();

				OnModified(false, ModifySource.PluginAudioPorts);

				// plugin may have just loaded, and we want to notify the gui about updates , but we do not have a route operation!
				OnPortsChanged();
			}
		}

		// Update the output and dry gain levels
		void UpdateMixerGains()
		{
			// Both paths are recalculated together so wet plus dry always adds up to the plugin
			// gain.
			if (_audioOutputMixer != null)
				_audioOutputMixer.Gain = _gain * ResolvedWetDryBalance;

			if (_dryMixerEntries != null)
			{
				_dryMixerEntries.ForEach(x => x.GainLevel = _gain * (1 - ResolvedWetDryBalance));
			}
		}


		// Plugin gain
		[JsonAttribute("gain")]
		float _gain = 1;
		public float Gain
		{
			get
			{
				return _gain;
			}
			set
			{
				if (_gain == value)
					return;
				_gain = value;
				UpdateMixerGains();
				OnUpdateDisplay();
				OnModified(_stateManager.GetExternalBehaviour(Behaviour.GainLevel), ModifySource.PluginGain);
			}
		}

		// Calculate the effective wet dry balance taking audio bypass into account
		float ResolvedWetDryBalance
		{
			// Audio bypass forces a wet balance of 0, so the output mixer goes silent and the dry
			// entries carry the full gain.
			get { return _audioBypass ? 0 : _wetDryBalance; }
		}

		// Get/set the audio bypass condition
		[JsonAttribute("audioBypass")]
		bool _audioBypass;
		public bool AudioBypass
		{
			get
			{
				return _audioBypass;
			}
			set
			{
				if (_audioBypass == value)
					return;
				_audioBypass = value;
				
				UpdateMixerGains();
				OnUpdateDisplay();
				OnModified(_stateManager.GetExternalBehaviour(Behaviour.ProcessingMode), ModifySource.PluginAudioBypass);
			}
		}

		[JsonAttribute("wetDryBalance")]
		float _wetDryBalance = 1;
		public float WetDryBalance
		{
			get
			{
				return _wetDryBalance;
			}
			set
			{
				if (_wetDryBalance == value)
					return;
				_wetDryBalance = value;
				UpdateMixerGains();
				OnUpdateDisplay();
				OnModified(_stateManager.GetExternalBehaviour(Behaviour.WetDryLevel), ModifySource.PluginWetDry);
			}
		}

		[JsonAttribute("panPosition")]
		float _panPosition;
		public float PanPosition
		{
			get
			{
				return _panPosition;
			}
			set
			{
				_panPosition = value;

				if (_portMixers != null)
				{
					// Pan is applied only to output port mixers; input port mixers keep the pan
					// given when they were built.
					_audioPorts.Where(x => (!x.IsInput)).Select(x => _portMixers[x]).ForEach(x => x.PanPosition = value);
				}

				OnUpdateDisplay();
				OnModified(_stateManager.GetExternalBehaviour(Behaviour.PanAndFadeLevel), ModifySource.PluginPan);
			}
		}

		[JsonAttribute("fadePosition")]
		float _fadePosition = 1;
		public float FadePosition
		{
			get
			{
				return _fadePosition;
			}
			set
			{
				_fadePosition = value;

				if (_portMixers != null)
				{
					_audioPorts.Where(x => (!x.IsInput)).Select(x => _portMixers[x]).ForEach(x => x.FadePosition = value);
				}

				OnUpdateDisplay();
				// Unlike the other setters, this passes GetBehaviour rather than
				// GetExternalBehaviour.
				OnModified(_stateManager.GetBehaviour(Behaviour.PanAndFadeLevel), ModifySource.PluginFade);
			}
		}

		[JsonAttribute("pluginInputChannelCount")]
		int _pluginInputChannelCount = -1;
		public int PluginInputChannelCount
		{
			get
			{
				// During backwards compat, always read live from plugin
				if (_plugin != null)
					_pluginInputChannelCount = _plugin.InputChannelCount;

				// Final sanity check
				if (_pluginInputChannelCount < 0)
					_pluginInputChannelCount = 2;

				return _pluginInputChannelCount;
			}
		}

		[JsonAttribute("pluginOutputChannelCount")]
		int _pluginOutputChannelCount = -1;
		public int PluginOutputChannelCount
		{
			get
			{
				// During backwards compat, always read live from plugin
				if (_plugin != null)
					_pluginOutputChannelCount = _plugin.OutputChannelCount;

				// Final sanity check
				if (_pluginOutputChannelCount < 0)
					_pluginOutputChannelCount = 2;

				return _pluginOutputChannelCount;
			}
		}

        [JsonAttribute("switchPresetOnProgramChange")]
        bool _switchPresetOnProgramChange;
        public bool SwitchPresetOnProgramChange
        {
            get { return _switchPresetOnProgramChange; }
            set
            {
                if (_switchPresetOnProgramChange != value)
                {
                    _switchPresetOnProgramChange = value;
                    if (Owner != null)
                    {
                        // Changing the setting re-installs the program change hook on every MIDI
                        // input port, but only once the plugin has an owner.
                        foreach (var port in _midiPorts.OfType<PluginMidiPortIn>())
                        {
                            port.SetupProgramChangeHook();
                        }
                    }
                    OnModified(_stateManager.GetExternalBehaviour(Behaviour.SelectedProgram), ModifySource.PluginSwitchPresetOnProgramChange);
                }
            }
        }




		// Read midi input activity
		public MidiActivityLevel ReadMidiInActivity()
		{
			MidiActivityLevel level = MidiActivityLevel.None;
			foreach (var port in _midiPorts.OfType<PluginMidiPortIn>())
			{
				MidiActivityLevel l = port.Router.ReadActivity();
				// Returns the highest activity level across all ports, or None when there are no
				// ports of that kind.
				if (l > level)
					level = l;
			}
			return level;
		}

		// Read midi output activity
		public MidiActivityLevel ReadMidiOutActivity()
		{
			MidiActivityLevel level = MidiActivityLevel.None;
			foreach (var port in _midiPorts.OfType<PluginMidiPortOut>())
			{
				MidiActivityLevel l = port._midiOutputRouter.ReadActivity();
				if (l > level)
					level = l;
			}
			return level;
		}

        // Return just "Midi Out" and optionally "Midi in (Passthrough)"
        public override IEnumerable<string> GetMidiSources(bool viewFiltered)
        {
            if (MidiPorts == null)
                return Enumerable.Empty<string>();

            if (MidiPassthrough)
            {
                // Each MIDI input port appears as an extra source named "<port> (Passthrough)"
                // only while passthrough is on.
                return MidiPorts.Where(x => !x.IsInput).Select(x => x.Name).Concat(
                       MidiPorts.Where(x => x.IsInput).Select(x => x.Name + " (Passthrough)"));
            }
            else
            {
                return MidiPorts.Where(x => !x.IsInput).Select(x => x.Name);
            }
        }

        protected override bool CanBindSourcePort(string name)
        {
            // Block binding from passthrough port as that results in an endless loop
            if (MidiPassthrough && name.EndsWith(" (Passthrough)"))
                return false;
            return base.CanBindSourcePort(name);
        }

        // Just "Midi In"
        public override IEnumerable<string> GetMidiTargets(bool viewFiltered)
        {
            if (MidiPorts == null)
                return Enumerable.Empty<string>();

            return MidiPorts.Where(x => x.IsInput).Select(x => x.Name);
        }

        // All audio outputs
        public override IEnumerable<string> GetAudioSources(bool viewFiltered)
        {
            if (AudioPorts == null)
                return Enumerable.Empty<string>();

            return AudioPorts.Where(x => (!x.IsInput)).Select(x => x.Name);
        }

        // All audio inputs
        public override IEnumerable<string> GetAudioTargets(bool viewFiltered)
        {
            if (AudioPorts == null)
                return Enumerable.Empty<string>();

            return AudioPorts.Where(x => (x.IsInput)).Select(x => x.Name);
        }

        public PluginMidiPort GetMidiSourcePort(string name)
        {
            if (MidiPorts == null)
                return null;

            // Handle normal MIDI out
            var source = MidiPorts.FirstOrDefault(x => (!x.IsInput) && x.Name == name) as PluginMidiPortOut;
            if (source != null)
                return source;

            // Handle passthrough
            if (MidiPassthrough)
            {
                // A passthrough source resolves to the input port itself, whose Router carries the
                // incoming MIDI.
                var src = MidiPorts.FirstOrDefault(x => x.IsInput && (x.Name + " (Passthrough)" == name)) as PluginMidiPortIn;
                if (src != null)
                    return src;
            }

            return null;
        }

        public override MidiRouter GetMidiSource(string name)
        {
            var port = GetMidiSourcePort(name);
            switch (port)
            {
                case PluginMidiPortOut mpo:
                    return mpo._midiOutputRouter;

                case PluginMidiPortIn mpi:
                    return mpi.Router;
            }

            return null;
        }

        public override MidiControllerHook GetMidiSourceControllerHook(string name)
        {
            if (MidiPorts == null)
                return null;

            var source = MidiPorts.FirstOrDefault(x => (!x.IsInput) && x.Name == name) as PluginMidiPortOut;
            if (source != null)
                return source._midiControllerHook;

            return null;

        }

        public PluginMidiPortIn GetMidiTargetPort(string name)
        {
            if (MidiPorts == null)
                return null;

            return MidiPorts.FirstOrDefault(x => x.IsInput && x.Name == name) as PluginMidiPortIn;
        }

        public override MidiMuxer GetMidiTarget(string name)
        {
            var port = GetMidiTargetPort(name);
            if (port == null) return null;
            return port.Muxer;
        }

        public PluginAudioPort GetAudioSourcePort(string name)
        {
            if (AudioPorts == null)
                return null;

            var source = AudioPorts.FirstOrDefault(x => (!x.IsInput) && x.Name == name);
            if (source != null)
                return source;

            return null;
        }

        public override IAudioSource GetAudioSource(string name)
        {
            var port = GetAudioSourcePort(name);
            if (port == null) return null;
            // The port mixers only exist while routes are connected; outside that window the
            // dictionary is null and this lookup fails.
            return _portMixers[port];
        }


        public PluginAudioPort GetAudioTargetPort(string name)
        {
            if (AudioPorts == null)
                return null;

            return AudioPorts.FirstOrDefault(x => x.IsInput && x.Name == name);
        }

        public override AudioMixer GetAudioTarget(string name)
        {
            var port = GetAudioTargetPort(name);
            if (port == null) return null;
            return _portMixers[port];
        }

        // Convert a midi source from a route to the internal name
        public override string ResolveMidiSource(string name)
        {
            if (MidiPorts == null)
                return null;

            // Check MIDI Out
            if (MidiPorts.Any(x => (!x.IsInput) && x.Name == name))
                return name;

            // Legacy support for translating old "MIDI Passthrough" port to "MIDI In (Passthrough)"
            if (name == "MIDI Passthrough")
                name = "MIDI In (Passthrough)";

            // Check MIDI Pass through if flagged
            if (MidiPassthrough && MidiPorts.Any(x => x.IsInput && (x.Name + " (Passthrough)" == name)))
                return name;

            // Don't have it
            return null;
        }

        // Convert a midi target from a route to the internal name
        public override string ResolveMidiTarget(string name)
        {
            if (MidiPorts != null && MidiPorts.Any(x => x.IsInput && x.Name == name))
                return name;
            return null;
        }

        // Convert an audio source from a route to the internal name
        public override string ResolveAudioSource(string name)
        {
            if (AudioPorts != null && AudioPorts.Any(x => (!x.IsInput) && x.Name == name))
                return name;
            return null;
        }

        // Convert an audio target from a route to the internal name
        public override string ResolveAudioTarget(string name)
        {
            if (AudioPorts != null && AudioPorts.Any(x => x.IsInput && x.Name == name))
                return name;
            return null;
        }

        // Switch to the next preset, wrapping at top/bottom ends
        public void NextPreset(int delta)
        {
            if (_plugin == null)
                return;

            // Stepping past either end wraps round. For example, with 128 programs, -1 from 0
            // gives 127 and +1 from 127 gives 0. A delta that jumps further than one past an end
            // still only lands on the first or last program.
            int npi = _plugin.SelectedProgram + delta;
            if (npi < 0)
                npi = _plugin.ProgramCount - 1;
            else if (npi >= _plugin.ProgramCount)
                npi = 0;

            _plugin.SelectedProgram = npi;
        }


        // Create the audio ports of a plugin
        void CreateAudioPorts()
        {
            // Skip if already created (either because the config specified it or we're reloading
            // a plugin)
            if (_audioPorts.Count > 0)
                return;

            if (_plugin == null)
                return;

            _audioPorts = PortBuilder.CreatePortsForPlugin(_plugin, true).ToList();
            _audioPorts.ForEach(x => x.Owner = this);
        }

        void CreateMidiPorts()
        {
            // Skip if already created (either because the config specified it or we're reloading
            // a plugin)
            if (_midiPorts.Count > 0)
                return;

            if (_plugin == null)
                return;

            if (_midiPorts != null)
            {
                _midiPorts.ForEach(x => x.Owner = null);
            }

            // Input ports are added before output ports, and each port's display name starts out
            // equal to the plugin's own port name.
            _midiPorts = new List<PluginMidiPort>();
            for (int i = 0; i < _plugin.GetMidiPortCount(true); i++)
            {
                // Midi in port
                var pminfo = _plugin.GetMidiPortInfo(true, i);
                PluginMidiPortIn pmin = new PluginMidiPortIn();
                pmin.Name = pminfo.Name;
                pmin.PluginPortName = pminfo.Name;
                _midiPorts.Add(pmin);
            }

            for (int i = 0; i < _plugin.GetMidiPortCount(false); i++)
            {
                // Midi out port
                var moinfo = _plugin.GetMidiPortInfo(false, i);
                PluginMidiPortOut pmout = new PluginMidiPortOut();
                pmout.Name = moinfo.Name;
                pmout.PluginPortName = moinfo.Name;
                _midiPorts.Add(pmout);
            }

            _midiPorts.ForEach(x => x.Owner = this);
        }

		// Property for plugins to store custom settings in
		[JsonAttribute("uiSettings", KeepInstance=true)]
		public Dictionary<string, object> UISettings { get; set; }

        public string UserNotes
        {
            get
            {
                return _userNotes;
            }
            set
            {
                _userNotes = value;
                OnModified(false, ModifySource.PluginUserNotes);
                OnUpdateDisplay();
            }
        }

		// IJsonLoaded handler, wire up parents
		void IJsonLoaded.OnJsonLoaded(IJsonReader r)
		{
			// Initialize parents
			if (_midiPorts != null)
			{
				// Deserialized ports have no owner until they are reattached here.
				_midiPorts.ForEach(x => x.Owner = this);
			}
			if (_audioPorts != null)
			{
				_audioPorts.ForEach(x => x.Owner = this);
			}

			// Calculate initial refcounts for delta blob references
			foreach (var s in _stateManager.SavedStates)
			{
				_blobManager.Retain(s.BankBlob);
			}

			_blobManager.Cleanup();
		}


		// IObjectWithObjects implementation
		IEnumerable<object> IObjectWithObjects.GetObjects()
		{
			return _midiPorts;
		}

		// Backwards compatibility for loading old saved states
		[JsonAttribute("states", Deprecated=true)]
		Dictionary<long, SavedState> UpdatedSavedStates { set { _stateManager.Upgrade(value); } }

		[JsonAttribute("stateBehaviour", Deprecated=true)]
		int UpdatedStateBehaviour { set { _stateManager.Upgrade(value); } }

		[JsonAttribute("stateBahaviourParameters", Deprecated=true)]
		public long[] StateBehaviourParameters { set { _stateManager.Upgrade(value); } }

		[JsonAttribute("blobs")]
		public Dictionary<string, byte[]> Blobs 
		{ 
			get
			{
				return _blobManager.Data;
			}
			set
			{
				_blobManager.Data = value;
			}
		}

		BlobManager _blobManager = new BlobManager();

		void IStateManagerSiteWithDispose<SavedState>.DisposeState(SavedState state)
		{
			// Releases this state's reference to its bank blob; a null blob name is passed when
			// the state saved no bank.
			_blobManager.Release(state.BankBlob);
		}

		// Get the type name of objects of this kind
		string IStateManagerSite<SavedState>.ObjectKindName { get { return "Plugin"; } }

		// Create a saved state for this plugin
		SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
		{
			// Save editor layout and collect open state
			if (_plugin != null)
			{
				_plugin.SaveEditorLayout();
			}

			return new SavedState()
			{
				RunMode = RunMode,
				AudioBypass = AudioBypass,
				Solo = Solo,
				SoloControl = SoloControl,
				SelectedProgram = SelectedProgram,
				GainLevel = Gain,
				WetDryBalance = WetDryBalance,
				PanPosition = PanPosition,
				FadePosition = FadePosition,
				BankBlob = behaviours.Contains(Behaviour.EntireBank) ? _blobManager.Add(PluginData) : null,
				Parameters = CollectParameters(behaviours),
				UserNotes = UserNotes,
				Color = Color,
				GuiEditorOpen = GuiEditorOpen,
				ParameterEditorOpen = ParameterEditorOpen,
			};
		}

		// Collect all parameters for snapshot
		Dictionary<int, double> CollectParameters(StateBehaviourSet behaviours)
		{
			// Get all parameter saves
			if (_plugin == null)
				return null;

			Dictionary<int, double> parameters = new Dictionary<int, double>();
			// Only keys with the parameter flag bit count; the mask 0x3fffffffffffffff removes
			// that bit to get the parameter id back. Ids the host no longer has are skipped.
			foreach (var p in behaviours.All.Where(x => (x & 0x4000000000000000) != 0).Select(x => (int)(x & 0x3fffffffffffffff)))
			{
				var pparam = _plugin.ParameterById(p);
				if (pparam != null)
					parameters.Add(pparam.Id, pparam.Value);
			}
			return parameters;
		}


		// Create a default state for a plugin that never had one
		SavedState IStateManagerSite<SavedState>.CreateMissingState()
		{
			return new SavedState()
			{
				SavedBehaviour = Behaviour.ProcessingMode,
				RunMode = RunMode.Bypass,
				AudioBypass = true,
			};
		}

		// Load a saves status snapshot
		void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
		{
			uint t0 = CoreEngine.SystemTimeMS();

			if (behaviours.Contains(Behaviour.ProcessingMode))
			{
				// Run mode is applied first, because it may load the plugin, and the bank, program
				// and parameters below need a loaded host.
				RunMode = state.RunMode;
				AudioBypass = state.AudioBypass;
			}
			if (behaviours.Contains(Behaviour.Solo))
			{
				_solo = state.Solo;
			}
			if (behaviours.Contains(Behaviour.SoloControl))
			{
				_soloControl = state.SoloControl;
			}
			if (behaviours.Contains(Behaviour.EntireBank))
			{
				// Set plugin data
				var bankData = _blobManager.Get(state.BankBlob);
				if (bankData != null)
				{
					// Only load bank if required to prevent glitching an unnecessary reset of all parameters in some plugins
					var currentBank = PluginData;
					// The bank is reloaded only when its bytes actually differ. A failed load is
					// logged, and the rest of the state is still applied.
					if (!System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(bankData, currentBank))
					{
						try
						{
							PluginData = bankData;
						}
						catch (Exception x)
						{
							Log.Exception("Failed to restore plugin data for '" + Name + "' in '" + Owner.LogName + "'", x);
						}
					}
				}
			}
            // The program is selected after the bank is loaded, so the index refers to the
            // restored bank.
            if (behaviours.Contains(Behaviour.SelectedProgram))
			{
				SelectedProgram = state.SelectedProgram;
			}
            if (behaviours.Contains(Behaviour.GainLevel))
			{
				Gain = state.GainLevel;
			}
            if (behaviours.Contains(Behaviour.MorphPosition))
			{
				MorphPosition = state.MorphPosition;
			}
            if (behaviours.Contains(Behaviour.WetDryLevel))
			{
				WetDryBalance = state.WetDryBalance;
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

            // Set parameters
            if (state.Parameters != null)
            {
                // If the plugin is not loaded, only the parameters allowed by the behaviours are
                // kept; LoadPlugin applies them once the plugin loads, and the end of the route
                // operation discards them.
                if (_plugin == null)
                {
                    // Save parameters to apply when plugin loads
                    _pendingParameters = new Dictionary<int, double>();
                    foreach (var kp in state.Parameters)
                    {
                        if (behaviours.Contains(0x4000000000000000 | (uint)kp.Key))
                            _pendingParameters[kp.Key] = kp.Value;
                    }
                }
                else
                {
                    _plugin.InBatchParameterUpdate = true;
                    foreach (var kp in state.Parameters.OrderBy(x=>x.Key))
                    {
                        if (behaviours.Contains(0x4000000000000000 | (uint)kp.Key))
                        {
                            var pparam = _plugin.ParameterById(kp.Key);
                            if (pparam != null)
                            {
                                pparam.Value = kp.Value;
                                pparam.FireChange();
                            }
                        }
                    }
                    _plugin.InBatchParameterUpdate = false;
                }
            }

            // Editor visibility goes last so editors open on a fully restored plugin.
            if (behaviours.Contains(Behaviour.EditorVisibility))
            {
                ParameterEditorOpen = state.ParameterEditorOpen;
                GuiEditorOpen = state.GuiEditorOpen;
            }

            uint t1 = CoreEngine.SystemTimeMS();
		}

		// Merge two saved states
		void IStateManagerSite<SavedState>.MergeStates(SavedState stateTarget, SavedState stateSource, StateBehaviourSet behaviours)
		{
			if (behaviours.Contains(Behaviour.ProcessingMode))
			{
				stateTarget.RunMode = stateSource.RunMode;
                stateTarget.AudioBypass = stateSource.AudioBypass;
			}
            if (behaviours.Contains(Behaviour.Solo))
			{
				stateTarget.Solo = stateSource.Solo;
			}
            if (behaviours.Contains(Behaviour.SoloControl))
			{
				stateTarget.SoloControl = stateSource.SoloControl;
			}
            if (behaviours.Contains(Behaviour.EntireBank))
			{
				stateTarget.BankBlob = stateSource.BankBlob;
			}
            if (behaviours.Contains(Behaviour.SelectedProgram))
			{
				stateTarget.SelectedProgram = stateSource.SelectedProgram;
			}
            if (behaviours.Contains(Behaviour.MorphPosition))
			{
				stateTarget.MorphPosition = stateSource.MorphPosition;
			}
            if (behaviours.Contains(Behaviour.GainLevel))
			{
				stateTarget.GainLevel = stateSource.GainLevel;
			}
            if (behaviours.Contains(Behaviour.WetDryLevel))
			{
				stateTarget.WetDryBalance = stateSource.WetDryBalance;
			}
            if (behaviours.Contains(Behaviour.PanAndFadeLevel))
			{
				stateTarget.PanPosition = stateSource.PanPosition;
                stateTarget.FadePosition = stateSource.FadePosition;
			}
            if (behaviours.Contains(Behaviour.UserNotes))
			{
				stateTarget.UserNotes = stateSource.UserNotes;
			}
            if (behaviours.Contains(Behaviour.SlotColor))
			{
				stateTarget.Color = stateSource.Color;
			}
            if (behaviours.Contains(Behaviour.EditorVisibility))
			{
				stateTarget.GuiEditorOpen = stateSource.GuiEditorOpen;
				stateTarget.ParameterEditorOpen = stateSource.ParameterEditorOpen;
			}

            // Parameters are merged key by key. A parameter missing from the source keeps its old
            // value in the target.
            if (stateSource.Parameters != null)
            {
                if (stateTarget.Parameters == null)
                    stateTarget.Parameters = new Dictionary<int,double>();

                foreach (var kp in stateSource.Parameters)
                {
                    if (behaviours.Contains(0x4000000000000000 | (uint)kp.Key))
                    {
                        stateTarget.Parameters[kp.Key] = kp.Value;
                    }
                }
            }
		}

		// Notify site that it's been modified
		void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
		{
			Owner.SetModified(notifyParentSong, ModifySource.PluginStateManager);
		}


		SavedState IStateManagerSiteWithExportedState<SavedState>.ExportState(SavedState state)
		{
			// Exported states carry the raw bank bytes instead of a blob name, so they don't
			// depend on this plugin's blob store. ImportState does the reverse and adds the bytes
			// as a blob.
			SavedState clonedState = Json.Clone<SavedState>(state);
			clonedState.BankBlob = null;
			clonedState.BankData = _blobManager.Get(state.BankBlob);
			return clonedState;
		}

		SavedState IStateManagerSiteWithExportedState<SavedState>.ImportState(SavedState state)
		{
			SavedState clonedState = Json.Clone<SavedState>(state);
			clonedState.BankBlob = _blobManager.Add(state.BankData);
			clonedState.BankData = null;
			return clonedState;
		}

	
		// Property for state manager
		IStateManager IObjectWithState.StateManager { get { return _stateManager; } }
		[JsonAttribute("stateManager", KeepInstance = true)]
		StateManager<SavedState> _stateManager;

		public string id { get { return $"plugin.{UniqueID}"; } }

		// Get supported state behaviours
		IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours()
		{
			yield return new StateBehaviour(Behaviour.ProcessingMode, Translation.T("Run and Bypass Mode"));
			yield return new StateBehaviour(Behaviour.Solo, Translation.T("Solo"));
			yield return new StateBehaviour(Behaviour.SoloControl, Translation.T("Solo Control"));
			yield return new StateBehaviour(Behaviour.SelectedProgram, Translation.T("Selected Program"));
			yield return new StateBehaviour(Behaviour.EntireBank, Translation.T("Entire Bank"));
			yield return new StateBehaviour(Behaviour.GainLevel, Translation.T("Gain Level"));
			yield return new StateBehaviour(Behaviour.WetDryLevel, Translation.T("Wet/Dry Mix"));
			yield return new StateBehaviour(Behaviour.PanAndFadeLevel, Translation.T("Pan and Fade"));
            yield return new StateBehaviour(Behaviour.MorphPosition, Translation.T("Morph Position"));
			yield return new StateBehaviour(Behaviour.UserNotes, Translation.T("Comments"));
			yield return new StateBehaviour(Behaviour.SlotColor, Translation.T("Color"));
			yield return new StateBehaviour(Behaviour.EditorVisibility, Translation.T("Editor Visibility"));

			// Add a state behaviour for each parameter
			if (PluginHost != null)
			{
				foreach (var p in PluginHost.Parameters)
				{
					// Each parameter gets its own state key, using the same flag encoding as
					// OnParameterChanged.
					yield return new StateBehaviour(0x4000000000000000 | (uint)p.Id, $"{p.Id} - {p.Name}");
				}
			}
		}

        // Return "Plugin" for the object kind display name, ignoring the type of the plugin
        string IObjectWithState.ObjectKindDisplayName { get { return Translation.T("Plugin"); } }

        // Helper to get a RackBase parent if there is one
        RackBase IObjectWithState.RackBase
        {
            get 
            {
                return Owner as RackBase;
            }
        }

        // IBindingClass
        string IBindingClass.Name
        {
            get
            {
                return "plugin." + this.Name;
            }
        }

        string IBindingClass.DisplayName
        {
            get
            {
                return this.Name;
            }
        }

        IEnumerable<string> IBindingClass.AliasNames
        {
            get
            {
                yield break;
            }
        }

        bool IBindingClass.IsSource
        {
            get
            {
                return Edition.Has(Feature.HasBindingExport);
            }
        }

        bool IBindingClass.IsTarget
        {
            get
            {
                return true;
            }
        }

        int IBindingClass.GetIndexCount()
        {
            return 0;
        }

        string IBindingClass.GetIndexDisplayName(int index)
        {
            throw new InvalidOperationException();
        }

        IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues)
        {
            throw new InvalidOperationException();
        }

        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
        {
            throw new InvalidOperationException();
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            throw new InvalidOperationException();
        }

        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            // A single binding instance is created lazily and reused, so RebindBindings can target
            // it after the host is reloaded.
            if (_binding == null)
                _binding = new PluginInstanceBinding(this);
            return _binding;
        }

        int IObjectWithPresets.PresetCount
        {
            get 
            {
                if (_plugin == null)
                    return 0;
                return _plugin.ProgramCount;
            }
        }

        int IObjectWithPresets.SelectedPreset
        {
            get
            {
                if (_plugin == null)
                    return 0;
                return _plugin.SelectedProgram;
            }
            set
            {
                if (_plugin == null)
                    return;
                _plugin.SelectedProgram = value;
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
            get
            {
                if (_plugin != null)
                    return _plugin.SelectedProgramName;
                return "";
            }
        }        

        int IGenericBindableObject.PresetCount
        {
            get 
            {
                if (_plugin == null)
                    return 0;
                return _plugin.ProgramCount;
            }
        }

        int IGenericBindableObject.SelectedPreset
        {
            get
            {
                return SelectedProgram;
            }
            set
            {
                SelectedProgram = value;
            }
        }

        float IGenericBindableObject.Gain
        {
            get
            {
                return Gain;
            }
            set
            {
                Gain = value;
            }
        }

        float IGenericBindableObject.Speed
        {
            get
            {
                return 1;
            }
            set
            {
            }
        }

        string IObjectWithPresets.GetPresetName(int preset)
        {
            if (_plugin == null)
                return null;
            return _plugin.GetProgramName(preset);
        }


        // Returns all MIDI filters in use by this plugin
        public IEnumerable<MidiFilter> AllMidiFilters
        {
            get
            {
                foreach (var port in _midiPorts.OfType<IObjectWithMidiFilter>())
                {
                    yield return port.MidiFilter;
                }
            }
        }

        // Notify that something in the config changed
        public void OnIsMidiFilterActiveChanged()
        {
            if (IsMidiFilterActiveChanged != null)
                IsMidiFilterActiveChanged();
        }

        // IsMidiFilterActive has changed
        public event Action IsMidiFilterActiveChanged;


		// Called when the user drag/drops an audio/vst file onto this plugin - replace the plugin
		public void ReplacePlugin(string filename)
		{
			using (BusyState.EnterSection())
			{
				// Check file type
				var pluginExt = Path.GetExtension(PluginUtils.StripShellId(filename)).ToLower();

				var rack = (RackBase)Owner;

				// Handle bank/program file types
				string uniqueName = null;
				Action bankLoadedAction = null;
                // The plugin id is read from the preset or bank bytes and matched as 8 hex digits,
                // ignoring case. The file bytes become the pending bank data that LoadPlugin
                // applies.
                if (pluginExt == ".fxb" || pluginExt == ".fxp" || pluginExt == ".obvoliofxb")
				{
					// Extract plugin id from blob
					var data = File.ReadAllBytes(filename);

					// Look up plugin id
					uint pluginId = PluginUtils.ExtractPluginID(data);

					var plugin = ObvolioApp.Instance.PluginDatabase.Everything.FirstOrDefault(x => string.Compare(x.Id, $"{pluginId:X8}", true)==0);
					if (plugin == null)
						throw new InvalidOperationException(string.Format(Translation.T("Unable to load preset/bank as it references an unknown plugin ID: 0x{0:X8}"), pluginId));
					
					uniqueName = rack.MakeUniquePluginName(plugin.Name, plugin.Id);

					// Set run mode back to disabled so we won't load and then have to unload again
					RunMode = RunMode.Disabled;

					_pluginPath = plugin.Path;
					_pluginId = plugin.Id;
					_pluginData = Compression.Compress(data);
				}
                else if (pluginExt == ".vst" || pluginExt == ".dll" || pluginExt == ".vst3")
				{
					// Look up plugin id using path
					var plugin = ObvolioApp.Instance.PluginDatabase.Everything.FirstOrDefault(x => x.Path == filename);

                    // Get name and id either from database or filename
					string newName = plugin != null ? plugin.Name : Path.GetFileNameWithoutExtension(filename);
					uniqueName = rack.MakeUniquePluginName(newName, plugin == null ? "" : plugin.Id);

					// Set run mode back to disabled so we won't load and then have to unload again
					RunMode = RunMode.Disabled;

					// Setup new plugin data
					_pluginPath = filename;
					_pluginId = null;
					_pluginData = null;
				}
				else if (pluginExt == ".obvolioprogram")
				{
					var ps = Json.ParseFile<ProgramState>(filename);

					// Look up plugin id
					var plugin = ObvolioApp.Instance.PluginDatabase.Everything.FirstOrDefault(x => string.Compare(x.Id, ps.PluginId, true)==0);
					if (plugin == null)
						throw new InvalidOperationException(string.Format(Translation.T("Unable to load preset/bank as it references an unknown plugin ID: {0}"), ps.PluginId));
					
					uniqueName = rack.MakeUniquePluginName(plugin.Name, plugin.Id);

					// Set run mode back to disabled so we won't load and then have to unload again
					RunMode = RunMode.Disabled;

					_pluginPath = plugin.Path;
					_pluginId = plugin.Id;
					_pluginData = null;
					bankLoadedAction = () => RestoreProgramState(ps);
				}
				else if (pluginExt == ".obvoliobank")
				{
					var bs = Json.ParseFile<BankState>(filename);

					// Look up plugin id
					var plugin = ObvolioApp.Instance.PluginDatabase.Everything.FirstOrDefault(x => string.Compare(x.Id, bs.PluginId, true)==0);
					if (plugin == null)
						throw new InvalidOperationException(string.Format(Translation.T("Unable to load preset/bank as it references an unknown plugin ID: {0}"), bs.PluginId));
					
					uniqueName = rack.MakeUniquePluginName(plugin.Name, plugin.Id);

					// Set run mode back to disabled so we won't load and then have to unload again
					RunMode = RunMode.Disabled;

					_pluginPath = plugin.Path;
					_pluginId = plugin.Id;
					_pluginData = null;
					bankLoadedAction = () => RestoreBankState(bs);
				}
				else
					throw new Exception(Translation.T("Unrecognized file type"));

				// unset the channel counts, let the new plugin decide how wide it wants to be
				_pluginInputChannelCount = -1;
				_pluginOutputChannelCount = -1;

				// Clear bank/program selection (to avoid errors when the bank doesn't have the requested program in it)
				_selectedProgram = 0;

				// Clear any pending parameter settings
				_pendingParameters = null;

				// Delete existing midi and audio routes
				MidiPorts = new List<PluginMidiPort>();

				// Clear any saved bank states
				foreach (var state in _stateManager.SavedStates)
				{
					// Bank blobs and parameter values in saved states belong to the old plugin, so
					// their blob references are released and the values cleared.
					_blobManager.Release(state.BankBlob);
					state.BankBlob = null;
					state.BankData = null;
					state.Parameters = null;
				}

				_morphSets.Clear();

                _stateManager.ClearBehaviourParams();

				// Clear info
				_info = null;

				// Set new run mode
				RunMode = RunMode.Enabled;

                // Invoke the bank loaded action if any
                if (bankLoadedAction != null)
                    bankLoadedAction();

				// Rename the plugin for the new plugin type
				rack.RenameObject(this, uniqueName);

				// Undo/redo doesn't work across plugin type changes
				rack.UndoManager.Clear();
			}
		}

		// Upgrade the plugin
		public void UpgradeTo(string newPluginId)
		{
			var rack = Owner as RackBase;
			var undo = new UndoUpgrade(this, newPluginId);
			rack.UndoManager.Do(rack, undo);
		}

		private class UndoUpgrade : UndoUnit<RackBase>
		{
			Plugin _plugin;
			string _newPluginId;
			string _oldPluginId = null;
			List<PluginAudioPort> _oldAudioPorts;
			List<PluginMidiPort> _oldMidiPorts;
			byte[] _oldPluginData;

			public UndoUpgrade(Plugin plugin, string newPluginId)
			{
				_plugin = plugin;
				_newPluginId = newPluginId;
				_oldPluginId = _plugin.PluginId;
				// The current port lists are kept by reference so Undo can put back the original
				// ports and their routes.
				_oldAudioPorts = _plugin._audioPorts;
				_oldMidiPorts = _plugin._midiPorts;

				Description = Translation.T("Upgrade Plugin");
			}

			public override void Do(RackBase context)
			{
				// Switch plugin
				var savedRunMode = _plugin.RunMode;
				_plugin.RunMode = RunMode.Disabled;

				var rack = _plugin.Owner as RackBase;
				// Ending and restarting the update commits the disable, which unloads the old host
				// before the id changes.
				rack.EndUpdate();
				rack.StartUpdate("Continue upgrade plugin");

				_plugin.PluginId = _newPluginId;
				// Read after the unload, this gives the bank that UnloadPlugin saved to
				// _pluginData.
				_oldPluginData = _plugin.PluginData;
				_plugin._info = null;
				_plugin.AudioPorts = new List<PluginAudioPort>();
				_plugin.MidiPorts = new List<PluginMidiPort>();
				_plugin.RunMode = savedRunMode;
			}

			public override void Undo(RackBase context)
			{
				// Switch plugin
				var savedRunMode = _plugin.RunMode;
				_plugin.RunMode = RunMode.Disabled;

				var rack = _plugin.Owner as RackBase;
				rack.EndUpdate();
				rack.StartUpdate("Continue undo upgrade plugin");

				_plugin.PluginId = _oldPluginId;
				_plugin.PluginData = _oldPluginData;
				_plugin._info = null;
				_plugin.AudioPorts = _oldAudioPorts;
				_plugin.MidiPorts = _oldMidiPorts;
				_plugin.RunMode = savedRunMode;
			}
		}

		// Describes the actions that can change the saved state on this plugin
		// Make bitfields to allow multiple behaviours in the one parameter
		public class Behaviour
		{
			public const int ProcessingMode = 0x0001;
			public const int SelectedProgram = 0x0002;
			public const int EntireBank = 0x0004;
			public const int UNUSED = 0x0008;
			public const int GainLevel = 0x0010;
			public const int WetDryLevel = 0x0020;
			public const int PanAndFadeLevel = 0x0040;
			public const int UserNotes = 0x0080;
			public const int SlotColor = 0x0100;
			public const int EditorVisibility = 0x0200;
			public const int SoloControl = 0x0400;
			public const int Solo = 0x0800;
            public const int MorphPosition = 0x1000;
			/// <summary>
			/// MorphPosition is not part of Implemented, while UNUSED is.
			/// </summary>
			public const int Implemented = ProcessingMode | SelectedProgram | EntireBank | UNUSED |
				GainLevel | WetDryLevel | PanAndFadeLevel | UserNotes | SlotColor | EditorVisibility | SoloControl | Solo;
			public const int Default = ProcessingMode | SelectedProgram | GainLevel | WetDryLevel | PanAndFadeLevel;
		}

        #region Plugin State

		// Save/restore state
		public class SavedState : StateBase
		{
			[JsonAttribute("runMode")]
			public RunMode RunMode;

			[JsonAttribute("solo")]
			public bool Solo;

			[JsonAttribute("soloControl")]
			public bool SoloControl;

			[JsonAttribute("audioBypass")]
			public bool AudioBypass;

			[JsonAttribute("selectedProgram")]
			public int SelectedProgram;

			[JsonAttribute("gainLevel")]
			public float GainLevel;

			[JsonAttribute("wetDryBalance")]
			public float WetDryBalance;

			[JsonAttribute("panPosition")]
			public float PanPosition;

			[JsonAttribute("fadePosition")]
			public float FadePosition;

			[JsonAttribute("bankBlob")]
			public string BankBlob;

			[JsonAttribute("bankData")]
			public byte[] BankData;

			[JsonAttribute("parameters")]
			public Dictionary<int,double> Parameters;

			[JsonAttribute("userNotes")]
			public string UserNotes;

			[JsonAttribute("slotColor")]
			public BasicColor Color;

			[JsonAttribute("parameterEditorOpen")]
			public bool ParameterEditorOpen;

			[JsonAttribute("guiEditorOpen")]
			public bool GuiEditorOpen;

			[JsonAttribute("morphPosition")]
			public float MorphPosition;
		}

        #endregion

        // Plugin run mode (saved in js file)
        [JsonAttribute("runMode")]
        RunMode _runMode = RunMode.Enabled;


        // Midi passthu, saved state as viewed by route manager
        bool? _midiPassthrough;

        [JsonAttribute("midiPassthrough")]
        bool json_midiPassthrough { get { return MidiPassthrough; } set { _midiPassthrough = value; } }
        public bool MidiPassthrough
        {
            get
            {
                // With no stored value, passthrough is inferred once from existing routes that use
                // a "(Passthrough)" source.
                if (!_midiPassthrough.HasValue)
                {
                    _midiPassthrough = Routes.Any(x => x.SourcePort.EndsWith(" (Passthrough)"));
                }
                return _midiPassthrough.Value;
            }
            set
            {
                 _midiPassthrough = value;

                // Toggling passthrough adds or removes source ports, so routes are reconnected.
                ReconnectRoutes();

                OnModified(false, ModifySource.PluginMidiPassthrough);

                OnPortsChanged();
            }
        }

		// Class to hold morph settings for a single parameter
		public class MorphSetParameter
		{
			[JsonAttribute("parameterNumber")]
			public int ParameterId;

			[JsonAttribute("startValue")]
			public double StartValue;

			[JsonAttribute("endValue")]
			public double EndValue;
		}

		// Class to hold morph settings for a single preset
		public class MorphSet
		{
			// The preset number
			[JsonAttribute("programNumber")]
			public int ProgramNumber;

			// Morph position
			[JsonAttribute("morphPosition")]
			public float MorphPosition;

			// Randomize amount
			[JsonAttribute("randomizeAmount")]
			public float RandomizeAmount;

			[JsonAttribute("constrainRandomization")]
			public bool ConstrainRandomization;

			[JsonAttribute("parameters")]
			public Dictionary<int, MorphSetParameter> ParameterSettings;
		}
		[JsonAttribute("morphSets")]
		Dictionary<int, MorphSet> _morphSets = new Dictionary<int,MorphSet>();

		// Returns true if morphing is enabled for the selected preset
		public bool MorphMode
		{
			get
			{
				MorphSet m;
				// Morph mode is per program: it is on exactly when a morph set exists for the
				// selected program.
				if (!_morphSets.TryGetValue(SelectedProgram, out m))
					return false;
				return true;

			}
			set
			{
				if (MorphMode == value)
					return;

				if (!value)
				{
					_morphSets.Remove(SelectedProgram);
				}
				else
				{
					MorphSet m;
					if (!_morphSets.TryGetValue(SelectedProgram, out m))
					{
						m = new MorphSet();
						m.ProgramNumber = SelectedProgram;
						// A new set starts at position 1 with a randomize amount of 0.1. Every
						// automatable parameter starts with equal start and end values, so
						// enabling morph changes no sound.
						m.MorphPosition = 1;
						m.RandomizeAmount = 0.1f;
						m.ConstrainRandomization = false;
						m.ParameterSettings = _plugin.Parameters
							.Where(x => x.CanAutomate)
							.Select(x => new MorphSetParameter()
							{
								ParameterId = x.Id,
								StartValue = x.Value,
								EndValue = x.Value,
							})
							.ToDictionary(x => x.ParameterId, x => x);
						_morphSets.Add(SelectedProgram, m);
					}
				}

				// Notify changes
				if (MorphModeChanged != null)
					MorphModeChanged();
                if (MorphPositionChanged != null)
                    MorphPositionChanged();

				OnModified(false, ModifySource.PluginMorphMode);
			}
		}

        // Morph position (0..1)
        public float MorphPosition
        {
            get
            {
                MorphSet m;
                if (!_morphSets.TryGetValue(SelectedProgram, out m))
                    return -1;

                return m.MorphPosition;
            }
            set
            {
                MorphSet m;
                if (!_morphSets.TryGetValue(SelectedProgram, out m))
                    return;

                // Store it
                m.MorphPosition = value;

                // Apply
                if (m.MorphPosition >= 0 && m.MorphPosition <= 1)
                {
                    _suppressMorphParameterUpdates = true;
                    _plugin.InBatchParameterUpdate = true;
                    // The value is interpolated linearly between the end points. For example,
                    // start 0.2, end 0.6 and position 0.25 give 0.2 + 0.4 × 0.25 = 0.3. Morph
                    // updates are suppressed so these writes don't change the end points.
                    foreach (var p in m.ParameterSettings.Values.Where(x=>x.StartValue != x.EndValue))
                    {
                        var pp = _plugin.ParameterById(p.ParameterId);
                        if (pp != null)
                        {
                            pp.Value = p.StartValue + (p.EndValue - p.StartValue) * m.MorphPosition;
                            pp.FireChange();
                        }
                    }
                    _plugin.InBatchParameterUpdate = false;
                    _suppressMorphParameterUpdates = false;
                }

                // Notify changes
                if (MorphPositionChanged != null)
                    MorphPositionChanged();

                OnModified(_stateManager.GetExternalBehaviour(Behaviour.MorphPosition), ModifySource.PluginMorphPosition);
            }
        }

		/// <summary>
		/// Plugin preset switching function to push allroperties of the current preset/current morph state to the parameters
		/// </summary>
		/// <param name="forMorphPosition">0 or 1</param>
		public void UpdateAllMorphParameters(float forMorphPosition)
		{
            // Only the end points 0 and 1 are accepted, because at those positions
            // UpdateMorphParameter can store each live value into the matching end.
            if (forMorphPosition != 0 && forMorphPosition != 1)
                return;

			MorphSet m;
			if (!_morphSets.TryGetValue(SelectedProgram, out m))
				return;

			m.MorphPosition = forMorphPosition;

            _plugin.InBatchParameterUpdate = true;
            { 
                foreach (var p in m.ParameterSettings.Values)
                {
                    var pp = _plugin.ParameterById(p.ParameterId);
                    if (pp != null)
                    {
                        UpdateMorphParameter(pp.Id, pp.Value);
                    }
                }
            }
            _plugin.InBatchParameterUpdate = false;

            // tells the parameter editor to reload all parameterinfo from plugin
            if (MorphPositionChanged != null)
                MorphPositionChanged();
		}

		// Called when a morphed parameter changes, updates the morph settings
		void UpdateMorphParameter(int id, double value)
		{
            // Changes caused by morphing itself, or by a program switch, must not be written back
            // into the morph set.
            if (_suppressMorphParameterUpdates || _plugin.IsSelectingProgram)
                return;

			// Find morph settings
			MorphSet m;
			if (!_morphSets.TryGetValue(SelectedProgram, out m))
				return;

			// Find morph parameter
			MorphSetParameter p;
			if (!m.ParameterSettings.TryGetValue(id, out p))
				return;

			// Find the plugin parameter
			var pparam = _plugin.ParameterById(id);
			if (pparam == null)
				return;

            // Update morph settings
            if (m.MorphPosition == 0)
            {
                p.StartValue = value;
                if (MorphParameterChanged != null)
                    MorphParameterChanged(pparam);
            }
            else if (m.MorphPosition == 1)
            {
                p.EndValue = value;
                if (MorphParameterChanged != null)
                    MorphParameterChanged(pparam);
            }
            else
            {
				p.StartValue = value;
				p.EndValue = value;
				if (MorphParameterChanged != null)
					MorphParameterChanged(pparam);
            }

			OnModified(false, ModifySource.PluginMorphParameter);
		}



		public MorphSetParameter GetMorphParameter(int id)
		{
			// Find morph settings
			MorphSet m;
			if (!_morphSets.TryGetValue(SelectedProgram, out m))
				return null;

			// Find morph parameter
			MorphSetParameter p;
			if (!m.ParameterSettings.TryGetValue(id, out p))
				return null;

			return p;
		}

		public void EnableParameterMorph(int id, bool enable)
		{
			var pparam = _plugin.ParameterById(id);
			// Only automatable parameters can morph, matching the set that MorphMode creates.
			if (pparam == null || !pparam.CanAutomate)
				return;
	
			MorphSet m;
			if (!_morphSets.TryGetValue(SelectedProgram, out m))
				return;

			if (!enable)
				m.ParameterSettings.Remove(pparam.Id);
			else if (!m.ParameterSettings.ContainsKey(pparam.Id))
				m.ParameterSettings.Add(pparam.Id, new MorphSetParameter()
				{
					ParameterId = pparam.Id,
					StartValue = pparam.Value,
					EndValue = pparam.Value,
				});

			if (MorphParameterChanged != null)
				MorphParameterChanged(pparam);
		}

		/// <summary>
		/// Random amount for current morph settings
		/// </summary>
		public float RandomizeAmount
		{
			get
			{
				MorphSet m;
				if (!_morphSets.TryGetValue(SelectedProgram, out m))
					return 0;
				return m.RandomizeAmount;
			}
			set
			{
				MorphSet m;
				if (!_morphSets.TryGetValue(SelectedProgram, out m))
					return;
				m.RandomizeAmount = value;
				if (RandomizeSettingsChanged != null)
					RandomizeSettingsChanged();
			}
		}

		/// <summary>
		/// Constraint randomizer for current morph settings
		/// </summary>
		public bool ConstrainRandomization
		{
			get
			{
				MorphSet m;
				if (!_morphSets.TryGetValue(SelectedProgram, out m))
					return false;
				return m.ConstrainRandomization;
			}
			set
			{
				MorphSet m;
				if (!_morphSets.TryGetValue(SelectedProgram, out m))
					return;
				m.ConstrainRandomization = value;
				if (RandomizeSettingsChanged != null)
					RandomizeSettingsChanged();
			}
		}

		/// <summary>
		/// Apply a random variation to all settable parameters
		/// </summary>
		public void Randomize()
		{
			MorphSet m;
			if (!_morphSets.TryGetValue(SelectedProgram, out m))
				return;

			if (m.RandomizeAmount == 0)
				return;

			if (_random == null)
				_random = new Random();

			// Go into batch update mode
			_plugin.InBatchParameterUpdate = true;
			// With constrained randomization, morph updates are suppressed so the random values
			// don't move the end points. Without it, the random values may be written into the
			// morph set.
			_suppressMorphParameterUpdates = m.ConstrainRandomization;

			// Setup parameters
			foreach (var p in m.ParameterSettings.Values)
			{
				// When constrained, parameters with no morph range are skipped.
				if (m.ConstrainRandomization && p.StartValue == p.EndValue)
				{
					// Ignore parameters with no range
				}
				else
				{
					// Get plugin parameter
					var pp = _plugin.ParameterById(p.ParameterId);
					if (pp != null)
					{
						double origVal = pp.Value;

						// Calculate range
						double minVal = origVal - m.RandomizeAmount;
						double maxVal = origVal + m.RandomizeAmount;

						// Apply limiter
						if (m.ConstrainRandomization)
						{
							// Limit to constraint
							if (p.StartValue <= p.EndValue)
							{
								if (minVal < p.StartValue)
									minVal = p.StartValue;
								if (maxVal > p.EndValue)
									maxVal = p.EndValue;
							}
							else
							{
								if (minVal < p.EndValue)
									minVal = p.EndValue;
								if (maxVal > p.StartValue) 
									maxVal = p.StartValue;
							}
						}
						else
						{
							// Limit to 0..1
							if (minVal < 0) minVal = 0;
							if (maxVal > 1) maxVal = 1;
						}

						// Apply
						double newVal = minVal + _random.NextDouble() * (maxVal - minVal);
						pp.Value = newVal;
						pp.FireChange();
					}
				}
			}
					
			// Exit batch edit
			_plugin.InBatchParameterUpdate = false;

			_suppressMorphParameterUpdates = false;
		}

		/// <summary>
		/// Loads the morph parameter settings from a program
		/// </summary>
		/// <param name="morphPosition"></param>
		/// <param name="program"></param>
		public void LoadMorphParametersFromProgram(float morphPosition, int program)
		{
			MorphSet m;
			if (!_morphSets.TryGetValue(SelectedProgram, out m))
				return;

			// Get current parameter values from another program
			var p = _plugin.GetAllParametersForProgram(program);

			for (int i = 0; i < p.Length; i++)
			{
				MorphSetParameter mp;
				if (m.ParameterSettings.TryGetValue(p[i].id, out mp))
				{
					// Position 0 loads the values as start values, and any other position loads
					// them as end values. Only parameters already in the morph set are updated.
					if (morphPosition == 0)
						mp.StartValue = p[i].value;
					else
						mp.EndValue = p[i].value;
				}
			}
			MorphPosition = morphPosition;

			// Update UI
			if (MorphParameterChanged != null)
			{
				foreach (var x in _plugin.Parameters)
				{
					MorphParameterChanged(x);
				}
			}
		}

		/// <summary>
		/// Capture the current parameter settings as the ends of all morph ranges
		/// </summary>
		/// <param name="morphPosition"></param>
		public void ResetMorph(float morphPosition)
		{
			MorphSet m;
			if (!_morphSets.TryGetValue(SelectedProgram, out m))
				return;

			_plugin.InBatchParameterUpdate = true;
			_suppressMorphParameterUpdates = true;

			foreach (var p in _plugin.Parameters)
			{
				MorphSetParameter ms;
				if (m.ParameterSettings.TryGetValue(p.Id, out ms))
				{
					// Collapses each range onto one end, then writes that value to the parameter
					// with morph updates suppressed.
					if (morphPosition == 0)
						ms.StartValue = ms.EndValue;
					else
						ms.EndValue = ms.StartValue;

					p.Value = ms.StartValue;
					p.FireChange();
				}
			}

			_suppressMorphParameterUpdates = false;

			MorphPosition = morphPosition;

			// Update UI
			if (MorphParameterChanged != null)
			{
				foreach (var x in _plugin.Parameters)
				{
					MorphParameterChanged(x);
				}
			}

			_plugin.InBatchParameterUpdate = false;
		}

		/// <summary>
		/// Swaps start/end morph positions
		/// </summary>
		public void SwapMorph()
		{
			MorphSet m;
			if (!_morphSets.TryGetValue(SelectedProgram, out m))
				return;

			foreach (var p in _plugin.Parameters)
			{
				MorphSetParameter ms;
				if (m.ParameterSettings.TryGetValue(p.Id, out ms))
				{
					if (ms.StartValue != ms.EndValue)
					{
						double t = ms.StartValue;
						ms.StartValue = ms.EndValue;
						ms.EndValue = t;
						if (MorphParameterChanged != null)
							MorphParameterChanged(p);
					}
				}
			}

			// Reapply morph value now that start/end values have changed
			MorphPosition = MorphPosition;
		}


		public event Action MorphModeChanged;
		public event Action MorphPositionChanged;
		public event Action<PluginParameter> MorphParameterChanged;
		public event Action RandomizeSettingsChanged;

		public class BankState
		{
			[JsonAttribute("pluginID")]
			public string PluginId { get; set; }

			[JsonAttribute("bankData")]
			public byte[] BankData { get; set; }

			[JsonAttribute("morphSets")]
			public Dictionary<int, MorphSet> MorphSets;
		}

		// Capture all state from this plugin
		public BankState CaptureBankState()
		{
			// Create state
			return new BankState()
			{
				PluginId = _plugin.PluginID,
				BankData = _plugin.SaveBank(),
				MorphSets = _morphSets == null ? null : Json.Clone(_morphSets),
			};
		}

		// Restore all state on this plugin
		public void RestoreBankState(BankState bs)
		{
			// Check the plugin matches
			if (bs.PluginId.ToUpperInvariant() != _plugin.PluginID.ToUpperInvariant())
				throw new InvalidOperationException("The saved bank was for a different plugin to this one");

			// Restore
			_morphSets = bs.MorphSets == null ? new Dictionary<int, MorphSet>() : Json.Clone(bs.MorphSets);
			// Suppression stops the parameter changes caused by loading the bank from changing the
			// restored morph sets.
			_suppressMorphParameterUpdates = true;
			_plugin.LoadBank(bs.BankData);
			_suppressMorphParameterUpdates = false;

			// Notify changes
			if (MorphModeChanged != null)
				MorphModeChanged();
			if (MorphPositionChanged != null)
				MorphPositionChanged();
			if (MorphParameterChanged != null)
			{
				foreach (var x in _plugin.Parameters)
				{
					MorphParameterChanged(x);
				}
			}
			if (RandomizeSettingsChanged != null)
				RandomizeSettingsChanged();

			// Capture undo state
			CaptureUndoState();
		}

		// Save/restore preset state
		public class ProgramState
		{
			[JsonAttribute("pluginID")]
			public string PluginId { get; set; }

			[JsonAttribute("programData")]
			public byte[] ProgramData { get; set; }

			[JsonAttribute("morphSet")]
			public MorphSet MorphSet { get; set; }
		}

		// Capture all state from this plugin
		public ProgramState CaptureProgramState()
		{
			MorphSet ms;
			if (_morphSets.TryGetValue(SelectedProgram, out ms))
			{
				ms = Json.Clone(ms);
				// The saved program number is set to -1 because on restore the set is attached to
				// whatever program is selected then.
				ms.ProgramNumber = -1;
			}

			// Create state
			return new ProgramState()
			{
				PluginId = _plugin.PluginID,
				ProgramData = _plugin.SaveProgram(),
				MorphSet= ms,
			};
		}

		// Restore all state on this plugin
		public void RestoreProgramState(ProgramState ps)
		{
			// Check the plugin matches
			if (ps.PluginId.ToUpperInvariant() != _plugin.PluginID.ToUpper())
				throw new InvalidOperationException("The saved program state was for a different plugin to this one");

			// Restore
			if (ps.MorphSet != null)
			{
				var ms = Json.Clone(ps.MorphSet);
				ms.ProgramNumber = _plugin.SelectedProgram;
				// The restored set replaces any morph set for the current program. A program state
				// without a morph set turns morphing off for that program.
				_morphSets[ms.ProgramNumber] = ms;
			}
			else
			{
				_morphSets.Remove(_plugin.SelectedProgram);
			}

			_suppressMorphParameterUpdates = true;
			_plugin.LoadProgram(ps.ProgramData);
			_suppressMorphParameterUpdates = false;

			// Notify changes
			if (MorphModeChanged != null)
				MorphModeChanged();
			if (MorphPositionChanged != null)
				MorphPositionChanged();
			if (MorphParameterChanged != null)
			{
				foreach (var x in _plugin.Parameters)
				{
					MorphParameterChanged(x);
				}
			}
			if (RandomizeSettingsChanged != null)
				RandomizeSettingsChanged();
		}

		[JsonAttribute("solo")]
		private bool _solo;

		public bool Solo
		{
			get { return _solo; }
			set
			{
				// Solo changes go through a route update because they change which audio paths are
				// active.
				Owner.StartUpdate("solo");
				_solo = value;
				Owner.EndUpdate();
				OnModified(_stateManager.GetExternalBehaviour(Behaviour.Solo), ModifySource.PluginSolo);
			}
		}

		[JsonAttribute("soloControl")]
		private bool _soloControl = ObvolioApp.Instance.DefaultSoloControlOn;

		public bool SoloControl
		{
			get { return _soloControl; }
			set
			{
				Owner.StartUpdate("solo control");
				_soloControl = value;
				Owner.EndUpdate();
				OnModified(_stateManager.GetExternalBehaviour(Behaviour.SoloControl), ModifySource.PluginSoloControl);
			}
		}

		[JsonAttribute("trackParameterChanges")]
		public bool TrackParameterChanges { get; set; } = false;

		// Let the MIDI ports know the plugin was renamed
		protected override void OnNameChanged()
		{
			foreach (var port in _midiPorts)
			{
				port.OnOwnerNameChanged();
			}
			base.OnNameChanged();
		}
	}

}
