/*
 * Declares the core's shared value types: enums for object kinds, plugin, sample, speaker,
 * transport and profiling settings, plus plain structs that carry parameter, profiling, tempo and
 * plugin-description data. Many enums give a second name to an existing value, so the two names
 * compare equal and store the same integer. SpeakerMask and TimeInfoFlags are bit flags meant to
 * be combined with | and tested with &, while the other enums hold one value at a time. The
 * structs use default sequential layout, and the plugin-info structs mark their strings for
 * marshaling as UTF-16 pointers.
 */
namespace Obvolio.Core;

/// <summary>
/// Members take implicit values counting up from 0 in declaration order (CoreEngine is 0,
/// AudioLimiter 1, and so on), so inserting or reordering a member renumbers every member after it;
/// add new kinds at the end when stored or exchanged numbers must keep their meaning.
/// </summary>
public enum ObjectID
{
    CoreEngine,
    AudioLimiter,
    AudioBuffer,
    AudioMixer,
    AudioMixerChannel,
    AudioMixerEntry,
    AudioPeakReader,
    AudioRecorder,
    AudioSubDriver,
    MidiFilter,
    MidiFilterItem,
    MidiMonitor,
    MidiInjector,
    MidiRouter,
    MidiRouterEntry,
    MidiDeviceIn,
    MidiDeviceOut,
    MidiRecorder,
    MidiRecorderHook,
    MetronomeSequencer,
    MetronomeSounds,
    MidiClockListener,
    MidiClockGenerator,
    MidiControllerHook,
    MidiControllerHookEntry,
    MidiControllerHookHandler,
    AudioPlayer,
    MidiPlayer,
    BufferSyncTestDriver,
    ShellServer,
    MidiBuffer,
    MidiMuxer,
    ServerHost,
    MediaContentRenderer,
    RecorderController,
    AudioRecorderHook,
    MidiGate,
    ExecutionGroup,
    Transport,
    TransportGroup,
    Curve,
    SysexPattern,
    TempoMap,
    GenericMidiFilterAutomationTarget,
    MidiFilterAutomationRouter,
    TransportTrigger,
    MidiControllerDecoder
}

/// <summary>
/// Clip is a second name for Clamp, so both are 1; Enum.ToString on that value may return either
/// name, so display or parsing code should not depend on which one appears.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum OutOfRangeMode
{
    Discard = 0,
    Clamp = 1,
    Slide = 2,
    Pass = 3,
    Clip = Clamp
}

/// <summary>
/// Plain id/value pair; a zero-initialized entry has id 0 and value 0.0, and nothing here limits
/// either field to a range.
/// </summary>
public struct PARAMENTRY
{
    public int id;
    public double value;
}

/// <summary>
/// The two nint fields are pointer-sized, so the struct's size and field offsets differ between
/// 32-bit and 64-bit processes.
/// </summary>
public struct PROFILEEVENT
{
    public ProfileEventKind eventKind;
    public ulong timeStamp;
    public nint objectRef;
    public nint stringPtr;
}

/// <summary>
/// Values are explicit (Off 0, Normal 1, Aggressive 2), and Off is also what an uninitialized field
/// holds.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum PagingThreadMode
{
    Off = 0,
    Normal = 1,
    Aggressive = 2
}

/// <summary>
/// Unknown is 0 and so is what default(PlatformKind) yields; x86 is 1 and x64 is 2.
/// </summary>
public enum PlatformKind
{
    Unknown,
    x86,
    x64
}

/// <summary>
/// Regular categories run 0 to 11 and the two special cases are negative; every name from
/// Instrument onward is an alias with the same number, e.g. NotFound equals NotAPlugin at -1, so a
/// switch cannot list both an alias and its target as separate cases.
/// </summary>
public enum PluginCategory
{
    Unknown = 0,
    Effect = 1,
    Synth = 2,
    Analysis = 3,
    Mastering = 4,
    Spacializer = 5,
    RoomFx = 6,
    SurroundFx = 7,
    Restoration = 8,
    OfflineProcess = 9,
    Shell = 10,
    Generator = 11,
    NotAPlugin = -1,
    PresetOrBank = -2,
    Instrument = Synth,
    None = Unknown,
    Fx = Effect,
    Analyzer = Analysis,
    Spatial = Spacializer,
    Surround = SurroundFx,
    Source = Generator,
    Multi = Shell,
    NotFound = NotAPlugin
}

