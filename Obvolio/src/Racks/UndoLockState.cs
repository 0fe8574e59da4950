/*
 * An undo unit that sets a state's lock flag, by state id, through the rack that owns it. Do
 * applies the new value and Undo restores the old one, and the description depends on whether the
 * unit locks or unlocks.
 */
using Obvolio.Core;

namespace Obvolio.Racks
{
    class UndoLockState : UndoUnit<RackBase>
    {
        private RackBase _owner;
        private long _stateId;
        private bool _wasLocked;
        private bool _locked;

        public UndoLockState(RackBase owner, long stateId, bool wasLocked, bool locked)
        {
            Description = locked ? Translation.T("Lock State") : Translation.T("Unlock State");
            _owner = owner;
            _stateId = stateId;
            _wasLocked = wasLocked;
            _locked = locked;
        }

        public override void Do(RackBase context)
        {
            // Uses the owner given at construction; the context argument is not used.
            _owner.SetStateLocked(_stateId, _locked);
        }
        public override void Undo(RackBase context)
        {
            _owner.SetStateLocked(_stateId, _wasLocked);
        }
    }
}
