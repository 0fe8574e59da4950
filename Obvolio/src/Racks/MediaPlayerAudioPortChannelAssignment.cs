/*
 * Serialized record routing one source channel of a media file to a named port and port channel,
 * with a mix level and pan and fade placement.
 */
namespace Obvolio.Racks
{
    // Assignment to a port on a performer
    public class MediaPlayerAudioPortChannelAssignment
    {
        public MediaPlayerAudioPortChannelAssignment()
        {
            // New assignments start at level 1.0 instead of the float default of 0.
            this.MixLevel = 1.0f;
        }

        [Topten.JsonKit.JsonAttribute("portName")]
        public string PortName { get; set; }

        [Topten.JsonKit.JsonAttribute("portChannel")]
        public string PortChannel { get; set; }

        [Topten.JsonKit.JsonAttribute("sourceChannel")]
        public int SourceChannel { get; set; }

        [Topten.JsonKit.JsonAttribute("mixLevel")]
        public float MixLevel { get; set; }

        [Topten.JsonKit.JsonAttribute("panPlacement")]
        public PanPlacement PanPlacement { get; set; }

        [Topten.JsonKit.JsonAttribute("fadePlacement")]
        public FadePlacement FadePlacement { get; set; }
    }
}
