/*
 * Carries one MIDI controller event and its routing settings as JSON, each public field serialized
 * under a key of the same name.
 */
using Topten.JsonKit;
using Obvolio.Core;

namespace Obvolio.Network
{
    public class MidiControllerEventPacket
    {
		[Json("channel")] public int channel;
		[Json ("kind")] public MidiControllerEventKind kind;
		[Json("controller")] public int controller;
		[Json("value")] public int value;
        [Json("routingMode")] public MidiHookRoutingMode routingMode;
        [Json("sortOrder1")] public int sortOrder1;
        [Json("sortOrder2")] public int sortOrder2;
    }
}
