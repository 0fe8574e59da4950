/*
 * Contract for an object whose states go through an IStateManager, giving its id, kind name,
 * supported behaviours and RackBase.
 */
using System.Collections.Generic;

namespace Obvolio.Racks
{
    public interface IObjectWithState
    {
        string id { get; }

        string ObjectKindDisplayName { get; }

        IStateManager StateManager { get; }

        IEnumerable<StateBehaviour> GetSupportedBehaviours();

        RackBase RackBase { get; }
    }
}
