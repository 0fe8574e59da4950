/*
 * Reorders a set list's entries to a given order, saving the previous order on the first Do only,
 * so Undo and every later redo switch between the same two orders.
 */
using System.Collections.Generic;

namespace Obvolio.SetLists
{
    class UndoSongOrder : UndoUnit<SetList>
    {
        public UndoSongOrder(List<SetListEntry> newOrder)
        {
            Description = "Sort Songs";
            _newOrder = newOrder;
        }

        public override void Do(SetList context)
        {
            if (_oldOrder == null)
            {
                _oldOrder = new List<SetListEntry>(context.Entries);
            }

            context.Entries.SetOrder(_newOrder);
        }

        public override void Undo(SetList context)
        {
            context.Entries.SetOrder(_oldOrder);
        }

        List<SetListEntry> _newOrder;
        List<SetListEntry> _oldOrder;
    }
}
