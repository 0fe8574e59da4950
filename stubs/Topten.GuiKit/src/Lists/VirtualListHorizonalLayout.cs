// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>Items in a row, Spacing points apart; Centered centres the row when it is shorter than the list.</summary>
    public class VirtualListHorizonalLayout : VirtualListLayout
    {
        public double Spacing { get; set; }
        public bool Centered { get; set; }

        internal override Rectangle[] Arrange(Size[] sizes, Size available)
        {
            var rects = new Rectangle[sizes.Length];
            double total = 0;
            foreach (var s in sizes)
                total += s.Width;
            total += Math.Max(0, sizes.Length - 1) * Spacing;
            double x = Centered && total < available.Width ? (available.Width - total) / 2 : 0;
            for (int i = 0; i < sizes.Length; i++)
            {
                rects[i] = new Rectangle(x, 0, sizes[i].Width, sizes[i].Height > 0 ? sizes[i].Height : available.Height);
                x += sizes[i].Width + Spacing;
            }
            return rects;
        }
    }
}
