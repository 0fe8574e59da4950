using System;
using System.Collections.Generic;
using System.Linq;

namespace Obvolio
{
    /// <summary>
    /// Undo/redo stacks of UndoUnits. Do runs a unit and records it with its context; units done
    /// between StartGroup and EndGroup are recorded as a single step. Every operation (do, undo,
    /// redo, and a whole group) is bracketed by StartOperation/EndOperation, and Modified fires
    /// whenever a step is recorded, undone or redone.
    /// </summary>
    public class UndoManager<T>
    {
        public UndoManager()
        {
        }

        public event Action Modified;
        public event Action StartOperation;
        public event Action EndOperation;

        public bool CanUndo => _undoStack.Count > 0 && _groupDepth == 0;
        public bool CanRedo => _redoStack.Count > 0 && _groupDepth == 0;
        public string UndoDescription => _undoStack.Count > 0 ? _undoStack[_undoStack.Count - 1].Unit.Description : null;

        /// <summary>
        /// Runs the unit and records it. A unit whose Do throws RedundantUndoOperation is not
        /// recorded; any other exception propagates and nothing is recorded.
        /// </summary>
        public void Do(T context, UndoUnit<T> unit)
        {
            StartOperation?.Invoke();
            try
            {
                unit.Do(context);
            }
            catch (RedundantUndoOperation)
            {
                return;
            }
            finally
            {
                EndOperation?.Invoke();
            }

            var entry = new Entry(context, unit);
            if (_openGroup != null)
            {
                _openGroup.Entries.Add(entry);
                return;
            }

            Push(entry);
        }

        /// <summary>
        /// Groups nest; only the outermost group is recorded, under its description
        /// </summary>
        public void StartGroup(string description)
        {
            if (_groupDepth++ == 0)
            {
                _openGroup = new Group() { Description = description };
                StartOperation?.Invoke();
            }
        }

        public void EndGroup()
        {
            if (_groupDepth == 0)
                throw new InvalidOperationException("EndGroup without StartGroup");

            if (--_groupDepth > 0)
                return;

            var group = _openGroup;
            _openGroup = null;
            try
            {
                if (group.Entries.Count > 0)
                    Push(new Entry(default(T), group));
            }
            finally
            {
                EndOperation?.Invoke();
            }
        }

        public bool Undo()
        {
            return CanUndo && Replay(_undoStack, _redoStack, true);
        }

        public bool Redo()
        {
            return CanRedo && Replay(_redoStack, _undoStack, false);
        }

        // Moves the last step of one stack to the other, undoing or redoing it on the way
        bool Replay(List<Entry> from, List<Entry> to, bool undo)
        {
            var entry = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            StartOperation?.Invoke();
            try
            {
                if (undo)
                    entry.Unit.Undo(entry.Context);
                else
                    entry.Unit.Do(entry.Context);
            }
            finally
            {
                EndOperation?.Invoke();
            }
            to.Add(entry);
            Modified?.Invoke();
            return true;
        }

        /// <summary>
        /// Forgets all recorded steps (after a load, when they no longer apply)
        /// </summary>
        public void Clear()
        {
            _undoStack.Clear();
            _redoStack.Clear();
        }

        void Push(Entry entry)
        {
            _undoStack.Add(entry);
            _redoStack.Clear();
            Modified?.Invoke();
        }

        class Entry
        {
            public Entry(T context, UndoUnit<T> unit)
            {
                Context = context;
                Unit = unit;
            }

            public T Context;
            public UndoUnit<T> Unit;
        }

        // The units of one group, each replayed with its own context
        class Group : UndoUnit<T>
        {
            public List<Entry> Entries = new List<Entry>();

            public override void Do(T context)
            {
                foreach (var e in Entries)
                    e.Unit.Do(e.Context);
            }

            public override void Undo(T context)
            {
                for (int i = Entries.Count - 1; i >= 0; i--)
                    Entries[i].Unit.Undo(Entries[i].Context);
            }

            public override IEnumerable<UndoUnit<T>> GetAllUnits()
            {
                return Entries.SelectMany(x => x.Unit.GetAllUnits());
            }
        }

        List<Entry> _undoStack = new List<Entry>();
        List<Entry> _redoStack = new List<Entry>();
        Group _openGroup;
        int _groupDepth;
    }
}
