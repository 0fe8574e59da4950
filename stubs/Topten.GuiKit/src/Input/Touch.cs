// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
namespace Topten.GuiKit
{
    /// <summary>
    /// A pointer or finger touch in progress. Update(state) is also how a view acts on it:
    /// End/Canceled end it, Dragged captures it, EventPropagation stops it going further.
    /// </summary>
    public class Touch
    {
        public TouchState State { get; internal set; }
        public TouchKind Kind { get; internal set; }
        public PointerKind PointerKind { get; internal set; }
        public bool IsPrimary { get; set; } = true;
        public bool IsMouseMove { get; internal set; }
        public bool IsAlternate { get; internal set; }
        public int TapCount { get; internal set; } = 1;
        public View TargetView { get; internal set; }
        public TouchFlags Flags { get; set; }

        /// <summary>Where the touch is, in screen pixels.</summary>
        public Vector ScreenPixels { get; internal set; }

        internal View CaptureView;
        internal View Transferred;
        internal bool EndedByView;
        internal bool IsFinished;
        internal bool HasMoved;
        internal bool PropagationStopped;

        internal void BeginDispatch()
        {
            PropagationStopped = false;
            Flags &= ~TouchFlags.HandledByView;
        }

        /// <summary>The touch's position in a view's content coordinates (points).</summary>
        public Vector ViewPoint(View view)
        {
            var host = view.ViewHost;
            var origin = host?.ScreenOrigin ?? VectorI.Zero;
            return view.FromHostPixels(new Vector(ScreenPixels.X - origin.X, ScreenPixels.Y - origin.Y));
        }

        /// <summary>Where the touch is, in pixels of its target's host.</summary>
        public VectorI HostPixels
        {
            get
            {
                var origin = (CaptureView ?? TargetView)?.ViewHost?.ScreenOrigin ?? VectorI.Zero;
                return new VectorI((int)ScreenPixels.X - origin.X, (int)ScreenPixels.Y - origin.Y);
            }
        }

        public void Update(TouchState newState)
        {
            switch (newState)
            {
                case TouchState.End:
                case TouchState.Canceled:
                    EndedByView = true;
                    PropagationStopped = true;
                    break;

                case TouchState.Dragged:
                    CaptureView = TargetView;
                    break;

                case TouchState.EventPropagation:
                    PropagationStopped = true;
                    break;
            }
        }

        /// <summary>Hand the touch over to another view: its next events go there.</summary>
        public void Transfer(View view)
        {
            Transferred = view;
        }

        /// <summary>Keep the touch for a view; a touch already held by (or handed to) a view stays there.</summary>
        internal void Capture(View view)
        {
            if (CaptureView == null)
                CaptureView = view;
        }
    }
}
