using System;
using System.Collections.Generic;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio
{
    /// <summary>
    /// Maps a control's travel (position 0..1) to a gain scalar, as an *.obvolioControlCurve file
    /// describes it:
    ///
    ///     { "name": "Obvolio (Classic)",
    ///       "points": [ { "position": 0, "scalar": 0 }, { "position": 0.75, "db": 0 }, { "position": 1, "db": 6 } ],
    ///       "uiKinds": { "horizontalSlider": { "ticks": [ { "kind": "major", "db": 0, "label": "0", "snap": true } ] } } }
    ///
    /// Between two points the level goes in a straight line in dB when both are above silence,
    /// else in a straight line in scalar. Past the last point the last segment goes on, so a
    /// value beyond the curve's range maps to a position outside 0..1. The "uiKinds" give the
    /// ticks each kind of control shows ("horizontalSlider", "horizontalSliderPopup",
    /// "levelMeter"), including the level meter's hot zone and clip marks.
    /// </summary>
    public class ControlCurve
    {
        public ControlCurve()
        {
        }

        [Json("name")]
        public string Name { get; set; }

        /// <summary>The file it was loaded from.</summary>
        public string Location { get; set; }

        [Json("points")]
        public List<Point> Points { get; set; } = new List<Point>();

        [Json("uiKinds")]
        public Dictionary<string, UIKind> UIKinds { get; set; } = new Dictionary<string, UIKind>();

        /// <summary>A level, read as a scalar or in dB.</summary>
        public class Level
        {
            [Json("scalar")]
            public double Scalar { get; set; }

            [Json("db", ExcludeIfNull = true)]
            public double? Db
            {
                get => null;
                set
                {
                    if (value.HasValue)
                        Scalar = Decibel.ToScalar(value.Value);
                }
            }
        }

        /// <summary>One point of the curve: a position and its level.</summary>
        public class Point : Level
        {
            [Json("position")]
            public double Position { get; set; }
        }

        public enum UITickKind
        {
            Major,
            Minor,
            HotStart,
            HotEnd,
            Clip,
        }

        /// <summary>A tick (or marker) of a kind of control, at a level.</summary>
        public class UITick : Level
        {
            [Json("kind")]
            public UITickKind Kind { get; set; }

            [Json("label", ExcludeIfNull = true)]
            public string Label { get; set; }

            [Json("snap")]
            public bool Snap { get; set; }
        }

        /// <summary>What one kind of control shows of the curve.</summary>
        public class UIKind
        {
            [Json("ticks")]
            public List<UITick> Ticks { get; set; } = new List<UITick>();
        }

        /// <summary>A straight line from position 0 (scalar 0) to position 1 (scalar 1), for when no curve is loaded.</summary>
        public static readonly ControlCurve LinearStub = new ControlCurve()
        {
            Name = "Linear",
            Points = new List<Point>()
            {
                new Point() { Position = 0, Scalar = 0 },
                new Point() { Position = 1, Scalar = 1 },
            },
        };

        List<Point> SortedPoints
        {
            get
            {
                var pts = (Points ?? new List<Point>()).OrderBy(x => x.Position).ToList();
                if (pts.Count == 0)
                    pts = LinearStub.Points;
                else if (pts.Count == 1)
                    pts.Insert(0, new Point() { Position = pts[0].Position == 0 ? -1 : 0, Scalar = 0 });
                return pts;
            }
        }

        // Interpolate between two points at a fraction, in dB where both have a level
        static double Lerp(Point a, Point b, double t)
        {
            if (a.Scalar > 0 && b.Scalar > 0)
            {
                var da = Decibel.FromScalar(a.Scalar);
                var db = Decibel.FromScalar(b.Scalar);
                return Decibel.ToScalar(da + (db - da) * t);
            }
            return a.Scalar + (b.Scalar - a.Scalar) * t;
        }

        // The fraction between two points that gives a level
        static double InverseLerp(Point a, Point b, double scalar)
        {
            if (a.Scalar > 0 && b.Scalar > 0 && scalar > 0)
            {
                var da = Decibel.FromScalar(a.Scalar);
                var db = Decibel.FromScalar(b.Scalar);
                return db == da ? 0 : (Decibel.FromScalar(scalar) - da) / (db - da);
            }
            return b.Scalar == a.Scalar ? 0 : (scalar - a.Scalar) / (b.Scalar - a.Scalar);
        }

        /// <summary>The level at a position of travel.</summary>
        public double PositionToScalar(double position)
        {
            var pts = SortedPoints;
            int i = 0;
            while (i < pts.Count - 2 && position > pts[i + 1].Position)
                i++;
            var a = pts[i];
            var b = pts[i + 1];
            double t = b.Position == a.Position ? 0 : (position - a.Position) / (b.Position - a.Position);
            if (position <= pts[0].Position)
                return pts[0].Scalar;
            return Math.Max(0, Lerp(a, b, t));
        }

        /// <summary>The position of travel that gives a level.</summary>
        public double ScalarToPosition(double scalar)
        {
            var pts = SortedPoints;
            if (scalar <= pts[0].Scalar)
                return pts[0].Position;
            int i = 0;
            while (i < pts.Count - 2 && scalar > pts[i + 1].Scalar)
                i++;
            var a = pts[i];
            var b = pts[i + 1];
            return a.Position + (b.Position - a.Position) * InverseLerp(a, b, scalar);
        }
    }
}
