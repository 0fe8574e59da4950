/*
 * Models one audio input or output of a plugin as a list of channels. The direction is kept as a
 * flag but is serialized as the "kind" string, and the channel list is serialized under
 * "channels".
 */
using System.Collections.Generic;
using System.Linq;
using Obvolio.Ports;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class PluginAudioPort : Port, IAudioPort, IPluginPort
    {
        public PluginAudioPort()
        {
        }

        public PluginAudioPort(bool inputPort)
        {
            _isInput = inputPort;
        }

        [Json("channels")] private List<PluginAudioPortChannel> _channels = new List<PluginAudioPortChannel>();

        private bool _isInput = false;

        public Plugin Owner { get; set; }

        public List<PluginAudioPortChannel> Channels => _channels;

        [Json("kind")]
        public string Kind
        {
            get { return _isInput ? "input" : "output"; }
            // Any value other than exactly "input", including null, makes the port an output.
            set { _isInput = value=="input"; }
        }

        public bool SupportsDefault => false;

        public override bool IsMidi => false;

        public override bool IsInput => _isInput;

        public IAudioPortChannel CreateChannel()
        {
            return new PluginAudioPortChannel();
        }

        /// <summary>
        /// The interface setter clears the existing list and refills it, so the Channels reference
        /// stays the same object; every item must be a PluginAudioPortChannel or the cast throws.
        /// </summary>
        IEnumerable<IAudioPortChannel> IAudioPort.AllChannels { get {return _channels;} set { _channels.Clear(); _channels.AddRange(value.Cast<PluginAudioPortChannel>()); } }

        public bool SupportsPanAndFade => true;

        public bool SupportsAliases => false;

        public bool SupportsEnabled => false;

    }
}
