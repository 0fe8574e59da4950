/*
 * Plays one audio media file through an AudioPlayer and sends its output to the media player's
 * audio ports. The player is wrapped in an AudioPeakReader, and that reader is the source the port
 * mixers pull from. The constructor copies the file's time signature, tempo, speed and transpose
 * onto the player, and sets the reader's scale from player gain times file gain.
 * ConnectAndStartObjects adds one mixer entry for each usable port assignment and attaches the
 * player, its transport and the reader to an execution group. StopObjects detaches them.
 * Disconnect removes the entries, waits one engine cycle and then disposes the player.
 */
using Obvolio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
    class ConnectedAudioFile : ConnectedMediaFile
    {
        MediaPlayer _mediaPlayer;
        AudioPeakReader _peakReader;
        /// <summary>
        /// Every mixer entry this file has added to a port mixer. RampDown uses the list to mute
        /// them and Disconnect uses it to remove them.
        /// </summary>
        List<AudioMixerEntry> _audioMixerEntries = new List<AudioMixerEntry>();
        MediaFile _file;
        AudioPlayer _audioPlayer;
        
        public ConnectedAudioFile(MediaPlayer player, MediaFile file)
        {
            _mediaPlayer = player;
            _file = file;
            _audioPlayer = new AudioPlayer(file.FileName);

            if (file.TimeSignature.HasValue)
                _audioPlayer.SetTimeSignature(file.TimeSignature.Value.Numerator, file.TimeSignature.Value.Denominator);

            if (file.Tempo.HasValue)
                _audioPlayer.Tempo = file.Tempo.Value;

            // Effective speed is the product of the two speeds, e.g. player 1.0 × file 0.5 plays
            // at half speed. SetSpeed later recomputes it the same way.
            _audioPlayer.PlaybackSpeed = player.Speed * file.Speed;
            // TotalTranspose reads the MediaFile property, which returns _file. That field is set
            // above, so the call already works inside the constructor.
            _audioPlayer.Transpose = TotalTranspose;

            _peakReader = new AudioPeakReader();

            _peakReader.DebugName = "ConnectedAudioFile";
            _peakReader.AudioSource = _audioPlayer;
            // Gain is applied as the reader's scale, so it reaches every mixer entry fed by this
            // reader, e.g. player gain 0.5 × file gain 0.8 = 0.4.
            _peakReader.Scale = player.Gain * _file.Gain;
        }


        public override Core.Player FilePlayer
        {
            get
            {
                return _audioPlayer;
            }
        }

        public override MediaFile MediaFile
        {
            get
            {
                return _file;
            }
        }

        public override void RampDown()
        {
            // Entries are only set to zero soft gain here. They stay in the port mixers until
            // Disconnect removes them.
            foreach (var r in _audioMixerEntries)
            {
                r.SoftGainLevel = 0;
            }
        }

        public override void ConnectAndStartObjects(Core.ExecutionGroup group)
        {
            if (_file.AudioPortAssignments!=null)
            {
                foreach (var pa in _file.AudioPortAssignments)
                {
                    // Assignments naming a channel the file lacks are skipped without error. For a
                    // stereo file only source channels 0 and 1 pass.
                    if (pa.SourceChannel >= 0 && pa.SourceChannel < _audioPlayer.ChannelCount)
                    {
                        // Ports are matched by exact name, and then the channel by exact name
                        // within that port. If either is missing, the assignment is skipped.
                        var port = _mediaPlayer.AudioPorts.FirstOrDefault(x => x.Name == pa.PortName);
                        if (port != null)
                        {
                            var portChannel = port.Channels.FirstOrDefault(x => x.Name == pa.PortChannel);
                            if (portChannel != null)
                            {
                                // The channel's position in port.Channels selects the mixer
                                // channel at the same position. The two lists must therefore stay
                                // in the same order.
                                var portChannelIndex = port.Channels.IndexOf(portChannel);
                                var me = new AudioMixerEntry()
                                {
                                    Channel = pa.SourceChannel,
                                    FadePlacement = pa.FadePlacement,
                                    PanPlacement = pa.PanPlacement,
                                    Source = _peakReader,
                                    MixLevel = pa.MixLevel * _file.Gain,
                                    SoftGainLevel = 1,
                                };
                                port.Mixer.Channels[portChannelIndex].Entries.Add(me);
                                _audioMixerEntries.Add(me);
                            }
                        }
                    }
                }
            }
            // The player, its transport and the reader join the group after the entries are in the
            // mixers.
            _audioPlayer.Group = group;
            _audioPlayer.Transport.Group = group;
            _peakReader.Group = group;
        }

        public override void StopObjects()
        {
            // Only the group membership is cleared here. The mixer entries stay in place, and so
            // does the player.
            _peakReader.Group = null;
            _audioPlayer.Group = null;
            _audioPlayer.Transport.Group = null;
        }

        public override void Disconnect()
        {
            // The base call first unsubscribes the play-range, loop-count and global-transpose
            // handlers. After that, those events no longer reach this object while its player is
            // being torn down.
            base.Disconnect();

            foreach (var r in _audioMixerEntries)
            {
                // Each entry is removed through the Entries list of its Owner.
                r.Owner.Entries.Remove(r);
            }

            // Waits for one engine cycle after the entries are removed and before the player is
            // disposed. This lets the engine move past any processing that may still use the
            // player or reader.
            _mediaPlayer.Environment.Engine.WaitOneCycle();

            _audioPlayer.Dispose();
            // From here on, FilePlayer returns null. The base class's UpdatePlayRange and
            // UpdateLoopCount check for that.
            _audioPlayer = null;
        }

        public override IAudioPeaks GetAudioPeaks()
        {
            return _peakReader;
        }

        public override void SetGain(float gain)
        {
            // The passed gain replaces the player gain used at construction. The file's own gain
            // is always multiplied in.
            _peakReader.Scale = gain * _file.Gain;
        }

        public override void SetSpeed(float speed)
        {
            _audioPlayer.PlaybackSpeed = speed * _file.Speed;
        }

        public override void SetTranspose(int transpose)
        {
            // The value is used exactly as given. OnGlobalTransposeChanged passes TotalTranspose,
            // which already includes the file's own transpose.
            _audioPlayer.Transpose = transpose;
        }
    }
}
