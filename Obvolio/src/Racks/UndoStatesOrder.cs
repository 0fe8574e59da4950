/*
 * An undo unit that reorders a rack's states to a given list and restores the earlier order on
 * Undo.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obvolio.Racks
{
    class UndoStatesOrder : UndoUnit<RackBase>
    {
        private List<State> _newOrder;
        private List<State> _oldOrder;

        public UndoStatesOrder(List<State> newOrder)
        {
            Description = "Sort States";
            _newOrder = newOrder;
        }

        public override void Do(RackBase context)
        {
            // The old order is captured only on the first Do, so a redo keeps the order from
            // before the first change. ToList takes a copy that later reordering cannot alter.
            if (_oldOrder == null)
            {
                _oldOrder = context.States.ToList();
            }
            context.States.SetOrder(_newOrder);
        }
        public override void Undo(RackBase context)
        {
            context.States.SetOrder(_oldOrder);
        }
    }
}
