// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;

namespace Topten.GuiKit
{
    /// <summary>A recogniser the owning view feeds touches to with Update.</summary>
    public abstract class Gesture
    {
        Action<Touch> _finished;

        /// <summary>Called when the touch ends or is cancelled. Setting it adds a handler: every one set runs.</summary>
        public Action<Touch> Finished
        {
            get => _finished;
            set => _finished += value;
        }

        public abstract void Update(Touch touch);
    }
}
