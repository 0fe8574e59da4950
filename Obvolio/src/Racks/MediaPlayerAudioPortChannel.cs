/*
 * One named channel of a media player output port; only its name is serialized. Its interface
 * assignment methods yield nothing or throw. Assignments are instead buffered per media file
 * through RegisterAssignmentForEditing. ApplyAssignmentsAfterEditing then stamps them with the
 * port and channel names and appends them to each file's AudioPortAssignments.
 */
using System.Collections.Generic;
using Obvolio.Ports;

namespace Obvolio.Racks
{
    // Channel 
    public class MediaPlayerAudioPortChannel : Obvolio.Ports.IAudioPortChannel
    {
        [Topten.JsonKit.JsonAttribute("name")]
        public string Name { get; set; }

        /* Editing / Undo Stuff */

        Dictionary<MediaFile, List<MediaPlayerAudioPortChannelAssignment>> _assignments;

        internal void RegisterAssignmentForEditing(MediaFile file, MediaPlayerAudioPortChannelAssignment assignment)
        {
            if (_assignments == null)
            {
                _assignments = new Dictionary<MediaFile, List<MediaPlayerAudioPortChannelAssignment>>();
            }

            if (_assignments.ContainsKey(file))
            {
                _assignments[file].Add(assignment);
            }
            else
            {
                // First assignment seen for this file starts its list.
                _assignments[file] = new List<MediaPlayerAudioPortChannelAssignment>()
                {
                    assignment
                };
            }
        }

        /// <summary>
        /// Names are read when applying, not when registering, so the names current at this point
        /// are written into every buffered assignment.
        /// </summary>
        internal void ApplyAssignmentsAfterEditing(string portName)
        {
            if (_assignments == null)
                return;

            foreach (var a in _assignments)
            {
                a.Value.ForEach(x =>
                {
                    x.PortName = portName;
                    x.PortChannel = Name;
                });

                var songFile = a.Key;
                if (songFile.AudioPortAssignments == null)
                {
                    // The buffered list object itself becomes the file's list; otherwise the
                    // entries are appended to the existing ones.
                    songFile.AudioPortAssignments = a.Value;
                }
                else
                {
                    songFile.AudioPortAssignments.AddRange(a.Value);
                }
            }

            // Clearing the buffer makes a repeated call do nothing instead of appending the same
            // assignments twice.
            _assignments = null;
        }

        // IAudioPortChannel implementation

        public IEnumerable<IAudioPortChannelAssignment> GetAssignments(object config)
        {
            // Always yields an empty sequence.
            yield break;
        }

        public IAudioPortChannelAssignment CreateAssignment()
        {
            throw new System.NotSupportedException();
        }

        public void SetAssignments(object config, IEnumerable<IAudioPortChannelAssignment> assignments)
        {
            throw new System.NotSupportedException();
        }
    }

}
