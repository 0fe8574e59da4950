// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>Supplies a VirtualList's items: count, size and a view for each.</summary>
    public interface IVirtualListProvider
    {
        void SetList(VirtualList list);
        int GetItemCount();
        View GetItemView(int item);
        Size GetItemSize(int item);
        bool IsHeaderItem(int item);
        string GetItemAutomationText(int item);
    }
}
