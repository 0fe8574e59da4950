// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Stacks its subviews on top of each other, each placed by its gravity and margins.</summary>
    public class FrameLayout : View
    {
        protected override void OnLayoutSubviews()
        {
            var bounds = OnGetLayoutBounds();
            foreach (var v in SubViews)
            {
                if (v.Gone)
                    continue;
                LayoutChildInRect(v, bounds);
            }
        }
    }
}
