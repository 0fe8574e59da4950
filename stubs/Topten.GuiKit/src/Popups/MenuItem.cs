// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>A menu item; Clicked is what choosing it does.</summary>
    public class MenuItem
    {
        public MenuItem(string title)
        {
            Title = title;
        }

        public string Title { get; set; }
        public Action<MenuItem> Clicked;
    }
}
