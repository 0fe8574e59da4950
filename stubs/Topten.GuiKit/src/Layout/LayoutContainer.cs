// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>A horizontal row inside a BarLayout.</summary>
    public class LayoutContainer : LinearLayout
    {
        public LayoutContainer() : base(Orientation.Horizontal)
        {
            Width = AutoSize.WrapContent;
            Height = AutoSize.Fill;
        }
    }
}
