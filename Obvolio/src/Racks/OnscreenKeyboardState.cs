/*
 * Holds the two active-octave numbers of a song's onscreen keyboard and plugs them into a generic
 * state manager that saves, restores and merges them per behaviour flag. The StateManager calls
 * back through the IStateManagerSite methods: SaveState snapshots both values, LoadState and
 * MergeStates copy only the fields whose flag is in the given set, and SetModified forwards to the
 * owning song. IObjectWithState exposes the manager, a fixed id and translated labels for the two
 * flags. Deprecated JSON setters hand legacy saved data to the manager's Upgrade.
 */
using System;
using System.Collections.Generic;
using Topten.JsonKit;
using Obvolio;

namespace Obvolio.Racks
{
    public class OnscreenKeyboardState : IObjectWithState, IStateManagerSite<OnscreenKeyboardState.SavedState>
    {
        // Construtor
        public OnscreenKeyboardState(Song owner)
        {
            _owner = owner;
            // Default and Implemented are both 3 here, so both octave flags are on by default and
            // both can be chosen.
            _stateManager = new StateManager<SavedState>(this, Behaviour.Default, Behaviour.Implemented);
        }

        // Owner song
        Song _owner;

        // State behaviours
        private class Behaviour
        {
            /// <summary>
            /// Each behaviour is its own bit, so a set can hold either, both (3) or neither.
            /// </summary>
            public const int ActiveOctaveA = 1 << 0;
            public const int ActiveOctaveB = 1 << 1;

            public const int Implemented = ActiveOctaveA|ActiveOctaveB;
            public const int Default = ActiveOctaveA|ActiveOctaveB;
        }

        private class SavedState : StateBase
        {
            [JsonAttribute("activeOctaveA")]   public int activeOctaveA;
            [JsonAttribute("activeOctaveB")]   public int activeOctaveB;
        }

        // Properties
        [JsonAttribute("activeOctaveA")]
        public int ActiveOctaveA 
        { 
            get => _activeOctaveA; 
            set => _activeOctaveA = value; 
        }
        [JsonAttribute("activeOctaveB")]
        public int ActiveOctaveB 
        {
            get => _activeOctaveB; 
            set => _activeOctaveB = value; 
        }

        // State data
        int _activeOctaveA = 4;
        /// <summary>
        /// Lower octave starts at 4 and upper at 5 until a loaded state overrides them.
        /// </summary>
        int _activeOctaveB = 5;

        // Save state manager
        [JsonAttribute("stateManager", KeepInstance=true)]
        StateManager<SavedState> _stateManager;

        string IStateManagerSite<SavedState>.ObjectKindName
        {
            get 
            {
                return "OnscreenKeyboard";
            }
        }

        /// <summary>
        /// Both octaves are captured whatever behaviours are passed; filtering happens on load and
        /// merge.
        /// </summary>
        SavedState IStateManagerSite<SavedState>.SaveState(StateBehaviourSet behaviours)
        {
            return new SavedState()
            {
                activeOctaveA = ActiveOctaveA,
                activeOctaveB = ActiveOctaveB,
            };
        }

        SavedState IStateManagerSite<SavedState>.CreateMissingState()
        {
            // A zero SavedBehaviour marks a state that holds no behaviour bits.
            return new SavedState()
            {
                SavedBehaviour = 0,
            };
        }

        void IStateManagerSite<SavedState>.LoadState(SavedState state, StateBehaviourSet behaviours)
        {
            // A field whose flag is missing keeps its current value, so loading with only
            // ActiveOctaveB leaves the lower octave as it is.
            if (behaviours.Contains(Behaviour.ActiveOctaveA))
                ActiveOctaveA = state.activeOctaveA;

            if (behaviours.Contains(Behaviour.ActiveOctaveB))
                ActiveOctaveB = state.activeOctaveB;

            // Notify
            Changed?.Invoke();
        }

        void IStateManagerSite<SavedState>.MergeStates(SavedState stateInternal, SavedState state, StateBehaviourSet behaviours)
        {
            // Overwrites only the flagged fields of the stored state, keeping its other field.
            if (behaviours.Contains(Behaviour.ActiveOctaveA))
                stateInternal.activeOctaveA = state.activeOctaveA;
                
            if (behaviours.Contains(Behaviour.ActiveOctaveB))
                stateInternal.activeOctaveB = state.activeOctaveB;
        }


        public event Action Changed;

        void IStateManagerSite<SavedState>.SetModified(bool notifyParentSong)
        {
            // Tags the change with its source so the song knows the keyboard state caused it.
            _owner.SetModified(notifyParentSong, ModifySource.OnscreenKeyboardStateManager);
        }

        // Upgrade
        [JsonAttribute("states", Deprecated=true)]
        Dictionary<long, SavedState> UpdatedSavedStates
        {
            // Old files stored states and behaviour under these keys; the manager converts them
            // into its own form.
            set { _stateManager.Upgrade(value); }
        }

        [JsonAttribute("stateBehaviour", Deprecated=true)]
        int UpdatedStateBehaviour
        {
            set { _stateManager.Upgrade(value); }
        }

        // IObjectWithState
        public string id
        {
            // Constant, so there is one such object per song.
            get => "onscreenKeyboardState";
        }

        IEnumerable<StateBehaviour> IObjectWithState.GetSupportedBehaviours() 
        {
            yield return new StateBehaviour(Behaviour.ActiveOctaveA, Translation.T("Active Octave (Lower)", null));
            yield return new StateBehaviour(Behaviour.ActiveOctaveB, Translation.T("Active Octave (Upper)", null));
        }

        IStateManager IObjectWithState.StateManager 
        {
            get => _stateManager;
        }

        string IObjectWithState.ObjectKindDisplayName
        {
            get => Translation.T("Onscreen Keyboard", null);
        }

        RackBase IObjectWithState.RackBase
        {
            get => _owner;
        }

   }
}
