/*
 * Holds settings for two fast-forward speeds, each with a repeat value plus a step in musical
 * measures or in realtime milliseconds, as a plain struct that Topten.JsonKit reads and writes
 * under short keys.
 */
using System.Reflection;
using Topten.JsonKit;

namespace Obvolio.Core
{
    [Obfuscation(ApplyToMembers = true, Exclude = true)]
    public struct FastForwardMetrics
    {
        /// <summary>
        /// Default is a mutable static field, not a constant. Reading it yields a copy, but
        /// assigning a member through FastForwardMetrics.Default changes the shared defaults.
        /// </summary>
        public static FastForwardMetrics Default = new FastForwardMetrics()
        {
            MusicalRepeatSpeed1 = 1000,
            MusicalRepeatSpeed2 = 1000,
            MusicalMeasuresSpeed1 = 1,
            MusicalMeasuresSpeed2 = 4,

            RealtimeRepeatSpeed1 = 1000,
            RealtimeRepeatSpeed2 = 1000,
            RealtimeMillisecondsSpeed1 = 2000,
            RealtimeMillisecondsSpeed2 = 10000,
        };

        [JsonAttribute("mr1")] public int MusicalRepeatSpeed1;
        [JsonAttribute("ms1")] public int MusicalMeasuresSpeed1;
        [JsonAttribute("mr2")] public int MusicalRepeatSpeed2;
        [JsonAttribute("ms2")] public int MusicalMeasuresSpeed2;

        [JsonAttribute("rr1")] public int RealtimeRepeatSpeed1;
        [JsonAttribute("rs1")] public int RealtimeMillisecondsSpeed1;
        [JsonAttribute("rr2")] public int RealtimeRepeatSpeed2;
        [JsonAttribute("rs2")] public int RealtimeMillisecondsSpeed2;
    }
}
