/*
 * Reads and writes a MIDI port's assignments as if only one were allowed, by wrapping the
 * list-based GetAssignments and SetAssignments.
 */
using System.Collections.Generic;
using Topten.JsonKit;

namespace Obvolio.Ports
{
    public static class IMidiPortExtensions
    {
        public static string GetSingleAssignment(this IMidiPort This, object config)
        {
            var assignments = This.GetAssignments(config);
            // Returns null both when nothing is assigned and when several entries are assigned.
            if (assignments == null || assignments.Count != 1)
                return null;
            return assignments[0];
        }

        public static void SetSingleAssignment(this IMidiPort This, object config, string value)
        {
            // A null value clears the assignments instead of storing a list that holds null.
            if (value == null)
            {
                This.SetAssignments(config, null);
            }
            else
            {
                This.SetAssignments(config, new List<string>() { value });
            }
        }
    }
}
