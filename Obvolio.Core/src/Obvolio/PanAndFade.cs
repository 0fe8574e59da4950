using System;
using System.Globalization;

namespace Obvolio
{
    /// <summary>
    /// Level maths and text forms for pan (-1 left .. 1 right) and fade (-1 rear .. 1 front)
    /// positions.
    /// </summary>
    public static class PanAndFade
    {
        /// <summary>
        /// The gain for a channel at placement when the pan is at position.
        /// </summary>
        public static float CalculatePanLevel(float position, PanningLaw law, PanPlacement placement)
        {
            switch (placement)
            {
                case PanPlacement.Left:
                    return ApplyLaw(law, 1 - Math.Max(position, 0));
                case PanPlacement.Right:
                    return ApplyLaw(law, 1 + Math.Min(position, 0));
                case PanPlacement.Center:
                    return ApplyLaw(law, 1 - Math.Abs(position));
            }
            return 1.0f;
        }

        /// <summary>
        /// The gain for a channel at placement when the fade is at position.
        /// </summary>
        public static float CalculateFadeLevel(float position, PanningLaw law, FadePlacement placement)
        {
            switch (placement)
            {
                case FadePlacement.Front:
                    return ApplyLaw(law, 1 + Math.Min(position, 0));
                case FadePlacement.Rear:
                    return ApplyLaw(law, 1 - Math.Max(position, 0));
                case FadePlacement.Center:
                    return ApplyLaw(law, 1 - Math.Abs(position));
            }
            return 1.0f;
        }

        // Maps the linear closeness (0 = far side, 1 = on or beyond this side) to a gain; the
        // only law, Linear, keeps it as it is.
        static float ApplyLaw(PanningLaw law, float closeness)
        {
            return Math.Clamp(closeness, 0.0f, 1.0f);
        }

        /// <summary>
        /// "C" for the centre, else "L" or "R" and the percentage, e.g. "L50".
        /// </summary>
        public static string FormatPan(double position)
        {
            return Format(position, "L", "R");
        }

        /// <summary>
        /// "C" for the middle, else "R" (rear) or "F" (front) and the percentage, e.g. "F25".
        /// </summary>
        public static string FormatFade(double position)
        {
            return Format(position, "R", "F");
        }

        /// <summary>
        /// Reads FormatPan's text, or a plain signed percentage. Throws FormatException.
        /// </summary>
        public static double ParsePan(string text)
        {
            return Parse(text, "L", "R");
        }

        /// <summary>
        /// Reads FormatFade's text, or a plain signed percentage. Throws FormatException.
        /// </summary>
        public static double ParseFade(string text)
        {
            return Parse(text, "R", "F");
        }

        static string Format(double position, string negative, string positive)
        {
            int percent = (int)Math.Round(position * 100);
            if (percent == 0)
                return "C";
            return (percent < 0 ? negative : positive) + Math.Abs(percent).ToString(CultureInfo.InvariantCulture);
        }

        static double Parse(string text, string negative, string positive)
        {
            var str = (text ?? "").Trim().ToUpperInvariant();
            if (str == "C" || str == "M")
                return 0;

            double sign = 1;
            if (str.StartsWith(negative))
            {
                sign = -1;
                str = str.Substring(negative.Length);
            }
            else if (str.StartsWith(positive))
            {
                str = str.Substring(positive.Length);
            }
            str = str.TrimEnd('%').Trim();

            double percent;
            if (!double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out percent))
                throw new FormatException(string.Format("'{0}' is not a valid position", text));

            return Math.Clamp(sign * percent / 100.0, -1.0, 1.0);
        }
    }
}
