// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Something that can be drawn into a rectangle (a colour, an image, a shape).</summary>
    public interface IDrawable
    {
        /// <summary>Natural size in points, or null when it stretches to any size.</summary>
        Size? PointSize { get; }

        /// <summary>For a film-strip image, its count of tiles across and down.</summary>
        SizeI? TryGetSizeInTiles();

        /// <summary>True when a change of state changes how it looks.</summary>
        bool DoesNeedRedraw(ControlState oldState, ControlState newState);

        void Draw(DrawingContext ctx, Rectangle rect, DrawableOptions options);
    }
}
