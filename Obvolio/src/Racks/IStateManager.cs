/*
 * Saves, loads, deletes, copies and gets or sets an object's states, each keyed by a long id. A
 * state can have a non-linked companion, which is created, loaded and collapsed through ss and
 * ssNonLinked pairs. Behaviour flags keyed by long come in plain, non-linked, external and reset
 * sets, with a default mask that can be set, reloaded or replaced by the factory mask.
 */
using System.Collections.Generic;

namespace Obvolio.Racks
{
    public interface IStateManager
    {
        string ObjectKindName { get; }

        void SaveState(long ss);

        void LoadState(long ss, long ssNonLinked, ExternalState externalState, bool reset = false);

        void DeleteState(long ss);

        void CreateNonLinkedState(long ss, long ssNonLinked);

        void CopyState(long ssFrom, long ssTo);

        void CollapseNonLinkedState(long ss, long ssNonLinked);

        void DeleteStates(HashSet<long> excluding);

        object GetState(long ss);

        void SetState(long ss, object state);

        void UpdateMultipleStates(IEnumerable<long> states, IEnumerable<long> behaviours);

        void SetBehaviour(long id, bool enabled);

        bool GetBehaviour(long id);

        void SetNonLinkedBehaviour(long id, bool enabled);

        bool GetNonLinkedBehaviour(long id);

        void SetExternalBehaviour(long id, bool enabled);

        bool GetExternalBehaviour(long id);

        object CaptureExternalState();

        bool GetResetBehaviour(long id);

        void CaptureResetBehaviour(IEnumerable<long> behaviours);

        void ClearResetBehaviour(IEnumerable<long> behaviours);

        void SetDefaultBehaviourMask();

        void LoadDefaultBehaviourMask();

        void LoadFactoryBehaviourMask();
    }
}
