using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;
using Obvolio.Utils;
using System.IO;
using Topten.JsonKit;
using Topten.GuiKit.Primitives;
// ReSharper disable InconsistentNaming

namespace Obvolio.Racks
{
    /// <summary>
    /// A <see cref="RackHost"/> represents the host of an instance of a rack in 
    /// a song that has been opened.  It stores information about a rack instance in a
    /// song such as its saved state, default routing, MIDI port mappings etc...
    /// </summary>
	public class RackHost : RoutableObject, ISongObject, IObjectWithState, IStateManagerSite<RackHost.SavedState>, IObjectWithSoloControl, IBindingClass, IBlockable, IJsonLoaded, IGenericBindableObject, IObjectWithObjects
	{
		public RackHost()
		{
			// Default
			_rack = null;
			_rackState = null;

			// Create State Manager
			_stateManager = new StateManager<SavedState>(this, Behaviour.Default, Behaviour.Implemented);
			
			// Initialize binding order property
			_bindingOrder = int.MaxValue - 1;
		}

		Rack _rack;
		string _failedMessage;
		Rack _embeddedRack;
		bool _isReloading;
		int _bindingOrder;

		// The state manager for this rack host
		[JsonAttribute("stateManager", KeepInstance = true)]
		StateManager<SavedState> _stateManager;
		public IStateManager StateManager => _stateManager;

		#region SlotColor

        protected override void OnSlotColorModified()
        {
            OnModified(false, ModifySource.SlotColor);
        }

		#endregion

		#region Attach/Detach

		protected override void OnAttached()
		{
			base.OnAttached();
		}

		protected override void OnDetaching()
		{
			base.OnDetaching();
		}

		#endregion

        #region Saved State


		// Stores the Solo property
		[JsonAttribute("solo")]
		private bool _solo;

		// Stores the SoloControl property
		[JsonAttribute("soloControl")]
		bool _soloControl = ObvolioApp.Instance.DefaultSoloControlOn;


		/// <summary>
		/// Gets or sets the rack to use for this instance of the <see cref="RackHost"/>
		/// </summary>
		/// <value>
		/// The rack.
		/// </value>
		[JsonAttribute("RackFile")]
		public string RackFile
		{
			get
			{
				// The rack is not linked
				if (IsEmbedded)
					return null;

				// If the rack hasn't been loaded, return the name, so it can be loaded later...
				// After the rack has been loaded return the full pathname...
				if (_rack != null)
					return _rack.FileName;

				return _rackFile;
			}
			set
			{
				_rackFile = value;
			}
		}

		private string _rackFile;

		/// <summary>
		/// Stores the relative path of the linked rack file.
		/// </summary>
		[JsonAttribute("RackFileRelative")]
		private string _rackFileRelative;

		/// <summary>
		/// Stores the <see cref="UserNotes"/> property.
		/// </summary>
		[JsonAttribute("userNotes")]
		private string _userNotes;

		/// <summary>
		/// Gets or sets the user nodes for this rack host.
		/// </summary>
		public string UserNotes
		{
			get { return _userNotes; }

			set
			{
				_userNotes = value;
				OnModified(false, ModifySource.RackHostUserNotes);
                OnUpdateDisplay();
			}
		}

		/// <summary>
		/// Stores the <see cref="PrimaryView"/> property
		/// </summary>
		[JsonAttribute("primaryView")]
		private bool _primaryView;

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="RackHost"/> is the primary view within a song.
		/// </summary>
		/// <value>
		///   <c>true</c> if primary view; otherwise, <c>false</c>.
		/// </value>
		public bool PrimaryView
		{
			get { return _primaryView; }
			set
			{
				if (_primaryView == value)
					return;

				_primaryView = value;

				// Setting primary view on one host clears it on every other rack host with the
				// same owner, so at most one is primary. The recursive set returns early on hosts
				// that are already false.
				if (_primaryView && Owner != null)
				{
					// Turn off primary view for all other rack host objects...
					foreach (var i in Owner.Objects.OfType<RackHost>().Where(x => x != this))
					{
						i.PrimaryView = false;
					}
				}

				OnModified(false, ModifySource.RackHostPrimaryView);
                OnUpdateDisplay();
			}
		}

		// Stores the Gain property
		private float _gain = 1;		// Invariant (mixer gain × host gain) = provided gain for client

		/// <summary>
		/// Gets or sets the additional gain for the rack
		/// </summary>
		/// <value>
		/// Linear gain level
		/// </value>
		[JsonAttribute("gain")]
		public float Gain
		{
			get
			{
				// A nested host has no gain of its own. Zero is reported, and writes are ignored
				// after the modification is raised.
				if (IsNested) return 0;
				return _gain;
			}
			set
			{
				OnModified(false, ModifySource.RackHostGain);

				// Not available in nested rack hosts
				if (IsNested) return;

				_gain = value;

				if (_rack != null)
				{
					// The rack's HostGain is updated at once, so this gain takes effect without
					// waiting for MakePrimary.
					_rack.HostGain = value;
				}

                OnUpdateDisplay();
			}
		}

		// Stores the RackState property
		private string _rackState;

		/// <summary>
		/// Gets or sets the selected state in the rack
		/// </summary>
		[JsonAttribute("rackState")]
		public string RackState
		{
			get
			{
				// A nested host reports an empty state name and keeps its field unchanged.
				if (IsNested) return "";
				return _rackState;
			}

			set
			{
				if (IsNested) return;

				_rackState = value;
			}
		}

		/// <summary>
		/// Stores the <see cref="ResetRackState"/> property
		/// </summary>
		[JsonAttribute("resetRackState")]
		private bool _resetRackState;

		/// <summary>
		/// Gets or sets a value indicating whether the rack should be reset to its initial state after selecting a 
		/// rack state from the RackHost
		/// </summary>
		public bool ResetRackState
		{
			get { return _resetRackState; }
			set
			{
				_resetRackState = value;
				OnModified(false, ModifySource.RackHostStateReset);
				OnUpdateDisplay();
			}
		}

		ExternalState _exportedRackState;

		[JsonAttribute("exportedRackState")]
		ExternalState ExportedRackState
		{
			get
			{
				// If primary, capture current rack state, otherwise return saved value...
				if (_rack != null && _rack.PrimaryHost == this)
				{
					return _rack.CaptureExternalState();
				}
				else
				{
					return _exportedRackState;
				}
			}
			set
			{
				// Not supported when nested...
				if (IsNested)
					return;

				_exportedRackState = value;
			}
		}

		/// <summary>
		/// Gets the exported rack state as last exported by a primary view.
		/// </summary>
		public ExternalState LastExportRackState
		{
			get { return _exportedRackState; }
		}
		#endregion


        #region IJsonLoaded

		public override void OnWillSave(string filename)
		{
			// If a linked rack file, update the relative file name...
			if (IsLinked)
			{
				// The relative path is taken from the file being saved, so OnDidLoad can find the
				// rack again after the song moves.
				_rackFileRelative = RelativePath.FindToFile(filename, RackFile);
			}
			else
			{
				_rackFileRelative = null;
			}

			// Also for embedded racks...
			if (EmbeddedRack != null)
			{
				EmbeddedRack.OnWillSave(filename);
			}

		}

