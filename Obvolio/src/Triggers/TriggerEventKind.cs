/*
 * Kinds of events a trigger can name, covering song, song state, transport, rack and custom
 * events, with None as the zero default.
 */
using System.Reflection;
using Topten.JsonKit;

namespace Obvolio.Triggers
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    [JsonUnknown(TriggerEventKind.None)]
    public enum TriggerEventKind
    {
        None,
        SongStart,
        SongStop,
        SongStateLoad,
        SongStateUnload,
        TransportPlay,
        TransportPause,
        TransportResume,
        TransportStop,
        TransportPlayOrResume,
        TransportStopOrPause,
        CustomEvent,
        _SongLoad,
        RackStart,
        RackStop,
        RackStateLoad,
        RackStateUnload,
    }
}
