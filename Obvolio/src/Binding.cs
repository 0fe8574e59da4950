/*
 * Connects a source binding point on an object in a rack to a target binding point and turns each
 * incoming source value into a target value. Objects are found by name through OwningGroup, its
 * manager and its rack. Bind resolves both ends once and subscribes to the source in one of three
 * ways: a MIDI controller hook, an event source registration, or a value-change registration.
 * Pushed values then go through InvokeWithData, which applies the condition, scheduling, rate
 * limit and value mapping, and then delivers the result to the MIDI injector or to
 * InvokeValueHelper. Most setters call OnChangedRebind so that a bound binding picks up new
 * settings. The state manager saves and recalls the target-side settings in groups chosen by the
 * Behaviour flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;
using System.IO;
using Topten.GuiKit;
using Obvolio.Racks;
using Obvolio.Utils;
using Obvolio.Core;
using System.Text.RegularExpressions;

namespace Obvolio
{
	/// <summary>
	/// Through IStateManagerSite it exposes settings that can be saved and recalled per behaviour.
	/// The JSON hooks run legacy fixups while a file loads. Through IBindableEventListener, event
	/// and value-change sources push values into it.
	/// </summary>
	public class Binding : IObjectWithState, IStateManagerSite<Binding.SavedState>, IObjectWithBasicColor, IJsonLoading, IJsonLoaded, IBindableEventListener
	{
		public Binding()
		{
			// The state manager starts with no behaviours selected (Default) and is allowed all
			// six implemented ones. The curve maps 0..1 to 0..1, so CalculatePoint takes and
			// returns the normalized values used in InvokeWithData.
			_stateManager = new StateManager<SavedState>(this, Behaviour.Default, Behaviour.Implemented);
			_curve = new Curve()
			{
				CurveKind = CurveKind.DefaultValue,
				InputMin = 0,
				InputMax = 1,
				OutputMin = 0,
				OutputMax = 1,
			};
		}

		// Deprecated members
		[JsonAttribute("eventKind", Deprecated = true)]
		MidiControllerEventKind _eventKindDeprecated
		{
			get { return _sourceMidiEventKind; }
			// Setting this legacy key also flags _remapControllerToButton. DoBindTimeFixups can
			// then turn an old ControlChange source into ControlButton at the first bind, once the
			// binding points can be resolved.
			set { _sourceMidiEventKind = value; _remapControllerToButton = true; }
		}

		[JsonAttribute("controller", Deprecated = true)]
		int _controllerDeprecated
		{
			get { return _sourceController; }
			set { _sourceController = value; }
		}

		[JsonAttribute("parameter", Deprecated = true)]
		int _parameterDeprecated
		{
			get { return _targetParameter; }
			set { _targetParameter = value; }
		}

		[JsonAttribute("rangeMin", Deprecated = true)]
		float _rangeMinDeprecated
		{
			get { return _targetRangeMin; }
			// A range read from the file clears the reset request that OnJsonLoading raised, so
			// the stored range survives the first bind.
			set { _targetRangeMin = value; _resetTargetRangeOnBind = false; }
		}

		[JsonAttribute("rangeMax", Deprecated = true)]
		float _rangeMaxDeprecated
		{
			get { return _targetRangeMax; }
			set { _targetRangeMax = value; _resetTargetRangeOnBind = false; }
		}

		[JsonAttribute("useTargetRange", Deprecated = true)]
		bool _useTargetRangeDeprecated { get { return _useTargetRange; } set { _useTargetRange = value; } }
		[JsonAttribute("useSourceRange", Deprecated = true)]
		bool _useSourceRangeDeprecated { get { return _useSourceRange; } set { _useSourceRange = value; } }

		/// <summary>
		/// These two flags are only read in OnJsonLoaded. A false value from a file is turned back
		/// to true, and a range reset is requested at the next bind.
		/// </summary>
		bool _useTargetRange = true;
		bool _useSourceRange = true;


		// Serialization
		[JsonAttribute("stateManager", KeepInstance=true)]
		StateManager<SavedState> _stateManager;
		internal StateManager<SavedState> StateManager { get { return _stateManager; } }

		[JsonAttribute("uniqueID")]
		public int UniqueID;


		[JsonAttribute("groupId")]
		public int GroupID
		{
			// The getter reads through OwningGroup. The setter only records the loaded value in
			// loadedGroupId and does not change OwningGroup.
			get { return OwningGroup.UniqueID; }
			set { loadedGroupId = value; }
		}
		internal int loadedGroupId;


		/// <summary>
		/// OwningGroup is the root of the ownership chain. OwningManager and OwningRack each return
		/// null when the link before them is missing, and resolution and binding need the whole
		/// chain.
		/// </summary>
		public BindingGroup OwningGroup
        { 
			get; 
			set; 
		}

		public BindingManager OwningManager
		{
			get { return OwningGroup == null ? null : OwningGroup.Owner; }
		}

		public RackBase OwningRack
		{
			get { return OwningManager == null ? null : OwningManager.Owner; }
		}



		// Bound state
		bool _bound;
		/// <summary>
		/// Both ends are captured by BindInternal, so dispatch never resolves names again. Both are
		/// None when unbound, when the binding is disabled, or when either end failed to resolve.
		/// </summary>
		ResolvedBindingPoint _boundSourcePoint;
		ResolvedBindingPoint _boundTargetPoint;
		/// <summary>
		/// The sort orders are kept here and copied into each new hook entry at bind. SetSortOrder
		/// also pushes them into a live entry.
		/// </summary>
		int _sortOrder1;
		int _sortOrder2;
		/// <summary>
		/// _bidiBinding is the reverse binding created by CreateReverseBidiBinding. It exists only
		/// between a successful bind and the next unbind.
		/// </summary>
		Binding _bidiBinding;
		/// <summary>
		/// _hookHandler is only created for direct MIDI-to-MIDI bindings. In that case the hook
		/// entry does the mapping itself and this object only hears about activity.
		/// </summary>
		MidiControllerHookEntry _hookEntry;
		MidiControllerHookHandler _hookHandler;
		/// <summary>
		/// Null means no result has been recorded yet. InvokeWithData only passes a value when the
		/// condition's outcome differs from this stored one.
		/// </summary>
		bool? _lastConditionResult;
		/// <summary>
		/// _dispatching guards InvokeWithData against re-entry. A target that feeds back into this
		/// same binding during delivery is ignored until the outer call finishes.
		/// </summary>
		bool _dispatching;
		/// <summary>
		/// _sequenceIndex is the position in TargetSequence and is taken modulo the sequence length
		/// when used. UnbindInternal copies it back from the hook handler, so rebinding keeps the
		/// position.
		/// </summary>
		int _sequenceIndex;
		/// <summary>
		/// _slideOffset is the shift applied to the source window in Slide out-of-range mode. It
		/// carries over from one value to the next.
		/// </summary>
		float _slideOffset;
		Timer _autoRepeatTimer;
		/// <summary>
		/// -1000 is the "none" marker for jump prevention. InvokeValueHelper compares the ignored
		/// value against it, and UnbindInternal restores both fields to it.
		/// </summary>
		float _previouslyAssignedValue = -1000;
		float _previouslyIgnoredValue = -1000;
		/// <summary>
		/// The reset flags are one-shot requests that DoBindTimeFixups serves and clears at the
		/// next bind.
		/// </summary>
		bool _resetSourceRangeOnBind;
		bool _resetTargetRangeOnBind;
		bool _remapControllerToButton;

		/// <summary>
		/// Both schedulers are static and shared by every binding. The global one accumulates
		/// across bindings. The transient one is reset before each use, for unscheduled bindings
		/// that have a pre-delay.
		/// </summary>
		static BindingScheduler _globalScheduler = new BindingScheduler();
		static BindingScheduler _transientScheduler = new BindingScheduler();

		/// <summary>
		/// The host assigns this handler. InvokeValueHelper calls it with GuiCommand for
		/// GUI-command targets, and nothing happens when it is unset.
		/// </summary>
		public static Func<string, bool> InvokeGuiCommand;


		// State
		public BindingState State
		{
			get
			{
				// _bound is set before both ends are resolved. A bound binding whose source failed
				// to resolve therefore reports Error, while a disabled one reports Inactive
				// whatever the resolution.
				if (!EnabledResolved)
					return BindingState.Inactive;
				if (_bound && _boundSourcePoint.IsNone)
					return BindingState.Error;
				return BindingState.Active;
			}
		}


		// Bind/Unbind
		public void Bind()
		{
			// The public Bind and Unbind wrap the internal versions and add a Changed
			// notification. Internal callers use the internal versions when they send their own
			// notification.
			BindInternal();
			FireChanged();
		}

		public void Unbind()
		{
			UnbindInternal();
			FireChanged();
		}

		public void Reset()
		{
			// The live hook handler keeps its own copy of the sequence position, so a direct MIDI
			// binding is reset there too.
			_sequenceIndex = 0;
			if (_hookHandler != null)
				_hookHandler.SequenceIndex = 0;
		}

		internal void SetSortOrder(int a, int b)
		{
			_sortOrder1 = a;
			_sortOrder2 = b;
			if (_hookEntry != null)
			{
				_hookEntry.SortOrder1 = a;
				_hookEntry.SortOrder2 = b;
			}
			// Rebind only acts when the binding is already bound, so it installs a new hook entry
			// that takes the new order.
			Rebind();
		}

		/// <summary>
		/// Callers must unbind first; Rebind does this. Calling this twice without unbinding would
		/// add a second hook entry or registration. It throws when there is no owner chain.
		/// </summary>
		void BindInternal()
		{
			if (OwningManager == null)
				throw new InvalidOperationException("Can't bind binding without owner");
			if (OwningRack == null)
				throw new InvalidOperationException("Can't bind binding when owner has no context");

			// Reset transient state
			_lastReceivedValue = null;
			// The cached value, rate-limit time and condition outcome are cleared so nothing from
			// a previous bind suppresses or replaces the first new event.
			_lastTriggerTime = 0;
			_lastConditionResult = null;

			// The fixups run before the feature and enabled checks, so deferred range resets and
			// legacy remaps are applied even when the binding stays inactive.
			DoBindTimeFixups();

			// Bindings available in this edition?
			if (!Edition.Has(Feature.Bindings))
				return;

			// _bound is set even when the binding is disabled or cannot be resolved. Rebind and
			// the State property depend on this.
			_bound = true;

			if (!EnabledResolved)
				return;

			// The mapping kind is snapshotted here. InvokeWithData and the direct hook mapping use
			// this copy, not the live MappingKind property.
			_mappingKindResolved = MappingKind;
			if (_mappingKindResolved == BindingMappingKind.NotSupported)
				return;

			// Resolve both ends
			_boundSourcePoint = ResolveSourceBindingPoint();
			_boundTargetPoint = ResolveTargetBindingPoint();
			// If either end fails, both are cleared, so the dispatch code never sees a
			// half-resolved binding.
			if (_boundSourcePoint.IsNone || _boundTargetPoint.IsNone)
			{
				_boundSourcePoint = ResolvedBindingPoint.None;
				_boundTargetPoint = ResolvedBindingPoint.None;
				return;
			}

			// Delays only apply to triggers unless a scheduler has been set
			if (_scheduler == BindingSchedulerKind.NotSet && !_boundSourcePoint.IsTrigger)
			{
				// With no explicit scheduler, a non-trigger source ignores delays. The stored
				// delays themselves are zeroed, not just skipped.
				_preDelay = 0;
				_postDelay = 0;
			}

			// Resolve ranges
			_sourceRangeMinResolved = _sourceRangeMin;
			// The resolved copies start as the user's ranges. Only the float.MaxValue marker that
			// volume points use as their maximum is replaced below.
			_sourceRangeMaxResolved = _sourceRangeMax;
			_targetRangeMinResolved = _targetRangeMin;
			_targetRangeMaxResolved = _targetRangeMax;

			if (_boundSourcePoint.Kind == BindingPointKind.VolumeScalar)
			{
				var spec = ObvolioApp.Instance.MidiGainControlCurve;
				// float.MaxValue comes from ResolveSourceBindingPoint for a VolumeScalar point. It
				// is replaced by the scalar at position 1 of the gain curve, so range mapping
				// works with a finite top.
				if (_sourceRangeMinResolved == float.MaxValue)
					_sourceRangeMinResolved = (float)spec.PositionToScalar(1);
				if (_sourceRangeMaxResolved == float.MaxValue)
					_sourceRangeMaxResolved = (float)spec.PositionToScalar(1);
			}

			if (_boundTargetPoint.Kind == BindingPointKind.VolumeScalar)
			{
				var spec = ObvolioApp.Instance.MidiGainControlCurve;
				if (_targetRangeMinResolved == float.MaxValue)
					_targetRangeMinResolved = (float)spec.PositionToScalar(1);
				if (_targetRangeMaxResolved == float.MaxValue)
					_targetRangeMaxResolved = (float)spec.PositionToScalar(1);
			}

			// Capture the initial condition result
			if (_condition.op1 != ComparisonOperator.None)
			{
				// Trigger and sys-ex targets fire on changes of the condition's outcome. Recording
				// the current source state here means the first event only fires if the outcome
				// has changed.
				if (_boundTargetPoint.Kind == BindingPointKind.Trigger || _boundTargetPoint.Kind == BindingPointKind.SysExExpression)
				{
					var value = _boundSourcePoint.Object as IBindableValue;
					if (value != null)
					{
						_lastConditionResult = _condition.DoesMatch(value.GetBindableValue(_boundSourcePoint.Id));
					}
				}
			}

			if (_boundSourcePoint.IsMidi)
			{
				// Hook the midi controller
				_hookEntry = new MidiControllerHookEntry();
				// The hook entry filters incoming MIDI by event kind, controller and channel. The
				// channel is the resolved source point's Id.
				_hookEntry.Kind = _sourceMidiEventKind;
				_hookEntry.Controller = _sourceController;
				_hookEntry.Channel = (int)_boundSourcePoint.Id;
				_hookEntry.RoutingMode = _routingMode;
				_hookEntry.SortOrder1 = _sortOrder1;
				_hookEntry.SortOrder2 = _sortOrder2;
				_hookEntry.TriggerPeriod = _triggerPeriod;

				// The MIDI hook can do the whole mapping itself only when no pre-delay is set.
				// Every setting it needs is copied into MIDICONTROLLERMAPPING here, so a later
				// setter change reaches it only through a rebind.
				if (IsDirectMidiToMidiBinding && _preDelay == 0)
				{
					// Handle directly in the hook
					_hookHandler = new MidiControllerHookHandler();
					// The handler sends straight to the target's MIDI output. Its callback only
					// reports activity and does not call InvokeWithData.
					_hookHandler.Target = (_boundTargetPoint.Object as IBindableMidiTarget).GetMidiTarget();
					_hookHandler.Mapping = new MIDICONTROLLERMAPPING()
					{
						Channel = (int)_boundTargetPoint.Id,
						ControllerKind = _targetMidiEventKind,
						Controller = _targetParameter,
						Inverted = _switchMode == Core.SwitchMode.Invert,
						LatchMode = _latchMode,
						MappingKind = _mappingKindResolved,
						SourceRangeMax = _sourceRangeMaxResolved,
						SourceRangeMin = _sourceRangeMinResolved,
						TargetRangeMax = _targetRangeMaxResolved,
						TargetRangeMin = _targetRangeMinResolved,
						Curve = _curve.Handle,
						OutOfRangeMode = _outOfRangeMode,
						ConditionOp1 = _condition.op1,
						ConditionOperand1 = (float)_condition.operand1,
						ConditionOp2 = _condition.op2,
						ConditionOperand2 = (float)_condition.operand2,
					};
					// The sequence values are copied into the handler one by one, and so is the
					// current position.
					if (TargetSequence != null)
					{
						LinqyBits.ForEach(TargetSequence, x => _hookHandler.AddTargetSequence(x));
					}
					_hookHandler.SequenceIndex = _sequenceIndex;
					// Otherwise the entry's callback is created by the app's callback queue.
					// MidiControllerHookCallback therefore runs later, which is why it checks
					// _bound again.
					_hookEntry.Callback = MidiControllerHookActivityCallback;
					_hookEntry.Handler = _hookHandler;
				}
				else
				{
					// Deliver via the callback queue
					_hookEntry.Callback = ObvolioApp.Instance.CallbackQueue.Create<MidiControllerEvent>(MidiControllerHookCallback);
				}

				// A source object that returns no hook leaves the binding bound but silent. The
				// entry stays referenced in _hookEntry.
				var hook = (_boundSourcePoint.Object as IBindableMidiSource).GetMidiControllerHook();
				if (hook != null)
					hook.Entries.Add(_hookEntry);
			}
			else if (_boundSourcePoint.IsEvent)
			{
				(_boundSourcePoint.Object as IBindableEventSource).Register(_boundSourcePoint.Id, _sourceController, _sourceParameter, this);
			}
			else if (!_boundSourcePoint.IsTrigger)
			{
				(_boundSourcePoint.Object as IBindableValueChangeSource).ValueChangeSource.Register(_boundSourcePoint.Id, this);
				// A value-change source pushes its current value once at bind, so the target
				// matches the source right away. Triggers are not fired this way.
				if (_boundSourcePoint.Kind != BindingPointKind.Trigger)
				{
					((IBindableEventListener)this).OnInvokeBinding();
				}
			}

			// Create the reverse binding
			BidiBindingError = null;
			// The reverse binding is built and bound as its own Binding. Its activity is forwarded
			// to this one. Validation failures are stored as a message instead of throwing.
			if (Edition.Has(Feature.BidiBindings) && _bidiMode != BindingBidiMode.None)
			{
				try
				{
					_bidiBinding = CreateReverseBidiBinding();
					_bidiBinding.Bind();
					// CreateReverseBidiBinding can return a binding whose ends resolve at check
					// time but whose source still fails when bound. That case is reported through
					// State.
					if (_bidiBinding.State == BindingState.Error)
					{
						BidiBindingError = Translation.T("An unknown error occured while activating the reverse binding");
					}
					_bidiBinding.Activity += OnBidiActivity;
				}
				catch (BidiBindingException x)
				{
					BidiBindingError = string.Format(Translation.T("Failed to create the reverse binding because {0}"), x.Message);
				}
			}
		}

		/// <summary>
		/// Activity on the reverse binding is shown as activity on this binding and its group.
		/// </summary>
		void OnBidiActivity(bool delivered)
		{
			OnActivity();
		}

		/// <summary>
		/// This decides whether the hook handler can replace InvokeWithData. Pressed mappings,
		/// sys-ex targets, AutoRepeat with InvokeValueFromHighFive, and AutoRepeatFast with any
		/// mapping need managed code or a timer, so they return false.
		/// </summary>
		bool IsDirectMidiToMidiBinding
		{
			get
			{
				if (!_boundSourcePoint.IsMidi)
					return false;
				if (!_boundTargetPoint.IsMidi)
					return false;
				if (_mappingKindResolved == BindingMappingKind.InvokeValueFromHighPressed)
					return false;
				if ((_mappingKindResolved == BindingMappingKind.InvokeValueFromHighFive && _switchMode == Core.SwitchMode.AutoRepeat) || _switchMode == Core.SwitchMode.AutoRepeatFast)
					return false;
				if (_targetMidiEventKind == MidiControllerEventKind.SysexExpression)
					return false;
				return true;
			}
		}

		/// <summary>
		/// These fixups run at bind time because they resolve binding points, which needs
		/// OwningRack. Each flag is cleared before acting, so each fixup runs only once.
		/// </summary>
		void DoBindTimeFixups()
		{
			if (_resetSourceRangeOnBind)
			{
				_resetSourceRangeOnBind = false;
				ResetSourceRange();
			}

			if (_resetTargetRangeOnBind)
			{
				_resetTargetRangeOnBind = false;
				ResetTargetRange();
			}

			// Remap old controller bindings to buttons
			if (_remapControllerToButton)
			{
				// A legacy ControlChange source becomes ControlButton only when it is MIDI and
				// either the source resolves as a trigger or the target is a switch. The flag is
				// cleared either way.
				var sourcePoint = ResolveSourceBindingPoint();
				if (sourcePoint.IsMidi && _sourceMidiEventKind == MidiControllerEventKind.ControlChange)
				{
					if (sourcePoint.Kind == BindingPointKind.Trigger || ResolveTargetBindingPoint().Kind == BindingPointKind.Switch)
					{
						_sourceMidiEventKind = MidiControllerEventKind.ControlButton;
					}
				}
				_remapControllerToButton = false;
			}
		}

		/// <summary>
		/// This may be called when not bound. Then only the reverse binding and the auto-repeat
		/// timer, if any, are torn down.
		/// </summary>
		public void UnbindInternal()
		{
			_lastReceivedValue = null;

			// Remove the reverse binding
			if (_bidiBinding != null)
			{
				_bidiBinding.Activity -= OnBidiActivity;
				_bidiBinding.Unbind();
				_bidiBinding = null;
				BidiBindingError = null;
			}

			if (_bound)
			{
				if (_hookEntry != null)
				{
					// The entry is removed through its Owner, which is the hook list it was added
					// to, not necessarily the object resolved now.
					if (_hookEntry.Owner != null)
						_hookEntry.Owner.Entries.Remove(_hookEntry);
					_hookEntry = null;
				}

				if (_hookHandler != null)
				{
					// The sequence position is copied back from the handler before it is dropped,
					// so Reset or a rebind continues from where the hook left off.
					_sequenceIndex = _hookHandler.SequenceIndex;
					_hookHandler.Target = null;
					_hookHandler = null;
				}

				// Both revokes are tried because the source point's object may implement either
				// interface. Each one only applies to the kind of registration made in
				// BindInternal.
				var valueChangeSource = _boundSourcePoint.Object as IBindableValueChangeSource;
				if (valueChangeSource != null)
					valueChangeSource.ValueChangeSource.Revoke(_boundSourcePoint.Id, this);

				var eventSource = _boundSourcePoint.Object as IBindableEventSource;
				if (eventSource != null)
					eventSource.Revoke(this);

				_boundSourcePoint = ResolvedBindingPoint.None;
				_boundTargetPoint = ResolvedBindingPoint.None;
				_bound = false;
				// The jump-prevention markers return to -1000, so the first value after a rebind
				// is judged from a clean state.
				_previouslyIgnoredValue = -1000;
				_previouslyAssignedValue = -1000;
			}

			if (_autoRepeatTimer != null)
			{
				_autoRepeatTimer.Dispose();
				_autoRepeatTimer = null;
			}
		}

		/// <summary>
		/// Rebind does nothing on an unbound binding, so a setter on an unbound binding never binds
		/// it. It uses the public pair, so Changed fires twice.
		/// </summary>
		public void Rebind()
		{
			if (_bound)
			{
				Unbind();
				Bind();
			}
		}

		[JsonAttribute("enabled")]
		bool _enabled = true;
		public bool Enabled
		{
			get { return _enabled; }
			// The Enabled behaviour flag from the state manager is passed as notifyParentSong to
			// OnChangedRebind.
			set { _enabled = value; OnChangedRebind(_stateManager.GetBehaviour(Behaviour.Enabled)); }
		}

		public bool EnabledResolved
		{
			get
			{
				// A binding with no group is never effectively enabled.
				if (OwningGroup == null)
					return false;

				return _enabled && OwningGroup.Enabled;
			}
		}

		internal void OnGroupEnabledChanged()
		{
			// When this binding is itself disabled, a group change cannot change its effective
			// state, so no rebind happens.
			if (!_enabled)
				return;

			Rebind();
			FireChanged();
		}


		// Change notifications
		void OnActivity()
		{
			// Listeners get true for delivered activity. The group is told as well.
			Activity?.Invoke(true);
			OwningGroup?.OnActivity();
		}

		public event Action Changed;

		public void FireChanged()
		{
			if (Changed != null)
				Changed();
		}

		public void OnChangedNoRebind(bool notifyParentSong)
		{
			// Changed is raised before the owner is marked modified.
			FireChanged();
			OnModified(notifyParentSong);
		}

		public void OnChangedRebind(bool notifyParentSong)
		{
			// Rebinding comes before Changed, so listeners read the new State and descriptions.
			Rebind();
			OnChangedNoRebind(notifyParentSong);
		}

		void OnModified(bool notifyParentSong)
		{
			// With no manager, for example while a binding is being built or loaded, the
			// modification goes nowhere.
			OwningManager?.SetModified(notifyParentSong);
		}


		// Binding Setup
		[JsonAttribute("sourceObject")]
		internal string _sourceObject;
		/// <summary>
		/// A new source name selects the first source binding point of the new object and clears
		/// the parameter. An unset MIDI kind becomes ControlChange. The rebind runs even when the
		/// name did not change.
		/// </summary>
		public string SourceObject
		{
			get { return _sourceObject; }
			set
			{
				if (_sourceObject != value)
				{
					// The smart reset keeps the user's range unless the change alters the point's
					// natural range or the mapping kind. See EndSmartResetSourceRange.
					BeginSmartResetSourceRange();
					_sourceObject = value;

					_sourceBindingPointName = null;
					_sourceParameter = null;
					var source = ResolveSource();
					if (source != null)
					{
						var bindingPoints = source.GetBindingPoints(true, false);
						var firstBindingPoint = bindingPoints.FirstOrDefault();
						if (!firstBindingPoint.IsNone)
						{
							_sourceBindingPointName = firstBindingPoint.UniqueName;
						}
					}
					
					// Revise midi kind
					if (ResolveSourceBindingPoint().IsMidi && _sourceMidiEventKind == MidiControllerEventKind.None)
						_sourceMidiEventKind = MidiControllerEventKind.ControlChange;

					EndSmartResetSourceRange();
				}

				OnChangedRebind(false);
			}
		}

		[JsonAttribute("sourceParameter")] 
		private string _sourceParameter;
		/// <summary>
		/// This setter does not clear the source range or run the smart reset.
		/// </summary>
		public string SourceParameter
		{
			get { return _sourceParameter; }
			set
			{
				_sourceParameter = value;
				OnChangedRebind(false);
			}
		}


		[JsonAttribute("sourceIndicies")]
		private object[] _sourceIndicies;
		/// <summary>
		/// The setter normalizes values through CleanIndicies. It does not rebind or notify.
		/// </summary>
		public object[] SourceIndicies
		{
			get { return _sourceIndicies; }
			set { _sourceIndicies=CleanIndicies(value); }
		}

		[JsonAttribute("sourceBindingPointName")]
		string _sourceBindingPointName;
		public string SourceBindingPoint
		{
			get { return _sourceBindingPointName; }
			set 
			{ 
				// The parameter kind is read before the change so that SourceParameter is only
				// cleared when the new point takes a different kind of parameter.
				var oldParameterKind = ResolveSourceBindingPoint().ParameterKind;

				BeginSmartResetSourceRange();
				_sourceBindingPointName = value;
				EndSmartResetSourceRange();

				if (ResolveSourceBindingPoint().ParameterKind != oldParameterKind)
					_sourceParameter = null;

				OnChangedRebind(false); 
			}
		}

		/// <summary>
		/// A condition with op1 None means there is no condition. ResolveSourceBindingPoint turns a
		/// conditioned source into a Switch source, and InvokeWithData sends 1 or 0 for the
		/// outcome.
		/// </summary>
		[JsonAttribute("condition")]
		Core.ValueCondition _condition;


		// Source Condition
		static bool CheckIsConditionAllowed(BindingPointKind kind)
		{
			// Kinds that carry no comparable value are rejected. MIDI sources are checked after
			// resolution, when MidiController has become Integer, PitchBend and so on, so a CC
			// source can take a condition.
			if (
				kind == BindingPointKind.Unknown || 
				kind == BindingPointKind.MidiController || 
				kind == BindingPointKind.Trigger || 
				kind == BindingPointKind.Switch ||
				kind == BindingPointKind.Event)
			{
				return false;
			}

			return true;
		}

		public bool IsConditionAllowed
		{
			get
			{
				// Reading this property has a side effect. When the current source does not allow
				// a condition, the stored condition is cleared, but no rebind or notification
				// follows.
				var allowed = CheckIsConditionAllowed(ResolveSourceBindingPoint().Kind);
				if (!allowed) _condition = default(ValueCondition);
				return allowed;
			}
		}

		public string FormatCondition()
		{
			// The result reads as operator, value, then optionally " & ", operator, value. Values
			// are formatted for the source kind, so an Integer source with operand 64.4 shows 64.
			if (_condition.op1 == ComparisonOperator.None || !IsConditionAllowed)
				return "";

			var source = ResolveSourceBindingPoint();
			if (_condition.op2 == ComparisonOperator.None)
			{
				return ValueCondition.FormatOperatorShort(_condition.op1) + " " + FormatValue(source.Kind, (float)_condition.operand1); 
			}
			else
			{
				return ValueCondition.FormatOperatorShort(_condition.op1) + " " + FormatValue(source.Kind, (float)_condition.operand1) + " & "+ ValueCondition.FormatOperatorShort(_condition.op2) + " " + FormatValue(source.Kind, (float)_condition.operand2);
			}
		}

		// Condition
		public Core.ValueCondition Condition
		{
			get { return _condition; }
			// The condition changes the source's ConvertedKind and therefore MappingKind, so a
			// rebind is needed.
			set { _condition = value; OnChangedRebind(false); }
		}

		[JsonAttribute("sourceMidiEventKind")]
		MidiControllerEventKind _sourceMidiEventKind = MidiControllerEventKind.None;
		public MidiControllerEventKind SourceMidiEventKind
		{
			get { return _sourceMidiEventKind; }
			set
			{
				// The controller number is remapped before the kind changes, so
				// ResetControllerNumber sees the old kind.
				if (_sourceMidiEventKind != value)
				{
					// Take a stab at remapping to keep the controllers
					BeginSmartResetSourceRange();
					ResetControllerNumber(false, _sourceMidiEventKind, value, ref _sourceController);
					_sourceMidiEventKind = value;
					EndSmartResetSourceRange();
					OnChangedRebind(false);
				}
			}
		}

		/// <summary>
		/// This keeps or resets a controller number when the MIDI event kind changes. For example,
		/// ControlChange controller 74 becoming ControlChange14 resets to 0 because 74 &gt; 31,
		/// while 20 stays 20. Any kind becoming ProgramChange or NoteOn gives -1.
		/// </summary>
		static void ResetControllerNumber(bool target, MidiControllerEventKind oldKind, MidiControllerEventKind value, ref int controller)
		{
			// Don't bother remapping if the same kind
			if (oldKind == value)
				return;

			// Keep the controller when switching between note kinds
			if ((value == MidiControllerEventKind.NoteOn || value == MidiControllerEventKind.NoteOff)
				&& (oldKind == MidiControllerEventKind.NoteOn || oldKind == MidiControllerEventKind.NoteOff))
			{
				return;
			}

			// Reset to any for these kinds
			if (value == MidiControllerEventKind.ProgramChange
				|| value == MidiControllerEventKind.PerNoteController
				|| value == MidiControllerEventKind.NoteOn
				|| value == MidiControllerEventKind.NoteOff)
			{
				controller = -1;
				return;
			}

			// Keep for many to many conversions
			if (
				(MidiControllerEvent.IsRpn(oldKind) && MidiControllerEvent.IsRpn(value)) ||
				(MidiControllerEvent.IsController(oldKind) && MidiControllerEvent.IsController(value))
				)
			{
				return;
			}

			// 14-bit controller to single controller
			if (oldKind == MidiControllerEventKind.ControlChange14 && MidiControllerEvent.IsController(value))
				return;

			// Single controller to 14-bit controller
			if (MidiControllerEvent.IsController(oldKind) && value == MidiControllerEventKind.ControlChange14)
			{
				if (controller > 31)
					controller = 0;

				return;
			}

			// The target side gets -1. The source side gets 0x808080, which
			// GetBindingPointKindForMidiControllerEvent resolves as BankedProgramNumber rather
			// than Trigger.
			if (value == MidiControllerEventKind.BankedProgramChange)
			{
				if (target)
					controller = -1;
				else
					controller = 0x808080;
				return;
			}

			// Otherwise reset
			controller = 0;
		}


		[JsonAttribute("sourceController")]
		int _sourceController;
		public int SourceController
		{
			get { return _sourceController; }
			set
			{
				// The controller number can change the value range through
				// GetControllerValueRange, so the range is smart-reset.
				BeginSmartResetSourceRange();
				_sourceController = value;
				EndSmartResetSourceRange();
				OnChangedRebind(false); 
			}
		}

		[JsonAttribute("targetObject")]
		internal string _targetObject;
		public string TargetObject
		{
			get { return _targetObject; }
			set 
			{
				// This mirrors the source setter, but it also adjusts the source's CC kind to suit
				// the new target. The notify flag comes from the state manager's Target behaviour.
				if (_targetObject != value)
				{
					BeginSmartResetTargetRange();
					_targetObject = value;

					_targetBindingPointName = null;
					var source = ResolveTarget();
					if (source != null)
					{
						var bindingPoints = source.GetBindingPoints(false, true);
						var firstBindingPoint = bindingPoints.FirstOrDefault();
						if (!firstBindingPoint.IsNone)
						{
							_targetBindingPointName = firstBindingPoint.UniqueName;
						}
					}

					// Revise midi kind
					if (ResolveTargetBindingPoint().IsMidi && _targetMidiEventKind == MidiControllerEventKind.None)
						_targetMidiEventKind = MidiControllerEventKind.ControlChange;

					// Remap knob CC resolution to/from switch if required
					RemapSourceCCKind();

					EndSmartResetTargetRange();
				}

				OnChangedRebind(_stateManager.GetExternalBehaviour(Behaviour.Target));
			}
		}

		[JsonAttribute("targetIndicies")]
		private object[] _targetIndicies;
		/// <summary>
		/// As with the source indices, the setter normalizes values and does not rebind.
		/// </summary>
		public object[] TargetIndicies
		{
			get { return _targetIndicies; }
			set { _targetIndicies = CleanIndicies(value); }
		}

		[JsonAttribute("targetBindingPointName")]
		string _targetBindingPointName;
		public string TargetBindingPoint
		{
			get { return _targetBindingPointName; }
			set
			{
				BeginSmartResetTargetRange();
				_targetBindingPointName = value;

				// Remap knob CC resolution to switch if required
				RemapSourceCCKind();

				EndSmartResetTargetRange();
				
				OnChangedRebind(_stateManager.GetExternalBehaviour(Behaviour.Target));
			}
		}

		/// <summary>
		/// This returns true when controller-specific defaults were applied.
		/// EndSmartResetSourceRange then leaves the range alone.
		/// </summary>
		public bool InitControllerDefaults()
		{
			// Apply controller defaults
			return ControllerDefaults.Instance.UpdateBinding(this);
		}


		/// <summary>
		/// The backing field is written directly, which skips the SourceMidiEventKind setter's
		/// controller remap and extra rebind. For example, a Trigger target turns ControlChange or
		/// ControlToggle into ControlSwitch, and a Fader target turns ControlButton back into
		/// ControlChange.
		/// </summary>
		void RemapSourceCCKind()
		{
			if (!ResolveSourceBindingPoint().IsMidi)
				return;

			var targetKind = ResolveTargetBindingPoint().Kind;
			switch (targetKind)
			{
				case BindingPointKind.Trigger:
					{
						var cc = SourceMidiEventKind;
						if (cc == MidiControllerEventKind.ControlChange || cc == MidiControllerEventKind.ControlToggle)
							_sourceMidiEventKind = MidiControllerEventKind.ControlSwitch;
						break;
					}

				case BindingPointKind.Switch:
					{
						var cc = SourceMidiEventKind;
						if (cc == MidiControllerEventKind.ControlChange)
							_sourceMidiEventKind = MidiControllerEventKind.ControlSwitch;
						break;
					}

				default:
					{
						var cc = SourceMidiEventKind;
						if (cc == MidiControllerEventKind.ControlButton || cc == MidiControllerEventKind.ControlSwitch || cc == MidiControllerEventKind.ControlToggle)
							_sourceMidiEventKind = MidiControllerEventKind.ControlChange;
						break;
					}
			}
		}

		[JsonAttribute("targetMidiEventKind")]
		MidiControllerEventKind _targetMidiEventKind = MidiControllerEventKind.None;
		public MidiControllerEventKind TargetMidiEventKind
		{
			get { return _targetMidiEventKind; }
			set 
			{
				if (_targetMidiEventKind != value)
				{
					// Take a stab at remapping to keep the controllers
					BeginSmartResetTargetRange();
					// On the target side, BankedProgramChange resets to -1 instead of the source
					// default.
					ResetControllerNumber(true, _targetMidiEventKind, value, ref _targetParameter);
					_targetMidiEventKind = value;
					EndSmartResetTargetRange();
					OnChangedRebind(false);
				}
			}
		}

		[JsonAttribute("targetParameter")]
		int _targetParameter;
		/// <summary>
		/// For MIDI targets this is the controller number. For other targets it is passed to
		/// SetBindableValue as its parameter argument.
		/// </summary>
		public int TargetParameter
		{
			get { return _targetParameter; }
			set 
			{ 
				BeginSmartResetTargetRange();
				_targetParameter = value; 
				EndSmartResetTargetRange();
				OnChangedRebind(false); 
			}
		}

		[JsonAttribute("latchMode")]
		Core.LatchMode _latchMode = Core.LatchMode.Toggle;
		public Core.LatchMode LatchMode
		{
			get { return _latchMode; }
			set { _latchMode = value; OnChangedRebind(_stateManager.GetExternalBehaviour(Behaviour.Target)); }
		}

		[JsonAttribute("inverted", Deprecated = true)]
		public bool _InvertedDeprecated
		{
			get { return _switchMode == Core.SwitchMode.Invert; }
			// The legacy boolean maps to the Invert and Normal switch modes.
			set { _switchMode = value ? Core.SwitchMode.Invert : Core.SwitchMode.Normal; }
		}


		[JsonAttribute("switchMode")]
		Core.SwitchMode _switchMode;
		public Core.SwitchMode SwitchMode
		{
			get { return _switchMode; }
			set { _switchMode = value; OnChangedRebind(_stateManager.GetExternalBehaviour(Behaviour.Target)); }
		}

		[JsonAttribute("controllerEncoding")]
		ControllerEncoding _controllerEncoding;
		public ControllerEncoding ControllerEncoding
		{
			get { return _controllerEncoding; }
			set { _controllerEncoding = value; OnChangedRebind(false); }
		}

		[JsonAttribute("relativeScaling")]
		float _relativeScaling = 1;
		public float RelativeScaling
		{
			get { return _relativeScaling; }
			set { _relativeScaling = value; OnChangedRebind(false); }
		}

		/// <summary>
		/// True only when the source kind is absolute and the target is a fader or volume control.
		/// These are the cases where the jump-prevention crossover check has meaning.
		/// </summary>
		public bool SupportsJumpPrevention
		{
			get
			{
				// Only absolute controllers
				switch (_sourceMidiEventKind)
				{
					case MidiControllerEventKind.ControlChange:
					case MidiControllerEventKind.ProgramChange:
					case MidiControllerEventKind.PitchBend:
					case MidiControllerEventKind.ChannelPressure:
					case MidiControllerEventKind.ControlChange14:
					case MidiControllerEventKind.BankedProgramChange:
					case MidiControllerEventKind.RPN:
					case MidiControllerEventKind.NRPN:
					case MidiControllerEventKind.RPNCoarse:
					case MidiControllerEventKind.RPNFine:
					case MidiControllerEventKind.NRPNCoarse:
					case MidiControllerEventKind.NRPNFine:
					case MidiControllerEventKind.PerNoteController:
						break;

					default:
						return false;
				}

				// Only to faders
				var tk = ResolveTargetBindingPoint().Kind;
				if (tk != BindingPointKind.Fader && tk != BindingPointKind.VolumeScalar)
					return false;

				return true;
			}
		}

		/// <summary>
		/// These copies of the ranges are taken at bind, with the volume float.MaxValue marker
		/// replaced. InvokeWithData only reads these, never the raw ranges.
		/// </summary>
		private float _sourceRangeMinResolved, _sourceRangeMaxResolved;
		private float _targetRangeMinResolved, _targetRangeMaxResolved;

		BindingMappingKind _mappingKindResolved;

		/// <summary>
		/// The smart-reset snapshot is static and shared by all bindings. Each Begin must be
		/// followed by its End on the same binding before any other Begin runs.
		/// </summary>
		static BindingMappingKind _smartMappingKind;
		static float _smartPreMin;
		static float _smartPreMax;


		// Source
		float _sourceRangeMin;
		/// <summary>
		/// This is serialized through the property, so loading runs the setter. That cancels the
		/// reset requested in OnJsonLoading, and on an unbound binding the rebind is a no-op.
		/// </summary>
		[JsonAttribute("sourceRangeMin")]
		public float SourceRangeMin
		{
			get { return _sourceRangeMin; }
			set 
			{ 
				_sourceRangeMin = value;
				OnChangedRebind(false);
				_resetSourceRangeOnBind = false;
			}
		}


		float _sourceRangeMax;
		[JsonAttribute("sourceRangeMax")]
		public float SourceRangeMax
		{
			get { return _sourceRangeMax; }
			set
			{
				_sourceRangeMax = value;
				OnChangedRebind(false);
				_resetSourceRangeOnBind = false;
			}
		}

		/// <summary>
		/// The range is replaced by the resolved point's natural range, for example 0..127 for a
		/// 128-value MIDI controller.
		/// </summary>
		void ResetSourceRange()
		{
			var sourceBindingPoint = ResolveSourceBindingPoint();
			_sourceRangeMin = sourceBindingPoint.RangeMin;
			_sourceRangeMax = sourceBindingPoint.RangeMax;
		}

		/// <summary>
		/// This records the point's natural range and the mapping kind before an edit.
		/// EndSmartResetSourceRange compares against them.
		/// </summary>
		void BeginSmartResetSourceRange()
		{
			var sourceBindingPoint = ResolveSourceBindingPoint();
			_smartMappingKind = MappingKind;
			_smartPreMin = sourceBindingPoint.RangeMin;
			_smartPreMax = sourceBindingPoint.RangeMax;
		}

		/// <summary>
		/// For example, switching the source from a 0..1 fader to a 0..127 CC changes the natural
		/// maximum, so the range becomes 0..127 and the encoding returns to Absolute. A change that
		/// keeps both range and mapping kind keeps the user's range.
		/// </summary>
		void EndSmartResetSourceRange()
		{
			// If we have any controller-specific defaults then don't reset the range here
			if (InitControllerDefaults())
				return;

			// Reset anyway?
			var sourceBindingPoint = ResolveSourceBindingPoint();

			if (
				sourceBindingPoint.RangeMin != _smartPreMin ||
				sourceBindingPoint.RangeMax != _smartPreMax ||
				MappingKind != _smartMappingKind)
			{
				_sourceRangeMin = sourceBindingPoint.RangeMin;
				_sourceRangeMax = sourceBindingPoint.RangeMax;

				// Reset controller resolution to normal when changing source
				_controllerEncoding = ControllerEncoding.Absolute;
			}
		}

		/// <summary>
		/// Clip is the default. See ClampSlideDiscard for what each mode does to values outside the
		/// source range.
		/// </summary>
		OutOfRangeMode _outOfRangeMode = OutOfRangeMode.Clip;
		[JsonAttribute("outOfRangeMode")]
		public OutOfRangeMode OutOfRangeMode
		{
			get { return _outOfRangeMode; }
			set 
			{ 
				_outOfRangeMode = value;
				OnChangedRebind(false);
			}
		}

		/// <summary>
		/// The curve object is created in the constructor and kept for the object's lifetime. Only
		/// its kind and amount are serialized, through the two properties below.
		/// </summary>
		Core.Curve _curve;
		[JsonAttribute("curveKind")]
		public Core.CurveKind CurveKind
		{
			get { return _curve.CurveKind; }
			set { _curve.CurveKind = value; OnChangedRebind(false); }
		}

		[JsonAttribute("curveAmount")]
		public double CurveAmount
		{
			get { return _curve.CurveAmount; }
			set { _curve.CurveAmount = value; OnChangedRebind(false); }
		}


		// Target
		float[] _targetSequence;
		/// <summary>
		/// This is used by InvokeValueFromSequence. A null or empty sequence falls back to sending
		/// the target maximum.
		/// </summary>
		[JsonAttribute("targetSequence")]
		public float[] TargetSequence
		{
			get { return _targetSequence; }
			set { _targetSequence = value; OnChangedRebind(_stateManager.GetExternalBehaviour(Behaviour.Target)); }
		}

		float _targetRangeMin;
		[JsonAttribute("targetRangeMin")]
		public float TargetRangeMin
		{
			get { return _targetRangeMin; }
			set 
			{
				_targetRangeMin = value; 
				OnChangedRebind(_stateManager.GetExternalBehaviour(Behaviour.Target));
				_resetTargetRangeOnBind = false;
			}
		}

		[JsonAttribute("targetTangeMax", Deprecated = true)]
		public float TargetRangeMax_deprecated { get { return TargetRangeMax; } set { TargetRangeMax = value; } }

		/// <summary>
		/// The default maximum of 1 matches the constructor's curve output range.
		/// </summary>
		float _targetRangeMax=1;
		[JsonAttribute("targetRangeMax")]
		public float TargetRangeMax
		{
			get { return _targetRangeMax; }
			set 
			{ 
				_targetRangeMax = value; 
				OnChangedRebind(_stateManager.GetExternalBehaviour(Behaviour.Target));
				_resetTargetRangeOnBind = false;
			}
		}

		void ResetTargetRange()
		{
			var targetBindingPoint = ResolveTargetBindingPoint();
			_targetRangeMin = targetBindingPoint.RangeMin;
			_targetRangeMax = targetBindingPoint.RangeMax;
		}

		void BeginSmartResetTargetRange()
		{
			var targetBindingPoint = ResolveTargetBindingPoint();
			_smartMappingKind = MappingKind;
			_smartPreMin = targetBindingPoint.RangeMin;
			_smartPreMax = targetBindingPoint.RangeMax;
		}

		/// <summary>
		/// Unlike the source side, no controller defaults are consulted here. A changed natural
		/// range or mapping kind always resets the target range and the encoding.
		/// </summary>
		void EndSmartResetTargetRange()
		{
			var targetBindingPoint = ResolveTargetBindingPoint();

			if (
				targetBindingPoint.RangeMin == _smartPreMin &&
				targetBindingPoint.RangeMax == _smartPreMax &&
				MappingKind == _smartMappingKind)
			{
				return;
			}

			_targetRangeMin = targetBindingPoint.RangeMin;
			_targetRangeMax = targetBindingPoint.RangeMax;
			_controllerEncoding = ControllerEncoding.Absolute;

			// Sequences start from the minimum
			if (MappingKind == BindingMappingKind.InvokeValueFromSequence)
				_targetRangeMax = _targetRangeMin;
		}

		/// <summary>
		/// NotSet is not written to the file. The getter turns it into Trigger when the bound
		/// source is a trigger and into None otherwise, so an unbound binding reports None.
		/// </summary>
		[JsonAttribute("scheduler", ExcludeIfEquals = BindingSchedulerKind.NotSet)]
		BindingSchedulerKind _scheduler = BindingSchedulerKind.NotSet;
		public BindingSchedulerKind Scheduler
		{
			get
			{
				if (_scheduler == BindingSchedulerKind.NotSet)
				{
					if (SupportsTriggerScheduler)
						return BindingSchedulerKind.Trigger;
					else
						return BindingSchedulerKind.None;
				}
				
				return _scheduler;
			}

			set
			{
				_scheduler = value; 
				// Scheduler and delays are read at dispatch time, so no rebind is needed. The
				// direct MIDI path, however, is chosen from _preDelay at bind.
				OnChangedNoRebind(_stateManager.GetExternalBehaviour(Behaviour.Delays));
			}
		}

		[JsonAttribute("preDelay")]
		int _preDelay;
		public int PreDelay
		{
			get { return _preDelay; }
			set { _preDelay = value; OnChangedNoRebind(_stateManager.GetExternalBehaviour(Behaviour.Delays)); }
		}

		[JsonAttribute("postDelay")]
		int _postDelay;
		public int PostDelay
		{
			get { return _postDelay; }
			set { _postDelay = value; OnChangedNoRebind(_stateManager.GetExternalBehaviour(Behaviour.Delays)); }
		}

		[JsonAttribute("blockingDelay")]
		bool _blockingDelay = true;
		public bool BlockingDelay
		{
			get { return _blockingDelay; }
			set { _blockingDelay = value; OnChangedNoRebind(_stateManager.GetExternalBehaviour(Behaviour.Delays)); }
		}

		/// <summary>
		/// One string serves several target kinds. Scripts store "command\nworking directory",
		/// sys-ex targets store a "SysExExpression:" prefix or a legacy macro, patch lists may
		/// store a "PatchList:" prefix, and GUI commands store the command text.
		/// </summary>
		[JsonAttribute("stringParameter")]
		string _stringParameter;
		string StringParameter
		{
			get { return _stringParameter; }
			set
			{
				_stringParameter = value; 
				// The compiled sys-ex expression is dropped, so EvaluateSysExExpression compiles
				// the new text.
				_sysexExpression = null;
				OnChangedRebind(_stateManager.GetExternalBehaviour(Behaviour.Target));
			}
		}

		// Color
		[JsonAttribute("slotColor")]
		BasicColor _slotColor;
		public BasicColor Color
		{
			get { return _slotColor; }
			// Color and notes do not affect delivery, so they notify without rebinding.
			set { _slotColor = value; OnChangedNoRebind(_stateManager.GetExternalBehaviour(Behaviour.SlotColor)); }
		}

		[JsonAttribute("userNotes")]
		string _userNotes;
		public string UserNotes
		{
			get { return _userNotes; }
			set { _userNotes = value; OnChangedNoRebind(_stateManager.GetExternalBehaviour(Behaviour.UserNotes)); }
		}



		/// <summary>
		/// Both ranges are marked for reset at the first bind. Any range key found in the file
		/// clears its mark through the setter.
		/// </summary>
		void IJsonLoading.OnJsonLoading(IJsonReader r)
		{
			_resetSourceRangeOnBind = true;
			_resetTargetRangeOnBind = true;
		}

		void IJsonLoaded.OnJsonLoaded(IJsonReader r)
		{
			// Convert indicies
			_sourceIndicies = CleanIndicies(_sourceIndicies);
			_targetIndicies = CleanIndicies(_targetIndicies);

			// Useful range?
			if (!_useSourceRange)
			{
				_useSourceRange = true;
				_resetSourceRangeOnBind = true;
			}
			if (!_useTargetRange)
			{
				_useTargetRange = true;
				_resetTargetRangeOnBind = true;
			}

			// Replace renamed objects
			// -> v1.7 globalMidiInPort.* => InputPortProvider.InputPort.midiSource.*
			if (_sourceObject != null)
			{
				if (_sourceObject.StartsWith("globalMidiInPort."))
				{
					// For example, "rackMidiInPort.Keys" becomes
					// "InputPortProvider.InputPort.midiSource.Rack: Keys".
					_sourceObject = string.Format("InputPortProvider.InputPort.midiSource.{0}", _sourceObject.Substring("globalMidiInPort.".Length));
				}
				if (_sourceObject.StartsWith("rackMidiInPort."))
				{
					_sourceObject = string.Format("InputPortProvider.InputPort.midiSource.Rack: {0}", _sourceObject.Substring("rackMidiInPort.".Length));
				}
			}
		}


		// State management
		string IStateManagerSite<SavedState>.ObjectKindName
		{
			get { return "Binding"; }
		}

		SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
		{
			// All target-side fields are captured whatever behaviours are requested. Source
			// settings are not part of a saved state, so recalling a state can change where a
			// binding sends but never what it listens to.
			return new SavedState()
			{
				Enabled = _enabled,
				UserNotes = _userNotes,
				SlotColor = _slotColor,
				Version = 3,
				TargetObject = _targetObject,
				TargetBindingPoint = TargetBindingPoint,
				TargetParameter = _targetParameter,
				TargetIndicies = _targetIndicies,
				LatchMode = _latchMode,
				SwitchMode = _switchMode,
				CurveKind = CurveKind,
				CurveAmount = CurveAmount,
				TargetRangeMin = _targetRangeMin,
				TargetRangeMax = _targetRangeMax,
				TargetSequence = _targetSequence,
				TargetMidiEventKind = _targetMidiEventKind,
				Scheduler = Scheduler,
				PreDelay = _preDelay,
				PostDelay = _postDelay,
				BlockingDelay = _blockingDelay,
				StringParameter = _stringParameter,
			};
		}

		SavedState IStateManagerSite<SavedState>.CreateMissingState()
		{
			// The returned state carries only the Enabled behaviour, set to false, so loading it
			// disables the binding.
			return new SavedState()
			{
				SavedBehaviour = Behaviour.Enabled,
				Enabled = false,
			};
		}

		/// <summary>
		/// Only the requested behaviours are applied, and the state's Version gates newer fields. A
		/// curve or enable change, or any Target load, leads to a rebind, while notes and colour
		/// only notify.
		/// </summary>
		void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
		{
			bool changed = false;
			bool rebind = false;

			if (behaviours.Contains(Behaviour.Enabled))
			{
				rebind |= _enabled != state.Enabled;
				_enabled = state.Enabled;
			}

			if (behaviours.Contains(Behaviour.UserNotes))
			{
				changed |= _userNotes != state.UserNotes;
				_userNotes = state.UserNotes;
			}

			if (behaviours.Contains(Behaviour.SlotColor))
			{
				changed |= !(_slotColor == state.SlotColor);
				_slotColor = state.SlotColor;
			}

			if (behaviours.Contains(Behaviour.Curve))
			{
				rebind |= _curve.CurveKind != state.CurveKind;
				rebind |= _curve.CurveAmount != state.CurveAmount;
				_curve.CurveKind = state.CurveKind;
				_curve.CurveAmount = state.CurveAmount;
			}

			if (behaviours.Contains(Behaviour.Target) && state.Version >= 1)
			{
				_targetBindingPointName = state.TargetBindingPoint;
				_targetObject = state.TargetObject;
				_targetIndicies = state.TargetIndicies;
				_targetParameter = state.TargetParameter;
				_latchMode = state.LatchMode;
				_switchMode = state.SwitchMode;
				_targetRangeMin = state.TargetRangeMin;
				_targetRangeMax = state.TargetRangeMax;
				_targetSequence = state.TargetSequence;

				if (state.Version >= 2)
				{
					_targetMidiEventKind = state.TargetMidiEventKind;
					_stringParameter = state.StringParameter;
					_sysexExpression = null;
				}

				// Version 1 states saved without a target range get the point's natural range
				// instead of the stored values.
				if (state.Version == 1 && !state.UseTargetRangeDeprecated)
				{
					ResetTargetRange();
				}

				rebind = true;
			}

			if (behaviours.Contains(Behaviour.Delays))
			{
				if (state.Version >= 2)
				{
					_preDelay = state.PreDelay;
					_postDelay = state.PostDelay;
					_blockingDelay = state.BlockingDelay;
				}

				// States older than version 3 have no scheduler, so it returns to NotSet and the
				// getter decides again from the bound source.
				if (state.Version >= 3)
					_scheduler = state.Scheduler;
				else
					_scheduler = BindingSchedulerKind.NotSet;
			}

			// Bound state no longer matches enabled state?
			if (!_boundSourcePoint.IsNone != EnabledResolved)
				rebind = true;

			// The check just above also forces a rebind when the group's enabled state and the
			// bound state disagree. A rebind returns early because OnChangedRebind already raises
			// Changed.
			if (rebind)
			{
				OnChangedRebind(false);
				return;
			}

			if (changed)
				OnChangedNoRebind(false);
		}

		/// <summary>
		/// The external state's fields are copied into the internal state for each requested
		/// behaviour. Version is overwritten with the level of the fields copied, so after Target
		/// and Delays from a version 3 external state it ends at 3.
		/// </summary>
		void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState stateExternal, StateBehaviourSet behaviours)
		{
			if (behaviours.Contains(Behaviour.Enabled))
			{
				stateInternal.Enabled = stateExternal.Enabled;
			}

			if (behaviours.Contains(Behaviour.UserNotes))
			{
				stateInternal.UserNotes = stateExternal.UserNotes;
			}

			if (behaviours.Contains(Behaviour.SlotColor))
			{
				stateInternal.SlotColor = stateExternal.SlotColor;
			}

			if (behaviours.Contains(Behaviour.Curve))
			{
				stateInternal.CurveKind = stateExternal.CurveKind;
				stateInternal.CurveAmount = stateExternal.CurveAmount;
			}

			if (behaviours.Contains(Behaviour.Target))
			{
				if (stateExternal.Version >= 1)
				{
					stateInternal.Version = 1;
					stateInternal.TargetObject = stateExternal.TargetObject;
					stateInternal.TargetBindingPoint = stateExternal.TargetBindingPoint;
					stateInternal.TargetParameter = stateExternal.TargetParameter;
					stateInternal.LatchMode = stateExternal.LatchMode;
					stateInternal.SwitchMode = stateExternal.SwitchMode;
					stateInternal.TargetRangeMin = stateExternal.TargetRangeMin;
					stateInternal.TargetRangeMax = stateExternal.TargetRangeMax;
					stateInternal.TargetSequence = stateExternal.TargetSequence;
				}

				if (stateExternal.Version >= 2)
				{
					stateInternal.Version = 2;
					stateInternal.TargetMidiEventKind = stateExternal.TargetMidiEventKind;
					stateInternal.StringParameter = stateExternal.StringParameter;
				}
			}

			if (behaviours.Contains(Behaviour.Delays))
			{
				if (stateExternal.Version >= 2)
				{
					stateInternal.Version = 2;
					stateInternal.PreDelay = stateExternal.PreDelay;
					stateInternal.PostDelay = stateExternal.PostDelay;
					stateInternal.BlockingDelay = stateExternal.BlockingDelay;
				}

				if (stateExternal.Version >= 3)
				{
					stateInternal.Version = 3;
					stateInternal.Scheduler = stateExternal.Scheduler;
				}
			}
		}

		void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
		{
			// The rack is told that the change came from a binding.
			OwningRack?.SetModified(notifyParentSong, ModifySource.BindingContext);
		}

		public string id
		{
			// For example, UniqueID 42 gives "binding.42".
			get { return string.Format("binding.{0}", UniqueID); }
		}

		IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours()
		{
			// Without a manager no behaviours are offered, so an unowned binding cannot take part
			// in state recall.
			if (OwningManager == null)
				yield break;

			yield return new StateBehaviour(Behaviour.Enabled, Translation.T("Enabled"));
			yield return new StateBehaviour(Behaviour.UserNotes, Translation.T("Comments"));
			yield return new StateBehaviour(Behaviour.Delays, Translation.T("Delays"));
			yield return new StateBehaviour(Behaviour.SlotColor, Translation.T("Color"));
			yield return new StateBehaviour(Behaviour.Target, Translation.T("Target"));
			yield return new StateBehaviour(Behaviour.Curve, Translation.T("Curve"));
		}

		IStateManager IObjectWithState.StateManager
		{
			get { return _stateManager; }
		}

		string IObjectWithState.ObjectKindDisplayName
		{
			get { return Translation.T("Binding"); }
		}

		RackBase IObjectWithState.RackBase
		{
			get { return OwningRack; }
		}


		/// <summary>
		/// Every non-null, non-string entry becomes an int through Convert.ToInt32, so a long 3 or
		/// a double 3.0 becomes 3. The array is changed in place and returned, and null input
		/// returns null.
		/// </summary>
		static object[] CleanIndicies(object[] indicies)
		{
			if (indicies == null)
				return null;

			for (int i = 0; i < indicies.Length; i++)
			{
				if (indicies[i] == null)
					continue;

				// Convert to int
				if (!(indicies[i] is string))
				{
					indicies[i] = Convert.ToInt32(indicies[i]);
				}
			}

			return indicies;
		}

		/// <summary>
		/// Returns true with the new name when current is exactly from, or when it is a MIDI port
		/// under from and to starts with one of the listed prefixes. For example, "Synth.midiIn.x"
		/// renamed from "Synth" to "Plugin.Lead" gives "Plugin.Lead.midiIn.x".
		/// </summary>
		private static bool Rename(string current, string from, string to, out string adjustedTo)
		{
			if (current == null)
			{
				adjustedTo = null;
				return false;
			}

			// Match on exact name
			if (current == from)
			{
				adjustedTo = to;
				return true;
			}

			// Match on midi port
			if (current.StartsWith(from + ".midi", StringComparison.InvariantCultureIgnoreCase))
			{
				// Check to ensure the target type is allowed a Midi port
				foreach (var prefix in new string[]{ "Plugin.", "RackHost.", "MediaPlayer.", "InputPortProvider.", "OutputPortProvider."})
				{
					if (to.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
					{
						// The prefix is written in its listed casing, followed by the rest of to,
						// followed by the port suffix from current.
						adjustedTo = prefix + to.Substring(prefix.Length) + current.Substring(from.Length);
						return true;
					}
				}
			}

			// Nope
			adjustedTo = null;
			return false;
		}


		/// <summary>
		/// This renames the source, the target and the target names inside every saved state, and
		/// records the old names in one undo entry. Names change in the fields only, with no
		/// rebind.
		/// </summary>
		internal void ObjectRenamed(string from, string to, List<RenameEntry> undo)
		{
			RenameEntry undoEntry = null;

			// Rename source
			string newSourceObject;
			Rename(SourceObject, from, to, out newSourceObject);

			// Rename target
			string newTargetObject;
			Rename(TargetObject, from, to, out newTargetObject);

			// Rename now
			if (newSourceObject != null || newTargetObject != null)
			{
				undoEntry = new RenameEntry();
				undoEntry.Binding = this;

				if (newSourceObject != null)
				{
					undoEntry.OldSourceName = SourceObject;
					_sourceObject = newSourceObject;
				}

				if (newTargetObject != null)
				{
					undoEntry.OldTargetName = TargetObject;
					_targetObject = newTargetObject;
				}
				FireChanged();
			}

			// Rename saved states
			foreach (var ss in this._stateManager.SavedStatesDictionary)
			{
				// Rename target
				newTargetObject = null;
				Rename(ss.Value.TargetObject, from, to, out newTargetObject);
				if (newTargetObject != null)
				{
					// Create undo entry?
					if (undoEntry == null)
					{
						undoEntry = new RenameEntry();
						undoEntry.Binding = this;
					}
					if (undoEntry.RenamedStates == null)
					{
						undoEntry.RenamedStates = new Dictionary<long, string>();
					}
					// The state's key is recorded with its old target name, so UndoRename can
					// restore it even if other states were added later.
					undoEntry.RenamedStates.Add(ss.Key, ss.Value.TargetObject);

					// Rename the target
					ss.Value.TargetObject = newTargetObject;
				}
			}

			// Store undo
			if (undoEntry != null)
			{
				undo.Add(undoEntry);
			}
		}


		/// <summary>
		/// Only names that were recorded are restored. States removed since the rename are skipped,
		/// and Changed is raised without a rebind.
		/// </summary>
		internal void UndoRename(RenameEntry e)
		{
			if (e.OldSourceName != null)
				_sourceObject = e.OldSourceName;

			if (e.OldTargetName != null)
				_targetObject = e.OldTargetName;

			if (e.RenamedStates != null)
			{
				foreach (var kvp in e.RenamedStates)
				{
					SavedState state;
					if (this._stateManager.SavedStatesDictionary.TryGetValue(kvp.Key, out state))
					{
						state.TargetObject = kvp.Value;
					}
				}
			}

			e.Binding.FireChanged();
		}


		// Bidi support
		public string BidiBindingError
		{
			// This is set by BindInternal when the reverse binding cannot be built or fails to
			// resolve, and cleared at the next bind or unbind.
			get;
			private set;
		}

		public bool BidiBindingErrorShown
		{
			get;
			set;
		}


		[JsonAttribute("bidiBindingMode")]
		BindingBidiMode _bidiMode;
		public BindingBidiMode BidiMode
		{
			get { return _bidiMode; }
			set 
			{ 
				// Turning bidirectional mode off resets the shown flag, so a later error is shown
				// again.
				if (value == BindingBidiMode.None)
					BidiBindingErrorShown = false;

				if (_bidiMode != value)
				{
					_bidiMode = value; 
					OnChangedRebind(false);
				}
			}
		}


		/// <summary>
		/// Validation failures in CreateReverseBidiBinding are thrown as this type and turned into
		/// BidiBindingError text.
		/// </summary>
		class BidiBindingException : Exception
		{
			public BidiBindingException(string reason)
				: base(reason)
			{
			}
		}


		public bool SupportsTriggerScheduler
		{
			// This reads the bound point, so it is false while unbound. The Scheduler getter then
			// reports None for NotSet.
			get { return _boundSourcePoint.IsTrigger; }
		}

		/// <summary>
		/// This builds a binding running from this target back to this source, with ranges swapped
		/// and the curve inverted. It throws BidiBindingException with a reason when the shape is
		/// unsupported or the reverse objects and points cannot be found.
		/// </summary>
		private Binding CreateReverseBidiBinding()
		{
			if (_bidiMode == BindingBidiMode.None)
				return null;

			// Must be from a MIDI controller 
			if (!ResolveSourceBindingPoint().IsMidi)
			{
				throw new BidiBindingException(Translation.T("the source must be a MIDI binding point"));
			}

			// Target can't be MIDI
			if (ResolveTargetBindingPoint().IsMidi)
			{
				throw new BidiBindingException(Translation.T("MIDI targets aren't supported"));
			}

			// Source event kind must be supported
			switch (_sourceMidiEventKind)
			{
				case MidiControllerEventKind.ControlChange:
				case MidiControllerEventKind.ProgramChange:
				case MidiControllerEventKind.PitchBend:
				case MidiControllerEventKind.ChannelPressure:
				case MidiControllerEventKind.ControlChange7:
				case MidiControllerEventKind.ControlToggle:
				case MidiControllerEventKind.ControlChange14:
				case MidiControllerEventKind.BankedProgramChange:
				case MidiControllerEventKind.RPN:
				case MidiControllerEventKind.NRPN:
				case MidiControllerEventKind.RPNCoarse:
				case MidiControllerEventKind.RPNFine:
				case MidiControllerEventKind.NRPNCoarse:
				case MidiControllerEventKind.NRPNFine:
					break;

				default:
					throw new BidiBindingException(Translation.T("the source MIDI event kind isn't supported"));
			}

			// Source Channel must be specific
			if (!_sourceBindingPointName.StartsWith("Ch"))
			{
				throw new BidiBindingException(Translation.T("the source MIDI channel can't be omni"));
			}


			// Can't have a condition
			if (_condition.op1 != ComparisonOperator.None)
			{
				throw new BidiBindingException(Translation.T("the binding can't have a condition"));
			}


			// Build new binding
			var source=_sourceObject.Replace("InputPortProvider.", "OutputPortProvider.").Replace(".InputPort.", ".OutputPort.").Replace(".midiSource.", ".midiTarget.");
			source = new Regex(@"\b(in|input)\b", RegexOptions.IgnoreCase).Replace(source, delegate(Match match)
			{
                // Only the exact casings listed are swapped. A mixed-case match such as "iN" is
                // returned unchanged.
                switch (match.Value)
                {
					case "in":
						return "out";

					case "In":
						return "Out";

					case "IN":
						return "OUT";

					case "input":
						return "output";

					case "Input":
						return "Output";

					case "INPUT":
						return "OUTPUT";
				}

				return match.Value;
            });
			// SourceObject and TargetObject are set before their binding point names because their
			// setters clear the names. OwningGroup comes last, so the setters above run without a
			// rack to resolve against.
			var b = new Binding()
			{
				SourceRangeMin = _targetRangeMin,
				SourceRangeMax = _targetRangeMax,
				TargetRangeMin = _sourceRangeMin,
				TargetRangeMax = _sourceRangeMax,
				CurveAmount = _curve.CurveAmount,
				CurveKind = Core.Curve.InverseCurveKind(_curve.CurveKind),
				OutOfRangeMode = _outOfRangeMode,
				
				RoutingMode = MidiHookRoutingMode.Exclusive,
				
				Enabled = true,
				SourceObject = _targetObject,
				SourceIndicies = _targetIndicies,
				SourceBindingPoint = _targetBindingPointName,
				SourceMidiEventKind = _targetMidiEventKind,
				SourceParameter = null,
				TargetObject = source,
				TargetIndicies = _sourceIndicies,
				TargetBindingPoint = _sourceBindingPointName,
				TargetMidiEventKind = _sourceMidiEventKind,
				TargetParameter = _sourceController,
				OwningGroup = OwningGroup,
			};

			// Check it works
			if (b.ResolveSource() == null)
			{
				throw new BidiBindingException(string.Format(Translation.T("there is no source object with the same name as the binding's target: '{0}'"), b.SourceObject));
			}
			if (b.ResolveTarget() == null)
			{
				throw new BidiBindingException(string.Format(Translation.T("there is no target object with the same name as the binding's source: '{0}'"), b.TargetObject));
			}
			if (b.ResolveSourceBindingPoint().IsNone)
			{
				throw new BidiBindingException(Translation.T("there is no matching reverse binding point for the binding's target"));
			}
			if (b.ResolveTargetBindingPoint().IsNone)
			{
				throw new BidiBindingException(Translation.T("there is no matching reverse binding point for the binding's source"));
			}

			return b;
		}

		[JsonAttribute("routingMode")]
		MidiHookRoutingMode _routingMode;
		public MidiHookRoutingMode RoutingMode
		{
			get { return _routingMode; }
			set { _routingMode = value; OnChangedRebind(false); }
		}


		[JsonAttribute("triggerPeriod")]
		int _triggerPeriod;
		public int TriggerPeriod
		{
			get { return _triggerPeriod; }
			set
			{
				if (_triggerPeriod != value)
				{
					_triggerPeriod = value;
					OnChangedRebind(false);
				}
			}
		}
		/// <summary>
		/// Zero means nothing has passed yet, so the first event always passes.
		/// </summary>
		private uint _lastTriggerTime;


		public bool SupportsRoutingMode
		{
			get
			{
				// Routing modes only apply to hook entries, which only MIDI sources create.
				return ResolveSourceBindingPoint().IsMidi;
			}
		}


		// Comparison
		public static float SafeNormalize(int index, int count)
		{
			// Handle boundary conditions with a minimum of two count (avoids divide by zero)
			if (count < 2)
				return 0;
			if (index < 0)
				return 0;

			// For example, index 2 of 5 gives 2 / 4 = 0.5.
			return (float)index / (count - 1);
		}

		/// <summary>
		/// This turns a MIDI event kind and controller into a binding point kind. For example, a
		/// source ProgramChange with controller -1 is ProgramNumber and with 5 is Trigger.
		/// Remaining kinds go by value range: 0 gives Trigger, 1 gives Switch, and larger ranges
		/// give PitchBend or Integer.
		/// </summary>
		public static BindingPointKind GetBindingPointKindForMidiControllerEvent(MidiControllerEventKind eventKind, int controller, bool target)
		{
			switch (eventKind)
			{
				case MidiControllerEventKind.ProgramChange:
					return controller < 0 ? BindingPointKind.ProgramNumber : BindingPointKind.Trigger;

				case MidiControllerEventKind.PerNoteController:
					if (target)
						return BindingPointKind.Integer;
					return controller < 0 ? BindingPointKind.Integer : BindingPointKind.Trigger;

				case MidiControllerEventKind.NoteOn:
				case MidiControllerEventKind.NoteOff:
					if (!target)
						return controller < 0 ? BindingPointKind.Integer : BindingPointKind.Trigger;
					// Note events on the target side go to the value-range switch below.
					break;

				case MidiControllerEventKind.BankedProgramChange:
					if (target)
						return BindingPointKind.BankedProgramNumber;
					return (controller & 0x808080) == 0 ? BindingPointKind.Trigger : BindingPointKind.BankedProgramNumber;

				case MidiControllerEventKind.SysexExpression:
					return BindingPointKind.SysExExpression;
			}

			switch (MidiControllerEvent.GetControllerValueRange(eventKind, controller))
			{
				case 0:
					return BindingPointKind.Trigger;

				case 1:
					return BindingPointKind.Switch;

				default:

					if (eventKind == MidiControllerEventKind.PitchBend)
						return BindingPointKind.PitchBend;

					return BindingPointKind.Integer;
			}
		}


		/// <summary>
		/// This is recomputed on every read from freshly resolved points. BindInternal stores a
		/// snapshot in _mappingKindResolved, and the smart-reset methods compare two reads.
		/// </summary>
		public BindingMappingKind MappingKind
		{
			get
			{
				var sourcePoint = ResolveSourceBindingPoint();
				var targetPoint = ResolveTargetBindingPoint();
				// Indexed by the source's ConvertedKind, which is Switch when a condition is set,
				// and by the target's Kind. Kinds past the table's ends are looked up as what they
				// carry: a pitch bend or program number source as an integer, a data source on the
				// carry row, a target past the last column (sys-ex expression...) as an object.
				int sourceKind = (int)sourcePoint.ConvertedKind, targetKind = (int)targetPoint.Kind;
				if (sourceKind >= BindingPointKindMapping.Table.GetLength(0))
					sourceKind = sourcePoint.ConvertedKind <= BindingPointKind.BankedProgramNumber ? (int)BindingPointKind.Integer : (int)BindingPointKind.Midi;
				if (targetKind >= BindingPointKindMapping.Table.GetLength(1))
					targetKind = (int)BindingPointKind.Object;
				var km=BindingPointKindMapping.Table[sourceKind, targetKind];

				// A switch source resolves to a range of 0..0, so it is not mapped by range: it
				// sends off/on as the target's minimum/maximum.
				if (km == BindingMappingKind.InvokeValueFromHighOneAndMapRange && sourcePoint.ConvertedKind == BindingPointKind.Switch)
					return BindingMappingKind.InvokeValueFromLowFive;

				// Upgrade range mapping to relative controller delta if the source is a midi controller
				if (km == BindingMappingKind.InvokeValueFromHighOneAndMapRange &&
					ResolveSourceBindingPoint().IsMidi &&
					!ResolveTargetBindingPoint().IsMidi)
				{
					return BindingMappingKind.ApplyRelativeControllerDelta;
				}

				return km;
			}
		}



		// Source op
		public bool UsesObject(IBindable obj)
		{
			// Check source
			if (SourceObject == obj.Class.Name || obj.Class.AliasNames.Contains(SourceObject))
				return true;

			// Check destination
			if (TargetObject == obj.Class.Name || obj.Class.AliasNames.Contains(TargetObject))
				return true;

			// Nope
			return false;
		}


		// Parameters
		public string ScriptCommand
		{
			// For example, "run.sh\n/tmp" gives the command "run.sh". The value is null unless the
			// target point takes a string parameter.
			get
			{
				if (ResolveTargetBindingPoint().ParameterKind != BindingPointParameterKind.String)
					return null;
				if (_stringParameter==null)
					return null;
				var p=_stringParameter.Split('\n');
				if (p.Length == 0)
					return null;
				return p[0];
			}
			set
			{
				// Both parts are rewritten. A null working directory is formatted as empty, so the
				// result is "command\n".
				StringParameter = string.Format("{0}\n{1}", value, ScriptWorkingDirectory);
			}
		}

		public string ScriptWorkingDirectory
		{
			get
			{
				if (ResolveTargetBindingPoint().ParameterKind != BindingPointParameterKind.String)
					return null;
				if (_stringParameter == null)
					return null;
				var p = _stringParameter.Split('\n');
				// A string without a newline has no working directory.
				if (p.Length <= 1)
					return null;
				return p[1];
			}
			set
			{
				StringParameter = string.Format("{0}\n{1}", ScriptCommand, value);
			}
		}

		public string SysexExpression
		{
			// A stored "SysExExpression:" value is returned without its prefix. Any other text is
			// treated as a legacy macro and converted.
			get
			{
				// Valid only for midi targets
				if (!ResolveTargetBindingPoint().IsMidi)
					return null;

				if (_stringParameter == null)
					return null;

				if (_stringParameter.StartsWith("SysExExpression:"))
					return _stringParameter.Substring("SysExExpression:".Length);
				else
					return ConvertSysExMacroToExpression(_stringParameter);
			}
			set
			{
				// Valid only for midi targets
				if (!ResolveTargetBindingPoint().IsMidi)
					return;

				// Setting goes through StringParameter, so the compiled expression cache is
				// dropped and the binding rebinds.
				StringParameter = string.Format("SysExExpression:{0}", value);
			}
		}

		public string PatchListFileName
		{
			get
			{
				// The patch list name stored with the app for the target object wins over the
				// local string.
				var listName = ObvolioApp.Instance.GetPatchListFileName(TargetObject);
				if (listName != null)
					return listName;

				if (_stringParameter == null)
					return null;

				if (_stringParameter.StartsWith("PatchList:"))
					return _stringParameter.Substring("PatchList:".Length);
				else
					return null;
			}
			set
			{
				// When the app stores the name itself, the local copy is cleared. This setter
				// neither rebinds nor notifies.
				if (ObvolioApp.Instance.SetPatchListFileName(TargetObject, value))
				{
					_stringParameter = null;
				}
				else
				{
					_stringParameter = string.Format("PatchList:{0}", value);
				}
			}
		}

		/// <summary>
		/// _sysexExpression is the compiled form of SysexExpression, built on first evaluation. It
		/// is cleared whenever the string parameter is replaced.
		/// </summary>
		SysexExpression _sysexExpression;
		/// <summary>
		/// This returns null with a null errorMessage when there is no expression. Expressions see
		/// "value", "userNote" and, when owned, the rack's global scope. Failures are logged and
		/// returned as null plus a message.
		/// </summary>
		public byte[] EvaluateSysExExpression(object value, out string errorMessage)
		{
			errorMessage = null;
			if (string.IsNullOrEmpty(SysexExpression))
			{
				return null;
			}

			try
			{
				if (_sysexExpression == null)
				{
					_sysexExpression = new SysexExpression(SysexExpression);
				}

				NameScope scope = new NameScope();
				scope.Add("value", value);
				scope.Add("userNote", _userNotes);
				CompositeScope cscope = new CompositeScope();
				cscope.Add(scope);
				if (OwningRack != null)
					cscope.Add(OwningRack.Environment.GlobalScope);

				return _sysexExpression.Eval(cscope);
			}
			catch(Exception x)
			{
				Log.Exception("Error evaluating sys-ex expression '"+SysexExpression+"'", x);
				errorMessage = x.Message;
				return null;
			}
		}

		public string GuiCommand
		{
			get
			{
				if (ResolveTargetBindingPoint().ParameterKind != BindingPointParameterKind.GuiCommand)
					return null;
				return _stringParameter;
			}
			set
			{
				if (ResolveTargetBindingPoint().ParameterKind != BindingPointParameterKind.GuiCommand)
					return;
				StringParameter = value;
			}
		}
		public static string ConvertSysExMacroToExpression(string str)
		{
			string typeString;
			string hexString;
			if (SysExMacros.ExpandMacros(str, out hexString, out typeString))
			{
				byte[] bytes;
				string dummy;
				if (SysExMacros.ParseBytes(hexString, out bytes, out dummy) && bytes!=null && bytes.Length>0)
				{
					// For example, parsed bytes 1 and 2 give x"01 02". Failure to expand or parse
					// gives an empty string.
					return string.Format("x\"{0}\"", string.Join(" ", bytes.Select(x => x.ToString("X2"))));
				}
			}

			return "";
		}

		/// <summary>
		/// This returns true only when the event matched this binding and was dispatched. A trigger
		/// source can map the incoming point id and custom number to a value; other sources must
		/// match the id exactly.
		/// </summary>
		internal bool InvokeTrigger(string SourceObject, int BindingPointID, int customNumber, BindingScheduler triggerScheduler)
		{
			if (_boundSourcePoint.IsNone || _boundTargetPoint.IsNone)
				return false;
			if (_boundSourcePoint.Class.Name != SourceObject)
				return false;

			float triggerValue = 0;

			// Map unique id to value when trigger source
			var triggerSource = _boundSourcePoint.Object as IBindableTriggerSource;
			if (triggerSource!=null)
			{
				if (!triggerSource.MapTriggerValue(_boundSourcePoint.Id, _sourceController, BindingPointID, customNumber, ref triggerValue))
					return false;
			}
			else
			{
				if (_boundSourcePoint.Id != BindingPointID)
					return false;
			}

			// The trigger check comes after the mapping step, so a trigger source's
			// MapTriggerValue runs even for a non-trigger bound point.
			if (!_boundSourcePoint.IsTrigger)
				return false;

			InvokeWithData(triggerValue, null, CoreEngine.SystemTimeMS(), triggerScheduler);
			return true;
		}

		// User invoke
		public bool CanUserInvoke
		{
			get
			{
				// The target kind is read from the bound point, so an unbound binding only
				// qualifies through its source value.
				return GetSourceValue() != null || _boundTargetPoint.Kind == BindingPointKind.Trigger;
			}
		}

		public void UserInvoke()
		{
			// Ignore scheduling
			var save = _scheduler;
			_scheduler = BindingSchedulerKind.None;
			try
			{
				var data = GetSourceValue();
				if (data is float)
				{
					InvokeWithData((float)data, null);
				}
				else
				{
					InvokeWithData(0, data);
				}
			}
			finally
			{
				_scheduler = save;
			}
		}

		public void Resend()
		{
			// This checks only _enabled, not the group. Only value-carrying source kinds are
			// resent, using the last pushed value if there is one.
			if (!_enabled)
				return;

			// Check source kind
			var sourceKind = ResolveSourceBindingPoint().Kind;
			switch (sourceKind)
			{
				case BindingPointKind.Switch:
				case BindingPointKind.Fader:
				case BindingPointKind.VolumeScalar:
				case BindingPointKind.Integer:
				case BindingPointKind.AutomationMode:
				case BindingPointKind.PitchBend:
				case BindingPointKind.ProgramNumber:
				case BindingPointKind.BankedProgramNumber:
				case BindingPointKind.SysExExpression:
				case BindingPointKind.TriggerWithData:
					break;

				default:
					return;
			}


			// Get source
			var sourceValue = GetSourceValue();
			if (sourceValue == null)
				return;

			if (sourceValue is float)
			{
				InvokeWithData((float)sourceValue, null);
			}
			else
			{
				InvokeWithData(0, sourceValue);
			}
		}

		/// <summary>
		/// Returns false only when Discard drops the value. For Clip with a 0..127 range, 130
		/// becomes 127, and with an inverted 127..0 range, -5 becomes 0.
		/// </summary>
		bool ClampSlideDiscard(ref float value, ref float min, ref float max)
		{
			switch (_outOfRangeMode)
			{
				case OutOfRangeMode.Slide:
					{
						// Slide moves the window to follow the value. For example, with 0..100 and
						// offset 0, a value of 120 sets the offset to 20, and the returned window
						// is 20..120, so a later 50 maps to 0.3.
						if (min < max)
						{
							if (value < min + _slideOffset)
							{
								_slideOffset = value - min;
								value = min + _slideOffset;
							}
							else if (value > max + _slideOffset)
							{
								_slideOffset = value - max;
								value = max + _slideOffset;
							}
						}
						else
						{
							if (value < max + _slideOffset)
							{
								_slideOffset = value - max;
								value = max + _slideOffset;
							}
							else if (value > min + _slideOffset)
							{
								_slideOffset = value - min;
								value = min + _slideOffset;
							}
						}
						min = min + _slideOffset;
						max = max + _slideOffset;
						break;
					}

				case OutOfRangeMode.Clip:
					if (min < max)
					{
						if (value < min) value = min;
						if (value > max) value = max;
					}
					else
					{
						if (value < max) value = max;
						if (value > min) value = min;
					}
					break;

				case OutOfRangeMode.Discard:
					if (min < max)
					{
						if (value < min || value > max)
							return false;
					}
					else
					{
						if (value < max || value > min)
							return false;
					}
					break;
			}
			return true;
		}

		static string FormatInvokeTime(uint? invokeTime) 
		{
			// Times are shown relative to Log.BaseTime, and an unscheduled call shows as "(now)".
			if (invokeTime.HasValue)
				return (invokeTime.Value-Log.BaseTime).ToString();
			else
				return "(now)";
		}

		void InvokeWithData(
			float floatValue,
			object dataValue)
		{
			// Values pushed without an event time use the current system time and no trigger
			// scheduler.
			InvokeWithData(floatValue, dataValue, CoreEngine.SystemTimeMS(), null);
		}

		/// <summary>
		/// Pipeline: suppression check, condition, re-entrancy guard, scheduling, rate limit,
		/// mapping by kind, then MIDI injection or target delivery. Early returns inside the try
		/// still clear _dispatching in the finally.
		/// </summary>
		void InvokeWithData(
			float floatValue,		// Value needed for CC and scalar updates
			object dataValue,		// Not null for all other updates
			uint eventTime,
			BindingScheduler triggerScheduler)
		{
			// Check suppressed
			if (_halfSuppress)
				return;

			// Evaluate condition
			if (_condition.op1 != ComparisonOperator.None)
			{
				// For example, with a condition whose result stays true, only the first value goes
				// through. The forwarded value is 1 for a match and 0 otherwise, and the outcome
				// is recorded even when the guard below drops the call.
				var result = _condition.DoesMatch(floatValue);

				// Already sent result?
				if (_lastConditionResult != null && _lastConditionResult.Value == result)
					return;

				_lastConditionResult = result;

				// Change event to 0/1
				floatValue = result ? 1 : 0;
			}

			// Dispatching?
			if (_dispatching)
				return;

			// Protect from re-entrant invocations
			_dispatching = true;

			// Apply scheduling
			BindingScheduler scheduler = null;
			// Rack uses the manager's scheduler. Trigger uses the scheduler passed in, which is
			// null except through InvokeTrigger, so plain value events are not scheduled.
			switch (Scheduler)
			{
				case BindingSchedulerKind.None:
					if (_preDelay != 0)
					{
						// When no scheduler specified but a pre-delay is
						// specified, use a temporary scheduler designed 
						// just for this purpose
						_transientScheduler.Reset();
						// The shared transient scheduler is reset before each use, so no earlier
						// schedule adds to this pre-delay.
						scheduler = _transientScheduler;
					}
					break;

				case BindingSchedulerKind.Global:
					scheduler = _globalScheduler;
					break;

				case BindingSchedulerKind.Rack:
					scheduler = OwningManager.Scheduler;
					break;

				case BindingSchedulerKind.Trigger:
					scheduler = triggerScheduler;
					break;
			}

			// Queue delayed actions
			uint? invokeTime = null;
			if (scheduler != null)
			{
				// Schedule binding and capture absolute invoke time
				invokeTime = scheduler.ScheduleBinding(_preDelay, _postDelay);
			}

			try
			{
				// Check if this is a rate limited binding
				if (_triggerPeriod != 0)
				{
					// Calculate diff with last trigger
					var time = CoreEngine.SystemTimeMS();
					// A last time of 0 lets the first event through. Dropped events still count as
					// activity in neither place.
					if (time-_lastTriggerTime < _triggerPeriod && _lastTriggerTime > 0)
						return;
					_lastTriggerTime = time;
				}

				// Generate activity
                OnActivity();

				// With binding tracing on, each event is logged with the data value when present,
				// otherwise the float.
				if ((ObvolioApp.Instance.DebugFlags & DebugFlags.TraceBindings) != 0)
				{
					Obvolio.Core.Log.WriteLine(string.Format("Binding {0} - source triggered with value {1} for time {2}", Description, dataValue == null ? floatValue : dataValue, FormatInvokeTime(invokeTime)));
				}

				// Map binding
				var mapping = _mappingKindResolved;
				// Relative modes fall back for absolute encodings. A delta mapping becomes
				// ordinary range mapping, and PosNeg stepping becomes a pass-through.
				if (mapping == BindingMappingKind.ApplyRelativeControllerDelta && !IsRelativeControllerEncoding(_controllerEncoding))
					mapping = BindingMappingKind.InvokeValueFromHighOneAndMapRange;

				if (mapping == BindingMappingKind.ToggleSwitchPosNeg && !IsRelativeControllerEncoding(_controllerEncoding))
					mapping = BindingMappingKind.UseSourceValue;

				switch (mapping)
				{
					case BindingMappingKind.InvokeValueFromHighPressed:
						// HighPressedLowNotPressed always sends 1 and LowPressedHighNotPressed
						// always sends 0. Toggle reads the target's current value and sends 1 if
						// it was 0, otherwise 0.
						switch (_latchMode)
						{
							case Core.LatchMode.HighPressedLowNotPressed:
								floatValue = 1.0f;
								break;

							case Core.LatchMode.LowPressedHighNotPressed:
								floatValue = 0.0f;
								break;

							case Core.LatchMode.Toggle:
								if (_boundTargetPoint.Object is IBindableMidiTarget)
								{
									// A MIDI target's current value comes from the muxer's last CC
									// for that channel and parameter. A non-muxer MIDI target
									// always gets 0.
									var muxer=(_boundTargetPoint.Object as IBindableMidiTarget).GetMidiTarget() as MidiMuxer;
									if (muxer!=null)
									{
										var v=muxer.GetCCValue((int)_boundTargetPoint.Id, _targetParameter);
										floatValue = v == 0 ? 1 : 0;
									}
									else
									{
										floatValue = 0;
									}
								}
								else
								{
									try
									{
										// A target that does not implement reading keeps the
										// received value.
										floatValue = (_boundTargetPoint.Object as IBindableValue).GetBindableValue(_boundTargetPoint.Id) == 0 ? 1 : 0;
									}
									catch (NotImplementedException)
									{
									}
								}
								break;
						}
						break;

					case BindingMappingKind.ToggleSwitch:
						// For example, a received 5 sends 1 in normal mode and 0 in Invert mode.
						if (_switchMode == Core.SwitchMode.Invert)
							floatValue = floatValue == 0 ? 1 : 0;
						else
							floatValue = floatValue == 0 ? 0 : 1;
						break;

					case BindingMappingKind.InvokeValueFromSequence:
						// If there's a sequence then advance through to that
						if (_targetSequence != null && _targetSequence.Length > 0)
						{
							// For example, with [0, 0.5, 1], index 0 and a target already at 0,
							// the first pick equals the current value, so 0.5 is sent and the
							// index moves to 2.
							floatValue = _targetSequence[_sequenceIndex % _targetSequence.Length];
							_sequenceIndex++;

							// If value after increment is the same as the current value, then advance again
							var tpoint = _boundTargetPoint.Object as IBindableValue;
							if (tpoint != null)
							{
								try
								{
									var current = tpoint.GetBindableValue(_boundTargetPoint.Id);
									if (floatValue == current)
									{
										floatValue = _targetSequence[_sequenceIndex % _targetSequence.Length];
										_sequenceIndex++;
									}
								}
								catch (NotImplementedException)
								{
								}
							}
						}
						else
						{
							// Otherwise fallback to a simple high pressed
							floatValue = _targetRangeMaxResolved;
						}
						break;

					case BindingMappingKind.InvokeValueFromLowFive:
						// Off sends the target minimum and any non-zero value sends the maximum.
						// MappingKind chooses this for switch sources.
						if (floatValue == 0)
						{
							floatValue = _targetRangeMinResolved;
						}
						else
						{
							floatValue = _targetRangeMaxResolved;
						}
						break;

					case BindingMappingKind.InvokeValueFromHighFive:
						if (_switchMode == Core.SwitchMode.AutoRepeat || _switchMode == Core.SwitchMode.AutoRepeatFast)
						{
							// Negative values come only from the auto-repeat timer's own call,
							// InvokeWithData(-1), which is forwarded as 0. A source 0 stops the
							// timer, and a press restarts it.
							if (floatValue < 0)
							{
								floatValue = 0;
							}
							else
							{
								// Stop repeat?
								if (floatValue == 0)
								{
									if (_autoRepeatTimer != null)
									{
										_autoRepeatTimer.Dispose();
										_autoRepeatTimer = null;
									}
									return;
								}

								// Cancel old timer
								if (_autoRepeatTimer != null)
									_autoRepeatTimer.Dispose();

								// Start auto-repeat
								_autoRepeatTimer = new Timer(SystemMetrics.KeyboardAutoRepeatDelay, t =>
								{
									InvokeWithData(-1, null);
									// After the first delay, the period becomes the system repeat
									// interval, multiplied by 3 in AutoRepeatFast mode.
									_autoRepeatTimer.Period = SystemMetrics.KeyboardAutoRepeatInterval * ((_switchMode == Core.SwitchMode.AutoRepeatFast) ? 3 : 1);
								});
								_autoRepeatTimer.Start();
							}
						}
						else
						{
							// Without auto-repeat, only one edge passes. Normal mode drops 0 and
							// Invert mode drops non-zero values, and the target then receives 0.
							if (floatValue == 0 != (_switchMode == Core.SwitchMode.Invert))
								return;
							floatValue = 0;
						}
						break;


					case BindingMappingKind.InvokeValueFromHighOneAndMapRange:
						// When exactly one end is a volume control, mapping happens in gain-curve
						// position space. A volume source is converted to a position first;
						// otherwise the result is converted from position back to a scalar.
						if ((_boundSourcePoint.Kind == BindingPointKind.VolumeScalar) != (_boundTargetPoint.Kind == BindingPointKind.VolumeScalar))
						{
							// Linear versus logarithmic conversion
							var spec = ObvolioApp.Instance.MidiGainControlCurve;
							if (_boundSourcePoint.Kind == BindingPointKind.VolumeScalar)
							{
								// Get source range 
								float sourceMin = (float)spec.ScalarToPosition(_sourceRangeMinResolved);
								float sourceMax = (float)spec.ScalarToPosition(_sourceRangeMaxResolved);

								// Convert incoming value
								floatValue = (float)spec.ScalarToPosition(floatValue);

								// Apply out of range processing
								if (!ClampSlideDiscard(ref floatValue, ref sourceMin, ref sourceMax))
									return;

								// Apply range correction
								double normal = (floatValue - sourceMin) / (sourceMax - sourceMin);

								// Apply curve
								normal = _curve.CalculatePoint(normal);

								// Apply target range
								floatValue = (float)(_targetRangeMinResolved + normal * (_targetRangeMaxResolved - _targetRangeMinResolved));
							}
							else
							{
								// Get scalar values
								float sourceMin = _sourceRangeMinResolved;
								float sourceMax = _sourceRangeMaxResolved;

								// Apply out of range processing
								if (!ClampSlideDiscard(ref floatValue, ref sourceMin, ref sourceMax))
									return;

								// Apply range correction
								double normal = (floatValue - sourceMin) / (sourceMax - sourceMin);

								// Apply curve
								normal = _curve.CalculatePoint(normal);

								// Apply target range
								sourceMin = (float)spec.ScalarToPosition(_targetRangeMinResolved);
								sourceMax = (float)spec.ScalarToPosition(_targetRangeMaxResolved);
								floatValue = (float)spec.PositionToScalar(sourceMin + normal * (sourceMax - sourceMin));
							}
						}
						else
						{
							// Get source range 
							float sourceMin = _sourceRangeMinResolved;
							float sourceMax = _sourceRangeMaxResolved;

							// Apply out of range processing
							if (!ClampSlideDiscard(ref floatValue, ref sourceMin, ref sourceMax))
								return;

							// Apply curve
							double normal = (floatValue - sourceMin) / (sourceMax - sourceMin);
							// NaN comes from a zero-width range with the value on it, 0/0 as in a
							// 0..0 switch source. It is treated as the start of the range.
							if (double.IsNaN(normal))
							{
								normal = 0;
							}

							normal = _curve.CalculatePoint(normal);

							// Apply target range
							floatValue = (float)(_targetRangeMinResolved + normal * (_targetRangeMaxResolved - _targetRangeMinResolved));
						}

						// Apply target range limit
						if (_targetRangeMinResolved < _targetRangeMaxResolved)
						{
							// The result is always clamped to the target range, whichever way
							// round it is, so a curve or slide offset cannot push it outside.
							if (floatValue < _targetRangeMinResolved) floatValue = _targetRangeMinResolved;
							if (floatValue > _targetRangeMaxResolved) floatValue = _targetRangeMaxResolved;
						}
						else
						{
							if (floatValue < _targetRangeMaxResolved) floatValue = _targetRangeMaxResolved;
							if (floatValue > _targetRangeMinResolved) floatValue = _targetRangeMinResolved;
						}

						break;

					case BindingMappingKind.ApplyRelativeControllerDelta:
						{
							// The delta is a fraction of the range. For example, with target
							// 0..10, current 5 and a delta of 1/127, the normal becomes 0.5 +
							// 0.0079 and the value about 5.08. Volume targets add the delta in
							// position space instead.
							var currentValue = ((IBindableValue)_boundTargetPoint.Object).GetBindableValue(_boundTargetPoint.Id);
							if (_boundTargetPoint.Kind == BindingPointKind.VolumeScalar)
							{
								var spec = ObvolioApp.Instance.MidiGainControlCurve;
								var position = spec.ScalarToPosition(currentValue);
								var pos = position+ floatValue;
								var scalar = (float)spec.PositionToScalar(pos);
								floatValue = scalar;
							}
							else
							{
								var normal = ((currentValue - _targetRangeMinResolved) / (_targetRangeMaxResolved - _targetRangeMinResolved)) + floatValue;
								floatValue = _targetRangeMinResolved + normal * (_targetRangeMaxResolved - _targetRangeMinResolved);
							}

							// Apply target range limit
							if (_targetRangeMinResolved < _targetRangeMaxResolved)
							{
								if (floatValue < _targetRangeMinResolved) floatValue = _targetRangeMinResolved;
								if (floatValue > _targetRangeMaxResolved) floatValue = _targetRangeMaxResolved;
							}
							else
							{
								if (floatValue < _targetRangeMaxResolved) floatValue = _targetRangeMaxResolved;
								if (floatValue > _targetRangeMinResolved) floatValue = _targetRangeMinResolved;
							}

							break;
						}

					case BindingMappingKind.ToggleSwitchPosNeg:
						{
							var currentValue = ((IBindableValue)_boundTargetPoint.Object).GetBindableValue(_boundTargetPoint.Id);
							// This steps whole numbers from the current value. For example, with
							// 2.5 and -1 it rounds up to 2, with 2.5 and +1 it rounds down to 3,
							// and with 2 and -1 it gives 1.
							if (floatValue < 0 && Math.Truncate(currentValue) != currentValue)
							{
								floatValue = (float)Math.Ceiling(currentValue + floatValue);
							}
							else
							{
								floatValue = (float)Math.Floor(currentValue + floatValue);
							}

							break;
						}

					case BindingMappingKind.UseSourceValue:
						break;

					case BindingMappingKind.NotSupported:
						break;
				}


				// Delivery to MIDI
				if (_boundTargetPoint.IsMidi)
				{
					// An unscheduled MIDI send is injected with time 0.
					if (invokeTime == null)
						invokeTime = 0;

					// Get the midi injector
					var injector = OwningRack.Environment.MidiInjector;

					// Get the midi target
					var midiTarget = (_boundTargetPoint.Object as IBindableMidiTarget).GetMidiTarget();

					if (_targetMidiEventKind == MidiControllerEventKind.SysexExpression)
					{
						// Get sys-ex bytes and send
						object data;
						// A data trigger's object is given to the expression as "value". Otherwise
						// the mapped float is given.
						if (_boundSourcePoint.Kind == BindingPointKind.TriggerWithData)
						{
							data = dataValue;
						}
						else
						{
							data = floatValue;
						}
						string errorMessage;
						var sysex = EvaluateSysExExpression(data, out errorMessage);
						if (errorMessage!=null)
						{
							Obvolio.Core.Log.WriteError("Error evaluating sys-ex expression: {0}", errorMessage);
							return;
						}

						var ev = MidiEvent.MakeSysex(sysex, invokeTime.Value);
						if ((ObvolioApp.Instance.DebugFlags & DebugFlags.TraceBindings) != 0)
						{
							Obvolio.Core.Log.WriteLine(string.Format("  - injecting midi: {0}", ev));
						}
						injector.Inject(midiTarget, _blockingDelay, ev);
					}
					else
					{
						if ((ObvolioApp.Instance.DebugFlags & DebugFlags.TraceBindings) != 0)
						{
							Obvolio.Core.Log.WriteLine(string.Format("  - injecting midi: {0} param: {1} value: {2}, for time: {3}", _targetMidiEventKind, _targetParameter, (int)Math.Round(floatValue), FormatInvokeTime(invokeTime)));
						}
						// The mapped value is rounded to an integer, so 63.6 is sent as 64, on the
						// bound point's channel.
						injector.Inject(
							midiTarget,
							_blockingDelay,
							(int)_boundTargetPoint.Id,
							_targetMidiEventKind,
							_targetParameter,
							(int)Math.Round(floatValue),
							invokeTime.Value);
					}
				}
				else
				{
					// Handle non-midi targets
					if (invokeTime == null)
					{
						if ((ObvolioApp.Instance.DebugFlags & DebugFlags.TraceBindings) != 0)
						{
							Obvolio.Core.Log.WriteLine("  - invoking immediately");
						}
						// With no scheduled time, the target is set now, inside the re-entrancy
						// guard.
						InvokeValueHelper(eventTime, floatValue, dataValue);
					}
					else
					{
						// Wait until required delay time has elapsed
						if ((ObvolioApp.Instance.DebugFlags & DebugFlags.TraceBindings) != 0)
						{
							Obvolio.Core.Log.WriteLine("  - delaying invocation until "+FormatInvokeTime(eventTime));
						}
						// The delayed action captures the values mapped now. It runs later through
						// the injector, outside the guard and after this binding may have changed.
						OwningRack.Environment.MidiInjector.Inject(invokeTime.Value, BlockingDelay, () =>
						{
							InvokeValueHelper(eventTime, floatValue, dataValue);
						});
					}
				}
			}
			finally
			{
				_dispatching = false;
			}
		}

		/// <summary>
		/// The hook whose block is released after the current delivery. A target that completes
		/// asynchronously takes it through GetAsyncCompleteAction, which clears it, so
		/// InvokeValueHelper's finally does not release it early.
		/// </summary>
		static MidiControllerHook _hookToReleaseOnCompletion;

		public static Action GetAsyncCompleteAction()
		{
			if (_hookToReleaseOnCompletion != null)
			{
				// The release action is handed over once, and later calls return null.
				var callback = new Action(_hookToReleaseOnCompletion.ReleaseBlock);
				_hookToReleaseOnCompletion = null;
				return callback;
			}

			return null;
		}


		/// <summary>
		/// This counts nested target deliveries across all bindings. The leave method never takes
		/// it below zero.
		/// </summary>
		static int _bindingDispatchDepth = 0;
		static void EnterDispatchingBindingEvent()
		{
			_bindingDispatchDepth++;
		}

		static void LeaveDispatchingBindingEvent()
		{
			if (_bindingDispatchDepth > 0)
			{
				_bindingDispatchDepth--;
			}
		}

		public static bool IsDispatchingBindingEvent
		{
			get
			{
				return _bindingDispatchDepth > 0;
			}
		}

		/// <summary>
		/// A callback created while a binding is delivering is wrapped so that it also counts as
		/// binding dispatch when it runs later. Outside dispatch, the callback is returned as it
		/// is.
		/// </summary>
		public static Action CreateTrackBindingsCallback(Action callback)
		{
			if (_bindingDispatchDepth == 0)
				return callback;

			return delegate
			{
				try
				{
					EnterDispatchingBindingEvent();
					callback();
				}
				finally
				{
					LeaveDispatchingBindingEvent();
				}
			};
		}

		/// <summary>
		/// This sets the target according to its parameter kind: string targets run a resolved
		/// script, GUI-command targets call InvokeGuiCommand, and value targets go through jump
		/// prevention and SetBindableValue.
		/// </summary>
		private void InvokeValueHelper(uint eventTime, float floatValue, object dataValue)
		{
			// Check suppressed
			if (_halfSuppress)
				return;

			if ((ObvolioApp.Instance.DebugFlags & DebugFlags.TraceBindings) != 0)
			{
				Obvolio.Core.Log.WriteLine(string.Format("Binding {0} - invoking target with value {1}", Description, dataValue==null ? floatValue : dataValue));
			}

			if (_boundTargetPoint.Object == null)
				return;

			if (_boundTargetPoint.ParameterKind == BindingPointParameterKind.String)
			{
				// Evaluate script expression
				var resolver = OwningRack.Environment.VariableResolver;

				// Build scope
				var scope = new NameScope();
				if (_boundSourcePoint.Kind == BindingPointKind.TriggerWithData)
				{
					scope.Add("value", dataValue);
				}
				else
				{
					scope.Add("value", floatValue);
				}
				var cscope = new CompositeScope();
				cscope.Add(scope);
				cscope.Add(OwningRack.Environment.GlobalScope);

				// Resolve
				var script = resolver.Resolve(ScriptCommand, cscope) ?? "";
				var workingDir = resolver.Resolve(ScriptWorkingDirectory, cscope);

				// String parameter
				if (string.IsNullOrWhiteSpace(script))
					return;
				Topten.GuiKit.Platform.Exec(script, workingDir);
			}
			else if (_boundTargetPoint.ParameterKind == BindingPointParameterKind.GuiCommand)
			{
				InvokeGuiCommand?.Invoke(GuiCommand);
			}
			else
			{
				// Sys-ex targets are sent in InvokeWithData, so this deferred path must not set
				// them as values.
				if (_boundTargetPoint.IsMidi && _targetMidiEventKind == MidiControllerEventKind.SysexExpression)
				{
					// Invoke via midi injector instead
					return;
				}

				var target = (IBindableValue)_boundTargetPoint.Object;
				// Jump prevention?
				var jumpPrevent = _controllerEncoding == ControllerEncoding.AbsoluteWithJumpPrevention && _mappingKindResolved == BindingMappingKind.ApplyRelativeControllerDelta;

				// For example, last assigned 0.2 while the target moved to 0.6 elsewhere: a
				// control value of 0.3 is ignored, 0.5 is ignored too, and 0.65 passes because it
				// crosses 0.6 coming from 0.5 below it.
				if (jumpPrevent)
				{
					var currentValue = target.GetBindableValue(_boundTargetPoint.Id);
					if (currentValue != _previouslyAssignedValue)
					{
						if (_previouslyIgnoredValue != -1000 && ((_previouslyIgnoredValue <= currentValue && floatValue >= currentValue) || (_previouslyIgnoredValue >= currentValue && floatValue <= currentValue)))
						{
							// Crossover detected, deliver this value
						}
						else
						{
							_previouslyIgnoredValue = floatValue;
							return;
						}
					}

				}

				EnterDispatchingBindingEvent();
				try
				{
					// The reverse binding is half-suppressed while this binding sets the target,
					// so any value it receives during this call is dropped. The finally block
					// lifts the suppression even when SetBindableValue throws.
					if (_bidiMode == BindingBidiMode.Half)
					{
						_bidiBinding?.HalfSuppress(true);
					}

					// Track the release the hook if it's the current hook
					_hookToReleaseOnCompletion = null;
					// For HighPriority routing, the hook's block is released when delivery
					// finishes, unless the target took over the release.
					if (_hookEntry != null && _hookEntry.RoutingMode == MidiHookRoutingMode.HighPriority)
						_hookToReleaseOnCompletion = _hookEntry.Owner;

					// Invoke target
					target.SetBindableValue(_boundTargetPoint.Id, floatValue, eventTime, _targetParameter);
				}
				finally
				{
					// Release the block
					if (_hookToReleaseOnCompletion != null)
						_hookToReleaseOnCompletion.ReleaseBlock();

					LeaveDispatchingBindingEvent();

					if (_bidiMode == BindingBidiMode.Half)
					{
						_bidiBinding?.HalfSuppress(false);
					}
				}

				// Track last value for jump prevention
				if (jumpPrevent)
				{
					// The value the target actually took, after its own clamping, becomes the
					// reference for the next jump check.
					_previouslyAssignedValue = target.GetBindableValue(_boundTargetPoint.Id);
					_previouslyIgnoredValue = _previouslyAssignedValue;
				}
			}
		}

		// Activity triggering
		public event Action<bool> Activity;

		bool _halfSuppress;
		public void HalfSuppress(bool suppress)
		{
			// While set, InvokeWithData and InvokeValueHelper return at once.
			_halfSuppress = suppress;
		}

		void MidiControllerHookActivityCallback(MidiControllerEvent e)
		{
			// On the direct MIDI path the hook has already sent the value, so this only reports
			// activity.
			OnActivity();
		}

		void MidiControllerHookCallback(MidiControllerEvent e)
		{
			// Check config is still valid.  The binding may have been disabled in the amount of time 
			// taken to get the callback on the UI thread, so just ignore it here.
			if (!_bound)
				return;

			if (_mappingKindResolved == BindingMappingKind.ApplyRelativeControllerDelta && IsRelativeControllerEncoding(_controllerEncoding))
			{
				float floatValue;
				// For example, a coarse 0x7F in RelativeMode1 decodes to -1. With scaling 2 and a
				// value range of 127, -2/127 is passed on as the normalized delta.
				if (e.ValueRange == 127)
				{
					floatValue = adjustRelCoarse(e.Value, _controllerEncoding);
				}
				else
				{
					floatValue = adjustRelFine(e.Value, _controllerEncoding);
				}
				InvokeWithData(floatValue * _relativeScaling / e.ValueRange, null, e.TimeStampMS, null);
			}
			else if (_mappingKindResolved == BindingMappingKind.ToggleSwitchPosNeg && IsRelativeControllerEncoding(_controllerEncoding))
			{
				float floatValue;
				if (e.ValueRange == 127)
				{
					floatValue = adjustRelCoarse(e.Value, _controllerEncoding);
				}
				else
				{
					floatValue = adjustRelFine(e.Value, _controllerEncoding);
				}
				float orig = floatValue;
				floatValue *= _relativeScaling;
				// A scaled step within ±0.5 is raised to one whole step in its original direction.
				// For example, +1 with scaling 0.25 still moves by 1.
				if (floatValue >= -0.5 && floatValue <= 0.5)
				{
					// Just value was less than half a relative click but greater than zero
					floatValue = orig < 0 ? -1 : 1;
				}
				InvokeWithData(floatValue, null, e.TimeStampMS, null);
			}
			else
			{
				InvokeWithData(e.Value, null, e.TimeStampMS, null);
			}
		}

		void IBindableEventListener.OnInvokeBinding()
		{
			// Data triggers pass their object and plain triggers pass 1. Other kinds read the
			// source's current value, or 1 when it cannot be read.
			IBindableValue value = _boundSourcePoint.Object as IBindableValue;

			if (_boundSourcePoint.Kind == BindingPointKind.TriggerWithData)
			{
				var iobj = _boundSourcePoint.Object as IBindableObjectValue;
				if (iobj == null)
					return;

				var data = iobj.GetBindableObjectValue(_boundSourcePoint.Id);

				InvokeWithData(0, data);
			}
			else if (_boundSourcePoint.Kind == BindingPointKind.Trigger)
			{
				InvokeWithData(1, null);
			}
			else
			{
				var v = 1.0f;
				if (value != null)
					v = value.GetBindableValue(_boundSourcePoint.Id);
				InvokeWithData(v, null);
			}
		}

		/// <summary>
		/// _lastReceivedValue caches the last pushed value for GetSourceValue and Resend. It is
		/// cleared at bind and unbind, so a new bind starts with a fresh read.
		/// </summary>
		object _lastReceivedValue;
		void IBindableEventListener.OnInvokeBinding(float sourceValue)
		{
			_lastReceivedValue = sourceValue;
			InvokeWithData(sourceValue, null);
		}

		void IBindableEventListener.OnInvokeBinding(object sourceValue)
		{
			_lastReceivedValue = sourceValue;
			InvokeWithData(0, sourceValue);
		}

		public object GetSourceValue()
		{
			if (_lastReceivedValue != null)
				return _lastReceivedValue;
			// Without a pushed value, the source is read directly.
			return GetUncachedSourceValue();
		}

		public object GetUncachedSourceValue()
		{
			// Check for CC switches
			var sourcePoint = ResolveSourceBindingPoint();
			if (sourcePoint.IsMidi || sourcePoint.Kind == BindingPointKind.Unknown)
			{
				// A MIDI or unresolved source whose controller has no value range acts as a
				// trigger and reports 1.
				if (MidiControllerEvent.GetControllerValueRange(_sourceMidiEventKind, _sourceController) == 0)
				{
					return 1.0f;
				}
			}

			switch (ResolveSourceBindingPoint().Kind)
			{
				case BindingPointKind.Trigger:
					return 1.0f;

				case BindingPointKind.TriggerWithData:
					// A data trigger is only read directly when its point takes no parameter.
					if (ResolveSourceBindingPoint().ParameterKind != BindingPointParameterKind.NoParameter)
						return null;
					return (ResolveSource() as IBindableObjectValue).GetBindableObjectValue(ResolveSourceBindingPoint().Id);

				default:
					// Event sources have no readable value. A trigger target still reports 1 so
					// the binding can be invoked by hand.
					if (ResolveSourceBindingPoint().IsEvent)
						return null;
					if (_sourceParameter == null)
					{
						var value = ResolveSource() as IBindableValue;
						if (value != null)
							return value.GetBindableValue(ResolveSourceBindingPoint().Id);
					}

					// Check for trigger to trigger binding
					if (ResolveTargetBindingPoint().Kind == BindingPointKind.Trigger)
						return 1.0f;

					return null;
			}
		}


		// Descriptions
		public string Description
		{
			// For example "Source - point => Target - point". Each side adds its own controller or
			// parameter details.
			get { return SourceDescription + " => " + TargetDescription; }
		}

		public string SourceDescription
		{
			get
			{
				var source = ResolveSource();
				// An unresolved source falls back to the raw name, and a rack suffix is added when
				// the binding is owned.
				var str = source == null ? SourceObject : source.DisplayName;

				var point = ResolveSourceBindingPoint();
				if (!string.IsNullOrEmpty(point.DisplayName))
					str += " - " + point.DisplayName;

				if (point.IsMidi)
				{
					str += " - " + MidiControllerEvent.EventKindToDisplayString(SourceMidiEventKind);
					str += " - " + MidiControllerEvent.FormatControllerNumber(SourceMidiEventKind, SourceController, false);
				}
				else if (point.ParameterKind == BindingPointParameterKind.Text ||
					point.ParameterKind == BindingPointParameterKind.Wildcard ||
					point.ParameterKind == BindingPointParameterKind.RegularExpression ||
					point.ParameterKind == BindingPointParameterKind.Name)
				{
					str += " - " + SourceParameter;
				}
				else if (point.ParameterKind != BindingPointParameterKind.NoParameter)
				{
					var parameters = point.GetParameters();
					str += " - " + parameters.FormatParameter(SourceController);
				}

				if (OwningRack != null)
					str += string.Format(" (in {0})", OwningRack.DisplayName);

				return str;
			}
		}

		public string TargetDescription
		{
			get
			{
				var target = ResolveTarget();
				if (target == null)
					return "unresolved target";

				var str = target.DisplayName;

				var point = ResolveTargetBindingPoint();
				if (!string.IsNullOrEmpty(point.DisplayName))
					str += " - " + point.DisplayName;

				if (point.IsMidi)
				{
					str += " - " + MidiControllerEvent.EventKindToDisplayString(TargetMidiEventKind);
					if (TargetMidiEventKind == MidiControllerEventKind.SysexExpression)
					{
						var expr = SysexExpression ?? "";
						// A sys-ex expression longer than 64 characters is cut to 64 plus "...",
						// and newlines are shown as spaces.
						if (expr.Length > 64)
							expr = expr.Substring(0, 64) + "...";
						expr = expr.Replace("\n", " ");
						str += " - " + expr;
					}
					else
					{
						str += " - " + MidiControllerEvent.FormatControllerNumber(TargetMidiEventKind, TargetParameter, true);
					}
				}
				else if (point.ParameterKind == BindingPointParameterKind.String)
				{
					if (string.IsNullOrEmpty(ScriptCommand))
						str += Translation.T(" - (not configured)");
					else
						str += " - " + ScriptCommand;
				}
				else if (point.ParameterKind == BindingPointParameterKind.GuiCommand)
				{
					if (string.IsNullOrEmpty(GuiCommand))
						str += Translation.T(" - (not configured)");
					else
						str += " - " + GuiCommand;
				}
				else if (point.ParameterKind != BindingPointParameterKind.NoParameter)
				{
					var parameters = point.GetParameters();
					str += parameters.FormatParameter(TargetParameter);
				}

				return str;
			}
		}


		// Resolve sources
		public IBindable ResolveSource()
		{
			// Exact names are tried before case-insensitive aliases. An alias hit rewrites
			// _sourceObject to the real name. Each call enumerates the rack's objects and creates
			// a new instance, and it may set a default point name.
			if (OwningRack == null)
				return null;

			// Exact match?
			var source = OwningRack.GetBindableObjects(false).Where(x => x.IsSource).FirstOrDefault(x => x.Name == SourceObject);

			// Alias match?
			if (source == null)
			{
				source = OwningRack.GetBindableObjects(false).Where(x => x.IsSource).FirstOrDefault(x => x.AliasNames.Contains(SourceObject, StringComparer.CurrentCultureIgnoreCase));
				if (source != null)
				{
					// Update name
					_sourceObject = source.Name;
				}
			}

			// Check found
			if (source == null)
				return null;

			// Create instance
			var resolved = source.CreateInstance(_sourceIndicies);
			if (resolved == null)
				return null;

			// Ensure have a default binding point name
			if (_sourceBindingPointName == null)
			{
				// A missing point name is filled from the resolved object's default.
				// SourceBindingPoint can therefore become non-null just by being resolved.
				_sourceBindingPointName = resolved.UniqueFromId(false, -1);
			}

			return resolved;
		}



		/// <summary>
		/// This looks up a target by exact name, then by alias ignoring case, and creates it with
		/// the target indices. It returns null without a rack.
		/// </summary>
		public IBindable ResolveTarget(string targetObject)
		{
			if (OwningRack == null)
				return null;

			// Find exact match
			var target = OwningRack.GetBindableObjects(false).Where(x => x.IsTarget).FirstOrDefault(x=>x.Name==targetObject);

			// Find alias match
			if (target == null)
			{
				target = OwningRack.GetBindableObjects(false).Where(x => x.IsTarget).FirstOrDefault(x => x.AliasNames.Contains(targetObject, StringComparer.CurrentCultureIgnoreCase));
			}

			// Check found
			if (target == null)
				return null;

			// Return instance
			return target.CreateInstance(_targetIndicies);
		}

		public IBindable ResolveTarget()
		{
			var target = ResolveTarget(TargetObject);
			// The stored target name is rewritten to the class name whenever it resolves, so alias
			// names are updated on use.
			if (target!=null)
				_targetObject = target.Class.Name;
			return target;
		}


		/// <summary>
		/// This builds a full description of the source point from the current settings, including
		/// its natural range. For example, a 128-value MIDI controller resolves as Integer with
		/// range 0..127.
		/// </summary>
		public ResolvedBindingPoint ResolveSourceBindingPoint()
		{
			var source = ResolveSource();
			if (source == null)
				return ResolvedBindingPoint.None;

			// Resolve the binding point
			var bp = source.FindBindingPoint(false, _sourceBindingPointName);
			if (bp.IsNone)
				return ResolvedBindingPoint.None;

			// Initialize the resolved binding point
			var resolvedBindingPoint = new ResolvedBindingPoint()
			{
				Object = source,
				Id = bp.Id,
				UniqueName = bp.UniqueName,
				DisplayName = bp.DisplayName,
				Kind = bp.Kind,
				ParameterKind = bp.ParameterKind,
				IsTrigger = bp.IsTrigger,
				IsEvent = bp.IsEvent,
			};

			// Handle midi controller events
			switch (resolvedBindingPoint.Kind)
			{
				case BindingPointKind.MidiController:
					{
						resolvedBindingPoint.RangeMin = 0;
						resolvedBindingPoint.RangeMax = MidiControllerEvent.GetControllerValueRange(_sourceMidiEventKind, _sourceController) - 1;
						resolvedBindingPoint.Kind = GetBindingPointKindForMidiControllerEvent(_sourceMidiEventKind, _sourceController, false);
						resolvedBindingPoint.IsMidi = true;
						break;
					}

				case BindingPointKind.Unknown:
				case BindingPointKind.Trigger:
				case BindingPointKind.Switch:
					{
						resolvedBindingPoint.RangeMin = 0;
						resolvedBindingPoint.RangeMax = 0;
						break;
					}

				case BindingPointKind.ProgramNumber:
					{
						resolvedBindingPoint.RangeMin = 0;
						resolvedBindingPoint.RangeMax = 127;
						break;
					}

				case BindingPointKind.AutomationMode:
				case BindingPointKind.BankedProgramNumber:
					{
						resolvedBindingPoint.RangeMin = 0;
						// Automation modes and banked program numbers get the same fixed maximum.
						resolvedBindingPoint.RangeMax = 0x00200000;
						break;
					}

				case BindingPointKind.Fader:
				case BindingPointKind.Integer:
					{
						var binding = (source as IBindableValue).GetBindableRange(resolvedBindingPoint.Id);
						resolvedBindingPoint.RangeMin = binding.Min;
						resolvedBindingPoint.RangeMax = binding.Max;
						break;
					}

				case BindingPointKind.VolumeScalar:
					{
						resolvedBindingPoint.RangeMin = 0;
						// float.MaxValue marks an open-ended volume maximum. BindInternal and
						// FormatValue replace it with the gain curve's scalar at position 1.
						resolvedBindingPoint.RangeMax = float.MaxValue;
						break;
					}
			}

			resolvedBindingPoint.ConvertedKind = resolvedBindingPoint.Kind;
			if (CheckIsConditionAllowed(resolvedBindingPoint.Kind) && _condition.op1 != ComparisonOperator.None)
			{
				// A source that allows a condition and has one is mapped as a Switch. MappingKind
				// and the range mapping then treat it as on or off.
				resolvedBindingPoint.ConvertedKind = BindingPointKind.Switch;
			}

			return resolvedBindingPoint;
		}

		/// <summary>
		/// This mirrors the source resolution but uses the target MIDI kind and parameter and never
		/// applies a condition. IsMidi is set explicitly false unless the point is a MIDI
		/// controller.
		/// </summary>
		public ResolvedBindingPoint ResolveTargetBindingPoint()
		{
			var target = ResolveTarget();
			if (target == null)
				return ResolvedBindingPoint.None;

			// Resolve the binding point
			var bp = target.FindBindingPoint(true, _targetBindingPointName);
			if (bp.IsNone)
				return ResolvedBindingPoint.None;

			// Initialize the resolved binding point
			var resolvedBindingPoint = new ResolvedBindingPoint()
			{
				Object = target,
				Id = bp.Id,
				UniqueName = bp.UniqueName,
				DisplayName = bp.DisplayName,
				Kind = bp.Kind,
				ParameterKind = bp.ParameterKind,
				IsTrigger = bp.IsTrigger,
				IsEvent = bp.IsEvent,
				IsMidi = false,
			};

			// Handle midi controller events
			switch (resolvedBindingPoint.Kind)
			{
				case BindingPointKind.MidiController:
					{
						resolvedBindingPoint.RangeMin = 0;
						resolvedBindingPoint.RangeMax = MidiControllerEvent.GetControllerValueRange(_targetMidiEventKind, _targetParameter) - 1;
						resolvedBindingPoint.Kind = GetBindingPointKindForMidiControllerEvent(_targetMidiEventKind, _targetParameter, true);
						resolvedBindingPoint.IsMidi = true;
						break;
					}

				case BindingPointKind.Unknown:
				case BindingPointKind.Trigger:
				case BindingPointKind.Switch:
					{
						resolvedBindingPoint.RangeMin = 0;
						resolvedBindingPoint.RangeMax = 0;
						break;
					}

				case BindingPointKind.ProgramNumber:
					{
						resolvedBindingPoint.RangeMin = 0;
						resolvedBindingPoint.RangeMax = 127;
						break;
					}

				case BindingPointKind.AutomationMode:
				case BindingPointKind.BankedProgramNumber:
					{
						resolvedBindingPoint.RangeMin = 0;
						resolvedBindingPoint.RangeMax = 0x00200000;
						break;
					}

				case BindingPointKind.Fader:
				case BindingPointKind.Integer:
					{
						var range = (target as IBindableValue).GetBindableRange(resolvedBindingPoint.Id);
						resolvedBindingPoint.RangeMin = range.Min;
						resolvedBindingPoint.RangeMax = range.Max;
						break;
					}

				case BindingPointKind.VolumeScalar:
					{
						resolvedBindingPoint.RangeMin = 0;
						resolvedBindingPoint.RangeMax = float.MaxValue;
						break;
					}
			}

			resolvedBindingPoint.ConvertedKind = resolvedBindingPoint.Kind;
			return resolvedBindingPoint;
		}

		public static string FormatControllerEncoding(ControllerEncoding encoding)
		{
			// These are display names for the settings UI. Values not listed show as "n/a".
			switch (encoding)
			{
				case ControllerEncoding.Absolute:
					return Translation.T("Absolute");

				case ControllerEncoding.AbsoluteWithJumpPrevention:
					return Translation.T("Absolute with Jump Prevention");

				case ControllerEncoding.RelativeMode1:
					return Translation.T("Relative Mode 1 (2's complement)");

				case ControllerEncoding.RelativeMode2:
					return Translation.T("Relative Mode 2 (Offset)");

				case ControllerEncoding.RelativeMode3:
					return Translation.T("Relative Mode 3 (Sign Bit)");

				default:
					return "n/a";
			}
		}

		public static bool IsRelativeControllerEncoding(ControllerEncoding encoding)
		{
			// Only the three relative modes make MidiControllerHookCallback decode deltas.
			return encoding == ControllerEncoding.RelativeMode1
				|| encoding == ControllerEncoding.RelativeMode2
				|| encoding == ControllerEncoding.RelativeMode3;
		}

		public static bool ResolveSwitch(float value)
		{
			// Values of 0.5 and above count as on.
			return value >= 0.5f;
		}


		/// <summary>
		/// This decodes a 7-bit relative value. Mode1 sign-extends, so 0x7F gives -1. Mode2
		/// subtracts 0x40, so 0x41 gives 1 and 0x00 gives -0x3F. Mode3 uses bit 6 as the sign, so
		/// 0x41 gives -1.
		/// </summary>
		static int adjustRelCoarse(int reladj, ControllerEncoding encoding)
		{
			// Adjust from relative 1/2/3
			if (encoding == ControllerEncoding.RelativeMode1)
			{
				if (reladj >= 0x40)
					reladj |= unchecked((int)0xffffffc0);
			}
			else if (encoding == ControllerEncoding.RelativeMode2)
			{
				if (reladj == 0x00)
					reladj = -0x3f;
				else
					reladj -= 0x40;
			}
			else if (encoding == ControllerEncoding.RelativeMode3)
			{
				if ((reladj & 0x40) != 0)
					reladj = -(reladj & 0x3f);
			}
			return reladj;
		}

		/// <summary>
		/// This is the 14-bit form of adjustRelCoarse. Mode1 turns 0x3FFF into -1, Mode2 turns
		/// 0x2001 into 1, and Mode3 turns 0x2001 into -1.
		/// </summary>
		private static int adjustRelFine(int reladj, ControllerEncoding encoding)
		{
			// Adjust from relative 1/2/3
			if (encoding == ControllerEncoding.RelativeMode1)
			{
				if (reladj >= 0x2000)
					reladj |= unchecked((int)0xffffe000);
			}
			else if (encoding == ControllerEncoding.RelativeMode2)
			{
				if (reladj == 0x0000)
					reladj = -0x1fff;
				else
					reladj -= 0x2000;
			}
			else if (encoding == ControllerEncoding.RelativeMode3)
			{
				if ((reladj & 0x2000) != 0)
					reladj = -(reladj & 0x1fff);
			}
			return reladj;
		}

		public static string FormatValue(BindingPointKind kind, float value)
		{
			// For example, PitchBend 8192 shows as "0" and 0 as "-8192". Program numbers are shown
			// offset by ProgramNumber.BaseProgram. Any other kind throws.
			switch (kind)
			{
				case BindingPointKind.Integer: 
					return ((int)Math.Round(value)).ToString(); 

				case BindingPointKind.AutomationMode: 
				case BindingPointKind.ProgramNumber: 
					return ((int)Math.Round(value) + ProgramNumber.BaseProgram).ToString();

				case BindingPointKind.BankedProgramNumber:
					return ProgramNumber.Format((int)Math.Round(value));
				
				case BindingPointKind.VolumeScalar: 
					if (value == float.MaxValue)
						value = (float)ObvolioApp.Instance.MidiGainControlCurve.PositionToScalar(1);
					return Decibel.Format(Decibel.FromScalar(value), "-∞");
				
				case BindingPointKind.PitchBend: 
					return ((int)Math.Round(value) - 0x2000).ToString(); 
				
				case BindingPointKind.Fader: 
					return value.ToString("N3");

				default:
					throw new InvalidOperationException();
			}
		}


		/// <summary>
		/// A recalled snapshot of target-side settings. Version gates which fields LoadState and
		/// MergeStates trust: 1 adds target fields, 2 adds MIDI kind, string and delays, and 3 adds
		/// the scheduler.
		/// </summary>
		public class SavedState : StateBase, IJsonLoaded
		{
			// State
			[JsonAttribute("version")]
			public int Version;

			[JsonAttribute("targetSaved", Deprecated = true)]
			public bool _targetSaved { get { return false; } set { Version = 1; } }

			[JsonAttribute("enabled")]
			public bool Enabled;

			[JsonAttribute("userNotes")]
			public string UserNotes;

			[JsonAttribute("slotColor")]
			public BasicColor SlotColor;



			[JsonAttribute("targetObject")]
			public string TargetObject;

			[JsonAttribute("targetBindingPoint")]
			public string TargetBindingPoint;

			[JsonAttribute("parameter", Deprecated = true)]
			public int _parameterDeprecated
			{
				get { return TargetParameter; }
				set { TargetParameter = value; }
			}

			[JsonAttribute("latchMode")]
			public Core.LatchMode LatchMode;

			[JsonAttribute("inverted", Deprecated = true)]
			public bool _invertedDeprecated
			{
				get { return SwitchMode == Core.SwitchMode.Invert; }
				set { SwitchMode = value ? Core.SwitchMode.Invert : Core.SwitchMode.Normal; }
			}

			[JsonAttribute("switchMode")]
			public Core.SwitchMode SwitchMode;

			[JsonAttribute("targetRangeMin")]
			public float TargetRangeMin;

			[JsonAttribute("targetRangeMax")]
			public float TargetRangeMax;

			[JsonAttribute("targetSequence")]
			public float[] TargetSequence;

			[JsonAttribute("curveKind")]
			public CurveKind CurveKind = CurveKind.DefaultValue;

			[JsonAttribute("curveAmount")]
			public double CurveAmount;

			[JsonAttribute("useTargetRange", Deprecated = true)]
			public bool UseTargetRangeDeprecated;

			[JsonAttribute("targetMidiEventKind")]
			public MidiControllerEventKind TargetMidiEventKind;

			[JsonAttribute("targetParameter")]
			public int TargetParameter;

			object[] _targetIndicies;
			[JsonAttribute("targetIndicies")]
			public object[] TargetIndicies
			{
				get { return _targetIndicies; }
				// Index values are normalized on set, the same way as for the binding itself.
				set { _targetIndicies = CleanIndicies(value); }
			}

			[JsonAttribute("stringParameter")]
			public string StringParameter;



			// Action when triggered
			[JsonAttribute("scheduler")]
			public BindingSchedulerKind Scheduler;

			[JsonAttribute("preDelay")]
			public int PreDelay;

			[JsonAttribute("postDelay")]
			public int PostDelay;

			[JsonAttribute("blockingDelay")]
			public bool BlockingDelay;


			void IJsonLoaded.OnJsonLoaded(IJsonReader r)
			{
			}
		}

		/// <summary>
		/// Bit flags for the behaviours a state can carry. Implemented combines all six, and
		/// Default selects none.
		/// </summary>
		public class Behaviour
		{
			public const int Enabled = 0x0001;
			public const int UserNotes = 0x0002;
			public const int SlotColor = 0x0004;
			public const int Target = 0x0008;
			public const int Delays = 0x0010;
			public const int Curve = 0x0020;
			public const int Implemented = Enabled | UserNotes | SlotColor | Target | Delays | Curve;
			public const int Default = 0x0000;
		}

		/// <summary>
		/// Holds enough to undo one binding's rename. RenamedStates maps each saved-state key to
		/// its target name before the rename.
		/// </summary>
		internal class RenameEntry
		{
			public Binding Binding;
			public string OldSourceName;
			public string OldTargetName;
			public Dictionary<long, string> RenamedStates;
		}
	}
}
