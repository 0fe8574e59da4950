/*
 * Holds the saved settings of one file in a media player and is read and written as JSON: its
 * path, playback overrides, port assignments, markers and play ranges. The active play region
 * lives in plain fields (start, end, view bounds, loop count) that mirror the current
 * MediaPlayRange. Choosing a range copies its values into the fields, and saving copies the fields
 * back. Editing the region through SetPlayRange moves to a temporary range so that a saved one
 * isn't altered. Changes are reported to the owning media player through OnModified, and events
 * announce range and loop changes.
 */
using Topten.JsonKit;
using Obvolio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Obvolio.Racks
{
    public class MediaFile : IJsonLoaded
    {
        public string OriginalName;

        [JsonAttribute("name")] string _name;
        [JsonAttribute("filename")] string _fileName;
        /// <summary>
        /// Path relative to the rack file, refreshed by OnWillSave and used by OnDidLoad to
        /// relocate the media.
        /// </summary>
        [JsonAttribute("relativeFilename")] string _relativeFilename;

        /// <summary>
        /// Speed and gain multiply the media player's values; 1.0 leaves them unchanged.
        /// </summary>
        [JsonAttribute("speed")] float _speed = 1.0f;
        [JsonAttribute("transpose")] int _transpose = 0;
        /// <summary>
        /// Null means no override; ConnectedMidiFile only applies the tempo and time signature when
        /// they are set.
        /// </summary>
        [JsonAttribute("tempo")] double? _tempo = null;
        [JsonAttribute("timeSignature")] TimeSignature? _timeSignature = null;
        /// <summary>
        /// Defaults to true, so a file ignores the player's transpose unless this is changed.
        /// </summary>
        [JsonAttribute("ignoreGlobalTranspose")] bool _ignoreGlobalTranspose = true;
        [JsonAttribute("gain")] float _gain = 1.0f;

        [JsonAttribute("audioPortAssignments")] public List<MediaPlayerAudioPortChannelAssignment> AudioPortAssignments = new List<MediaPlayerAudioPortChannelAssignment>();
        [JsonAttribute("midiPortAssignments")] public List<MediaPlayerMidiPortAssignment> MidiPortAssignments = new List<MediaPlayerMidiPortAssignment>();

        [JsonAttribute("timeFormat")] TimeFormat _timeFormat = TimeFormat.BarsBeats;
        [JsonAttribute("markers", KeepInstance = true)] List<MediaMarker> _markers = new List<MediaMarker>();

        [JsonAttribute("playRanges", KeepInstance = true)] List<MediaPlayRange> _playRanges = new List<MediaPlayRange>();
        /// <summary>
        /// Positions are in ticks; an end of -1 means the end of the file, and the view bounds use
        /// the same defaults.
        /// </summary>
        [JsonAttribute("startPosition")] long _startPosition;
        [JsonAttribute("endPosition")] long _endPosition = -1;
        [JsonAttribute("viewStartPosition")] long _viewStartPosition;
        [JsonAttribute("viewEndPosition")] long _viewEndPosition = -1;
        [JsonAttribute("loopCount")] int _loopCount = 1;
        /// <summary>
        /// Range name read from JSON, held only until OnJsonLoaded matches it to a range.
        /// </summary>
        string _currentPlayRangeName;
        MediaPlayRange _currentPlayRange;
        /// <summary>
        /// True while the CurrentPlayRange setter raises its events; writes from handlers to the
        /// positions and loop count are ignored then and can't turn the new range into a temporary
        /// one.
        /// </summary>
        bool _switchingPlayRange;

        public MediaFile()
        {}

        public MediaPlayer Owner
        {
            get; set;
        }

        /// <summary>
        /// The name of this play video and it's slot in the media player
        /// </summary>
        public string Name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>
        /// The full path of the movie file
        /// </summary>
        public string FileName
        {
            get => _fileName; 
            set
            {
                // The time format is picked only for the first file name: MIDI gets bars and
                // beats, anything else gets timecode; setting a new file name later keeps whatever
                // format was chosen.
                if (string.IsNullOrEmpty(_fileName))
                {
                    if (MediaPlayer.DetermineMediaFileType(value) == MediaFileType.Midi)
                    {
                        _timeFormat = TimeFormat.BarsBeats;
                    }
                    else
                    {
                        _timeFormat = TimeFormat.Timecode;
                    }
                }
                _fileName = value;
            }
        }

        /// <summary>
        /// Override the tempo (only applies to MIDI files)
        /// </summary>
        public double? Tempo
        {
            get => _tempo;
            set => _tempo = value;
        }

        /// <summary>
        /// Override the time signature (only applies to MIDI files)
        /// </summary>
        public TimeSignature? TimeSignature
        {
            get => _timeSignature;
            set => _timeSignature = value;
        }

        /// <summary>
        /// Set the playback speed
        /// </summary>
        public float Speed
        {
            get => _speed; 
            set => _speed = value;
        }

        /// <summary>
        /// Set the transpose amount
        /// </summary>
        public int Transpose
        {
            get => _transpose; 
            set => _transpose = value;
        }

        /// <summary>
        /// When true, the transposition applied to the owning MediaPlayer will not be applied
        /// </summary>
        public bool IgnoreGlobalTranspose
        {
            get => _ignoreGlobalTranspose;
            set => _ignoreGlobalTranspose = value;
        }

        /// <summary>
        /// Gets or sets the gain
        /// </summary>
        public float Gain
        {
            get => _gain;
            set => _gain = value;
        }

        /// <summary>
        /// Returns the type of media file this is
        /// </summary>
        public MediaFileType Type => MediaPlayer.DetermineMediaFileType(_fileName);

        public void OnModified()
        {
            // A file not yet attached to a media player reports nothing.
            if (Owner != null)
                Owner.OnModified(false, ModifySource.MediaPlayer);
        }

        /// <summary>
        /// Called just before the file gets saved to disk
        /// </summary>
        internal void OnWillSave(string rackPath)
        {
            // Stored relative to the rack so the rack and its media can be moved together.
            _relativeFilename = Utils.RelativePath.FindToFile(rackPath, _fileName);
        }

        /// <summary>
        /// Called just after the file has been loaded from disk but before
        /// the media player has been fully initialized
        /// </summary>
        internal void OnDidLoad(string rackPath)
        {
            if (_relativeFilename != null)
            {
                string absPath = Utils.RelativePath.ResolveFromFile(rackPath, _relativeFilename);
                // The relative path wins only when a file exists there; otherwise the saved
                // absolute path is kept.
                if (File.Exists(absPath))
                {
                    _fileName = absPath;
                }
            }
        }

        /// <summary>
        /// Create an channel mapping for this video file
        /// </summary>
        public void CreateDefaultPortAssignments(MediaPlayer player, Player file)
        {
            // Without an opened player there is nothing to inspect.
            if (file == null)
                return;

            // Only the first port of the matching kind is used, and any type other than Audio
            // takes the MIDI branch. Audio assignments are appended to the existing list, while
            // MIDI assignments replace it.
            if (Type == MediaFileType.Audio)
            {
                if (player.AudioPorts.Count > 0)
                {
                    var port = player.AudioPorts[0];
                    var audioPlayer = (AudioPlayer) file;

                    // A one-channel port gets every source channel mixed down at an equal share,
                    // e.g. a stereo file gives two assignments at mix level 0.5.
                    if (port.Channels.Count == 1)
                    {
                        // Single channel player
                        for (int i = 0; i < audioPlayer.ChannelCount; i++)
                        {
                            var assignment = new MediaPlayerAudioPortChannelAssignment()
                            {
                                PortName = port.Name,
                                PortChannel = port.Channels[0].Name,
                                SourceChannel = i,
                                FadePlacement = FadePlacement.Any,
                                PanPlacement = PanPlacement.Any,
                                MixLevel = 1.0f / audioPlayer.ChannelCount,
                            };

                            AudioPortAssignments.Add(assignment);
                        }
                    }
                    else
                    {
                        // Source channel i goes to port channel i up to the smaller count, e.g. a
                        // six-channel file on a stereo port yields two assignments.
                        for (int i = 0; i < Math.Min(audioPlayer.ChannelCount, player.AudioPorts[0].Channels.Count); i++)
                        {
                            var portChannel = player.AudioPorts[0].Channels[i];

                            var assignment = new MediaPlayerAudioPortChannelAssignment()
                            {
                                PortName = player.AudioPorts[0].Name,
                                PortChannel = portChannel.Name,
                                SourceChannel = i,
                                FadePlacement = FadePlacement.Any,
                                MixLevel = 1.0f,
                            };

                            // Multi-channel sources pan their first two channels left and right; a
                            // mono source keeps the default pan placement.
                            if (audioPlayer.ChannelCount > 1)
                            {
                                if (i == 0)
                                {
                                    assignment.PanPlacement = PanPlacement.Left;
                                }
                                else if (i == 1)
                                {
                                    assignment.PanPlacement = PanPlacement.Right;
                                }
                                else
                                {
                                    assignment.PanPlacement = PanPlacement.Any;
                                }
                            }

                            AudioPortAssignments.Add(assignment);
                        }
                    }
                }
            }
            else
            {
                if (player.MidiPorts.Count > 0)
                {
                    var port = player.MidiPorts[0];
                    var midiPlayer = (MidiPlayer)file;

                    // One assignment per track; tracks not marked ShouldRoute get a null port
                    // name.
                    MidiPortAssignments = new List<MediaPlayerMidiPortAssignment>();

                    for (int i=0; i<midiPlayer.Tracks.Count; i++)
                    {
                        var assignment = new MediaPlayerMidiPortAssignment()
                        {
                            SourceTrack = i,
                            PortName = midiPlayer.Tracks[i].ShouldRoute ?  port.Name : null,
                        };

                        MidiPortAssignments.Add(assignment);
                    }
                }
            }
        }

        public void CreateDefaultPortAssignments(MediaPlayer player)
        {
            try
            {
                // A temporary player is opened only to read channel or track counts and is
                // disposed afterwards; if opening it fails, the error is ignored and nothing is
                // added.
                using (var file = MediaPlayer.CreatePlayer(_fileName))
                {
                    CreateDefaultPortAssignments(player, file);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The list of markers in this media file
        /// </summary>
        public List<MediaMarker> Markers => _markers;

        /// <summary>
        /// Gets the list of saved play ranges
        /// </summary>
        public List<MediaPlayRange> PlayRanges => _playRanges;

        // Save the current play range name
        [JsonAttribute("currentPlayRange")]
        string CurrentPlayRangeName
        {
            // Serialized through the live range's name; on load the name is only stored, and
            // OnJsonLoaded resolves it once all ranges exist.
            get => _currentPlayRange == null ? null : _currentPlayRange.Name;
            set => _currentPlayRangeName = value;
        }

        /// <summary>
        /// Get the current play range
        /// </summary>
        public MediaPlayRange CurrentPlayRange
        {
            get => _currentPlayRange;
            set
            {
                // Reselecting the current range does nothing, so its fields aren't reloaded.
                if (_currentPlayRange == value)
                    return;

                // When leaving a range, a temporary one is discarded and a saved one gets the
                // current positions written back into it.
                if (_currentPlayRange != null)
                {
                    if (_currentPlayRange.Temporary)
                    {
                        _playRanges.Remove(_currentPlayRange);
                    }
                    else
                    {
                        SavePlayRange();
                    }
                }

                _currentPlayRange = value;

                if (value != null)
                {
                    _loopCount = value.LoopCount;
                    _startPosition = value.StartPosition;
                    _endPosition = value.EndPosition;
                    _viewStartPosition = value.ViewStartPosition;
                    _viewEndPosition = value.ViewEndPosition;

                }
                else
                {
                    // Clearing the range resets to the defaults: start 0, end -1 (end of file) and
                    // one loop.
                    _loopCount = 1;
                    _startPosition = 0;
                    _endPosition = -1;
                    _viewStartPosition = 0;
                    _viewEndPosition = -1;
                }

                // The guard stays set through all four events, so handlers can't trigger
                // EnsureTemporaryRange or alter the loop count while the switch is in progress.
                _switchingPlayRange = true;

                if (PlayRangeChanged != null)
                    PlayRangeChanged();

                if (LoopCountChanged != null)
                    LoopCountChanged();


                if (CurrentPlayRangeChanged != null)
                    CurrentPlayRangeChanged();

                if (CurrentPlayRangeNameChanged != null)
                    CurrentPlayRangeNameChanged();

                _switchingPlayRange = false;
            }
        }

        /// <summary>
        /// Occurs when switching between saved play ranges
        /// </summary>
        public event Action CurrentPlayRangeChanged;

        /// <summary>
        /// Occurs when the name of the current play range changes
        /// </summary>
        public event Action CurrentPlayRangeNameChanged;

        /// <summary>
        /// Save the current play range
        /// </summary>
        public void SavePlayRange(string name)
        {
            // Names are unique, so any range with this name is dropped first. If the current saved
            // range already has this name, it is removed and replaced by a new range with the same
            // positions.
            _playRanges.RemoveAll(x => x.Name == name);
            // A temporary range is promoted in place rather than copied.
            if (_currentPlayRange != null && _currentPlayRange.Temporary)
            {
                _currentPlayRange.Temporary = false;
                _currentPlayRange.Name = name;
            }
            else
            {
                _currentPlayRange = new MediaPlayRange { Name = name };
                _playRanges.Add(_currentPlayRange);
            }
            SavePlayRange();

            if (CurrentPlayRangeNameChanged != null)
                CurrentPlayRangeNameChanged();

        }

        public void SavePlayRange()
        {
            // Copies the live positions and loop count into the current range, then keeps the list
            // sorted and marks the owner modified even when no range is current.
            if (_currentPlayRange != null)
            {
                _currentPlayRange.StartPosition = StartPosition;
                _currentPlayRange.EndPosition = EndPosition;
                _currentPlayRange.ViewStartPosition = ViewStartPosition;
                _currentPlayRange.ViewEndPosition = ViewEndPosition;
                _currentPlayRange.LoopCount = LoopCount;
            }

            SortPlayRanges();

            OnModified();
        }

        public void SortPlayRanges()
        {
            // Orders by start, then end, then name ignoring case; e.g. ranges (0,100) and (0,50)
            // sort with (0,50) first.
            _playRanges.Sort((a, b) =>
            {
                if (a.StartPosition < b.StartPosition)
                    return -1;
                if (a.StartPosition > b.StartPosition)
                    return 1;

                if (a.EndPosition < b.EndPosition)
                    return -1;
                if (a.EndPosition > b.EndPosition)
                    return 1;

                return string.Compare(a.Name, b.Name, true);
            });
        }

        /// <summary>
        /// Rename the current play range
        /// </summary>
        public void RenamePlayRange(string name)
        {
            // Requires a current range; renaming also makes a temporary range permanent.
            _currentPlayRange.Name = name;
            _currentPlayRange.Temporary = false;
            SortPlayRanges();
            if (CurrentPlayRangeNameChanged != null)
                CurrentPlayRangeNameChanged();
            OnModified();
        }

        /// <summary>
        /// Delete the current play range
        /// </summary>
        public void DeletePlayRange()
        {
            if (_currentPlayRange != null)
            {
                var pr = _currentPlayRange;
                // Clearing through the property first runs its leave logic and resets the
                // positions to their defaults before the range is removed from the list.
                this.CurrentPlayRange = null;
                _playRanges.Remove(pr);
                OnModified();
            }
        }

        /// <summary>
        /// Makes sure edits to the region land in a temporary range; does nothing while switching
        /// or when a temporary range is already current.
        /// </summary>
        void EnsureTemporaryRange()
        {
            if (_switchingPlayRange)
                return;

            if (_currentPlayRange != null && _currentPlayRange.Temporary)
                return;

            var currentRange = _currentPlayRange;

            // Clearing the field directly bypasses the setter, so the previous saved range keeps
            // its stored positions. SavePlayRange(name) then sees no current range and creates a
            // new one from the edited fields, replacing any range that already carries the
            // temporary name.
            _currentPlayRange = null;

            SavePlayRange(Translation.T("Temporary Range"));
            _currentPlayRange.Temporary = true;

            if (currentRange != null)
            {
                _currentPlayRange.DerivedFromName = currentRange.Name;
            }
        }

        public long StartPosition => _startPosition;

        public long EndPosition => _endPosition;

        /// <summary>
        /// Sets the playback range
        /// </summary>
        /// <param name="start">The start of the range in ticks; or 0 for start of file</param>
        /// <param name="end">The end of the range in ticks; or -1 for the end of the fie</param>
        public void SetPlayRange(long start, long end)
        {
            if (_switchingPlayRange)
                return;

            // Positions are set before EnsureTemporaryRange so the new temporary range captures
            // them.
            _startPosition = start;
            _endPosition = end;
            EnsureTemporaryRange();

            if (PlayRangeChanged != null)
                PlayRangeChanged();
        }

        public event Action PlayRangeChanged;

        public long ViewStartPosition
        {
            get => _viewStartPosition;
            set
            {
                // View bounds are ignored during a switch and, unlike the loop count, don't mark
                // the file modified or create a temporary range.
                if (_switchingPlayRange)
                    return;

                _viewStartPosition = value;
            }
        }

        public long ViewEndPosition
        {
            get => _viewEndPosition;
            set
            {
                if (_switchingPlayRange)
                    return;

                _viewEndPosition = value;
            }
        }

        public int LoopCount
        {
            get => _loopCount;
            set
            {
                if (_switchingPlayRange)
                    return;

                // Loop count edits stay on the current range until it is saved or left; they don't
                // create a temporary range.
                _loopCount = value;
                if (LoopCountChanged != null)
                    LoopCountChanged();

                OnModified();
            }
        }

        public event Action LoopCountChanged;

        /// <summary>
        /// Gets or sets the time format (timecode or bars:beats)
        /// </summary>
        public TimeFormat TimeFormat
        {
            get => _timeFormat;
            set
            {
                _timeFormat = value;
                OnModified();
            }
        }

        public void OnJsonLoaded(IJsonReader r)
        {
            // Binds the stored name to the loaded range; a name with no matching range leaves no
            // range current.
            if (_currentPlayRangeName != null)
            {
                _currentPlayRange = _playRanges.FirstOrDefault(x => x.Name == _currentPlayRangeName);
                _currentPlayRangeName = null;
            }
        }




    }
}
