// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>A drawing context on an SKSurface.</summary>
    public class SkiaDrawingContext : DrawingContext
    {
        public SkiaDrawingContext(SKSurface surface, ScaleFactor dpi) : base(surface.Canvas, dpi)
        {
            Surface = surface;
        }

        public SKSurface Surface { get; }

        public override void Dispose()
        {
            Surface.Canvas.Flush();
        }
    }
}
