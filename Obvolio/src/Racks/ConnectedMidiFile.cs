/*
 * Plays one MIDI file for a media player and routes its tracks to the player's MIDI ports. The
 * constructor builds a MidiPlayer from the file's tempo and time-signature overrides, and from the
 * player's gain and speed multiplied by the file's. ConnectAndStartObjects then creates one router
 * per track and links each valid port assignment into the named port's muxer. Each link goes from
 * the track router through a router entry and the assignment's filter, and everything joins the
 * execution group. StopObjects takes these out of the group again. Disconnect unhooks the filters
 * and disposes the routers and the player, after which the object cannot be used.
 */
using Obvolio.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
    class ConnectedMidiFile : ConnectedMediaFile
    {
        MediaPlayer _mediaPlayer;
        MediaFile _file;
        MidiPlayer _midiPlayer;
        /// <summary>
        /// One router per MIDI track, in track order, so an assignment's SourceTrack indexes it
        /// directly; null before ConnectAndStartObjects and after Disconnect.
        /// </summary>
        List<MidiRouter> _trackRouters;
        /// <summary>
        /// Entries created for port assignments, kept so SetTranspose can reach every one of them.
        /// </summary>
        List<MidiRouterEntry> _trackRouteEntries;
        bool _started;

        public ConnectedMidiFile(MediaPlayer player, MediaFile file)
        {
            _mediaPlayer = player;
            _file = file;
            _midiPlayer = new MidiPlayer(file.FileName);

            if (file.TimeSignature != null)
            {
                _midiPlayer.SetTimeSignature(file.TimeSignature.Value.Numerator, file.TimeSignature.Value.Denominator);
            }

            if (file.Tempo != null)
            {
                _midiPlayer.Tempo = file.Tempo.Value;
                _midiPlayer.EnableTempo = true;
            }

            // Gains and speeds combine by multiplying, e.g. player gain 0.5 and file gain 2.0 give
            // 1.0; SetGain and SetSpeed redo this with a new player value.
            _midiPlayer.Gain = player.Gain * file.Gain;
            _midiPlayer.PlaybackSpeed = player.Speed * file.Speed;
            _midiPlayer.ResetControllers = player.ResetControllers;
        }

        MidiActivityLevel ReadMidiActivity()
        {
            // Before ConnectAndStartObjects there are no routers, so there is no activity to
            // report.
            if (_trackRouters == null)
                return MidiActivityLevel.None;

            var result = MidiActivityLevel.None;
            // Keeps the highest level across all tracks, relying on the enum's ordering from None
            // upward.
            for (int i = 0, ct = _trackRouters.Count; i < ct; i++)
            {
                var level = _trackRouters[i].ReadActivity();
                if (level > result)
                    result = level;
            }

            return result;
        }

        public override Player FilePlayer => _midiPlayer;
        public override MediaFile MediaFile => _file;

        public override void RampDown()
        {
        }

        public override void ConnectAndStartObjects(ExecutionGroup group)
        {
            _started = true;
            var engine = _mediaPlayer.Environment.Engine;

            // Make a MIDI track router for each track
            _trackRouters = new List<MidiRouter>();
            for (int i = 0; i < _midiPlayer.Tracks.Count; i++)
            {
                var router = new MidiRouter();
                router.DebugName = "ConnectedMidiFile";
                router.MidiSource = _midiPlayer.Tracks[i];
                _trackRouters.Add(router);
                router.Group = group;
            }

            // Create router entries for port assignments
            _trackRouteEntries = new List<MidiRouterEntry>();
            if (_file.MidiPortAssignments != null)
            {
                foreach (var a in _file.MidiPortAssignments)
                {
                    // Assignments naming a track the file doesn't have are skipped, e.g.
                    // SourceTrack 5 in a three-track file.
                    if (a.SourceTrack < 0 || a.SourceTrack >= _trackRouters.Count)
                        continue;

                    // Ports are matched by exact name and the first match wins; an assignment
                    // whose name matches no port is skipped.
                    var port = _mediaPlayer.MidiPorts.FirstOrDefault(x => x.Name == a.PortName);
                    if (port == null)
                        continue;

                    // The chain runs from the track router to the entry, which applies the
                    // transpose, then to the assignment's filter and finally to the port's muxer.
                    var entry = new MidiRouterEntry();
                    _trackRouteEntries.Add(entry);
                    entry.Transpose = TotalTranspose;
                    _trackRouters[a.SourceTrack].Entries.Add(entry);
                    a.MidiFilter.MidiSource = entry;
                    port._midiMuxer.Inputs.Add(a.MidiFilter);
                    a.MidiFilter.Group = group;
                }
            }

            // The player and transport join the group last, once all routing downstream of the
            // tracks is in place.
            _midiPlayer.Group = group;
            _midiPlayer.Transport.Group = group;
        }

        public override void StopObjects()
        {
            _started = false;
            _midiPlayer.Group = null;
            _midiPlayer.Transport.Group = null;
            foreach (var i in _trackRouters)
            {
                i.Group = null;
            }
            if (_file.MidiPortAssignments != null)
            {
                foreach (var a in _file.MidiPortAssignments)
                {
                    a.MidiFilter.Group = null;
                }
            }

            // Lists are emptied so a later ConnectAndStartObjects rebuilds the routing from
            // scratch.
            _trackRouters.Clear();
            _trackRouteEntries.Clear();
        }

        public override void Disconnect()
        {
            base.Disconnect();

            // Remove track routers
            if (_file.MidiPortAssignments != null)
            {
                foreach (var a in _file.MidiPortAssignments)
                {
                    // The port each filter was added to isn't recorded, so the filter is removed
                    // from every port's muxer.
                    _mediaPlayer.MidiPorts.ForEach(x => x._midiMuxer.Inputs.Remove(a.MidiFilter));
                    a.MidiFilter.MidiSource = null;
                }
            }

            // The routers list is null if the file was never started, so there is nothing to remove.
            for (int i = 0; _trackRouters != null && i < _trackRouters.Count; i++)
            {
                _trackRouters[i].MidiSource = null;
                _trackRouters[i].Dispose();
            }

            _trackRouters = null;

            _midiPlayer.Dispose();
            _midiPlayer = null;
        }

        /// <summary>
        /// Hands out the method itself, so each call of the returned delegate reads the routers'
        /// current levels.
        /// </summary>
        public override Func<MidiActivityLevel> GetMidiActivity() => ReadMidiActivity;

        public override void SetGain(float gain)
        {
            // The file's own gain still scales the new player gain.
            _midiPlayer.Gain = gain * _file.Gain;
        }

        public override void SetSpeed(float speed)
        {
            _midiPlayer.PlaybackSpeed = speed * _file.Speed;
        }

        public override void SetResetControllers(bool value)
        {
            _midiPlayer.ResetControllers = value;
        }

        public override void SetTranspose(int transpose)
        {
            // Before ConnectAndStartObjects no entries exist; entries made later start from
            // TotalTranspose instead.
            _trackRouteEntries?.ForEach(x => x.Transpose = transpose);
        }

    }
}
