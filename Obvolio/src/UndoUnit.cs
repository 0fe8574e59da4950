using System.Collections.Generic;

namespace Obvolio
{
    /// <summary>
    /// One undoable step. Do is called the first time through UndoManager.Do and again on redo;
    /// Undo reverts it. The context is the object the manager was given with the unit (it may be
    /// null).
    /// </summary>
    public abstract class UndoUnit<T>
    {
        /// <summary>
        /// Text for the undo/redo commands, e.g. "Move Song"
        /// </summary>
        public string Description { get; set; }

        public abstract void Do(T context);

        public abstract void Undo(T context);

        /// <summary>
        /// This unit, or for a group every unit inside it (flattened, in the order they were done)
        /// </summary>
        public virtual IEnumerable<UndoUnit<T>> GetAllUnits()
        {
            yield return this;
        }

        public override string ToString()
        {
            return Description ?? GetType().Name;
        }
    }
}
