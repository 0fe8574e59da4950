using System;
using Topten.GuiKit;

namespace Obvolio
{
    /// <summary>
    /// Renderer used by the Timeline control to render
    /// event content
    /// </summary>
    public interface ITimelineContentRenderer : IDisposable
    {
        /// <param name="ctx">The drawing context</param>
        /// <param name="color">The color to draw with</param>
        /// <param name="bounds">The screen bounds to be drawn</param>
        /// <param name="worldLeft">The timeline value coresponding to the left of the bounds rectangle</param>
        /// <param name="worldRight">The timeline value coresponding to the right of the bounds rectangle</param>
        /// <param name="selected">Whether the event is selected</param>
        void Draw(DrawingContext ctx, IColor color, Rectangle bounds, long worldLeft, long worldRight, bool selected);

        /// <summary>
        /// Raised when the renderer's output would differ, so the timeline knows to redraw content
        /// drawn earlier.
        /// </summary>
        event Action Changed;
    }
}
