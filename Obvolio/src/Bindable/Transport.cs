/*
 * Exposes the master transport to the binding system. As a target it turns play, pause, stop and
 * toggle commands into calls on the current master transport. As a source it reports play state,
 * tempo, time signature and tempo LED values, and raises change notifications for them.
 * Environment, engine and app events feed DetectAndFireChanges and the Fire helpers, which push
 * IDs through one shared BindingValueChangeSource. Position and range events are handled by
 * PositionWatcher objects, each holding a Core.TransportTrigger registered on the master
 * transport; they are re-registered when the master transport changes and repositioned when its
 * time scale changes.
 */
using Obvolio.Racks;
using Obvolio.Utils;
using System;
using System.Collections.Generic;

namespace Obvolio.Bindable
{
    /// <summary>
    /// One shared instance serves every binding: there are no indexes, and CreateInstance ignores
    /// its arguments and returns this object.
    /// </summary>
    public class Transport : IBindingClass, IBindableValue, IBindableTriggerSource, IBindableValueChangeSource, IBindableEventSource
    {
        /// <summary>
        /// Name under which this class is registered; IBindingClass.Name returns it.
        /// </summary>
        public static string InvokeName = "global.transport";

        /// <summary>
        /// Binding point IDs; each member is cast to int or long and used as the point's numeric
        /// key, so member order sets every key.
        /// </summary>
        public enum ID
        {
            Play,
            Pause,
            Stop,
            PlayPause,
            PlayStop,
            TriggerPlay,
            TriggerPause,
            TriggerResume,
            TriggerStop,
            TriggerPlayOrResume,
            TriggerStopOrPause,
            TriggerPosition,
            TriggerCrossPosition,
            TriggerAfterPosition,
            TriggerBeforePosition,
            TriggerInRange,
            TriggerSection,
            Playing,
            Paused,
            Stopped,
            State,
            Tempo,
            TimeSignatureNumerator,
            TimeSignatureDenominator,
            TimeSignatureDenominator2Power,
            TempoLeds,
            CurrentBeat,
            FlasherBeat,
            FlasherMeasure,
            FlasherMeasureOrBeat,
        }

        ObvolioApp _application;
        /// <summary>
        /// Last state seen by DetectAndFireChanges, used to tell which of the Is Playing, Is Paused
        /// and Is Stopped points may have changed.
        /// </summary>
        Core.TransportState _previousState;
        /// <summary>
        /// Transport whose TimeScaleChanged currently has this object's handler, kept so the
        /// handler can be removed when the master changes.
        /// </summary>
        Core.Transport _masterTransport;
        BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();
        /// <summary>
        /// True while subscribed to the app's tempo LED events; guards against subscribing or
        /// unsubscribing twice.
        /// </summary>
        bool _haveLedListeners;

        public Transport(ObvolioApp owner)
        {
            _application = owner;

            ObvolioApp.Instance.Environment.MasterTransportChanged += OnMasterTransportChanged;
            ObvolioApp.Instance.Environment.MasterTransportStateChanged += DetectAndFireChanges;

            ObvolioApp.Instance.Environment.Engine.MasterTimeSignatureChanged += FireTimeSigChange;
            ObvolioApp.Instance.Environment.Engine.MasterTempoChanged += FireTempoChange;

            // Listener changes drive OnListenersChanged, which decides whether the tempo LED
            // events are needed at all.
            _valueChangeSource.ListenersChanged += OnListenersChanged;

            // Brings _previousState in line with the current transport at construction, firing
            // state points if it differs from the field's default value.
            DetectAndFireChanges();
        }

        /// <summary>
        /// Compares the master transport state with the last one seen and fires each state point
        /// whose value may have changed, then State. A missing master transport counts as Stopped.
        /// Example: going from Playing to Paused fires Playing and Paused but not Stopped, then
        /// State.
        /// </summary>
        void DetectAndFireChanges()
        {
            // Detect what changed
            var currentState = ObvolioApp.Instance.Environment.MasterTransport?.State ?? Core.TransportState.Stopped;
            // No change means no events, so repeated notifications with the same state fire
            // nothing.
            if (_previousState == currentState)
                return;

            // Fire changed events
            if (_previousState == Core.TransportState.Playing || currentState == Core.TransportState.Playing)
                _valueChangeSource.Fire((int)ID.Playing);

            if (_previousState == Core.TransportState.Paused || currentState == Core.TransportState.Paused)
                _valueChangeSource.Fire((int)ID.Paused);

            if (_previousState == Core.TransportState.Stopped || currentState == Core.TransportState.Stopped)
                _valueChangeSource.Fire((int)ID.Stopped);

            _valueChangeSource.Fire((int)ID.State);

            // Stored only after firing, so handlers running inside Fire still find the old state
            // in _previousState while GetBindableValue already reads the new one.
            _previousState = currentState;
        }

