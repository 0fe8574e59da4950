// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>A recogniser the owning view feeds touches to with Update.</summary>
    public abstract class Gesture
    {
        /// <summary>Called when the touch ends or is cancelled.</summary>
        public Action<Touch> Finished;

        public abstract void Update(Touch touch);
    }
}