public enum PluginDpiMode
{
    Standard = 0,
    System = 1,
    Window = 2
}

/// <summary>
/// Vst2x is an alias, so Vst2 and Vst2x are both 0 and Vst3 is 1.
/// </summary>
public enum PluginTechnology
{
    Vst2,
    Vst3,
    Vst2x = Vst2
}

public enum PresetModel
{
    Native,
    PluginSnapshots,
    ParameterSnapshots
}

/// <summary>
/// Values run 0 to 8 in declaration order, so reordering members changes what every stored
/// PROFILEEVENT.eventKind means.
/// </summary>
public enum ProfileEventKind
{
    SetThreadId,
    SetQueueUtil,
    StartCycle,
    EndCycle,
    EnterRootRange,
    LeaveRootRange,
    EnterRange,
    LeaveRange,
    WayPoint
}

/// <summary>
/// Off is 0, so a default RecorderState reads as Off.
/// </summary>
public enum RecorderState
{
    Off,
    Armed,
    Recording
}

/// <summary>
/// Each LSB member is its MSB counterpart plus 16 (Int16MSB 0 becomes Int16LSB 16, Int32MSB24 11
/// becomes Int32LSB24 27), so bit 0x10 separates byte order for those pairs; 5 to 7 and 12 to 15
/// are unused, Int8LSB at -8 sits outside the pattern, and the default value 0 is Int16MSB.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum SampleType
{
    Int16MSB,
    Int24MSB,
    Int32MSB,
    Float32MSB,
    Float64MSB,
    Int32MSB16 = 8,
    Int32MSB18 = 9,
    Int32MSB20 = 10,
    Int32MSB24 = 11,
    Int16LSB = 16,
    Int24LSB = 17,
    Int32LSB = 18,
    Float32LSB = 19,
    Float64LSB = 20,
    Int32LSB16 = 24,
    Int32LSB18 = 25,
    Int32LSB20 = 26,
    Int32LSB24 = 27,
    Int8LSB = -8,
    S16 = Int16LSB,
    Float32 = Float32LSB
}