        /// <summary>
        /// Handles a new master transport: fires any state change, moves the TimeScaleChanged
        /// handler from the old transport to the new one, and re-registers every position watcher
        /// on the new transport.
        /// </summary>
        void OnMasterTransportChanged()
        {
            DetectAndFireChanges();

            // Unhooked before switching, so the old transport can no longer reposition watchers.
            if (_masterTransport != null)
                _masterTransport.TimeScaleChanged -= OnTimeScaleChanged;

            _masterTransport = ObvolioApp.Instance.Environment.MasterTransport;

            // StartListening revokes each watcher's old trigger first; with a null transport the
            // watcher just stays stopped.
            foreach (var watcher in _positionWatchers)
            {
                watcher.StartListening(_masterTransport);
            }

            if (_masterTransport != null)
                _masterTransport.TimeScaleChanged += OnTimeScaleChanged;
        }


        /// <summary>
        /// Recomputes each watcher's trigger positions from its stored range against the current
        /// master transport.
        /// </summary>
        void OnTimeScaleChanged()
        {
            foreach (var watcher in _positionWatchers)
            {
                watcher.UpdateTriggerPosition(_masterTransport);
            }
        }


        /// <summary>
        /// All three time signature points are fired together, since each is read from the same
        /// TimeInfo.
        /// </summary>
        void FireTimeSigChange()
        {
            _valueChangeSource.Fire((int)ID.TimeSignatureDenominator);
            _valueChangeSource.Fire((int)ID.TimeSignatureDenominator2Power);
            _valueChangeSource.Fire((int)ID.TimeSignatureNumerator);
        }

        void FireTempoChange()
        {
            _valueChangeSource.Fire((int)ID.Tempo);
        }

        /// <summary>
        /// Rechecks all five LED-derived points on any listener change; the bindingPointID argument
        /// is not used.
        /// </summary>
        void OnListenersChanged(long bindingPointID)
        {
            bool HaveLedListeners = _valueChangeSource.HasListeners((int)ID.TempoLeds)
                            || _valueChangeSource.HasListeners((int)ID.CurrentBeat)
                            || _valueChangeSource.HasListeners((int)ID.FlasherBeat)
                            || _valueChangeSource.HasListeners((int)ID.FlasherMeasure)
                            || _valueChangeSource.HasListeners((int)ID.FlasherMeasureOrBeat);

            // Only a change of the flag subscribes or unsubscribes, so the app events never hold
            // these handlers twice.
            if (_haveLedListeners != HaveLedListeners)
            {
                _haveLedListeners = HaveLedListeners;
                if (_haveLedListeners)
                {
                    ObvolioApp.Instance.TempoLedsChanged += FireTempoLedsChange;
                    ObvolioApp.Instance.TempoLedsOff += FireTempoLedsOff;
                }
                else
                {
                    ObvolioApp.Instance.TempoLedsChanged -= FireTempoLedsChange;
                    ObvolioApp.Instance.TempoLedsOff -= FireTempoLedsOff;
                }
            }
        }


        /// <summary>
        /// Each LED update fires all five LED-derived points.
        /// </summary>
        void FireTempoLedsChange()
        {
            _valueChangeSource.Fire((int)ID.CurrentBeat);
            _valueChangeSource.Fire((int)ID.TempoLeds);
            _valueChangeSource.Fire((int)ID.FlasherBeat);
            _valueChangeSource.Fire((int)ID.FlasherMeasure);
            _valueChangeSource.Fire((int)ID.FlasherMeasureOrBeat);
        }

        /// <summary>
        /// LEDs going off fires only the three flasher points; TempoLeds and CurrentBeat are not
        /// fired here.
        /// </summary>
        void FireTempoLedsOff()
        {
            _valueChangeSource.Fire((int)ID.FlasherBeat);
            _valueChangeSource.Fire((int)ID.FlasherMeasure);
            _valueChangeSource.Fire((int)ID.FlasherMeasureOrBeat);
        }

        string IBindingClass.Name => InvokeName;

        string IBindingClass.DisplayName => DisplayName;

