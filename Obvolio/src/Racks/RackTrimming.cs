/*
 * Finds plugin ports in a rack that no route uses, and can remove a list of ports from their
 * plugins. FindUnusedPorts puts every audio and MIDI port of the filtered plugins into four sets
 * split by direction. It then walks every route of every rack object and strikes out ports the
 * live route refers to, and ports referred to by any saved state whose Source or Target behaviour
 * is on. Whatever is left is returned. RemovePorts takes such a list and writes each owner's port
 * lists back without those ports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;

namespace Obvolio.Racks
{
    public class RackTrimming
    {
        /// <summary>
        /// The filter limits only which plugins' ports are candidates; routes on every rack object
        /// are still scanned.
        /// </summary>
        public static List<IPluginPort> FindUnusedPorts(RackBase rack, Func<Plugin, bool> filter)
        {
            HashSet<PluginMidiPort> midiInPorts = new HashSet<PluginMidiPort>();
            HashSet<PluginMidiPort> midiOutPorts = new HashSet<PluginMidiPort>();
            HashSet<PluginAudioPort> audioInPorts = new HashSet<PluginAudioPort>();
            HashSet<PluginAudioPort> audioOutPorts = new HashSet<PluginAudioPort>();

            foreach (var p in rack.Objects.OfType<Plugin>().Where(filter))
            {
                foreach (var port in p.AudioPorts)
                {
                    if (port.IsInput)
                        audioInPorts.Add(port);
                    else
                        audioOutPorts.Add(port);
                }

                foreach (var port in p.MidiPorts)
                {
                    if (port.IsInput)
                        midiInPorts.Add(port);
                    else
                        midiOutPorts.Add(port);
                }
            }

            // Finds the target plugin by kind and name and resolves the port name before looking
            // it up. A missing object, a non-plugin target or an unknown port leaves the sets
            // unchanged.
            Action<RoutableObjectKind, string, string> RemoveUsedMidiInPort = (targetKind, targetName, portName) =>
            {
                var target = rack.FindObject(targetKind, targetName) as Plugin;
                if (target == null)
                    return;

                var port = target.GetMidiTargetPort(target.ResolveMidiTarget(portName)) as PluginMidiPort;
                if (port == null)
                    return;
                midiInPorts.Remove(port);
            };



            // The source is the object that owns the route; the port it finds is taken out of both
            // MIDI sets.
            Action<RoutableObject, string> RemoveUsedMidiOutPort = (obj, portName) =>
            {
                var source = obj as Plugin;
                if (source == null)
                    return;

                var port = source.GetMidiSourcePort(portName);
                if (port == null)
                    return;
                midiInPorts.Remove(port);
                midiOutPorts.Remove(port);
            };

            // Same lookup as the MIDI input case, but through the audio target resolver.
            Action<RoutableObjectKind, string, string> RemoveUsedAudioInPort = (targetKind, targetName, portName) =>
            {
                var target = rack.FindObject(targetKind, targetName) as Plugin;
                if (target == null)
                    return;

                var port = target.GetAudioTargetPort(target.ResolveAudioTarget(portName));
                if (port == null)
                    return;
                audioInPorts.Remove(port);
            };



            // The source port is looked up on the object owning the route and taken out of the
            // audio output set.
            Action<RoutableObject, string> RemoveUsedAudioOutPort = (obj, portName) =>
            {
                var source = obj as Plugin;
                if (source == null)
                    return;

                var port = source.GetAudioSourcePort(portName);
                if (port == null)
                    return;
                audioOutPorts.Remove(port);
            };

            foreach (var obj in rack.Objects)
            {
                foreach (var route in obj.Routes)
                {
                    // MIDI route?
                    if (route is MidiRoute mr)
                    {
                        // Remove port in the current config
                        RemoveUsedMidiInPort(route.TargetKind, route.TargetName, route.TargetPort);
                        RemoveUsedMidiOutPort(obj, route.SourcePort);

                        // Remove any other ports potentially used by saved states
                        var sm = ((IObjectWithState)route).StateManager;
                        // Each rack state's id is looked up in the route's state manager; states
                        // with nothing saved for this route come back null and are skipped.
                        foreach (var savedState in rack.States.Select(x => (MidiRoute.SavedState)sm.GetState(x.id)).Where(x => x != null))
                        {
                            // Saved targets and sources count as used only while the route's state
                            // manager reports the matching behaviour on.
                            if (sm.GetBehaviour(MidiRoute.Behaviour.Target))
                                RemoveUsedMidiInPort(savedState.TargetKind, savedState.TargetName, savedState.TargetPort);
                            if (sm.GetBehaviour(MidiRoute.Behaviour.Source))
                                RemoveUsedMidiOutPort(obj, savedState.SourcePort);
                        }
                    }

                    // Audio route?
                    if (route is AudioRoute ar)
                    {
                        // Remove port in the current config
                        RemoveUsedAudioInPort(route.TargetKind, route.TargetName, route.TargetPort);
                        RemoveUsedAudioOutPort(obj, route.SourcePort);

                        // Remove any other ports potentially used by saved states
                        var sm = ((IObjectWithState)route).StateManager;
                        // Same pass as for MIDI routes, with audio route saved states and
                        // behaviours.
                        foreach (var savedState in rack.States.Select(x => (AudioRoute.SavedState)sm.GetState(x.id)).Where(x => x != null))
                        {
                            if (sm.GetBehaviour(AudioRoute.Behaviour.Target))
                                RemoveUsedAudioInPort(savedState.TargetKind, savedState.TargetName, savedState.TargetPort);
                            if (sm.GetBehaviour(AudioRoute.Behaviour.Source))
                                RemoveUsedAudioOutPort(obj, savedState.SourcePort);
                        }
                    }
                }
            }

            // Return port list
            var ret = new List<IPluginPort>();
            // Both the audio and the MIDI sets are included in the result.
            ret.AddRange(audioInPorts);
            // The result holds audio inputs, audio outputs, MIDI inputs, then MIDI outputs; within
            // each group the order is the hash set's.
            ret.AddRange(audioOutPorts);
            ret.AddRange(midiInPorts);
            ret.AddRange(midiOutPorts);
            return ret;
        }

        /// <summary>
        /// Each distinct owner is handled once: its port lists are copied, the listed ports are
        /// removed from the copies, and only the changed kinds are assigned back.
        /// </summary>
        public static void RemovePorts(List<IPluginPort> ports)
        {
            // Group by owner
            foreach (var owner in ports.Select(x => x.Owner).Distinct().ToList())
            {
                // Remove unused ports
                var audioPorts = owner.AudioPorts?.ToList();
                var midiPorts = owner.MidiPorts?.ToList();
                bool removedAudio = false, removedMidi = false;
                // IsMidi decides which copied list a port is removed from.
                foreach (var x in ports.Where(x => x.Owner == owner))
                {
                    if (x.IsMidi)
                    {
                        midiPorts.Remove(x as PluginMidiPort);
                        removedMidi = true;
                    }
                    else
                    {
                        audioPorts.Remove(x as PluginAudioPort);
                        removedAudio = true;
                    }
                }

                // The setters run at most once per kind per owner, and only when a port of that
                // kind was removed.
                if (removedAudio)
                    owner.AudioPorts = audioPorts;
                if (removedMidi)
                    owner.MidiPorts = midiPorts;
            }
        }
    }
}
