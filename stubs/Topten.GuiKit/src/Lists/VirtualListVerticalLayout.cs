// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Linq;

namespace Topten.GuiKit
{
    /// <summary>Items in a column; an item's width 0 (or less) takes the content width.</summary>
    public class VirtualListVerticalLayout : VirtualListLayout
    {
        /// <summary>Width of the list's content (0 = the list's own width).</summary>
        public double ContentWidth { get; set; }

        /// <summary>The width the items need: the widest item, or ContentWidth.</summary>
        public double CalculateWidth()
        {
            double w = ContentWidth;
            var p = List?.Provider;
            if (p != null)
            {
                for (int i = 0; i < p.GetItemCount(); i++)
                    w = Math.Max(w, p.GetItemSize(i).Width);
            }
            return w;
        }

        internal override Rectangle[] Arrange(Size[] sizes, Size available)
        {
            double width = Math.Max(ContentWidth, available.Width);
            var rects = new Rectangle[sizes.Length];
            double y = 0;
            for (int i = 0; i < sizes.Length; i++)
            {
                double h = sizes[i].Height > 0 ? sizes[i].Height : 20;
                rects[i] = new Rectangle(0, y, sizes[i].Width > 0 ? Math.Max(sizes[i].Width, width) : width, h);
                y += h;
            }
            return rects;
        }
    }
}