/// <summary>
/// Each single-speaker member is one bit in a ulong and composites OR those bits, so the set-bit
/// count equals the speaker count, e.g. arr51 = L|R|C|Lfe|Ls|Rs = 0x1+0x2+0x4+0x8+0x10+0x20 = 0x3F,
/// six bits.
/// </summary>
[System.Flags]
public enum SpeakerMask : ulong
{
    L = 0x00000001,
    R = 0x00000002,
    C = 0x00000004,
    Lfe = 0x00000008,
    Ls = 0x00000010,
    Rs = 0x00000020,
    Lc = 0x00000040,
    Rc = 0x00000080,
    /// <summary>
    /// S and Cs share bit 0x100, so a mask cannot tell them apart and arr40Cine (L|R|C|S) is the
    /// same value as L|R|C|Cs.
    /// </summary>
    S = 0x00000100,
    Cs = 0x00000100,
    Sl = 0x00000200,
    Sr = 0x00000400,
    Tm = 0x00000800,
    Tfl = 0x00001000,
    Tfc = 0x00002000,
    Tfr = 0x00004000,
    Trl = 0x00008000,
    Trc = 0x00010000,
    Trr = 0x00020000,
    Lfe2 = 0x00040000,
    M = 0x00080000,
    W = 0x00100000,
    X = 0x00200000,
    Y = 0x00400000,
    Z = 0x00800000,
    Tsl = 0x01000000,
    Tsr = 0x02000000,
    Lcs = 0x04000000,
    Rcs = 0x08000000,
    Bfl = 0x10000000,
    Bfc = 0x20000000,
    Bfr = 0x40000000,
    /// <summary>
    /// arrEmpty is 0, and HasFlag(arrEmpty) is true for every mask, so test for an empty layout
    /// with equality instead.
    /// </summary>
    arrEmpty = 0x00000000,
    /// <summary>
    /// Mono maps to M (0x80000), not to L or C.
    /// </summary>
    arrMono = M,
    arrStereo = L | R,
    arrStereoSurround = Ls | Rs,
    arrStereoCenter = Lc | Rc,
    arrStereoSide = Sl | Sr,
    arrStereoCLfe = C | Lfe,
    arr30Cine = L | R | C,
    arr30Music = L | R | S,
    arr31Cine = L | R | C | Lfe,
    arr31Music = L | R | S | Lfe,
    arr40Cine = L | R | C | S,
    arr40Music = L | R | Ls | Rs,
    arr41Cine = L | R | C | Lfe | S,
    arr41Music = L | R | Ls | Rs | Lfe,
    arr50 = L | R | C | Ls | Rs,
    arr51 = L | R | C | Ls | Rs | Lfe,
    arr60Cine = L | R | C | Ls | Rs | Cs,
    arr60Music = L | R | Ls | Rs | Sl | Sr,
    arr61Cine = L | R | C | Ls | Rs | Cs | Lfe,
    arr61Music = L | R | Ls | Rs | Sl | Sr | Lfe,
    arr70Cine = L | R | C | Ls | Rs | Lc | Rc,
    arr70Music = L | R | C | Ls | Rs | Sl | Sr,
    arr71Cine = L | R | C | Ls | Rs | Lc | Rc | Lfe,
    /// <summary>
    /// Several composites repeat another's bits: arr71CineFullFront equals arr71Cine,
    /// arr71CineSideFill equals arr71Music, arrBFormat1stOrder equals arrBFormat, arr71MPEG3D
    /// equals arr71CineFrontHigh and arr101MPEG3D equals arr101, so ToString may report either
    /// name.
    /// </summary>
    arr71CineFullFront = L | R | C | Ls | Rs | Lc | Rc | Lfe,
    arr71CineFullRear = L | R | C | Ls | Rs | Lcs | Rcs | Lfe,
    arr71Music = L | R | C | Ls | Rs | Sl | Sr | Lfe,
    arr71CineSideFill = L | R | C | Ls | Rs | Sl | Sr | Lfe,
    arr80Cine = L | R | C | Ls | Rs | Lc | Rc | Cs,
    arr80Music = L | R | C | Ls | Rs | Cs | Sl | Sr,
    arr81Cine = L | R | C | Ls | Rs | Lc | Rc | Cs | Lfe,
    arr81Music = L | R | C | Ls | Rs | Cs | Sl | Sr | Lfe,
    arrBFormat1stOrder = W | X | Y | Z,
    arrBFormat = W | X | Y | Z,
    arr80Cube = L | R | Ls | Rs | Tfl | Tfr | Trl | Trr,
    arr71CineTopCenter = arr61Cine | Tm,
    arr71CineCenterHigh = arr61Cine | Tfc,
    arr71CineFrontHigh = arr51 | Tfl | Tfr,
    arr71MPEG3D = arr71CineFrontHigh,
    arr71CineSideHigh = arr51 | Tsl | Tsr,
    arr81MPEG3D = L | R | Ls | Rs | Lfe | Tfl | Tfc | Tfr | Bfc,
    /// <summary>
    /// Later composites build on earlier ones: arr90 is arr80Cube's 8 bits plus C for 9, arr91 adds
    /// Lfe for 10, and arr122 adds Lc and Rc to arr102's 12 bits for 14.
    /// </summary>
    arr90 = arr80Cube | C,
    arr91 = arr90 | Lfe,
    arr100 = arr90 | Tm,
    arr101 = arr100 | Lfe,
    arr101MPEG3D = arr101,
    arr102 = L | R | C | Lfe | Ls | Rs | Tfl | Tfc | Tfr | Trl | Trr | Lfe2,
    arr110 = arr100 | Tfc,
    arr111 = arr110 | Lfe,
    arr122 = arr102 | Lc | Rc,
    arr130 = arr110 | Cs | Trc,
    arr131 = arr130 | Lfe,
    /// <summary>
    /// arr222 sets 24 bits, the most of any composite here.
    /// </summary>
    arr222 = L | R | C | Lfe | Ls | Rs | Lc | Rc | Cs | Sl | Sr | Tm | Tfl | Tfc | Tfr | Trl | Trc | Trr | Lfe2 | Tsl | Tsr | Bfl | Bfc | Bfr,
    /// <summary>
    /// Every name from Empty onward repeats an arr-prefixed value one to one, so both spellings are
    /// interchangeable in code and in stored numbers.
    /// </summary>
    Empty = arrEmpty,
    Mono = arrMono,
    Stereo = arrStereo,
    Stereo_LsRs = arrStereoSurround,
    Stereo_LcRc = arrStereoCenter,
    Stereo_SlSr = arrStereoSide,
    Stereo_CLfe = arrStereoCLfe,
    LRC = arr30Cine,
    LRS = arr30Music,
    LRC_Lfe = arr31Cine,
    LRS_Lfe = arr31Music,
    LRCS = arr40Cine,
    Quadro = arr40Music,
    LRCS_Lfe = arr41Cine,
    Quadro_Lfe = arr41Music,
    Cine_50 = arr50,
    Cine_51 = arr51,
    Cine_60 = arr60Cine,
    Music_60 = arr60Music,
    Cine_61 = arr61Cine,
    Music_61 = arr61Music,
    Cine_70 = arr70Cine,
    Music_70 = arr70Music,
    Cine_71 = arr71Cine,
    Cine_71_FullRear = arr71CineFullRear,
    Music_71 = arr71Music,
    Cine_80 = arr80Cine,
    Music_80 = arr80Music,
    Cine_81 = arr81Cine,
    Music_81 = arr81Music,
    BFormat = arrBFormat,
    Cube_80 = arr80Cube,
    Cine_71_CTop = arr71CineTopCenter,
    Cine_71_CHigh = arr71CineCenterHigh,
    Cine_71_FHigh = arr71CineFrontHigh,
    Cine_71_SHigh = arr71CineSideHigh,
    MPEG_81 = arr81MPEG3D,
    Ext_90 = arr90,
    Ext_91 = arr91,
    Ext_100 = arr100,
    Ext_101 = arr101,
    Ext_102 = arr102,
    Ext_110 = arr110,
    Ext_111 = arr111,
    Ext_122 = arr122,
    Ext_130 = arr130,
    Ext_131 = arr131,
    Ext_222 = arr222
}

