// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>What a view tells accessibility tools about itself.</summary>
    public class AutomationPeerView
    {
        protected virtual AutomationControlType GetControlType() => AutomationControlType.Custom;
    }

    /// <summary>An automation peer for a view of type T.</summary>
    public class AutomationPeerView<T> : AutomationPeerView where T : View
    {
        public AutomationPeerView(T owner)
        {
            Owner = owner;
        }

        public T Owner { get; }
    }
}
