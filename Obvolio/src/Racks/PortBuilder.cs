/*
 * Builds the audio port list for a plugin host from the port info the plugin reports.
 * CreatePortsForPlugin builds input and output ports separately with CreatePorts, which names each
 * port and channel from speaker masks and gives each channel one assignment. CreateDryAssignments
 * then adds pass-through routes from inputs to outputs with matching names. Only after that are "
 * In" and " Out" appended and names made unique within each direction. The inputs are returned
 * first, followed by the outputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;
using Obvolio.Utils;

namespace Obvolio.Racks
{
    public class PortBuilder
    {
        /// <summary>
        /// Returns a translated label for a single speaker flag or for a whole layout mask, and
        /// null for any other mask. CreatePorts treats null as the cue to fall back to a generic
        /// name.
        /// </summary>
        static string SpeakerMaskToName(SpeakerMask mask)
        {
            switch (mask)
            {
                case SpeakerMask.L:
                    return Translation.T("L");

                case SpeakerMask.R:
                    return Translation.T("R");

                case SpeakerMask.C:
                    return Translation.T("C");

                case SpeakerMask.Lfe:
                    return Translation.T("Lfe");

                case SpeakerMask.Ls:
                    return Translation.T("Ls");

                case SpeakerMask.Rs:
                    return Translation.T("Rs");

                case SpeakerMask.Lc:
                    return Translation.T("Lc");

                case SpeakerMask.Rc:
                    return Translation.T("Rc");

                case SpeakerMask.Cs:
                    return Translation.T("Cs");

                case SpeakerMask.Sl:
                    return Translation.T("Sl");

                case SpeakerMask.Sr:
                    return Translation.T("Sr");

                case SpeakerMask.Tm:
                    return Translation.T("Tm");

                case SpeakerMask.Tfl:
                    return Translation.T("Tfl");

                case SpeakerMask.Tfc:
                    return Translation.T("Tfc");

                case SpeakerMask.Tfr:
                    return Translation.T("Tfr");

                case SpeakerMask.Trl:
                    return Translation.T("Trl");

                case SpeakerMask.Trc:
                    return Translation.T("Trc");

                case SpeakerMask.Trr:
                    return Translation.T("Trr");

                case SpeakerMask.Lfe2:
                    return Translation.T("Lfe2");

                case SpeakerMask.Mono:
                    return Translation.T("Mono");

                case SpeakerMask.W:
                    return Translation.T("W");

                case SpeakerMask.X:
                    return Translation.T("X");

                case SpeakerMask.Y:
                    return Translation.T("Y");

                case SpeakerMask.Z:
                    return Translation.T("Z");

                case SpeakerMask.Tsl:
                    return Translation.T("Tsl");

                case SpeakerMask.Tsr:
                    return Translation.T("Tsr");

                case SpeakerMask.Lcs:
                    return Translation.T("Lcs");

                case SpeakerMask.Rcs:
                    return Translation.T("Rcs");

                case SpeakerMask.Bfl:
                    return Translation.T("Bfl");

                case SpeakerMask.Bfc:
                    return Translation.T("Bfc");

                case SpeakerMask.Bfr:
                    return Translation.T("Bfr");

                case SpeakerMask.Empty:         return Translation.T("Empty");
                case SpeakerMask.Stereo:        return Translation.T("Stereo");
                case SpeakerMask.Stereo_LsRs:   return Translation.T("Stereo (Ls Rs)");
                case SpeakerMask.Stereo_LcRc:   return Translation.T("Stereo (Lc Rc)");
                case SpeakerMask.Stereo_SlSr:   return Translation.T("Stereo (Sl Sr)");
                case SpeakerMask.Stereo_CLfe:   return Translation.T("Stereo (C Lfe)");
                case SpeakerMask.LRC:           return Translation.T("LRC");
                case SpeakerMask.LRS:           return Translation.T("LRS");
                case SpeakerMask.LRC_Lfe:       return Translation.T("LRC+Lfe");
                case SpeakerMask.LRS_Lfe:       return Translation.T("LRS+Lfe");
                case SpeakerMask.LRCS:          return Translation.T("LRCS");
                case SpeakerMask.Quadro:        return Translation.T("Quadro");
                case SpeakerMask.LRCS_Lfe:      return Translation.T("LRCS+Lfe");
                case SpeakerMask.Quadro_Lfe:    return Translation.T("Quadro+Lfe");
                case SpeakerMask.Cine_50:       return Translation.T("5.0");
                case SpeakerMask.Cine_51:       return Translation.T("5.1");
                case SpeakerMask.Cine_60:       return Translation.T("6.0 Cinema");
                case SpeakerMask.Music_60:      return Translation.T("6.0 Music");
                case SpeakerMask.Cine_61:       return Translation.T("6.1 Cinema");
                case SpeakerMask.Music_61:      return Translation.T("6.1 Music");
                case SpeakerMask.Cine_70:       return Translation.T("7.0 Cinema");
                case SpeakerMask.Music_70:      return Translation.T("7.0 Music");
                case SpeakerMask.Cine_71:       return Translation.T("7.1 Cinema");
                case SpeakerMask.Cine_71_FullRear:return Translation.T("7.1 Cine Full Rear");
                case SpeakerMask.Music_71:      return Translation.T("7.1 Music");
                case SpeakerMask.Cine_80:       return Translation.T("8.0 Cinema");
                case SpeakerMask.Music_80:      return Translation.T("8.0 Music");
                case SpeakerMask.Cine_81:       return Translation.T("8.1 Cinema");
                case SpeakerMask.Music_81:      return Translation.T("8.1 Music");
                case SpeakerMask.BFormat:       return Translation.T("BFormat");
                case SpeakerMask.Cube_80:       return Translation.T("8.0 Cube");
                case SpeakerMask.Cine_71_CTop:  return Translation.T("7.1 Cinema Top Center");
                case SpeakerMask.Cine_71_CHigh: return Translation.T("7.1 Cinema Center High");
                case SpeakerMask.Cine_71_FHigh: return Translation.T("7.1 Cinema Front High");
                case SpeakerMask.Cine_71_SHigh: return Translation.T("7.1 Cinema Side High");
                case SpeakerMask.MPEG_81:       return Translation.T("8.1 MPEG-3D");
                case SpeakerMask.Ext_90:        return Translation.T("9.0");
                case SpeakerMask.Ext_91:        return Translation.T("9.1");
                case SpeakerMask.Ext_100:       return Translation.T("10.0");
                case SpeakerMask.Ext_101:       return Translation.T("10.1");
                case SpeakerMask.Ext_102:       return Translation.T("10.2");
                case SpeakerMask.Ext_110:       return Translation.T("11.0");
                case SpeakerMask.Ext_111:       return Translation.T("11.1");
                case SpeakerMask.Ext_122:       return Translation.T("12.2");
                case SpeakerMask.Ext_130:       return Translation.T("13.0");
                case SpeakerMask.Ext_131:       return Translation.T("13.1");
                case SpeakerMask.Ext_222:       return Translation.T("22.2");
            }
            return null;
        }

        /// <summary>
        /// Sets the side for the default output pan. Left-hand speakers at any height map to Left
        /// and right-hand ones to Right. Everything else, including C, Lfe and combined layout
        /// masks, maps to Center.
        /// </summary>
        static PanPlacement PanPlacementFromSpeaker(SpeakerMask speaker)
        {
            switch (speaker)
            {
                case SpeakerMask.L:
                case SpeakerMask.Ls:
                case SpeakerMask.Lc:
                case SpeakerMask.Sl:
                case SpeakerMask.Tfl:
                case SpeakerMask.Trl:
                case SpeakerMask.Tsl:
                case SpeakerMask.Lcs:
                case SpeakerMask.Bfl:
                    return PanPlacement.Left;

                case SpeakerMask.R:
                case SpeakerMask.Rs:
                case SpeakerMask.Rc:
                case SpeakerMask.Sr:
                case SpeakerMask.Tfr:
                case SpeakerMask.Trr:
                case SpeakerMask.Tsr:
                case SpeakerMask.Rcs:
                case SpeakerMask.Bfr:
                    return PanPlacement.Right;
            }
            return PanPlacement.Center;
        }

        /// <summary>
        /// Sets the depth for the default output fade. Front and top-front speakers map to Front,
        /// and surround, rear-center and top-rear speakers map to Rear. The rest, such as Lfe, Sl,
        /// Sr and Tm, map to Center.
        /// </summary>
        static FadePlacement FadePlacementFromSpeaker(SpeakerMask speaker)
        {
            switch (speaker)
            {
                case SpeakerMask.L:
                case SpeakerMask.R:
                case SpeakerMask.C:
                case SpeakerMask.Lc:
                case SpeakerMask.Rc:
                case SpeakerMask.Tfl:
                case SpeakerMask.Tfc:
                case SpeakerMask.Tfr:
                    return FadePlacement.Front;

                case SpeakerMask.Ls:
                case SpeakerMask.Rs:
                case SpeakerMask.Cs:
                case SpeakerMask.Trl:
                case SpeakerMask.Trc:
                case SpeakerMask.Trr:
                case SpeakerMask.Lcs:
                case SpeakerMask.Rcs:
                    return FadePlacement.Rear;
            }

            return FadePlacement.Center;
        }

        /// <summary>
        /// Returns the value of the bit-th set bit, counting from zero at the low end, or 0 if
        /// there are fewer set bits; only bits 0 to 62 are scanned. For mask 11 (binary 1011) and
        /// bit 2, the set bits are 1, 2 and 8, so the third one, 8, is returned.
        /// </summary>
        static ulong NthBit(ulong mask, int bit)
        {
            ulong bitval = 1;
            for (int i = 0; i < 63; i++)
            {
                if ((mask & bitval)!=0)
                {
                    if (bit==0)
                        return bitval;

                    bit--;
                }

                bitval <<= 1;
            }

            return 0;
        }

        /// <summary>
        /// Builds one PluginAudioPort per reported port, and each channel carries exactly one
        /// assignment. With minimal set, ports stop being added once at least two channels have
        /// been collected. The check comes before each port, so ports of 1, 1 and 2 channels yield
        /// the first two, and a first port of 6 channels yields just that one.
        /// </summary>
        static List<PluginAudioPort> CreatePorts(PluginHost plugin, bool input, bool minimal)
        {
            // Create the ports
            var ports = new List<PluginAudioPort>();
            int chanCount = 0;
            // With zero reported ports in this direction, the result is an empty list.
            int portCount = plugin.GetAudioPortCount(input);
            for (int i = 0; i < portCount && (!minimal || chanCount<2); i++)
            {
                var info = plugin.GetAudioPortInfo(input, i);
                chanCount += info.ChannelCount;

                var port = new PluginAudioPort(input);
                ports.Add(port);
                port.Name = info.Name; 
                // The name falls back from the plugin's own name to the speaker layout label, then
                // to Mono, Stereo or a 1-based Port #n, chosen by channel count.
                if (string.IsNullOrEmpty(port.Name))
                {
                    port.Name = SpeakerMaskToName(info.Speakers);
                }
                if (string.IsNullOrEmpty(port.Name))
                {
                    if (info.ChannelCount == 1)
                    {
                        port.Name = "Mono";
                    }
                    else if (info.ChannelCount == 2)
                    {
                        port.Name = "Stereo";
                    }
                    else
                    {
                        port.Name = string.Format("Port #{0}", i + 1);
                    }
                }

                // Strip library "in" and "out" suffixes
                if (port.Name.EndsWith(" in", StringComparison.InvariantCultureIgnoreCase))
                    port.Name = port.Name.Substring(0, port.Name.Length - 3);
                // The two suffix checks run in turn, so a name ending in " out in" loses both.
                // Stripping here lets an input and an output such as "Main In" and "Main Out"
                // share the name "Main" for dry matching.
                if (port.Name.EndsWith(" out", StringComparison.InvariantCultureIgnoreCase))
                    port.Name = port.Name.Substring(0, port.Name.Length - 4);

                for (int j = 0; j < info.ChannelCount; j++)
                {
                    // Channel j takes the j-th speaker flag set in the port's mask. If that yields
                    // no label, the channel is named Ch: #n, with n counted from 1.
                    var nthSpeaker = (SpeakerMask)NthBit((ulong)info.Speakers, j);
                    var chanName = SpeakerMaskToName(nthSpeaker);
                    if (chanName == null)
                        chanName = String.Format("Ch: #{0}", j + 1);

                    var chan = new PluginAudioPortChannel() { Name = chanName };
                    port.Channels.Add(chan);

                    // MixLevel 1 is set on these first assignments only; the dry routes added
                    // later do not set it.
                    var assignment = new PluginAudioPortChannelAssignment() { MixLevel = 1 };

                    // Assign this channel
                    if (input)
                    {
                        // Inputs refer to the plugin channel as #n, where n is the port's base
                        // channel index plus j. CreateDryAssignments later builds on this text.
                        assignment.AssignedChannel = string.Format("#{0}", info.BaseChannelIndex + j);
                    }
                    else
                    {
                        // This branch runs only for outputs, so the prefix is always pluginOutput;
                        // for example, base 2 and j 1 give pluginOutput\#3. Only outputs get pan
                        // and fade placements, taken from the channel's speaker flag.
                        assignment.AssignedChannel = string.Format("plugin{0}\\#{1}", input ? "Input" : "Output", info.BaseChannelIndex + j);

                        // Setup default pan/fade placements for outputs
                        assignment.PanPlacement = PanPlacementFromSpeaker(nthSpeaker);
                        assignment.FadePlacement = FadePlacementFromSpeaker(nthSpeaker);
                    }

                    chan.Assignments.Add(assignment);
                }
            }

            return ports;
        }

        /// <summary>
        /// Lower-cases the name and turns every "out" into "in", even inside words. "Main Out"
        /// becomes "main in" and "Output" becomes "input". Null stays null.
        /// </summary>
        static string NormalizeInOutName(string a)
        {
            if (a == null)
                return null;
            return a.ToLowerInvariant().Replace("out", "in");
        }

        /// <summary>
        /// Two nulls match and a single null does not. Otherwise names match if they are identical
        /// or equal after NormalizeInOutName.
        /// </summary>
        static bool IsEquivalentPortName(string a, string b)
        {
            if (a==null && b==null)
                return true;
            if (a==null || b==null)
                return false;
            if (a == b)
                return true;

            a = NormalizeInOutName(a);
            b = NormalizeInOutName(b);
            if (a==b)
                return true;

            return false;
        }

        /// <summary>
        /// Adds pass-through routes from input channels to output channels of ports with the same
        /// normalized name. Within each name, the k-th input is paired with the k-th output, and
        /// surplus ports on either side get no routes.
        /// </summary>
        static void CreateDryAssignments(List<PluginAudioPort> inputPorts, List<PluginAudioPort> outputPorts)
        {
            foreach (string name in inputPorts.Select(x => NormalizeInOutName(x.Name)).Concat(outputPorts.Select(x => NormalizeInOutName(x.Name))).Distinct())
            {
                var inputs = inputPorts.Where(x => IsEquivalentPortName(x.Name, name)).ToList();
                var outputs = outputPorts.Where(x => IsEquivalentPortName(x.Name, name)).ToList();
                for (int i=0; i<Math.Min(inputs.Count, outputs.Count); i++)
                {
                    var inputPort = inputs[i];
                    var output = outputs[i];
                    // Equal channel counts route channel by channel. A mono input feeds every
                    // output channel, and a mono output receives every input channel. Any other
                    // mismatch, such as 2 inputs and 6 outputs, adds no route.
                    if (inputPort.Channels.Count == output.Channels.Count)
                    {
                        for (int chanNum = 0; chanNum < inputPort.Channels.Count; chanNum++)
                        {
                            // Reads the input channel's first assignment, which CreatePorts always
                            // adds, so the route looks like pluginInput\#0.
                            output.Channels[chanNum].Assignments.Add(new PluginAudioPortChannelAssignment()
                            {
                                AssignedChannel = "pluginInput\\" + inputPort.Channels[chanNum].Assignments[0].AssignedChannel
                            });
                        }
                    } 
                    else if (inputPort.Channels.Count == 1)
                    {
                        for (int chanNum = 0; chanNum < output.Channels.Count; chanNum++)
                        {
                            output.Channels[chanNum].Assignments.Add(new PluginAudioPortChannelAssignment()
                            {
                                AssignedChannel = "pluginInput\\" + inputPort.Channels[0].Assignments[0].AssignedChannel
                            });
                        }
                    }
                    else if (output.Channels.Count == 1)
                    {
                        for (int portIndex = 0; portIndex < inputPort.Channels.Count; portIndex++)
                        {
                            output.Channels[0].Assignments.Add(new PluginAudioPortChannelAssignment()
                            {
                                AssignedChannel = "pluginInput\\" + inputPort.Channels[portIndex].Assignments[0].AssignedChannel
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each port's name with the entry at the same position in what Uniquify returns.
        /// Zip pairs them in order and stops at the end of the shorter sequence.
        /// </summary>
        static void MakeNamesUnique(List<PluginAudioPort> ports)
        {
            var uniqueNames = ports.Select(x => x.Name).Uniquify();

            // Make names unique
            foreach (var i in ports.Zip(uniqueNames, (p, n) => new { port = p, name = n }))
            {
                i.port.Name = i.name;
            }
        }

        public static IEnumerable<PluginAudioPort> CreatePortsForPlugin(PluginHost plugin, bool minimal)
        {
            var inputPorts = CreatePorts(plugin, true, minimal);
            var outputPorts = CreatePorts(plugin, false, minimal);

            // Dry matching must come before the suffixes are appended, because it relies on input
            // and output names being alike.
            CreateDryAssignments(inputPorts, outputPorts);

            inputPorts.ForEach(x => x.Name = x.Name + " In");
            outputPorts.ForEach(x => x.Name = x.Name + " Out");

            // Names are made unique within each direction separately. The suffixes already make an
            // input name differ from an output name.
            MakeNamesUnique(inputPorts);
            MakeNamesUnique(outputPorts);

            // The input list itself is extended and returned, with inputs first and outputs after.
            inputPorts.AddRange(outputPorts);

            return inputPorts;
        }
    }
}
