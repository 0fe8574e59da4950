// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>
    /// A drawable of the stand-in theme for position markers: a thin vertical line down the
    /// middle of its rectangle with a small handle at the top (or bottom).
    /// </summary>
    public class MarkerDrawable : IDrawable
    {
        public MarkerDrawable(Color color, bool handleAtBottom = false)
        {
            Color = color;
            HandleAtBottom = handleAtBottom;
        }

        public Color Color { get; }
        public bool HandleAtBottom { get; }

        public Size? PointSize => null;
        public SizeI? TryGetSizeInTiles() => null;
        public bool DoesNeedRedraw(ControlState oldState, ControlState newState) => false;

        public void Draw(DrawingContext ctx, Rectangle rect, DrawableOptions options)
        {
            var c = options != null && options.Alpha < 1 ? Color.WithAlpha(options.Alpha) : Color;
            float cx = (float)rect.CenterX;
            using (var paint = new SKPaint { Color = c.ToSK(), IsAntialias = true })
            {
                ctx.Canvas.DrawRect(new SKRect(cx - 0.5f, (float)rect.Top, cx + 0.5f, (float)rect.Bottom), paint);
                using (var path = new SKPath())
                {
                    float y = (float)(HandleAtBottom ? rect.Bottom : rect.Top);
                    float d = HandleAtBottom ? -6 : 6;
                    path.MoveTo(cx - 5, y);
                    path.LineTo(cx + 5, y);
                    path.LineTo(cx, y + d);
                    path.Close();
                    ctx.Canvas.DrawPath(path, paint);
                }
            }
        }
    }
}
