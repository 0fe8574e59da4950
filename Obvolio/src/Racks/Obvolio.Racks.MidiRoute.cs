/*
 * Holds a MIDI route's editable settings and turns them into core router entries that carry MIDI
 * from a source router, through a shared MidiFilter, into a target muxer. Property setters store
 * each value and push it straight into _route, which after Connect is the live connection's entry,
 * so edits take effect while routing. Connect retires the previous active connection onto a clone
 * of the filter before wiring up a new one. Retired connections stay in _connections until their
 * deferred Disconnect runs. A StateManager snapshots and restores settings per state through
 * SaveState, LoadState and MergeStates, gated by the Behaviour flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Racks
{
	// Encapsulates a route between two objects.
	// UI bound properties (eg: SourceChannelMask) are set as soon
	// as the user adjusts a control.  These properties are then
	// copied into a Obvolio.Core.MidiRouterEntry object when the user
	// press OK on the route editor dialog.  The Obvolio.Core.MidiRouterEntry
	// class implements the actually filtering.
	public partial class MidiRoute : Obvolio.Racks.Route, IObjectWithMidiFilter, IObjectWithDescription, IObjectWithMidiMonitor, 
		IObjectWithState, IObjectWithBasicColor, IStateManagerSite<MidiRoute.SavedState>, Topten.JsonKit.IJsonLoaded
	{
		/// <summary>
		/// Entry the property setters write into. It starts as a standalone entry; Connect points
		/// it at the new connection's entry so edits reach live routing, and LoadState swaps it for
		/// a while.
		/// </summary>
		Obvolio.Core.MidiRouterEntry _route;
		/// <summary>
		/// Every connection not yet disconnected: the active one plus retired ones still waiting
		/// for their source entry to drain or their target to stop. Connection.Disconnect removes
		/// items from this list.
		/// </summary>
		List<Connection> _connections;
		/// <summary>
		/// Connection currently using the main _midiFilter. It is null before the first Connect and
		/// after that connection is disconnected or its target stops.
		/// </summary>
		Connection _activeConnection;
		/// <summary>
		/// Defaults to 0xffff, which sets the 16 low bits.
		/// </summary>
		uint _sourceChannelMask;

		/// <summary>
		/// Read from JSON straight into the field, so loading bypasses the setter; OnJsonLoaded
		/// recomputes the router value afterwards.
		/// </summary>
		[Json("enableSourceProgramNumber")]
		bool _enableSourceProgramNumber;

		[Json("sourceProgramNumber")]
		int _sourceProgramNumber;

		int _keyRangeMin;
		int _keyRangeMax;
		int _transpose;
		Obvolio.Core.Curve _velocityCurve;

		[Json("ignoreSharedTranspose")]
		bool _ignoreSharedTranspose;

		[Json("showKeyRange")]
		bool _showKeyRange;

		[Json("keyRangeColor")]
		BasicColor _keyRangeColor;

		/// <summary>
		/// While set, its ValueChanged event recomputes this route's FinalTranspose.
		/// </summary>
		SharedTranspose _sharedTranspose;
		int _targetChannel;

		/// <summary>
		/// Loaded into the field directly, like the program settings; OnJsonLoaded applies it
		/// through UpdateConditionCC.
		/// </summary>
		[Json("enableConditionCC")]
		bool _enableConditionCC;

		[Json("conditionCC")]
		int _conditionCC;

		Obvolio.Core.ComparisonOperator _conditionOperator;
		int _conditionValue;
		bool _notesOnly;

		/// <summary>
		/// Main filter handed to each new connection. A retiring connection moves onto a clone, so
		/// this same instance can serve the next connection.
		/// </summary>
		[Json("midiFilter", KeepInstance = true)]
		Obvolio.Core.MidiFilter _midiFilter;

		/// <summary>
		/// Kept so that connections made later get the same output monitor; a null callback means
		/// output monitoring is off.
		/// </summary>
		Action<Obvolio.Core.MidiEvent> _outputMonitorCallback;
		int _outputMonitorProbePoint;

		[Json("stateManager", KeepInstance = true)]
		StateManager<SavedState> _stateManager;

		/// <summary>
		/// Monitor that taps the active source router's input for binding learn; it is driven by
		/// the Monitor event.
		/// </summary>
		Obvolio.Core.MidiMonitor _learnMonitor;

		/// <summary>
		/// Defaults are written to fields directly, so no change notifications fire during
		/// construction. Only the velocity curve is put into _route here; the other settings reach
		/// a live entry through createNewCoreRoute in Connect.
		/// </summary>
		public MidiRoute()
		{
			_route = new Obvolio.Core.MidiRouterEntry();
			_connections = new List<Connection>();
			_sourceChannelMask = 0xffff;
			_targetChannel = -1;
			_sourceProgramNumber = 0x808000;
			_keyRangeMax = 127;
			_velocityCurve = new Obvolio.Core.Curve();
			_keyRangeColor = unchecked((BasicColor)0xFFFFFFFF);
			_conditionOperator = Obvolio.Core.ComparisonOperator.Equal;
			_conditionValue = 64;

			_midiFilter = new Obvolio.Core.MidiFilter() { DebugName="MIDI Route Main Filter" };
			// Edits made inside the filter mark this route as modified.
			_midiFilter.Modified = OnModified;

			_stateManager = new StateManager<SavedState>(this, Behaviour.Default, Behaviour.Implemented);

			_velocityCurve = new Obvolio.Core.Curve();
			_route.VelocityCurve = _velocityCurve;
		}

		/// <summary>
		/// Create a new CoreRoute based on current settings
		/// </summary>
		Obvolio.Core.MidiRouterEntry createNewCoreRoute()
		{
			// The channel mask and target channel are always copied. The rest are copied only when
			// the edition has MidiProcessing; otherwise the entry keeps its own defaults.
			var r = new Obvolio.Core.MidiRouterEntry();
			r.SourceChannelMask = this.SourceChannelMask;
			r.TargetChannel = TargetChannel;

			if (Edition.Has(Feature.MidiProcessing))
			{
				// -1 switches the program check off. For example, enabled with program 5 gives 5,
				// while disabled gives -1 whatever number is stored.
				r.SourceProgramNumber = _enableSourceProgramNumber ? this.SourceProgramNumber : -1;
				r.KeyRangeMin = this.KeyRangeMin;
				r.KeyRangeMax = this.KeyRangeMax;
				// Includes any shared transpose; see FinalTranspose.
				r.Transpose = this.FinalTranspose;
				r.VelocityCurve = this.VelocityCurve;
				r.ConditionCC = _enableConditionCC ? _conditionCC : -1;
				r.ConditionOperator = this.ConditionOperator;
				r.ConditionValue = this.ConditionValue;
				r.NotesOnly = this.NotesOnly;
			}

			return r;
		}

		// Called when an object we're connected to is renamed
		public override bool ObjectRenamed(RoutableObjectKind kind, string oldName, string newName)
		{
			// Returns true if the base route or any saved state referred to the old name.
			bool modified = base.ObjectRenamed(kind, oldName, newName);

			foreach (var s in _stateManager.SavedStates)
			{
				// Only states that point at this kind and this old name are rewritten, so a
				// same-named object of another kind is left alone.
				if (s.TargetKind == kind && s.TargetName==oldName)
				{
					s.TargetName = newName;
					modified = true;
				}
			}

			return modified;
		}

		public override void AllSoundsOff()
		{
			base.AllSoundsOff();

			// Covers retired connections that are still draining, not only the active one.
			for (int i = _connections.Count - 1; i >= 0; i--)
			{
				if (_connections[i].midiRoute!=null)
					_connections[i].midiRoute.AllSoundsOff();
			}
		}

		protected override void OnAttached()
		{
			base.OnAttached();
		}

		protected override void OnDetached()
		{
			base.OnDetached();
		}

		public override void Connect(string sourcePort, RoutableObject o, string port)
		{
			if (Edition.Has(Feature.SharedTranspose))
			{
				// Attaches to the app-wide shared transpose; the SharedTranspose setter subscribes
				// to it and recomputes FinalTranspose.
				this.SharedTranspose = ObvolioApp.Instance.SharedTranspose;
			}

			// The learn monitor is detached during the switch. Reassigning it further down rebinds
			// it to the new connection's source router.
			var monitor = LearnMonitor;
			LearnMonitor = null;

			// Source router for the port; its Group is given to the filter below when no
			// connection is active.
			var source = Owner.GetMidiSource(sourcePort);

			// != null if we need to switch to a new group
			if (_activeConnection != null)
			{
				// Deactivate moves the old connection onto a clone of the filter and takes
				// _midiFilter out of the old target. _midiFilter is then free for the new
				// connection, and its group is left as it was.
				_activeConnection.Deactivate();
				_activeConnection = null;
			}
			else
			{
				// First connection, so the filter takes the source router's group.
				_midiFilter.Group = source.Group;
				_midiFilter.DebugName = "MIDI Route";
			}

			// targetMuxer may be null; Activate and Disconnect skip it in that case.
			_activeConnection = new Connection()
			{
				owner = this,
				sourcePort = sourcePort,
				targetObject = o,
				targetPort = port,
				midiRoute = createNewCoreRoute(),
				midiFilter = this._midiFilter,
				outputMidiMonitor = null,
				sourceRouter = source,
				targetMuxer = o.GetMidiTarget(port),
			};

			// Activate adds the entry to the source router and the filter to the target muxer, and
			// hooks the target's stop events.
			_activeConnection.Activate();

			// If has an output monitor, connect it
			if (_outputMonitorCallback != null)
			{
				// Re-attaches output monitoring that was started before this connection existed.
				_activeConnection.ConnectOutputMonitor(_outputMonitorProbePoint, _outputMonitorCallback);
			}

			// So that the route editor can sync new connections
			_route = _activeConnection.midiRoute;

			// Stays in the list until Connection.Disconnect removes it.
			_connections.Add(_activeConnection);

			LearnMonitor = monitor;

			// Notify
			base.Connect(sourcePort, o, port);
		}

		public override void StartDisconnect(string sourcePort, RoutableObject o, string port)
		{
			// Walks backwards so the indexes stay valid if a connection removes itself from
			// _connections during Deactivate.
			for (int i = _connections.Count - 1; i >= 0; i--)
			{
				var conn = _connections[i];
				if (conn.sourcePort == sourcePort && conn.targetObject == o && conn.targetPort == port)
				{
					// Deactivate only retires the connection; Disconnect runs later from the
					// entry's BlockAndNotify callback.
					conn.Deactivate();
					// Clears the main filter's group; the retired connection keeps its own clone,
					// which still has the old group.
					_midiFilter.Group = null;

					if (conn == _activeConnection)
					{
						_activeConnection = null;
					}
				}
			}

			base.StartDisconnect(sourcePort, o, port);
		}

		public override void FinishDisconnect(string sourcePort, RoutableObject o, string port)
		{
			base.FinishDisconnect(sourcePort, o, port);
		}

		/// <summary>
		/// A connection calls this after it has already disconnected because its target stopped, so
		/// only the active reference needs clearing.
		/// </summary>
		void OnTargetDidStop(Connection conn)
		{
			if (conn == _activeConnection)
			{
				_activeConnection = null;
			}
		}

		// Controls changed
		public event System.Action ControlsChanged;
		/// <summary>
		/// Every setter for a routing setting goes through here: listeners are told first, then the
		/// route is marked modified.
		/// </summary>
		void OnControlsChanged()
		{
			ControlsChanged?.Invoke();
			OnModified();
		}

		public void FireControlsChanged() => OnControlsChanged();

		// Properties
		[Json("sourceChannelMask")]
		public uint SourceChannelMask
		{
			get { return _sourceChannelMask; }
			set
			{
				_sourceChannelMask = value;
				// Written to _route without the edition check, unlike the key range and program
				// settings.
				_route.SourceChannelMask = value;
				OnControlsChanged();
			}
		}

		/// <summary>
		/// Recomputed from both fields, so either setter gives the same result; the router gets -1
		/// when the check is disabled.
		/// </summary>
		void UpdateSourceProgramNumber()
		{
			if (Edition.Has(Feature.MidiProcessing))
			{
				_route.SourceProgramNumber = _enableSourceProgramNumber ? _sourceProgramNumber : -1;
			}
			OnControlsChanged();
		}
		public bool EnableSourceProgramNumber
		{ 
			get
			{
				return _enableSourceProgramNumber;
			}
			set
			{
				_enableSourceProgramNumber = value;
				UpdateSourceProgramNumber();
			}
		}
		public int SourceProgramNumber
		{ 
			get
			{
				return _sourceProgramNumber;
			}
			set
			{
				_sourceProgramNumber = value;
				UpdateSourceProgramNumber();
			}
		}

		/// <summary>
		/// Tells the owning rack that its displayed key ranges may have changed; skipped while the
		/// route or its owner is not attached.
		/// </summary>
		void OnKeyRangesChanged()
		{
			if (Owner!=null && Owner.Owner!=null)
				((RackBase)Owner.Owner).FireKeyRangesChanged();
		}

		protected override void OnTargetNameChanged()
		{
			base.OnTargetNameChanged();
			OnKeyRangesChanged();
		}

		/// <summary>
		/// Only the key range display is refreshed; base.OnEnabledChanged is not called here.
		/// </summary>
		protected override void OnEnabledChanged()
		{
			OnKeyRangesChanged();
		}

		[Json("keyRangeMin")]
		public int KeyRangeMin
		{
			get
			{
				return _keyRangeMin;
			}
			set
			{
				_keyRangeMin = value;
				// Without MidiProcessing the value is stored and saved but never reaches the
				// router entry.
				if (Edition.Has(Feature.MidiProcessing))
				{
					_route.KeyRangeMin = value;
				}
				OnControlsChanged();
				OnKeyRangesChanged();
			}
		}

		[Json("keyRangeMax")]
		public int KeyRangeMax
		{
			get
			{
				return _keyRangeMax;
			}
			set
			{
				_keyRangeMax = value;
				if (Edition.Has(Feature.MidiProcessing))
				{
					_route.KeyRangeMax = value;
				}
				OnControlsChanged();
				OnKeyRangesChanged();
			}
		}

		[Json("transpose")]
		public int Transpose
		{
			get
			{
				return _transpose;
			}

			set
			{
				// Stores the route's own offset; ApplyTransposeSettings then writes
				// FinalTranspose, which adds any shared transpose, into _route.
				_transpose = value;
				ApplyTransposeSettings();
				OnControlsChanged();
				OnKeyRangesChanged();
				_valueChangeSource.Fire((long)ID.Transpose);
			}
		}

		int FinalTranspose
		{
			get
			{
				// For example, an own transpose of 3 with a shared total of -12 gives -9. With
				// IgnoreSharedTranspose or no shared transpose the result is 3, and without
				// MidiProcessing it is always 0.
				if (Edition.Has(Feature.MidiProcessing))
				{ 
					// If shared transpose is disabled, return just this routes transpose
					if (_sharedTranspose == null || _ignoreSharedTranspose)
						return _transpose;

					// Otherwise total it with the shared transpose
					return _transpose + _sharedTranspose.TotalTranspose;
				}
				else
				{
					return 0;
				}
			}
		}


		[Json("velocityCurve")]
		public Obvolio.Core.Curve VelocityCurve
		{
			get
			{
				return _velocityCurve;
			}
			set
			{
				_velocityCurve = value;
				if (Edition.Has(Feature.MidiProcessing))
				{
					_route.VelocityCurve = value;
				}

				OnControlsChanged();
			}

		}


		/// <summary>
		/// Subscribed to SharedTranspose.ValueChanged, so shared changes reach _route without
		/// touching _transpose.
		/// </summary>
		void ApplyTransposeSettings()
		{
			_route.Transpose = this.FinalTranspose;
		}

		public bool IgnoreSharedTranspose
		{
			get => _ignoreSharedTranspose;

			set
			{
				_ignoreSharedTranspose = value;
				// Uses OnChanged rather than OnControlsChanged, so ControlsChanged is not raised
				// for this setting.
				OnChanged();
				ApplyTransposeSettings();
			}
		}

		public bool ShowKeyRange
		{
			get => _showKeyRange;

			set
			{
				_showKeyRange = value;
				// Display-only setting: the router entry is untouched, but the rack's key range
				// display is refreshed.
				OnChanged();
				OnKeyRangesChanged();
			}
		}

		public BasicColor KeyRangeColor
		{
			get => _keyRangeColor;

			set
			{
				_keyRangeColor = value;
				OnChanged();
				OnKeyRangesChanged();
			}
		}

		public string KeyRangeTitle => "blah";

		public SharedTranspose SharedTranspose
		{
			get => _sharedTranspose;

			set
			{
				// The guard stops ValueChanged from being subscribed twice to the same object.
				if (_sharedTranspose == value)
					return;

				if (_sharedTranspose != null)
				{
					// Unhooked before the swap, so the old shared transpose stops driving this
					// route. Setting null, as Connection.Disconnect does when the last connection
					// goes, falls back to the route's own transpose.
					_sharedTranspose.ValueChanged -= ApplyTransposeSettings;
				}

				_sharedTranspose = value;

				if (_sharedTranspose != null)
				{
					_sharedTranspose.ValueChanged += ApplyTransposeSettings;
				}
				ApplyTransposeSettings();
			}
		}

		[Json("targetChannel")]
		public int TargetChannel
		{
			get
			{
				return _targetChannel;
			}
			set
			{
				_targetChannel = value;
				_route.TargetChannel = value;
				OnControlsChanged();
			}
		}

		void UpdateConditionCC()
		{
			if (Edition.Has(Feature.MidiProcessing))
			{
				// -1 turns the condition off. For example, enabled with CC 7 writes 7, while
				// disabled writes -1.
				_route.ConditionCC = _enableConditionCC ? _conditionCC : -1;
			}
			OnControlsChanged();
		}

		public bool EnableConditionCC
		{
			get
			{
				return _enableConditionCC;
			}
			set
			{
				_enableConditionCC = value;
				UpdateConditionCC();
			}
		}
		public int ConditionCC
		{
			get
			{
				return _conditionCC;
			}
			set
			{
				_conditionCC = value;
				UpdateConditionCC();
			}
		}

		[Json("conditionOperator")]
		public Obvolio.Core.ComparisonOperator ConditionOperator
		{
			get
			{
				return _conditionOperator;
			}
			set
			{
				_conditionOperator = value;
				// Written to _route whatever the edition, though createNewCoreRoute copies the
				// operator, value and NotesOnly only with MidiProcessing.
				_route.ConditionOperator = value;
				OnControlsChanged();
			}
		}

		[Json("conditionValue")]
		public int ConditionValue
		{
			get
			{
				return _conditionValue;
			}
			set
			{
				_conditionValue = value;
				_route.ConditionValue = value;
				OnControlsChanged();
			}
		}

		[Json("notesOnly")]
		public bool NotesOnly
		{
			get
			{
				return _notesOnly;
			}
			set
			{
				_notesOnly = value;
				_route.NotesOnly = value;
				OnControlsChanged();
			}
		}

		public Obvolio.Core.MidiFilter MidiFilter => _midiFilter;

		public Obvolio.Core.MidiActivityLevel ReadInputActivity()
		{
			// Nothing is connected, so there is no input activity to report.
			if (_activeConnection == null) 
				return Obvolio.Core.MidiActivityLevel.None;

			return _activeConnection.midiRoute.ReadInputActivity();
		}

		/// <summary>
		/// Reads the main filter even when no connection is active.
		/// </summary>
		public Obvolio.Core.MidiActivityLevel ReadOutputActivity() => _midiFilter.ReadOutputActivity();

		public IEnumerable<string> EnumProbePointNames()
		{
			// Index 0 is the pre-filter tap and 1 the post-filter tap; ConnectOutputMonitor treats
			// any value other than 0 as post.
			yield return Translation.T("Pre MIDI Filter");
			yield return Translation.T("Post MIDI Filter");
		}

		public int DefaultProbePoint => 1;

		/// <summary>
		/// Stores the callback and probe point so that Connect attaches the monitor to later
		/// connections. It then attaches it to every current connection, retired ones included.
		/// </summary>
		void IObjectWithMidiMonitor.StartMonitoring(int probePoint, Action<Obvolio.Core.MidiEvent> callback)
		{
			_outputMonitorCallback = callback;
			_outputMonitorProbePoint = probePoint;

			foreach (var c in _connections)
			{
				c.ConnectOutputMonitor(probePoint, _outputMonitorCallback);
			}
		}

		void IObjectWithMidiMonitor.StopMonitoring(int probePoint)
		{
			// probePoint is not used. Clearing the callback stops Connect from attaching monitors
			// again.
			_outputMonitorCallback = null;
			foreach (var c in _connections)
			{
				c.DisconnectOutputMonitor();
			}
		}

		void Topten.JsonKit.IJsonLoaded.OnJsonLoaded(Topten.JsonKit.IJsonReader r)
		{
			// The program and condition fields were loaded straight into backing fields, so their
			// router values are recomputed here.
			UpdateSourceProgramNumber();
			UpdateConditionCC();

			// A stored bound of -1 is read as the full range, so -1 and -1 become 0 and 127 in the
			// fields; this step does not update _route.
			if (_keyRangeMin == -1)
				_keyRangeMin = 0;
			if (_keyRangeMax == -1)
				_keyRangeMax = 127;
		}

		/// <summary>
		/// Older files kept states and behaviours under these keys; the setters hand them to the
		/// state manager's Upgrade.
		/// </summary>
		[Topten.JsonKit.JsonAttribute("states", Deprecated = true)]
		Dictionary<long, SavedState> UpdatedSavedStates { set {  _stateManager.Upgrade(value); } }

		[Topten.JsonKit.JsonAttribute("stateBehaviour", Deprecated = true)]
		int UpdatedStateBehaviour { set { _stateManager.Upgrade(value); } }

		// State Manager Interface
		string IStateManagerSite<SavedState>.ObjectKindName => "MidiRoute";

		/// <summary>
		/// Captures every setting whatever behaviours holds; in this class the flags are applied
		/// only in LoadState and MergeStates. The curve is cloned so later edits don't alter the
		/// snapshot, and IgnoreSharedTranspose is not captured.
		/// </summary>
		SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
		{
			return new SavedState
			{
				SourcePort = this.SourcePort,
				TargetKind = this.TargetKind,
				TargetName = this.TargetName,
				TargetPort = this.TargetPort,
				Enabled = this.Enabled,
				SourceChannelMask = this.SourceChannelMask,
				EnableSourceProgramNumber = this.EnableSourceProgramNumber,
				SourceProgramNumber = this.SourceProgramNumber,
				KeyRangeMin = this.KeyRangeMin,
				KeyRangeMax = this.KeyRangeMax,
				ShowKeyRange = ShowKeyRange,
				KeyRangeColor = KeyRangeColor,
				Transpose = this.Transpose,
				TargetChannel = this.TargetChannel,
				EnableConditionCC = this.EnableConditionCC,
				ConditionCC = this.ConditionCC,
				ConditionOperator = this.ConditionOperator,
				ConditionValue = this.ConditionValue,
				UserNotes = this.UserNotes,
				VelocityCurve = this.VelocityCurve.Clone(),
				NotesOnly = this.NotesOnly,
			};

		}

		SavedState IStateManagerSite<SavedState>.CreateMissingState()
		{
			// State for one that is missing: it records only the Enabled behaviour, set to false.
			return new SavedState { SavedBehaviour = Behaviour.Enabled, Enabled = false };
		}

		void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
		{
			// Becomes true when this load changes the enabled state, the source port or the
			// target.
			bool changedRouting = false;

			if (behaviours.Contains(Behaviour.Enabled))
			{
				changedRouting |= (Enabled != state.Enabled);
				Enabled = state.Enabled;
			}

			if (behaviours.Contains(Behaviour.Source))
			{
				changedRouting = changedRouting || (SourcePort != state.SourcePort);
				SourcePort = state.SourcePort;
			}

			if (behaviours.Contains(Behaviour.Target))
			{
				changedRouting = changedRouting || (TargetKind != state.TargetKind || TargetName != state.TargetName || TargetPort != state.TargetPort);
				this.TargetKind = state.TargetKind;
				this.TargetName = state.TargetName;
				this.TargetPort = state.TargetPort;
			}

			// Save routing entry
			Obvolio.Core.MidiRouterEntry routeEntry = _route;

			// If the source/target has changed, create a new route entry
			if (changedRouting)
			{
				// Routing changed, so the setters below write into this throwaway entry instead of
				// the captured one, which keeps its previous settings.
				_route = new Obvolio.Core.MidiRouterEntry();
			}

			if (behaviours.Contains(Behaviour.SourceChannel))
			{
				SourceChannelMask = state.SourceChannelMask;
			}

			if (behaviours.Contains(Behaviour.SourceProgram))
			{ 
				// Enable is set before the number. Each setter recomputes the router value, so the
				// last call leaves the final combination.
				EnableSourceProgramNumber = state.EnableSourceProgramNumber;
				SourceProgramNumber = state.SourceProgramNumber;
			}

			if (behaviours.Contains(Behaviour.KeyRange))
			{
				KeyRangeMin = state.KeyRangeMin;
				KeyRangeMax = state.KeyRangeMax;
				NotesOnly = state.NotesOnly;
			}

			if (behaviours.Contains(Behaviour.KeyRangeDisplay))
			{
				ShowKeyRange = state.ShowKeyRange;
				KeyRangeColor = state.KeyRangeColor;
			}


			if (behaviours.Contains(Behaviour.Transpose))
			{
				Transpose = state.Transpose;
			}

			if (behaviours.Contains(Behaviour.VelocityCurve))
			{
				// Cloned so the saved state and the live route never share one curve object.
				VelocityCurve = state.VelocityCurve.Clone();
			}

			if (behaviours.Contains(Behaviour.TargetChannel))
			{
				TargetChannel = state.TargetChannel;
			}

			if (behaviours.Contains(Behaviour.Condition))
			{
				EnableConditionCC = state.EnableConditionCC;
				ConditionCC = state.ConditionCC;
				ConditionOperator = state.ConditionOperator;
				ConditionValue = state.ConditionValue;
			}

			if (behaviours.Contains(Behaviour.UserNotes))
			{
				UserNotes = state.UserNotes;
			}

			// Restores the captured entry; the throwaway entry from a routing change is dropped.
			_route = routeEntry;
		}

		/// <summary>
		/// Copies only the selected behaviour groups from the external state into the internal one;
		/// fields outside those groups keep their internal values.
		/// </summary>
		void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState stateExternal, StateBehaviourSet behaviours)
		{
			if (behaviours.Contains(Behaviour.Enabled))
			{
				stateInternal.Enabled = stateExternal.Enabled;
			}

			if (behaviours.Contains(Behaviour.Source))
			{
				stateInternal.SourcePort = stateExternal.SourcePort;
			}

			if (behaviours.Contains(Behaviour.Target))
			{
				stateInternal.TargetKind = stateExternal.TargetKind;
				stateInternal.TargetName = stateExternal.TargetName;
				stateInternal.TargetPort = stateExternal.TargetPort;
			}

			if (behaviours.Contains(Behaviour.SourceChannel))
			{
				stateInternal.SourceChannelMask = stateExternal.SourceChannelMask;
			}

			if (behaviours.Contains(Behaviour.SourceProgram))
			{
				stateInternal.EnableSourceProgramNumber = stateExternal.EnableSourceProgramNumber;
				stateInternal.SourceProgramNumber = stateExternal.SourceProgramNumber;
			}

			if (behaviours.Contains(Behaviour.KeyRange))
			{
				stateInternal.KeyRangeMin = stateExternal.KeyRangeMin;
				stateInternal.KeyRangeMax = stateExternal.KeyRangeMax;
				stateInternal.NotesOnly = stateExternal.NotesOnly;
			}

			if (behaviours.Contains(Behaviour.KeyRangeDisplay))
			{
				stateInternal.ShowKeyRange = stateExternal.ShowKeyRange;
				stateInternal.KeyRangeColor = stateExternal.KeyRangeColor;
			}

			if (behaviours.Contains(Behaviour.Transpose))
			{
				stateInternal.Transpose = stateExternal.Transpose;
			}

			if (behaviours.Contains(Behaviour.VelocityCurve))
			{
				// Cloned so the two states do not end up sharing one curve.
				stateInternal.VelocityCurve = stateExternal.VelocityCurve.Clone();
			}

			if (behaviours.Contains(Behaviour.TargetChannel))
			{
				stateInternal.TargetChannel = stateExternal.TargetChannel;
			}

			if (behaviours.Contains(Behaviour.Condition))
			{
				stateInternal.EnableConditionCC = stateExternal.EnableConditionCC;
				stateInternal.ConditionCC = stateExternal.ConditionCC;
				stateInternal.ConditionOperator = stateExternal.ConditionOperator;
				stateInternal.ConditionValue = stateExternal.ConditionValue;
			}

			if (behaviours.Contains(Behaviour.UserNotes))
			{
				stateInternal.UserNotes = stateExternal.UserNotes;
			}

		}

		void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
		{
			// Marks the rack modified through Owner.Owner; nothing happens while the route has no
			// owner.
			if (Owner != null)
				Owner.Owner.SetModified(notifyParentSong, ModifySource.MidiRouteStateManager);
		}


		// ObjectWithState Interface ////////////////////////////////////
		public string id
		{
			get
			{
				// Forms the owner's state id, then ".MidiRoute.", then this route's UniqueID.
				return string.Format("{0}.MidiRoute.{1}", ((IObjectWithState)Owner).id, UniqueID);
			}
		}

		IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours()
		{
			// Lists all twelve named Behaviour flags; Implemented and Default are combined masks,
			// not entries.
			return new StateBehaviour[]
			{
				new StateBehaviour(Behaviour.Enabled, Translation.T("Enabled")),
				new StateBehaviour(Behaviour.Target, Translation.T("Target Object and Port")),
				new StateBehaviour(Behaviour.TargetChannel, Translation.T("Target Channel")),
				new StateBehaviour(Behaviour.KeyRange, Translation.T("Key Range")),
				new StateBehaviour(Behaviour.KeyRangeDisplay, Translation.T("Key Range Display")),
				new StateBehaviour(Behaviour.Transpose, Translation.T("Transpose")),
				new StateBehaviour(Behaviour.VelocityCurve, Translation.T("Velocity Curve")),
				new StateBehaviour(Behaviour.Condition, Translation.T("Condition")),
				new StateBehaviour(Behaviour.Source, Translation.T("Source Port")),
				new StateBehaviour(Behaviour.SourceChannel, Translation.T("Source Channel")),
				new StateBehaviour(Behaviour.SourceProgram, Translation.T("Source Program")),
				new StateBehaviour(Behaviour.UserNotes, Translation.T("Comments")),
			};
		}

		IStateManager IObjectWithState.StateManager => _stateManager;

		string IObjectWithState.ObjectKindDisplayName => Translation.T("MIDI Route");


		RackBase IObjectWithState.RackBase => Owner.Owner as RackBase;

		// Handle the differences between learn mode and active connections
		Obvolio.Core.MidiMonitor LearnMonitor
		{
			get
			{
				return _learnMonitor;
			}
			set
			{
				// The old monitor is detached before the new one is stored, so two learn monitors
				// never tap the source at once.
				if (_learnMonitor != null)
				{
					_learnMonitor.Group = null;
					_learnMonitor.MidiSource = null;
				}
				_learnMonitor = value;

				// With no active connection the new monitor is stored unattached; Connect
				// reassigns it once a source router exists.
				if (_learnMonitor != null && _activeConnection!=null && _activeConnection.sourceRouter!=null)
				{
					_learnMonitor.Group = _activeConnection.sourceRouter.Group;
					_learnMonitor.DebugName = "MIDI Route";
					_learnMonitor.MidiSource = _activeConnection.sourceRouter.MonitorSource;
				}
			}
		}

		BasicColor IObjectWithBasicColor.Color { 
			get => KeyRangeColor;
			set => KeyRangeColor = value;
		}

		public void ResetDefaults()
		{
			// Each setter fires OnControlsChanged and updates _route, so a reset takes effect live
			// and raises several notifications. ConditionCC becomes -1 here, while a new route
			// starts with 0.
			SourceChannelMask = 0xffff;
			TargetChannel = -1;
			SourceProgramNumber = 0x808000;
			EnableSourceProgramNumber = false;
			KeyRangeMin = 0;
			KeyRangeMax = 127;
			Transpose = 0;
			EnableConditionCC = false;
			ConditionCC = -1;
			ConditionOperator = Obvolio.Core.ComparisonOperator.Equal;
			ConditionValue = 64;
			VelocityCurve = new Obvolio.Core.Curve();
			NotesOnly = false;
		}

		// Check if this route is capable of being part of a multi-targeted route
		public override bool IsMultiTargeted
		{
			get
			{
				if (!Edition.Has(Feature.MultiTargetRoutes))
					return false;

				// Also requires the Target behaviour, checked through the state manager's
				// GetBehaviour.
				if (!_stateManager.GetBehaviour(Behaviour.Target))
					return false;

				// If any states reference different targets, then it's multi targeted
				foreach (var s in _stateManager.SavedStates)
				{
					// States that did not record the Target behaviour are skipped. Any recorded
					// target whose kind, name or port differs from the current one makes the route
					// multi-targeted.
					if ((s.SavedBehaviour & Behaviour.Target) != 0)
					{
						if (s.TargetKind != this._targetKind || s.TargetName != this._targetName || s.TargetPort != this._targetPort)
							return true;
					}
				}
				return false;
			}
		}

		// Binding points...
		public override IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
		{
			foreach (var i in base.GetBindingPoints(sources, targets))
			{
				yield return i;
			}

			// Transpose is offered both as a source and as a target; the triggers below are
			// offered only as targets.
			yield return new BindingPoint((long)ID.Transpose, "transpose", Translation.T("Transpose"), BindingPointKind.Float);

			if (targets)
			{
				yield return new BindingPoint((long)ID.TransposeUp, "transposeUp", Translation.T("Transpose Up"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.TransposeDown, "transposeDown", Translation.T("Transpose Down"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.TransposeOctaveUp, "transposeOctaveUp", Translation.T("Transpose Octave Up"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.TransposeOctaveDown, "transposeOctaveDown", Translation.T("Transpose Octave Down"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.TransposeOctaveUpSnapped, "transposeOctaveUpSnapped", Translation.T("Transpose Octave Up (Snapped)"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.TransposeOctaveDownSnapped, "transposeOctaveDownSnapped", Translation.T("Transpose Octave Down (Snapped)"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.LearnKeyRange, "learnKeyRange", Translation.T("Learn Key Range"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.ClearKeyRange, "clearKeyRange", Translation.T("Clear Key Range"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.LearnTranspose, "learnTranspose", Translation.T("Learn Transpose"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.ClearTranspose, "clearTranspose", Translation.T("Clear Transpose"), BindingPointKind.Trigger);
			}
		}

		public override void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
		{
			var id = (ID)bindingPoint;
			switch (id)
			{
				case ID.TransposeUp:
					Transpose++;
					break;

				case ID.TransposeDown:
					Transpose--;
					break;

				case ID.TransposeOctaveUp:
					Transpose += 12;
					break;

				case ID.TransposeOctaveDown:
					Transpose -= 12;
					break;

				case ID.TransposeOctaveDownSnapped:
					{
						// Steps down to the next multiple of 12 strictly below the current value:
						// 5 gives 0, 12 gives 0, and -5 gives -12, because C# remainders keep the
						// sign and -12 % 12 is 0.
						var i = Transpose - 1;
						while (i % 12 != 0)
							i--;
						Transpose = i;
						break;
					}

				case ID.TransposeOctaveUpSnapped:
					{
						// Steps up to the next multiple of 12 strictly above the current value: 5
						// gives 12, 12 gives 24, and -5 gives 0.
						var i = Transpose + 1;
						while (i % 12 != 0)
							i++;
						Transpose = i;
						break;
					}

				case ID.Transpose:
					// Math.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4.
					// The value is not clamped to the -64..63 range that GetBindableRange reports.
					Transpose = (int)Math.Round(value);
					break;

				case ID.LearnKeyRange:
					// Runs the static hook if one is installed; nothing happens when it is null.
					LearnKeyRange?.Invoke(this);
					break;

				case ID.LearnTranspose:
					LearnTranspose?.Invoke(this);
					break;

				case ID.ClearKeyRange:
					KeyRangeMin = 0;
					KeyRangeMax = 127;
					break;

				case ID.ClearTranspose:
					Transpose = 0;
					break;
			}
			// Every binding point, these included, is also passed on to the base route.
			base.SetBindableValue(bindingPoint, value, timeStamp, param);
		}

		/// <summary>
		/// Static hook run when a LearnKeyRange trigger arrives, with this route as its argument.
		/// </summary>
		public static System.Action<MidiRoute> LearnKeyRange;

		public override float GetBindableValue(long bindingPoint)
		{
			if (bindingPoint == (long)ID.Transpose)
				return Transpose;
			return base.GetBindableValue(bindingPoint);
		}
		public override VariableRange GetBindableRange(long bindingPoint)
		{
			// Range reported to bindings for Transpose; the Transpose setter does not enforce it.
			if (bindingPoint == (long)ID.Transpose)
				return new VariableRange(-64, +63);
			return base.GetBindableRange(bindingPoint);
		}

		public static System.Action<MidiRoute> LearnTranspose;

		/// <summary>
		/// Subscribers of the Monitor event; null whenever there are none.
		/// </summary>
		List<System.Action<Obvolio.Core.MidiEvent>> _monitors;

		// Used by State editor to learn bindings
		public event Action<Obvolio.Core.MidiEvent> Monitor
		{
			add
			{
				if (_monitors == null)
				{
					_monitors = new List<Action<Obvolio.Core.MidiEvent>>();
				}
				_monitors.Add(value);

				// The first subscriber creates the learn monitor; the LearnMonitor setter attaches
				// it to the active source router if there is one.
				if (_monitors.Count == 1)
				{
					LearnMonitor = new Obvolio.Core.MidiMonitor() ;
					LearnMonitor.Callback = (e) =>
					{
						// Calls the subscribers newest first.
						for (int i=_monitors.Count-1; i>=0; i--)
							_monitors[i].Invoke(e);
					};
				}
			}

			remove
			{
				if (_monitors == null)
					return;

				_monitors.Remove(value);

				// With the last subscriber gone, the monitor is detached and the list is dropped,
				// so the next add starts over.
				if (_monitors.Count == 0)
				{
					LearnMonitor = null;
					_monitors = null;
				}
			}
		}
	}
}
