// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>A two-finger pan and zoom; views that zoom themselves implement IViewWithCustomZoom.</summary>
    public class GesturePanZoom
    {
        /// <summary>One finger of the gesture.</summary>
        public class TouchInfo
        {
            public TouchInfo(Touch touch)
            {
                Touch = touch;
                HostPixels = touch.HostPixels;
            }

            public Touch Touch { get; }
            public VectorI HostPixels { get; set; }
            public Vector ViewPoint { get; set; }
            public object User { get; set; }
        }
    }
}