        IEnumerable<string> IBindingClass.AliasNames
        {
            get
            {
                yield break;
            }
        }

        /// <summary>
        /// Source points are offered only when the edition check passes; target points always are.
        /// </summary>
        bool IBindingClass.IsSource => Edition.Has(Feature.boundToTransport);

        bool IBindingClass.IsTarget => true;

        int IBindingClass.GetIndexCount()
        {
            return 0;
        }

        string IBindingClass.GetIndexDisplayName(int index)
        {
            throw new System.NotImplementedException();
        }

        IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues)
        {
            throw new System.NotImplementedException();
        }

        string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
        {
            throw new System.NotImplementedException();
        }

        object IBindingClass.ParseIndex(int index, string indexValue)
        {
            throw new InvalidOperationException();
        }

        IBindable IBindingClass.CreateInstance(object[] indicies)
        {
            return this;
        }

        /// <summary>
        /// Applies a target command to the master transport, doing nothing when there is no song or
        /// no master transport. Play, Pause and Stop ignore value; the two toggles play when value
        /// is above 0.5, so 1.0 plays while exactly 0.5 pauses or stops. IDs not listed are
        /// ignored.
        /// </summary>
        public void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
        {
            if (_application.Song == null)
                return;

            var t = _application.Environment.MasterTransport;
            if (t == null)
                return;

            switch ((ID)bindingPoint)
            {
                case ID.Play:
                    t.Play();
                    break;

                case ID.Pause:
                    t.Pause();
                    break;

                case ID.Stop:
                    t.StopPlay();
                    break;

                case ID.PlayPause:
                    if (value > 0.5f)
                        t.Play();
                    else
                        t.Pause();
                    break;

                case ID.PlayStop:
                    if (value > 0.5f)
                        t.Play();
                    else
                        t.StopPlay();
                    break;
            }
        }

        /// <summary>
        /// Reads a source value from the master transport or from the app's tempo LED state;
        /// returns 0 when there is no song or no master transport, and throws for IDs not listed.
        /// </summary>
        public float GetBindableValue(long bindingPoint)
        {
            if (_application.Song == null)
                return 0;

            var t = _application.Environment.MasterTransport;
            if (t == null)
                return 0;

            switch ((ID)bindingPoint)
            {
                // The toggle targets read back 1 only while Playing, so a paused or stopped
                // transport reads 0 for both.
                case ID.PlayPause:
                case ID.PlayStop:
                case ID.Playing:
                    return t.State == Core.TransportState.Playing ? 1 : 0;

                case ID.Paused:
                    return t.State == Core.TransportState.Paused ? 1 : 0;

                case ID.Stopped:
                    return t.State == Core.TransportState.Stopped ? 1 : 0;

                case ID.State:
                    // Numeric value of the TransportState member, paired with the 0 to 2 range in
                    // GetBindableRange.
                    return (float)t.State;

                case ID.Tempo:
                    return (float)t.TimeInfo.tempo;

                case ID.TimeSignatureDenominator:
                    return t.TimeInfo.timeSigDenominator;

                case ID.TimeSignatureDenominator2Power:
                    return TimeSignature.DenomPower2FromDenom(t.TimeInfo.timeSigDenominator);

                case ID.TimeSignatureNumerator:
                    return t.TimeInfo.timeSigNumerator;

                // Event-style points carry no value of their own, so reads return 0.
                case ID.TriggerPosition:
                case ID.TriggerCrossPosition:
                case ID.TriggerAfterPosition:
                case ID.TriggerBeforePosition:
                case ID.TriggerInRange:
                case ID.TriggerSection:
                    return 0;

                case ID.TempoLeds:
                    return ObvolioApp.Instance.TempoLeds;

                case ID.CurrentBeat:
                    // Keeps the low four bits of TempoLeds: 0x12 gives 2.
                    return ObvolioApp.Instance.TempoLeds & 0x0F;

                case ID.FlasherBeat:
                    // Lit when the indicator is on and the low four bits are nonzero;
                    // FlasherMeasure below is the zero case, so at most one of the two reads 1.
                    // Example: TempoLeds 0x10 with the indicator on gives FlasherBeat 0 and
                    // FlasherMeasure 1.
                    return (ObvolioApp.Instance.TempoIndicatorOn && (((ObvolioApp.Instance.TempoLeds & 0x0F) != 0))) ? 1 : 0;

                case ID.FlasherMeasure:
                    return (ObvolioApp.Instance.TempoIndicatorOn && (((ObvolioApp.Instance.TempoLeds & 0x0F) == 0))) ? 1 : 0;

                case ID.FlasherMeasureOrBeat:
                    return ObvolioApp.Instance.TempoIndicatorOn ? 1 : 0;

                default:
                    throw new NotImplementedException("Transport::GetBindableValue");
            }
        }

