// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>A scroll bar of a ScrollView; Position is the scroll position in points.</summary>
    public class ScrollBar
    {
        readonly ScrollView _owner;
        readonly bool _horizontal;

        internal ScrollBar(ScrollView owner, bool horizontal)
        {
            _owner = owner;
            _horizontal = horizontal;
        }

        public double Position
        {
            get => _horizontal ? -_owner.ContentViewOffset.X : -_owner.ContentViewOffset.Y;
            set
            {
                var o = _owner.ContentViewOffset;
                if (_horizontal)
                    o.X = -value;
                else
                    o.Y = -value;
                _owner.ScrollTo(o);
            }
        }
    }
}
