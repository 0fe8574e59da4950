// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>
    /// A drawable of the stand-in theme: a rounded, filled shape with a natural size, in a
    /// colour per state (pressed/selected/focused brighten it, disabled fades it).
    /// </summary>
    public class ShapeDrawable : IDrawable, IDrawableRecolor
    {
        public ShapeDrawable(Color color, Size? pointSize = null, double cornerRadius = 2, bool outline = false)
        {
            Color = color;
            PointSize = pointSize;
            CornerRadius = cornerRadius;
            Outline = outline;
        }

        public Color Color { get; }
        public Size? PointSize { get; }
        public double CornerRadius { get; }
        public bool Outline { get; }

        public SizeI? TryGetSizeInTiles() => null;

        public bool DoesNeedRedraw(ControlState oldState, ControlState newState) => oldState != newState;

        public IDrawable Recolor(Color color) => new ShapeDrawable(color, PointSize, CornerRadius, Outline);

        readonly System.Collections.Generic.List<(ControlState state, Color color)> _states = new System.Collections.Generic.List<(ControlState, Color)>();

        /// <summary>Use another colour in a state (the first state listed that applies wins).</summary>
        public ShapeDrawable With(ControlState state, Color color)
        {
            _states.Add((state, color));
            return this;
        }

        public Color ColorFor(ControlState state)
        {
            foreach (var s in _states)
            {
                if ((state & s.state) == s.state)
                    return s.color;
            }
            var c = Color;
            if ((state & (ControlState.Pressed | ControlState.Selected | ControlState.Checked)) != 0)
                c = Color.Blend(c, new Color(255, 255, 255, 90));
            else if ((state & (ControlState.MouseOver | ControlState.Highlighted | ControlState.Focused)) != 0)
                c = Color.Blend(c, new Color(255, 255, 255, 40));
            if ((state & (ControlState.Disabled | ControlState.Faded)) != 0)
                c = c.WithAlpha(0.5f);
            return c;
        }

        public void Draw(DrawingContext ctx, Rectangle rect, DrawableOptions options)
        {
            var c = ColorFor(options?.ControlState ?? ControlState.Normal);
            if (options != null && options.Alpha < 1)
                c = c.WithAlpha(options.Alpha);
            using (var paint = new SKPaint { Color = c.ToSK(), IsAntialias = true, IsStroke = Outline, StrokeWidth = 1 })
            {
                var r = rect.ToSK();
                if (Outline)
                    r.Inflate(-0.5f, -0.5f);
                ctx.Canvas.DrawRoundRect(r, (float)CornerRadius, (float)CornerRadius, paint);
            }
        }
    }
}