		public override void OnDidLoad(string filename)
		{
			// Resolve relative filename...
			if (_rackFileRelative != null)
			{
				// Resolve the relative path...
				string full = RelativePath.ResolveFromFile(filename, _rackFileRelative);

				// If the file exists, update the load path...
				if (File.Exists(full))
				{
					RackFile = full;
				}
			}

			// Also for embedded racks...
			if (EmbeddedRack != null)
			{
				EmbeddedRack.OnDidLoad(filename);
			}
		}

		#endregion

        #region RoutableObject Implementation

		public override RoutableObjectKind Kind
		{
			get { return RoutableObjectKind.RackHost; }
		}

		/// <summary>
		/// Gets a value that indicates if the current edition supports the Rack feature
		/// </summary>
		public bool IsRackFeatureSupported
		{
			get
			{
				// Embedded racks need the rack feature, linked racks need rack linking
				if (EmbeddedRack != null)
				{
					if (!Edition.Has(Feature.Racks))
					{
						return false;
					}
				}
				else
				{
					if (!Edition.Has(Feature.RackLinking))
					{
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="RackHost"/> is available.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is available; otherwise, <c>false</c>.
		/// </value>
		public override bool IsAvailableForRouting
		{
			get
			{
                // Racks not supported?
                if (!IsRackFeatureSupported)
                    return false;

				// Rack file failed to load...                
				if (_rack == null || _isReloading)
					return false;

				// Nested within another rack?
				if (IsNested)
					return false;

				// Clear failed message
				_failedMessage = null;

				// If connected an running, it's available...
				return RunMode == RunMode.Connected;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="RackHost" /> is failed.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is failed; otherwise, <c>false</c>.
		/// </value>
		public bool IsFailed
		{
			get
			{
				return _failedMessage != null;
			}
		}

		/// <summary>
		/// Gets the Failed reason if this RackHost <see cref="IsFailed"/>.
		/// </summary>
		/// <value>
		/// The failed message.
		/// </value>
		public string FailedMessage
		{
			get
			{
				return _failedMessage;
			}
		}

		/// <summary>
		/// Gets or sets the binding order of this binding.
		/// </summary>
		/// <value>
		/// The binding order.
		/// </value>
		public int BindingOrder
		{
			get { return _bindingOrder; }
			set
			{
				if (_bindingOrder != value)
				{
					_bindingOrder = value;
					if (_rack != null)
						_rack.SortOrder = value;
				}
			}
		}

		internal void SetRackForInspectionOnly(Rack r)
		{
			_rack = r;
		}

		#endregion

		#region Rack

		/// <summary>
		/// Gets the <see cref="Rack"/> instance represented by this <see cref="RackHost"/>
		/// </summary>
		public Rack Rack => _rack;

		public override bool CanUserRename
		{
			get { return true; }
		}

		/// <summary>
		/// Gets a value indicating whether this rack host can route out of its owner
		/// </summary>
		public bool CanRouteOut
		{
			get
			{
				if (Owner == null)
					return false;

				if (Owner.IsSong)
					return true;

				if (IsEmbedded)
					return true;

				return false;
			}
		}

		public override bool CanUserMove
		{
			get { return true; }
		}

		protected override void OnNameChanged()
		{
			// Keep the embedded rack's display name in sync
			if (EmbeddedRack != null)
			{
				EmbeddedRack.DisplayName = Name;
			}

			base.OnNameChanged();
		}

		/// <summary>
		/// Gets or sets the rack embedded in this rack host
		/// </summary>
		[JsonAttribute("embeddedRack")]
		public Rack EmbeddedRack
		{
			get { return _embeddedRack; }
			set
			{
				if (_embeddedRack != null)
				{
					// The previous embedded rack is detached from this host before the new one is
					// set, so a rack never points at a host that no longer embeds it.
					_embeddedRack.EmbeddingHost = null;
				}

				_embeddedRack = value;

				if (_embeddedRack != null)
				{
					_embeddedRack.DisplayName = Name;
					_embeddedRack.EmbeddingHost = this;
				}
			}
		}

		#endregion

		#region Port State Gates

		class AudioInPortMixer
		{
			public AudioInPortMixer(Environment env, Rack rack, RackAudioPort port, RackHost owner)
			{
				_port = port;
				_mixer = new AudioMixer();
				_mixer.DebugName = "Rack Host Input Port - " + port.Name;

				// Create the pass through channels
				foreach (var channel in port.Channels)
				{
					_mixer.Channels.Add(new AudioMixerChannel());
				}

				_mixer.Group = rack.InputExecutionGroup;
			}

			// Finish start up
			public void FinishStart()
			{
				// Connect to the target
				for (int channel = 0; channel < _port.Channels.Count; channel++)
				{
					AudioMixerEntry entry = new AudioMixerEntry();
					entry.SoftGainLevel = 1f;
					entry.Source = _mixer;
					entry.Channel = channel;

					// Adds one entry per channel at full soft gain, feeding this mixer's channel
					// into the rack port's matching mixer channel. The port mixer must have at
					// least as many channels as the port.
					_port.AudioMixer.Channels[channel].Entries.Add(entry);
					_mixerEntries.Add(entry);
				}
			}

			public void Stop()
			{
			}

			// Disconnect
			public void Dispose()
			{
				// Disconnect all mixer entries.  The invariant here is that each of our mixer entries
				// will have the _mixer as their audio source
				foreach (var entry in _mixerEntries)
				{
					// Each entry is removed from the mixer that owns it, which detaches this mixer
					// from the rack port before the mixer itself is disposed.
					entry.Owner.Entries.Remove(entry);
				}

				_mixerEntries.Clear();

				_mixer.Dispose();
				_mixer = null;
			}

			public AudioMixer Mixer
			{
				get { return _mixer; }
			}

			RackAudioPort _port;
			AudioMixer _mixer;
			List<AudioMixerEntry> _mixerEntries = new List<AudioMixerEntry>();
		}


		class MidiInPortGate
		{
			public MidiInPortGate()
			{
				_muxer = new MidiMuxer(true);
				_muxer.DebugName = "Rack Host Midi-In Gate";
				_gate = new MidiGate();
				_gate.DebugName = "Rack Host Midi-In Gate";
				// MIDI arriving at the muxer passes through the gate, which IBlockable can block,
				// before FinishConnectToRack adds the gate to the rack port's muxer.
				_gate.MidiSource = _muxer;
			}

			public void ConnectToRack(Rack rack, RackMidiPort port)
			{
				_port = port;

				_gate.Group = rack.InputExecutionGroup;
				_muxer.Group = rack.InputExecutionGroup;
			}

			public void FinishConnectToRack()
			{
				// Runs only after ConnectToRack has set a port. Before that the gate stays
				// unattached.
				if (_port != null)
					_port.MidiMuxer.Inputs.Add(_gate);
			}

			public void DisconnectFromRack()
			{
				_gate.Group = null;
				_muxer.Group = null;
				if (_port != null)
				{
					_port.MidiMuxer.Inputs.Remove(_gate);
					_port = null;
				}
			}

			public bool IsConnected
			{
				get { return _port != null; }
			}

			public MidiMuxer Muxer
			{
				get { return _muxer; }
			}

			public MidiGate Gate
			{
				get { return _gate; }
			}

			RackMidiPort _port;
			MidiGate _gate;
			MidiMuxer _muxer;
		}


		class MidiOutPortGate
		{
			public MidiOutPortGate()
			{
				_routerEntry = new MidiRouterEntry();

				_gate = new MidiGate();
				_midiControllerHook = new MidiControllerHook();
			    // Output chain: rack port router entry, then gate, then controller hook, then
			    // router. Routing takes its source from the router, and bindings use the hook.
			    _midiControllerHook.MidiSource = _gate;
                _router = new MidiRouter();
			    _router.MidiSource = _midiControllerHook;
				_router.DebugName = "RackHost MidiOutGate Router";

			}

			public void ConnectToRack(Rack rack, RackMidiPort port)
			{
				_gate.DebugName = "Rack Host Midi-Out Gate - " + rack.DebugName;
				_midiControllerHook.DebugName = "Rack Host Midi-Out Hook - " + rack.DebugName;

				_port = port;
				port.MidiRouter.Entries.Add(_routerEntry);

				_router.Group = rack.OutputExecutionGroup;
				_midiControllerHook.Group = rack.OutputExecutionGroup;
				_gate.Group = rack.OutputExecutionGroup;

				_gate.MidiSource = _routerEntry;
			}

			public void DisconnectFromRack()
			{
				_gate.MidiSource = null;
				_router.Group = null;
				_midiControllerHook.Group = null;
				_gate.Group = null;

				// Owner is checked so disconnecting twice, or before any connect, does nothing.
				if (_routerEntry.Owner != null)
				{
					_routerEntry.Owner.Entries.Remove(_routerEntry);
				}
				_port = null;
			}

			public void FinishConnectToRack()
			{
			}

			public bool IsConnected
			{
				get { return _port != null; }
			}

			public MidiRouter Router
			{
				get { return _router; }
			}

			public MidiGate Gate
			{
				get { return _gate; }
			}

			public MidiControllerHook MidiControllerHook
			{
				get { return _midiControllerHook; }
			}

			RackMidiPort _port;
			MidiRouterEntry _routerEntry;
			MidiGate _gate;
			MidiControllerHook _midiControllerHook;
			MidiRouter _router;
		}

		#endregion

		#region Port Mixer and MIDI gate setup


		/// <summary>
		/// Recreates gates and mixers for all MIDI ports in the rack
		/// </summary>
		void CreateMidiPortGates()
		{
			foreach (var port in _rack.MidiPorts)
			{
				if (port.IsInput)
				{
					MidiInPortGate gate;

					// Find existing gate or create new one
					if (!_portInGates.TryGetValue(port, out gate))
					{
						gate = new MidiInPortGate();
						_portInGates[port] = gate;
					}
				}
				else
				{
					MidiOutPortGate gate;

					// Find existing gate or create new one
					if (!_portOutGates.TryGetValue(port, out gate))
					{
						gate = new MidiOutPortGate();
						_portOutGates[port] = gate;
					}
				}
			}

			// Remove MIDI in gates for ports no longer in the rack
			_portInGates.Where(x => !_rack.MidiPorts.Contains(x.Key)).Select(x => x.Key).ToList().ForEach(x =>
			{
				_portInGates.Remove(x);
			});

			// And MIDI out gates
			_portOutGates.Where(x => !_rack.MidiPorts.Contains(x.Key)).Select(x => x.Key).ToList().ForEach(x =>
			{
				_portOutGates.Remove(x);
			});
		}

		#endregion

		#region Rack Loading

		void OnRackDidAttach()
		{
			// Copy sort order
			_rack.SortOrder = _bindingOrder;

			// Track MIDI ports changes...
			_rack.MidiPortsChanged += CreateMidiPortGates;
			// Gates must exist while the rack is attached, even when it is not routed. Start and
			// routing lookups only find existing ones.
			CreateMidiPortGates();	// Gates must always been created, even if we're not routed, because we want to see port messages
		}


		void OnRackWillDetach()
		{
			// Gates are dropped while the rack is still attached, and then the ports-changed
			// handler is removed before the rack goes.
			_portInGates.Clear();
			_portOutGates.Clear();

			_rack.MidiPortsChanged -= CreateMidiPortGates;
		}

		internal void LoadRack()
		{
			// Already loaded?
			if (_rack != null)
				return;

			// Check feature available
			if (!IsRackFeatureSupported)
				return;

			// Is this configured as an embedded rack?
			// Note, do not check for whether this rack host is nested.  The nesting environment may have
			// changed, we have to support instantiating an embedded rack in a nested environment.
			if (IsEmbedded)
			{
				ObvolioApp.Instance.RackManager.LoadEmbeddedRack(_embeddedRack, null);
				_rack = _embeddedRack;
				OnRackDidAttach();
				return;
			}

			// Check if can host linked racks
			if (!Owner.CanHostLinkedRacks)
			{
				_failedMessage = Translation.T("Embedded racks can't link to other racks");
				OnUpdateDisplay();
				return;
			}

			// Clear prior failed message
			_failedMessage = null;

			// Check we're at the root level
			if (IsNested)
			{
				_failedMessage = Translation.T("Linked rack files are only supported in songs and can't be nested in other racks.");
				OnUpdateDisplay();
				return;
			}

			try
			{
				// Load the rack file
				_rack = ObvolioApp.Instance.RackManager.Load<Rack>(_rackFile, null, null);
				OnRackDidAttach();
				OnUpdateDisplay();
			}
			catch (Exception x)
			{
				Log.Exception("Failed to load rack '" + FullName + "'", x);
				_failedMessage = x.Message;
			}
		}

		/// <summary>
		/// Unload the current rack unconditionally
		/// </summary>
		internal void UnloadRack()
		{
			// Work to do?
			if (_rack == null)
				return;

			// An embedded rack is always unloaded. A linked rack is left loaded while nested.
			if (IsEmbedded)
			{
				OnRackWillDetach();
				ObvolioApp.Instance.RackManager.Unload(_rack, null);
				_rack = null;
				return;
			}

			// Mostly for symmetry, we don't really want to unload the rack if nested.  
			if (!IsNested)
			{
				// Clean up rack
				OnRackWillDetach();

				// Unload the rack
				ObvolioApp.Instance.RackManager.Unload(_rack, null);
				_rack = null;
			}

			// Clear the failed message
			_failedMessage = null;
		}

		/// <summary>
		/// Unloads the rack file and reloads it
		/// </summary>
		public void ReloadRack(bool differentRack, Action callback)
		{
			// The old rack is kept only so FireRackReplaced can report it at the end. UnloadRack
			// clears _rack.
			Rack oldRack = _rack;

			// Anything to do?
			if (_rack != null)
			{
				// Song changes can't lead to inconsistent behaviour, so just suppress notifications in the unload/reload part...
				if (Owner.RouteManager != null)
					Owner.RouteManager.StartUpdate("Reload Rack (unload)");
				// _isReloading makes IsAvailableForRouting return false. Setting it inside a route
				// update makes routing drop this host before the rack goes away.
				_isReloading = true;
				if (Owner.RouteManager != null)
					Owner.RouteManager.EndUpdate();

				// Turn off primary status
				MakePrimary(false);

				UnloadRack();
			}

			// Callback with rack properties
			callback();

			// Load the rack
			LoadRack();

			// If a different rack, set to the default state...
			if (differentRack)
			{
				_exportedRackState = null;
				_rack?.LoadStateDirect(_rack.FindState(_rackState), LoadStateFlags.AutoSave);
			}

			MakePrimary(true);

			// Song changes can't lead to inconsistent behaviour, so just suppress notifications in the unload/reload part...
			_isReloading = true;
			if (Owner.RouteManager != null)
				Owner.RouteManager.StartUpdate("Reload Rack (load)");
			_isReloading = false;
			if (Owner.RouteManager != null)
				Owner.RouteManager.EndUpdate();

			// If the rack's name changed, rename the binding, obviously doesn't work for multiple bindings from
			// the same rack
			if (RackFile != null)
			{
				string name = System.IO.Path.GetFileNameWithoutExtension(RackFile);
				if (name != Name)
				{
					// Owner is cast with as. The rename runs only when no other rack host already
					// uses the file's base name, so names stay unique within the owner.
					var song = Owner as RackBase;
					if (song.FindObject(RoutableObjectKind.RackHost, name) == null)
					{
						song.RenameObject(this, name);
					}
				}
			}

			OnModified(false, ModifySource.RackHostReload);

			// Update
			OnUpdateDisplay();

			// Let the world know...
			ObvolioApp.Instance.FireRackReplaced(oldRack, _rack);
		}

		#endregion

		#region Start and Stop

		bool _primary;


		/// <summary>
		/// Makes this rack host the primary one for the rack it references.  The primary
		/// host is the one that gets to control the rack state.  An inactive rack host
		/// can still process MIDI but won't change the rack's state.
		/// </summary>
		/// <param name="primary"></param>
		public void MakePrimary(bool primary)
		{
			// _primary is recorded even when no rack is loaded, so WillClose still sees the
			// intent. The rest of the method runs only once _rack exists.
			_primary = primary;

			// Guard against host never loaded
			if (_rack == null)
				return;

			// Restoring or capturing state is not a user edit, so modification notices from the
			// owner are held off until this block ends.
			using (Owner.SuspendModified())
			{
				if (primary)
				{
					// Restore rack state
					if (_rack.SongControlled)
					{
						// Set the external state
						_rack.SetExternalState(_exportedRackState);

						// If a specific rack state has been saved, make sure it's selected
						_rack.LoadStateDirect(_rack.FindState(_rackState), LoadStateFlags.AutoSave | LoadStateFlags.LoadExternal | LoadStateFlags.LoadInternal | (_resetRackState ? LoadStateFlags.NoResetState : 0) | LoadStateFlags.SuspendListeners);
					}

					// Track state changes
					_rack.CurrentStateChanged += OnRackCurrentStateChanged;
					// Subscribing on every true call would double the handlers. ReloadRack and
					// WillClose pair each true with a false, and a false call unsubscribes.
					_rack.ModifiedChanged += OnRackModifiedChanged;
					_rack.StateChanged += OnRackStateChanged;

					// Becoming the primary host, notify the rack to sync it's rack state information
					_rack.PrimaryHost = this;

					// Notify the rack of the new host gain
					_rack.HostGain = _gain;
				}
				else
				{
					// Save the latest exported state...
					_exportedRackState = _rack.CaptureExternalState();

					// Store the current rack state
					_rackState = _rack.CurrentState == null ? null : _rack.CurrentState.Name;

					// Become non-primary
					_rack.PrimaryHost = null;

					// Stop tracking
					_rack.StateChanged -= OnRackStateChanged;
					_rack.CurrentStateChanged -= OnRackCurrentStateChanged;
					_rack.ModifiedChanged -= OnRackModifiedChanged;
				}
			}
		}


		/// <summary>
		/// Start using an instance of this rack in running enivornment
		/// </summary>
		/// <remarks>
		/// This method is called after routes have been set up but before
		/// control objects transition from the validation to the initialize state.
		/// </remarks>
		void StartRack()
		{
			// Do nothing if already setup
			if (_rack != null && !_rackActive)
			{
				// Activate MIDI tracking
				if (!IsNested)
				{
					// Only a top-level host registers the rack with the rack manager. A nested
					// host leaves this to its parent.
					ObvolioApp.Instance.RackManager.Activate(_rack);
				}

				_rackActive = true;

				// Connect MIDI input gates to the rack
				foreach (var port in _rack.MidiPorts)
				{
					if (port.IsInput)
					{
						MidiInPortGate gate;
						if (_portInGates.TryGetValue(port, out gate))
						{
							gate.ConnectToRack(_rack, port);
							_activityMuxers.Add(gate.Muxer);
						}
						else
						{
							// Gates are made in CreateMidiPortGates when the rack attaches. A
							// missing gate means the port set changed without that handler
							// running.
							throw new InvalidOperationException("Internal error, gate for MIDI-in port " + (port.Name ?? "<null>") + " not found");
						}
					}
					else
					{
						MidiOutPortGate gate;
						if (_portOutGates.TryGetValue(port, out gate))
						{
							gate.ConnectToRack(_rack, port);
						}
						else
						{
							throw new InvalidOperationException("Internal error, gate for MIDI-out port " + (port.Name ?? "<null>") + " not found");
						}
					}
				}

				// Setup input audio routing
				_audioInMixers.Clear();
				foreach (var port in _rack.AudioPorts.Where(x => x.IsInput))
				{
					// New mixers are built on each start. They are connected only in
					// OnRouteOperationDidFinish, through FinishStart.
					var mixer = new AudioInPortMixer(Environment, _rack, port, this);
					_audioInMixers[port] = mixer;
				}

				// Nested?  Pass on gain setting...
				if (IsNested)
				{
					Rack parent = (Rack)Owner;
					// A nested host first takes on its parent rack's host gain. The next line then
					// applies the _hostGain stored by that call.
					SetHostGain(parent.HostGain);
				}

				SetHostGain(_hostGain);

				// This flag tells OnRouteOperationDidFinish to finish connecting gates and mixers
				// after all routes exist.
				_rackStarted = true;
			}
		}


		public void SetHostGain(float value)
		{
			_hostGain = value;
			foreach (var mixer in _audioInMixers.Values)
			{
				if (mixer.Mixer != null)
				{
					mixer.Mixer.Gain = value;
				}
			}
		}


		float _hostGain = 1;

		/// <summary>
		/// Stop an instance of this rack in the running environment
		/// </summary>
		/// <remarks>
		/// This method is called when the binding is invalidated but before
		/// control objects transition from the ready state to the validate state
		/// </remarks>
		void StopRack()
		{
			// Do Nothing if not running
			if (_rackActive)
			{
				// Stop port mix downs
				_audioInMixers.Values.ForEach(x => x.Stop());

				// Disconnect MIDI gates
				_portInGates.Values.ForEach(x => x.DisconnectFromRack());
				_portOutGates.Values.ForEach(x => x.DisconnectFromRack());

				// Disable midi tracking 
				if (!IsNested)
				{
					ObvolioApp.Instance.RackManager.Deactivate(_rack, true);
				}
				_rackActive = false;
				// _rackStopped makes OnRouteOperationDidFinish dispose the input mixers and clear
				// the activity muxers.
				_rackStopped = true;
			}
		}

		#endregion

		#region RunMode and Running

		bool _rackStarted;
		bool _rackStopped;
		bool _rackActive;

		bool IsCurrentSong
		{
			get
			{
				Song thisSong = Owner as Song;
				return thisSong != null && thisSong.IsCurrent;
			}
		}

		internal void SetRunModeNoLoad(RunMode value)
		{
			_runMode = value;
		}

		[JsonAttribute("runMode")]
		private RunMode _runMode = RunMode.Connected;
		/// <summary>
		/// Gets or sets the running mode of the instance 
		/// </summary>
		public RunMode RunMode
		{
			get
			{
				// Rack features not supported?
				if (!IsRackFeatureSupported)
				{
					return RunMode.NotLoaded;
				}

				// Run mode always NotLoaded when nested within another rack so they 
				// don't get reevaluated during the nesting rack startup.
				if (IsNested)
					return RunMode.NotLoaded;

				return _runMode;
			}
			set
			{
				// Check the rack feature is available
				if (!IsRackFeatureSupported)
				{
					return;
				}

				// Ignore changes when this rack host is nested within another rack
				if (IsNested)
					return;

				// NotLoaded cannot be set. Callers must pick another run mode.
				if (value == RunMode.NotLoaded)
					throw new InvalidOperationException("Can't unload racks");
				else
				{
					// Nothing to do if unchanged and not failed
					if (_runMode == value && !IsFailed)
					{
						return;
					}

					// Clear the previous failed flag
					_failedMessage = null;

					// Load the rack file if not already loaded...
					if (_rack == null)
					{
						LoadRack();
					}

					// Switch modes
					if (Owner != null)
					{
						// The mode is changed inside an owner update so routing is rebuilt once
						// for the new mode.
						Owner.StartUpdate("change rackhost run mode");
						_runMode = value;
						Owner.EndUpdate();
					}
					else
					{
						_runMode = value;
					}

					OnUpdateDisplay();
					OnModified(false, ModifySource.RackHostRunMode);

					// Refresh keyboard-key ranges...
					if (Owner != null)
						((RackBase)Owner).FireKeyRangesChanged();
				}
			}
		}

		#endregion

		#region Class overrides

        public bool IsLinked
        {
            get
            {
                return !IsEmbedded;
            }
        }


        #endregion

        #region RackState, ExportedState, ModifiedState


        /// <summary>
        /// Determines if this rack host is nested within some other rack host
        /// </summary>
        bool IsNested
        {
            get
            {
                // A linked host whose owner is a rack counts as nested. An embedded host is never
                // nested.
                return !IsEmbedded && Owner != null && Owner.IsRack;
            }
        }

        public bool IsEmbedded
        {
            get
            {
                return EmbeddedRack != null;
            }
        }

        /// <summary>
        /// Called when the selected rack state changes
        /// </summary>
        /// <param name="index"></param>
        /// <param name="state"></param>
        void OnRackStateChanged(int index, State state)
        {
            OnRackCurrentStateChanged(null);
        }

        /// <summary>
        /// Called when the current rack state changes
        /// </summary>
        /// <param name="oldState"></param>
        void OnRackCurrentStateChanged(State oldState)
        {
            _rackState = _rack?.CurrentState?.Name;

            OnUpdateDisplay();

            // Only record as a song modification when not nested within a rack
            if (!IsNested)
                OnModified(false, ModifySource.RackHostRackState);
        }


        /// <summary>
        /// Gets a bool indicating if the current state of the rack is modified
        /// </summary>
        public bool IsRackModified
        {
            get
            {
                // Only a linked rack reports modified. An embedded rack's changes are saved with
                // the song.
                return _rack == null ? false : !IsEmbedded && _rack.Modified;
            }
        }

        void OnRackModifiedChanged()
        {
            OnUpdateDisplay();
        }

        #endregion

        #region Open/Close

        public override void Open()
        {
            // Preemptive loading...
            LoadRack();

            // Embedded rack or nested rack in current song...
            if (IsEmbedded || !IsNested && ((Song)Owner).IsCurrent)
                MakePrimary(true);

            // Standard open
            base.Open();
        }

        public override void WillClose()
        {
            if (_primary)
                MakePrimary(false);
        }

        public override void Close()
        {
            base.Close();

            // Track
            ObvolioApp.Instance.FireRackReplaced(_rack, null);

            // Unload rack (if not nested)
            UnloadRack();

        }

        #endregion

        #region Audio and MIDI port resolution

        List<MidiMuxer> _activityMuxers = new List<MidiMuxer>();

        public MidiActivityLevel ReadMidiInActivity()
        {
            if (_rack == null)
                return MidiActivityLevel.None;

            MidiActivityLevel level = MidiActivityLevel.None;
            // Keeps the highest activity level across all input ports.
            for (int i = _activityMuxers.Count - 1; i >= 0; i--)
            {
                // Get the port gate's recording activity, remember the highest one...
                MidiActivityLevel portLevel = _activityMuxers[i].ReadActivity();
                if (portLevel > level)
                    level = portLevel;
            }

            return level;
        }

        public MidiActivityLevel ReadMidiOutActivity()
        {
            if (_rack == null)
                return MidiActivityLevel.None;

            MidiActivityLevel level = _rack.ReadMidiOutActivityLevel();
            MidiActivityLevel internalLevel = _rack.ReadMidiInternalActivity();

            // Reports the higher of the rack's external output and its internal MIDI activity.
            if (internalLevel > level)
                return internalLevel;

            return level;
        }


        // Audio levels
        public IAudioPeaks AudioPeaks
        {
            get
            {
                return _rack == null ? null : _rack.OutputPorts.AudioPeaks;
            }
        }

        public override void OnRouteOperationWillStart()
        {
            base.OnRouteOperationWillStart();

            _rackStarted = false;
            _rackStopped = false;

            // Only while routes stay connected, this handles a run-mode change. A host leaving
            // Connected is stopped, and a host in Connected is started.
            if (RoutesConnected)
            {
                // We're being disconnected...
                if (_rack != null && _runMode != RunMode.Connected)
                {
                    // Stop the rack...
                    StopRack();
                }

                if (_rack != null && _runMode == RunMode.Connected)
                {
                    // Start the rack...
                    StartRack();
                }
            }
        }

        public override void OnRoutesWillConnect()
        {
            base.OnRoutesWillConnect();
            if (_rack != null && _runMode == RunMode.Connected)
            {
                // Start the rack...
                StartRack();
            }
        }

        public override void OnRoutesWillDisconnect()
        {
            base.OnRoutesWillDisconnect();
            // Stop the rack...
            StopRack();
        }

        /// <summary>
        /// Called at the end of a route operation
        /// </summary>
        public override void OnRouteOperationDidFinish()
        {
            // Gates join the rack's ports and input mixers attach only here, once the whole route
            // operation is done.
            if (_rackStarted)
            {
                // Once all is connected, connect the MIDI-in gates to their MIDI ports...
                _portInGates.Values.ForEach(x => x.FinishConnectToRack());
                _portOutGates.Values.ForEach(x => x.FinishConnectToRack());

                // ... and fire up the port mixers
                _audioInMixers.Values.ForEach(x => x.FinishStart());

            }
            if (_rackStopped)
            {
                // and port mixers...
                _audioInMixers.Values.ForEach(x => x.Dispose());

                _activityMuxers.Clear();
            }

            base.OnRouteOperationDidFinish();
        }

        Dictionary<RackAudioPort, AudioInPortMixer> _audioInMixers = new Dictionary<RackAudioPort, AudioInPortMixer>();

        public override IAudioSource GetAudioSource(string name)
        {
            // Cannot connect to internal audio source when nested
            if (IsNested)
                return null;

            // Look for output port
            if (_rack != null)
            {
                var port = _rack.AudioPorts.FirstOrDefault(x => !x.IsInput && x.Name == name);
                if (port != null)
                {
                    return port.AudioSource;
                }
            }

            return base.GetAudioSource(name);
        }

        public override AudioMixer GetAudioTarget(string name)
        {
            if (_rack != null)
            {
                var port = _rack.AudioPorts.FirstOrDefault(x => x.IsInput && x.Name == name);
                if (port != null)
                {
                    // An input target exists only while the rack is started, because mixers are
                    // created in StartRack.
                    if (_audioInMixers.ContainsKey(port))
                    {
                        return _audioInMixers[port].Mixer;
                    }
                }
            }

            return base.GetAudioTarget(name);
        }


        public override IEnumerable<string> GetAudioSources(bool viewFiltered)
        {
            if (_rack != null && !IsNested)
            {
                return _rack.AudioPorts.Where(x => !x.IsInput).Select(x => x.Name);
            }

            return base.GetAudioSources(viewFiltered);
        }

        public override IEnumerable<string> GetAudioTargets(bool viewFiltered)
        {
            if (_rack != null)
            {
                return _rack.AudioPorts.Where(x => x.IsInput).Select(x => x.Name);
            }

            return base.GetAudioTargets(viewFiltered);
        }



        public override string ResolveAudioSource(string name)
        {
            if (_rack != null)
            {
                RackAudioPort port = RackPort.FilterPortsByNames(_rack.AudioPorts, name).FirstOrDefault(x => !x.IsInput);
                if (port != null)
                    return port.Name;
            }

            return base.ResolveAudioSource(name);
        }

        public override string ResolveAudioTarget(string name)
        {
            if (_rack != null)
            {
                RackAudioPort port = RackPort.FilterPortsByNames(_rack.AudioPorts, name).FirstOrDefault(x => x.IsInput);
                if (port != null)
                    return port.Name;
            }

            return base.ResolveAudioTarget(name);
        }
        #endregion

        #region MIDI Port Resolution

        Dictionary<RackMidiPort, MidiInPortGate> _portInGates = new Dictionary<RackMidiPort, MidiInPortGate>();
        Dictionary<RackMidiPort, MidiOutPortGate> _portOutGates = new Dictionary<RackMidiPort, MidiOutPortGate>();


        public override MidiRouter GetMidiSource(string name)
        {
            // Can't connect to objects nested within racks
            if (IsNested)
                return null;

            if (_rack != null)
            {
                var port = _rack.MidiPorts.FirstOrDefault(x => !x.IsInput && x.Name == name);
                if (port != null)
                {
                    // Output routers exist from attach time, so routing can find them before
                    // start.
                    if (_portOutGates.ContainsKey(port))
                    {
                        return _portOutGates[port].Router;
                    }
                }
            }

            return base.GetMidiSource(name);
        }

        public override MidiControllerHook GetMidiSourceControllerHook(string name)
        {
            // Can't connect to objects nested within racks
            if (IsNested)
                return null;

            // Look for MIDI port
            if (_rack != null)
            {
                var port = _rack.MidiPorts.FirstOrDefault(x => !x.IsInput && x.Name == name);
                if (port != null)
                {
                    if (_portOutGates.ContainsKey(port))
                    {
                        return _portOutGates[port].MidiControllerHook;
                    }
                }
            }

            return base.GetMidiSourceControllerHook(name);
        }


        public override MidiMuxer GetMidiTarget(string name)
        {
            // Look for input port
            if (_rack != null)
            {
                var port = _rack.MidiPorts.FirstOrDefault(x => x.IsInput && x.Name == name);
                if (port != null)
                {
                    if (_portInGates.ContainsKey(port))
                    {
                        return _portInGates[port].Muxer;
                    }
                }
            }

            return base.GetMidiTarget(name);
        }

        public override IEnumerable<string> GetMidiSources(bool viewFiltered)
        {
            if (_rack != null && !IsNested)
            {
                return _rack.MidiPorts.Where(x => !x.IsInput).Select(x => x.Name);
            }

            return base.GetMidiSources(viewFiltered);
        }


        public override IEnumerable<string> GetMidiTargets(bool viewFiltered)
        {
            if (_rack != null)
            {
                return _rack.MidiPorts.Where(x => x.IsInput).Select(x => x.Name);
            }

            return base.GetMidiTargets(viewFiltered);
        }

        public override string ResolveMidiSource(string name)
        {
            // Never connect to an embedded rack
            if (IsNested)
                return null;

            if (_rack != null)
            {
                RackMidiPort port = RackPort.FilterPortsByNames(_rack.MidiPorts, name).FirstOrDefault(x => !x.IsInput);
                if (port != null)
                    return port.Name;
            }

            return base.ResolveMidiSource(name);
        }

        public override string ResolveMidiTarget(string name)
        {
            if (_rack != null)
            {
                RackMidiPort port = RackPort.FilterPortsByNames(_rack.MidiPorts, name).FirstOrDefault(x => x.IsInput);
                if (port != null)
                    return port.Name;
            }

            return base.ResolveMidiTarget(name);
        }

        #endregion

        #region Statemanager interface

        string IStateManagerSite<SavedState>.ObjectKindName
        {
            get { return "RackHost"; }
        }

        SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
        {
            // Nested rack host don't have associated state
            if (IsNested)
                return null;

            // Build the state, setting all possible behaviour
            var state = new SavedState()
            {
                RunMode = RunMode,
                SelectedState = RackState,
                ResetRackState = ResetRackState,
                OutputGain = Gain,
                Color = Color,
                UserNotes = UserNotes,
                Solo = Solo,
                SoloControl = SoloControl
            };

            // Exported state is written only when its behaviour is stored. The primary host
            // captures it live from the rack, and any other host returns the copy it saved when it
            // stopped being primary.
            if (_stateManager.GetBehaviour(Behaviour.ExportedState))
            {
                if (_rack != null && _rack.PrimaryHost == this)
                {
                    state.ExportedState = _rack.CaptureExternalState();
                }
                else
                {
                    state.ExportedState = _exportedRackState;
                }
            }

            return state;
        }

        SavedState IStateManagerSite<SavedState>.CreateMissingState()
        {
            // SavedBehaviour 0 marks this placeholder as holding none of the behaviours.
            return new SavedState()
            {
                SavedBehaviour = 0,
            };
        }

        void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
        {
            // Nested rack hosts don't have state associated with them
            if (IsNested)
                return;

            // Get the internal run mode...
            RunMode internalRunMode = RunMode;
            // Starts from the current effective RunMode, so when ProcessingMode is not in the set,
            // the RunMode setter below sees an unchanged value and returns early unless the host
            // is failed.
            if (behaviours.Contains(Behaviour.ProcessingMode))
            {
                internalRunMode = state.RunMode;
            }

            // Restore solo flag part way through the state load so it ends up
            // before any changes made by mode processing
            if (behaviours.Contains(Behaviour.Solo))
            {
                _solo = state.Solo;
            }

            if (behaviours.Contains(Behaviour.SoloControl))
            {
                _soloControl = state.SoloControl;
            }

            // If the final mode will be loaded, force an early load
            if (internalRunMode == RunMode.Loaded)
            {
                RunMode = internalRunMode;
            }

            // Both stay null unless their behaviour is in the set. Passing null to
            // SetExternalState and LoadStateDirect is then how a reset-only load is applied.
            State internalState = null;
            ExternalState externalState = null;

            if (behaviours.Contains(Behaviour.SelectedState))
            {
                _rackState = state.SelectedState;
                _resetRackState = state.ResetRackState;
                OnUpdateDisplay();

                // Find the internal state for this preset
                internalState = _rack != null ? _rack.FindState(state.SelectedState) : null;
            }

            if (behaviours.Contains(Behaviour.ExportedState))
            {
                _exportedRackState = state.ExportedState;
                externalState = state.ExportedState;
            }

            // Reload internal state (if selected) and export
            if (_rack != null && _rack.SongControlled)
            {
                // Reapply the state (but only if the preset is in the loaded song, anything else will
                // fall back to bad defaults, perhaps we should revert to global default, but for now, 
                // leave prior setting in place...)
                if (internalState != null || externalState != null || _resetRackState)
                {
                    // Set the external state
                    _rack.SetExternalState(externalState);

                    // Switch (and reload) internal state to chosen one...
                    _rack.LoadStateDirect(internalState, LoadStateFlags.AutoSave | LoadStateFlags.LoadExternal | LoadStateFlags.LoadInternal | (_resetRackState ? LoadStateFlags.NoResetState : 0) | LoadStateFlags.SuspendListeners);
                }
            }

            // Otherwise set the rack's run mode now
            if (internalRunMode != RunMode.Loaded)
            {
                RunMode = internalRunMode;
            }

            if (behaviours.Contains(Behaviour.Gain))
            {
                Gain = state.OutputGain;
            }

            // Set the user notes as well....
            if (behaviours.Contains(Behaviour.UserNotes))
            {
                UserNotes = state.UserNotes;
            }

            // Set the colour
            if (behaviours.Contains(Behaviour.SlotColor))
            {
                Color = state.Color;
            }
        }

        void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState stateExternal, StateBehaviourSet behaviours)
        {
            // Each behaviour bit copies only its own field from the external state into the
            // internal one. A null external ExportedState clears the internal one and does not
            // keep it.
            if (behaviours.Contains(Behaviour.ExportedState))
            {
                if (stateExternal.ExportedState != null)
                {
                    // Clone the entire exported state
                    // Note: Clone overwrites a lot of the rack host's state and could have unwanted impacts
                    // Currently it only cares about trigger (and maybe global) data from the song, so this shouldn't have 
                    // any unwanted side effects but if additioanl state is added in the future, this will need to be
                    // altered to selectively copy
                    stateInternal.ExportedState = Json.Clone(stateExternal.ExportedState);
                }
                else
                {
                    stateInternal.ExportedState = null;
                }
            }

            if (behaviours.Contains(Behaviour.ProcessingMode))
                stateInternal.RunMode = stateExternal.RunMode;

            if (behaviours.Contains(Behaviour.SelectedState))
                stateInternal.SelectedState = stateExternal.SelectedState;

            if (behaviours.Contains(Behaviour.Gain))
                stateInternal.OutputGain = stateExternal.OutputGain;

            if (behaviours.Contains(Behaviour.UserNotes))
                stateInternal.UserNotes = stateExternal.UserNotes;

            if (behaviours.Contains(Behaviour.SlotColor))
                stateInternal.Color = stateExternal.Color;

            if (behaviours.Contains(Behaviour.SoloControl))
                stateInternal.SoloControl = stateExternal.SoloControl;

            if (behaviours.Contains(Behaviour.Solo))
                stateInternal.Solo = stateExternal.Solo;
        }

        void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
        {
            // State manager changes are reported against the owner.
            Owner.SetModified(notifyParentSong, ModifySource.RackHostStateManager);
        }

        #endregion

        #region IObjectWithState Implementation

        string IObjectWithState.ObjectKindDisplayName
        {
            get { return Translation.T("Rack"); }
        }

        /// <summary>
        /// Gets a unique string identifying this object
        /// </summary>
        public string id
        {
            get
            {
                // UniqueID makes this id stable when the host is renamed. The binding Name below
                // uses the display name.
                return string.Format("rackhost.{0}", UniqueID);
            }
        }

        IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours()
        {
            if (!IsNested)
            {
                yield return new StateBehaviour(Behaviour.ProcessingMode, Translation.T("Processing Mode"));
                yield return new StateBehaviour(Behaviour.Solo, Translation.T("Solo"));
                yield return new StateBehaviour(Behaviour.SoloControl, Translation.T("Solo Control"));

                if (_rack != null && _rack.SongControlled)
                {
                    yield return new StateBehaviour(Behaviour.SelectedState, Translation.T("Selected Rack State"));
                    yield return new StateBehaviour(Behaviour.ExportedState, Translation.T("Exported State"));
                    yield return new StateBehaviour(Behaviour.Gain, Translation.T("Output Gain"));
                }

                yield return new StateBehaviour(Behaviour.UserNotes, Translation.T("Comments"));
                yield return new StateBehaviour(Behaviour.SlotColor, Translation.T("Color"));
            }
        }

        IStateManager IObjectWithState.StateManager
        {
            get { return _stateManager; }
        }

        RackBase IObjectWithState.RackBase
        {
            get { return Owner as RackBase; }
        }

        #endregion

        #region IBlockable Implementation

        IEnumerable<Obvolio.Core.IBlockable> Blockables
        {
            get
            {
                // Blocking covers every MIDI in and out gate this host owns. Audio is not covered.
                return _portInGates.Values.Select(x => x.Gate).Concat(_portOutGates.Values.Select(x => x.Gate));
            }
        }

        void IBlockable.BlockAndNotify(Action callback)
        {
            Blockables.BlockAndNotify(callback);
        }

        void IBlockable.BlockAndRelease()
        {
            Blockables.BlockAndRelease();
        }

        void IBlockable.CancelBlock()
        {
            Blockables.CancelBlock();
        }

        #endregion

        #region Route trace

        /// <summary>
        /// Checks if this host can route to a given host either directly or through a nested rack
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        public bool DoesRouteTo(RackHost host)
        {
            // Check directly self
            if (host == this)
                return true;

            // Can't check if rack not loaded
            if (_rack == null)
                return false;

            // Forward onto rack
            return _rack.DoesRouteTo(host);
        }

        /// <summary>
        /// Checks if this host can route to the given rack either directly or through 
        /// a nested sub-rack
        /// </summary>
        /// <param name="rack"></param>
        /// <returns></returns>
        public bool DoesRouteTo(Rack rack)
        {
            // Check directly self
            if (rack == _rack)
                return true;

            // Can't check if rack not loaded
            if (_rack == null)
                return false;

            // Forward onto rack
            return _rack.DoesRouteTo(rack);
        }


        #endregion

        #region IBindingClass Implementation


        string IBindingClass.Name
        {
            get { return string.Format("rackhost.{0}", Name); }
        }

        string IBindingClass.DisplayName
        {
            get { return Name; }
        }

        IEnumerable<string> IBindingClass.AliasNames
        {
            get { yield break; }
        }

        bool IBindingClass.IsSource
        {
            get
            {
                // This can act as a binding source only in editions with ExtendedRackSet. It is
                // always a target.
                return Edition.Has(Feature.ExtendedRackSet);
            }
        }

        bool IBindingClass.IsTarget
        {
            get { return true; }
        }

        #endregion


        #region IGenericBindableObject Implementation

        public int PresetCount
        {
            get
            {
                // Nothing if not loaded
                if (_rack == null)
                    return 0;

                // Return the count of presets...
                return _rack.States.Count;
            }
        }

        public int SelectedPreset
        {
            get
            {
                // Nothing if not loaded...
                if (_rack == null)
                {
                    return 0;
                }

                // Get the selected preset index...
                return _rack.States.IndexOf(_rack.CurrentState);
            }
            set
            {
                // Ignore invalid
                if (value < 0 || value >= PresetCount)
                    return;

                // Trigger state change
                _rack.LoadStateDirect(
                    _rack.States[value],
                    LoadStateFlags.AutoSave | LoadStateFlags.LoadExternal | LoadStateFlags.LoadInternal | (_resetRackState ? LoadStateFlags.NoResetState : 0) | LoadStateFlags.SuspendListeners);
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
            get { return RackState; }
        }

        float IGenericBindableObject.WetDryBalance
        {
            get { return 0; }
            set { }
        }

        float IGenericBindableObject.PanPosition
        {
            get { return 0; }
            set { }
        }

        float IGenericBindableObject.FadePosition
        {
            get { return 0; }
            set { }
        }

        float IGenericBindableObject.Speed
        {
            get { return 1; }
            set { }
        }

        #endregion

        #region Binding Instances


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

        RackHostInstanceBinding _binding;

        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            // One binding instance is created on first use and reused for every set of indices.
            if (_binding == null)
            {
                _binding = new RackHostInstanceBinding(this);
            }

            return _binding;
        }

        #endregion


        #region IJsonLoaded Members

        void IJsonLoaded.OnJsonLoaded(IJsonReader r)
        {
            // Make sure embedded rack has display name set...
            if (EmbeddedRack != null)
            {
                EmbeddedRack.DisplayName = Name;
            }

            // Convert Triggers
            if (_exportedRackState != null)
            {
                _exportedRackState.ConvertTriggers();
            }
        }

        #endregion

        public bool Solo
        {
            get
            {
                return _solo;
            }
            set
            {
                // The solo change is wrapped in an owner update, so routing sees it once.
                Owner.StartUpdate("solo");
                _solo = value;
                Owner.EndUpdate();
                // The first argument passes whether solo is handled as an external state
                // behaviour.
                OnModified(_stateManager.GetExternalBehaviour(Behaviour.Solo), ModifySource.PluginSolo);
            }
        }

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

        #region Editor

        public void OpenEditor()
        {
            if (_rack != null)
            {
                _rack.OpenEditor();
            }
        }

        #endregion

        #region IObjectWithObjects

        IEnumerable<object> IObjectWithObjects.GetObjects()
        {
            if (_rack == null)
                yield break;

            foreach (var i in _rack.MidiPorts)
                yield return i;

            foreach (var i in _rack.AudioPorts)
                yield return i;
        }

        #endregion

        /// <summary>
        /// The saved state of a rack host
        /// </summary>
        public class SavedState : StateBase, IJsonLoaded
        {
            [JsonAttribute("runMode")]
            public RunMode RunMode;

            [JsonAttribute("selectedState")]
            public string SelectedState;

            [JsonAttribute("resetRackState")]
            public bool ResetRackState;

            [JsonAttribute("outputGain")]
            public float OutputGain;

            [JsonAttribute("exportedState")]
            public ExternalState ExportedState;

            [JsonAttribute("userNotes")]
            public string UserNotes;

            [JsonAttribute("slotColor")]
            public BasicColor Color;

            [JsonAttribute("solo")]
            public bool Solo;

            [JsonAttribute("soloControl")]
            public bool SoloControl;

            void IJsonLoaded.OnJsonLoaded(IJsonReader r)
            {
                // Convert Triggers
                if (ExportedState != null)
                {
                    ExportedState.ConvertTriggers();
                }
            }
        }

        public class Behaviour
        {
            public const int ProcessingMode = 0x0001;
            public const int SelectedState = 0x0002;
            public const int Gain = 0x0004;
            public const int ExportedState = 0x0008;
            public const int UserNotes = 0x0010;
            public const int SlotColor = 0x0020;
            /// <summary>
            /// 0x0040 is skipped. Keep these values fixed, because they are the bits persisted in
            /// saved behaviour sets.
            /// </summary>
            public const int SoloControl = 0x0080;
            public const int Solo = 0x0100;
            public const int Implemented = 0x01FF;
            /// <summary>
            /// Default stores processing mode, selected state and exported state. Implemented
            /// (0x01FF) covers every bit up to Solo, which includes the unnamed 0x0040 bit.
            /// </summary>
            public const int Default = ProcessingMode | SelectedState | ExportedState;
        }
	}
}
