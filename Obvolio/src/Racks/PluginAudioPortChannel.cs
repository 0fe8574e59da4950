/*
 * Holds one named channel of a plugin audio port and the list of assignments that route it,
 * exposed through the audio port channel interface.
 */
using Obvolio.Ports;
using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class PluginAudioPortChannel : IAudioPortChannel
    {
        [Json("assignments")] private List<PluginAudioPortChannelAssignment> _assignments = new List<PluginAudioPortChannelAssignment>();

        [Json("name")]
        public string Name { get; set; }

        public List<PluginAudioPortChannelAssignment> Assignments => _assignments;
        /// <summary>
        /// The config argument is not used, so every configuration gets the same assignment list.
        /// </summary>
        public IEnumerable<IAudioPortChannelAssignment> GetAssignments(object config) => _assignments;
        public void SetAssignments(object config, IEnumerable<IAudioPortChannelAssignment> assignments)
        {
            // Clearing first makes this replace the assignments rather than append to them; every
            // item must be a PluginAudioPortChannelAssignment for the cast to succeed.
            _assignments.Clear();
            _assignments.AddRange(assignments.Cast<PluginAudioPortChannelAssignment>());
        }

        public IAudioPortChannelAssignment CreateAssignment()
        {
            return new PluginAudioPortChannelAssignment();
        }
    }
}
