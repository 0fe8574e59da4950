/*
 * Stores saved per-object state in a string-keyed dictionary that travels with an arrangement.
 * Callers read and write entries by object ID, and a null state means "no entry". ConvertTriggers
 * rewrites old "trigger." entries as binding entries.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Dynamic;
using Obvolio.Core;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    /// <summary>
    /// Represents a blob of information saved and loaded to/from an arrangement
    /// </summary>
    public class ExternalState : Dictionary<string, object>
    {
        // Constructors
        public ExternalState()
        {
        }

        public bool IsEmpty
        {
            get { return Count == 0; }
        }

        // Convert trigger states
        public void ConvertTriggers()
        {
            // The matching keys are copied with ToList first because the loop removes and adds
            // entries. For example, "trigger.5" becomes "binding." plus (5 + ConvertedIDBase).
            foreach (var key in Keys.Where(x => x.StartsWith("trigger.")).ToList())
            {
                var oldState = this[key];
                Remove(key);

                // Substring(8) skips the "trigger." prefix, and int.Parse throws if what remains
                // is not a number.
                int index = int.Parse(key.Substring(8));
                var triggerState = Json.Reparse<Obvolio.Triggers.Trigger.SavedState>(oldState);
                var newState = new Binding.SavedState();
                Obvolio.Triggers.TriggerManager.ConvertState(triggerState, newState);
                this[string.Format("binding.{0}", index + Obvolio.Triggers.Trigger.ConvertedIDBase)] = newState;
            }
        }

        // Get state for an object
        public object GetStateForObject(string id)
        {
            // "midiAssignment.3" is read from "binding.3".
            if (id.StartsWith("midiAssignment."))
                id = "binding." + id.Substring(15);

            object state;
            if (!TryGetValue(id, out state))
                state = null;
            return state;
        }

        // Save state for a bindable object
        public void SetStateForObject(string id, object state)
        {
            // A null state removes the entry, so null values are never stored through this method.
            if (state != null)
                this[id] = state;
            else
                Remove(id);
        }
    }
}
