/*
 * An undo unit that switches a state's program number between a new value and the value it held
 * when the unit was built. It goes through Edit so the owner is notified.
 */
namespace Obvolio.Racks
{
    class UndoProgramNumber : UndoUnit<RackBase>
    {
        State _state;
        int _newProgramNumber;
        int _oldProgramNumber;

        public UndoProgramNumber(State song, int newProgramNumber)
        {
            Description = "Change Program Number";
            _state = song;
            _newProgramNumber = newProgramNumber;
            _oldProgramNumber = _state.ProgramNumber;
        }

        public override void Do(RackBase context)
        {
            // Name and reset flag are passed back with their current values, so only the program
            // number changes.
            _state.Edit(_state.Name, _newProgramNumber, _state.ResetOnLoad);
        }

        public override void Undo(RackBase context)
        {
            _state.Edit(_state.Name, _oldProgramNumber, _state.ResetOnLoad);
        }
    }


}
