/*
 * An undo unit that switches a state's color between a new color and the color read at
 * construction. The Color setter notifies the owner.
 */
namespace Obvolio.Racks
{
    class UndoSetColor : UndoUnit<RackBase>
    {
        State _state;
        BasicColor _newColor;
        BasicColor _oldColor;

        public UndoSetColor(State state, BasicColor color)
        {
            Description = "Change Program Number";
            _state = state;
            _newColor = color;
            _oldColor = _state.Color;
        }

        public override void Do(RackBase context)
        {
            _state.Color = _newColor;
        }

        public override void Undo(RackBase context)
        {
            _state.Color = _oldColor;
        }
    }
}
