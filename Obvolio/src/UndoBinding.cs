/*
 * Defines the undo units for binding groups and for bindings. Each unit records, when it is
 * constructed, what it needs to reverse itself. Do and Undo change the lists only through Groups
 * or through the BindingGroup methods, so the ownership, ID, bind and sort callbacks run in both
 * directions. Undo relies on the lists being in the same state Do left them in, because positions
 * are stored as indices.
 */
using System;
using System.Linq;
using Obvolio.Core;
using Obvolio.Racks;

namespace Obvolio
{
    /// <summary>
    /// Do selects the inserted group by its position; Undo removes whatever sits at that index.
    /// </summary>
    class UndoInsertGroup : UndoUnit<RackBase>
    {
        BindingManager _manager;
        BindingGroup _group;
        int _position;

        public UndoInsertGroup(BindingManager manager, int position, BindingGroup group)
        {
            Description = Translation.T("Insert Binding Group");
            _manager = manager;
            _group = group;
            _position = position;
        }

        public override void Do(Obvolio.Racks.RackBase context)
        {
            _manager.Groups.Insert(_position, _group);
            _manager.OnSelectObject(_position, true);
        }

        public override void Undo(Obvolio.Racks.RackBase context)
        {
            _manager.Groups.RemoveAt(_position);
        }
    }

    class UndoDeleteGroup : UndoUnit<RackBase>
    {
        BindingManager _manager;
        BindingGroup _group;
        int _position;

        /// <summary>
        /// The owner and index are read now, before Do removes the group, so Undo can put it back
        /// into the same slot.
        /// </summary>
        public UndoDeleteGroup(BindingGroup group)
        {
            Description = Translation.T("Delete Binding Group");
            _manager = group.Owner;
            _group = group;
            _position = _manager.Groups.IndexOf(group);
        }

        public override void Do(Obvolio.Racks.RackBase context)
        {
            _manager.Groups.RemoveAt(_position);
        }

        public override void Undo(Obvolio.Racks.RackBase context)
        {
            _manager.Groups.Insert(_position, _group);
            // Selects the restored group, as an insert does.
            _manager.OnSelectObject(_position, true);
        }
    }

    class UndoMoveGroup : UndoUnit<RackBase>
    {
        BindingManager _manager;
        int _from;
        int _to;

        /// <summary>
        /// Undo swaps the indices, which moves the item back from _to to _from.
        /// </summary>
        public UndoMoveGroup(BindingManager manager, int from, int to)
        {
            Description = Translation.T("Move Binding Group");
            _manager = manager;
            _from = from;
            _to = to;
        }

        public override void Do(Obvolio.Racks.RackBase context)
        {
            _manager.Groups.Move(_from, _to);
        }

        public override void Undo(Obvolio.Racks.RackBase context)
        {
            _manager.Groups.Move(_to, _from);
        }
    }

    class UndoRenameGroup : UndoUnit<RackBase>
    {
        BindingManager _manager;
        BindingGroup _group;
        string _oldName;
        string _newName;

        /// <summary>
        /// The old name is captured at construction, so the group's name must not change between
        /// creating this unit and running Do.
        /// </summary>
        public UndoRenameGroup(BindingManager manager, BindingGroup group, string newName)
        {
            Description = Translation.T("Rename Binding Group");
            _manager = manager;
            _group = group;
            _oldName = group.Name;
            _newName = newName;
        }

        public override void Do(Obvolio.Racks.RackBase context)
        {
            _group.Name = _newName;
        }

        public override void Undo(Obvolio.Racks.RackBase context)
        {
            _group.Name = _oldName;
        }
    }


    class UndoInsert : UndoUnit<RackBase>
    {
        BindingGroup _group;
        int _position;
        Binding _assignment;

        public UndoInsert(BindingGroup group, int position, Binding assignment)
        {
            Description = Translation.T("Insert Binding");
            _group = group;
            _position = position;
            _assignment = assignment;
        }

        public override void Do(Obvolio.Racks.RackBase context)
        {
            _group.Insert(_position, _assignment);
        }

        public override void Undo(Obvolio.Racks.RackBase context)
        {
            _group.RemoveAt(_position);
        }
    }

    class UndoDelete : UndoUnit<RackBase>
    {
        BindingGroup _group;
        int _position;
        Binding _assignment;

        /// <summary>
        /// Keeps the binding found at the position, because after Do the index no longer leads to
        /// it.
        /// </summary>
        public UndoDelete(BindingGroup manager, int position)
        {
            Description = Translation.T("Delete Binding");
            _group = manager;
            _position = position;
            _assignment = manager[_position];
        }

        public override void Do(Obvolio.Racks.RackBase context)
        {
            _group.RemoveAt(_position);
        }

        public override void Undo(Obvolio.Racks.RackBase context)
        {
            _group.Insert(_position, _assignment);
        }
    }

    class UndoMove : UndoUnit<RackBase>
    {
        BindingGroup _group;
        int _from;
        int _to;

        public UndoMove(BindingGroup manager, int from, int to)
        {
            Description = Translation.T("Move Binding");
            _group = manager;
            _from = from;
            _to = to;
        }

        public override void Do(Obvolio.Racks.RackBase context)
        {
            _group.Move(_from, _to);
        }

        public override void Undo(Obvolio.Racks.RackBase context)
        {
            _group.Move(_to, _from);
        }
    }

    /// <summary>
    /// The new position is an index in the target group after the removal. For a move within one
    /// group, take [A,B,C] and move A to position 2 (before C). MoveBindings lowers the position to
    /// 1, so Do removes A to give [B,C] and inserts it to give [B,A,C].
    /// </summary>
    class UndoMoveToGroup : UndoUnit<RackBase>
    {
        Binding _binding;
        BindingGroup _newGroup;
        int _newPosition;
        BindingGroup _originalGroup;
        int _originalPosition;

        public UndoMoveToGroup(Binding binding, BindingGroup targetGroup, int position)
        {
            Description = Translation.T("Move Binding");
            _binding = binding;
            _newGroup = targetGroup;
            _newPosition = position;
            _originalGroup = binding.OwningGroup;
            _originalPosition = _originalGroup.IndexOf(binding);
        }

        public override void Do(Obvolio.Racks.RackBase context)
        {
            _originalGroup.RemoveAt(_originalPosition);
            _newGroup.Insert(_newPosition, _binding);
        }

        /// <summary>
        /// Reverses Do in the opposite order, removing from the new group before reinserting at the
        /// original index.
        /// </summary>
        public override void Undo(Obvolio.Racks.RackBase context)
        {
            _newGroup.RemoveAt(_newPosition);
            _originalGroup.Insert(_originalPosition, _binding);
        }


    }

}