        /// <summary>
        /// Ranges for the range and continuous sources; any other ID, including the flasher
        /// toggles, throws.
        /// </summary>
        public VariableRange GetBindableRange(long bindingPoint)
        {
            switch ((ID)bindingPoint)
            {
                case ID.State:
                    return new VariableRange(0, 2);

                case ID.Tempo:
                    return new VariableRange(5, 300);

                case ID.TimeSignatureNumerator:
                    return new VariableRange(2, 12);

                case ID.TimeSignatureDenominator:
                    return new VariableRange(1, 32);

                case ID.TimeSignatureDenominator2Power:
                    // 0 to 5 lines up with the denominator range 1 to 32 as powers of two, 2^0 to
                    // 2^5.
                    return new VariableRange(0, 5);

                case ID.TempoLeds:
                    return new VariableRange(0, 0x7F);

                case ID.CurrentBeat:
                    return new VariableRange(0, 0x7F);

                default:
                    throw new NotImplementedException("Transport::GetRange()");

            }
        }

        IBindingClass IBindable.Class => this;

        public string DisplayName => Translation.T("Transport");

        public BindingValueChangeSource ValueChangeSource => _valueChangeSource;

        public string GetBindingPointPickerTitle(bool target)
        {
            return target ? Translation.T("Assign To") : Translation.T("Trigger/Value");
        }

