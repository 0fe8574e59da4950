using System.Linq;

namespace Obvolio.Racks
{
    // Insert or delete a state
    class UndoInsertDeleteState : UndoUnit<RackBase>
    {
        public UndoInsertDeleteState(bool delete, int pos, State state)
        {
            this.Description = delete ? Translation.T("Delete State") : Translation.T("New State");
            _delete = delete;
            _state = state;
            _position = pos;
        }

        /// <summary>
        /// This deletes the state at _position, assuming it is _state. Linked clones share id;
        /// idNonLinked holds per-clone values.
        /// </summary>
        void DoDelete(RackBase context)
        {
            // Count how many states using this id
            var sameIdCount = context.StateUsage(_state.id);

            // When it goes down to 1, the linked state will by automatically deleted,
            // save it for undo...
            if (sameIdCount == 1)
            {
                _savedState = context.ExportStateID(_state.id);
            }

            // Save the non-linked state
            if (_state.idNonLinked != 0)
            {
                _savedNonLinkedState = context.ExportStateID(_state.idNonLinked);
            }

            // Remove it
            context.States.RemoveAt(_position);

            // Detect a lone clone?
            if (sameIdCount == 2)
            {
                var first = context.States.FirstOrDefault(x => x.id == _state.id);
                context.CollapseNonLinkedState(first);
            }
        }

        void DoInsert(RackBase context)
        {
            // Check not deleting last linked state, to post state add non-linked state
            if (context.StateUsage(_state.id) == 1)
            {
                var first = context.States.FirstOrDefault(x => x.id == _state.id);
                context.CreateNonLinkedState(first);
                // can't restore saved state here because have to borrow first clone
            }

            // Add the state back to the group
            context.States.Insert(_position, _state);

            // To saved states for the linked and non-linnked states
            context.ImportStateID(_savedState);
            context.ImportStateID(_savedNonLinkedState);
            // The snapshots are cleared after import so that a redo of the delete exports fresh
            // data.
            _savedState = null;
            _savedNonLinkedState = null;
        }

        public override void Do(RackBase context)
        {
            if (_delete)
                DoDelete(context);
            else
                DoInsert(context);
        }

        public override void Undo(RackBase context)
        {
            if (_delete)
                DoInsert(context);
            else
                DoDelete(context);
        }


        State _state;
        int _position;
        bool _delete;
        object _savedState;
        object _savedNonLinkedState;
    }

    // Unlink a linked state
    class UndoUnlinkState : UndoUnit<RackBase>
    {
        public UndoUnlinkState(State state)
        {
            this.Description = Translation.T("Unlink Clone");
            _state = state;
            _oldId = state.id;
            // The new id is allocated once, here, so that Do, Undo and Redo all reuse the same id.
            _newId = state.Owner.AllocateStateId();
        }

        public override void Do(RackBase context)
        {
            // Save non-linked state for undo
            _savedNonLinkedState = context.ExportStateID(_state.idNonLinked);

            // Copy old id to new
            foreach (var target in context.ObjectsWithState)
            {
                target.StateManager.CopyState(_oldId, _newId);
            }

            // Change state id to unlink it
            _state.id = _newId;

            // Promote non-linked state to be our actual state
            context.CollapseNonLinkedState(_state);

            // If our id is now not used, then delete the state
            if (context.StateUsage(_oldId) == 1)
            {
                var first = context.States.FirstOrDefault(x => x.id == _oldId);
                _otherNonLinkedState = context.ExportStateID(first.idNonLinked);
                context.CollapseNonLinkedState(first);
            }
        }

        // Undo the state change
        public override void Undo(RackBase context)
        {
            // Was our old id used by another state?
            if (context.StateUsage(_oldId) == 1)
            {
                // Yes, we need to give t a non-linked state
                var first = context.States.FirstOrDefault(x => x.id == _oldId);
                first.idNonLinked = context.ImportStateID(_otherNonLinkedState);
            }

            // Restore the old state id
            _state.id = _oldId;

            // Restore the non-linked state
            _state.idNonLinked = context.ImportStateID(_savedNonLinkedState);

            // Delete the temporary id
            foreach (var target in context.ObjectsWithState)
            {
                target.StateManager.DeleteState(_newId);
            }
        }

        State _state;
        object _savedNonLinkedState;
        object _otherNonLinkedState;
        long _newId;
        long _oldId;
    }

    // Move a state
    class UndoMoveState : UndoUnit<RackBase>
    {
        // Constructor
        public UndoMoveState(int from, int to)
        {
            this.Description = Translation.T("Move State");
            _from = from;
            _to = to;
        }

        public override void Do(RackBase context)
        {
            context.States.Move(_from, _to);
        }

        public override void Undo(RackBase context)
        {
            context.States.Move(_to, _from);
        }

        int _from;
        int _to;
    }

    // Edit a state
    class UndoEditState : UndoUnit<RackBase>
    {
        // Constructor
        public UndoEditState(State state, string newName, int newProgramNumber, bool resetOnLoad)
        {
            this.Description = Translation.T("Edit State");
            _state = state;
            _oldName = state.Name;
            _oldProgram = state.ProgramNumber;
            _oldResetOnLoad = state.ResetOnLoad;
            _newName = newName;
            _newProgram = newProgramNumber;
            _newResetOnLoad = resetOnLoad;
        }

        public override void Do(RackBase context)
        {
            _state.Edit(_newName, _newProgram, _newResetOnLoad);
        }

        public override void Undo(RackBase context)
        {
            _state.Edit(_oldName, _oldProgram, _oldResetOnLoad);
        }


        State _state;
        string _oldName;
        string _newName;
        int _oldProgram;
        int _newProgram;
        bool _oldResetOnLoad;
        bool _newResetOnLoad;
    }
}
