using Topten.JsonKit;

namespace Obvolio.Racks
{
    /// <summary>
    /// A named, coloured position in a media file, optionally numbered as a target for
    /// jump-to-numbered-marker.
    /// </summary>
    public class MediaMarker : IObjectWithBasicColor
    {
        [JsonAttribute("name")] string _name;
        [JsonAttribute("position")] long _position;
        [JsonAttribute("color")] BasicColor _color;
        /// <summary>
        /// This field is public and also saved to JSON, so it can be set without going through
        /// Number.
        /// </summary>
        [JsonAttribute("number")] public int _number;

        public MediaMarker()
        {

        }

        /// <summary>
        /// The name of this marker
        /// </summary>
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>
        /// The position of this marker, in ticks
        /// </summary>
        public long Position
        {
            get => _position;
            set => _position = value;
        }

        /// <summary>
        /// Gets or sets the color of this marker
        /// </summary>
        public BasicColor Color
        {
            get => _color;
            set => _color = value;
        }

        /// <summary>
        /// Gets or sets the marker number for a jump-to-numbered-marker
        /// </summary>
        public int Number
        {
            get => _number;
            set => _number = value;
        }
    }
}