/// <summary>
/// BestQuality is an alias of High, value 2.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum SrcQuality
{
    Fast = 0,
    Good = 1,
    High = 2,
    BestQuality = High
}

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum SuppressNotesMode
{
    NotesAndAfterTouch = 0,
    NotesOnly = 1,
    AfterTouchOnly = 2
}

/// <summary>
/// Invert equals Inverted (1) and AutoRepeat equals AutoRepeatSlow (3), not AutoRepeatFast.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum SwitchMode
{
    Normal = 0,
    Inverted = 1,
    AutoRepeatFast = 2,
    AutoRepeatSlow = 3,
    Invert = Inverted,
    AutoRepeat = AutoRepeatSlow
}

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum ThreadAffinityMode
{
    Disabled = 0,
    Preferred = 1,
    Force = 2
}

/// <summary>
/// No member is 0 and bits 0x10, 0x20 and 0x10000 through 0x80000 have no name, so a cleared value
/// formats as "0" and unnamed bits show up as a leftover number in ToString.
/// </summary>
[System.Flags]
public enum TimeInfoFlags
{
    TransportChanged = 0x00000001,
    TransportPlaying = 0x00000002,
    TransportCycleActive = 0x00000004,
    TransportRecording = 0x00000008,
    AutomationWriting = 0x00000040,
    AutomationReading = 0x00000080,
    NanosValid = 0x00000100,
    PpqPosValid = 0x00000200,
    TempoValid = 0x00000400,
    BarsValid = 0x00000800,
    CyclePosValid = 0x00001000,
    TimeSigValid = 0x00002000,
    SmpteValid = 0x00004000,
    ClockValid = 0x00008000,
    BarNumberValid = 0x00100000,
    NativePositionValid = 0x00200000,
    NativeLengthValid = 0x00400000,
    LoopIterationValid = 0x00800000,
    PlaybackSpeedValid = 0x01000000
}

