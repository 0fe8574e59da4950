/*
 * Holds a rack's triggers and converts them into Binding objects. Each Trigger pairs an event kind
 * with a MIDI, transport or external-script action, and keeps per-state copies of its settings in
 * a StateManager. The IStateManagerSite methods save, restore and merge those settings in groups
 * chosen by the Behaviour bit flags. TriggerManager.ConvertToBindings creates one binding per
 * trigger in the default group of the given BindingManager, copies over its source, target and
 * per-state data, and then empties its own list. The ref flag passed through the conversion is
 * only ever cleared, so afterwards it reports whether every trigger converted without losing
 * per-state event differences.
 */
using Obvolio.Core;
using Obvolio.Racks;
using System;
using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Triggers
{
	public class Trigger : IObjectWithState, IStateManagerSite<Trigger.SavedState>, IObjectWithBasicColor
	{
		#region Trigger Events

		/// <summary>
		/// Write-only JSON input read under the "event" key. It maps the string names SessionStart,
		/// SessionStop, SessionStateLoad, SessionStateUnload and SongLoad onto their
		/// TriggerEventKind counterparts. Any other string is parsed as an enum member name.
		/// </summary>
		[Json("event", Deprecated = true)]
		public string OldEvent
		{
			set
			{
                switch (value)
                {
                    case "SessionStart":
                        _event = TriggerEventKind.RackStart;
                        break;

                    case "SessionStop":
                        _event = TriggerEventKind.RackStop;
                        break;

                    case "SessionStateLoad":
                        _event = TriggerEventKind.RackStateLoad;
                        break;

                    case "SessionStateUnload":
                        _event = TriggerEventKind.RackStateUnload;
                        break;

                    case "SongLoad":
                        _event = TriggerEventKind.SongStart;
                        break;

                    default:
                        // If Enum.Parse throws, on an unknown name or a null value, the event
                        // falls back to None instead of failing the whole load.
                        try
                        {
                            _event = (TriggerEventKind)Enum.Parse(typeof(TriggerEventKind), value);
                        }
                        catch
                        {
                            _event = TriggerEventKind.None;
                        }
                        break;
                }
            }
		}


        /// <summary>
        /// Stored under "eventKind", a different key from the string-based "event" setter above, so
        /// both keys can appear in one saved document.
        /// </summary>
        [Json("eventKind")]
        private TriggerEventKind _event;

        [Json("uniqueID")]
        public int UniqueID;

        /// <summary>
        /// Triggers start enabled. A state made by CreateMissingState is the exception, because it
        /// stores Enabled as false.
        /// </summary>
        [Json("enabled")]
        private bool _enabled = true;

        [Json("customTriggerNumber")]
        private int _customTriggerNumber;

        /// <summary>
        /// CC is the starting action. The Action setter compares against this value to decide which
        /// controller fields to reset.
        /// </summary>
        [Json("action")]
        private MidiControllerEventKind _action = MidiControllerEventKind.CC;

        [Json("controller")]
        private int _controller;

        [Json("controllerValue")]
        private int _controllerValue;

        [Json("targetKind")]
        private Racks.RoutableObjectKind _targetKind;

        [Json("targetName")]
        internal string _targetName;

        [Json("targetPort")]
        private string _targetPort;

        [Json("targetChannel")]
        private int _targetChannel;

        [Json("scriptCommand")]
        private string _scriptCommand;

        [Json("scriptWorkingDirectory")]
        private string _scriptWorkingDirectory;

        [Json("preDelay")]
        private int _preDelay;

        [Json("postDelay")]
        private int _postDelay;

        [Json("userNotes")]
        private string _userNotes;

        [Json("slotColor")]
        private BasicColor _slotColor;

        /// <summary>
        /// KeepInstance makes JsonKit load into the StateManager built by the constructor rather
        /// than replacing it, so the manager keeps its link back to this trigger.
        /// </summary>
        [Json("stateManager", KeepInstance=true)]
        private Racks.StateManager<SavedState> _stateManager;

        public Trigger()
        {
            // Passes this trigger as the site along with Behaviour.Default (Enabled | Action, 5)
            // and Behaviour.Implemented (all seven flags, 127).
            _stateManager = new Racks.StateManager<SavedState>(this, Behaviour.Default, Behaviour.Implemented);
        }

        public bool Enabled
        {
            get { return _enabled; } set { _enabled = value; }
        }

        public TriggerEventKind Event
        {
            get { return _event; }
            set { _event = value; }
        }

        public int CustomTriggerNumber
        {
            get { return _customTriggerNumber; }
            set { _customTriggerNumber = value; }
        }

        /// <summary>
        /// The setter only acts when the value really changes. Re-assigning the current action
        /// leaves the script fields and controller values untouched.
        /// </summary>
        public MidiControllerEventKind Action
        {
            get { return _action; }
            set 
            {
                if (_action != value)
                {
                    // Every change of action clears the script command and working directory.
                    // After switching to External or SysEx they therefore start empty.
                    _scriptCommand = null;
                    _scriptWorkingDirectory = null;

                    // The old action is still in _action at this point. Each branch compares the
                    // old action with the new value, and _action is only assigned after the
                    // switch.
                    switch (value)
                    {
                        // Note-type actions reset the controller to 60 and the value to 0. For
                        // example, switching from CC 7 (value 100) to NoteOn gives controller 60,
                        // value 0.
                        case MidiControllerEventKind.NoteOn:
                        case MidiControllerEventKind.NoteOff:
                        case MidiControllerEventKind.KeyAftertouch:
                            _controller = 60;
                            _controllerValue = 0;
                            break;

                        default:

                            // The controller and its value carry over between two RPN kinds,
                            // between two controller kinds, and from RPN to a controller kind. Any
                            // other pairing resets both to 0.
                            if (MidiControllerEvent.IsRpn(_action) && MidiControllerEvent.IsRpn(value))
                            {
                                // Leave controller and controller value alone
                            }
                            else if (MidiControllerEvent.IsController(_action) && MidiControllerEvent.IsController(value))
                            {
                                // Leave controller and controller value alone
                            }
                            else if (_action == MidiControllerEventKind.RPN && MidiControllerEvent.IsController(value))
                            {
                                // Leave controller and controller value alone
                            }
                            else if (MidiControllerEvent.IsController(_action) && value == MidiControllerEventKind.RPN)
                            {
                                // Changing from CC to a RPN, leave controller alone but constrain it
                                if (_controller>31)
                                {
                                    // Only a controller above 31 is reset. Switching from CC 10 to
                                    // RPN keeps 10, while CC 64 becomes 0 and its value 0.
                                    _controller = 0;
                                    _controllerValue = 0;
                                }
                            }
                            else if (value == MidiControllerEventKind.PitchBend)
                            {
                                _controller = 0;
                                _controllerValue = 0;
                            }
                            else
                            {
                                _controller = 0;
                                _controllerValue = 0;
                            }
                            break;
                    }

                    // Assigned last so that the branches above could inspect the old action.
                    _action = value;
                }
            }
        }

        public int Controller
        {
            get { return _controller; }
            set { _controller = value; }
        }

        public int ControllerValue
        {
            get { return _controllerValue; }
            set { _controllerValue = value; }
        }

        public Racks.RoutableObjectKind TargetKind
        {
            get { return _targetKind; }
            set { _targetKind = value; }
        }

        public string TargetName
        {
            get { return _targetName; }
            set { _targetName = value; }
        }

        public string TargetPort
        {
            get { return _targetPort; }
            set { _targetPort = value; }
        }

        public int TargetChannel
        {
            get { return _targetChannel; }
            set { _targetChannel = value; }
        }

        public string ScriptCommand
        {
            get { return _scriptCommand; }
            set { _scriptCommand = value; }
        }

        public string ScriptWorkingDirectory
        {
            get { return _scriptWorkingDirectory; }
            set { _scriptWorkingDirectory = value; }
        }

        public int PreDelay
        {
            get { return _preDelay; }
            set { _preDelay = value; }
        }

        public int PostDelay
        {
            get { return _postDelay; }
            set { _postDelay = value; }
        }

        public string UserNotes
        {
            get { return _userNotes; }
            set { _userNotes = value; }
        }

        public BasicColor Color
        {
            get { return _slotColor; }
            set { _slotColor = value; }
        }

        /// <summary>
        /// Static field kept with the trigger's shared values.
        /// </summary>
        public static string InfoUrl = "http://www.vendor.example/guides/trigger-error";

        /// <summary>
        /// Added to UniqueID when a trigger becomes a binding. Trigger 7, for example, becomes
        /// binding 10000007.
        /// </summary>
        public static int ConvertedIDBase = 10000000;

        #endregion

        /// <summary>
        /// Write-only JSON inputs: the dictionary under "states" and the integer under
        /// "stateBehaviour" are handed to StateManager.Upgrade and are never written back out.
        /// </summary>
        [Json("states", Deprecated=true)]
        Dictionary<long, SavedState> UpdatedSavedStates
        {
            set { _stateManager.Upgrade(value); }
        }

        [Json("stateBehaviour", Deprecated = true)]
        int UpdatedStateBehaviour
        {
            set { _stateManager.Upgrade(value); }
        }

        /// <summary>
        /// The name this site reports to its StateManager. It is a fixed string and is not
        /// translated, unlike ObjectKindDisplayName.
        /// </summary>
        string IStateManagerSite<SavedState>.ObjectKindName
        {
            get { return "Trigger"; }
        }

        /// <summary>
        /// Snapshots every field into a new SavedState no matter which behaviours are passed in.
        /// The filtering by behaviour happens when loading or merging.
        /// </summary>
        SavedState IStateManagerSite<SavedState>.SaveState(Racks.StateBehaviourSet behaviours)
        {
            return new SavedState()
            {
                Enabled = _enabled,
                Event = _event,
                CustomTriggerNumber = _customTriggerNumber,
                Action = _action,
                Controller = _controller,
                ControllerValue = _controllerValue,
                TargetKind = _targetKind,
                TargetPort = _targetPort,
                TargetName = _targetName,
                TargetChannel = _targetChannel,
                ScriptCommand = _scriptCommand,
                ScriptWorkingDirectory = _scriptWorkingDirectory,
                PreDelay = _preDelay,
                PostDelay = _postDelay,
                UserNotes = _userNotes,
                SlotColor = _slotColor,
            };
        }

        /// <summary>
        /// Builds the state used when none is stored. It records only Enabled as its saved
        /// behaviour and sets Enabled to false.
        /// </summary>
        SavedState IStateManagerSite<SavedState>.CreateMissingState()
        {
            return new SavedState()
            {
                SavedBehaviour = Behaviour.Enabled,
                Enabled = false
            };
        }

        /// <summary>
        /// Copies back only the groups whose flag is in behaviours. Event brings the custom trigger
        /// number with it, Action brings controller and value, and Target also brings both script
        /// fields. This assigns _action directly, so the resets in the Action setter do not run on
        /// load.
        /// </summary>
        void IStateManagerSite<SavedState>.LoadState(SavedState state, Racks.StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.Enabled))
                _enabled = state.Enabled;

            if (behaviours.Contains(Behaviour.Event))
            {
                _event = state.Event;
                _customTriggerNumber = state.CustomTriggerNumber;
            }

            if (behaviours.Contains(Behaviour.Action))
            {
                _action = state.Action;
                _controller = state.Controller;
                _controllerValue = state.ControllerValue;
            }

            if (behaviours.Contains(Behaviour.Target))
            {
                _targetKind = state.TargetKind;
                _targetPort = state.TargetPort;
                _targetName = state.TargetName;
                _targetChannel = state.TargetChannel;
                _scriptCommand = state.ScriptCommand;
                _scriptWorkingDirectory = state.ScriptWorkingDirectory;
            }

            if (behaviours.Contains(Behaviour.Delays))
            {
                _preDelay = state.PreDelay;
                _postDelay = state.PostDelay;
            }

            if (behaviours.Contains(Behaviour.UserNotes))
                _userNotes= state.UserNotes;

            if (behaviours.Contains(Behaviour.SlotColor))
                _slotColor = state.SlotColor;
        }

        /// <summary>
        /// Overwrites the fields of stateInternal with those of stateExternal, group by group,
        /// using the same grouping as LoadState. Groups not in behaviours keep their internal
        /// values.
        /// </summary>
        void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState stateExternal, Racks.StateBehaviourSet behaviours)
        {
            if (behaviours.Contains(Behaviour.Enabled))
                stateInternal.Enabled = stateExternal.Enabled;

            if (behaviours.Contains(Behaviour.Event))
            {
                stateInternal.Event = stateExternal.Event;
                stateInternal.CustomTriggerNumber = stateExternal.CustomTriggerNumber;
            }

            if (behaviours.Contains(Behaviour.Action))
            {
                stateInternal.Action = stateExternal.Action;
                stateInternal.Controller = stateExternal.Controller;
                stateInternal.ControllerValue = stateExternal.ControllerValue;
            }

            if (behaviours.Contains(Behaviour.Target))
            {
                stateInternal.TargetKind = stateExternal.TargetKind;
                stateInternal.TargetPort = stateExternal.TargetPort;
                stateInternal.TargetName = stateExternal.TargetName;
                stateInternal.TargetChannel = stateExternal.TargetChannel;
                stateInternal.ScriptCommand = stateExternal.ScriptCommand;
                stateInternal.ScriptWorkingDirectory = stateExternal.ScriptWorkingDirectory;
            }

            if (behaviours.Contains(Behaviour.Delays))
            {
                stateInternal.PreDelay = stateExternal.PreDelay;
                stateInternal.PostDelay = stateExternal.PostDelay;
            }

            if (behaviours.Contains(Behaviour.UserNotes))
                stateInternal.UserNotes = stateExternal.UserNotes;

            if (behaviours.Contains(Behaviour.SlotColor))
                stateInternal.SlotColor = stateExternal.SlotColor;
        }

        void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
        {
        }

        /// <summary>
        /// Per-state snapshot of every Trigger setting. Its JSON keys match the trigger's own,
        /// except that the event is stored as "event" here rather than "eventKind".
        /// </summary>
        public class SavedState : Racks.StateBase
        {
            [Json("enabled")]
            public bool Enabled;

            [Json("event")]
            public TriggerEventKind Event;

            [Json("customTriggerNumber")]
            public int CustomTriggerNumber;

            [Json("action")]
            public MidiControllerEventKind Action;

            [Json("controller")]
            public int Controller;

            [Json("controllerValue")]
            public int ControllerValue;

            [Json("targetKind")]
            public Racks.RoutableObjectKind TargetKind;

            [Json("targetName")]
            public string TargetName;

            [Json("targetPort")]
            public string TargetPort;

            [Json("targetChannel")]
            public int TargetChannel;

            [Json("scriptCommand")]
            public string ScriptCommand;

            [Json("scriptWorkingDirectory")]
            public string ScriptWorkingDirectory;

            [Json("preDelay")]
            public int PreDelay;

            [Json("postDelay")]
            public int PostDelay;

            [Json("userNotes")]
            public string UserNotes;

            [Json("slotColor")]
            public BasicColor SlotColor;
        }

        /// <summary>
        /// Identifier built from UniqueID. UniqueID 5 gives "trigger.5".
        /// </summary>
        public string id { get { return string.Format("trigger.{0}", UniqueID); } }

        string Racks.IObjectWithState.ObjectKindDisplayName
        {
            get { return Translation.T("Trigger"); }
        }

        /// <summary>
        /// Bit flags that group the trigger's fields for saving, loading and merging. Each constant
        /// is a separate bit from 1 to 64, so Implemented is 127 and Default is 1 | 4 = 5.
        /// </summary>
        public class Behaviour
        {
            public const int Enabled = 1 << 0;
            public const int Event = 1 << 1;
            public const int Action = 1 << 2;
            public const int Target = 1 << 3;
            public const int Delays = 1 << 4;
            public const int UserNotes = 1 << 5;
            public const int SlotColor = 1 << 6;
            public const int Implemented = Enabled | Event | Action | Target | Delays | UserNotes | SlotColor;
            public const int Default = Enabled | Action;
        }

        /// <summary>
        /// Lists the seven behaviours in bit order with translated labels. The UserNotes flag is
        /// shown as "Comments".
        /// </summary>
        IEnumerable<Racks.StateBehaviour> IObjectWithState.GetSupportedBehaviours()
        {
            yield return new Racks.StateBehaviour(Behaviour.Enabled, Translation.T("Enabled"));
            yield return new Racks.StateBehaviour(Behaviour.Event, Translation.T("Event"));
            yield return new Racks.StateBehaviour(Behaviour.Action, Translation.T("Action"));
            yield return new Racks.StateBehaviour(Behaviour.Target, Translation.T("Target"));
            yield return new Racks.StateBehaviour(Behaviour.Delays, Translation.T("Delays"));
            yield return new Racks.StateBehaviour(Behaviour.UserNotes, Translation.T("Comments"));
            yield return new Racks.StateBehaviour(Behaviour.SlotColor, Translation.T("Color"));
        }

        Racks.IStateManager IObjectWithState.StateManager
        {
            get { return _stateManager; }
        }

        Racks.RackBase IObjectWithState.RackBase
        {
            get { throw new InvalidOperationException(); }
        }

        /// <summary>
        /// True for any action that is neither External nor one of the transport actions Play, Stop
        /// or Pause.
        /// </summary>
        public bool IsMidiAction
        {
            get { return _action != MidiControllerEventKind.External && !IsTransportAction; }
        }

        /// <summary>
        /// True only for the six Transport* event kinds. Every other event, None included, returns
        /// false.
        /// </summary>
        public bool IsTransportEvent
        {
            get
            {
                switch (_event)
                {
                    case TriggerEventKind.TransportPlay:
                    case TriggerEventKind.TransportPause:
                    case TriggerEventKind.TransportResume:
                    case TriggerEventKind.TransportStop:
                    case TriggerEventKind.TransportPlayOrResume:
                    case TriggerEventKind.TransportStopOrPause:
                        return true;
                }
                return false;
            }
        }

        public bool IsTransportAction
        {
            get
            {
                switch (_action)
                {
                    case MidiControllerEventKind.Play:
                    case MidiControllerEventKind.Stop:
                    case MidiControllerEventKind.Pause:
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Maps the four Rack* events to the matching Song* events and returns every other kind
        /// unchanged. RackStop, for example, becomes SongStop.
        /// </summary>
        public static TriggerEventKind ConvertToSongCompatibleEvent(TriggerEventKind e)
        {
            switch (e)
            {
                case TriggerEventKind.RackStart:
                    return TriggerEventKind.SongStart;

                case TriggerEventKind.RackStateLoad:
                    return TriggerEventKind.SongStateLoad;

                case TriggerEventKind.RackStateUnload:
                    return TriggerEventKind.SongStateUnload;

                case TriggerEventKind.RackStop:
                    return TriggerEventKind.SongStop;

                default:
                    return e;
            }
        }
    }

    /// <summary>
    /// The list of triggers that belong to one rack. Owner supplies the rack states that
    /// ConvertBinding walks when it copies per-state data.
    /// </summary>
    public class TriggerManager : List<Trigger>
    {
		public TriggerManager(Racks.RackBase owner)
        {
			Owner = owner;
        }

		/// <summary>
		/// Serialized as "nextUniqueID" and starts at 1.
		/// </summary>
		[Json("nextUniqueID")]
		public int nextUniqueInternalId = 1;

		public Racks.RackBase Owner
		{
			get;
			internal set;
		}

	    /// <summary>
	    /// The binding is added to the default group before conversion, so it is already in the
	    /// collection while ConvertBinding fills it in. CleanConversion is never set back to true,
	    /// so the caller should start it at true. Clear() afterwards leaves this manager empty, and
	    /// a second call converts nothing.
	    /// </summary>
	    public void ConvertToBindings(BindingManager bindings, ref bool CleanConversion)
	    {
		    // Convert all
		    foreach (var trigger in this)
		    {
				// Create a new binding
			    var binding = new Binding();
				bindings.DefaultGroup.Add(binding);

				// Convert trigger to binding
				ConvertBinding(trigger, binding, ref CleanConversion);
		    }

			// Clear trigger collections
		    Clear();
	    }

		/// <summary>
		/// Copies one trigger into a new binding in four steps. First come the shared fields and
		/// the source chosen from the event. Next the target and the data format chosen from the
		/// action. Then the mapping of state-manager behaviours onto the binding's behaviour bits.
		/// Last, one converted binding state for each rack state that has a stored trigger state.
		/// </summary>
		void ConvertBinding(Trigger t, Binding b, ref bool CleanConversion)
		{
            // Global stuff
            b.Enabled = t.Enabled;
            b.PreDelay = t.PreDelay;
            b.PostDelay = t.PostDelay;
            b.Color = t.Color;
            // This offset keeps converted binding IDs apart from low-numbered IDs, for example 3
            // becomes 10000003.
            b.UniqueID = t.UniqueID + Trigger.ConvertedIDBase;
            b.UserNotes = t.UserNotes;

            IStateManager sm;
            // Both state managers are reached through the IObjectWithState interface, because
            // StateManager is an explicit interface member on Trigger.
            sm = ((IObjectWithState)t).StateManager;
            IStateManager smb;
            smb = ((IObjectWithState)b).StateManager;

			// Source
			switch (t.Event)
			{
				case TriggerEventKind.SongStart:
					b.SourceObject = "global.songLevels";
					b.SourceBindingPoint = "triggerLoad";
					break;

				case TriggerEventKind.SongStop:
					b.SourceObject = "global.songLevels";
					b.SourceBindingPoint = "triggerUnload";
					break;

				case TriggerEventKind.SongStateLoad:
					b.SourceObject = "global.states";
					b.SourceBindingPoint = "triggerLoad";
					break;

				case TriggerEventKind.SongStateUnload:
					b.SourceObject = "global.states";
					b.SourceBindingPoint = "triggerUnload";
					break;

				case TriggerEventKind.TransportPlay:
					b.SourceObject = "global.transport";
					b.SourceBindingPoint = "triggerPlay";
					break;

				case TriggerEventKind.TransportPause:
					b.SourceObject = "global.transport";
					b.SourceBindingPoint = "triggerPause";
					break;

				case TriggerEventKind.TransportResume:
					b.SourceObject = "global.transport";
					b.SourceBindingPoint = "triggerResume";
					break;

				case TriggerEventKind.TransportStop:
					b.SourceObject = "global.transport";
					b.SourceBindingPoint = "triggerStop";
					break;

				case TriggerEventKind.TransportPlayOrResume:
					b.SourceObject = "global.transport";
					b.SourceBindingPoint = "triggerPlayOrResume";
					break;

				case TriggerEventKind.TransportStopOrPause:
					b.SourceObject = "global.transport";
					b.SourceBindingPoint = "triggerStopOrPause";
					break;

				// Custom events carry their number in SourceController. Custom trigger 4, for
				// example, gives triggerSpecificCustomEvent with controller 4.
				case TriggerEventKind.CustomEvent:
					b.SourceObject = "global.triggers";
					b.SourceBindingPoint = "triggerSpecificCustomEvent";
					b.SourceController = t.CustomTriggerNumber;
					break;

				case TriggerEventKind.RackStart:
					b.SourceObject = "rack";
					b.SourceBindingPoint = "triggerLoad";
					break;

				case TriggerEventKind.RackStop:
					b.SourceObject = "rack";
					b.SourceBindingPoint = "triggerUnload";
					break;

				case TriggerEventKind.RackStateLoad:
					b.SourceObject = "rack.states";
					b.SourceBindingPoint = "triggerLoad";
					break;

				case TriggerEventKind.RackStateUnload:
					b.SourceObject = "rack.states";
					b.SourceBindingPoint = "triggerUnload";
					break;

				// None, and any event without a case here, leaves the binding's source unset.
				case TriggerEventKind.None:
					break;
			}

			// Target
			if (t.Action != MidiControllerEventKind.External)
			{
				// Builds the MIDI target path from the target kind's enum name, the target name
				// and the port. Channels are stored 0-based and named 1-based, so TargetChannel 9
				// gives "Ch10".
				b.TargetObject = string.Format("{0}.{1}.midiTarget.{2}", t.TargetKind.ToString(), t.TargetName, t.TargetPort);
				b.TargetBindingPoint = string.Format("Ch{0}", t.TargetChannel + 1);

				b.TargetMidiEventKind = t.Action;
				b.TargetParameter = t.Controller;
				// The controller value becomes the top of the target range by default. The switch
				// below rewrites this for some actions.
				b.TargetRangeMax = t.ControllerValue;
			}

			// Convert data formats
			switch (t.Action)
			{
				// Program and KeyAftertouch move the controller number into TargetRangeMax,
				// replacing the controller value set above, and mark the parameter as unused with
				// -1.
				case MidiControllerEventKind.Program:
				case MidiControllerEventKind.KeyAftertouch:
					b.TargetRangeMax = b.TargetParameter;
					b.TargetParameter = -1;
					break;

				case MidiControllerEventKind.PitchBend:
					// Packs three 7-bit fields into one 21-bit value. Bits 16-22 move to 14-20 and
					// bits 8-14 move to 7-13. For example, Controller 0x002040 gives 0x20 << 7 |
					// 0x40 = 4096 + 64 = 4160.
					b.TargetRangeMax = (((t.Controller & 0x7F0000) >> 2) | ((t.Controller & 0x7F00) >> 1) | (t.Controller & 0x7F));
					b.TargetParameter = -1;
					break;

				case MidiControllerEventKind.SysEx:
					// SysEx text is kept in ScriptCommand. The binding gets it converted to an
					// expression here, while ConvertState stores it unconverted.
					b.SysexExpression = Binding.ConvertSysExMacroToExpression(t.ScriptCommand);
					break;

                case MidiControllerEventKind.External:
                    b.TargetObject = "global.externalScript";
                    b.TargetBindingPoint = "execute";
                    b.ScriptCommand = t.ScriptCommand;
                    b.ScriptWorkingDirectory = t.ScriptWorkingDirectory;
                    break;

                // Transport actions are not External, so the MIDI target block above already ran.
                // These cases overwrite its target object and binding point with the transport
                // ones.
                case MidiControllerEventKind.Play:
                    b.TargetObject = "global.transport";
                    b.TargetBindingPoint = "play";
                    break;

                case MidiControllerEventKind.Pause:
                    b.TargetObject = "global.transport";
                    b.TargetBindingPoint = "pause";
                    break;

                case MidiControllerEventKind.Stop:
                    b.TargetObject = "global.transport";
                    b.TargetBindingPoint = "stop";
                    break;
            }

            // Maps Trigger behaviour flags onto the binding's behaviour bits given as literals.
            // Target and Action both feed bit 8, so the binding treats that bit as on if either
            // was on. Event has no counterpart here and is checked separately below.
            smb.SetBehaviour(1, sm.GetBehaviour(Trigger.Behaviour.Enabled));
            smb.SetBehaviour(4, sm.GetBehaviour(Trigger.Behaviour.SlotColor));
            smb.SetBehaviour(8, sm.GetBehaviour(Trigger.Behaviour.Target) || sm.GetBehaviour(Trigger.Behaviour.Action));
            smb.SetBehaviour(2, sm.GetBehaviour(Trigger.Behaviour.UserNotes));
            smb.SetBehaviour(16, sm.GetBehaviour(Trigger.Behaviour.Delays));

            // Applies the same mapping as above to the external behaviours.
            smb.SetExternalBehaviour(1, sm.GetExternalBehaviour(Trigger.Behaviour.Enabled));
            smb.SetExternalBehaviour(4, sm.GetExternalBehaviour(Trigger.Behaviour.SlotColor));
            smb.SetExternalBehaviour(8, sm.GetExternalBehaviour(Trigger.Behaviour.Target) || sm.GetExternalBehaviour(Trigger.Behaviour.Action));
            smb.SetExternalBehaviour(2, sm.GetExternalBehaviour(Trigger.Behaviour.UserNotes));
            smb.SetExternalBehaviour(16, sm.GetExternalBehaviour(Trigger.Behaviour.Delays));

            // See if it can be converted
            if (CleanConversion)
            {
                // The binding has a single source taken from t.Event. If the enabled saved states
                // use more than one distinct event, that per-state difference cannot be kept. For
                // example, one state on SongStart and another on TransportPlay give a count of 2,
                // which clears the flag.
                if (sm.GetBehaviour(Trigger.Behaviour.Event))
                {
                    var count = Owner.States.Select(x => sm.GetState(x.id)).Where(x => x != null).OfType<Trigger.SavedState>().Where(x => x.Enabled).Select(x => x.Event).Distinct().ToList().Count();
                    if (count > 1)
                        CleanConversion = false;
                }

                // An external Event behaviour cannot be carried over either, so its presence alone
                // clears the flag.
                if (sm.GetExternalBehaviour(Trigger.Behaviour.Event))
                    CleanConversion = false;
            }

            // Setup state manager
            foreach (var st in Owner.States)
            {
                // States with no stored trigger state return null and are skipped, so the binding
                // gets no state for them.
                var ts = (Trigger.SavedState)sm.GetState(st.id);
                if (ts != null)
                {
                    // If Target is not state-managed, the stored state is filled with the
                    // trigger's current target and script fields first, so every converted state
                    // points where the trigger itself does. This writes into the trigger's own
                    // saved state object.
                    if (!sm.GetBehaviour(Trigger.Behaviour.Target))
                    {
                        ts.TargetChannel = t.TargetChannel;
                        ts.TargetKind = t.TargetKind;
                        ts.TargetName = t.TargetName;
                        ts.TargetPort = t.TargetPort;
                        ts.ScriptCommand = t.ScriptCommand;
                        ts.ScriptWorkingDirectory = t.ScriptWorkingDirectory;
                    }

                    // The same filling-in applies to action, controller and value when Action is
                    // not state-managed.
                    if (!sm.GetBehaviour(Trigger.Behaviour.Action))
                    {
                        ts.Action = t.Action;
                        ts.Controller = t.Controller;
                        ts.ControllerValue = t.ControllerValue; 
                    }

                    var bs = new Binding.SavedState();
                    ConvertState(ts, bs);
                    smb.SetState(st.id, bs);
                }
            }
		}

	    /// <summary>
	    /// Turns one saved trigger state into a version 2 binding state. It follows the same target
	    /// and format rules as ConvertBinding, apart from how SysEx and External data are stored.
	    /// </summary>
	    public static void ConvertState(Trigger.SavedState ts, Binding.SavedState bs)
	    {
	        bs.Version = 2;
	        bs.Enabled = ts.Enabled;
	        bs.PreDelay = ts.PreDelay;
	        bs.PostDelay = ts.PostDelay;
            bs.SlotColor = ts.SlotColor;

            // Convert to new collection
            if (ts.Action != MidiControllerEventKind.External)
            {
                // Uses the same path and 1-based channel naming as the binding target.
                // TargetChannel 0 gives "Ch1".
                bs.TargetObject = string.Format("{0}.{1}.midiTarget.{2}", ts.TargetKind.ToString(), ts.TargetName, ts.TargetPort);
                bs.TargetBindingPoint = string.Format("Ch{0}", ts.TargetChannel + 1);
                bs.TargetMidiEventKind = ts.Action;
                bs.TargetParameter = ts.Controller;
                bs.TargetRangeMax = ts.ControllerValue;
            }

            switch (ts.Action)
            {
                case MidiControllerEventKind.Program:
                case MidiControllerEventKind.KeyAftertouch:
                    bs.TargetRangeMax = bs.TargetParameter;
                    bs.TargetParameter = -1;
                    break;

                case MidiControllerEventKind.PitchBend:
                    // Same packing as in ConvertBinding, written as shift-down then shift-up.
                    // 0x7F0000 >> 16 << 14 equals 0x7F0000 >> 2, since the masked low bits are
                    // zero.
                    bs.TargetRangeMax = ((ts.Controller & 0x7F0000) >> 16) << 14 | 
                                        ((ts.Controller & 0x7F00) >> 8) << 7 | 
                                        (ts.Controller & 0x7F);
                    bs.TargetParameter = -1;
                    break;

                case MidiControllerEventKind.SysEx:
                    // The SysEx text is stored unconverted here, unlike in ConvertBinding.
                    bs.StringParameter = ts.ScriptCommand;
                    break;

                case MidiControllerEventKind.External:
                    // Command and working directory are joined by a newline into one string. A
                    // null working directory leaves the text after the newline empty.
                    bs.StringParameter = string.Format("{0}\n{1}", ts.ScriptCommand, ts.ScriptWorkingDirectory);
                    bs.TargetObject = "global.externalScript";
                    bs.TargetBindingPoint = "execute";
                    break;

                // As in ConvertBinding, transport actions overwrite the MIDI target set above.
                case MidiControllerEventKind.Play:
                    bs.TargetObject = "global.transport";
                    bs.TargetBindingPoint = "play";
                    break;

                case MidiControllerEventKind.Pause:
                    bs.TargetObject = "global.transport";
                    bs.TargetBindingPoint = "pause";
                    break;

                case MidiControllerEventKind.Stop:
                    bs.TargetObject = "global.transport";
                    bs.TargetBindingPoint = "stop";
                    break;
            }
	    }
    }
}
