// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>
    /// A drag: StartDrag on the first movement (or on the press unless DetectMovement),
    /// ContinueDrag on each move, ReleaseDrag and FinishDrag when it ends, Tap when it ended
    /// without a drag, then Finished.
    /// </summary>
    public class GestureDrag : Gesture
    {
        public GestureDrag(View view)
        {
            View = view;
        }

        public View View { get; }

        public Action<Touch> StartDrag;
        public Action<Touch> ContinueDrag;
        public Action<Touch> ReleaseDrag;
        public Action<Touch> FinishDrag;
        public Action<Touch> Tap;

        public bool TakeCapture;
        public bool DetectMovement;
        public bool StartOnLongTap;

        bool _tracking;
        bool _dragging;

        public override void Update(Touch touch)
        {
            switch (touch.State)
            {
                case TouchState.Start:
                    _tracking = true;
                    if (TakeCapture)
                        touch.Capture(View);
                    if (!DetectMovement)
                        Begin(touch);
                    break;

                case TouchState.DragFirst:
                case TouchState.Moved:
                    if (!_tracking)
                    {
                        _tracking = true;
                        if (TakeCapture)
                            touch.Capture(View);
                    }
                    if (!_dragging)
                        Begin(touch);
                    ContinueDrag?.Invoke(touch);
                    break;

                case TouchState.End:
                    if (_dragging)
                    {
                        ReleaseDrag?.Invoke(touch);
                        FinishDrag?.Invoke(touch);
                    }
                    else
                        Tap?.Invoke(touch);
                    Done(touch);
                    break;

                case TouchState.Canceled:
                    if (_dragging)
                        FinishDrag?.Invoke(touch);
                    Done(touch);
                    break;
            }
        }

        void Begin(Touch touch)
        {
            _dragging = true;
            StartDrag?.Invoke(touch);
        }

        void Done(Touch touch)
        {
            _tracking = false;
            _dragging = false;
            Finished?.Invoke(touch);
        }
    }
}
