/*
 * Bit flags for MIDI and audio input and output ports, which combine, e.g. MidiInput | AudioOutput
 * is 9.
 */
using System;
using System.Reflection;

namespace Obvolio.Recordings
{

    [Flags]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum AutoRecordPortFlags
    {
        MidiInput = 1,
        MidiOutput = 2,
        AudioInput = 4,
        AudioOutput = 8,
    }
}
