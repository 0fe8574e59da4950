// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System.Collections.Generic;

namespace Topten.GuiKit
{
    /// <summary>A menu of items.</summary>
    public class Menu
    {
        public List<MenuItem> Items { get; } = new List<MenuItem>();

        public MenuItem[] InitItems
        {
            set { Items.AddRange(value); }
        }
    }
}
