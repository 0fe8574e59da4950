/*
 * Output audio port of a MediaPlayer: never an input and never MIDI, with a serialized list of
 * channels. OnRoutesConnecting builds an AudioMixer with one mixer channel per port channel. It
 * copies the owner's gain, pan and fade into it and joins the owner's execution group.
 * OnRoutesDidDisconnectFinal detaches and disposes that mixer, so Mixer is null before connecting
 * and after the final disconnect. Owner must be set before connecting, because its properties are
 * read there.
 */
using Obvolio.Core;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
    public class MediaPlayerAudioPort : Obvolio.Ports.Port, Obvolio.Ports.IAudioPort
    {
        MediaPlayer _owner;
        Obvolio.Core.AudioMixer _audioMixer;

        /// <summary>
        /// Stored under "channels"; the same list instance is kept for the port's lifetime, since
        /// the AllChannels setter refills it rather than replacing it.
        /// </summary>
        [Topten.JsonKit.JsonAttribute("channels")]
        List<MediaPlayerAudioPortChannel> _channels = new List<MediaPlayerAudioPortChannel>();

        public MediaPlayerAudioPort()
        {
        }

        public MediaPlayer Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        /// <summary>
        /// Passes this port's current Name so each channel can stamp its buffered edit assignments
        /// and move them into their media files.
        /// </summary>
        internal void ApplyAudioAssignmentsAfterEditing()
        {
            _channels.ForEach(x => x.ApplyAssignmentsAfterEditing(Name));
        }

        public List<MediaPlayerAudioPortChannel> Channels => _channels;

        // IAudioPort properties

        public bool SupportsDefault => false;

        public override bool IsMidi => false;

        public override bool IsInput => false;

        public Obvolio.Ports.IAudioPortChannel CreateChannel()
        {
            return new MediaPlayerAudioPortChannel();
        }

        IEnumerable<Obvolio.Ports.IAudioPortChannel> Obvolio.Ports.IAudioPort.AllChannels
        {
            get
            {
                return _channels;
            }
            set
            {
                _channels.Clear();
                // Cast throws if any supplied channel is not a MediaPlayerAudioPortChannel.
                _channels.AddRange(value.Cast<MediaPlayerAudioPortChannel>());
            }
        }

        public bool SupportsPanAndFade => true;

        public bool SupportsAliases => false;

        public bool SupportsEnabled => false;

        public Obvolio.Core.AudioMixer Mixer => _audioMixer;

        public void OnRoutesConnecting()
        {
            // Each connect creates a fresh mixer; the gain, pan and fade values are copied from
            // the owner at this moment.
            _audioMixer = new Obvolio.Core.AudioMixer();
            _audioMixer.DebugName = this.Name;
            _audioMixer.Gain = _owner.Gain;
            _audioMixer.PanPosition = _owner.PanPosition;
            _audioMixer.FadePosition = _owner.FadePosition;

            // One mixer channel per port channel in list order, e.g. two port channels give mixer
            // channels labelled "ch:0" and "ch:1".
            for (int i = 0; i < Channels.Count; i++)
            {
                var ch = new AudioMixerChannel();
                ch.DebugName = $"{Owner.Name} - {this.Name}, ch:{i}";
                _audioMixer.Channels.Add(ch);
            }

            _audioMixer.Group = Owner.ExecutionGroup;
        }

        public void OnRoutesWillDisconnect()
        {

        }

        public void OnRoutesDidDisconnectFinal()
        {
            // The mixer is removed from its group before being disposed, and the field is then
            // cleared so Mixer reports null.
            _audioMixer.Group = null;
            _audioMixer.Dispose();
            _audioMixer = null;
        }

    }
}
