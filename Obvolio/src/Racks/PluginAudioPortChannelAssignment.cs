/*
 * Records where one port channel is routed: the target channel name, its mix level, and pan and
 * fade placement, each serialized by JsonKit.
 */
using Obvolio.Ports;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class PluginAudioPortChannelAssignment : IAudioPortChannelAssignment
    {
        public PluginAudioPortChannelAssignment()
        {
            // New assignments start at a mix level of 1 rather than the float default of 0.
            MixLevel = 1;
        }

        [Json("assignedChannel")]
        public string AssignedChannel { get; set; }

        [Json("mixLevel")]
        public float MixLevel { get; set; }

        [Json("panPlacement")]
        public PanPlacement PanPlacement { get; set; }

        [Json("fadePlacement")]
        public FadePlacement FadePlacement { get; set; }
    }
}
