// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>How to draw a drawable: state, tile of a film strip, opacity.</summary>
    public class DrawableOptions
    {
        public ControlState ControlState;
        public int TileX;
        public int TileY;
        public float Alpha = 1.0f;
    }
}
