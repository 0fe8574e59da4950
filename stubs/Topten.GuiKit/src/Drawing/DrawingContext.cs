// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>
    /// Draws on an SKCanvas in points: the canvas is scaled by the scale factor and
    /// translated to the view being drawn.
    /// </summary>
    public class DrawingContext : IDisposable
    {
        public DrawingContext(SKCanvas canvas, ScaleFactor dpi)
        {
            Canvas = canvas;
            Dpi = dpi;
        }

        public SKCanvas Canvas { get; }

        public ScaleFactor Dpi { get; }

        public void FillRectangle(Rectangle r, Color c)
        {
            using (var paint = new SKPaint { Color = c.ToSK(), IsAntialias = false })
                Canvas.DrawRect(r.ToSK(), paint);
        }

        public void StrokeRectangle(Rectangle r, Color c, double width = 1)
        {
            using (var paint = new SKPaint { Color = c.ToSK(), IsStroke = true, StrokeWidth = (float)width, IsAntialias = true })
                Canvas.DrawRect(r.ToSK(), paint);
        }

        public void DrawDrawable(IDrawable d, Rectangle r)
        {
            d?.Draw(this, r, null);
        }

        public void DrawDrawable(IDrawable d, Rectangle r, ControlState state)
        {
            d?.Draw(this, r, new DrawableOptions { ControlState = state });
        }

        public void DrawDrawable(IDrawable d, Rectangle r, DrawableOptions options)
        {
            d?.Draw(this, r, options);
        }

        public void DrawBitmap(Bitmap bitmap, Vector pos)
        {
            var sz = bitmap.PointSize;
            Canvas.DrawBitmap(bitmap.SKBitmap, new SKRect((float)pos.X, (float)pos.Y, (float)(pos.X + sz.Width), (float)(pos.Y + sz.Height)));
        }

        public void DrawBitmap(Bitmap bitmap, Rectangle rect)
        {
            Canvas.DrawBitmap(bitmap.SKBitmap, rect.ToSK());
        }

        public void DrawText(string text, Rectangle r, Font font, Color color, Gravity alignment)
        {
            DrawText(text, r, font, color, alignment, 0);
        }

        /// <summary>
        /// Draw text in a rectangle, aligned by gravity, wrapped at words into at most
        /// <paramref name="maxLines"/> lines (0 = any), the last shortened with an ellipsis.
        /// </summary>
        public void DrawText(string text, Rectangle r, Font font, Color color, Gravity alignment, int maxLines)
        {
            if (string.IsNullOrEmpty(text))
                return;
            font = font ?? SystemMetrics.DefaultFont;
            var lines = font.WrapLines(text, r.Width, maxLines);
            var skFont = font.SKFont;
            var metrics = skFont.Metrics;
            double lineHeight = font.LineHeight;
            double total = lineHeight * lines.Count;

            double y;
            switch (alignment & Gravity.VerticalMask)
            {
                case Gravity.Top: y = r.Top; break;
                case Gravity.Bottom: y = r.Bottom - total; break;
                default: y = r.Top + (r.Height - total) / 2; break;
            }

            using (var paint = new SKPaint { Color = color.ToSK(), IsAntialias = true })
            {
                foreach (var line in lines)
                {
                    double w = skFont.MeasureText(line);
                    double x;
                    switch (alignment & Gravity.HorizontalMask)
                    {
                        case Gravity.Left: x = r.Left; break;
                        case Gravity.Right: x = r.Right - w; break;
                        default: x = r.Left + (r.Width - w) / 2; break;
                    }
                    Canvas.DrawText(line, (float)x, (float)(y - metrics.Ascent), skFont, paint);
                    y += lineHeight;
                }
            }
        }

        public virtual void Dispose()
        {
        }
    }
}
