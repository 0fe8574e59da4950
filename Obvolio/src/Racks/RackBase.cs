using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Obvolio.Bindable;
using Obvolio.Core;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    // Represents a Song or Rack
    public abstract class RackBase : RouteContainer, IJsonWriting, IBlockable
    {
        [JsonAttribute("states", KeepInstance = true)]
        private ObservableList<State> _states = new ObservableList<State>();
        private bool _cleanConversion = true;
        private bool _conversionErrorShown;
        private bool _canOpenEditors;
        private bool _stopTriggersFired;
        private ExternalState _externalState;
        private string _loadedStateName;
        private State _currentState;
        private State _currentDelayedState;
        private BindingManager _bindings;
        [JsonAttribute("triggers", KeepInstance = true)]
        private Triggers.TriggerManager _triggers;
        public bool IsReverting;
        [JsonAttribute("viewAsRoutingDiagram")]
        private bool _viewAsRoutingDiagram;
        private bool _autoSaveStatesDeprecated = true;
        private UndoManager<RackBase> _undoManager = new UndoManager<RackBase>();
        private Dictionary<string, object> _userData = new Dictionary<string, object>();
        [JsonAttribute("showPortsInRoutingDiagram")]
        private bool _showPortsInRoutingDiagram = true;

        public bool TriggerConversionError
        {
            get { return !_cleanConversion; }
        }

        public RackBase()
        {
            _undoManager.Modified += () =>
            {
                SetModified(false, ModifySource.RackUndoManager);
            };
            _undoManager.StartOperation += () =>
            {
                StartUpdate("undoable operation");
            };
            _undoManager.EndOperation += () =>
            {
                EndUpdate();
            };
            _states.onItemAdded = OnStateAdded;
            _states.onItemRemoved = OnStateRemoved;
            _states.onItemMoved = OnStateMoved;
            _states.onOrderChanged = OnStateOrderChanged;
            _bindings = new BindingManager();
            _bindings.UndoManager = _undoManager;
            _bindings.Owner = this;
            _triggers = new Triggers.TriggerManager(this);

            Objects.Add(new ExternalInputPorts());
            Objects.Add(new ExternalOutputPorts());


            _viewAsRoutingDiagram = ObvolioApp.Instance.PreferRoutingDiagram;
        }

        public void AllSoundsOff()
        {
            foreach (var i in this.Objects)
            {
                i.AllSoundsOff();
            }

            foreach (var i in this.AllRoutes)
            {
                i.AllSoundsOff();
            }
        }

        void IJsonWriting.OnJsonWriting(IJsonWriter w)
        {
            DoAutoSaveStates();
        }

        // Called when about to revert to last saved state
        public virtual void OnWillRevert()
        {
            // Clear the states collection
            States.Clear();
        }

        public virtual void OnWillActivate()
        {
        }

        public virtual void OnDidActivate()
        {
            _canOpenEditors = true;
            Objects.ForEach(x => x.OpenEditors());
        }

        public virtual void OnWillDeactivate()
        {
            Objects.ForEach(x => x.CloseEditors());
            _canOpenEditors = false;
        }

        public virtual void OnDidDeactivate()
        {
        }

        // When loaded fixup the parent pointers for states/ then fire all load events
        protected override void OnLoaded()
        {
            base.OnLoaded();
            // States are loaded by JSON with no owner, and OnStateAdded ignores additions while
            // loading, so the owner has to be set here.
            _states.ForEach(x => x.Owner = this);

            // Convert trigger manager to bindings
            _triggers.ConvertToBindings(_bindings, ref _cleanConversion);

            // If states are no longer being auto saved, lock them
            if (!_autoSaveStatesDeprecated)
            {
                _states.ForEach(x => x.Locked = true);
            }

            // Fake a state reorder, this will create all the lookup tables
            OnStateOrderChanged();
        }

        protected override void OnDidOpen()
        {
            base.OnDidOpen();
        }

        protected override void OnWillClose()
        {
            // If a song, save current state in global list
            if (!string.IsNullOrEmpty(FileName) && UseGlobalStateList())
            {
                if (_currentState == null)
                {
                    _globalStates.Remove(FileName);
                }
                else
                {
                    _globalStates[FileName] = _currentState.Name;
                }
            }

            // Continue
            base.OnWillClose();
        }

        internal override void OnDidStart()
        {
            base.OnDidStart();
            _bindings.Bind();
        }

        internal override void OnDidStop()
        {
            base.OnDidStop();
        }

        internal void FireRackStartEvents()
        {
            if (!ObvolioApp.Instance.InEngineRestart)
            {
                Bindings.InvokeTrigger("rack", 3, 0);
                Bindings.InvokeTrigger("rack.states", 24, 0);
            }
        }

        internal void FireSongStartEvents()
        {
            if (IsSong && !ObvolioApp.Instance.InEngineRestart)
            {
                ObvolioApp.Instance.BroadcastTrigger(Bindable.SongLevels.ClassName, 10, true, 0);
                ObvolioApp.Instance.BroadcastTrigger(Bindable.SongStates.InvokeName, 24, true, 0);
            }
        }

        internal void FireSongStopEvents()
        {
            if (IsSong && !ObvolioApp.Instance.InEngineRestart)
            {
                ObvolioApp.Instance.BroadcastTrigger(Bindable.SongStates.InvokeName, 25, false, 0);
                ObvolioApp.Instance.BroadcastTrigger(Bindable.SongLevels.ClassName, 11, false, 0);
            }
        }

        internal override void FireStartEvents()
        {
            FireRackStartEvents();
            FireSongStartEvents();
            base.FireStartEvents();
        }

        internal override void FireStopEvents()
        {
            // Support calling this more than once - HostController needs to be deactivated, but RackHost.Rack is null
            if (_stopTriggersFired)
                return;

            if (!ObvolioApp.Instance.InEngineRestart)
            {
                // Stop events are raised in the opposite order to FireStartEvents: song before
                // rack, and states before the rack itself.
                FireSongStopEvents();
                Bindings.InvokeTrigger("rack.states", 25, 0);
                Bindings.InvokeTrigger("rack", 4, 0);
            }

            _stopTriggersFired = true;
            base.FireStopEvents();
        }


        internal override void OnWillStart()
        {
            // If opening an old version rack, show a warning about the binding upgrade
            if (!_cleanConversion && !_conversionErrorShown)
            {
                // The warning is shown only once per rack instance, even if the rack is started
                // again later.
                ObvolioApp.Instance.ShowBindingUpgradeError(this);
                _conversionErrorShown = true;
            }

            // Make sure all objects are cancelled from blocking
            BlockableObjects.ForEach(x => x.CancelBlock());
            _stopTriggersFired = false;

            base.OnWillStart();

        }

        internal override void OnWillStop()
        {
            // Bindings are detached before objects block, so no binding can drive an object that
            // is being stopped.
            _bindings.Unbind();

            BlockableObjects.ForEach(x => x.BlockAndRelease());

            base.OnWillStop();
        }

        // Called when the ports of an object change
        public event Action<RoutableObject> ObjectPortsChanged;
        internal override void OnObjectPortsChanged(RoutableObject obj)
        {
            if (ObjectPortsChanged != null)
                ObjectPortsChanged(obj);

            base.OnObjectPortsChanged(obj);
        }

        // Called when an object should update it's displayed form
        public event Action<int, RoutableObject> ObjectUpdateDisplay;
        internal override void OnObjectUpdateDisplay(int pos, RoutableObject obj)
        {
            if (ObjectUpdateDisplay != null)
                ObjectUpdateDisplay(pos, obj);

            base.OnObjectUpdateDisplay(pos, obj);
        }

        // Called when an object gets added
        public event Action<int, RoutableObject> ObjectAdded;
        internal override void OnObjectAdded(int pos, RoutableObject obj)
        {
            // The base list is updated before listeners are told, so handlers see the object
            // already in place; bindings then rebind to the new object by name.
            base.OnObjectAdded(pos, obj);

            if (ObjectAdded != null)
                ObjectAdded(pos, obj);

            var b = obj as IBindable;
            if (b != null)
                RebindBindings(b);

            FireKeyRangesChanged();

            // Editors open only between OnDidActivate and OnWillDeactivate, which keeps editors in
            // step with the active rack.
            if (_canOpenEditors)
            {
                obj.OpenEditors();
            }
        }

        // Called when an object gets removed
        public event Action<int, RoutableObject> ObjectRemoved;
        internal override void OnObjectRemoved(int pos, RoutableObject obj)
        {
            // Editors are closed before the base removal so the object is still attached while its
            // editor shuts down.
            if (_canOpenEditors)
            {
                obj.CloseEditors();
            }

            base.OnObjectRemoved(pos, obj);

            if (ObjectRemoved != null)
                ObjectRemoved(pos, obj);

            FireKeyRangesChanged();

        }

        // Called when an object gets moved
        public event Action<int, int> ObjectMoved;
        internal override void OnObjectMoved(int from, int to)
        {
            base.OnObjectMoved(from, to);

            if (ObjectMoved != null)
                ObjectMoved(from, to);

            FireKeyRangesChanged();
        }

        // Called when a route needs to be updated in an object
        public event Action<Route> RouteUpdateDisplay;
        internal override void OnRouteUpdateDisplay(Route route)
        {
            base.OnRouteUpdateDisplay(route);

            if (RouteUpdateDisplay != null)
                RouteUpdateDisplay(route);
        }

        // Called when a route is added 
        public event Action<RoutableObject, int, Route> RouteAdded;
        internal override void OnRouteAdded(RoutableObject obj, int pos, Route route)
        {
            base.OnRouteAdded(obj, pos, route);

            if (RouteAdded != null)
                RouteAdded(obj, pos, route);

            FireKeyRangesChanged();
        }

        // Called when a route is deleted from an object
        public event Action<RoutableObject, int, Route> RouteRemoved;
        internal override void OnRouteRemoved(RoutableObject obj, int pos, Route route)
        {
            base.OnRouteRemoved(obj, pos, route);

            if (RouteRemoved != null)
                RouteRemoved(obj, pos, route);

            FireKeyRangesChanged();
        }

        // Called when a route is moved with an object
        public event Action<RoutableObject, int, int> RouteMoved;
        internal override void OnRouteMoved(RoutableObject obj, int from, int to)
        {
            base.OnRouteMoved(obj, from, to);

            if (RouteMoved != null)
                RouteMoved(obj, from, to);

            FireKeyRangesChanged();
        }

        // Called when a state is added/removed/moved/changed/locked/unlocked/reordered
        public event Action<int, State> StateAdded;
        public event Action<int, State> StateRemoved;
        public event Action<int, int> StateMoved;
        public event Action<int, State> StateChanged;
        public event Action<int, State> StateLockChanged;
        public event Action StateOrderChanged;
        public event Action<State> CurrentStateChanged;


        public void FireKeyRangesChanged()
        {
            // Due to expanding rack in racks, this can be hit before the rack is fully initialized
            if (Environment != null)
                ObvolioApp.Instance.FireKeyRangesChanged();
        }

        // Select an object
        public event Action<int, bool> SelectObject;
        internal void OnSelectObject(int obj, bool select)
        {
            if (SelectObject != null)
                SelectObject(obj, select);
        }

        // Find a state
        public State FindState(string name)
        {
            if (name == null)
                return null;

            // "(first)" and "(last)" are reserved names that pick a state by position; with no
            // states they fall through to a name lookup, which ignores case.
            if (name == "(first)" && _states.Count > 0)
                return _states[0];

            if (name == "(last)" && _states.Count > 0)
                return _states[_states.Count - 1];

            return _states.FirstOrDefault(x => string.Compare(x.Name, name, true) == 0);
        }

        // Fire state changed event
        internal void FireStateChanged(State state)
        {
            // Make sure not considered modified
            SetModified(false, ModifySource.StateChanged);

            if (StateChanged != null)
                StateChanged(_states.IndexOf(state), state);
        }

        // Readonly access to the states collection
        public ObservableList<State> States
        {
            get { return _states; }
        }

        public State FindStateByProgramNumber(int programNumber)
        {
            return States.FirstOrDefault(x => x.ProgramNumber == programNumber);
        }

        // Get an enumerator of all objects that implement IObjectWithState
        public IEnumerable<IObjectWithState> ObjectsWithState
        {
            get
            {
                // Objects
                foreach (var o in this.Objects.OfType<IObjectWithState>())
                {
                    yield return o;
                }

                foreach (var o in this.AllRoutes.OfType<IObjectWithState>())
                {
                    yield return o;
                }

                foreach (var o in this.Bindings.Groups.OfType<IObjectWithState>())
                {
                    yield return o;
                }

                foreach (var o in this.Bindings.AllBindings.OfType<IObjectWithState>())
                {
                    yield return o;
                }

                foreach (var o in this.Triggers.OfType<IObjectWithState>())
                {
                    yield return o;
                }

                var others = GetOtherObjectsWithState();
                if (others!=null)
                {
                    foreach (var o in others)
                    {
                        yield return o;
                    }
                }
            }
        }

        internal virtual IEnumerable<IObjectWithState> GetOtherObjectsWithState()
        {
            return null;
        }

        public ExternalState CaptureExternalState()
        {
            // Stays null unless at least one object captures something, so callers can treat null
            // as nothing external to merge.
            ExternalState result = null;
            foreach (var o in ObjectsWithState)
            {
                var captured = o.StateManager.CaptureExternalState();
                if (captured != null)
                {
                    if (result == null)
                    {
                        result = new ExternalState();
                    }
                    result.SetStateForObject(o.id, captured);
                }
            }

            return result;
        }

        public void SetExternalState(ExternalState value)
        {
            _externalState = value;
        }

        [JsonAttribute("currentState")]
        public string CurrentStateName
        {
            get { return _currentState == null ? null : _currentState.Name; }
            set
            {
                // Don't store object here, as states may not yet be loaded
                _loadedStateName = value;
            }
        }

        [JsonAttribute("autoSaveStates", Deprecated = true)]
        public bool _AutoSaveStates
        {
            get { return _autoSaveStatesDeprecated; }
            set { _autoSaveStatesDeprecated = value; }
        }

        // Update _current state after a force save
        internal void MakeStateCurrentAfterSave(State savedState)
        {
            if (_currentState == savedState)
                return;

            var oldState = _currentState;
            _currentState = savedState;

            // Fire event
            if (CurrentStateChanged != null)
                CurrentStateChanged(oldState);

        }

        internal bool ProgrammaticallyConstructed
        {
            get;
            set;
        }

        internal void DoAutoSaveStates()
        {
            // Without the scene feature, or for racks built in code, states are never written.
            if (!Edition.Has(Feature.FeatureSceneManager))
                return;
            if (ProgrammaticallyConstructed)
                return;

            // Resave current state
            if (_currentState != null && !_currentState.Locked)
            {
                _currentState.SaveInternal();
                ObvolioApp.Instance.Environment.WriteStatusText(string.Format("Saved State '{0}'", _currentState.Name), LogLevel.Notice);
            }
        }

        // Load a state triggered by the current owning host
        public void LoadStateInteractive(State value, DelayLoadMode mode = DelayLoadMode.InstantWithPopup)
        {
            // A state that belongs to another rack is ignored; null passes this check but is
            // dereferenced below, so callers must pass a state.
            if (value != null && !States.Contains(value))
                return;

            // Find program number
            var programNumber = Core.ProgramNumber.Format(value.ProgramNumber);
            if (!string.IsNullOrWhiteSpace(programNumber))
            {
                programNumber = programNumber + ": ";
            }

            // Create complete callback
            Action completeCallback = null;
            // In Delayed mode no async completion action is captured, so the binding operation is
            // not held open until the delayed load runs.
            if (mode != DelayLoadMode.Delayed)
                completeCallback = Binding.GetAsyncCompleteAction();

            // Load state
            _currentDelayedState = value;
            var kind = IsSong ? DelayLoadKind.SongState : DelayLoadKind.RackState;
            ObvolioApp.Instance.DoDelayedLoad(mode, kind, programNumber + value.Name, Binding.CreateTrackBindingsCallback(() =>
            {
                // Rack may have been deactivated between async call schedule and execution
                if (Environment != null)
                {
                    _currentDelayedState = null;
                    // Auto save writes the outgoing state, and IgnoreRedundant means choosing the
                    // state that is already current does nothing.
                    LoadStateDirect(value, LoadStateFlags.AutoSave | LoadStateFlags.FireSongStateEvents | LoadStateFlags.IgnoreRedundant);
                }

                // Complete binding operation
                if (completeCallback != null)
                    completeCallback();
            }));

            // Any state load updates the state variables
            ObvolioApp.Instance.StateVariablesChanged();
        }

        public string DescribeObjectWithState(IObjectWithState ows)
        {
            var rootObject = ows as RoutableObject;
            if (rootObject != null)
                return string.Format("{0} '{1}'", ows.ObjectKindDisplayName, rootObject.Name);
            else
                return ows.ObjectKindDisplayName;
        }

        public void ResetCurrentState()
        {
            // A reset load also merges any external state that has been set through
            // SetExternalState.
            LoadStateDirect(CurrentState, LoadStateFlags.Reset | LoadStateFlags.MergeExternalState);
        }

        private static bool _inResetAll;

        public void SetResetForAllRacks(bool set)
        {
            foreach (var host in this.Objects.OfType<RackHost>())
            {
                host.ResetRackState = set;
            }
        }

        public virtual void ResetAll()
        {
            try
            {
                // Static, so nested rack loads that happen during the reset see the flag as well;
                // finally makes sure it is cleared even if the load throws.
                _inResetAll = true;
                ResetCurrentState();
            }
            finally
            {
                _inResetAll = false;
            }

            // Before it was possible to reset a rack to stop play, but you can no longer
            // reset the song.  But keep this here to stop media player's when switching
            // song - should really find a better way!
            foreach (var mp in this.Objects.OfType<MediaPlayer>())
            {
                mp.StopPlay();
            }
        }

        public void LoadStateDirect(State value, LoadStateFlags flags)
        {
            if (!Edition.Has(Feature.FeatureSceneManager))
                return;
            if (value != null && !States.Contains(value))
                return;

            // Decode the flags
            bool autoSave = (flags & LoadStateFlags.AutoSave) != 0;
            bool fireSongEvents = (flags & LoadStateFlags.FireSongStateEvents) != 0;
            bool ignoreRedundant = (flags & LoadStateFlags.IgnoreRedundant) != 0;
            bool reset = (flags & LoadStateFlags.Reset) != 0;

            // If a reset was specified in the load flags, then reset the load 
            // state so that all state objects are correctly initialized
            if (value != null && value.ResetOnLoad)
                reset = true;

            // During a reset all on-load function are run with the pseudo value state = null
            // So we need to ensure a reset when this happens
            if (_inResetAll)
            {
                reset = true;
                autoSave = false;
            }

            // If reset requested automatically disable the ignore redundant flag
            // as loading the state must ensure objects are put into exactly the
            // proper state.
            if (reset)
                ignoreRedundant = false;

            // Disable redundancy check if there is an external state pending
            ExternalState externalState = null;
            if ((flags & LoadStateFlags.MergeExternalState) != 0)
            {
                externalState = _externalState;
                // An empty external state is treated as absent so it neither forces a reload nor
                // gets passed to the state managers.
                if (externalState != null && externalState.IsEmpty)
                    externalState = null;
            }
            if (externalState != null)
                ignoreRedundant = false;

            // If instructed, don't bother loading states that are already in place
            if (ignoreRedundant)
            {
                // A load is skipped only when the same state is already current and no external
                // state is waiting to be merged; passing null when the current state is null is
                // also treated as redundant.
                if (_currentState == value && externalState == null)
                {
                    return;
                }
            }

            // If doing reset, also reset any bindings as the bindings aren't included in the state
            if (reset)
            {
                foreach (var i in _bindings.AllBindings)
                {
                    i.Reset();
                }
            }

            // Unmodified during
            using (SuspendModified())
            {
                // Library load operations are busy
                using (BusyState.EnterSection())
                {

                    // Check passed state is one of my states
                    if (value != null && value.Owner != this)
                        throw new ArgumentException("Don't own passed state");

                    // Fire song trigger events
                    if (IsStarted && !ObvolioApp.Instance.InEngineRestart)
                    {
                        Bindings.InvokeTrigger("rack.states", 25, 0);
                        if (IsSong && fireSongEvents)
                        {
                            ObvolioApp.Instance.BroadcastTrigger(Bindable.SongStates.InvokeName, 25, false, 0);
                        }
                    }

                    // Load state
                    uint startTime = Core.CoreEngine.SystemTimeMS();
                    Log.WriteLine("State loading '{0}' for '{1}'", value == null ? "null" : value.Name, this.DisplayName);
                    using (Log.Indent())
                    {
                        // Resave anything in the current host
                        if (autoSave)
                        {
                            DoAutoSaveStates();
                        }

                        // Remember the old state (to support PC, PCTriggers check old state value)
                        var oldState = _currentState;

                        // Set the new state
                        _currentState = value;

                        // Is there anything to load?
                        bool resetNeeded = true;
                        // Nothing needs applying only when both the new state and any pending
                        // external state are null; the following check overrides this whenever a
                        // reset is requested or redundancy checking is off.
                        if (_currentState == null && externalState == null)
                        {
                            resetNeeded = false;
                        }
                        if (reset || !ignoreRedundant)
                        {
                            resetNeeded = true;
                        }
                        if (resetNeeded)
                        {
                            StartUpdate("loading state");

                            // Apply the state
                            foreach (var i in ObjectsWithState)
                            {
                                Log.Write(LogLevel.Debug, "Applying State to '{0}'", DescribeObjectWithState(i));

                                // Id 0 stands for "no state", so a null current state loads
                                // objects into their empty form; idNonLinked is 0 for states that
                                // are fully linked.
                                i.StateManager.LoadState(_currentState == null ? 0 : _currentState.id, _currentState == null ? 0 : _currentState.idNonLinked, externalState, reset);
                                Log.Write(LogLevel.Debug, "State applied");
                            }
                            EndUpdate();
                        }
                        else
                        {
                            Log.Write(LogLevel.Debug, "state load redundant, ignoring");
                        }

                        if (IsStarted)
                        {
                            // Fire events
                            Log.Write(LogLevel.Debug, "Firing rack OnLoad triggers");
                            Bindings.InvokeTrigger(RackStates.InvokeName, 24, 0);
                            Log.Write(LogLevel.Debug, "Fired");

                            if (IsSong && fireSongEvents)
                            {
                                Log.Write(LogLevel.Debug, "Firing song OnLoad triggers");
                                ObvolioApp.Instance.BroadcastTrigger(SongStates.InvokeName, 24, true, 0);
                                Log.Write(LogLevel.Debug, "Fired");
                            }
                        }

                            // Broadcast change event
                            if (CurrentStateChanged != null && oldState != _currentState)
                            {
                            CurrentStateChanged(oldState);
                        }
                    }

                    // Timing
                    // Hopefully this doesn't take too long as we're holding off the audio thread until it's complete
                    Log.Write(LogLevel.Debug, "Finishing state load...");
                    uint elapsedTime = Core.CoreEngine.SystemTimeMS() - startTime;
                    Log.WriteLine("State loaded in {0}ms", elapsedTime);
                }
            }
        }

        // Current state
        public State CurrentState
        {
            get { return _currentState; }
            set { _currentState = value; }
        }

        // Current state
        public State CurrentStateDelayed
        {
            get { return GetCurrentStateDelayed(DelayLoadMode.Delayed); }
        }

        State GetCurrentStateDelayed(DelayLoadMode mode)
        {
            if (mode == DelayLoadMode.Delayed)
            {
                if (_currentDelayedState != null)
                    return _currentDelayedState;
            }
            return _currentState;
        }

        public string CurrentStateProgramNumber
        {
            get
            {
                var state = GetCurrentStateDelayed(DelayLoadMode.Delayed);
                if (state == null)
                    return null;

                return Core.ProgramNumber.Format(state.ProgramNumber);
            }
        }

        public string CurrentStateColor
        {
            get
            {
                var state = GetCurrentStateDelayed(DelayLoadMode.Delayed);
                if (state == null)
                    return null;

                return ((int)state.Color).ToString();
            }
        }

        // Delayed name for displaying on the state selector buttons
        public string CurrentStateNameDelayed
        {
            get
            {
                var state = GetCurrentStateDelayed(DelayLoadMode.Delayed);
                if (state != null)
                    return state.Name;
                else
                    return null;
            }
        }

        // Delayed version of next/prev state, to support displaying them in bindings
        public string GetNextStateNameDelayed(int direction)
        {
            var currentState = GetCurrentStateDelayed(DelayLoadMode.Delayed);
            // With no current state, moving forward picks the first state and moving back picks
            // the last; running off either end gives an empty string rather than wrapping.
            if (currentState == null)
            {
                if (States.Count == 0)
                    return "";
                return States[direction > 0 ? 0 : States.Count - 1].Name;
            }

            int index = States.IndexOf(currentState) + direction;
            if (index >= 0 && index < States.Count)
            {
                return States[index].Name;
            }

            return "";
        }

        // Loads the next/previous state relative to the current state
        public bool NextState(int direction, DelayLoadMode mode, bool wrap)
        {
            var currentState = GetCurrentStateDelayed(mode);
            if (currentState == null)
            {
                if (States.Count == 0)
                    return false;
                LoadStateInteractive(States[direction > 0 ? 0 : States.Count - 1], mode);
                return true;
            }

            // IndexOf returns -1 if the delayed state is no longer in the list, so a step of +1
            // then lands on index 0.
            int index = States.IndexOf(currentState) + direction;
            // Wrapping only covers a step of one past either end; for larger steps the index is
            // checked against the range and the call returns false if it falls outside.
            if (wrap)
            {
                if (index < 0)
                    index = States.Count - 1;
                if (index >= States.Count)
                    index = 0;
            }
            if (index >= 0 && index < States.Count)
            {
                LoadStateInteractive(States[index], mode);
                return true;
            }
            else
            {
                return false;
            }
        }

        public void LoadFirstState(DelayLoadMode mode)
        {
            if (States.Count == 0)
                return;
            LoadStateInteractive(States[0], mode);
        }

        public void LoadLastState(DelayLoadMode mode)
        {
            if (States.Count == 0)
                return;
            LoadStateInteractive(States[States.Count - 1], mode);
        }

        // Notification that a state has been added
        void OnStateAdded(int pos, State item)
        {
            // Ignore during loading
            if (this.IsLoading)
                return;

            // Take ownership of the state
            item.Owner = this;

            // Fire notification
            if (StateAdded != null)
                StateAdded(pos, item);

            // Make sure not considered modified
            SetModified(false, ModifySource.StateAdded);
        }

        // How many states reference this state id?
        public int StateUsage(long ss)
        {
            return this.States.Count(x => x.id == ss || x.idNonLinked == ss);
        }

        // Notification that a state has been removed
        void OnStateRemoved(int pos, State item)
        {
            // Release the state
            if (StateUsage(item.id) == 0)
            {
                ObjectsWithState.ForEach(x => x.StateManager.DeleteState(item.id));
            }

            // Only a non-zero idNonLinked is a real allocation; 0 means the state has no separate
            // non-linked data.
            if (item.idNonLinked != 0 && StateUsage(item.idNonLinked) == 0)
            {
                ObjectsWithState.ForEach(x => x.StateManager.DeleteState(item.idNonLinked));
            }


            // Fire notification
            if (!IsLoading && StateRemoved != null)
                StateRemoved(pos, item);

            // If it was the current state, unload it
            if (_currentState == item)
            {
                LoadStateDirect(null, LoadStateFlags.FireSongStateEvents | LoadStateFlags.IgnoreRedundant);
            }

            // Ownership is cleared last, after the unload above, which still requires the state to
            // be owned by this rack.
            item.Owner = null;

            // Make sure not considered modified
            SetModified(false, ModifySource.StateRemoved);
        }

        // Notification that a state has been moved
        void OnStateMoved(int from, int to)
        {
            // Fire notification
            if (!IsLoading && StateMoved != null)
                StateMoved(from, to);

            // Make sure not considered modified
            SetModified(false, ModifySource.StateMoved);
        }

        void OnStateOrderChanged()
        {
            if (StateOrderChanged != null)
                StateOrderChanged();
        }

        // Notification that a state has become locked
        internal void SetStateLocked(long stateId, bool locked)
        {
            // If locking, then make sure any changes to current state are auto saved
            if (locked && CurrentState != null)
            {
                // A state may match on either its linked id or its non-linked id; pending edits
                // are saved before locking so they are not lost once saving stops.
                if (CurrentState.id == stateId || CurrentState.idNonLinked == stateId)
                {
                    DoAutoSaveStates();
                }
            }

            // Update locked flag
            for (int i = 0; i < _states.Count; i++)
            {
                // Every state with a matching linked id is updated, so locking one linked clone
                // locks all clones that share its id.
                if (_states[i].id == stateId)
                {
                    _states[i].Locked = locked;
                    if (StateLockChanged != null)
                        StateLockChanged(i, _states[i]);

                    // Make sure not considered modified
                    SetModified(false, ModifySource.StateLocked);
                }
            }
        }

        long _nextStateId = -1;
        void UpdateNextStateId()
        {
            // Determine initial value to use
            if (_nextStateId < 0)
            {
                // The first allocation seeds the counter past every id and idNonLinked already in
                // use, e.g. states with ids 3 and 7 give 8; an empty list starts at 1 so 0 stays
                // free to mean "no state". After that the counter only grows, so ids freed by
                // deletion are never handed out again in this session.
                _nextStateId = _states.Count == 0 ? 1 : _states.Max(x => Math.Max(x.id, x.idNonLinked)) + 1;
            }
        }

        internal long AllocateStateId()
        {
            UpdateNextStateId();
            return _nextStateId++;
        }

        // Create a non-linked state
        internal void CreateNonLinkedState(State state)
        {
            state.idNonLinked = AllocateStateId();
            ObjectsWithState.ForEach(x => x.StateManager.CreateNonLinkedState(state.id, state.idNonLinked));
        }

        // Collapse a non-state linked state
        internal void CollapseNonLinkedState(State state)
        {
            // Objects merge their non-linked data back into the linked id before idNonLinked is
            // set to 0, because they need both ids to do it.
            ObjectsWithState.ForEach(x => x.StateManager.CollapseNonLinkedState(state.id, state.idNonLinked));
            state.idNonLinked = 0;
        }

        public State InsertState(string name, int programNumber, State cloneFrom, bool ResetOnLoad, bool Locked)
        {
            // Resave new original state
            DoAutoSaveStates();

            // Create new state
            var state = new State(cloneFrom == null ? AllocateStateId() : cloneFrom.id, name, programNumber);
            state.Locked = Locked;
            state.ResetOnLoad = ResetOnLoad;

            // Insert it
            _undoManager.Do(this, new UndoInsertDeleteState(
                    false,
                    _states.Count,
                    state));

            // Configure new state
            if (cloneFrom == null)
            {
                // Save it
                state.Save();

                MakeStateCurrentAfterSave(state);

                // Mark all states with ResetOnNextLoad and reset next time
                SetResetForAllRacks(false);
            }
            else
            {
                // Load it, but don't resave current state!
                LoadStateInteractive(state, DelayLoadMode.Instant);
            }

            // Make sure not considered modified
            SetModified(false, ModifySource.InsertState);

            return state;
        }

        public void UnlinkState(State state)
        {
            if (!state.IsLinkedClone)
                return;

            // Unlink the state
            _undoManager.Do(this, new UndoUnlinkState(state));
        }

        public void DeleteState(State state)
        {
            // Update next state ID so when state removed, any linked state ids don't get re-used straight away
            // before the linked before the control has removed it's linked state reference
            UpdateNextStateId();

            // Delete the state
            int index = _states.IndexOf(state);
            _undoManager.Do(this, new UndoInsertDeleteState(true, index, state));
        }

        class CapturedState
        {
            public Dictionary<IObjectWithState, object> objectStates = new Dictionary<IObjectWithState, object>();
            public long id;
        }

        internal object ExportStateID(long id)
        {
            // Id 0 means "no state", so there is nothing to capture; ImportStateID maps null back
            // to 0.
            if (id == 0)
                return null;

            // Capture the existing state
            var captured = new CapturedState();
            captured.id = id;

            foreach (var o in ObjectsWithState)
            {
                captured.objectStates.Add(o, o.StateManager.GetState(id));
            }

            return captured;
        }

        internal long ImportStateID(object capturedObj)
        {
            if (capturedObj == null)
                return 0;

            // Only values returned by ExportStateID are valid here; any other type makes this cast
            // throw.
            var captured = (CapturedState)capturedObj;

            foreach (var o in ObjectsWithState)
            {
                object objectState;
                // Objects that did not exist when the state was captured are skipped and keep
                // their current data.
                if (captured.objectStates.TryGetValue(o, out objectState))
                    o.StateManager.SetState(captured.id, objectState);
            }

            return captured.id;
        }


        // Move a state
        public void MoveState(int from, int to)
        {
            _undoManager.Do(this, new UndoMoveState(from, to));
        }

        // Edit a state
        public void EditState(State state, string newName, int newProgram, bool resetOnLoad)
        {
            // Anything to do?
            if (state.Name == newName && state.ProgramNumber == newProgram && state.ResetOnLoad == resetOnLoad)
                return;

            _undoManager.Do(this, new UndoEditState(state, newName, newProgram, resetOnLoad));
        }

        // Lock a state
        public void LockState(State state, bool locked)
        {
            if (state.Locked == locked)
                return;

            _undoManager.Do(this, new UndoLockState(this, state.id, state.Locked, locked));
        }

        // Change a state program number
        public void ChangeProgramNumber(State state, int newProgramNumber)
        {
            _undoManager.Do(this, new UndoProgramNumber(state, newProgramNumber));
        }

        // Change a state color
        public void SetStateColor(State state, BasicColor color)
        {
            _undoManager.Do(this, new UndoSetColor(state, color));
        }

        public void SortStates(Comparison<State> comparer)
        {
            // Lists of zero or one state are left alone, so no undo entry is recorded.
            if (States.Count < 2)
                return;

            var newList = States.ToList();
            newList.Sort(comparer);
            _undoManager.Do(this, new UndoStatesOrder(newList));
        }


        // Get/set the sort order, saved in the rack list, used for sorting songs into retrieval order
        public int SortOrder
        {
            get { return _sortOrder; }
            set
            {
                if (this._sortOrder != value)
                {
                    this._sortOrder = value;
                    // Force rebinding so the attached CC's also get resorted
                    this._bindings.ApplySortOrder();
                }
            }
        }


        private int _sortOrder = 0;


        string _displayName;
        string _fileName;

        // Fires event that display name changed
        public event Action DisplayNameChanged;
        protected virtual void OnDisplayNameChanged()
        {
            DisplayNameChanged?.Invoke();
        }


        // Name used for internal logging
        public string DebugName
        {
            get
            {
                if (_displayName != null)
                    return _displayName;
                else
                    return _fileName;
            }
        }


        // Name used in user facing text (doesn't include filetype extension)
        public string DisplayName
        {
            get
            {
                if (_displayName != null)
                    return _displayName;
                else
                    return System.IO.Path.GetFileNameWithoutExtension(_fileName);
            }
            set
            {
                _displayName = value; FireDisplayNameChange();
            }
        }

        public void FireDisplayNameChange()
        {
            OnDisplayNameChanged();
        }

        // DisplayName, plus show/song prefix as required
        public virtual string QualifiedDisplayName
        {
            get
            {
                return DisplayName;
            }
        }


        // Name used in the UI
        public string FileDisplayName
        {
            get
            {
                if (_displayName != null)
                    return _displayName;

                if (string.IsNullOrEmpty(_fileName))
                {
                    return this.IsSong ? Translation.T("NewSong") : Translation.T("NewRack");
                }
                else
                {
                    return System.IO.Path.GetFileNameWithoutExtension(_fileName);
                }
            }
        }

        public override string LogName
        {
            get
            {
                // The file name, or else DisplayName, which can itself be null.
                string fileName;
                if (_fileName != null)
                {
                    fileName = Path.GetFileNameWithoutExtension(_fileName);
                }
                else
                {
                    fileName = DisplayName;
                }
                string type = IsRack ? "rack" : "song";
                return string.Format("{0} '{1}'", type, fileName);
            }

        }


        // Save filename
        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        // Title of the rack
        public string Title
        {
            get
            {
                if (_fileName == null)
                    return "NewSong";
                else
                    return System.IO.Path.GetFileNameWithoutExtension(_fileName);
            }
        }


        // Save
        public void Save(string fileName, bool clearModified)
        {
            // Notify save
            this.OnWillSave(fileName);

            // Atomic save
            Json.WriteFileAtomic(fileName, this, JsonOptions.AutoSavePreviousVersion);
            if (clearModified)
                ClearModified();

            ObvolioApp.Instance.FireDidSaveFile(this.FileName);
        }

        // Load 
        public void Load(string fileName)
        {
            using (SuspendModified())
            {
                // Load rack
                Json.ParseFileInto(fileName, this);

                // Check to see if the states were loaded from a grid
                if (UseGlobalStateList())
                {
                    // A global entry for this file overrides the current state stored in the file.
                    if (fileName != null && _globalStates.ContainsKey(fileName))
                    {
                        _loadedStateName = _globalStates[fileName];
                    }
                }

                // Activate it's current state
                LoadStateDirect(FindState(_loadedStateName), LoadStateFlags.FireSongStateEvents | LoadStateFlags.IgnoreRedundant | LoadStateFlags.MergeExternalState);

                // Broadcast on did load so that rack can re-establish event handlers, etc...
                this.OnDidLoad(fileName);
            }

            _undoManager.Clear();
            ClearModified();
        }


        // Called before saving, or exporting file 
        // Gives other objects a chance to strip non-persistant data
        public virtual void OnWillSave(string fileName)
        {
            Objects.ForEach(x => x.OnWillSave(fileName));
            _bindings.OnWillSave();
        }

        // Let objects know the file has finished loading
        public virtual void OnDidLoad(string fileName)
        {
            Objects.ForEach(x => x.OnDidLoad(fileName));
            _bindings.OnDidLoad();
        }

        // Get the undo manager
        public UndoManager<RackBase> UndoManager
        {
            get { return _undoManager; }
        }

        // Find a unique name
        public string MakeUniqueName(RoutableObjectKind kind, string baseName, int startingIndex, bool alwaysSuffix = true)
        {
            // With alwaysSuffix false the bare base name is tried first; after that a number is
            // always added, e.g. "Rack", then "Rack 2", "Rack 3" when starting at 2.
            bool firstTime = alwaysSuffix;

            // Keep trying until found an unused one
            while (true)
            {
                // First time, include the suffix
                var name = firstTime ? string.Format("{0} {1}", baseName, startingIndex++) : baseName;

                // Not in use?
                if (FindObject(kind, name) == null)
                    return name;

                // Don't allow suffix again
                firstTime = true;
            }
        }

        // Find a unique name for plugins
        public string MakeUniquePluginName(string baseName, string id)
        {
            // Count how many plugins we have with the same id
            int starting = this.Objects.OfType<Plugin>().Count(x => x.PluginId == id);

            // Numbering starts after the number of plugins with the same id, e.g. two existing
            // copies mean the first name tried is "baseName 3".
            return MakeUniqueName(RoutableObjectKind.Plugin, baseName, starting + 1, true);
        }

        // Strip a trailing number off a name eg: "Knob 1" becomes "Knob"
        static string TrimTrailingNumber(string str)
        {
            if (str == null)
                return null;

            // Find last space
            int lastSpace = str.LastIndexOf(' ');
            // With no space there is no number to strip; "Knob 12" becomes "Knob", but "Knob" and
            // "A B" are returned unchanged.
            if (lastSpace < 0)
                return str;

            // Check all remaining chars are numbers
            for (int i = lastSpace + 1; i < str.Length; i++)
            {
                if (!char.IsDigit(str[i]))
                    return str;
            }

            // Found a space and remaining chars were digits
            return str.Substring(0, lastSpace);
        }

        // Get all routes that feed given objects
        internal IEnumerable<SourceRoute> FindSourceRoutes(IEnumerable<RoutableObject> objects)
        {
            // Create a list of all missing routes
            foreach (var o in Objects.Where(x => !objects.Contains(x)))
            {
                // Only routes from objects outside the set that point into it are collected, since
                // these would be left dangling if the set were removed.
                foreach (var r in o.Routes.Where(x => x.DoesRouteToAny(objects)))
                {
                    yield return new SourceRoute(r);
                }
            }
        }

        // Export a specific object
        public RoutableObjectSet ExportObjects(IEnumerable<RoutableObject> objects, bool deep)
        {
            RoutableObjectSet result = new RoutableObjectSet();
            result.OriginalInstanceID = this.InstanceID;
            // Export all routable objects
            result.Objects.AddRange(objects);
            // Export any source routes that would be affected by removing this object
            result.SourceRoutes.AddRange(FindSourceRoutes(objects));

            if (!deep)
                return result;

            // Clone the set
            return Json.Clone(result);
        }

        public void CreateDefaultRoutes(RoutableObjectSet ros, RoutableObject ro, bool createMidiRoute, bool createAudioRoute)
        {
            // Create a midi route?
            if (createMidiRoute)
            {
                bool ignoreTranspose;
                string defaultMidiSource = null;
                if (this is Song)
                {
                    // Default the song midi input to the default environment midi input
                    var defaultPort = ObvolioApp.Instance.Environment.MidiInputPorts.FirstOrDefault(x => x.Default);
                    if (defaultPort != null)
                        defaultMidiSource = defaultPort.Name;

                    // The song is the original note source, so make sure we don't
                    // ignore shared transpose on the 1st hop.  No use of shared transpose would mean
                    // transpose could never be set from the song itself.
                    ignoreTranspose = false;
                }
                else
                {
                    // Default the rack midi input to the first rack input port
                    var defaultPort = (this as Rack).MidiPorts.FirstOrDefault(x => x.IsInput);
                    if (defaultPort != null)
                        defaultMidiSource = defaultPort.RackQualifiedName;

                    // Always ignore shared transpose on the first route added to a rack,
                    // otherwise it's easy for the shared transpose to flow between racks
                    // building up duplicate transposes
                    ignoreTranspose = true;
                }

                if (defaultMidiSource != null)
                {
                    // Route the song to the first target
                    var midiRoute = new MidiRoute()
                    {
                        SourcePort = defaultMidiSource,
                        TargetPort = ro.GetMidiTargets(false).FirstOrDefault(),
                        TargetKind = ro.Kind,
                        TargetName = ro.Name,
                        IgnoreSharedTranspose = ignoreTranspose,
                    };

                    // Add a route from the external inputs object
                    var target = Objects.OfType<ExternalInputPorts>().SingleOrDefault();
                    if (target != null)
                    {
                        ros.SourceRoutes.Add(new SourceRoute()
                        {
                            Route = midiRoute,
                            SourceKind = target.Kind,
                            SourceName = target.Name,
                        });
                    }
                }
            }

            // Create an audio route
            if (createAudioRoute)
            {
                // Get the first target
                var target = ro.GetAudioSources(false).FirstOrDefault();
                if (target != null)
                {
                    // Get the external outputs
                    var externalTarget = Objects.OfType<ExternalOutputPorts>().SingleOrDefault();

                    // Default the song media player first output
                    string defaultPort = null;
                    if (this is Song)
                    {
                        var p = ObvolioApp.Instance.Environment.AudioOutputPorts.FirstOrDefault(x => x.Default);
                        if (p != null)
                            defaultPort = p.Name;
                    }
                    else
                    {
                        // Default the rack audio input to the first rack port
                        var p = (this as Rack).AudioPorts.FirstOrDefault(x => !x.IsInput);
                        if (p != null)
                            defaultPort = p.RackQualifiedName;
                    }

                    // If has a default port, route it
                    if (defaultPort != null && externalTarget != null)
                    {
                        // Make the audio route
                        var audioRoute = new AudioRoute()
                        {
                            SourcePort = target,
                            TargetKind = externalTarget.Kind,
                            TargetName = externalTarget.Name,
                            TargetPort = defaultPort,
                        };

                        // Add it
                        ro.Routes.Add(audioRoute);
                    }
                }
            }
        }

        // Insert a set of objects
        public void ImportObjects(RoutableObjectSet objectSet, int insertPosition)
        {
            // Insert at end?
            if (insertPosition < 0)
                insertPosition = Objects.Count;

            // A set from another rack brings none of its state data, because its ids would clash
            // with ours; from the same rack, only ids that this rack does not already have are
            // kept.
            if (objectSet.OriginalInstanceID != this.InstanceID)
            {
                // Remove all the states from the object set
                objectSet.DeleteStates(new HashSet<long>());
            }
            else
            {
                HashSet<long> existingStates = new HashSet<long>();
                foreach (var i in _states)
                    existingStates.Add(i.id);

                // Remove all states from the object set that already exist in this rack
                objectSet.DeleteStates(existingStates);
            }


            // Check for name conflicts
            foreach (var ro in objectSet.Objects)
            {
                if (FindObject(ro.Kind, ro.Name) != null)
                {
                    // Trim existing numbers from the name and strip trailing spaces
                    var baseName = TrimTrailingNumber(ro.Name);
                    int counter = 1;
                    if (string.IsNullOrWhiteSpace(baseName))
                    {
                        baseName = "unnamed";
                    }

                    // Get a name differning by number
                    var newName = string.Format("{0} {1}", baseName, counter);
                    // Candidate names are checked against both this rack and the incoming set, so
                    // two imported objects cannot end up with the same new name.
                    while (FindObject(ro.Kind, newName) != null || objectSet.FindObject(ro.Kind, newName) != null)
                    {
                        counter++;
                        newName = string.Format("{0} {1}", baseName, counter);
                    }

                    // Rename it
                    objectSet.RenameObject(ro, newName);
                }
            }

            var checkPos = this.Objects.ToList();

            // Fix up any positions that would overlap an existing object
            foreach (var ro in objectSet.Objects)
            {
                // Each object is shifted diagonally by 50 until its position is free, checking
                // against existing objects and those already placed from this set.
                while (checkPos.Any(x => x.WiringPositionX == ro.WiringPositionX && x.WiringPositionY == ro.WiringPositionY))
                {
                    ro.WiringPositionX += 50;
                    ro.WiringPositionY += 50;
                }
                checkPos.Add(ro);
            }

            // Do it
            var undo = new UndoInsertObjects(this, insertPosition, objectSet.Objects, objectSet.SourceRoutes);
            _undoManager.Do(this, undo);
        }

        public static IEnumerable<RoutableObject> GetInsertedObjects(UndoUnit<RackBase> unit)
        {
            foreach (var i in unit.GetAllUnits().OfType<UndoInsertObjects>())
            {
                foreach (var j in i.GetObjects())
                {
                    yield return j;
                }
            }
        }

        public static IEnumerable<RoutableObject> GetDeletedObjects(UndoUnit<RackBase> unit)
        {
            foreach (var i in unit.GetAllUnits().OfType<UndoDeleteObjects>())
            {
                foreach (var j in i.GetObjects())
                {
                    yield return j;
                }
            }
        }

        // Insert a single object
        public void InsertObject(int pos, RoutableObject o)
        {
            if (pos < 0)
                pos = Objects.Count;

            var undo = new UndoInsertObjects(this, pos, Enumerable.Repeat(o, 1), null);
            _undoManager.Do(this, undo);
        }

        // Delete one or more objects
        public void DeleteObjects(IEnumerable<int> positions, bool deleteConnections)
        {
            // Fire any key range deleted triggers
            if (deleteConnections)
            {
                // Binding deletions happen outside the undo unit, so undoing the delete does not
                // restore them.
                positions.Select(x => Objects[x])
                    .OfType<IBindingClass>()
                    .ForEach(x => this.Bindings.ObjectDeleted(x.Name));

                positions.SelectMany(x => Objects[x].Routes)
                    .Where(x => !string.IsNullOrEmpty(x.Name))
                    .OfType<IBindingClass>()
                    .ForEach(x => this.Bindings.ObjectDeleted(x.Name));
            }

            var undo = new UndoDeleteObjects(this, positions.Select(x => Objects[x]), deleteConnections);
            _undoManager.Do(this, undo);
        }

        // Move an object
        public void MoveObject(int from, int to)
        {
            _undoManager.Do(this, new UndoMoveObject(from, to));
        }

        // Rename an object
        public void RenameObject(RoutableObject obj, string newName)
        {
            if (obj.Name == newName)
                return;

            ThrowIfExists(obj.Kind, newName);

            _undoManager.Do(this, new UndoRenameObject(obj, newName));
        }

        public void RenameRoute(Route route, string newName)
        {
            if (route.Name == newName)
                return;

            // Start undo group
            this._undoManager.StartGroup(Translation.T("Rename Route"));


            // When removing the target name we need to fire
            // the key ranges deleted event on the source object
            if (string.IsNullOrEmpty(newName))
            {
                this.Bindings.ObjectDeleted(((IBindable)route).Class.Name);
            }

            // Do the rename
            _undoManager.Do(this, new UndoRenameRoute(route, newName));

            _undoManager.EndGroup();
        }

        // Insert a route
        public void InsertRoute(RoutableObject obj, Route route, int pos = -1)
        {
            _undoManager.Do(this, new UndoInsertRoute(obj, route, pos));
        }

        // Delete a route from an object
        public void DeleteRoute(Route route)
        {
            // Fire any key range deleted triggers
            this.Bindings.ObjectDeleted(((IBindable)route).Class.Name);


            _undoManager.Do(this, new UndoDeleteRoute(route));
        }

        // Move a route within an object
        public void MoveRoute(RoutableObject obj, int from, int to)
        {
            _undoManager.Do(this, new UndoMoveRoute(obj, from, to));
        }

        // Edit a track bindings route's source
        public void EditRouteSource(Route route, RoutableObject newSourceObject, string newSourcePort)
        {
            // Moving to another object?
            if (route.Owner.Name != newSourceObject.Name || route.Owner.Kind != newSourceObject.Kind)
            {
                // Clone the route
                var newRoute = Json.Clone(route);
                newRoute.SourcePort = newSourcePort;

                // Move it to the new source object
                _undoManager.StartGroup("Edit Route");
                this.DeleteRoute(route);
                this.InsertRoute(newSourceObject, newRoute, newSourceObject.Routes.Count);
                _undoManager.EndGroup();
                return;
            }

            // Just editing the original route
            _undoManager.Do(this, new UndoEditRouteSourcePort(route, newSourcePort));
        }

        // Edit a track binding's route target
        public void EditRouteTarget(Route route, RoutableObject newTargetObject, string newTargetPort)
        {
            _undoManager.Do(this, new UndoEditRouteTarget(route, newTargetObject, newTargetPort));
        }

        [JsonAttribute("midiAssignments", KeepInstance = true, Deprecated = true)]
        public BindingManager OldMidiAssignments
        {
            get { return _bindings; }
            // This deprecated property is read only for old files; KeepInstance lets the parser
            // fill the existing manager instead of calling the setter, which throws.
            set { throw new InvalidOperationException(); }
        }

        // Get the key assignments manager
        public BindingManager Bindings
        {
            get { return _bindings; }
        }

        // JSON access to all bindings
        [JsonAttribute("bindings")]
        public IEnumerable<Binding> JsonBindings
        {
            get { return _bindings.AllBindings; }
            set { _bindings.AllBindings = value; }
        }

        [JsonAttribute("bindingGroups")]
        public IEnumerable<BindingGroup> JsonBindingGroups
        {
            get { return _bindings.AllGroups; }
            set { _bindings.AllGroups = value; }
        }

        // Get at the triggers
        public Triggers.TriggerManager Triggers
        {
            get { return _triggers; }
        }

        // Broadcast a trigger through all racks hosted in a song
        public void BroadcastTrigger(HashSet<RackBase> handled, string SourceObject, int BindingPointID, bool reverseOrder, int customNumber)
        {
            // Make sure don't trigger twice via the same rack
            if (handled.Contains(this))
                return;

            handled.Add(this);

            // Reverse order handles nested racks before this one, mirroring the forward order, so
            // stop events unwind in the opposite order to start. The handled set stops a rack
            // hosted more than once from firing twice.
            if (reverseOrder)
            {
                foreach (var i in RackHosts.Select(x => x.Rack).Where(x => x != null).Reverse())
                {
                    i.BroadcastTrigger(handled, SourceObject, BindingPointID, reverseOrder, customNumber);
                }

                Bindings.InvokeTrigger(SourceObject, BindingPointID, customNumber);
            }
            else
            {
                Bindings.InvokeTrigger(SourceObject, BindingPointID, customNumber);

                foreach (var i in RackHosts.Select(x => x.Rack).Where(x => x != null))
                {
                    i.BroadcastTrigger(handled, SourceObject, BindingPointID, reverseOrder, customNumber);
                }
            }
        }

        public virtual IEnumerable<IBindingClass> GetOtherBindableObjects()
        {
            yield break;
        }

        public virtual IEnumerable<IBindingClass> GetBindableObjects(bool viewFiltered)
        {
            // Add global items
            foreach (var i in ObvolioApp.Instance.GetBindingObjects())
            {
                yield return i;
            }

            // Other objects
            foreach (var i in GetOtherBindableObjects())
            {
                yield return i;
            }

            // Add from within the rack
            // - let object come after their objects so that objects take presence over objects in the MIDI CC list
            foreach (var ro in Objects.OfType<IBindingClass>())
            {
                yield return ro;
            }

            foreach (var ro in Objects)
            {
                foreach (var i in ro.GetBindableObjects(viewFiltered))
                {
                    yield return i;
                }
            }

            foreach (var r in Objects.SelectMany(x => x.Routes).Where(x => !string.IsNullOrEmpty(x.Name)))
            {
                yield return r;
            }
        }

        public void RebindBindings(IBindable obj)
        {
            this._bindings.Rebind(obj);
        }

        // Get the ports
        public ExternalInputPorts InputPorts
        {
            get { return this.Objects.OfType<ExternalInputPorts>().FirstOrDefault(); }
        }

        public ExternalOutputPorts OutputPorts
        {
            get { return this.Objects.OfType<ExternalOutputPorts>().FirstOrDefault(); }
        }

        IEnumerable<IBlockable> BlockableObjects
        {
            get { return Objects.OfType<IBlockable>(); }
        }

        void IBlockable.BlockAndNotify(Action callback)
        {
            BlockableObjects.BlockAndNotify(callback);
        }

        void IBlockable.BlockAndRelease()
        {
            BlockableObjects.BlockAndRelease();
        }

        void IBlockable.CancelBlock()
        {
            BlockableObjects.CancelBlock();
        }

        public object ViewState { get; set; }

        public bool DoesRouteTo(RackHost host)
        {
            foreach (var r in Objects.OfType<RackHost>())
            {
                if (RackManager.IsSameFile(this.FileName, host.RackFile))
                {
                    return true;
                }

                if (r.DoesRouteTo(host))
                    return true;
            }

            return false;
        }

        public bool DoesRouteTo(Rack rack)
        {
            foreach (var i in Objects.OfType<RackHost>())
            {
                if (i.DoesRouteTo(rack))
                    return true;
            }

            return false;
        }

        // Find a linked rack host
        public RackHost FindRackHost(string filename)
        {
            return LinkedRackHosts.FirstOrDefault(x => RackManager.IsSameFile(x.RackFile, filename));
        }

        public void InsertRack(string filename)
        {
            Rack tempRack = null;
            try
            {
                // Construct the rack host object
                var set = new RoutableObjectSet();
                var rack = new RackHost();
                rack.RackFile = filename;
                rack.Name = Path.GetFileNameWithoutExtension(filename);
                set.Objects.Add(rack);

                // If a rack, don't open it yet, just leave collapsed with the file path ready to
                // open when the current rack is loaded, this is to support connecting controllers
                // to the inserted rack.
                // If a song, then try and preload it to figure out reasonable default routes.  If
                // can't open, it's ok, we'll just leave all the routes unconnected.
                if (this.IsSong)
                {
                    // Load song into temp rack, it'll be unloaded in finally block below
                    try
                    {
                        tempRack = ObvolioApp.Instance.RackManager.Load<Rack>(filename, null, null);
                        rack.SetRackForInspectionOnly(tempRack);
                        CreateDefaultRoutes(set, rack, true, true);
                        rack.SetRackForInspectionOnly(null);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    rack.DisplayExpanded = false;
                }

                // Import it all
                this.ImportObjects(set, -1);

                // If the host has no current state, activate the first state
                if (rack.Rack != null && rack.Rack.CurrentState == null && rack.Rack.States.Count > 0)
                {
                    rack.Rack.LoadStateDirect(rack.Rack.States[0], LoadStateFlags.AutoSave | LoadStateFlags.FireSongStateEvents | LoadStateFlags.MergeExternalState);
                }
            }
            finally
            {
                // The temporary rack used for inspection is always unloaded, even if the import
                // throws.
                if (tempRack!=null)
                    ObvolioApp.Instance.RackManager.Unload(tempRack, null);
            }
        }

        // Insert a rack from an instance
        public void InsertEmbeddedRack(Rack rack)
        {
            // Construct the rack host object
            var set = new RoutableObjectSet();

            int hostCount = this.Objects.OfType<RackHost>().Count();
            string fullName;
            if (string.IsNullOrEmpty(rack.DisplayName))
                fullName = MakeUniqueName(RoutableObjectKind.RackHost, "Rack", hostCount + 1, true);
            else
                fullName = MakeUniqueName(RoutableObjectKind.RackHost, rack.DisplayName, hostCount + 1, false);
            RackHost newRackObject = new RackHost();
            newRackObject.EmbeddedRack = rack;
            newRackObject.Name = fullName;
            set.Objects.Add(newRackObject);
            newRackObject.LoadRack();

            CreateDefaultRoutes(set, newRackObject, true, true);

            // Import it all
            this.ImportObjects(set, -1);
        }

        // Keep track of the last state for each grid file opened during this session
        static Dictionary<string, string> _globalStates = new Dictionary<string, string>();

        protected virtual bool UseGlobalStateList()
        {
            return false;
        }

        public bool WrapAtAndOfStates
        {
            get
            {
                if (this is Rack)
                    return ObvolioApp.Instance.WrapAtEndOfRackStates;
                else
                    return ObvolioApp.Instance.WrapAtEndOfSongStates;
            }
        }


        public T GetUserData<T>(string name)
        {
            object obj;
            if (!_userData.TryGetValue(name, out obj))
            {
                return default(T);
            }

            // A stored value of another type makes this cast throw.
            return (T)obj;
        }

        public void SetUserData(string name, object data)
        {
            _userData[name] = data;
        }

        public bool ViewAsRoutingDiagram
        {
            get { return _viewAsRoutingDiagram; }
            set
            {
                if (_viewAsRoutingDiagram != value)
                {
                    this._viewAsRoutingDiagram = value;
                    ViewAsRoutingDiagramChanged?.Invoke();
                }
            }
        }

        public bool ShowPortsInRoutingDiagram
        {
            get { return _showPortsInRoutingDiagram; }
            set { _showPortsInRoutingDiagram = value; }
        }

        public event Action ViewAsRoutingDiagramChanged;
    }


}
