/*
 * Declares the shared vocabulary that managed code uses with a native audio and MIDI engine:
 * callback delegate shapes, value structs, enums, constants and a few interfaces, with no methods
 * of its own. Delegates and struct fields that carry strings use MarshalAs, so text crosses the
 * boundary as pointers to UTF-16 text. The structs rely on C#'s default sequential layout, or an
 * explicit Pack, so field order is the native field order. Several enums define many alias names
 * on a few underlying values, so code that switches on, compares or prints them sees only the
 * number, never which alias was written.
 */
using Obvolio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Obvolio.Core
{
    /// <summary>
    /// String parameters are marshalled as UTF-16 to match the native engine's wide strings.
    /// </summary>
    public delegate void ActionBlobStr(int length, IntPtr ptr, [MarshalAs(UnmanagedType.LPWStr)] string strB);
    /// <summary>
    /// Each delegate here only fixes a parameter list, and the type words in its name give the
    /// parameters in order: ActionIntDouble receives an int index then a double, and
    /// ActionLongDouble widens the index to long.
    /// </summary>
    public delegate void ActionInt(int value);
    public delegate void ActionIntDouble(int index, double value);
    public delegate void ActionIntFloat(int index, float value);
    public delegate void ActionIntPtr(IntPtr ptr);
    public delegate void ActionLongDouble(long index, double value);
    public delegate void ActionStr([MarshalAs(UnmanagedType.LPWStr)] string str);
    public delegate void ActionStrStr([MarshalAs(UnmanagedType.LPWStr)] string strA, [MarshalAs(UnmanagedType.LPWStr)] string strB);
    /// <summary>
    /// The three VST info callbacks take their struct by value, so a handler gets its own copy and
    /// changes to it go nowhere.
    /// </summary>
    public delegate void ActionVst2Info(VST2INFO info);
    public delegate void ActionVst2ShellInfo(VST2SHELLINFO info);
    public delegate void ActionVst3Info(VST3INFO info);
    /// <summary>
    /// The integer values are exchanged with the native engine, so members must not be reordered.
    /// </summary>
    public enum AudioDriverType : int
    {
        /// <summary>
        /// Null is value 0, so a zero-initialized or default AudioDriverType field reads as Null
        /// rather than as a real driver.
        /// </summary>
        Null,
        OfflineRender,
        Multi,
        Asio,
        WASAPIOut,
    }

    /// <summary>
    /// With default sequential layout this is the float min followed by the float max, eight bytes
    /// in all.
    /// </summary>
    public struct AudioPeakSample
    {
        public float min;
        public float max;
    }

    /// <summary>
    /// Excluding these enums from renaming keeps their names stable for serialization.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AudioPeaksSaveMode
    {
        Disabled,
        WithAudioFile,
        InTempFolder,
    }

    public struct AudioPortInfo
    {
        /// <summary>
        /// In a struct field, LPWStr marshals the string as a pointer to UTF-16 text rather than as
        /// inline characters, so Name takes only pointer size in the native layout.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;
        public int ChannelCount;
        public SpeakerMask Speakers;
        public int BaseChannelIndex;
    }


    /// <summary>
    /// None is 0, the value of any unset field of this type.
    /// </summary>
    public enum AudioSourceKind
    {
        None,
        Wet,
        Dry,
    }

    /// <summary>
    /// Only the first eleven members get distinct values, None 0 through UseSourceValue 10. Every
    /// later name is an alias that resolves to one of them, sometimes through a chain:
    /// ButtonToTrigger = InvokeValueFromHighFive = InvokeOnOff = 6.
    /// </summary>
    public enum BindingMappingKind
    {
        None,
        Invalid,
        LatchMode,
        Invertable,
        SingleValue,
        OnOffValue,
        InvokeOnOff,
        Mapping,
        EncodedMapping,
        EncodedIndex,
        UseSourceValue,

        /// <summary>
        /// This group renames the base kinds by the behaviour they select. The later control groups
        /// are written in terms of these names, so changing one here changes every control alias
        /// that refers to it.
        /// </summary>
        NotSupported = Invalid,
        InvokeValueFromHighPressed = LatchMode,
        ToggleSwitch = Invertable,
        InvokeValueFromSequence = SingleValue,
        InvokeValueFromLowFive = OnOffValue,
        InvokeValueFromHighFive = InvokeOnOff,
        InvokeValueFromHighOneAndMapRange = Mapping,
        ApplyRelativeControllerDelta = EncodedMapping,
        ToggleSwitchPosNeg = EncodedIndex,

        /// <summary>
        /// Each per-control group names a control type and a target, and the same target can
        /// resolve differently per control: Advance is 6 for a button, 7 for a pedal, 3 for a knob
        /// and 9 for an encoder. Not every control and target pair has a name.
        /// </summary>
        ButtonToTrigger = InvokeValueFromHighFive,
        ButtonToToggle = InvokeValueFromLowFive,
        ButtonToState = ToggleSwitch,
        ButtonToCarry = UseSourceValue,
        ButtonToSelect = InvokeValueFromSequence,
        ButtonToSelectState = InvokeValueFromLowFive,
        ButtonToAdvance = InvokeValueFromHighFive,
        ButtonToTranspose = InvokeValueFromSequence,
        ButtonToTransposeState = InvokeValueFromLowFive,
        ButtonToBPM = InvokeValueFromSequence,
        ButtonToBPMState = InvokeValueFromLowFive,
        ButtonToSlotMute = InvokeValueFromHighOneAndMapRange,
        ButtonToParameter = InvokeValueFromLowFive,

        PadNoteToTrigger = InvokeValueFromHighFive,
        PadNoteToCarry = UseSourceValue,
        PadNoteToSelect = InvokeValueFromSequence,
        PadNoteToAdvance = InvokeValueFromHighFive,
        PadNoteToTranspose = InvokeValueFromSequence,
        PadNoteToBPM = InvokeValueFromSequence,
        PadNoteToSlotMute = InvokeValueFromHighFive,
        PadNoteToParameter = InvokeValueFromHighOneAndMapRange,

        PedalToTrigger = InvokeValueFromHighFive,
        PedalToCarry = UseSourceValue,
        PedalToSelect = InvokeValueFromSequence,
        PedalToAdvance = InvokeValueFromHighOneAndMapRange,
        PedalToTranspose = InvokeValueFromHighOneAndMapRange,
        PedalToBPM = InvokeValueFromHighOneAndMapRange,
        PedalToSlotMute = InvokeValueFromHighOneAndMapRange,
        PedalToParameter = InvokeValueFromHighOneAndMapRange,

        /// <summary>
        /// Like ButtonToCarry and PedalToCarry, every *ToCarry name resolves to UseSourceValue
        /// (10).
        /// </summary>
        KnobToCarry = UseSourceValue,
        // The *ToSelect names fill the trigger-source row of the mapping table: a switch target
        // toggles (by latch mode), value targets step through the target sequence.
        KnobToSelect = InvokeValueFromHighPressed,
        KnobToAdvance = ToggleSwitch,
        KnobToTranspose = InvokeValueFromHighOneAndMapRange,
        KnobToBPM = InvokeValueFromHighOneAndMapRange,
        KnobToParameter = InvokeValueFromHighOneAndMapRange,

        FaderToCarry = UseSourceValue,
        FaderToSelect = InvokeValueFromSequence,
        FaderToAdvance = InvokeValueFromHighOneAndMapRange,
        FaderToTranspose = InvokeValueFromHighOneAndMapRange,
        FaderToBPM = InvokeValueFromHighOneAndMapRange,
        FaderToParameter = InvokeValueFromHighOneAndMapRange,

        RelativeToTrigger = InvokeValueFromHighFive,
        RelativeToCarry = UseSourceValue,
        RelativeToSelect = InvokeValueFromSequence,
        RelativeToAdvance = InvokeValueFromHighOneAndMapRange,
        /// <summary>
        /// RelativeToParameter and EncoderToParameter are the only control names that reach
        /// EncodedMapping (8). The other *ToParameter names reach Mapping (7), except
        /// ButtonToParameter, which reaches OnOffValue (5).
        /// </summary>
        RelativeToParameter = ApplyRelativeControllerDelta,

        EncoderToTrigger = InvokeValueFromHighFive,
        EncoderToSelect = ToggleSwitchPosNeg,
        EncoderToAdvance = ToggleSwitchPosNeg,
        EncoderToParameter = ApplyRelativeControllerDelta,
    };

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum ComparisonOperator
    {
        None,
        NotEqual,           ///< Must not equal
        Equal,              ///< Must equal 
        LessThan,           ///< Must be less than
        LessThanOrEqual,    ///< Must be less or equal too
        GreaterThan,        ///< Must be greater than
        GreaterThanOrEqual, ///< Must be greater or equal to,
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum CurveKind
    {
        /// <summary>
        /// None is -1 so the remaining curve kinds keep their zero-based native values.
        /// </summary>
        None = -1,
        ExpandCompress,
        Enhance,
        InverseExpandCompress,
        InverseEnhance,
        Select,
        InverseSelect,
        /// <summary>
        /// default(CurveKind) is 0, which is ExpandCompress (also named DefaultValue), not None, so
        /// a zeroed field reads as a real curve.
        /// </summary>
        DefaultValue = ExpandCompress,
    }

    /// <summary>
    /// The bit values are shared with the native engine; unused bits are left free for later flags.
    /// </summary>
    [Flags]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum DebugFlags : int
    {
        /// <summary>
        /// Default works out to 0x22 and PerformanceWarnings to 0x4C1E11. Testing (flags &amp;
        /// PerformanceWarnings) != 0 tells whether any of those options is on.
        /// </summary>
        None = 0,
        LogVerbose = 0x00000001,
        LogToFile = 0x00000002,
        LogAppendFile = 0x00000004,
        LogFileWriteThrough = 0x00000008,
        LogToConsole = 0x00000010,
        GenerateCrashDump = 0x00000020,
        IncludeDataSegmentsInCrashDump = 0x00000040,
        DisableSSE = 0x00000080,
        DisableSSE2 = 0x00000100,
        LogVstTimeInfo = 0x00000200,
        LogVstMidiEvents = 0x00000400,

        LogMidiInEvents = 0x00000800,
        LogMidiOutEvents = 0x00001000,
        DisableCleanShutdownCheck = 0x00002000,
        DisableAudioEngineTimeouts = 0x00004000,
        DisableDpiAware = 0x00008000,
        IgnoreAsioResetRequests = 0x00010000,
        AbortOnManagedException = 0x00020000,
        LogMidiDeviceManager = 0x00040000,
        LogBindings = 0x00080000,
        /// <summary>
        /// TraceBindings shares the LogBindings bit, so setting either sets both, and the two
        /// cannot be told apart in a stored value.
        /// </summary>
        TraceBindings = LogBindings,
        MidiInPortRecorder = 0x00400000,
        PumpingSyncContext = 0x01000000,

        /// <summary>
        /// Default turns on only file logging and crash dumps.
        /// </summary>
        Default = LogToFile | GenerateCrashDump,
        /// <summary>
        /// PerformanceWarnings groups the logging options that each add work on every audio or MIDI
        /// event.
        /// </summary>
        PerformanceWarnings = LogVerbose | LogToConsole | LogVstTimeInfo | LogVstMidiEvents | LogMidiInEvents | LogMidiOutEvents | LogMidiDeviceManager | LogBindings | MidiInPortRecorder,
    }

    public delegate void EnumHeldEventsCallback(int channel, int noteOrController, bool isController);

    public delegate void EnumerateAudioDriverChannelDelegate(int id, [MarshalAs(UnmanagedType.LPWStr)] string name);

    public delegate void EnumerateAudioDriversDelegate(AudioDriverType type, [MarshalAs(UnmanagedType.LPWStr)] string id, [MarshalAs(UnmanagedType.LPWStr)] string name);
    public delegate void ExceptionCallback(IntPtr exceptionPointers);

    public delegate bool FuncBoolStr([MarshalAs(UnmanagedType.LPWStr)] string str);

    public delegate void GetAudioPortInfo(AudioPortInfo info);

    public delegate void GetMidiPortInfo(MidiPortInfo info);

    public interface IAudioSource
    {
        IntPtr ItfHandle { get; }
        int ChannelCount { get; }
    }
    public interface IBlockable
    {
        void BlockAndNotify(Action callback);
        void BlockAndRelease();
        void CancelBlock();
    }

    public interface IMidiClockTarget
    {
        IntPtr Handle { get; }
        MidiClockGenerator Generator { get; set; }
    }

    public interface IMidiFilterAutomationTarget
    {
        IntPtr ItfHandle { get; }
        string GetParameterNameById(long id);
        IEnumerable<KeyValuePair<long, string>> GetParametersById();
    }

    public interface IMidiSource
    {
        IntPtr SetTarget(object target);
        void ClearTarget();
    }

    public interface IMidiTarget
    {
        IntPtr ItfHandle { get; }
    }

    public interface IProfileProvider : IDisposable
    {
        IReadOnlyList<Profiler.Interval> IntervalHistory { get; }
        event Action<Profiler.Interval> IntervalAvailable;
        long timeFactorNum { get; }
        long timeFactorDen { get; }
        int profilerQueueSize { get; }
    }

    public interface IProfilerProviderWithPauseControl : IProfileProvider
    {
        void Pause();
        void Resume();
        bool IsPaused { get; }
        event Action PausedChanged;
    }

    /// <summary>
    /// Has the same first two parameters as ActionBlobStr, an int length and a raw pointer, but no
    /// trailing string.
    /// </summary>
    public delegate void InteropGetByteArrayDelegate(int length, IntPtr ptr);

    public enum KnobMode
    {
        /// <summary>
        /// Unknown is -1 so that the real modes start at zero.
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Circular is 0, so default(KnobMode) is Circular, not Unknown.
        /// </summary>
        Circular,
        CircularRelative,
        Linear,
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum LatchMode : int
    {
        On,
        Off,
        Toggle,
        /// <summary>
        /// These aliases share values with On (0) and Off (1), and On is also the default. Toggle
        /// (2) has no alias.
        /// </summary>
        HighPressedLowNotPressed = On,
        LowPressedHighNotPressed = Off,
    }

    /// <summary>
    /// Values rise from Error 0 to Verbose 4, so a higher number means more detail. Debug equals
    /// Trace (3) and Notice equals Info (2), so those pairs cannot be told apart.
    /// </summary>
    public enum LogLevel : int
    {
        Error,
        Warning,
        Info,
        Trace,
        Verbose,
        Debug = Trace,
        Notice = Info,
    }

    /// <summary>
    /// The field order must match the native mapping structure that consumes it.
    /// </summary>
    public struct MIDICONTROLLERMAPPING
    {
        public BindingMappingKind MappingKind;

        public LatchMode LatchMode;
        /// <summary>
        /// Under default marshalling a bool field in a struct becomes a four-byte Win32 BOOL, so
        /// this field takes four bytes in the native layout, not one.
        /// </summary>
        public bool Inverted;

        public MidiControllerEventKind ControllerKind;
        public int Channel;
        public int Controller;
        public float SourceRangeMin;
        public float SourceRangeMax;
        public float TargetRangeMin;
        public float TargetRangeMax;
        public IntPtr Curve;

        public OutOfRangeMode OutOfRangeMode;

        /// <summary>
        /// In a zero-initialized mapping both condition operators are ComparisonOperator.None (0)
        /// and both operands are 0.
        /// </summary>
        public ComparisonOperator ConditionOp1;
        public float ConditionOperand1;

        public ComparisonOperator ConditionOp2;
        public float ConditionOperand2;
    }

    /// <summary>
    /// Pack 1 removes padding, so cbData follows the four status and data bytes directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MIDIEVENT
    {
        public byte b1;
        public byte b2;
        public byte b3;
        public byte b4;
        public uint cbData;
        /// <summary>
        /// With Pack = 1, pData starts at offset 8. timeStamp then lands at 16 in a 64-bit process
        /// or at 12 in a 32-bit one, for a total size of 20 or 16 bytes.
        /// </summary>
        public IntPtr pData;
        public uint timeStamp;

    }

    public struct MediaRenderInfo
    {
        public long opaquePositionLeft;
        public long opaquePositionRight;
        public int samplesPerPixel;
        public int channelOrTrack;
        public int pixels;
        /// <summary>
        /// ptr is a bare IntPtr and the struct has no Dispose or finalizer, so copying the struct
        /// copies only the address.
        /// </summary>
        public IntPtr ptr;
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum MidiClockSensitivity : int
    {
        Sensitive,
        Balanced,
        Stable,
        /// <summary>
        /// Normal is an alias of Balanced (1), and Sensitive (0) is the default value.
        /// </summary>
        Normal = Balanced,
    }

    public static class MidiController
    {
        /// <summary>
        /// These are standard MIDI control change numbers. Each LSB controller is its MSB partner
        /// plus 32, so Bank Select uses 0 and 32 and Data Entry uses 6 and 38.
        /// </summary>
        public const byte BankSelectMSB = 0;
        public const byte DataEntryMSB = 6;
        public const byte BankSelectLSB = 32;
        public const byte DataEntryLSB = 38;
        public const byte DamperPedal = 64;
        public const byte Portamento = 65;
        public const byte SostenutoPedal = 66;
        public const byte SoftPedal = 67;
        /// <summary>
        /// For the parameter-number controllers the LSB number is the lower one: NRPN uses 98 for
        /// LSB and 99 for MSB, and RPN uses 100 and 101.
        /// </summary>
        public const byte NrpnLsb = 98;
        public const byte NrpnMsb = 99;
        public const byte RpnLsb = 100;
        public const byte RpnMsb = 101;

        /// <summary>
        /// Numbers 120 to 127 are the MIDI channel mode messages, which are sent as control changes
        /// but act on the channel as a whole.
        /// </summary>
        public const byte AllSoundsOff = 120;
        public const byte ResetAllControllers = 121;
        public const byte LocalControl = 122;
        public const byte AllNotesOff = 123;
        public const byte OmniModeOff = 124;
        public const byte OmniModeOn = 125;
        public const byte PolyMode = 126;
        public const byte PolyModeOn = 127;
    }

    public delegate void MidiControllerCallback(MidiControllerEvent midiEvent);

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum MidiControllerEventKind
    {
        /// <summary>
        /// None through MasterBalance count up from 0 to 18, so the explicit MmcBase of 0x13 (19)
        /// follows straight after them. The MMC commands then run from MmcStop 0x14 to MmcChase
        /// 0x1E.
        /// </summary>
        None,
        Note,
        Controller,
        ProgramChange,
        PitchBend,
        ChannelPressure,
        NoteOff,
        NoteSwitch,
        ControllerButton,
        ControllerNonEdgeButton,
        ControllerSwitch,
        FineController,
        BankedProgramChange,
        RpnCoarse,
        RpnFine,
        NRpnCoarse,
        NRpnFine,
        MasterVolume,
        MasterBalance,

        /// <summary>
        /// MMC commands start at a fixed value so that each one's offset from MmcBase is its
        /// command number: MmcStop = 0x14 is offset 1.
        /// </summary>
        MmcBase = 0x13,
        MmcStop,
        MmcPlay,
        MmcDeferredPlay,
        MmcFastForward,
        MmcRewind,
        MmcRecordPunchIn,
        MmcRecordPunchOut,
        MmcRecordReady,
        MmcPause,
        MmcEject,
        MmcChase,

        /// <summary>
        /// The explicit values pin these groups to native codes regardless of the members listed
        /// before them.
        /// </summary>
        MmcReset = 0x22,
        /// <summary>
        /// After MmcChase at 0x1E, the values 0x1F to 0x21 have no name. ExecuteExternal is 0x23
        /// and SysEx follows at 0x24.
        /// </summary>
        ExecuteExternal = 0x23,
        SysEx,

        /// <summary>
        /// TransportPlay's explicit 0x25 equals what implicit numbering after SysEx would give, and
        /// from it the count continues up to NRPN at 0x30.
        /// </summary>
        TransportPlay = 0x25,
        TransportStop,
        TransportPause,
        SongSelect,

        ClockStart,
        ClockContinue,
        ClockStop,

        KeyAftertouch,
        PerNoteController,
        /// <summary>
        /// ControlChange7 (0x2E), RPN (0x2F) and NRPN (0x30) are values separate from Controller
        /// (2), RpnCoarse (13) and NRpnCoarse (15), so code that matches one does not match the
        /// other.
        /// </summary>
        ControlChange7,
        RPN,
        NRPN,

        /// <summary>
        /// Every name from here on is an alias of an earlier member. NoteOn equals Note (1), while
        /// NoteOff keeps its own value (6).
        /// </summary>
        CC = Controller,
        ControlChange = Controller,
        ControlChange14 = FineController,
        ControlButton = ControllerButton,
        ControlSwitch = ControllerSwitch,
        ControlToggle = ControllerNonEdgeButton,
        NoteOn = Note,
        Program = ProgramChange,
        RPNCoarse = RpnCoarse,
        RPNFine = RpnFine,
        NRPNCoarse = NRpnCoarse,
        NRPNFine = NRpnFine,
        SysexExpression = SysEx,
        External = ExecuteExternal,
        Play = TransportPlay,
        Stop = TransportStop,
        Pause = TransportPause,
        FineControlChange = FineController,
        BankedProgram = BankedProgramChange,
        RegisteredParameterCoarse = RpnCoarse,
        RegisteredParameterFine = RpnFine,
        NonRegisteredParameterCoarse = NRpnCoarse,
        NonRegisteredParameterFine = NRpnFine,
    }

    public delegate void MidiDataCallback(MIDIEVENT midiData);

    /// <summary>
    /// Channel messages use the status high nibble, with the channel in the low nibble; system
    /// messages use the full byte.
    /// </summary>
    public enum MidiEventKind : byte
    {
        /// <summary>
        /// A channel status byte is matched by masking: 0x93 &amp; 0xF0 = 0x90, which is NoteOn on
        /// channel index 3. Masking only works below 0xF0, because every system byte masks to 0xF0
        /// (SysEx).
        /// </summary>
        NoteOff = 0x80,
        NoteOn = 0x90,
        AfterTouch = 0xA0,
        Controller = 0xB0,
        ProgramChange = 0xC0,
        ChannelPressure = 0xD0,
        PitchBend = 0xE0,
        SysEx = 0xF0,

        MtcQuarterFrame = 0xF1,
        SongPosition = 0xF2,
        SongSelect = 0xF3,
        TuneRequest = 0xF6,
        SysExCont = 0xF7,
        Clock = 0xF8,
        Tick = 0xF9,
        ClockStart = 0xFA,
        ClockContinue = 0xFB,
        ClockStop = 0xFC,
        Meta = 0xFF,

        /// <summary>
        /// ActiveSense is listed after Meta but its value of 0xFE is below Meta's 0xFF.
        /// </summary>
        ActiveSense = 0xFE,
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum MidiFilterItemType
    {
        /// <summary>
        /// Values follow declaration order from CCMap 0 to NoteMap 26, so inserting or reordering a
        /// member shifts every value after it.
        /// </summary>
        CCMap,
        VelocityCurve,
        ChannelMap,
        Transpose,
        ParameterAutomation,
        NoteAsController,
        CCToNote,
        Split,
        ChannelSelect,
        SuppressEvents,
        ButtonBank,
        KeyRange,
        VelocityGate,
        PitchedVelocityRamp,
        CCLatch,
        CCToProgramMap,
        AfterTouchToController,
        HuiSwitchDecoder,
        ProgramMap,
        Sostenuto,
        SysexEncoder,
        SysexDecoder,
        KeyRangeToNote,
        StickyNote,
        SysexPatcher,
        VoiceAllocator,
        NoteMap,
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum MidiHookRoutingMode
    {
        /// <summary>
        /// Continue is 0 and so the default. Exclusive and HookAndDiscard both equal Suppress (1),
        /// and HighPriority equals Blocking (2).
        /// </summary>
        Continue,
        Suppress,
        Blocking,
        Exclusive = Suppress,
        HookAndDiscard = Suppress,
        HighPriority = Blocking,
    }

    public struct MidiPortInfo
    {
        /// <summary>
        /// As in AudioPortInfo, Name is marshalled as a pointer to UTF-16 text. GetMidiPortInfo
        /// hands the struct over by value.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;
    };

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum MidiRecorderTimeFormat
    {
        RealtimeSmpte,
        RealtimeCompatible,
        MusicalRelative,
        MusicalAbsolute,
    }

    public struct MidiRenderEvent
    {
        public uint startPosition;
        public uint endPosition;
        public int pitch;
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum MultiProcessorMode
    {
        /// <summary>
        /// SafeMode is 0 and so the default value.
        /// </summary>
        SafeMode,
        Aggressive,
    }
}
