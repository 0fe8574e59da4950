// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>The horizontal scroll bar of a ScrollView; Position is the scroll position in points.</summary>
    public class ScrollBar
    {
        readonly ScrollView _owner;

        internal ScrollBar(ScrollView owner)
        {
            _owner = owner;
        }

        public double Position
        {
            get => -_owner.ContentViewOffset.X;
            set
            {
                var o = _owner.ContentViewOffset;
                o.X = -value;
                _owner.ScrollTo(o);
            }
        }
    }
}
