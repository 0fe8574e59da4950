/*
 * Exposes a rack host to the binding system as numbered binding points. Targets change the host or
 * its rack, and sources report its values to listeners. Subclasses decide which host is used. The
 * base class subscribes to that host's UpdateDisplay only while value or audio-peak listeners
 * exist. On each update it compares the watched properties with cached copies and fires one
 * notification per changed point. Writes go through SetBindableValue and reads through
 * GetBindableValue or GetBindableObjectValue. Audio levels are pushed separately via the app's
 * peak manager. A fixed instance skips the listener bookkeeping and stays attached to one host.
 */
using Obvolio.Core;
using Ease;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
    public abstract class RackHostBinding : IBindableValue, IBindable, IBindableObjectValue, IBindableValueChangeSource, IBindableEventSource, IIndexedBindable, IAudioPeakBindingListener, IBindableWithParameters
    {
        /// <summary>
        /// Called for connecting, change detection, reads, writes and parameters, so the result may
        /// change over time or be null. With null, reads return defaults and writes do nothing.
        /// </summary>
        protected abstract RackHost ResolveRackHost();

        protected abstract IBindingClass GetBindingClass();

        protected abstract string GetDisplayName();

        /// <summary>
        /// The host whose UpdateDisplay event currently calls DetectAndFireChanges, or null when
        /// nothing is subscribed.
        /// </summary>
        RackHost _connectedRackHost;

        /// <summary>
        /// These are caches from the last DetectAndFireChanges pass. The bool? fields start null
        /// and always fire on the first pass. The others start at values such as -1000, null or one
        /// below BasicColor.None, so the first pass fires unless the host reports exactly that
        /// value.
        /// </summary>
        RunMode _prevRunMode = (RunMode)(-1000);
        bool? _prevSolo = null;
        bool? _prevSoloControl = null;
        float _prevGain = -1000;
        int _prevStateCount = -1000;
        int _prevStateIndex = -1000;
        int _prevStateProgram = -1000;
        string _previousName = null;
        string _previousPresetName = null;
        string _previousNotes = null;
        BasicColor _previousColor = BasicColor.None - 1;

        /// <summary>
        /// Set by InitFixedInstance, after which OnAnyListenersChanged returns immediately.
        /// </summary>
        private bool _isFixedInstance;
        /// <summary>
        /// Holds the listeners for ID.AudioLevel. The list is created on the first Register and
        /// kept afterwards, even when empty.
        /// </summary>
        private List<IBindableEventListener> _audioPeakListeners;
        /// <summary>
        /// The peak source this binding is currently registered on with the
        /// AudioPeakBindingsManager.
        /// </summary>
        private IAudioPeaks _connectedPeaks;

        // Constructor
        public RackHostBinding()
        {
            // Routes listener changes on the value source into OnAnyListenersChanged, so the host
            // connection follows demand.
            _valueChangeSource.AnyListenersChanged = OnAnyListenersChanged;
        }

        /// <summary>
        /// Registers with the app index and connects while either value listeners or audio-peak
        /// listeners exist. Otherwise it revokes from the index and disconnects from the host.
        /// Fixed instances skip this entirely because they stay connected from
        /// construction.
        /// </summary>
        private void OnAnyListenersChanged()
        {
            // Ignore if this is a fixed instance
            if (_isFixedInstance)
                return;

            // Did we gain listeners?
            if (_valueChangeSource.AnyListeners || (_audioPeakListeners != null && _audioPeakListeners.Count > 0))
            {
                // Get told when anything changes
                ObvolioApp.Instance.RegisterIndexedBindable(this);

                // Connect to current rackhost
                Connect(ResolveRackHost());
            }
            else
            {
                // Cease notificaitons
                ObvolioApp.Instance.RevokeIndexedBindable(this);
                // Only the UpdateDisplay subscription is dropped and the caches keep their values.
                // A later Connect therefore fires only what changed in between.
                Disconnect();
            }
        }

        // Called when indicies change
        void IIndexedBindable.OnObjectIndiciesChanged()
        {
            // Always update if listeners active
            if (_valueChangeSource.AnyListeners)
                Connect(ResolveRackHost());

            // Update peaks connection
            if (_audioPeakListeners != null && _audioPeakListeners.Count > 0)
                ConnectPeakListener();
        }


        // Helper to connect from the rackhost
        protected void Connect(RackHost rackHost)
        {
            // Reconnecting to the same host does nothing, which avoids adding the UpdateDisplay
            // handler twice.
            if (_connectedRackHost == rackHost)
                return;

            // The previous host is dropped first, so only one host drives updates at a time.
            Disconnect();

            if (rackHost != null)
            {
                _connectedRackHost = rackHost;
                _connectedRackHost.UpdateDisplay += DetectAndFireChanges;
            }

            // This runs even when rackHost is null, so listeners see the switch to defaults such
            // as suspended, no states and empty strings. It reads from ResolveRackHost, not from
            // the argument.
            DetectAndFireChanges();
        }

        // Helper to disconnect from the rackhost
        protected void Disconnect()
        {
            if (_connectedRackHost != null)
            {
                _connectedRackHost.UpdateDisplay -= DetectAndFireChanges;
                _connectedRackHost = null;
            }
        }

        // Flags this as a bindable instance that maintains a fixed connection to
        // a RackHost instance even if it's not mapped in the global index
        protected void InitFixedInstance()
        {
            // Set before connecting, so OnAnyListenersChanged can never disconnect this instance
            // later.
            _isFixedInstance = true;
            Connect(ResolveRackHost());
        }

        /// <summary>
        /// Binding point identifiers. Each member is cast to long for BindingPoint,
        /// SetBindableValue, GetBindableValue and Fire. A point listed as both target and source
        /// uses the same number in both roles.
        /// </summary>
        public enum ID
        {
            Running,
            Solo,
            SoloExclusive,
            SoloControl,

            SelectStateScaled,
            SelectStateByProgram,
            SelectStateByIndex,

            NextState,
            PreviousState,

            Gain,
            IsRunning,
            IsSuspended,

            RunMode,
            Name,
            Notes,
            SelectedStateName,

            OpenEditor,

            Color,

            AudioLevel,

            LearnKeyRange,
            LearnTranspose,
            ClearKeyRange,
            ClearTranspose,

            RefireLoadBindings,
            RefireStateLoadBindings,
            ResendAll,
        }

        // Helper to detect changes
        void DetectAndFireChanges()
        {
            // Each property is read from the resolved host, or a fixed default when there is none,
            // and compared with its cache. Only changed points fire, and each cache is updated
            // before its Fire call.
            RackHost rackHost = ResolveRackHost();

            var runMode = rackHost?.RunMode ?? RunMode.Suspended;
            if (runMode != _prevRunMode)
            {
                var oldRunMode = _prevRunMode;
                _prevRunMode = runMode;

                // IsRunning and IsSuspended fire only when the old or new mode is that mode.
                // Running to Suspended fires both plus RunMode, while a change between two other
                // modes fires RunMode alone.
                if(runMode == RunMode.Running || oldRunMode == RunMode.Running)
                    _valueChangeSource.Fire((long)ID.IsRunning);

                if (runMode == RunMode.Suspended || oldRunMode == RunMode.Suspended)
                    _valueChangeSource.Fire((long)ID.IsSuspended);

                _valueChangeSource.Fire((long)ID.RunMode);
            }

            bool solo = rackHost?.Solo ?? false;
            if (_prevSolo == null || _prevSolo != solo)
            {
                _prevSolo = solo;
                _valueChangeSource.Fire((long)ID.Solo);
            }

            bool soloControl = rackHost?.SoloControl ?? false;
            if (_prevSoloControl == null || _prevSoloControl != soloControl)
            {
                _prevSoloControl = soloControl;
                _valueChangeSource.Fire((long)ID.SoloControl);
            }

            float gain = rackHost?.Gain ?? 0;
            if (_prevGain != gain)
            {
                _prevGain = gain;
                _valueChangeSource.Fire((long)ID.Gain);
            }


            // With no rack, the count is 0 and the index is -1. Both caches are updated before
            // either fires because the scaled value depends on both. Adding a state while index 2
            // stays selected changes only the count, which fires SelectStateScaled but not
            // SelectStateByIndex.
            int stateCount = rackHost?.Rack?.States.Count ?? 0;
            int stateIndex = rackHost?.Rack == null ? -1 : rackHost.Rack.States.IndexOf(rackHost.Rack.CurrentState);
            bool stateIndexChanged = stateIndex != _prevStateIndex;
            bool stateCountChanged = stateCount != _prevStateCount;
            _prevStateIndex = stateIndex;
            _prevStateCount = stateCount;

            if (stateIndexChanged)
                _valueChangeSource.Fire((long)ID.SelectStateByIndex);

            if (stateIndexChanged || stateCountChanged)
                _valueChangeSource.Fire((long)ID.SelectStateScaled);


            // The program is 0 when there is no rack or no current state. Moving into either case
            // from a state with program 0 fires nothing.
            int currentProgramNumber = rackHost?.Rack == null ? 0 : (rackHost.Rack.CurrentState == null ? 0 : rackHost.Rack.CurrentState.ProgramNumber);
            if (currentProgramNumber != _prevStateProgram)
            {
                _prevStateProgram = currentProgramNumber;
                _valueChangeSource.Fire((long)ID.SelectStateByProgram);
            }

            // Without a host the value is "", which differs from the initial null cache and fires
            // on the first pass.
            string stateName = rackHost != null ? rackHost.RackState : "";
            if (stateName != _previousPresetName)
            {
                _previousPresetName = stateName;
                _valueChangeSource.Fire((long)ID.SelectedStateName);
            }

            string name = rackHost != null ? rackHost.Name : "";
            if (name != _previousName)
            {
                _previousName = name;
                _valueChangeSource.Fire((long)ID.Name);
            }

            string notes = rackHost != null ? rackHost.UserNotes : "";
            if (notes != _previousNotes)
            {
                _previousNotes = notes;
                _valueChangeSource.Fire((long)ID.Notes);
            }

            // Without a host, the color falls back to BasicColor.None.
            var color = rackHost?.Color ?? BasicColor.None;
            if (color != _previousColor)
            {
                _previousColor = color;
                _valueChangeSource.Fire((long)ID.Color);
            }
        }

        #region IBindableValue Implementation
        IBindingClass IBindable.Class => GetBindingClass();
        string IBindable.DisplayName => GetDisplayName();

        string IBindable.GetBindingPointPickerTitle(bool target)
        {
            return Translation.T("Control");
        }

        /// <summary>
        /// Points are yielded in a fixed order and filtered by direction. The three state selectors
        /// appear as targets and as sources with different labels but the same ID and name. Gain,
        /// the run-state points, Solo, SoloControl and Color appear in both roles. Running, the
        /// next/previous and route triggers, SoloExclusive and the editor/refire/resend triggers
        /// are target-only. AudioLevel, Name and Notes are source-only.
        /// </summary>
        IEnumerable<BindingPoint> IBindable.GetBindingPoints(bool sources, bool targets)
        {
            if (targets)
            {
                yield return new BindingPoint((long)ID.Running, "running", Translation.T("Running/Suspended"), BindingPointKind.OnOff);
                yield return new BindingPoint((long)ID.NextState, "nextState", Translation.T("Next State"), BindingPointKind.Trigger);
                yield return new BindingPoint((long)ID.PreviousState, "previousState", Translation.T("Previous State"), BindingPointKind.Trigger);
                yield return new BindingPoint((long)ID.SelectStateScaled, "selectStateScaled", Translation.T("Select State Scaled"), BindingPointKind.Scaled);
                yield return new BindingPoint((long)ID.SelectStateByProgram, "selectStateByProgram", Translation.T("Select State By Program"), BindingPointKind.Program);
                yield return new BindingPoint((long)ID.SelectStateByIndex, "selectStateByIndex", Translation.T("Select State By Index"), BindingPointKind.Program);
            }

            if (sources)
            {
                yield return new BindingPoint((long)ID.SelectStateScaled, "selectStateScaled", Translation.T("Selected State Scaled"), BindingPointKind.Scaled);
                yield return new BindingPoint((long)ID.SelectStateByProgram, "selectStateByProgram", Translation.T("Selected State Program"), BindingPointKind.Program);
                yield return new BindingPoint((long)ID.SelectStateByIndex, "selectStateByIndex", Translation.T("Selected State Index"), BindingPointKind.Program);
                yield return new BindingPoint((long)ID.SelectedStateName, "selectedStateName", Translation.T("Selected State Name"), BindingPointKind.String);
            }

            if (targets)
            {
                // These four need a route number chosen through GetParameters, which arrives as
                // param in SetBindableValue.
                yield return new BindingPoint((long)ID.LearnKeyRange, "learnKeyRange", Translation.T("Learn Key Range"), BindingPointKind.Trigger) { ParameterKind = BindingPointParameterKind.Required };
                yield return new BindingPoint((long)ID.ClearKeyRange, "clearKeyRange", Translation.T("Clear Key Range"), BindingPointKind.Trigger) { ParameterKind = BindingPointParameterKind.Required };
                yield return new BindingPoint((long)ID.LearnTranspose, "learnTranspose", Translation.T("Learn Transpose"), BindingPointKind.Trigger) { ParameterKind = BindingPointParameterKind.Required };
                yield return new BindingPoint((long)ID.ClearTranspose, "clearTranspose", Translation.T("Clear Transpose"), BindingPointKind.Trigger) { ParameterKind = BindingPointParameterKind.Required };
            }

            yield return new BindingPoint((long)ID.Gain, "gain", Translation.T("Gain"), BindingPointKind.Toggle);
            yield return new BindingPoint((long)ID.IsRunning, "isRunning", Translation.T("Is Running"), BindingPointKind.OnOff);
            yield return new BindingPoint((long)ID.IsSuspended, "isSuspended", Translation.T("Is Suspended"), BindingPointKind.OnOff);
            yield return new BindingPoint((long)ID.RunMode, "runMode", Translation.T("Run Mode"), BindingPointKind.Enumerated);
            yield return new BindingPoint((long)ID.Solo, "solo", Translation.T("Solo"), BindingPointKind.OnOff);
            if (targets)
                yield return new BindingPoint((long)ID.SoloExclusive, "soloExclusive", Translation.T("Solo Exclusive"), BindingPointKind.OnOff);
            yield return new BindingPoint((long)ID.SoloControl, "soloControl", Translation.T("Solo Control"), BindingPointKind.OnOff);
            if (sources)
            {
                // AudioLevel is an event point. Its values are pushed to listeners registered
                // through IBindableEventSource, and GetBindableValue does not handle it.
                yield return new BindingPoint((long)ID.AudioLevel, "audioLevel", Translation.T("Audio Level"), BindingPointKind.Toggle) { IsEvent = true };
                yield return new BindingPoint((long)ID.Name, "name", Translation.T("Name"), BindingPointKind.String);
                yield return new BindingPoint((long)ID.Notes, "notes", Translation.T("Comments"), BindingPointKind.String);
            }
            if (targets)
            {
                yield return new BindingPoint((long)ID.OpenEditor, "openEditor", Translation.T("Open Rack Editor"), BindingPointKind.Trigger);
                yield return new BindingPoint((long)ID.RefireLoadBindings, "refireOnLoad", Translation.T("Re-trigger Rack On Load"), BindingPointKind.Trigger);
                yield return new BindingPoint((long)ID.RefireStateLoadBindings, "refireStateOnLoad", Translation.T("Re-trigger State On Load"), BindingPointKind.Trigger);
                yield return new BindingPoint((long)ID.ResendAll, "resendAll", Translation.T("Re-send Bound Values"), BindingPointKind.Trigger);
            }
            yield return new BindingPoint((long)ID.Color, "color", Translation.T("Color"), BindingPointKind.Enumerated);
        }

        void IBindableValue.SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            // Without a host every write is ignored. The rack may still be null, which the state
            // cases check.
            RackHost rackHost = ResolveRackHost();
            if (rackHost == null)
                return;
            Rack rack = rackHost.Rack;

            var id = (ID)bindingPoint;
            switch (id)
            {
                case ID.Running:
                    // Binding.ResolveSwitch turns the value into on or off, and off always means
                    // Suspended.
                    rackHost.RunMode = Binding.ResolveSwitch(value) ? RunMode.Running : RunMode.Suspended;
                    break;

                case ID.Solo:
                    rackHost.Solo = Binding.ResolveSwitch(value);
                    break;

                case ID.SoloExclusive:
                    rackHost.Owner.SetSoloExclusive(rackHost, Binding.ResolveSwitch(value));
                    break;

                case ID.SoloControl:
                    rackHost.SoloControl = Binding.ResolveSwitch(value);
                    break;

                case ID.SelectStateScaled:
                    if (rack != null && rack.States.Count>=1)
                    {
                        // Spreads the value across the state indices and rounds up from .51. With
                        // 5 states, 0.6 gives 4*0.6+0.49 = 2.89, so index 2. A value of 0.63 gives
                        // 3.01, so index 3, and 1.0 gives index 4.
                        int targetIndex = (int)((rack.States.Count - 1) * value + 0.49);
                        rack.LoadStateInteractive(rack.States[targetIndex]);
                    }
                    break;

                case ID.SelectStateByIndex:
                    if (rack != null && rack.States.Count >= 1)
                    {
                        // The value is truncated to an index and ignored when out of range. So 2.7
                        // selects the third state, while -1 or a value of Count does nothing.
                        int newIndex = (int)value;
                        if (newIndex >= 0 && newIndex < rack.States.Count)
                            rack.LoadStateInteractive(rack.States[newIndex]);
                    }
                    break;

                case ID.SelectStateByProgram:
                    if(rack != null && rack.States.Count >= 1)
                    {
                        // When no state has the given program number, nothing is loaded.
                        var state = rack.FindStateByProgramNumber((int)value);
                        if (state != null)
                            rack.LoadStateInteractive(state);
                    }
                    break;

                case ID.NextState:
                    // Like the select cases, this does nothing when no rack is loaded.
                    rack?.NextState(1, DelayLoadMode.InstantWithPopup, ObvolioApp.Instance.WrapAtEndOfRackStates);
                    break;

                case ID.PreviousState:
                    rack?.NextState(-1, DelayLoadMode.InstantWithPopup, ObvolioApp.Instance.WrapAtEndOfRackStates);
                    break;

                case ID.Gain:
                    rackHost.Gain = value;
                    break;

                case ID.OpenEditor:
                    rackHost.OpenEditor();
                    break;

                case ID.Color:
                    {
                        // Values outside None..White are ignored, and in-range fractions are
                        // truncated by the enum cast.
                        if (value >= 0 && value <= (int)BasicColor.White)
                        {
                            rackHost.Color = (BasicColor)value;
                        }
                        break;
                    }

                case ID.LearnKeyRange:
                    {
                        // param selects which of the host's MIDI source routes to use. An invalid
                        // index or a disabled route leaves everything unchanged.
                        var route = GetMidiRoute(param);
                        if (route != null)
                            MidiRoute.LearnKeyRange.Invoke(route);
                        break;
                    }

                case ID.ClearKeyRange:
                    {
                        var route = GetMidiRoute(param);
                        if (route != null)
                        {
                            // Clearing restores the full 0-127 MIDI note range.
                            route.KeyRangeMin = 0;
                            route.KeyRangeMax = 127;
                        }
                        break;
                    }

                case ID.LearnTranspose:
                    {
                        var route = GetMidiRoute(param);
                        if (route != null)
                            MidiRoute.LearnTranspose.Invoke(route);
                        break;
                    }

                case ID.ClearTranspose:
                    {
                        var route = GetMidiRoute(param);
                        if (route != null)
                        {
                            route.Transpose = 0;
                        }
                        break;
                    }

                case ID.RefireLoadBindings:
                    // These three act on the rack's own binding set and are ignored when no rack
                    // is loaded.
                    rack?.Bindings.InvokeTrigger("rack", 3, 0);
                    break;

                case ID.RefireStateLoadBindings:
                    rack?.Bindings.InvokeTrigger("rack.states", 24, 0);
                    break;

                case ID.ResendAll:
                    rack?.Bindings.ResendAll();
                    break;

            }

        }

        /// <summary>
        /// The candidate routes are the owner's source routes for this host, filtered to MidiRoute,
        /// and param indexes into that list. Returns null when there is no host, when param is
        /// outside 0..Count-1 (for example 3 with two routes), or when the route is disabled.
        /// </summary>
        MidiRoute GetMidiRoute(int param)
        {
            RackHost rackHost = ResolveRackHost();
            if (rackHost == null)
                return null;

            var routes = rackHost.Owner.FindSourceRoutesForObject(rackHost).OfType<MidiRoute>().ToList();
            if (param >= 0 && param < routes.Count)
            {
                var route = routes[param];
                if (route.Enabled)
                    return route;
            }
            return null;
        }

        /// <summary>
        /// Only numeric points are answered. String points, AudioLevel and the pure triggers reach
        /// the default case and throw NotImplementedException.
        /// </summary>
        float IBindableValue.GetBindableValue(long bindingPoint)
        {
            RackHost rackHost = ResolveRackHost();
            if (rackHost == null)
                return 0;

            var id = (RackHostBinding.ID)bindingPoint;
            switch (id)
            {
                case ID.Gain: 
                    return rackHost.Gain;

                case ID.Solo:
                case ID.SoloExclusive:
                    // SoloExclusive reads back as plain Solo state.
                    return rackHost.Solo ? 1 : 0;

                case ID.SoloControl:
                    return rackHost.SoloControl ? 1 : 0;

                case ID.SelectStateByProgram:
                    {
                        var rack = rackHost.Rack;
                        if (rack == null)
                            return 0;

                        var state = rack.CurrentState;
                        if (state == null)
                            return 0;

                        return state.ProgramNumber;
                    }

                case ID.SelectStateByIndex:
                    {
                        var rack = rackHost.Rack;
                        if (rack == null)
                            return 0;

                        return rack.States.IndexOf(rack.CurrentState);
                    }

                case ID.SelectStateScaled:
                    {
                        var rack = rackHost.Rack;
                        if (rack == null)
                            return 0;
                        // This is the read side of SelectStateScaled: the current index normalised
                        // against the state count by Binding.SafeNormalize.
                        return Binding.SafeNormalize(rack.States.IndexOf(rack.CurrentState), rack.States.Count);
                    }

                case ID.Running:
                case ID.IsRunning:
                    return rackHost.RunMode == RunMode.Running ? 1 : 0;

                case ID.IsSuspended:
                    return rackHost.RunMode == RunMode.Suspended ? 1 : 0;

                case ID.RunMode:
                    // Returned as the enum's integer value, to match the 0..Running range from
                    // GetBindableRange.
                    return (int)rackHost.RunMode;

                case ID.Color:
                    return (int)rackHost.Color;

                default:
                    throw new NotImplementedException("RackHost::GetBindableValue()");
            }
        }

        object IBindableObjectValue.GetBindableObjectValue(long bindingPoint)
        {
            RackHost rackHost = ResolveRackHost();
            // Without a host, string points read as "" rather than null.
            if (rackHost == null)
                return "";

            var id = (ID)bindingPoint;
            switch (id)
            {
                case ID.Name:
                    return rackHost.Name;

                case ID.Notes:
                    return rackHost.UserNotes;

                case ID.SelectedStateName:
                    return rackHost.RackState;

                default:
                    throw new NotImplementedException("RackHost::GetBindableObjectValue()");
            }
        }

        /// <summary>
        /// Only the scaled and enumerated points have ranges here. Every other point throws,
        /// including Gain.
        /// </summary>
        VariableRange IBindableValue.GetBindableRange(long bindingPoint)
        {
            var id = (ID)bindingPoint;
            switch (id)
            {
                case ID.SelectStateScaled:
                    return new VariableRange(0, 1);

                case ID.RunMode:
                    return new VariableRange(0, (float)RunMode.Running);

                case ID.Color:
                    // The None..White range matches the bounds check for Color in
                    // SetBindableValue.
                    return new VariableRange((float)BasicColor.None, (float)BasicColor.White);

                default:
                    throw new NotImplementedException("RackHost::GetRange");
            }
        }

        /// <summary>
        /// DetectAndFireChanges fires through this source, and its AnyListenersChanged callback
        /// drives connecting and disconnecting.
        /// </summary>
        BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();
        #endregion

        #region IBindableValueChangeSource Implementation
        public BindingValueChangeSource ValueChangeSource => _valueChangeSource;
        #endregion

        #region IAudioPeakBindingListener
        /// <summary>
        /// Registers with the peak manager for the current host's AudioPeaks. It switches
        /// registration when the peak source differs and does nothing when it is the same.
        /// </summary>
        private void ConnectPeakListener()
        {
            var peaks = ResolveRackHost()?.AudioPeaks;
            if (peaks == _connectedPeaks)
                return;

            DisconnectPeakListener();

            _connectedPeaks = peaks;
            if (_connectedPeaks != null)
                ObvolioApp.Instance.AudioPeakBindingsManager.Register(_connectedPeaks, this);
        }

        private void DisconnectPeakListener()
        {
            // Called even when nothing is registered, and always clears the stored peak source.
            ObvolioApp.Instance.AudioPeakBindingsManager.Revoke(this);
            _connectedPeaks = null;
        }

        void IBindableEventSource.Register(long bindingPoint, int sourceController, string name, IBindableEventListener listener)
        {
            // Only AudioLevel accepts event listeners, and registrations for other points are
            // ignored.
            if (bindingPoint == (int)ID.AudioLevel)
            {
                if (_audioPeakListeners == null)
                    _audioPeakListeners = new List<IBindableEventListener>();
                _audioPeakListeners.Add(listener);

                // The first peak listener connects the peak source and calls
                // OnAnyListenersChanged, which connects to the host even without value listeners.
                if (_audioPeakListeners.Count == 1)
                {
                    ConnectPeakListener();
                    OnAnyListenersChanged();
                }
            }
        }

        void IBindableEventSource.Revoke(IBindableEventListener listener)
        {
            if (_audioPeakListeners == null)
                return;

            _audioPeakListeners.Remove(listener);
            // When the last peak listener leaves, the peaks are disconnected.
            // OnAnyListenersChanged then drops the host unless value listeners remain.
            if (_audioPeakListeners.Count == 0)
            {
                DisconnectPeakListener();
                OnAnyListenersChanged();
            }
        }

        void IAudioPeakBindingListener.OnAudioPeakChanged(float value)
        {
            // Sends each peak value to every AudioLevel listener in registration order.
            for (int i=0; i<_audioPeakListeners.Count; i++)
            {
                _audioPeakListeners[i].OnInvokeBinding(value);
            }
        }
        #endregion

        #region IBindableWithParameters
        /// <summary>
        /// Parameter model for the route-number triggers. It offers parameters 0 to 3 and shows
        /// them as routes 1 to 4.
        /// </summary>
        class RackRouteNumberParameters : IBindableParametersPopup, IBindableParameters
        {
            RackHost _rackHost;

            public RackRouteNumberParameters(RackHost rackHost)
            {
                _rackHost = rackHost;
            }

            string IBindableParametersPopup.ParameterPopupTitle => Translation.T("Choose MIDI Route Number");

            IEnumerable<int> IBindableParametersPopup.EnumParameters()
            {
                return Enumerable.Range(0, 4);
            }

            string IBindableParameters.FormatParameter(int param)
            {
                // Shown one-based, so param 0 displays as "MIDI Route #1" in the current
                // translation.
                return string.Format(Translation.T("MIDI Route #{0}"), param + 1);
            }

            string IBindableParametersPopup.FormatParameterTransient(int param)
            {
                return string.Format(Translation.T("MIDI Route #{0}"), param + 1);
            }

            int IBindableParameters.ParseParameter(string str)
            {
                // Reverses FormatParameter using the translated prefix, so "MIDI Route #3" parses
                // to 2. Text without the prefix falls back to 0. A prefixed non-number, or a
                // number outside 1..4, throws FormatException.
                string prefix = Translation.T("MIDI Route #");
                if (!str.StartsWith(prefix))
                    return 0;
                str = str.Substring(prefix.Length);

                int value;
                if (int.TryParse(str, out value) && value >= 1 && value <= 4)
                    return value - 1;

                throw new FormatException(Translation.T("Invalid parameter"));
            }
        }

        /// <summary>
        /// Each of the four route triggers gets a new parameter object for the currently resolved
        /// host. All other points return null, meaning no parameters.
        /// </summary>
        IBindableParameters IBindableWithParameters.GetParameters(long bindingPoint)
        {
            switch (bindingPoint)
            {
                case (long)ID.LearnKeyRange:
                    return new RackRouteNumberParameters(ResolveRackHost());
                case (long)ID.ClearKeyRange:
                    return new RackRouteNumberParameters(ResolveRackHost());
                case (long)ID.LearnTranspose:
                    return new RackRouteNumberParameters(ResolveRackHost());
                case (long)ID.ClearTranspose:
                    return new RackRouteNumberParameters(ResolveRackHost());
            }

            return null;
        }
        #endregion
    }

    /// <summary>
    /// A binding tied for its whole life to one rack host given at construction, and that host also
    /// acts as its binding class.
    /// </summary>
    public class RackHostInstanceBinding : RackHostBinding
    {
        public RackHostInstanceBinding(RackHost rackHost)
        {
            _rackHost = rackHost;
            // Must come after the field is set, because InitFixedInstance calls ResolveRackHost at
            // once to connect.
            InitFixedInstance();
        }

        protected override RackHost ResolveRackHost()
        {
            return _rackHost;
        }

        protected override IBindingClass GetBindingClass()
        {
            return _rackHost;
        }

        protected override string GetDisplayName()
        {
            // The display name is the host's display name as a binding class.
            return GetBindingClass().DisplayName;
        }

        RackHost _rackHost;
    }
}
