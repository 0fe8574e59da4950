// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>An image in memory: loaded from a file, or made to be drawn into.</summary>
    public class Bitmap : IDisposable, IDrawable
    {
        /// <summary>Load an image file (PNG, JPEG, ...).</summary>
        public Bitmap(string fileName)
        {
            SKBitmap = SKBitmap.Decode(fileName) ?? throw new ArgumentException($"Can't load image '{fileName}'");
            Scale = ScaleFactor.One;
        }

        /// <summary>An empty (transparent) image of a size in points at a scale.</summary>
        public Bitmap(double width, double height, ScaleFactor dpi)
        {
            Scale = dpi;
            SKBitmap = new SKBitmap(Math.Max(1, dpi.ToPixels(width)), Math.Max(1, dpi.ToPixels(height)), SKColorType.Rgba8888, SKAlphaType.Premul);
            SKBitmap.Erase(SKColors.Transparent);
        }

        public SKBitmap SKBitmap { get; private set; }

        public ScaleFactor Scale { get; }

        public SizeI PixelSize => new SizeI(SKBitmap.Width, SKBitmap.Height);

        public Size PointSize => new Size(Scale.ToPoints(SKBitmap.Width), Scale.ToPoints(SKBitmap.Height));

        /// <summary>A context drawing into this image, in points.</summary>
        public DrawingContext CreateDrawingContext()
        {
            var canvas = new SKCanvas(SKBitmap);
            canvas.Scale((float)Scale.Value);
            return new BitmapDrawingContext(canvas, Scale);
        }

        public void Dispose()
        {
            SKBitmap?.Dispose();
            SKBitmap = null;
        }

        Size? IDrawable.PointSize => PointSize;
        SizeI? IDrawable.TryGetSizeInTiles() => null;
        bool IDrawable.DoesNeedRedraw(ControlState oldState, ControlState newState) => false;
        void IDrawable.Draw(DrawingContext ctx, Rectangle rect, DrawableOptions options) => ctx.DrawBitmap(this, rect);

        class BitmapDrawingContext : DrawingContext
        {
            public BitmapDrawingContext(SKCanvas canvas, ScaleFactor dpi) : base(canvas, dpi)
            {
            }

            public override void Dispose()
            {
                Canvas.Flush();
                Canvas.Dispose();
            }
        }
    }
}
