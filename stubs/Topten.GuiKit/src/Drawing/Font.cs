// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace Topten.GuiKit
{
    /// <summary>A font: family, size in points, weight. Measures and draws through SkiaSharp.</summary>
    public class Font
    {
        SKFont _skFont;

        public Font(string family, double size, bool bold)
        {
            Family = family;
            Size = size;
            Bold = bold;
        }

        public string Family { get; }
        public bool Bold { get; }

        double _size;
        public double Size
        {
            get => _size;
            set
            {
                _size = value;
                _skFont = null;
            }
        }

        public Font Clone() => new Font(Family, Size, Bold);

        internal SKFont SKFont
        {
            get
            {
                if (_skFont == null)
                    _skFont = new SKFont(ResolveTypeface(Family, Bold), (float)Size) { Subpixel = true };
                return _skFont;
            }
        }

        public double LineHeight
        {
            get
            {
                var m = SKFont.Metrics;
                return -m.Ascent + m.Descent + m.Leading;
            }
        }

        /// <summary>Size of a (single- or multi-line) string in points.</summary>
        public Size MeasureString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return new Size(0, LineHeight);
            var lines = s.Split('\n');
            double w = 0;
            foreach (var l in lines)
                w = Math.Max(w, SKFont.MeasureText(l));
            return new Size(w, LineHeight * lines.Length);
        }

        /// <summary>Break text into lines no wider than width (at spaces), at most maxLines (0 = any).</summary>
        internal List<string> WrapLines(string text, double width, int maxLines)
        {
            var result = new List<string>();
            foreach (var para in text.Split('\n'))
            {
                if (width <= 0 || SKFont.MeasureText(para) <= width)
                {
                    result.Add(para);
                    continue;
                }
                var words = para.Split(' ');
                string line = "";
                foreach (var w in words)
                {
                    var candidate = line.Length == 0 ? w : line + " " + w;
                    if (line.Length > 0 && SKFont.MeasureText(candidate) > width)
                    {
                        result.Add(line);
                        line = w;
                    }
                    else
                        line = candidate;
                }
                result.Add(line);
            }
            if (maxLines > 0 && result.Count > maxLines)
            {
                result.RemoveRange(maxLines, result.Count - maxLines);
                result[maxLines - 1] = Ellipsize(result[maxLines - 1] + "…", width);
            }
            else if (maxLines == 1 && width > 0)
                result[0] = Ellipsize(result[0], width);
            return result;
        }

        string Ellipsize(string s, double width)
        {
            if (SKFont.MeasureText(s) <= width)
                return s;
            while (s.Length > 1 && SKFont.MeasureText(s + "…") > width)
                s = s.Substring(0, s.Length - 1);
            return s + "…";
        }

        static readonly Dictionary<string, SKTypeface> _typefaces = new Dictionary<string, SKTypeface>();

        static SKTypeface ResolveTypeface(string family, bool bold)
        {
            string key = (family ?? "") + (bold ? "|b" : "");
            lock (_typefaces)
            {
                if (_typefaces.TryGetValue(key, out var tf))
                    return tf;
                var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
                tf = family == null ? null : SKTypeface.FromFamilyName(family, style);
                if (tf == null || tf.GlyphCount == 0 || !string.Equals(tf.FamilyName, family, StringComparison.OrdinalIgnoreCase))
                    tf = FallbackTypeface(bold) ?? tf ?? SKTypeface.Default;
                _typefaces[key] = tf;
                return tf;
            }
        }

        static SKTypeface FallbackTypeface(bool bold)
        {
            var tf = SKTypeface.FromFamilyName("DejaVu Sans", bold ? SKFontStyle.Bold : SKFontStyle.Normal);
            if (tf != null && tf.GlyphCount > 0)
                return tf;
            foreach (var dir in new[] { "/usr/share/fonts", "/usr/local/share/fonts" })
            {
                if (!Directory.Exists(dir))
                    continue;
                foreach (var f in Directory.EnumerateFiles(dir, bold ? "*Sans-Bold.ttf" : "*Sans.ttf", SearchOption.AllDirectories))
                {
                    tf = SKTypeface.FromFile(f);
                    if (tf != null && tf.GlyphCount > 0)
                        return tf;
                }
                foreach (var f in Directory.EnumerateFiles(dir, "*.ttf", SearchOption.AllDirectories))
                {
                    tf = SKTypeface.FromFile(f);
                    if (tf != null && tf.GlyphCount > 0)
                        return tf;
                }
            }
            return null;
        }
    }
}
