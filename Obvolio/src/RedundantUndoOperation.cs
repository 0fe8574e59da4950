using System;

namespace Obvolio
{
    /// <summary>
    /// Thrown from an undo unit's Do when the operation turns out to change nothing. UndoManager
    /// then drops the unit instead of recording it.
    /// </summary>
    public class RedundantUndoOperation : Exception
    {
        public RedundantUndoOperation() : base("Redundant undo operation")
        {
        }
    }
}
