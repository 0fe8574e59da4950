// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Globalization;
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>
    /// An RGBA colour. A colour is also a drawable (it fills its rectangle) and an IColor
    /// (the same colour in every control state).
    /// </summary>
    public struct Color : IColor, IDrawable, IEquatable<Color>
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public Color(byte r, byte g, byte b, byte a = 255)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        /// <summary>The same colour with another alpha.</summary>
        public Color(Color c, byte alpha) : this(c.R, c.G, c.B, alpha)
        {
        }

        public static readonly Color Black = new Color(0, 0, 0);
        public static readonly Color White = new Color(255, 255, 255);
        public static readonly Color Red = new Color(255, 0, 0);
        public static readonly Color Green = new Color(0, 128, 0);
        public static readonly Color Gray = new Color(128, 128, 128);
        public static readonly Color Clear = new Color(0, 0, 0, 0);

        /// <summary>From 0xAARRGGBB.</summary>
        public static Color FromARGB(uint argb)
        {
            return new Color((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
        }

        /// <summary>From 0xRRGGBB, opaque.</summary>
        public static Color FromRGB(uint rgb)
        {
            return FromARGB(0xFF000000 | rgb);
        }

        /// <summary>The same colour with alpha scaled by <paramref name="alpha"/> (0..1).</summary>
        public Color WithAlpha(float alpha)
        {
            return new Color(R, G, B, (byte)Math.Clamp(Math.Round(A * alpha), 0, 255));
        }

        /// <summary>Composite <paramref name="over"/> on top of <paramref name="under"/> by over's alpha.</summary>
        public static Color Blend(Color under, Color over)
        {
            double a = over.A / 255.0;
            byte mix(byte u, byte o) => (byte)Math.Round(u + (o - u) * a);
            return new Color(mix(under.R, over.R), mix(under.G, over.G), mix(under.B, over.B), (byte)Math.Max(under.A, (int)Math.Round(under.A + (255 - under.A) * a)));
        }

        public uint ToARGB() => ((uint)A << 24) | ((uint)R << 16) | ((uint)G << 8) | B;

        public SKColor ToSK() => new SKColor(R, G, B, A);

        /// <summary>CSS form: rgba(r,g,b,a) with alpha 0..1.</summary>
        public string ToRGBAString()
        {
            return string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3})", R, G, B, Math.Round(A / 255.0, 3));
        }

        Color IColor.Resolve(ControlState state) => this;

        Size? IDrawable.PointSize => null;

        SizeI? IDrawable.TryGetSizeInTiles() => null;

        bool IDrawable.DoesNeedRedraw(ControlState oldState, ControlState newState) => false;

        void IDrawable.Draw(DrawingContext ctx, Rectangle rect, DrawableOptions options)
        {
            var c = options == null || options.Alpha >= 1 ? this : WithAlpha(options.Alpha);
            ctx.FillRectangle(rect, c);
        }

        public static bool operator ==(Color a, Color b) => a.ToARGB() == b.ToARGB();
        public static bool operator !=(Color a, Color b) => !(a == b);
        public bool Equals(Color other) => this == other;
        public override bool Equals(object obj) => obj is Color c && this == c;
        public override int GetHashCode() => (int)ToARGB();
        public override string ToString() => $"#{ToARGB():X8}";
    }
}
