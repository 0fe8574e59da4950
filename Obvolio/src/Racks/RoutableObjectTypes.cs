/*
 * Defines the contracts and value sets shared by routable rack objects. An object that keeps state
 * implements a generic site interface. Its methods save, create, load and merge a state value of
 * type T, guided by a StateBehaviourSet. An optional export/import pair converts that value on its
 * way out and in. The enums describe how loads run, a route's status, what caused a modification
 * and what kind of object an endpoint is, and two small interfaces let a tempo or transpose be
 * set.
 */
using System;
using System.Reflection;

namespace Obvolio.Racks
{
    public interface IStateManagerSiteWithExportedState<T>
    {
        /// <summary>
        /// Takes a state and returns one of the same type, so an implementer may return the input
        /// itself or a converted value; ImportState follows the same shape.
        /// </summary>
        T ExportState(T state);
        T ImportState(T state);
    }

    public interface IStateManagerSite<T>
    {
        string id { get; }
        string ObjectKindName { get; }
        T SaveState(StateBehaviourSet behaviours);
        T CreateMissingState();
        void LoadState(T state, StateBehaviourSet behaviours);
        /// <summary>
        /// Returns nothing, so whatever merging produces must be written into stateTarget, with
        /// stateSource supplying the values.
        /// </summary>
        void MergeStates(T stateTarget, T stateSource, StateBehaviourSet behaviours);
        void SetModified(bool notifyParentSong);
    }

    /// <summary>
    /// Members are powers of two, so flags combine, e.g. AutoSave | Reset is 9. LoadExternal shares
    /// bit 16 with MergeExternalState and NoResetState shares bit 8 with Reset, so once set each
    /// pair cannot be told apart.
    /// </summary>
    [Flags]
    public enum LoadStateFlags
    {
        AutoSave = 1,
        FireSongStateEvents = 2,
        IgnoreRedundant = 4,
        Reset = 8,
        MergeExternalState = 16,
        LoadExternal = MergeExternalState,
        NoResetState = Reset,
        LoadInternal = 32,
        SuspendListeners = 64,
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum ModifiedBehaviour
    {
        Never,
        SignificantChanges,
        AnyChange,
        AnyChangeExceptViaBindings,
        Always,
    }

    public enum RouteState
    {
        Disabled,
        Active,
        Inactive,
        Error,
    }

    /// <summary>
    /// Not marked [Flags], yet members are powers of two and the composites are built with |, so
    /// values are combined and tested bitwise. CircularRoute equals CircularTransient (8), and
    /// TargetMissingOrCircular equals Circular (4) alone.
    /// </summary>
    public enum RouteFlags
    {
        Touched = 1,
        InTrace = 2,
        Circular = 4,
        CircularTransient = 8,
        SourcePortMissing = 16,
        TargetObjectMissing = 32,
        TargetPortMissing = 64,
        SourceDisabled = 128,
        TargetDisabled = 256,
        RouteDisabled = 512,

        /// <summary>
        /// 4 + 16 + 32 + 64 = 116; Touched, InTrace, CircularTransient and the three disabled bits
        /// are left out.
        /// </summary>
        ErrorFlags = SourcePortMissing | TargetObjectMissing | TargetPortMissing | Circular,
        /// <summary>
        /// Adds the disabled bits 128, 256 and 512 to 116, giving 1012.
        /// </summary>
        DontConnect = ErrorFlags | RouteDisabled | SourceDisabled | TargetDisabled,
        None = 0,
        CircularRoute = CircularTransient,
        TargetMissingOrCircular = Circular,
    }

    public enum MediaFileType
    {
        Unknown,
        Audio,
        Midi,
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum SyncMode
    {
        None,
        Master,
        SlaveRealtime,
        SlaveMusicalTime,
    }

    /// <summary>
    /// Members take sequential values from 0, so SignificantBase is 3, and inserting a member
    /// shifts every later value. ExplicitGui and PluginDataSignificant equal SignificantBase, and
    /// PluginData equals PluginModifiedInsignificant.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum ModifySource
    {
        PluginParameterChange,
        PluginModifiedInsignificant,
        PluginMorphParameter,
        SignificantBase,
        BindingContext,
        RackUndoManager,
        StateChanged,
        AutoSaveStates,
        ShowNotesStateManager,
        MidiRouteStateManager,
        StateAdded,
        StateRemoved,
        StateMoved,
        InsertState,
        Triggers,
        RackAudioPorts,
        RackMidiPorts,
        Metronome,
        MetronomeStateManager,
        TriggerStateManager,
        Route,
        AudioRouteStateManager,
        MediaPlayerStateManager,
        PluginStateManager,
        RackSongControlled,
        OnscreenKeyboardStateManager,
        ModifiedBehaviour,
        RackHostStateManager,
        StateSaved,
        InputPortsStateManager,
        OutputPortsStateManager,
        SlotColor,
        MediaPlayer,
        MediaPlayerFiles,
        MediaPlayerAddFiles,
        MediaPlayerReplaceFile,
        MediaPlayerMidiPorts,
        MediaPlayerAudioPorts,
        MediaPlayerGain,
        MediaPlayerSpeed,
        MediaPlayerCommitMidiPorts,
        MediaPlayerPan,
        MediaPlayerFade,
        MediaPlayerSyncMode,
        MediaPlayerResendControllers,
        MediaPlayerSelectedFile,
        MediaPlayerUserNotes,
        RackParentNotify,
        PluginProgramChange,
        PluginModified,
        PluginProcessingMode,
        PluginSelectedProgram,
        PluginMidiPorts,
        PluginAudioPorts,
        PluginMidiPassthrough,
        PluginFade,
        PluginGain,
        PluginAudioBypass,
        PluginWetDry,
        PluginMidiFilter,
        PluginPan,
        PluginSwitchPresetOnProgramChange,
        PluginTailSounds,
        PluginMorphPosition,
        PluginMorphMode,
        PluginUserNotes,
        InputPortsGain,
        InputPortsTranspose,
        OutputPortsGain,
        RackHostUserNotes,
        RackHostPrimaryView,
        RackHostReload,
        RackHostRunMode,
        RackHostRackState,
        RackHostGain,
        RackHostStateReset,
        RackCustomButton,
        PluginSolo,
        PluginSoloControl,
        StateLocked,
        StateResetOnLoad,
        PrimaryView,
        ExplicitGui = SignificantBase,
        PluginData = PluginModifiedInsignificant,
        PluginDataSignificant = SignificantBase,
    }


    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum RoutableObjectKind
    {
        None,
        InputPortProvider,
        OutputPortProvider,
        Plugin,
        MediaPlayer,
        RackHost,
    }

    public interface ITempoOverride
    {
        double Tempo { get; set; }
    }

    public interface ITransposeOverride
    {
        int Transpose { get; set; }
    }
}
