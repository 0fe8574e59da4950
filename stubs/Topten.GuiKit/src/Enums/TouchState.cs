// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Phase of a touch; also the commands passed to Touch.Update.</summary>
    public enum TouchState
    {
        None = 0,
        Start = 1,
        Began = Start,
        Pressed = Start,
        Moved = 2,
        DragFirst = 3,
        End = 4,
        Ended = End,
        Canceled = 5,
        Cancelled = Canceled,
        Dragged = 6,
        EventPropagation = 7,
    }
}
