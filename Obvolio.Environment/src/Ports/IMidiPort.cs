/*
 * Describes a MIDI source or destination port: enabled and default state, name and aliases, a
 * 16-bit channel mask, a MIDI filter, and assignment names stored per configuration object.
 */
using Obvolio.Core;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Obvolio.Ports
{
    public interface IMidiPort
    {
        bool IsSource { get; }
        bool Enabled { get; set; }
        bool Default { get; set; }
        string Name { get; set; }
        ushort ChannelMask { get; set; }
        List<string> GetAssignments(object config);
        void SetAssignments(object config, List<string> value);
        string Aliases { get; set; }
        MidiFilter MidiFilter { get; }
    }
}
