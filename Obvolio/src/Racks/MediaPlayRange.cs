/*
 * Stores one named range of a media file: play start and end, visible view start and end, a loop
 * count and a temporary flag. The private fields carry the JSON names, and the property setters
 * are internal, so code outside this assembly can only read them. The end positions start at -1
 * while the start positions start at 0.
 */
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class MediaPlayRange
    {
        public MediaPlayRange()
        {
        }

        public string Name
        {
            get { return _name; }
            // Temporary is a public field with no setter guard, unlike the other values, which can
            // only be changed inside the assembly.
            internal set { _name = value; }
        }

        public string DerivedFromName
        {
            get;
            set;
        }

        public long StartPosition
        {
            get { return _startPosition; }
            internal set { _startPosition = value; }
        }

        public long EndPosition
        {
            get { return _endPosition; }
            internal set { _endPosition = value; }
        }

        public long ViewStartPosition
        {
            get { return _viewStartPosition; }
            internal set { _viewStartPosition = value; }
        }

        public long ViewEndPosition
        {
            get { return _viewEndPosition; }
            internal set { _viewEndPosition = value; }
        }

        public int LoopCount
        {
            get { return _loopCount; }
            internal set { _loopCount = value; }
        }

        [Json("temporary")]
        public bool Temporary;

        [Json("name")]
        string _name;

        [Json("startPosition")]
        long _startPosition;

        /// <summary>
        /// The -1 defaults apply to any range whose JSON omits these keys, since the initializers
        /// run before loading.
        /// </summary>
        [Json("endPosition")]
        long _endPosition = -1;

        [Json("viewStartPosition")]
        long _viewStartPosition;

        [Json("viewEndPosition")]
        long _viewEndPosition = -1;

        [Json("loopCount")]
        int _loopCount;
    }
}
