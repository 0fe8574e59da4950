/*
 * Base class for every MIDI filter item, each of which wraps a native object built from
 * ObjectID.MidiFilterItem and the item type passed to the constructor. Property setters in
 * subclasses call ModInvoke, which sends one InvokeID and its value to the native object through
 * Invoke and then tells the owning MidiFilter, if there is one, that something changed. For JSON,
 * OnJsonWriting writes a "type" key holding the enum name, and the factory added by RegisterJson
 * reads that key back and uses TypeFromEnum to create the matching subclass. When the item is
 * connected as a MIDI source, SetTarget asks the native object for a handle, and the owner is
 * passed to the native side as well.
 */
using Obvolio.Utils;
using System;
using System.IO;
using System.Text;
using Topten.JsonKit;
using static Obvolio.Translation;

namespace Obvolio.Core
{
    /// <summary>
    /// Base class for MIDI processing elements stored in MIDI filters
    /// </summary>
    public abstract class MidiFilterItem : InteropObject, IJsonWriting, IMidiSource
    {
        /// <summary>
        /// Each number is the id that Invoke sends to the native object, so the native object must
        /// expect the same number for the same setting. Renumbering or reordering these values
        /// sends data to the wrong native setting.
        /// </summary>
        protected enum InvokeID
        {
            Enabled                     = 0,
            /// <summary>
            /// SetTarget sends this id to get the native handle that represents this item as a MIDI
            /// source.
            /// </summary>
            AsIMidiSource               = 1,
            /// <summary>
            /// The Owner setter sends this id along with the owner's handle.
            /// </summary>
            SetOwner                    = 2,
            ChannelMask                 = 3,
            SourceController            = 4,
            TargetController            = 5,
            NewChannel                  = 6,
            Duplicate                   = 7,
            SourceValueMin              = 8,
            SourceValueMax              = 9,
            TargetValueMin              = 10,
            TargetValueMax              = 11,
            TargetValues                = 12,
            EdgeTriggered               = 13,
            SelectProgramCC             = 14,
            NextProgramCC               = 15,
            PreviousProgramCC           = 16,
            SourceMin                   = 17,
            SourceMax                   = 18,
            ParamId                     = 19,
            ParamMin                    = 20,
            ParamMax                    = 21,
            InputMin                    = 22,
            InputMax                    = 23,
            OutputMin                   = 24,
            OutputMax                   = 25,
            Curve                       = 26,
            Mode                        = 27,
            GetCurve                    = 28,
            SourceChannels              = 29,
            TargetChannels              = 30,
            KeyRangeMin                 = 31,
            KeyRangeMax                 = 32,
            Transpose                   = 33,
            SplitPoint                  = 34,
            LowerChannel                = 35,
            UpperChannel                = 36,
            UpperTranspose              = 37,
            LowerTranspose              = 38,
            NotesOnly                   = 39,
            KeyRangeLow                 = 40,
            KeyRangeHigh                = 41,
            SuppressOutOfRangeNotes     = 42,
            PassthroughOriginalEvent    = 43,
            VelocityMin                 = 44,
            VelocityMax                 = 45,
            VelocityDelta               = 46,
            VelocityScaleMin            = 47,
            VelocityScaleMax            = 48,
            AdjustNotesAbove            = 49,
            AdjustNotesBelow            = 50,
            ModifierController          = 51,
            NoteMin                     = 52,
            NoteMax                     = 53,
            TargetChannel               = 54,
            MinValue                    = 55,
            MaxValue                    = 56,
            EventMask                   = 57,
            Controllers                 = 58,
            Notes                       = 59,
            BankAControllers            = 60,
            GetBankAControllers         = 61,
            BankABase                   = 62,
            BankAMultiplier             = 63,
            BankBControllers            = 64,
            GetBankBControllers         = 65,
            BankBBase                   = 66,
            BankBMultiplier             = 67,
            EventType                   = 68,
            EventController             = 69,
            SourceKind                  = 70,
            SourceNote                  = 71,
            SourceControllerKind        = 72,
            TargetControllerKind        = 73,
            SetAllowControllers         = 74,
            SetAllowNotes               = 75,
            SetEventKind                = 76,
            SetEventController          = 77,
            SetSuppressMidiClockEvents  = 78,
            SourceProgram               = 79,
            TargetProgram               = 80,
            SysexPattern                = 81,
            Value                       = 82,
            TargetNote                  = 83,
            Retriggerable               = 84,
            OutOfRangeMode              = 85,
            Monophonic                  = 86,
            ReleaseNote                 = 87,
            ReleaseCC                   = 88,
            DecodePattern               = 89,
            EncodePattern               = 90,
            SetRegisterCount            = 91,
            Velocity                    = 92,
            ReleaseMode                 = 93,
            SuppressOriginalEvent       = 94,
            SetSuppressNotesMode        = 95,
            MaxPolyphony                = 96,
            MaxNoteAge                  = 97,
            NoteMapItemChanged          = 98,
            NoteMapValueChanged         = 99,
        }

