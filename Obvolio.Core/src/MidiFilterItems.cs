/*
 * Defines the MIDI filter item types. Each type keeps its settings in C# fields, forwards changes
 * to a native counterpart through ModInvoke with a NativeCode (or InvokeID) code, and builds a
 * translated, readable Description from the stored values. Most property setters store the value
 * and forward it in one step, so constructors that assign defaults through the properties also
 * send those defaults across. Note and controller range text is parsed with IntRanges and sent in
 * reformatted form, while the raw text is kept for JSON. The sys-ex items build SysexPattern
 * objects, wrap them in CoreSysexPattern and pass its Handle; the patcher shares variable register
 * numbers between its decode and encode patterns. Most Descriptions report an uninitialized state
 * when the channel mask is zero or a key setting is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Topten.JsonKit;
using System.Reflection;
using Obvolio;
using Obvolio.Utils;
using System.Diagnostics;

namespace Obvolio.Core
{
    // CC to Note Item
    public class MidiFilterItemCCToNote : MidiFilterItem
    {
        /// <summary>
        /// Only the channel mask is assigned here. Notes stays null and Controllers stays empty
        /// until they are set, so Description reports the item as uninitialized until then.
        /// </summary>
        public MidiFilterItemCCToNote()
            : base(MidiFilterItemType.CCToNote)
        {
            // Assigning through the property rather than the field sends the all-channels default
            // to the native side as well as storing it.
            ChannelMask = MidiEvent.ChannelAll;
        }

        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get { return _channelMask; }
            // The assignment inside the argument stores the new mask before ModInvoke runs, so the
            // field and the native side get the same value. The other single-value setters in this
            // file follow the same pattern.
            set { ModInvoke(NativeCode.ObvolioCoreSetChannelMask, _channelMask = value); }
        }
        uint _channelMask;

        /// <summary>
        /// Starts as empty text, unlike _notes, which stays null until Notes is set.
        /// </summary>
        private string _controllers = "";
        [JsonAttribute("controllers")]
        public string Controllers
        {
            get
            {
                return _controllers;
            }
            set
            {
                // The text is parsed before the field is stored. The field keeps the text exactly
                // as given for JSON, while the native side receives r.Format(false), the parsed
                // set written back out by IntRanges rather than the raw input.
                var r = new IntRanges();
                r.Parse(value, false);
                _controllers = value;
                ModInvoke(NativeCode.ObvolioCoreSetControllers, r.Format(false));
            }
        }


        [JsonAttribute("notes")]
        public string Notes
        {
            get
            {
                return _notes;
            }
            set
            {
                var r = new IntRanges();
                // Notes are parsed with the second argument true, unlike controllers, but they are
                // sent with Format(false) just as controllers are. Only Description formats them
                // with true.
                r.Parse(value, true);
                _notes = value;
                ModInvoke(NativeCode.ObvolioCoreSetNotes, r.Format(false));
            }
        }
        string _notes;


        [JsonAttribute("velocity")]
        public int Velocity
        {
            get { return _velocity; }
            // The velocity goes across unchanged; no range check is applied on this side.
            set { ModInvoke(NativeCode.ObvolioCoreSetCCToNoteVelocity, _velocity = value); }
        }
        int _velocity;


        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public enum ReleaseModeKind
        {
            CCValue0,           // Generate note off when control value = 0
            Immediate,          // Generate note off immediately after sending on
            Never               // Never release
        }

        [JsonAttribute("releaseMode")]
        public ReleaseModeKind ReleaseMode
        {
            get { return _releaseMode; }
            // The (int) cast sends the enum's ordinal: CCValue0 is 0, Immediate 1, Never 2.
            // Reordering the members changes the integer the native side receives.
            set { ModInvoke(NativeCode.ObvolioCoreSetCCToNoteReleaseMode, (int)(_releaseMode = value)); }
        }
        public ReleaseModeKind _releaseMode;

		[JsonAttribute("releaseOriginalEvent")]
		public bool SuppressOriginalEvent
		{
			get { return _suppressOriginalEvent; }
			// The flag is forwarded unchanged. The JSON key is releaseOriginalEvent, not the
			// property name, so saved data uses that key.
			set { ModInvoke(NativeCode.ObvolioCoreSetCCToNoteSuppressOriginalEvent, _suppressOriginalEvent = value); }
		}
		bool _suppressOriginalEvent = true;


        
        /// <summary>
        /// Both range strings are re-parsed on every read, so the text always follows the stored
        /// raw strings. Controllers and notes pair up by count, so their IndexCount values must
        /// match. For example, if 20-23 counts four and 60-62 counts three, the error text is
        /// returned.
        /// </summary>
        public override string Description
        {
            get
            {
                var notes = new IntRanges();
                notes.Parse(_notes, true);

                var controllers = new IntRanges();
                controllers.Parse(_controllers, false);

                // A zero mask, or both lists empty, counts as uninitialized. One list filled and
                // the other empty falls through to the count check, which then reports the
                // mismatch.
                if (_channelMask == 0 || (notes.IsEmpty && controllers.IsEmpty))
                    return Translation.T("Uninitialized CC To Note Mapping");

                if (notes.IndexCount != controllers.IndexCount)
                {
                    return Translation.T("ERR: Number of controller doesn't match number of notes");
                }
                else
                {
                    var sb = new StringBuilder();


					// Controllers are shown with Format(false) and notes with Format(true), so the
					// two lists can read differently even though both went to the native side
					// formatted with false.
					sb.AppendFormat(Translation.T("Map controllers {0} to notes {1} on {2}"), controllers.Format(false), notes.Format(true), FormatChannelMask(_channelMask));
					return sb.ToString();
                }
            }
        }
    }


    // After Touch to CC Item
    public class MidiFilterItemAfterTouchToController : MidiFilterItem
    {
        /// <summary>
        /// Each default goes through its property, so all five settings reach the native side on
        /// construction. TargetChannel -1 is the value Description treats as having no separate
        /// target channel.
        /// </summary>
        public MidiFilterItemAfterTouchToController()
            : base(MidiFilterItemType.AfterTouchToController)
        {
            ChannelMask = MidiEvent.ChannelAll;
            SourceKind = SourceKindType.AnyNoteAverage;
            // Note 60 is stored as the specific source note, but it only matters when SourceKind
            // is SpecificNote; the default kind is the average over held notes.
            SourceNote = 60;
            TargetController = 0;
            TargetChannel = -1;
        }

        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get { return _channelMask; }
            set { ModInvoke(NativeCode.ObvolioCoreSetChannelMask, _channelMask = value); }
        }
        uint _channelMask;


        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public enum SourceKindType
        {
            AnyNoteMaximum,
            AnyNoteAverage,
            SpecificNote
        }

        [JsonAttribute("sourceKind")]
        public SourceKindType SourceKind
        {
            get { return _sourceKind; }
            // The ordinal is sent: AnyNoteMaximum 0, AnyNoteAverage 1, SpecificNote 2.
            set { ModInvoke(NativeCode.ObvolioCoreSetAfterTouchSourceKind, (int)(_sourceKind = value)); }
        }
        SourceKindType _sourceKind;

        [JsonAttribute("sourceNote")]
        public int SourceNote
        {
            get { return _sourceNote; }
            // Stored and sent whatever SourceKind is. Description only shows it, through
            // MusicalNote.Format, for SpecificNote.
            set { ModInvoke(NativeCode.ObvolioCoreSetAfterTouchSourceNote, _sourceNote = value); }
        }
        int _sourceNote;

        [JsonAttribute("targetController")]
        public int TargetController
        {
            get { return _targetController; }
            // Default 0 counts as set. Only a negative value makes Description report the item as
            // uninitialized.
            set { ModInvoke(NativeCode.ObvolioCoreSetTargetController, _targetController = value); }
        }
        int _targetController;

        [JsonAttribute("targetChannel")]
        public int TargetChannel
        {
            get { return _targetChannel; }
            // -1 means no separate target channel. Other values are 0-based channels, which
            // Description shows one higher.
            set { ModInvoke(NativeCode.ObvolioCoreSetChannel, _targetChannel = value); }
        }
        int _targetChannel;

        public override string Description
        {
            get
            {
                // A negative target controller marks the item as unset even when the mask is
                // nonzero.
                if (_channelMask == 0 || _targetController < 0)
                {
                    return Translation.T("Uninitialized after touch to Controller Assignment");
                }
                else
                {
                    string sSource = null;
                    // sSource stays null if _sourceKind holds a value outside these three cases.
                    switch (_sourceKind)
                    {
                        case SourceKindType.AnyNoteAverage:
                            sSource = Translation.T("average after touch of all held notes");
                            break;
                            
                        case SourceKindType.AnyNoteMaximum:
                            sSource = Translation.T("maximum after touch of all held notes");
                            break;
                            
                        case SourceKindType.SpecificNote:
                            sSource = String.Format(Translation.T("after touch on {0}"), MusicalNote.Format(_sourceNote));
                            break;
                    }


                    var sb = new StringBuilder();
                    sb.AppendFormat(Translation.T("Map {0} on {1} to controller {2}"), sSource, FormatChannelMask(_channelMask), _targetController);

                    // The channel suffix is added only when a target channel is set and the source
                    // mask is not exactly that channel's bit. TargetChannel 2 gives 1 << 2 = 4, so
                    // a mask of 4 omits the suffix, while a mask of 5 appends " channel 3".
                    if (_targetChannel != -1 && _channelMask != (1 << _targetChannel))
                    {
                        sb.AppendFormat(Translation.T(" channel {0}"), _targetChannel + 1);
                    }
                    return sb.ToString();
                }
            }
        }
    }

    // Filter Item
    public class MidiFilterItemSuppressEvents : MidiFilterItem
    {
        /// <summary>
        /// The defaults are sent through their properties, so no event kinds are suppressed and
        /// both lists start empty. SuppressMidiClockEvents and SuppressNotesMode are not assigned
        /// here and keep their field defaults.
        /// </summary>
        public MidiFilterItemSuppressEvents()
            : base(MidiFilterItemType.SuppressEvents)
        {
            ChannelMask = MidiEvent.ChannelAll;
            EventMask = EventKinds.None;
            Notes = "";
            Controllers = "";
            AllowControllers = false;
            AllowNotes = false;
        }

        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get { return _channelMask; }
            set { ModInvoke(NativeCode.ObvolioCoreSetChannelMask, _channelMask = value); }
        }
        uint _channelMask;

        /// <summary>
        /// Each member is a single bit, so several kinds can be combined in EventMask; Description
        /// tests each bit on its own.
        /// </summary>
        [Flags]
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public enum EventKinds
        {
            None			    = 0,
            Notes               = (1 << 1),
            AfterTouch          = (1 << 2),
            ProgramChange       = (1 << 4),
            ChannelPressure     = (1 << 5),
            PitchBend           = (1 << 6),
        }

        [JsonAttribute("eventMask")]
        public EventKinds EventMask
        {
            get { return _eventMask; }
            set
            {
                _eventMask = value;
                // The field is stored first, then its integer form is sent, so EventMask reads
                // back exactly what the native side was given.
                ModInvoke(NativeCode.ObvolioCoreSetEventMask, (int)_eventMask);
            }

        }
        EventKinds _eventMask;

        [JsonAttribute("allowControllers")]
        public bool AllowControllers
        {
            get { return _allowControllers; }
            // In Description this flag turns an empty controller list into "all CCs", and a
            // non-empty list into an exception list.
            set { ModInvoke(NativeCode.ObvolioCoreSetAllowControllers, _allowControllers = value); }
        }
        bool _allowControllers;

		[JsonAttribute("suppressMidiClockEvents")]
		public bool SuppressMidiClockEvents
		{
			get { return _suppressMidiClockEvents; }
			set { ModInvoke(NativeCode.ObvolioCoreSetSuppressMidiClockEvents, _suppressMidiClockEvents = value); }
		}
		bool _suppressMidiClockEvents;

        [JsonAttribute("controllers")]
        public string Controllers
        {
            get
            {
                return _controllers;
            }
            set
            {
                _controllers = value;
                // Unlike Notes, the controller text is sent exactly as given, with no IntRanges
                // parse and reformat.
                ModInvoke(NativeCode.ObvolioCoreSetControllers, _controllers);
            }
        }
        string _controllers;

        [JsonAttribute("allowNotes")]
        public bool AllowNotes
        {
            get { return _allowNotes; }
            set { ModInvoke(NativeCode.ObvolioCoreSetAllowNotes, _allowNotes = value); }
        }
        bool _allowNotes;

        /// <summary>
        /// Saved as a numeric string; text that does not parse as an int leaves the mode unchanged.
        /// This setter passes the mode to the native side through SuppressNotesMode.
        /// </summary>
        [JsonAttribute("suppressNotesMode")]
		public string SuppressNotesMode_json
		{
			get { return ((int)_suppressNotesMode).ToString(); }
			set 
			{ 
				int v;
				if (int.TryParse(value, out v))
					SuppressNotesMode = (SuppressNotesMode)v;
			}
			
		}

        public SuppressNotesMode SuppressNotesMode
        {
            get { return _suppressNotesMode; }
            // The ordinal of the mode is sent. Description knows three of the modes by name.
            set { ModInvoke(NativeCode.ObvolioCoreSetSuppressNotesMode, (int)(_suppressNotesMode = value)); }
        }
        SuppressNotesMode _suppressNotesMode;

        [JsonAttribute("notes")]
        public string Notes
        {
            get
            {
                return _notes;
            }
            set
            {
                var r = new IntRanges();
                // Same handling as the note list in the CC-to-note item: the raw text is kept, and
                // the Format(false) form of the parsed set is sent.
                r.Parse(value, true);
                _notes = value;
                ModInvoke(NativeCode.ObvolioCoreSetNotes, r.Format(false));
            }
        }
        string _notes;


        /// <summary>
        /// Collects one phrase per active setting and joins them with ", ". Trace: mode NotesOnly,
        /// notes empty, AllowNotes true, EventMask PitchBend gives "Suppress notes, pitch bend".
        /// </summary>
        public override string Description
        {
            get
            {
                var li = new List<string>();

                string batch_type = null;
                // batch_type stays null for any mode value other than these three.
                switch (_suppressNotesMode)
                {
                    case Core.SuppressNotesMode.NotesOnly:
                        batch_type = Translation.T("notes");
                        break;

                    case Core.SuppressNotesMode.AfterTouchOnly:
                        batch_type = Translation.T("after touch");
                        break;

                    case Core.SuppressNotesMode.NotesAndAfterTouch:
                        batch_type = Translation.T("notes and after touch");
                        break;
                }

                // With no note list, the mode's wording is added only when AllowNotes is set. With
                // a list, AllowNotes turns it into an exception list, e.g. "notes except 60-64"
                // instead of "notes 60-64".
                if (string.IsNullOrEmpty(_notes))
                {
                    if (_allowNotes)
                        li.Add(batch_type);
                }
                else
                {
                    li.Add(string.Format(Translation.T("{0} {1}{2}"), batch_type, _allowNotes ? Translation.T("except ") : "", _notes));
                }

                // Controllers follow the same rule as notes: an empty list only adds a phrase when
                // AllowControllers is set, otherwise the flag decides whether "except " is
                // inserted.
                if (string.IsNullOrEmpty(_controllers))
                {
                    if (_allowControllers)
                        li.Add("all CCs");
                }
                else
                {
                    li.Add(string.Format(Translation.T("CCs {0}#{1}"), _allowControllers ? Translation.T("except ") : "", _controllers));
                }

                // These bit checks are independent of the note and controller lists, so both can
                // add phrases to the same description.
                if ((_eventMask & EventKinds.Notes) != 0)
                    li.Add(Translation.T("all notes"));
                if ((_eventMask & EventKinds.AfterTouch) != 0)
                    li.Add(Translation.T("all after touch"));
                if ((_eventMask & EventKinds.ProgramChange) != 0)
                    li.Add(Translation.T("program change"));
                if ((_eventMask & EventKinds.ChannelPressure) != 0)
                    li.Add(Translation.T("channel pressure"));
                if ((_eventMask & EventKinds.PitchBend) != 0)
                    li.Add(Translation.T("pitch bend"));
                if (_suppressMidiClockEvents)
                    li.Add(Translation.T("midi clock"));

                // An empty phrase list or a zero mask counts as uninitialized, even if other
                // settings hold values.
                if (li.Count == 0 || _channelMask == 0)
                {
                    return Translation.T("Uninitialized Suppress Events");
                }
                else
                {
                    return String.Format(Translation.T("Suppress {0}"), string.Join(", ", li));
                }
            }

        }
    }

    // Button Bank Item
    public class MidiFilterItemButtonBank : MidiFilterItem
    {
        /// <summary>
        /// Bases default to 0 and multipliers to 1, which Description leaves out of its text.
        /// EventController -1 is also sent, but Description only prints it for controller-based
        /// event types. Neither bank's controllers are assigned here.
        /// </summary>
        public MidiFilterItemButtonBank()
            : base(MidiFilterItemType.ButtonBank)
        {
            ChannelMask = MidiEvent.ChannelAll;
            BankABase = 0;
            BankAMultiplier = 1;
            BankBBase = 0;
            BankBMultiplier = 1;
            EventType = MidiEventType.BankSelectProgramChange;
            EventController = -1;
        }

        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get { return _channelMask; }
            set { ModInvoke(NativeCode.ObvolioCoreSetChannelMask, _channelMask = value); }
        }
        uint _channelMask;

        [JsonAttribute("bankAControllers")]
        public string BankAControllers
        {
            get
            {
                // No C# field backs this property. The getter asks the native side each time
                // through GetString, so Description makes several native calls per read.
                return GetString(NativeCode.ObvolioCoreGetCCBankAControllers, 0);
            }
            set
            {
                // The text is forwarded unparsed and is only kept on the native side.
                ModInvoke(NativeCode.ObvolioCoreSetCCBankAControllers, value);
            }
        }

        [JsonAttribute("bankABase")]
        public int BankABase
        {
            get { return _bankABase; }
            // A base of 0 is omitted from Description; any other value shows as "+base" after the
            // bracketed list.
            set { ModInvoke(NativeCode.ObvolioCoreSetCCBankABase, _bankABase = value); }
        }
        private int _bankABase;

        [JsonAttribute("bankAMultiplier")]
        public int BankAMultiplier
        {
            get { return _bankAMultiplier; }
            // A multiplier of 1 is omitted from Description; any other value shows as
            // "*multiplier".
            set { ModInvoke(NativeCode.ObvolioCoreSetCCBankAMultiplier, _bankAMultiplier = value); }
        }
        private int _bankAMultiplier;

        [JsonAttribute("bankBControllers")]
        public string BankBControllers
        {
            get
            {
                // Read back from the native side like bank A, with its own GetString code.
                return GetString(NativeCode.ObvolioCoreGetCCBankBControllers, 0);
            }
            set
            {
                ModInvoke(NativeCode.ObvolioCoreSetCCBankBControllers, value);
            }
        }

        [JsonAttribute("bankBBase")]
        public int BankBBase
        {
            get { return _bankBBase; }
            set { ModInvoke(NativeCode.ObvolioCoreSetCCBankBBase, _bankBBase = value); }
        }
        private int _bankBBase;

        [JsonAttribute("bankBMultiplier")]
        public int BankBMultiplier
        {
            get { return _bankBMultiplier; }
            set { ModInvoke(NativeCode.ObvolioCoreSetCCBankBMultiplier, _bankBMultiplier = value); }
        }
        private int _bankBMultiplier;

        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        public enum MidiEventType
        {
            BankSelectProgramChange,
            ProgramChange,
            BankSelect,
            Controller,
            RPNCoarse,
            RPNFine,
            NRPNCoarse,
            NRPNFine,
        }


        // JSON: "eventType": int
        [JsonAttribute("eventType")]
        public MidiEventType EventType
        {
            get { return _eventType; }
            // The ordinal is sent, so the order of the MidiEventType members defines the integers
            // the native side sees.
            set { ModInvoke(NativeCode.ObvolioCoreSetCCBankEventType, (int)(_eventType = value)); }
        }
        private MidiEventType _eventType = MidiEventType.BankSelectProgramChange;


        [JsonAttribute("eventController")]
        public int EventController
        {
            get { return _eventController; }
            set { ModInvoke(NativeCode.ObvolioCoreSetCCBankEventController, _eventController = value); }
        }
        private int _eventController;

        /// <summary>
        /// Throws ArgumentException for any value outside the eight members, such as an
        /// out-of-range int cast to MidiEventType. Description calls this method, so such a value
        /// makes Description throw.
        /// </summary>
        public static string EventTypeToString(MidiEventType type)
        {
            switch (type)
            {
                case MidiEventType.BankSelectProgramChange:
                    return Translation.T("Bank Select/Program Change");
                case MidiEventType.ProgramChange:
                    return Translation.T("Program Change");
                case MidiEventType.BankSelect:
                    return Translation.T("Bank Select");
                case MidiEventType.Controller:
                    return Translation.T("Controller");
                case MidiEventType.RPNCoarse:
                    return Translation.T("RPN Coarse");
                case MidiEventType.RPNFine:
                    return Translation.T("RPN Fine");
                case MidiEventType.NRPNCoarse:
                    return Translation.T("NRPN Coarse");
                case MidiEventType.NRPNFine:
                    return Translation.T("NRPN Fine");
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Splits the event types into two groups. The three bank and program types need no
        /// controller number, while Controller and the four RPN and NRPN types do. Unknown values
        /// throw, as in EventTypeToString.
        /// </summary>
        public static bool DoesEventTypeUseController(MidiEventType type)
        {
            switch (type)
            {
                case MidiEventType.BankSelectProgramChange:
                case MidiEventType.ProgramChange:
                case MidiEventType.BankSelect:
                    return false;

                case MidiEventType.Controller:
                case MidiEventType.RPNCoarse:
                case MidiEventType.RPNFine:
                case MidiEventType.NRPNCoarse:
                case MidiEventType.NRPNFine:
                    return true;

                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Example: bank A controllers "20-27" with base 8 and multiplier 2, no bank B, EventType
        /// Controller and EventController 7 gives "Button bank A:[20-27]+8*2 as Controller 7 on "
        /// followed by the channel text.
        /// </summary>
        public override string Description
        {
            get
            {
                // Either bank on its own is enough to count as initialized; a bank with empty text
                // is left out of the result.
                if (_channelMask == 0 || (string.IsNullOrEmpty(BankAControllers) && 	string.IsNullOrEmpty(BankBControllers)) )
                    return Translation.T("Uninitialized Button Bank");
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(Translation.T("Button bank"));

                    if (!string.IsNullOrEmpty(BankAControllers))
                    {
                        sb.Append(Translation.T(" A:"));
                        if (_bankABase==0)
                        {
                            sb.AppendFormat("[{0}]", BankAControllers);
                        }
                        else
                        {
                            sb.AppendFormat("[{0}]+{1}", BankAControllers, _bankABase);
                        }
                        if (_bankAMultiplier != 1)
                        {
                            sb.AppendFormat("*{0}", _bankAMultiplier);
                        }
                    }

                    if (!string.IsNullOrEmpty(BankBControllers))
                    {
                        sb.Append(Translation.T(" B:"));
                        if (_bankBBase == 0)
                        {
                            sb.AppendFormat("[{0}]", BankBControllers);
                        }
                        else
                        {
                            sb.AppendFormat("[{0}]+{1}", BankBControllers, _bankBBase);
                        }
                        if (_bankBMultiplier != 1)
                        {
                            sb.AppendFormat("*{0}", _bankBMultiplier);
                        }
                    }

                    sb.Append(Translation.T(" as "));
                    sb.Append(EventTypeToString(_eventType));

                    // The controller number is appended only for the five controller-based types,
                    // so the -1 default never shows for bank and program types.
                    if (DoesEventTypeUseController(_eventType))
                    {
                        sb.AppendFormat(" {0}", _eventController);
                    }

                    sb.AppendFormat(Translation.T(" on {0}"), FormatChannelMask(_channelMask));

                    return sb.ToString();
                }
            }
        }
    }

    // HUI Item
    public class MidiFilterItemHuiSwitchDecoder : MidiFilterItem
    {
        /// <summary>
        /// Defaults to mask 1, a single channel bit, and TargetChannel 1. Description shows that as
        /// base channel 2 because it adds one.
        /// </summary>
        public MidiFilterItemHuiSwitchDecoder()
            : base(MidiFilterItemType.HuiSwitchDecoder)
        {
            ChannelMask = 1;
            TargetChannel = 1;
        }

        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get { return _channelMask; }
            set { ModInvoke(NativeCode.ObvolioCoreSetChannelMask, _channelMask = value); }
        }
        private uint _channelMask;

        [JsonAttribute("targetChannel")]
        public int TargetChannel
        {
            get { return _targetChannel; }
            set { ModInvoke(NativeCode.ObvolioCoreSetEventMask, _targetChannel = value); }
        }
        private int _targetChannel;

        public override string Description
        {
            get
            {
                // Only the mask decides the uninitialized state. The target channel is printed one
                // higher than stored.
                if (_channelMask == 0)
                    return Translation.T("Uninitialized HUI Switch Decoder");
                else
                    return string.Format(Translation.T("HUI Switch Decoder from {0} to base channel {1}"), FormatChannelMask(_channelMask), _targetChannel+1);
            }
        }
    }

    // Program Map
    public class MidiFilterItemProgramMap : MidiFilterItem
    {
        /// <summary>
        /// The target program defaults to 0, which is a remap rather than a suppression; only a
        /// negative target makes Description read as suppression.
        /// </summary>
        public MidiFilterItemProgramMap()
            : base(MidiFilterItemType.ProgramMap)
        {
            ChannelMask = 1;
            SourceProgram = 0;
            TargetProgram = 0;
        }

        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get { return _channelMask; }
            set { ModInvoke(NativeCode.ObvolioCoreSetChannelMask, _channelMask = value); }
        }
        private uint _channelMask;

        // JSON: "sourceProgram": <int 0-128>
        [JsonAttribute("sourceProgram")]
        public int SourceProgram
        {
            get { return _sourceProgram; }
            // Sent with an InvokeID value cast to int rather than a NativeCode constant.
            set { ModInvoke((int)InvokeID.SourceProgram, _sourceProgram = value); }
        }
        private int _sourceProgram;

        // JSON: "targetProgram": <int -1|0-127>
        [JsonAttribute("targetProgram")]
        public int TargetProgram
        {
            get { return _targetProgram; }
            set { ModInvoke(NativeCode.ObvolioCoreSetProgramMapTargetProgram, _targetProgram = value); }
        }
        private int _targetProgram;

        // JSON: "targetChannel": <int -1|0-15> (-1 = same as source)
        [JsonAttribute("targetChannel")]
        public int TargetChannel
        {
            get { return _targetChannel; }
            set { ModInvoke(NativeCode.ObvolioCoreSetChannel, _targetChannel = value); }
        }
        /// <summary>
        /// Starts at -1, the same-channel case in Description. The constructor does not assign it.
        /// </summary>
        private int _targetChannel = -1;

        public override string Description
        {
            get
            {
                // Checks run in order: zero mask, negative target program (suppression), target
                // channel -1 (remap on the same channels), then remap to another channel. The
                // third branch prints ProgramNumber.BaseProgram + _targetProgram instead of
                // ProgramNumber.Format. The last branch turns the target channel into a one-bit
                // mask for FormatChannelMask, e.g. channel 3 becomes 1u << 3 = 8.
                if (_channelMask == 0)
                    return Translation.T("Uninitialized Program Map");
                else if (_targetProgram < 0)
                    return string.Format(Translation.T("Suppress program {0} on {1}"), ProgramNumber.Format(_sourceProgram), FormatChannelMask(ChannelMask));
                else if (_targetChannel == -1)
                    return string.Format(Translation.T("Re-map program {0} to {1} on {2}"), ProgramNumber.Format(_sourceProgram), ProgramNumber.BaseProgram + _targetProgram, FormatChannelMask(ChannelMask));
                else
                    return string.Format(Translation.T("Re-map program {0} on {1} to {2} on {3}"), ProgramNumber.Format(_sourceProgram), FormatChannelMask(ChannelMask), ProgramNumber.Format(_targetProgram), FormatChannelMask(1u<<_targetChannel));
            }
        }
    }


    // Sostenuto Pedal
    public class MidiFilterItemSostenuto : MidiFilterItem
    {
        public MidiFilterItemSostenuto()
            : base(MidiFilterItemType.Sostenuto)
        {
            // The channel mask is the only setting; Description has nothing else to report.
            ChannelMask = MidiEvent.ChannelAll;
        }

        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get { return _channelMask; }
            set { ModInvoke(NativeCode.ObvolioCoreSetChannelMask, _channelMask = value); }
        }
        private uint _channelMask;

        public override string Description
        {
            get
            {
                if (_channelMask == 0)
                    return Translation.T("Uninitialized Sostenuto ");
                else
                    return string.Format(Translation.T("Sostenuto on {0}"), FormatChannelMask(_channelMask));
            }
        }
    }

    // Sysex encoder
    public class MidiFilterItemSysexEncoder : MidiFilterItem
    {
        /// <summary>
        /// Only the channel mask is sent on construction. The pattern stays null, so Description
        /// reports the item as uninitialized until SysexPattern is set.
        /// </summary>
        public MidiFilterItemSysexEncoder()
            : base(MidiFilterItemType.SysexEncoder)
        {
            ChannelMask = MidiEvent.ChannelAll;
        }

        [JsonAttribute("sysexPattern")]
        public string SysexPattern
        {
            get
            {
                return _sysexPattern == null ? null : _sysexPattern.Pattern;
            }
            // Each assignment builds a fresh SysexPattern and CoreSysexPattern rather than
            // changing the old ones. The names cc, val and ch are registered as variables 1, 2 and
            // 3 before the pattern text is assigned, so the text can use them. The native side
            // receives the wrapper's Handle.
            set
            {
                _sysexPattern = new SysexPattern();
                _sysexPattern.RegisterVariable("cc", 1);
                _sysexPattern.RegisterVariable("val", 2);
                _sysexPattern.RegisterVariable("ch", 3);
                _sysexPattern.Pattern = value;

                _coreSysexPattern = new CoreSysexPattern(_sysexPattern);
                ModInvoke(NativeCode.ObvolioCoreSetSysexPattern, _coreSysexPattern.Handle);
            }
        }
        SysexPattern _sysexPattern = null;
        CoreSysexPattern _coreSysexPattern = null;

        /// <summary>
        /// Null until a pattern has been set. After that it is whatever error message the parsed
        /// pattern reports; Description treats any non-null value as an error.
        /// </summary>
        public string SysexPatternError
        {
            get
            {
                return _sysexPattern == null ? null : _sysexPattern.ErrorMessage;
            }
        }



        [JsonAttribute("channelMask")]
        public uint ChannelMask
        {
            get { return _channelMask; }
            set { ModInvoke(NativeCode.ObvolioCoreSetChannelMask, _channelMask = value); }
        }
        /// <summary>
        /// The default is set on the field and is also assigned through the property in the
        /// constructor, so the native side is told about it.
        /// </summary>
        private uint _channelMask = MidiEvent.ChannelAll;

        [JsonAttribute("controllerKind")]
        public ControllerKind ControllerKind
        {
            get { return _controllerKind; }
            // The ordinal of ControllerKind is sent with the encoder's controller-kind code.
            set { ModInvoke(NativeCode.ObvolioCoreSetControllerKind, (int)(_controllerKind = value)); }
        }
        ControllerKind _controllerKind;

        [JsonAttribute("controller")]
        public int Controller
        {
            get { return _controller; }
            set { ModInvoke(NativeCode.ObvolioCoreSetController, _controller = value); }
        }
        /// <summary>
        /// Starts at -1. Like Value, it reaches the native side only once its setter runs.
        /// </summary>
        private int _controller = -1;

        [JsonAttribute("value")]
        public int Value
        {
            get { return _value; }
            set { ModInvoke(NativeCode.ObvolioCoreSetCCToSysexValue, _value = value); }
        }
        private int _value = -1;

        [JsonAttribute("suppress")]
        public bool Suppress
        {
            get
            {
                return _suppress;
            }
            set
            {
                // The native flag gets the inverse of the property: Suppress true sends false and
                // Suppress false sends true. The field keeps the value as given.
                _suppress = value;
                ModInvoke(NativeCode.ObvolioCoreSetFlag, !value);
            }
        }
        bool _suppress = true;



        public override string Description
        {
            get
            {
                // Needs both a nonzero mask and a pattern. A pattern with errors still counts as
                // initialized and is shown with an "[ERR] " prefix.
                if (_channelMask == 0 || SysexPattern == null)
                {
                    return Translation.T("Uninitialized sys-ex Encoder ");
                }
                else
                {
                    return string.Format(Translation.T("Encode to sys-ex: {0}{1}"), SysexPatternError != null ? "[ERR] " : "", SysexPattern);
                }
            }
        }
    }

    // Sysex decoer
    public class MidiFilterItemSysexDecoder : MidiFilterItem
    {
        /// <summary>
        /// This constructor assigns no properties, so every field keeps its initializer until its
        /// property is set.
        /// </summary>
        public MidiFilterItemSysexDecoder()
            : base(MidiFilterItemType.SysexDecoder)
        {
        }

        [JsonAttribute("sysexPattern")]
        public string SysexPattern
        {
            get
            {
                return _sysexPattern == null ? null : _sysexPattern.Pattern;
            }
            // Built the same way as the encoder's pattern: a fresh pattern with cc, val and ch
            // registered as 1, 2 and 3, wrapped, and its handle sent.
            set
            {
                _sysexPattern = new SysexPattern();
                _sysexPattern.RegisterVariable("cc", 1);
                _sysexPattern.RegisterVariable("val", 2);
                _sysexPattern.RegisterVariable("ch", 3);
                _sysexPattern.Pattern = value;

                _coreSysexPattern = new CoreSysexPattern(_sysexPattern);
                ModInvoke(NativeCode.ObvolioCoreSetSysexPattern, _coreSysexPattern.Handle);
            }
        }
        SysexPattern _sysexPattern = null;
        CoreSysexPattern _coreSysexPattern = null;

        public string SysexPatternError
        {
            get
            {
                return _sysexPattern == null ? null : _sysexPattern.ErrorMessage;
            }
        }

        [JsonAttribute("channel")]
        public int Channel
        {
            get { return _channel; }
            set { ModInvoke(NativeCode.ObvolioCoreSetChannel, _channel = value); }
        }
        private int _channel = -1;

        [JsonAttribute("controllerKind")]
        public ControllerKind ControllerKind
        {
            get { return _controllerKind; }
            // Sent with the decode-target controller-kind code, not the code the encoder uses for
            // its ControllerKind.
            set { ModInvoke(NativeCode.ObvolioCoreSetDecodeTargetControllerKind, (int)(_controllerKind = value)); }
        }
        ControllerKind _controllerKind;

        [JsonAttribute("controller")]
        public int Controller
        {
            get { return _controller; }
            set { ModInvoke(NativeCode.ObvolioCoreSetController, _controller = value); }
        }
        private int _controller = 0;

        [JsonAttribute("value")]
        public int Value
        {
            get { return _value; }
            set { ModInvoke(NativeCode.ObvolioCoreSetCCToSysexValue, _value = value); }
        }
        private int _value= 0;

        [JsonAttribute("suppress")]
        public bool Suppress
        {
            get
            {
                return _suppress;
            }
            set
            {
                _suppress = value;
                // As in the encoder, the native flag receives the inverse of Suppress.
                ModInvoke(NativeCode.ObvolioCoreSetFlag, !value);
            }
        }
        bool _suppress = true;



        public override string Description
        {
            get
            {
                // Only the pattern decides the uninitialized state here, since this item has no
                // channel mask.
                if (SysexPattern == null)
                {
                    return Translation.T("Uninitialized sys-ex decoder ");
                }
                else
                {
                    return string.Format(Translation.T("Decode from sys-ex: {0}{1}"), SysexPatternError != null
                        ? "[ERR] " : "", SysexPattern);
                }
            }
        }
    }


    // Sys Ex patcher
    public class MidiFilterItemSysexPatcher : MidiFilterItem
    {
        public MidiFilterItemSysexPatcher()
            : base(MidiFilterItemType.SysexPatcher)
        {
        }

        /// <summary>
        /// Rebuilds both patterns together so their variables share register numbers. The
        /// ProvideVariable callback is attached only to the decode pattern. Each name it is asked
        /// for is registered in both patterns under the next free number, starting at 1. Example: a
        /// decode pattern asking for a, then b, gives a = 1 and b = 2 in both patterns, and
        /// nextRegister ends at 3.
        /// </summary>
        private void SetPatterns(string decode, string encode)
        {
            byte nextRegister = 1;
            _decodePattern = new SysexPattern();
            _encodePattern = new SysexPattern();
            _decodePattern.ProvideVariable=(varname) =>
                    {
                        _decodePattern.RegisterVariable(varname, nextRegister);
                        _encodePattern.RegisterVariable(varname, nextRegister);
                        nextRegister++;
                    };
            // The callback writes into _encodePattern, which is why both objects are created
            // before the decode text is assigned.
            _decodePattern.Pattern = decode;

            _coreDecodePattern = new CoreSysexPattern(_decodePattern);
            // The decode handle goes out before the encode pattern is parsed.
            ModInvoke((int)InvokeID.DecodePattern, _coreDecodePattern.Handle);

            // The encode pattern has no ProvideVariable callback; its shared names come from the
            // registrations made while the decode text was handled.
            _encodePattern.Pattern = encode;

            _coreEncodePattern = new CoreSysexPattern(_encodePattern);
            ModInvoke(NativeCode.ObvolioCoreSetSysexPatternEncode, _coreEncodePattern.Handle);
            // nextRegister is one past the last number handed out, e.g. 3 after two variables, or
            // 1 if none were registered.
            ModInvoke(NativeCode.ObvolioCoreSetSysexPatternRegisterCount, nextRegister);

            // Clear out the event handler
            _decodePattern.ProvideVariable = null;
        }

        [JsonAttribute("decodePattern")]
        public string DecodePattern
        {
            get
            {
                return _decodePattern == null ? null : _decodePattern.Pattern;
            }
            set
            {
                // Rebuilds both patterns and keeps the current encode text. Before EncodePattern
                // has been set, null is passed as the encode text.
                SetPatterns(value, EncodePattern);
            }
        }

        [JsonAttribute("encodePattern")]
        public string EncodePattern
        {
            get
            {
                return _encodePattern == null ? null : _encodePattern.Pattern;
            }
            set
            {
                // Rebuilds both patterns and keeps the current decode text, so register numbers
                // are handed out again from 1 each time.
                SetPatterns(DecodePattern, value);
            }
        }

        public string DecodePatternError
        {
            get
            {
                return _decodePattern == null ? null : _decodePattern.ErrorMessage;
            }
        }

        public string EncodePatternError
        {
            get
            {
                return _encodePattern == null ? null : _encodePattern.ErrorMessage;
            }
        }

        /// <summary>
        /// Decode errors take precedence; an encode error is reported only when the decode pattern
        /// has none. Empty strings count as no error.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                if (!string.IsNullOrEmpty(DecodePatternError))
                    return string.Format("Decode error: {0}", DecodePatternError);
                if (!string.IsNullOrEmpty(EncodePatternError))
                    return string.Format("Encode error: {0}", EncodePatternError);
                return null;
            }
        }

        SysexPattern _decodePattern = null;
        SysexPattern _encodePattern = null;
        CoreSysexPattern _coreDecodePattern = null;
        CoreSysexPattern _coreEncodePattern = null;

        public override string Description
        {
            get
            {
                // Uninitialized only when both patterns are null. Once either has been set, a
                // missing one prints as empty text. Here "[ERR] " is placed at the end rather than
                // as a prefix.
                if (DecodePattern == null && EncodePattern == null)
                {
                    return Translation.T("Uninitialized sys-ex Patcher ");
                }
                else
                {
                    return string.Format(Translation.T("Patch sys-ex: {0} -> {1} {2}"), DecodePattern, EncodePattern,
                        ErrorMessage != null ? "[ERR] " : "");
                }
            }
        }
    }

}