public struct TimeScaleEntry
{
    public long TimePosition;
    public int BeatNumber;
    public TimeSignature TimeSignature;
    public double Tempo;
}

[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum TimeSyncMode
{
    Realtime,
    Musical
}

/// <summary>
/// The names from MusicalForward1 onward alias the speed members, so the enum has nine distinct
/// values, 0 to 8.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum TransportPlayMode
{
    Normal,
    MusicalFastForwardSpeed1,
    MusicalRewindSpeed1,
    MusicalFastForwardSpeed2,
    MusicalRewindSpeed2,
    RealtimeFastForwardSpeed1,
    RealtimeRewindSpeed1,
    RealtimeFastForwardSpeed2,
    RealtimeRewindSpeed2,
    MusicalForward1 = MusicalFastForwardSpeed1,
    MusicalReverse1 = MusicalRewindSpeed1,
    MusicalForward2 = MusicalFastForwardSpeed2,
    MusicalReverse2 = MusicalRewindSpeed2,
    RealTimeForward1 = RealtimeFastForwardSpeed1,
    RealTimeReverse1 = RealtimeRewindSpeed1,
    RealTimeForward2 = RealtimeFastForwardSpeed2,
    RealTimeReverse2 = RealtimeRewindSpeed2
}

/// <summary>
/// SlaveRealtime and SlaveMusicalTime alias Realtime (1) and MusicalTime (2); None (0) is the
/// default.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum TransportSlaveMode
{
    None = 0,
    Realtime = 1,
    MusicalTime = 2,
    SlaveRealtime = Realtime,
    SlaveMusicalTime = MusicalTime
}

/// <summary>
/// Stopped is 0, so a default TransportState is Stopped.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum TransportState
{
    Stopped = 0,
    Playing = 1,
    Paused = 2
}

/// <summary>
/// Distinct kinds are 0 to 4; AtPosition maps to Position, ReachPosition to BeforeAfter (3),
/// InRange to Range and ExactRange to Section.
/// </summary>
public enum TransportTriggerKind
{
    Position,
    CrossPosition,
    Range,
    BeforeAfter,
    Section,
    AtPosition = Position,
    ReachPosition = BeforeAfter,
    InRange = Range,
    ExactRange = Section
}

public delegate void UIBlockCallback(int delta);

/// <summary>
/// Takes a pointer-sized handle, so it matches handle width in both 32-bit and 64-bit processes.
/// </summary>
public delegate bool UIBlockFilterCallback(nint handle);

/// <summary>
/// The string fields marshal as pointers to null-terminated UTF-16 strings, and a null string
/// marshals as a null pointer.
/// </summary>
public struct VST2INFO
{
    public PluginCategory category;
    public uint uniqueId;
    public int vstVersion;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string vendor;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string product;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string version;
}

/// <summary>
/// uniqueId is an unsigned 32-bit value; name uses the same UTF-16 pointer marshaling as VST2INFO.
/// </summary>
public struct VST2SHELLINFO
{
    public uint uniqueId;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string name;
}

/// <summary>
/// cid is a 16-byte Guid stored inline, followed by five UTF-16 string pointers.
/// </summary>
public struct VST3INFO
{
    public System.Guid cid;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string vendor;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string name;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string category;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string version;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string sdkVersion;
}

/// <summary>
/// Auto is 0 and thus the default.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public enum WaveWriterFormat
{
    Auto = 0,
    Wave = 1,
    Wave64 = 2
}
