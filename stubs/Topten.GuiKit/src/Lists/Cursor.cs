// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>
    /// A marker on an item of a VirtualList that follows the item as items are inserted,
    /// deleted and moved. With DetectDeletion, deleting its item sets Item to -1.
    /// </summary>
    public class Cursor
    {
        public int Item { get; set; } = -1;
        public bool DetectDeletion { get; set; }
    }
}
