/*
 * Draws a synthetic waveform one pixel column at a time, mapping each column to a tick between
 * worldLeft and worldRight; Changed is never raised here, and Dispose only drops its handlers.
 */
using System;
using Obvolio;
using Topten.GuiKit;

namespace ControlsExample
{
    /// <summary>Draws a made-up waveform along the timeline (world units are ticks).</summary>
    class DemoRenderer : ITimelineContentRenderer
    {
        public event Action Changed;

        public void Draw(DrawingContext ctx, IColor color, Rectangle bounds, long worldLeft, long worldRight, bool selected)
        {
            var wave = new Color(80, 160, 230, 200);
            double mid = bounds.CenterY;
            int columns = Math.Max(1, (int)bounds.Width);
            for (int i = 0; i < columns; i++)
            {
                double world = worldLeft + (worldRight - worldLeft) * (i / (double)columns);
                double beat = world / 960.0;
                // Amplitude falls within each 4-beat span from 1 at its start; at beat 2 it is
                // exp(-1.8), about 0.165, times a sine factor between 0.6 and 1.0.
                double amp = Math.Exp(-(beat % 4) * 0.9) * (0.6 + 0.4 * Math.Abs(Math.Sin(beat * 0.37)));
                // Full amplitude reaches 4 units short of the top and bottom edges.
                double h = amp * (bounds.Height / 2 - 4);
                ctx.FillRectangle(new Rectangle(bounds.Left + i, mid - h, 1, h * 2), wave);
            }
        }

        public void Dispose()
        {
            Changed = null;
        }
    }
}