        /// <summary>
        /// The ids the filter items pass by their native names; each is the InvokeID of the same
        /// setting.
        /// </summary>
        protected static class NativeCode
        {
            /// <summary>
            /// These are compile-time constants that copy InvokeID values, so they can be used in
            /// switch cases or passed wherever an int id is expected.
            /// </summary>
            public const int ObvolioCoreSetChannelMask = (int)InvokeID.ChannelMask;
            public const int ObvolioCoreSetController = (int)InvokeID.SourceController;
            public const int ObvolioCoreSetTargetController = (int)InvokeID.TargetController;
            /// <summary>
            /// Some aliases map to ids whose enum names differ from their own. For example,
            /// ObvolioCoreSetFlag is 43 (PassthroughOriginalEvent), not some general flag id, so
            /// match them by value rather than by name.
            /// </summary>
            public const int ObvolioCoreSetFlag = (int)InvokeID.PassthroughOriginalEvent;
            /// <summary>
            /// ObvolioCoreSetChannel is TargetChannel (54), not NewChannel (6).
            /// </summary>
            public const int ObvolioCoreSetChannel = (int)InvokeID.TargetChannel;
            public const int ObvolioCoreSetEventMask = (int)InvokeID.EventMask;
            public const int ObvolioCoreSetControllers = (int)InvokeID.Controllers;
            public const int ObvolioCoreSetNotes = (int)InvokeID.Notes;
            public const int ObvolioCoreSetCCBankAControllers = (int)InvokeID.BankAControllers;
            public const int ObvolioCoreGetCCBankAControllers = (int)InvokeID.GetBankAControllers;
            public const int ObvolioCoreSetCCBankABase = (int)InvokeID.BankABase;
            public const int ObvolioCoreSetCCBankAMultiplier = (int)InvokeID.BankAMultiplier;
            public const int ObvolioCoreSetCCBankBControllers = (int)InvokeID.BankBControllers;
            public const int ObvolioCoreGetCCBankBControllers = (int)InvokeID.GetBankBControllers;
            public const int ObvolioCoreSetCCBankBBase = (int)InvokeID.BankBBase;
            public const int ObvolioCoreSetCCBankBMultiplier = (int)InvokeID.BankBMultiplier;
            public const int ObvolioCoreSetCCBankEventType = (int)InvokeID.EventType;
            public const int ObvolioCoreSetCCBankEventController = (int)InvokeID.EventController;
            public const int ObvolioCoreSetAfterTouchSourceKind = (int)InvokeID.SourceKind;
            public const int ObvolioCoreSetAfterTouchSourceNote = (int)InvokeID.SourceNote;
            /// <summary>
            /// The plain "SetControllerKind" alias is SourceControllerKind (72), while the decode
            /// alias below it is TargetControllerKind (73).
            /// </summary>
            public const int ObvolioCoreSetControllerKind = (int)InvokeID.SourceControllerKind;
            public const int ObvolioCoreSetDecodeTargetControllerKind = (int)InvokeID.TargetControllerKind;
            public const int ObvolioCoreSetAllowControllers = (int)InvokeID.SetAllowControllers;
            public const int ObvolioCoreSetAllowNotes = (int)InvokeID.SetAllowNotes;
            public const int ObvolioCoreSetSuppressMidiClockEvents = (int)InvokeID.SetSuppressMidiClockEvents;
            public const int ObvolioCoreSetProgramMapTargetProgram = (int)InvokeID.TargetProgram;
            public const int ObvolioCoreSetSysexPattern = (int)InvokeID.SysexPattern;
            public const int ObvolioCoreSetCCToSysexValue = (int)InvokeID.Value;
            public const int ObvolioCoreSetSysexPatternEncode = (int)InvokeID.EncodePattern;
            public const int ObvolioCoreSetSysexPatternRegisterCount = (int)InvokeID.SetRegisterCount;
            public const int ObvolioCoreSetCCToNoteVelocity = (int)InvokeID.Velocity;
            public const int ObvolioCoreSetCCToNoteReleaseMode = (int)InvokeID.ReleaseMode;
            public const int ObvolioCoreSetCCToNoteSuppressOriginalEvent = (int)InvokeID.SuppressOriginalEvent;
            public const int ObvolioCoreSetSuppressNotesMode = (int)InvokeID.SetSuppressNotesMode;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="type"></param>
        public MidiFilterItem(MidiFilterItemType type) : base(Interop.Construct(ObjectID.MidiFilterItem, (int)type))
        {
            // The base constructor has already created the native object of this type, so only the
            // managed copy of the type is kept here; JSON writing reads it later.
            _itemType = type;
            // The field starts out false, so this assignment goes through the setter to give the
            // native object and the field the same enabled state. Owner is still null here, so
            // OnModified does nothing.
            Enabled = true;
        }

