/*
 * Keeps one object's saved states, keyed by state id, along with four behaviour sets that decide
 * which parts of a state apply: linked, non-linked, external and reset. Loading merges the saved
 * state, its non-linked state, any external state and the captured reset state, in that order. The
 * first of these that is found is used as it is, and it is cloned only when a second one has to be
 * merged into it. The site does the real capture, merge, import, export and disposal. Static
 * dictionaries, keyed by object kind name, hold user default masks shared by all managers of that
 * kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Core;
using Topten.JsonKit;

namespace Obvolio.Racks
{
    public class StateManager
    {
        /// <summary>
        /// Shared by all instances and keyed by ObjectKindName; SetDefaultBehaviourMask writes
        /// these entries and ResetDefaultBehaviourMask removes them.
        /// </summary>
        public static Dictionary<string, long> DefaultStateMasks = new Dictionary<string, long>();
        public static Dictionary<string, long> DefaultNonLinkedStateMasks = new Dictionary<string, long>();
    }

    public class StateManager<T> : StateManager, IStateManager where T : StateBase
    {
        // Constructor
        public StateManager(IStateManagerSite<T> site, long defaultBehaviour, long implementedBehaviours)
        {
            // Recorded before a saved default can override defaultBehaviour, so
            // LoadFactoryBehaviourMask can restore it.
            _factoryBehaviourMask = defaultBehaviour;

            // Check for previously saved mask
            long savedMask;
            if (StateManager.DefaultStateMasks.TryGetValue(site.ObjectKindName, out savedMask))
            {
                defaultBehaviour = savedMask;
            }

            // Check for previously saved non-linked mask
            long savedNonLinkedMask;
            if (StateManager.DefaultNonLinkedStateMasks.TryGetValue(site.ObjectKindName, out savedNonLinkedMask))
            {
                // Set before _site is assigned; only the set's Mask setter runs here.
                _nonLinkedBehaviour.Mask = savedNonLinkedMask;
            }

            _site = site;
            _behaviour.Mask = defaultBehaviour;
            _implementedBehaviours = implementedBehaviours;
        }


        public void Upgrade(Dictionary<long, T> savedStates)
        {
            // Takes the given dictionary itself as the store of saved states.
            _savedStates = savedStates;
        }
        public void Upgrade(long behaviour)
        {
            _behaviour.Mask = behaviour;
        }

        public void Upgrade(long[] behaviour)
        {
            _behaviour.Parameters = behaviour;
        }


        // Saved states
        public IEnumerable<T> SavedStates
        {
            get
            {
                // A view of the live dictionary's values.
                return _savedStates.Values;
            }
        }

        public IDictionary<long, T> SavedStatesDictionary
        {
            get
            {
                return _savedStates;
            }
        }

        // Behavour mask saved as a json property
        [Json("behaviour")]
        private long behaviour
        {
            // Each behaviour set is stored as two JSON keys: a mask for plain flags and an array
            // for indexed parameters.
            get
            {
                return _behaviour.Mask;
            }
            set
            {
                _behaviour.Mask = value;
            }
        }

        // Indexed behaviour param list saved as json property
        [Json("indexedBehaviour")]
        private long[] indexedBehaviour
        {
            get
            {
                return _behaviour.Parameters;
            }
            set
            {
                _behaviour.Parameters = value;
            }
        }

        // Externally forced behaviour mask saved as a json property
        [Json("externalBehaviour")]
        private long externalBehaviour
        {
            get
            {
                return _externalBehaviour.Mask;
            }
            set
            {
                _externalBehaviour.Mask = value;
            }
        }


        // Externally forced behaviour extra saved as a json property
        [Json("externalIndexedBehaviour")]
        private long[] ExternalBehaviourParams
        {
            get
            {
                return _externalBehaviour.Parameters;
            }
            set
            {
                _externalBehaviour.Parameters = value;
            }
        }


        // Non-linked state behaviour mask
        [Json("nonLinkedBehaviour")]
        private long nonLinkedBehaviour
        {
            get
            {
                return _nonLinkedBehaviour.Mask;
            }
            set
            {
                _nonLinkedBehaviour.Mask = value;
            }
        }


        // Indexed behaviour param list saved as json property
        [Json("nonLinkedIndexedBehaviour")]
        private long[] nonLinkedIndexedBehaviour
        {
            get
            {
                return _nonLinkedBehaviour.Parameters;
            }
            set
            {
                _nonLinkedBehaviour.Parameters = value;
            }
        }

        private void DisposeState(T state)
        {
            if (state == null)
                return;

            // If the site does not support disposal, the state is simply dropped.
            var disposable = _site as IStateManagerSiteWithDispose<T>;
            if (disposable != null)
            {
                disposable.DisposeState(state);
            }
        }

        public string ObjectKindName
        {
            get
            {
                return _site.ObjectKindName;
            }
        }


        // Save the current state of this effect for a given song state id
        public void SaveState(long ss)
        {
            // Delete old state if any
            if (_savedStates.ContainsKey(ss))
            {
                // The old state is disposed before it is replaced.
                DisposeState(_savedStates[ss]);
                _savedStates.Remove(ss);
            }

            // Save new state
            var newState = _site.SaveState(_behaviour);
            // If the site returns null, nothing is stored, so the id ends up with no state rather
            // than the old one.
            if (newState != null)
            {
                // Stamps every behaviour this object implements, not only the active ones;
                // Filtered later limits merges to these bits.
                newState.SavedBehaviour = _implementedBehaviours;
                _savedStates[ss] = newState;
            }
        }



        // Load state for a given song state id
        public void LoadState(long ss, long ssNonLinked, ExternalState externalState, bool reset=false)
        {
            // Get any externally provided state
            var importer = _site as IStateManagerSiteWithExportedState<T>;
            var disposable = _site as IStateManagerSiteWithDispose<T>;
            
            var externalObjectState = default(T);
            if (externalState != null)
            {
                // External state is looked up by the site's id. A value that is not already a T is
                // reparsed through JSON into T, then passed through the importer if there is one.
                var xx = externalState.GetStateForObject(_site.id);
                if (xx != null)
                {
                    if (xx is T)
                        externalObjectState = (T)xx;
                    else
                        externalObjectState = Json.Reparse<T>(xx);

                    if (importer != null)
                        externalObjectState = importer.ImportState(externalObjectState);
                }
            }

            var finalState = default(T);            // The state to apply to the plugin
            StateBehaviourSet finalBehaviours = null;        // The behaviours I'm taking from the state to apply
            bool cloned = false;                            // Have I cloned it yet?

            // Example: with linked flags 1 and 0x1000 and a state saved with 0x0FFF, only flag 1
            // is kept. The first state merged becomes finalState by reference, and the clone on
            // the second merge stops the stored state from being changed.
            var merge = new Action<T, StateBehaviourSet>((stateToMerge, behavioursToMerge) =>
            {
                if (stateToMerge == null)
                    return;

                var savedBehavioursToMerge = behavioursToMerge.Filtered(stateToMerge.SavedBehaviour);
                if (finalState == null)
                {
                    finalState = stateToMerge;
                    finalBehaviours = savedBehavioursToMerge;
                }
                else
                {
                    if (!cloned)
                    {
                        finalState = Json.Clone(finalState);
                        cloned = true;
                    }
                    _site.MergeStates(finalState, stateToMerge, savedBehavioursToMerge);
                    // finalBehaviours comes from Filtered and is a new set, so merging into it
                    // leaves the manager's own sets untouched.
                    finalBehaviours.Merge(savedBehavioursToMerge);
                }
            });


            // Merge in the base effect state
            if (ss != 0)
            {
                T state;
                // A missing state is created and stored, so loading an id also adds a saved state
                // for it. If the site returns null, null is stored and the merge is skipped.
                if (!_savedStates.TryGetValue(ss, out state))
                {
                    // No saved plugin state found for this state, create a state 
                    // with the factory defaults for this plugin
                    state = _site.CreateMissingState();
                    _savedStates.Add(ss, state);
                }

                if (state != null)
                {
                    merge(state, _behaviour);
                }
            }

            // Merge in non-linked state
            T stateNonLinked;
            // A missing non-linked state is not created; it is simply skipped.
            if (ssNonLinked!=0 && _savedStates.TryGetValue(ssNonLinked, out stateNonLinked))
            {
                merge(stateNonLinked, _nonLinkedBehaviour);
            }

            // Merge in externally provided state (always merged)
            if (externalObjectState != null)
            {
                merge(externalObjectState, _externalBehaviour);
            }

            // Merge in reset behaviour state
            if (reset)
            {
                // Applied only on reset, and only if a reset state has been captured.
                if (_resetState != null)
                    merge(_resetState, _resetBehaviour);
            }

            // Send back to plug-in
            if (finalState != null)
            {
                // If no state was found at all, the site is not called.
                _site.LoadState(finalState, finalBehaviours);
            }

            // The external state is disposed after loading if the site supports disposal.
            if (externalObjectState != null && disposable != null)
            {
                disposable.DisposeState(externalObjectState);
            }
        }

        // Delete state for a given song state id
        public void DeleteState(long ss)
        {
            if (_savedStates.ContainsKey(ss))
            {
                DisposeState(_savedStates[ss]);
                _savedStates.Remove(ss);
            }
        }


        // Save a non-linked state based on the current edit buffer.
        public void CreateNonLinkedState(long ss, long ssNonLinked)
        {
            // Remove prior state and replace with a copy of the edit buffer state
            DeleteState(ssNonLinked);
            // With no non-linked behaviours, the old non-linked state is still removed but no new
            // one is created.
            if (_nonLinkedBehaviour.IsEmpty)
                return;
            // GetState returns an exported form or a clone, and SetState imports or clones again,
            // so the two ids never share an instance.
            SetState(ssNonLinked, GetState(ss));
        }

        public void CopyState(long ssFrom, long ssTo)
        {
            SetState(ssTo, GetState(ssFrom));
        }

        public void CollapseNonLinkedState(long ss, long ssNonLinked)
        {
            var state = GetState(ss);
            var nonLinkedState = GetState(ssNonLinked);
            if (nonLinkedState != null)
            {
                // The non-linked parts are merged into the copy taken from ss. The result is then
                // stored back under ss, and the non-linked id is left empty.
                _site.MergeStates((T)state, (T)nonLinkedState, _nonLinkedBehaviour);
            }
            DeleteState(ss);
            DeleteState(ssNonLinked);
            SetState(ss, state);
        }


        // Delete all except those listed in excluding
        public void DeleteStates(HashSet<long> excluding)
        {
            // ToList takes a snapshot of the keys so entries can be removed during the loop.
            foreach (var ss in _savedStates.Keys.Where(x => !excluding.Contains(x)).ToList())
            {
                DisposeState(_savedStates[ss]);
                _savedStates.Remove(ss);
            }
        }

        // Get the state for a given state id
        public object GetState(long ss)
        {
            if (_savedStates.ContainsKey(ss))
            {
                var exporter = _site as IStateManagerSiteWithExportedState<T>;
                if (exporter != null)
                {
                    // Callers always get an exported form or a JSON clone, never the stored
                    // instance.
                    return exporter.ExportState(_savedStates[ss]);
                }
                else
                {
                    return Json.Clone(_savedStates[ss]);
                }
            }
            else
            {
                return null;
            }
        }


        // Set the state for a given state id
        public void SetState(long ss, object state)
        {
            // Null is ignored, which leaves any existing state in place.
            if (state == null)
                return;

            var importer = _site as IStateManagerSiteWithExportedState<T>;
            T newState;
            if (importer != null)
            {
                newState = importer.ImportState((T)state);
            } 
            else
            {
                newState = Json.Clone((T)state);
            }

            // The new state is built before the old one is disposed, so passing in a value
            // obtained from GetState for the same id still works.
            DeleteState(ss);
            _savedStates[ss] = newState;
        }




        // Update several states that might be clones of each other
        public void UpdateMultipleStates(IEnumerable<long> states, IEnumerable<long> behaviours)
        {
            // Create the state to merge
            var temporarySet = new StateBehaviourSet(behaviours);
            // Captures only the listed behaviours, merges that capture into every target state,
            // and disposes it in the finally block even if a merge throws.
            var stateToMerge = _site.SaveState(temporarySet);
            try
            {
                // Update all states
                foreach (var ss in states)
                {
                    T state;
                    // Missing states are created from factory defaults, as in LoadState.
                    if (!_savedStates.TryGetValue(ss, out state))
                    {
                        // No saved plugin state found for this state, create a state 
                        // with the factory defaults for this plugin
                        state = _site.CreateMissingState();
                        _savedStates.Add(ss, state);
                    }

                    _site.MergeStates(state, stateToMerge, temporarySet);
                }
            }
            finally
            {
                DisposeState(stateToMerge);
            }
        }


        // Update the behaviour
        public void ClearBehaviourParams()
        {
            _behaviour.Parameters = null;
            _nonLinkedBehaviour.Parameters = null;
            _externalBehaviour.Parameters = null;
            _resetBehaviour.Parameters = null;
        }

        // Update the behaviour
        public void SetBehaviour(long id, bool enabled)
        {
            // Requests that change nothing skip SetModified.
            if (GetBehaviour(id) == enabled)
                return;

            _behaviour.Set(id, enabled);
            _site.SetModified(false);
        }

        public bool GetBehaviour(long id)
        {
            // Special case, ignore if currently in reset mode
            if (GetResetBehaviour(id))
                return false;

            return _behaviour.Contains(id);
        }

        // Update the non-linked behaviour
        public void SetNonLinkedBehaviour(long id, bool enabled)
        {
            if (GetNonLinkedBehaviour(id) == enabled)
                return;

            _nonLinkedBehaviour.Set(id, enabled);
            _site.SetModified(false);
        }

        public bool GetNonLinkedBehaviour(long id)
        {
            // Special case, ignore if currently in reset mode
            if (GetResetBehaviour(id))
                return false;

            return _nonLinkedBehaviour.Contains(id);
        }

        public void SetExternalBehaviour(long id, bool enabled)
        {
            if (GetExternalBehaviour(id) == enabled)
            {
                return;
            }

            _externalBehaviour.Set(id, enabled);
            _site.SetModified(true);
        }

        public bool GetExternalBehaviour(long id)
        {
            // Special case, ignore if currently in reset mode
            if (GetResetBehaviour(id))
                return false;

            return _externalBehaviour.Contains(id);
        }

        // Create an externally controlled state and store in the state manager
        public object CaptureExternalState()
        {
            // Returns null when no external behaviours are enabled.
            if (_externalBehaviour.IsEmpty)
            {
                return null;
            }

            // Capture the complete state of the plugin
            var newState = _site.SaveState(_externalBehaviour);
            newState.SavedBehaviour = _implementedBehaviours;

            // Export the state in external format
            var exporter = _site as IStateManagerSiteWithExportedState<T>;
            if (exporter != null)
            {
                // Exported if the site supports it; otherwise the captured T itself is returned.
                return exporter.ExportState(newState);
            }
            else
            {
                return newState;
            }
        }


        [Json("resetBehaviour")]
        private long resetBehaviour
        {
            get
            {
                return _resetBehaviour.Mask;
            }
            set
            {
                _resetBehaviour.Mask = value;
            }
        }

        [Json("resetIndexedBehaviour")]
        public long[] ResetBehaviourParams
        {
            get
            {
                return _resetBehaviour.Parameters;
            }
            set
            {
                _resetBehaviour.Parameters = value;
            }
        }

        public bool GetResetBehaviour(long id)
        {
            return _resetBehaviour.Contains(id);
        }

        /// <summary>
        /// The first capture saves a reset state. Later captures merge into it, so behaviours
        /// captured earlier keep their values.
        /// </summary>
        public void CaptureResetBehaviour(IEnumerable<long> behaviours)
        {
            // Record the behaviours and the state
            _resetBehaviour.Add(behaviours);
            var temporarySet = new StateBehaviourSet(behaviours);
            if (_resetState == null)
            {
                _resetState = _site.SaveState(temporarySet);
            }
            else
            {
                var temp = _site.SaveState(temporarySet);
                _site.MergeStates(_resetState, temp, temporarySet);
                // The temporary capture is disposed once it has been merged.
                DisposeState(temp);
            }
            _site.SetModified(true);
        }

        public void ClearResetBehaviour(IEnumerable<long> behaviours)
        {
            _resetBehaviour.Remove(behaviours);
            _site.SetModified(true);
            // The reset state is released once no reset behaviours remain.
            if (_resetBehaviour.IsEmpty)
            {
                DisposeState(_resetState);
                _resetState = null;
            }
        }

        public void SetDefaultBehaviourMask()
        {
            DefaultStateMasks[_site.ObjectKindName] = _behaviour.Mask;
            DefaultNonLinkedStateMasks[_site.ObjectKindName] = _nonLinkedBehaviour.Mask;
        }

        /// <summary>
        /// Falls back to the factory mask for the linked set, and to zero for the non-linked set,
        /// when no default has been saved for this kind.
        /// </summary>
        public void LoadDefaultBehaviourMask()
        {
            long mask;
            if (!DefaultStateMasks.TryGetValue(_site.ObjectKindName, out mask))
                mask = _factoryBehaviourMask;

            _behaviour.Mask = mask;

            if (!DefaultNonLinkedStateMasks.TryGetValue(_site.ObjectKindName, out mask))
                mask = 0;

            _nonLinkedBehaviour.Mask = mask;

            _site.SetModified(false);
        }

        public void LoadFactoryBehaviourMask()
        {
            // Only the linked mask is reset; the non-linked set is left as it is.
            _behaviour.Mask = _factoryBehaviourMask;
            _site.SetModified(false);
        }

        public void ResetDefaultBehaviourMask()
        {
            DefaultStateMasks.Remove(_site.ObjectKindName);
            DefaultNonLinkedStateMasks.Remove(_site.ObjectKindName);
        }

        private IStateManagerSite<T> _site;
        private long _factoryBehaviourMask;
        /// <summary>
        /// Stamped onto each state saved by SaveState and CaptureExternalState.
        /// </summary>
        private long _implementedBehaviours;

        /// <summary>
        /// Persisted with the manager, so a captured reset state survives a reload.
        /// </summary>
        [Json("resetState")]
        private T _resetState;

        [Json("states")]
        private Dictionary<long, T> _savedStates = new Dictionary<long, T>();               // Saved states

        /// <summary>
        /// These sets are not serialized directly; the mask and parameter properties above carry
        /// them to JSON.
        /// </summary>
        private StateBehaviourSet _behaviour = new StateBehaviourSet();
        private StateBehaviourSet _externalBehaviour = new StateBehaviourSet();
        private StateBehaviourSet _nonLinkedBehaviour = new StateBehaviourSet();
        private StateBehaviourSet _resetBehaviour = new StateBehaviourSet();
    }
}
