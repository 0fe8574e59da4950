// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>A view that handles wheel and pinch zoom itself.</summary>
    public interface IViewWithCustomZoom
    {
        void OnWheelZoom(Vector pt, double direction);
        void OnTouchZoom(GesturePanZoom.TouchInfo a, GesturePanZoom.TouchInfo b);
    }
}
