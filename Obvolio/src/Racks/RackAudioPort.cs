/*
 * Exposes a rack port as an IAudioPort backed by an AudioMixer, which is both its audio source and
 * the input to a peak reader. For input ports, each channel's mixer channel pulls from a loopback
 * buffer that is in turn fed by a loopback mixer. CreateMixerChannels rebuilds that wiring
 * whenever Channels is replaced or JSON loading finishes. Start places the processors in the
 * owning rack's execution groups by direction, and Stopped removes them from all groups.
 */
using Obvolio.Core;
using Obvolio.Ports;
using System;
using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class RackAudioPort : RackPort, IAudioPort, IJsonLoaded
    {
        /// <summary>
        /// Wires the fixed links once: the peak reader measures the main mixer, and the loopback
        /// buffer reads from the loopback mixer.
        /// </summary>
        public RackAudioPort()
        {
            _mixer = new AudioMixer();

            _peaks = new AudioPeakReader();
            _peaks.AudioSource = _mixer;

            _loopbackMixer = new AudioMixer();
            _loopbackBuffer = new AudioBuffer();
            _loopbackBuffer.AudioSource = _loopbackMixer;
        }

        [JsonAttribute("channels")]
        public List<RackAudioPortChannel> Channels
        {
            get { return _channels; }
            set
            {
                _channels = value;
                CreateMixerChannels();
            }
        }

        /// <summary>
        /// Both mixers are cleared first, so the result depends only on the current Channels and
        /// IsInput. For an input stereo port, mixer channels 0 and 1 each take loopback buffer
        /// channels 0 and 1 at gain 1, ignoring the control level, and the loopback mixer gets two
        /// empty channels. Output ports just get one empty mixer channel per entry.
        /// </summary>
        void CreateMixerChannels()
        {
            _loopbackMixer.Channels.Clear();
            _mixer.Channels.Clear();

            _mixer.ExcludePrecedent = _loopbackBuffer;

            int loopbackChannel = 0;
            foreach (var ch in Channels)
            {
                var mixer_ch = new AudioMixerChannel();

                if (IsInput)
                {
                    mixer_ch.Entries.Add(new AudioMixerEntry(_loopbackBuffer, loopbackChannel++, 1) { SoftGainLevel = 1, IgnoreControlLevel = true });

                    var loopback_ch = new AudioMixerChannel();
                    _loopbackMixer.Channels.Add(loopback_ch);
                }

                _mixer.Channels.Add(mixer_ch);
            }
        }

        List<RackAudioPortChannel> _channels = new List<RackAudioPortChannel>();

        bool IAudioPort.IsInput => IsInput;
        /// <summary>
        /// Enabled always reads true and Default always reads false, and assigning either throws
        /// NotSupportedException.
        /// </summary>
        bool IAudioPort.Enabled { get { return true; } set { throw new NotSupportedException(); } }
        bool IAudioPort.Default { get { return false; } set { throw new NotSupportedException(); } }
        string IAudioPort.Name { get { return Name; } set { Name = value; } }
        string IAudioPort.Aliases { get { return Aliases; } set { Aliases = value; } }
        bool IAudioPort.SupportsPanAndFade => false;
        bool IAudioPort.SupportsDefault => false;
        bool IAudioPort.SupportsAliases => true;
        bool IAudioPort.SupportsEnabled => false;


        AudioMixer _mixer;
        public AudioMixer AudioMixer => _mixer;
        public IAudioSource AudioSource => _mixer;

        // On input ports, the mixer is inserted between the mixed and layer outputs to
        // bring the level down to zero when ports are locked.
        AudioMixer _loopbackMixer;
        public AudioMixer LoopbackMixer => _loopbackMixer;
        AudioBuffer _loopbackBuffer;

        AudioPeakReader _peaks;


        System.Collections.Generic.IEnumerable<IAudioPortChannel> IAudioPort.AllChannels
        {
            get
            {
                return Channels;
            }

            // Each supplied channel is cast to RackAudioPortChannel, so any other channel type
            // throws InvalidCastException. Assigning Channels already rebuilds the mixers, and the
            // explicit call below rebuilds them again.
            set 
            { 
                Channels = value.Cast<RackAudioPortChannel>().ToList();
                CreateMixerChannels();
            }
        }


        IAudioPortChannel IAudioPort.CreateChannel()
        {
            return new RackAudioPortChannel();
        }

        public IAudioPeaks AudioPeaks => _peaks;

        /// <summary>
        /// Requires Owner to be set first, as Rack does when building or loading ports. For an
        /// input port, the mixer and peak reader join the rack's input group while the loopback
        /// pair joins the output group. For an output port, everything joins the output group.
        /// </summary>
        internal void Start()
        {
            var rack = Owner;

            _mixer.Group = IsInput ? rack.InputExecutionGroup : rack.OutputExecutionGroup;
            _peaks.Group = IsInput ? rack.InputExecutionGroup : rack.OutputExecutionGroup;

            _mixer.DebugName = Name;
            _peaks.DebugName = Name;

            if (IsInput)
            {
                _loopbackBuffer.Group = rack.OutputExecutionGroup;
                _loopbackMixer.Group = rack.OutputExecutionGroup;

                _loopbackBuffer.DebugName = Name + " Loopback";
                _loopbackMixer.DebugName = Name + " Loopback";
            }
        }

        /// <summary>
        /// Detaches all four processors, including the loopback pair on output ports, which never
        /// had a group.
        /// </summary>
        internal void Stopped()
        {
            _loopbackBuffer.Group = null;
            _loopbackMixer.Group = null;
            _mixer.Group = null;
            _peaks.Group = null;
        }

        /// <summary>
        /// Rebuilds only after every field has been read, so the mixers reflect the loaded IsInput
        /// as well as the loaded channels.
        /// </summary>
        void IJsonLoaded.OnJsonLoaded(IJsonReader r)
        {
            CreateMixerChannels();
        }
    }

    /// <summary>
    /// Carries only a name. Every assignment method throws NotSupportedException, so callers must
    /// not use channel assignments on rack ports.
    /// </summary>
    public class RackAudioPortChannel : IAudioPortChannel
    {
        [JsonAttribute("name")]
        public string Name { get; set; }

        public IAudioPortChannelAssignment CreateAssignment()
        {
            throw new NotSupportedException();
        }

        public IEnumerable<IAudioPortChannelAssignment> GetAssignments(object config)
        {
            throw new NotSupportedException();
        }

        public void SetAssignments(object config, IEnumerable<IAudioPortChannelAssignment> assignments)
        {
            throw new NotSupportedException();
        }
    }

}
