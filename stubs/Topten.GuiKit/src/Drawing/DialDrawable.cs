// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>
    /// The default theme's knob: a film strip of 101 tiles, tile n a dial turned to n%
    /// (a 270 degree sweep from lower left to lower right).
    /// </summary>
    public class DialDrawable : IDrawable
    {
        public const int Tiles = 101;

        public DialDrawable(Color face, Color accent, Size size)
        {
            Face = face;
            Accent = accent;
            PointSize = size;
        }

        public Color Face { get; }
        public Color Accent { get; }
        public Size? PointSize { get; }

        public SizeI? TryGetSizeInTiles() => new SizeI(Tiles, 1);

        public bool DoesNeedRedraw(ControlState oldState, ControlState newState) => (oldState ^ newState).HasFlag(ControlState.Focused);

        public void Draw(DrawingContext ctx, Rectangle rect, DrawableOptions options)
        {
            double pos = options == null ? 0 : (options.TileY * Tiles + options.TileX) / (double)(Tiles - 1);
            float cx = (float)rect.CenterX, cy = (float)rect.CenterY;
            float r = (float)Math.Min(rect.Width, rect.Height) / 2 - 2;
            if (r <= 0)
                return;
            using (var face = new SKPaint { Color = Face.ToSK(), IsAntialias = true })
                ctx.Canvas.DrawCircle(cx, cy, r, face);
            var arcRect = new SKRect(cx - r + 1.5f, cy - r + 1.5f, cx + r - 1.5f, cy + r - 1.5f);
            using (var track = new SKPaint { Color = new SKColor(25, 25, 30), IsAntialias = true, IsStroke = true, StrokeWidth = 3 })
            using (var arc = new SKPaint { Color = Accent.ToSK(), IsAntialias = true, IsStroke = true, StrokeWidth = 3 })
            using (var path = new SKPath())
            using (var path2 = new SKPath())
            {
                path.AddArc(arcRect, 135, 270);
                ctx.Canvas.DrawPath(path, track);
                path2.AddArc(arcRect, 135, (float)(270 * pos));
                ctx.Canvas.DrawPath(path2, arc);
            }
            double angle = (135 + 270 * pos) * Math.PI / 180;
            using (var pointer = new SKPaint { Color = SKColors.White, IsAntialias = true, IsStroke = true, StrokeWidth = 2, StrokeCap = SKStrokeCap.Round })
                ctx.Canvas.DrawLine(cx, cy, cx + (float)(Math.Cos(angle) * (r - 4)), cy + (float)(Math.Sin(angle) * (r - 4)), pointer);
            if (options != null && options.ControlState.HasFlag(ControlState.Focused))
            {
                using (var focus = new SKPaint { Color = Accent.ToSK(), IsAntialias = true, IsStroke = true, StrokeWidth = 1 })
                    ctx.Canvas.DrawCircle(cx, cy, r + 1.5f, focus);
            }
        }
    }
}