        /// <summary>
        /// Gets or sets the filter that owns this filter item
        /// </summary>
        public MidiFilter Owner
        {
            get
            {
                // The value is null until the owning filter assigns it; OnModified checks for
                // this.
                return _owner;
            }
            // The setter is internal, so only code in this assembly can change ownership.
            internal set
            {
                // The managed field and the native object are both updated. Setting only the field
                // would let OnModified reach the new owner while the native object still held the
                // old one.
                _owner = value;
                Invoke((int)InvokeID.SetOwner, value.HandleSafe());
            }
        }
        /// <summary>
        /// OnModified reads this to report changes; no other state depends on it.
        /// </summary>
        MidiFilter _owner;

        /// <summary>
        /// This must run before any MidiFilterItem is read from JSON. Otherwise the reader has no
        /// way to pick a concrete subclass for the abstract base.
        /// </summary>
        internal static void RegisterJson()
        {
            Json.RegisterTypeFactory(typeof(MidiFilterItem), (reader, key) =>
            {
                // The factory returns null for every other key and acts only when the "type" key
                // is read.
                if (key == "type")
                {
                    return reader.ReadLiteral(literal =>
                    {
                        MidiFilterItemType enumValue;
                        // Enum.TryParse matches names case-sensitively and also accepts numeric
                        // strings. "Split" gives MidiFilterItemType.Split, and an unknown name
                        // raises InvalidDataException with the localized message. A number such as
                        // "999" parses, but it then fails in TypeFromEnum with ArgumentException.
                        if (!Enum.TryParse((string)literal, out enumValue))
                            throw new InvalidDataException(string.Format(T("Unknown MIDI filter item type: '{0}'"), literal));
                        // Activator.CreateInstance needs a public parameterless constructor on the
                        // subclass, such as MidiFilterItemCCMap's. That constructor builds the
                        // native object and applies the defaults before the remaining JSON keys
                        // are read.
                        return Activator.CreateInstance(TypeFromEnum(enumValue));
                    });
                }

                return null;
            });
        }

        void IJsonWriting.OnJsonWriting(IJsonWriter w)
        {
            // The key and the enum name written here are exactly what the factory in RegisterJson
            // reads back with Enum.TryParse, so loading and saving stay in step.
            w.WriteKey("type");
            w.WriteStringLiteral(_itemType.ToString());
        }

        /// <summary>
        /// Gets the actual C# type associated with the specified MidiFilterItemType enumeration 
        /// value.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Type TypeFromEnum(MidiFilterItemType type)
        {
            // There is one case for each of 27 item types. Any other value throws
            // ArgumentException, so adding a MidiFilterItemType needs a case here, or items of
            // that type cannot be created from JSON.
            switch (type)
            {
                case MidiFilterItemType.CCMap: return typeof(MidiFilterItemCCMap);
                case MidiFilterItemType.VelocityCurve: return typeof(MidiFilterItemVelocityCurve);
                case MidiFilterItemType.ChannelMap: return typeof(MidiFilterItemChannelMap);
                case MidiFilterItemType.Transpose: return typeof(MidiFilterItemTranspose);
                case MidiFilterItemType.ParameterAutomation: return typeof(MidiFilterItemParameterAutomation);
                case MidiFilterItemType.NoteAsController: return typeof(MidiFilterItemNoteAsController);
                case MidiFilterItemType.CCToNote: return typeof(MidiFilterItemCCToNote);
                case MidiFilterItemType.Split: return typeof(MidiFilterItemSplit);
                case MidiFilterItemType.ChannelSelect: return typeof(MidiFilterItemChannelSelect);
                case MidiFilterItemType.SuppressEvents: return typeof(MidiFilterItemSuppressEvents);
                case MidiFilterItemType.ButtonBank: return typeof(MidiFilterItemButtonBank);
                case MidiFilterItemType.KeyRange: return typeof(MidiFilterItemKeyRange);
                case MidiFilterItemType.VelocityGate: return typeof(MidiFilterItemVelocityGate);
                case MidiFilterItemType.PitchedVelocityRamp: return typeof(MidiFilterItemPitchedVelocityRamp);
                case MidiFilterItemType.CCLatch: return typeof(MidiFilterItemCCLatch);
                case MidiFilterItemType.CCToProgramMap: return typeof(MidiFilterItemCCToProgramMap);
                case MidiFilterItemType.AfterTouchToController: return typeof(MidiFilterItemAfterTouchToController);
                case MidiFilterItemType.HuiSwitchDecoder: return typeof(MidiFilterItemHuiSwitchDecoder);
                case MidiFilterItemType.ProgramMap: return typeof(MidiFilterItemProgramMap);
                case MidiFilterItemType.Sostenuto: return typeof(MidiFilterItemSostenuto);
                case MidiFilterItemType.SysexEncoder: return typeof(MidiFilterItemSysexEncoder);
                case MidiFilterItemType.SysexDecoder: return typeof(MidiFilterItemSysexDecoder);
                case MidiFilterItemType.KeyRangeToNote: return typeof(MidiFilterItemKeyRangeToNote);
                case MidiFilterItemType.StickyNote: return typeof(MidiFilterItemStickyNote);
                case MidiFilterItemType.SysexPatcher: return typeof(MidiFilterItemSysexPatcher);
                case MidiFilterItemType.VoiceAllocator: return typeof(MidiFilterItemVoiceAllocator);
                case MidiFilterItemType.NoteMap: return typeof(MidiFilterItemNoteMap);
            }

            // This is reached for any value not matched above, including numbers that are not
            // defined in the enum.
            throw new ArgumentException();
        }

