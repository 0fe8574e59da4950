/*
 * Routes one source track of a media file to a MIDI port named by PortName, with its own filter.
 * The filter is loaded in place, so the instance returned by MidiFilter stays the same.
 */
using Obvolio.Core;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class MediaPlayerMidiPortAssignment
    {
        [Json("sourceTrack")]
        public int SourceTrack;

        [Json("portName")]
        public string PortName;

        [Json("midiFilter", KeepInstance=true)]
        MidiFilter _midiFilter = new MidiFilter();

        public MidiFilter MidiFilter
        {
            get { return _midiFilter; }
        }
    }
}
