/*
 * Presents its owner's inputs as named MIDI and audio sources for routing. A rack contributes its
 * own input ports under rack-qualified names. When the owner may reach them, the environment's
 * enabled input ports are added under their plain names. Name lookups try rack ports first (an
 * exact qualified name, then a case-insensitive alias) and only then environment ports. While
 * routes are connected, each enabled environment port is wrapped in a proxy that runs in the
 * environment's input execution group; the proxies are built on connect, stopped on disconnect and
 * disposed on final disconnect, in that order. Gain, transpose, notes and color are saved and
 * restored through a state manager keyed by the Behaviour bit flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Topten.JsonKit;
using Obvolio.Core;
using Obvolio.Ports;

using Topten.GuiKit;
using Topten.GuiKit.Palettes;

namespace Obvolio.Racks
{
	public class ExternalInputPorts : ExternalPorts, IObjectWithState, IStateManagerSite<ExternalInputPorts.SavedState>, Obvolio.Core.IBlockable, IObjectWithObjects
	{
		public ExternalInputPorts() : base("InputPort")
		{ 
			// Default enables only the Transpose bit (2), while Implemented covers all four
			// behaviour bits (1|2|4|8 = 15).
			_stateManager = new StateManager<SavedState>(this, Behaviour.Default, Behaviour.Implemented);
		}

		protected override void OnSlotColorModified()
		{
			// Passes the state manager's external behaviour for the SlotColor bit along with the
			// slot-color modify source, matching how gain and transpose report their changes.
			OnModified(_stateManager.GetExternalBehaviour(ExternalInputPorts.Behaviour.SlotColor), ModifySource.SlotColor);
		}

		public Obvolio.Core.IAudioPeaks AudioPeaks
		{
			get
			{
				// Rack input ports don't have peaks, but simulate them by using a
				// peaks object that monitors peaks from all owned audio input port mixers.
				if (Owner is Rack)
				{
					// The coalesced reader gets its sources only in OnRoutesWillConnect, from
					// environment proxies and rack input ports, and is reset again on disconnect.
					return _audioPeaks;
				}

				// Song input ports use the environment input peaks mixer
				return Environment.InputPeaks;
			}
		}

		public override string SourceRouteQualifyingName { get { return ""; } }

		public override RoutableObjectKind Kind
		{
			get { return RoutableObjectKind.InputPortProvider; }
		}

		// Resolve a MIDI input port name to a rack MIDI port. returns null if not found
		RackMidiPort ResolveRackMidiPort(string name)
		{
			// Only a rack owner has rack ports, so for a song owner this returns null and callers
			// fall through to environment ports.
			var rack = Owner as Rack;
			if (rack != null)
			{
				// Try a user name first, then fall back to a default name
				var result = rack.MidiPorts.FirstOrDefault(x => x.IsInput && x.RackQualifiedName == name);
				if (result == null)
				{
					result = rack.MidiPorts.FirstOrDefault(x => x.IsInput && x.RackQualifiedAliasNames.Contains(name, StringComparer.InvariantCultureIgnoreCase));
				}
				return result;
			}

			return null;
		}

		// Resolve an audio port name to rack audio port, return null if not found
		RackAudioPort ResolveRackAudioPort(string name)
		{
			var rack = Owner as Rack;
			if (rack != null)
			{
				// Try a user name first, then fall back to a default name
				var result = rack.AudioPorts.FirstOrDefault(x => x.IsInput && x.RackQualifiedName == name);
				if (result == null)
				{
					result = rack.AudioPorts.FirstOrDefault(x => x.IsInput && x.RackQualifiedAliasNames.Contains(name, StringComparer.InvariantCultureIgnoreCase));
				}
				return result;
			}

			return null;
		}

		public override bool IsMidiSourceAlreadyTransposed(string source)
		{
			// If the named MIDI input port is a rack port, it'll be
			// pre-transposed, otherwise it'll be an environment port
			// which is not transposed.
			return ResolveRackMidiPort(source) != null;
		}

		public override IEnumerable<string> AliasesForMidiSource(string name)
		{
			var rack = Owner as Rack;
			if (rack != null)
			{
				// Unlike the resolvers, this compares the unqualified Name case-insensitively. A
				// disabled environment port is skipped, so its name falls through to the base
				// implementation.
				var port = rack.MidiPorts.FirstOrDefault(x => x.IsInput && string.Compare(x.Name, name, true) == 0);
				if (port != null)
				{
					return port.AliasNames;
				}
			}

			var enviro = Environment.MidiInputPorts.FirstOrDefault(x => x.Enabled && string.Compare(x.Name, name, true) == 0);
			if (enviro != null)
			{
				return enviro.AliasNames;
			}

			return base.AliasesForMidiSource(name);
		}

		public override IEnumerable<string> GetMidiSources(bool viewFiltered)
		{
			IEnumerable<string> st = Enumerable.Empty<string>();

			// Song? Add environment MIDI input ports...
			if (Owner.ShowEnvironmentPorts || !viewFiltered)
			{
				if (Owner.CanAccessEnvironmentPorts && Environment != null)
				{
					// The Where/Select is deferred, so the enabled set is read when the caller
					// enumerates, not when this method returns.
					st = Environment.MidiInputPorts.Where(x => x.Enabled).Select(x => x.Name);
				}
			}

			// Rack? Add rack MIDI input ports...
			Rack rack = Owner as Rack;
			if (rack != null)
			{
				// Environment names come first and rack-qualified names follow in the combined
				// sequence.
				return st.Concat(rack.MidiPorts.Where(x => x.IsInput).Select(x => x.RackQualifiedName));
			}

			return st;
		}

		public override MidiControllerHook GetMidiSourceControllerHook(string name)
		{
			// A rack port wins over an environment port of the same name, because it is checked
			// first.
			RackMidiPort rackPort = ResolveRackMidiPort(name);
			if (rackPort != null)
			{
				// The named port is a rack port...
				// Use its controller hook
				return rackPort.MidiControllerHook;
			}

			if (Owner.CanAccessEnvironmentPorts && Environment != null)
			{
				// The named port is an environment port
				// Use the provided controller hook...
				EnvironmentMidiInputPort port = ExternalPorts.FindPort(Environment.MidiInputPorts, name) as EnvironmentMidiInputPort;
				if (port != null)
				{
					return port.MidiControllerHook;
				}
			}

			return null;
		}

		public override MidiRouter GetMidiSource(string name)
		{
			RackMidiPort rackPort = ResolveRackMidiPort(name);
			if (rackPort != null)
			{
				return rackPort.MidiRouter;
			}

			if (Owner.CanAccessEnvironmentPorts && Environment != null)
			{
				// Resolve a MIDI input port name to the environment port
				EnvironmentMidiInputPort port = ExternalPorts.FindPort(Environment.MidiInputPorts, name) as EnvironmentMidiInputPort;
				if (port != null)
				{
					// Environment MIDI is served through the proxy router created in
					// OnRoutesWillConnect, not the port's own router. The port must therefore have
					// a proxy: the indexer throws KeyNotFoundException for a port that was not
					// enabled at connect time or after proxies are cleared.
					return _midiInProxies[port].MidiRouter;
				}
			}

			return null;
		}

		public override IEnumerable<string> GetAudioSources(bool viewFiltered)
		{
			IEnumerable<string> st = Enumerable.Empty<string>();

			// Song? Add environment audio input ports...
			if (Owner.ShowEnvironmentPorts || !viewFiltered)
			{
				if (Environment != null && Owner.CanAccessEnvironmentPorts)
				{
					st = Environment.AudioInputPorts.Where(x => x.Enabled).Select(x => x.Name);
				}
			}

			// Rack? Add rack audio input ports...
			Rack rack = Owner as Rack;
			if (rack != null)
			{
				return st.Concat(rack.AudioPorts.Where(x => x.IsInput).Select(x => x.RackQualifiedName));
			}

			return st;
		}

		public override IAudioSource GetAudioSource(string name)
		{
			// A missing environment returns null here before rack ports are even tried.
			if (Environment == null)
				return null;

			RackAudioPort rackPort = ResolveRackAudioPort(name);
			if (rackPort != null)
			{
				return rackPort.AudioSource;
			}

			// Port can also be an environment audio input port
			if (Environment != null && Owner.CanAccessEnvironmentPorts)
			{
				// Resolve the port name
				EnvironmentAudioInputPort port = ExternalPorts.FindPort(Environment.AudioInputPorts, name) as EnvironmentAudioInputPort;
				if (port != null)
				{
					// Returns the environment port's own source directly, not the proxy mixer
					// built for it.
					return port.AudioSource;
				}
			}

			return null;
		}

		public override string ResolveMidiSource(string name)
		{
			RackMidiPort rackPort = ResolveRackMidiPort(name);
			if (rackPort != null)
			{
				// Gives back the canonical qualified name even when the match came through an
				// alias. For example, a lookup by an alias returns the port's RackQualifiedName.
				return rackPort.RackQualifiedName;
			}

			if (Environment != null && Owner.CanAccessEnvironmentPorts)
			{
				// Resolve the port name
				EnvironmentMidiInputPort port = ExternalPorts.FindPort(Environment.MidiInputPorts, name) as EnvironmentMidiInputPort;
				if (port != null)
					return port.Name;
			}

			return null;
		}

		public override string ResolveAudioSource(string name)
		{
			RackAudioPort rackPort = ResolveRackAudioPort(name);
			if (rackPort != null)
			{
				return rackPort.RackQualifiedName;
			}

			if (Environment != null && Owner.CanAccessEnvironmentPorts)
			{
				// Resolve the port name
				EnvironmentAudioInputPort port = ExternalPorts.FindPort(Environment.AudioInputPorts, name) as EnvironmentAudioInputPort;
				if (port != null)
					return port.Name;
			}

			return null;
		}

		// Input Gain...

		[JsonAttribute("inputGain")]
		float _inputGain = 1;
		public float InputGain 
		{
			get
			{
				return _inputGain;
			}
			set
			{
				// There is no equality check, so every assignment, including one from LoadState,
				// raises OnModified and InputGainChanged.
				_inputGain = value;

				// While routes are disconnected the value is only stored; OnRoutesWillConnect
				// calls ApplyGain to push it out later.
				if (RoutesConnected)
				{
					// Apply gain...
					ApplyGain();
				}

				OnUpdateDisplay();
				OnModified(_stateManager.GetExternalBehaviour(ExternalInputPorts.Behaviour.InputGain), ModifySource.InputPortsGain);

				// Notify listeners
				if (InputGainChanged != null)
				{
					InputGainChanged();
				}
			}
		}

		/// <summary>
		/// Occurs when the InputGain property is changed
		/// </summary>
		public event Action InputGainChanged;

		void ApplyGain()
		{
			// A rack sets the gain on both the environment proxy mixers and each rack input port's
			// mixer. A song instead hands the value to the environment as SongInputGain.
			if (Owner is Rack)
			{
				// Rack
				_audioInProxies.Values.ForEach(x => x.AudioMixer.Gain=_inputGain);
				(Owner as Rack).AudioPorts.Where(x => x.IsInput).ForEach(x => x.AudioMixer.Gain = _inputGain);
			}
			else
			{
				// Song...

				// Song input gain is applied through the environment
				if (Environment != null)
				{
					Environment.SongInputGain = _inputGain;
				}
			}
		}

		/// <summary>
		/// Get/set the Midi transpose value for input ports
		/// </summary>
		[JsonAttribute("transpose")]
		public int defaultTranspose
		{
			get
			{
				return _transpose;
			}

			set
			{
				if (_transpose != value)
				{
					_transpose = value;

					if (_transposeOverride == null)
					{
						ApplyTranspose();
					}

					OnModified(_stateManager.GetExternalBehaviour(ExternalInputPorts.Behaviour.Transpose), ModifySource.InputPortsTranspose);
				}
			}
		}

		int _transpose;
		/// <summary>
		/// Holds the last effective transpose that listeners were notified of, so ApplyTranspose
		/// can suppress repeat notifications.
		/// </summary>
		int _activeTranspose;
		ITransposeOverride _transposeOverride;

		/// <summary>
		/// Get/set an "override" object used to control/capture the transpose value.
		/// The override object should implement
		/// the ITransposeOverride interface, the container object will use it's value
		/// </summary>
		public ITransposeOverride TransposeOverride
		{
			get { return _transposeOverride; }
			set
			{
				// Setting or clearing the override re-evaluates the effective value. For example,
				// with _transpose 3, installing an override holding 5 fires TransposeChanged, and
				// clearing it fires again as the value returns to 3.
				_transposeOverride = value;
				ApplyTranspose();
			}
		}

		/// <summary>
		/// Get/set the Midi transpose for input ports
		/// </summary>
		public int Transpose
        {
			get
			{
				// The effective value comes from the override when one is set, and otherwise from
				// the stored default.
				if (_transposeOverride != null)
					return _transposeOverride.Transpose;

				return _transpose;
			}
			set
			{
				// Clamps into -127..127, so 200 becomes 127 and -300 becomes -127.
				if (value < -127)
					value = -127;
				if (value > 127)
					value = 127;

				// While an override is active, writes go to it and the saved default in _transpose
				// is left untouched.
				if (_transposeOverride == null)
				{
					_transpose = value;
				}
				else
				{
					_transposeOverride.Transpose = value;
				}

				ApplyTranspose();
			}
        }

		void ApplyTranspose()
		{
			// Listeners and the display update only when the effective value actually differs from
			// the last one applied.
			if (_activeTranspose != Transpose)
			{
				_activeTranspose = Transpose;

				// Notify listeners
				if (TransposeChanged != null)
					TransposeChanged();

				OnUpdateDisplay();
			}
		}

		/// <summary>
		/// Occurs when the Transpose property changes
		/// </summary>
		public event Action TransposeChanged;

        public override void OnRoutesWillConnect()
        {
			// Both preconditions throw instead of connecting partially.
			if (Owner==null)
				throw new InvalidOperationException("Attempt to connect routes with null owner");

			if (_audioPeaks == null)
				throw new InvalidOperationException("Attempt to connect routes with null audio peaks object");

            // Initialize audio peaks source mixer...
			_audioPeaks.Reset();

			// Add audio input ports from the environment
			if (Owner.CanAccessEnvironmentPorts)
			{
				// Only ports enabled at connect time get proxies. Assigning by key replaces any
				// proxy already stored for the same port.
				foreach (var port in Environment.AudioInputPorts.Where(x => x.Enabled))
				{
					var m = new AudioInProxy(Environment, port);
					_audioInProxies[port] = m;

					_audioPeaks.AddSource(m.AudioPeaks);
				}
			}

			// Add audio input ports from the rack
            if (Owner is Rack)
            {
				(Owner as Rack).AudioPorts.Where(x => x.IsInput).ForEach(x =>
				{
					_audioPeaks.AddSource(x.AudioPeaks);
				});
            }

			// Initialize gain...
			ApplyGain();

			// Initalize MIDI...
			if (Owner.CanAccessEnvironmentPorts)
			{
				foreach (var port in Environment.MidiInputPorts.Where(x => x.Enabled))
				{
					// MIDI proxies feed no peaks; only audio contributes to _audioPeaks.
					MidiInProxy proxy = new MidiInProxy(Environment, port.MidiRouter, port.Name);
					_midiInProxies[port] = proxy;
				}
			}

            base.OnRoutesWillConnect();
        }


		public override void OnRoutesDidDisconnect()
		{
			// Stopping detaches the proxies but keeps them in the dictionaries; they are released
			// only on the final disconnect.
			base.OnRoutesDidDisconnect();

			// Stop audio sources...
			_audioInProxies.Values.ForEach(x => x.Stop());
			_audioPeaks.Reset();

			// Stop MIDI sources...
			_midiInProxies.Values.ForEach(x => x.Stop());
		}

		public override void OnRoutesDidDisconnectFinal()
		{
			base.OnRoutesDidDisconnectFinal();

			// Release audio sources...
			_audioInProxies.Values.ForEach(x => x.Dispose());
			// Clearing after disposal means a later GetMidiSource cannot reach a disposed router
			// and throws on the missing key instead.
			_audioInProxies.Clear();

			// Release Midi sources...
			_midiInProxies.Values.ForEach(x => x.Dispose());
			_midiInProxies.Clear();
		}

		/// <summary>
		/// Inserts a new entry into the environment port's router and builds a private router that
		/// reads from that entry in the input execution group. Each ExternalInputPorts therefore
		/// has its own router per environment port.
		/// </summary>
		class MidiInProxy
		{
			MidiRouterEntry _routerEntry;
			MidiRouter _router;

			public MidiInProxy(Environment env, MidiRouter sourceRouter, string Name)
			{
				// Hook up to source MidiRouter...
				_routerEntry = new MidiRouterEntry();
				sourceRouter.Entries.Add(_routerEntry);

				// Create own midi router
                _router = new MidiRouter();
				_router.MidiSource = _routerEntry;
				_router.DebugName = "ExternalInputPorts MidiPortGate";
				_router.Group = env.InputExecutionGroup;
				_router.DebugName = Name + " Proxy";
			}

			public void Stop()
			{
				_router.MidiSource = null;
				_router.Group = null;

				// Removal goes through the entry's Owner collection rather than a stored reference
				// to the source router.
				_routerEntry.Owner.Entries.Remove(_routerEntry);
			}

			public void Dispose()
			{
				// Dispose releases only the router, and the source entry is detached in Stop, so
				// Stop must run before Dispose for a full teardown.
				_router.Dispose();
				_router = null;
			}

			public MidiRouter MidiRouter { get { return _router; } }
			public MidiRouterEntry MidiRouterEntry { get { return _routerEntry; } }
		}

		/// <summary>
		/// Mixes an environment audio port through a private mixer with one channel per port
		/// channel and watches the mixer with a peak reader. Input gain is applied to this mixer.
		/// </summary>
		class AudioInProxy
		{
			AudioMixer _mixer;
			AudioPeakReader _peaks;
			List<Obvolio.Core.AudioMixerEntry> _entries = new List<Obvolio.Core.AudioMixerEntry>();


			public AudioInProxy(Environment env, EnvironmentAudioInputPort port)
			{
				// Create audio mixer...
				_mixer = new AudioMixer();

				// Create mixer channels...
				for (int i = 0; i < port.Channels.Count; i++)
				{
					var connection = port.Channels[i];

					AudioMixerChannel channel = new AudioMixerChannel();
					channel.DebugName = connection.Name;
					_mixer.Channels.Add(channel);

					var entry = new AudioMixerEntry();
					entry.Source = port.AudioSource;
					entry.Channel = i;
					entry.SoftGainLevel = 1;
					_entries.Add(entry);

					_mixer.Channels[i].Entries.Add(entry);
				}

				// Create peaks observer
				_peaks = new AudioPeakReader();
				_peaks.AudioSource = _mixer;

				// Add to execution groups
				_mixer.Group = env.InputExecutionGroup;
				_mixer.DebugName = port.Name + " Proxy";
				_peaks.Group = env.InputExecutionGroup;
				_peaks.DebugName = port.Name + " Proxy";
			}

			public void Stop()
			{
				// Remove from execution group
				_mixer.Group = null;
				_peaks.Group = null;
			}

			public void Dispose()
			{
				// Remove mixer entries from source port
				_entries.ForEach(x => x.Owner.Entries.Remove(x));

				// Dispose other objects...
				_mixer.Dispose();
				_peaks.Dispose();

				_mixer = null;
				_peaks = null;
			}

			public AudioMixer AudioMixer { get { return _mixer; } }
			public AudioPeakReader AudioPeaks { get { return _peaks; } }
		}

		// JSON...

		[JsonAttribute("states", Deprecated = true)]
		Dictionary<long, SavedState> UpdatedSavedStates
		{
			set
			{
				// These setter-only properties accept the deprecated "states" and "stateBehaviour"
				// keys on load and hand them to the state manager's Upgrade; nothing is written
				// back under these keys.
				_stateManager.Upgrade(value);
			}
		}

		[JsonAttribute("stateBehaviour", Deprecated = true)]
		int UpdatedStateBehaviour
		{
			set
			{
				_stateManager.Upgrade(value);
			}
		}

		string IStateManagerSite<SavedState>.ObjectKindName
		{
			get
			{
				return "ExternalInputPorts";
			}
		}

		class SavedState : StateBase
		{
			[JsonAttribute("inputGain")]
			public float InputGain;

			[JsonAttribute("transpose")]
			public int Transpose;

			[JsonAttribute("userNotes")]
			public string UserNotes;

			[JsonAttribute("slotColor")]
			public BasicColor Color;
		}

		SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
		{
			// All four fields are captured whatever behaviours are passed in. Transpose records
			// the saved default, not an override's value.
			return new SavedState()
			{
				InputGain = InputGain,
				Transpose = defaultTranspose,
				UserNotes = UserNotes,
				Color = Color
			};
		}

		SavedState IStateManagerSite<SavedState>.CreateMissingState()
		{
			return new SavedState()
			{
				SavedBehaviour = 0,
			};
		}

		void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
		{
			// Each field is restored only if its behaviour bit is present. Restoring goes through
			// the properties, so gain application, notifications and OnModified all fire.
			if (behaviours.Contains(ExternalInputPorts.Behaviour.InputGain))
			{
				InputGain = state.InputGain;
			}
			if (behaviours.Contains(ExternalInputPorts.Behaviour.Transpose))
			{
				defaultTranspose = state.Transpose;
			}
			if (behaviours.Contains(ExternalInputPorts.Behaviour.UserNotes))
			{
				UserNotes = state.UserNotes;
			}
			if (behaviours.Contains(ExternalInputPorts.Behaviour.SlotColor))
			{
				Color = state.Color;
			}
		}

		void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState stateExternal, StateBehaviourSet behaviours)
		{
			// Copies only the selected fields from the external state into the internal one;
			// unselected fields keep their internal values.
			if (behaviours.Contains(Behaviour.InputGain))
			{
				stateInternal.InputGain = stateExternal.InputGain;
			}
			if (behaviours.Contains(Behaviour.Transpose))
			{
				stateInternal.Transpose = stateExternal.Transpose;
			}
			if (behaviours.Contains(Behaviour.UserNotes))
			{
				stateInternal.UserNotes = stateExternal.UserNotes;
			}
			if (behaviours.Contains(ExternalInputPorts.Behaviour.SlotColor))
			{
				stateInternal.Color = stateExternal.Color;
			}
		}

		void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
		{
			// Forwards to the owner, tagged as coming from this state manager.
			Owner.SetModified(notifyParentSong, ModifySource.InputPortsStateManager);
		}

		public string id
		{
			// For example, a UniqueID of 42 gives "inputPorts.42".
			get { return string.Format("inputPorts.{0}", this.UniqueID); }
		}

		IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours()
		{
			return new StateBehaviour[]
			{
				new StateBehaviour(Behaviour.InputGain, Translation.T("Input Gain")),
				new StateBehaviour(Behaviour.Transpose, Translation.T("Transpose")),
				new StateBehaviour(Behaviour.UserNotes, Translation.T("Comments")),
				new StateBehaviour(Behaviour.SlotColor, Translation.T("Color")),
			};
		}

		[JsonAttribute("stateManager", KeepInstance = true)]
		StateManager<SavedState> _stateManager;

		IStateManager IObjectWithState.StateManager
		{
			get { return _stateManager; }
		}

		string IObjectWithState.ObjectKindDisplayName
		{
			get { return Translation.T("Input Ports"); }
		}

		RackBase IObjectWithState.RackBase
		{
			get { return Owner as RackBase; }
		}

		public class Behaviour
		{
			/// <summary>
			/// The bits are InputGain 1, Transpose 2, UserNotes 4 and SlotColor 8, so they can be
			/// combined freely in a StateBehaviourSet.
			/// </summary>
			public const int InputGain = 1 << 0;
			public const int Transpose = 1 << 1;
			public const int UserNotes = 1 << 2;
			public const int SlotColor = 1 << 3;
			public const int Implemented = InputGain | Transpose | UserNotes | SlotColor;
			public const int Default = Transpose;
		}

		/// <summary>
		/// Both maps are keyed by environment port and are filled only from OnRoutesWillConnect
		/// until OnRoutesDidDisconnectFinal.
		/// </summary>
		Dictionary<EnvironmentMidiInputPort, MidiInProxy> _midiInProxies = new Dictionary<EnvironmentMidiInputPort, MidiInProxy>();
		Dictionary<EnvironmentAudioInputPort, AudioInProxy> _audioInProxies = new Dictionary<EnvironmentAudioInputPort, AudioInProxy>();
		Obvolio.Core.CoalescedAudioPeakReader _audioPeaks = new Obvolio.Core.CoalescedAudioPeakReader();


		/// <summary>
		/// The list is rebuilt on every enumeration, so each block call sees the current proxies
		/// and rack ports. Environment audio blocks at the proxy mixer, environment MIDI at the
		/// entry feeding the proxy router, and rack ports at their mixer or MIDI gate.
		/// </summary>
		IEnumerable<Obvolio.Core.IBlockable> Inputs
		{
			get
			{
				// Audio input ports from environment
				foreach (var x in _audioInProxies.Values)
				{
					yield return x.AudioMixer;
				}

				// Midi input ports from environment
				foreach (var x in _midiInProxies.Values)
				{
					yield return x.MidiRouterEntry;
				}

				// Ports from rack
				Rack rack = Owner as Rack;
				if (rack != null)
				{
					foreach (var x in rack.AudioPorts.Where(x=>x.IsInput))
					{
						yield return x.AudioMixer;
					}

					foreach (var x in rack.MidiPorts.Where(x=>x.IsInput))
					{
						yield return x.MidiGate;
					}
				}
			}
		}

		void IBlockable.BlockAndNotify(Action callback)
		{
			// Each block operation is forwarded to the whole set of inputs listed by Inputs.
			Inputs.BlockAndNotify(callback);
		}

		void IBlockable.BlockAndRelease()
		{
			Inputs.BlockAndRelease();
		}

		void IBlockable.CancelBlock()
		{
			Inputs.CancelBlock();
		}

		public MidiActivityLevel ReadMidiActivityLevel()
		{
			// A null owner reports MidiActivityLevel.None.
			return Owner?.ReadMidiInActivityLevel() ?? MidiActivityLevel.None;
		}

		public override string FormatMidiSource(string target)
		{
			return string.Format(Translation.T("Input Port - {0}"), target);
		}

		IEnumerable<object> IObjectWithObjects.GetObjects()
		{
			// Audio ports
			if (Owner.IsRack)
			{
				foreach (var port in (Owner as Rack).AudioPorts.Where(x => x.IsInput))
				{
					yield return port;
				}

				foreach (var port in (Owner as Rack).MidiPorts.Where(x => x.IsInput))
				{
					yield return port;
				}
			}
			else
			{
				foreach (var port in Environment.AudioInputPorts)
				{
					yield return port;
				}

				foreach (var port in Environment.MidiInputPorts)
				{
					yield return port;
				}
			}
		}
	}
}