        /// <summary>
        /// Gets the friendly name associated with the specified MidiFilterItemType enumeration value
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string NameFromEnum(MidiFilterItemType type)
        {
            // The strings go through T for translation. Like TypeFromEnum, this has no default
            // case and throws for unlisted values.
            switch (type)
            {
                case MidiFilterItemType.CCMap: return T("&Controller Map");
                case MidiFilterItemType.VelocityCurve: return T("&Velocity/Controller Curve");
                case MidiFilterItemType.ChannelMap: return T("C&hannel Map");
                case MidiFilterItemType.Transpose: return T("&Transpose");
                case MidiFilterItemType.ParameterAutomation: return T("&Parameter Automation");
                case MidiFilterItemType.NoteAsController: return T("&Note as Controller");
                case MidiFilterItemType.CCToNote: return T("Controller to Note");
                case MidiFilterItemType.Split: return T("&Keyboard Split");
                case MidiFilterItemType.ChannelSelect: return T("Chann&el Select");
                case MidiFilterItemType.SuppressEvents: return T("Supp&ress Events");
                case MidiFilterItemType.ButtonBank: return T("&Button Bank");
                case MidiFilterItemType.KeyRange: return T("Ke&y Range");
                case MidiFilterItemType.VelocityGate: return T("Velocity &Gate");
                case MidiFilterItemType.PitchedVelocityRamp: return T("Pitched Velocity Ra&mp");
                case MidiFilterItemType.CCLatch: return T("Controller &Latch");
                case MidiFilterItemType.CCToProgramMap: return T("C&ontroller to Program Map");
                case MidiFilterItemType.AfterTouchToController: return T("&After Touch to Controller Map");
                case MidiFilterItemType.HuiSwitchDecoder: return T("HUI &Switch Decoder");
                case MidiFilterItemType.ProgramMap: return T("&Program Map");
                case MidiFilterItemType.Sostenuto: return T("Sosten&uto");
                case MidiFilterItemType.SysexEncoder: return T("Sysex Encoder");
                case MidiFilterItemType.SysexDecoder: return T("Sysex Decoder");
                case MidiFilterItemType.KeyRangeToNote: return T("Key Range to Note");
                case MidiFilterItemType.StickyNote: return T("Sticky Note");
                case MidiFilterItemType.SysexPatcher: return T("Sysex Patcher");
                case MidiFilterItemType.VoiceAllocator: return T("Voice Allocator");
                case MidiFilterItemType.NoteMap: return T("Note Map");

            }

            // Reached only for values without a case above, so a new item type must be added here
            // as well as in TypeFromEnum.
            throw new ArgumentException();
        }

        /// <summary>
        /// Gets the item type
        /// </summary>
        public MidiFilterItemType ItemType
        {
            // There is no setter. The type is fixed in the constructor because the native object
            // was created for that type.
            get { return _itemType; }
        }
        MidiFilterItemType _itemType;

