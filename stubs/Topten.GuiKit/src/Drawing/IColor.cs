// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>A colour that may differ per control state.</summary>
    public interface IColor
    {
        Color Resolve(ControlState state);
    }
}
