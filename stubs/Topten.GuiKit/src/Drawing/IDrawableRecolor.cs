// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>A drawable that can make a copy of itself in another colour.</summary>
    public interface IDrawableRecolor
    {
        IDrawable Recolor(Color color);
    }
}