        /// <summary>
        /// Enable/Disable this item
        /// </summary>
        [Json("enabled")]
        public bool Enabled
        {
            get { return _enabled; }
            // The assignment expression stores the new value in the field and passes that same
            // value to ModInvoke. Because the JSON attribute is on the property, loading "enabled"
            // also goes through this setter and updates the native object.
            set { ModInvoke((int)InvokeID.Enabled, _enabled = value); }
        }
        bool _enabled;

        /// <summary>
        /// A user displayable description of this filter item
        /// </summary>
        public virtual string Description
        {
            // Subclasses override this. Items that don't override it show this placeholder text.
            get { return T("-- no description --"); }
        }

        /// <summary>
        /// Formats a MIDI channel bit mask into a user readable string
        /// </summary>
        /// <param name="mask"></param>
        /// <returns></returns>
        public static string FormatChannelMask(uint mask)
        {
            // Formatting of the mask itself is done by ChannelMask.Format. This call only supplies
            // the translated singular, plural and all-channels words.
            return ChannelMask.Format(mask,
                T("channel"),
                T("channels"),
                T("all channels"));
        }

        /// <summary>
        /// Used internally to convert the IMidiSource of a filter into a midi source handle
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        nint IMidiSource.SetTarget(object target)
        {
            // The target is kept as a managed reference until ClearTarget is called. The returned
            // value comes from the native object, not from the target.
            _midiTarget = target;
            return Invoke((int)InvokeID.AsIMidiSource);
        }

        object _midiTarget;

        /// <summary>
        /// Called by the owning filter to clear the target of this filter item
        /// </summary>
        void IMidiSource.ClearTarget()
        {
            // Only the managed reference is dropped; nothing is sent to the native object here.
            _midiTarget = null;
        }

        /// <summary>
        /// Call the base class OnModified() function
        /// </summary>
        protected void OnModified()
        {
            // With no owner, as during construction before an owner is assigned, the change is not
            // reported anywhere.
            if (Owner != null)
                Owner.OnModified();
        }

        /// <summary>
        /// Invoke a function on our unmanaged object and mark as modified
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        protected void ModInvoke(int id, int value)
        {
            // The native object is updated first and the owner is notified second, so anything
            // handling the notification sees the new native state. Each overload picks the
            // matching Invoke overload at compile time; callers cast enum values to int first.
            Invoke(id, value);
            OnModified();
        }

        /// <summary>
        /// Invoke a function on our unmanaged object and mark as modified
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        protected void ModInvoke(int id, long value)
        {
            // Used for 64-bit values such as a plugin parameter id.
            Invoke(id, value);
            OnModified();
        }

        /// <summary>
        /// Invoke a function on our unmanaged object and mark as modified
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        protected void ModInvoke(int id, uint value)
        {
            // Used for channel masks, where 65535 sets the low 16 bits.
            Invoke(id, value);
            OnModified();
        }

        /// <summary>
        /// Invoke a function on our unmanaged object and mark as modified
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        protected void ModInvoke(int id, bool value)
        {
            Invoke(id, value);
            OnModified();
        }

        /// <summary>
        /// Invoke a function on our unmanaged object and mark as modified
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        protected void ModInvoke(int id, string value)
        {
            // Used for text settings such as a latch's comma-separated target values, for example
            // "127,0".
            Invoke(id, value);
            OnModified();
        }

        /// <summary>
        /// Invoke a function on our unmanaged object and mark as modified
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        protected void ModInvoke(int id, float value)
        {
            // Used for fractional settings such as parameter minimum and maximum.
            Invoke(id, value);
            OnModified();
        }

        /// <summary>
        /// Invoke a function on our unmanaged object and mark as modified
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        protected void ModInvoke(int id, double value)
        {
            Invoke(id, value);
            OnModified();
        }

        /// <summary>
        /// Invoke a function on our unmanaged object and mark as modified
        /// </summary>
        /// <param name="id"></param>
        /// <param name="value"></param>
        protected void ModInvoke(int id, nint value)
        {
            // Used when a native handle has to be sent.
            Invoke(id, value);
            OnModified();
        }

        /// <summary>
        /// Get or set the user notes associated with this filter item
        /// </summary>
        public string UserNotes
        {
            get => _userNotes;
            // Notes exist only on the managed side and are never passed to Invoke. The setter
            // still calls OnModified so the owner learns of the change.
            set
            {
                _userNotes = value;
                OnModified();
            }
        }
        /// <summary>
        /// The JSON attribute is on the field, so loading writes the notes directly without calling
        /// OnModified. ExcludeIfNull leaves the key out of saved JSON when there are no notes.
        /// </summary>
        [Json("userNotes", ExcludeIfNull = true)]
        string _userNotes;
    }
}