        /// <summary>
        /// Targets are the five transport commands. Sources are plain triggers, position events
        /// that take a Transport or TransportRange parameter and are served through
        /// IBindableEventSource.Register, and readable state values.
        /// </summary>
        public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
        {
            if (targets)
            {
                yield return new BindingPoint((int)ID.Play, "play", Translation.T("Play"), BindingPointKind.Value);
                yield return new BindingPoint((int)ID.Pause, "pause", Translation.T("Pause"), BindingPointKind.Value);
                yield return new BindingPoint((int)ID.Stop, "stop", Translation.T("Stop"), BindingPointKind.Value);
                yield return new BindingPoint((int)ID.PlayPause, "playPause", Translation.T("Play/Pause"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.PlayStop, "playStop", Translation.T("Play/Stop"), BindingPointKind.Toggle);
            }

            if (sources)
            {
                yield return new BindingPoint((int)ID.TriggerPlay, "triggerPlay", Translation.T("On Play"), BindingPointKind.Value) { IsTrigger = true };
                yield return new BindingPoint((int)ID.TriggerPause, "triggerPause", Translation.T("On Pause"), BindingPointKind.Value) { IsTrigger = true };
                yield return new BindingPoint((int)ID.TriggerResume, "triggerResume", Translation.T("On Resume"), BindingPointKind.Value) { IsTrigger = true };
                yield return new BindingPoint((int)ID.TriggerStop, "triggerStop", Translation.T("On Stop"), BindingPointKind.Value) { IsTrigger = true };
                yield return new BindingPoint((int)ID.TriggerPlayOrResume, "triggerPlayOrResume", Translation.T("On Play or Resume"), BindingPointKind.Value) { IsTrigger = true };
                yield return new BindingPoint((int)ID.TriggerStopOrPause, "triggerStopOrPause", Translation.T("On Stop or Pause"), BindingPointKind.Value) { IsTrigger = true };
                yield return new BindingPoint((int)ID.TriggerPosition, "triggerPosition", Translation.T("On Position"), BindingPointKind.Value) { ParameterKind = BindingPointParameterKind.Transport, IsEvent = true };
                yield return new BindingPoint((int)ID.TriggerCrossPosition, "triggerCrossPosition", Translation.T("On Cross Position"), BindingPointKind.Value) { ParameterKind = BindingPointParameterKind.Transport, IsEvent = true };
                yield return new BindingPoint((int)ID.TriggerSection, "triggerInSection", Translation.T("On Section"), BindingPointKind.Value) { ParameterKind = BindingPointParameterKind.Transport, IsEvent= true };
                // Is After and Is Before share the ReachPosition trigger kind; PositionWatcher
                // inverts the reported state for Before.
                yield return new BindingPoint((int)ID.TriggerAfterPosition, "triggerAfterPosition", Translation.T("Is After Position"), BindingPointKind.Switch) { ParameterKind = BindingPointParameterKind.Transport, IsEvent = true };
                yield return new BindingPoint((int)ID.TriggerBeforePosition, "triggerBeforePosition", Translation.T("Is Before Position"), BindingPointKind.Switch) { ParameterKind = BindingPointParameterKind.Transport, IsEvent = true };
                yield return new BindingPoint((int)ID.TriggerInRange, "triggerInRange", Translation.T("Is In Range"), BindingPointKind.Switch) { ParameterKind = BindingPointParameterKind.TransportRange, IsEvent = true };
                yield return new BindingPoint((int)ID.Playing, "playing", Translation.T("Is Playing"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.Paused, "paused", Translation.T("Is Paused"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.Stopped, "stopped", Translation.T("Is Stopped"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.State, "state", Translation.T("State"), BindingPointKind.Range);
                yield return new BindingPoint((int)ID.Tempo, "tempo", Translation.T("Tempo"), BindingPointKind.Continuous);
                yield return new BindingPoint((int)ID.TimeSignatureNumerator, "timeSignatureNumerator", Translation.T("Time Signature Numerator"), BindingPointKind.Range);
                yield return new BindingPoint((int)ID.TimeSignatureDenominator, "timeSignatureDenominator", Translation.T("Time Signature Denominator"), BindingPointKind.Range);
                yield return new BindingPoint((int)ID.TimeSignatureDenominator2Power, "timeSignatureDenominator2Power", Translation.T("Time Signature Denominator (2^n)"), BindingPointKind.Range);
                yield return new BindingPoint((int)ID.TempoLeds, "tempoLeds", Translation.T("Tempo LEDs"), BindingPointKind.Range);
                yield return new BindingPoint((int)ID.CurrentBeat, "currentBeat", Translation.T("Current Beat"), BindingPointKind.Range);
                yield return new BindingPoint((int)ID.FlasherBeat, "flasherBeat", Translation.T("Beat Flasher"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.FlasherMeasure, "flasherMeasure", Translation.T("Measure Flasher"), BindingPointKind.Toggle);
                yield return new BindingPoint((int)ID.FlasherMeasureOrBeat, "flasherMeasureOrBeat", Translation.T("Measure Or Beat Flasher"), BindingPointKind.Toggle);
            }
        }

        /// <summary>
        /// Decides whether an invoked trigger reaches a bound one; parameters are not compared and
        /// value is left unchanged. Example: a binding on TriggerStopOrPause fires for an invoked
        /// TriggerPause, but a binding on TriggerPause does not fire for an invoked
        /// TriggerStopOrPause.
        /// </summary>
        bool IBindableTriggerSource.MapTriggerValue(long BoundBindingPointID, int BoundParameter, long InvokedBindingPointID, int InvokedParameter, ref float value)
        {
            // Map all trigger points
            if (InvokedBindingPointID == BoundBindingPointID)
                return true;

            // Map combined triggers onto their individual triggers
            if ((ID)BoundBindingPointID == ID.TriggerStopOrPause)
                return (ID)InvokedBindingPointID == ID.TriggerStop || (ID)InvokedBindingPointID == ID.TriggerPause;

            if ((ID)BoundBindingPointID == ID.TriggerPlayOrResume)
                return (ID)InvokedBindingPointID == ID.TriggerPlay || (ID)InvokedBindingPointID == ID.TriggerResume;

            return false;
        }

        /// <summary>
        /// Watches this transport position and fires a trigger when it crosses a specified region/position
        /// </summary>
        class PositionWatcher
        {
            Transport _owner;
            /// <summary>
            /// Start, and for range kinds also end, of the watched region; turned into transport
            /// positions by UpdateTriggerPosition.
            /// </summary>
            public TransportRange Range;
            public IBindableEventListener Listener;
            /// <summary>
            /// Transport ID that picks the trigger kind and whether the reported state is inverted.
            /// </summary>
            public long BindingPoint;
            /// <summary>
            /// Trigger currently registered; replaced on each StartListening and not set back to
            /// null by StopListening.
            /// </summary>
            Core.TransportTrigger _trigger;

            public PositionWatcher(Transport owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Revokes any previous trigger, then builds a new one whose kind comes from
            /// BindingPoint and whose positions come from Range, and registers it on the given
            /// transport.
            /// </summary>
            public void StartListening(Core.Transport transport)
            {
                StopListening();

                // A null transport leaves the watcher stopped until the next StartListening call.
                if (transport == null)
                    return;

                _trigger = new Core.TransportTrigger();

                switch ((ID)BindingPoint)
                {
                    case ID.TriggerPosition:
                        _trigger.Kind = Core.TransportTriggerKind.AtPosition;
                        break;

                    case ID.TriggerCrossPosition:
                        _trigger.Kind = Core.TransportTriggerKind.CrossPosition;
                        break;

                    case ID.TriggerAfterPosition:
                    case ID.TriggerBeforePosition:
                        _trigger.Kind = Core.TransportTriggerKind.ReachPosition;
                        break;

                    case ID.TriggerInRange:
                        _trigger.Kind = Core.TransportTriggerKind.InRange;
                        break;

                    case ID.TriggerSection:
                        _trigger.Kind = Core.TransportTriggerKind.ExactRange;
                        break;
                }

                // Positions are set before the callback is attached and before registration, so
                // the trigger is registered already positioned.
                UpdateTriggerPosition(transport);

                _trigger.Triggered = (state) =>
                {
                    // Before is After inverted: a state of 0 reports 1 and any nonzero state
                    // reports 0.
                    if ((ID)this.BindingPoint == ID.TriggerBeforePosition)
                        state = state == 0 ? 1 : 0;

                    Listener.OnInvokeBinding(state);
                };

                transport.RegisterTrigger(_trigger);
            }

            /// <summary>
            /// Converts each end of Range to a transport position and writes it into _trigger, so a
            /// trigger must already exist. Real-time values are seconds scaled to microseconds, so
            /// 2.5 becomes 2,500,000; musical values go through ConvertMusicalPositionToPosition.
            /// </summary>
            public void UpdateTriggerPosition(Core.Transport transport)
            {
                if (Range.StartPosition.IsRealTime)
                    _trigger.Position = transport.ConvertMicrosToPosition((long)(Range.StartPosition.RealTimeValue * 1e6));
                else
                    _trigger.Position = transport.ConvertMusicalPositionToPosition(Range.StartPosition.MusicalValue);

                if (Range.EndPosition.IsRealTime)
                {
                    _trigger.EndPosition = transport.ConvertMicrosToPosition((long)(Range.EndPosition.RealTimeValue * 1e6));
                }
                else
                {
                    _trigger.EndPosition = transport.ConvertMusicalPositionToPosition(Range.EndPosition.MusicalValue);
                }
            }

            public void StopListening()
            {
                if (_trigger != null)
                {
                    // The callback is cleared before Revoke, detaching the listener from the old
                    // trigger.
                    _trigger.Triggered = null;
                    _trigger.Revoke();
                }
            }
        }

        /// <summary>
        /// One watcher per registered position event; walked on master transport and time scale
        /// changes.
        /// </summary>
        List<PositionWatcher> _positionWatchers = new List<PositionWatcher>();

        /// <summary>
        /// Parses the binding name and starts a watcher on the current master transport. Is In
        /// Range parses a full TransportRange; every other point parses only a start position into
        /// range.StartPosition. A name that fails to parse is dropped without a watcher or an
        /// error.
        /// </summary>
        void IBindableEventSource.Register(long bindingPoint, int sourceController, string name, IBindableEventListener listener)
        {
            TransportRange range = new TransportRange();

            // Parse the binding point name
            switch ((ID)bindingPoint)
            {
                case ID.TriggerInRange:
                    if (!Utils.TransportRange.TryParse(name, out range))
                        return;
                    break;

                default:
                    if (!Utils.TransportPosition.TryParse(name, out range.StartPosition))
                        return;
                    break;
            }

            var watcher = new PositionWatcher(this) { Range = range, Listener = listener, BindingPoint = bindingPoint };
            _positionWatchers.Add(watcher);
            watcher.StartListening(ObvolioApp.Instance.Environment.MasterTransport);
        }

        /// <summary>
        /// Stops and removes every watcher for the listener; walking backwards keeps the remaining
        /// indexes valid across RemoveAt.
        /// </summary>
        void IBindableEventSource.Revoke(IBindableEventListener listener)
        {
            for (int i = _positionWatchers.Count - 1; i >= 0; i--)
            {
                var binder = _positionWatchers[i];
                if (binder.Listener == listener)
                {
                    binder.StopListening();
                    _positionWatchers.RemoveAt(i);
                }
            }
        }
    }
}
