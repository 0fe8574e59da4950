using System;
using System.Collections.Generic;
using System.Linq;
using Topten.GuiKit;

namespace Obvolio.Wiring
{
    /// <summary>
    /// Used for snapping a moving box to a grid of other stationary rectangles.
    /// </summary>
    public class BoxSnap
    {
        /// <summary>
        /// Maximum distance for autosnap a moveing rectangle to the
        /// edge of other rectangles.
        /// </summary>
        public double SnapThreshold
        {
            // Maximum snap distance in canvas units. Candidates must be strictly closer than this
            // value to apply.
            get;
            set;
        } = 10;

        /// <summary>
        /// The vertical spacing of other boxes
        /// </summary>
        public double VerticalSpacing
        {
            get;
            set;
        } = 100;

        /// <summary>
        /// The horizontal spacing of other boxes
        /// </summary>
        public double HorizontalSpacing
        {
            get;
            set;
        } = 150;

        /// <summary>
        /// The vertical space from the top edge of the canvas to the
        /// first row of boxes.
        /// </summary>
        public double TopGap
        {
            get;
            set;
        } = 100;

        /// <summary>
        /// The horizontal space from the left edge of the canvas to the
        /// first column of boxes
        /// </summary>
        public double LeftGap
        {
            get;
            set;
        } = 150;

        /// <summary>
        /// The horizontal size of boxes
        /// This is the inner dimension, ie: without any
        /// additional spacing
        /// </summary>
        public double HorizontalSize
        {
            get;
            set;
        } = 150;

        /// <summary>
        /// The vertical size of boxes
        /// This is the inner dimension, ie: without any
        /// additional spacing
        /// </summary>
        public double VerticalSize
        {
            get;
            set;
        } = 50;


        /// <summary>
        /// Boxes that stay still while the user drags, used as snap targets.
        /// </summary>
        List<Rectangle> _rectangles = new List<Rectangle>();

        public BoxSnap()
        {
        }

        /// <summary>
        /// Adds a stationary box to be used for snapping purposes
        /// </summary>
        /// <param name="staticRectangle"></param>
        public void AddStaticRectangle(Rectangle staticRectangle)
        {
            _rectangles.Add(staticRectangle);
        }

        /// <summary>
        /// The kinds of construction line
        /// </summary>
        public enum ConstructionLineKind
        {
            VerticalEdge,
            HorizontalEdge,
            VerticalDistance,
            HorizontalDistance,
        }

        /// <summary>
        /// Represents the line between two points.
        /// </summary>
        public struct ConstructionLine
        {
            public Vector start;
            public Vector end;
            public ConstructionLineKind kind;
        }

        /// <summary>
        /// Get the construction lines to display on the UI
        /// </summary>
        /// <param name="userRectangle">The window rectangle at it's
        /// current (unsnapped) position</param>
        /// <returns>The construction lines to display</returns>
        public IEnumerable<ConstructionLine> GetConstructionLines(Rectangle userRectangle)
        {
            var lines = GetConstructionLinesInternal(userRectangle).ToList();

            // Merge overlapping lines vertically / horizontally.
            // The merged / replaced line will always have the
            // same kind as the original
            var newLine = new ConstructionLine();
            // A merged line can absorb several later lines. After a removal j is decremented so
            // the entry shifted into slot j is still compared.
            for (int i=0; i<lines.Count-1; i++)
            {
                for (int j=i+1; j<lines.Count; j++)
                {
                    if (Merge(lines[i], lines[j], ref newLine))
                    {
                        lines[i] = newLine;
                        lines.RemoveAt(j);
                        j--;
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// Only edge lines are merged; distance lines return false. Lines are joined when they lie
        /// on the same x (vertical) or y (horizontal) coordinate, and the result spans the outer
        /// extent of both. a is a copy, so editing it leaves the list untouched until the caller
        /// stores newLine.
        /// </summary>
        private bool Merge(ConstructionLine a, ConstructionLine b, ref ConstructionLine newLine)
        {
            // Must be the same kind
            if (a.kind != b.kind)
                return false;

            // Same vertical line?
            if (a.kind == ConstructionLineKind.VerticalEdge && IsNear(a.start.X, b.start.X))
            {
                var top = Math.Min(Math.Min(Math.Min(a.start.Y, b.start.Y), a.end.Y), b.end.Y);
                var bottom = Math.Max(Math.Max(Math.Max(a.start.Y, b.start.Y), a.end.Y), b.end.Y);
                a.start.Y = top;
                a.end.Y = bottom;
                newLine = a;
                return true;
            }

            if (a.kind == ConstructionLineKind.HorizontalEdge && IsNear(a.start.Y, b.start.Y))
            {
                var left = Math.Min(Math.Min(Math.Min(a.start.X, b.start.X), a.end.X), b.end.X);
                var right = Math.Max(Math.Max(Math.Max(a.start.X, b.start.X), a.end.X), b.end.X);
                a.start.X = left;
                a.end.X = right;
                newLine = a;
                return true;
            }


            return false;
        }

        IEnumerable<ConstructionLine> GetConstructionLinesInternal(Rectangle userRectangle)
        {
            // Snap to a grid point?
            var left = Math.Round((userRectangle.Left - LeftGap) / (HorizontalSize + HorizontalSpacing)) * (HorizontalSize + HorizontalSpacing) + LeftGap;
            var top = Math.Round((userRectangle.Top - TopGap) / (VerticalSize + VerticalSpacing)) * (VerticalSize + VerticalSpacing) + TopGap;
            // Grid lines are shown only once the box sits exactly on a grid point, that is after
            // it has snapped, not merely when it is within the threshold.
            if (IsNear(left, userRectangle.Left) && IsNear(top, userRectangle.Top))
            {
                // Vertical edges
                yield return new ConstructionLine()
                {
                    start = new Vector(left, top - 10),
                    end = new Vector(left, top + VerticalSize + 10),
                    kind = ConstructionLineKind.VerticalEdge,
                };

                yield return new ConstructionLine()
                {
                    start = new Vector(left + HorizontalSize, top - 10),
                    end = new Vector(left + HorizontalSize, top + VerticalSize + 10),
                    kind = ConstructionLineKind.VerticalEdge,
                };

                // Horizontal edges
                yield return new ConstructionLine()
                {
                    start = new Vector(left - 10, top),
                    end = new Vector(left + HorizontalSize + 10, top),
                    kind = ConstructionLineKind.HorizontalEdge,
                };
                yield return new ConstructionLine()
                {
                    start = new Vector(left - 10, top + VerticalSize),
                    end = new Vector(left + HorizontalSize + 10, top + VerticalSize),
                    kind = ConstructionLineKind.HorizontalEdge,
                };
            }

            foreach (var staticRectangle in _rectangles)
            {
                // Alignment lines stretch across both boxes so the user can see which boxes are
                // aligned.
                var union = Rectangle.Union(staticRectangle, userRectangle);

                // Vertically aligned
                if (IsNear(staticRectangle.Left, userRectangle.Left))
                {
                    yield return new ConstructionLine()
                    {
                        start = union.TopLeft,
                        end = union.BottomLeft,
                        kind = ConstructionLineKind.VerticalEdge,
                    };
                }

                // Vertically aligned
                if (IsNear(staticRectangle.Right, userRectangle.Right))
                {
                    yield return new ConstructionLine()
                    {
                        start = union.TopRight,
                        end = union.BottomRight,
                        kind = ConstructionLineKind.VerticalEdge,
                    };
                }

                // Horizontally aligned
                if (IsNear(staticRectangle.Top, userRectangle.Top))
                {
                    yield return new ConstructionLine()
                    {
                        start = union.TopLeft,
                        end = union.TopRight,
                        kind = ConstructionLineKind.HorizontalEdge,
                    };
                }

                // Horizontally aligned
                if (IsNear(staticRectangle.Bottom, userRectangle.Bottom))
                {
                    yield return new ConstructionLine()
                    {
                        start = union.BottomLeft,
                        end = union.BottomRight,
                        kind = ConstructionLineKind.HorizontalEdge,
                    };
                }

                double center;

                // Horizontal spacing between 
                if (DoRectangleVIntersect(staticRectangle, userRectangle, out center))
                {
                    if (IsNear(staticRectangle.Left - HorizontalSpacing, userRectangle.Right))
                    {
                        yield return new ConstructionLine()
                        {
                            start = new Vector(userRectangle.Right, center),
                            end = new Vector(staticRectangle.Left, center),
                            kind = ConstructionLineKind.HorizontalDistance
                        };
                    }

                    if (IsNear(staticRectangle.Right + HorizontalSpacing, userRectangle.Left))
                    {
                        yield return new ConstructionLine()
                        {
                            start = new Vector(staticRectangle.Right, center),
                            end = new Vector(userRectangle.Left, center),
                            kind = ConstructionLineKind.HorizontalDistance
                        };
                    }
                }

                // Vertical spacing between
                if (DoRectangleHIntersect(staticRectangle, userRectangle, out center))
                {
                    if (IsNear(staticRectangle.Top - VerticalSpacing, userRectangle.Bottom))
                    {
                        yield return new ConstructionLine()
                        {
                            start = new Vector(center, userRectangle.Bottom),
                            end = new Vector(center, staticRectangle.Top),
                            kind = ConstructionLineKind.VerticalDistance,
                        };
                    }

                    if (IsNear(staticRectangle.Bottom + VerticalSpacing, userRectangle.Top))
                    {
                        yield return new ConstructionLine()
                        {
                            start = new Vector(center, userRectangle.Top),
                            end = new Vector(center, staticRectangle.Bottom),
                            kind = ConstructionLineKind.VerticalDistance,
                        };
                    }
                }
            }

            // Snapped to left?
            if (IsNear(LeftGap, userRectangle.Left))
            {
                // Left edge spacing
                yield return new ConstructionLine()
                {
                    start = new Vector(0, userRectangle.Center.Y),
                    end = new Vector(userRectangle.Left, userRectangle.Center.Y),
                    kind = ConstructionLineKind.VerticalDistance
                };
            }

            // Snapped to top?
            if (IsNear(TopGap, userRectangle.Top))
            {
                // Top edge spacing
                yield return new ConstructionLine()
                {
                    start = new Vector(userRectangle.Center.X, 0),
                    end = new Vector(userRectangle.Center.X, userRectangle.Top),
                    kind = ConstructionLineKind.VerticalDistance
                };
            }
        }

        /// <summary>
        /// Compute a position to snap the user rectangle to the boxes and
        /// display required construction lines.
        /// </summary>
        /// <param name="userRectangle">The window position at it's current (unsnapped) position</param>
        /// <returns></returns>
        public Vector CalculateSnap(Rectangle userRectangle)
        {
            // Find the snap X position
            double bestHorzSnap = double.MaxValue;
            double bestVertSnap = double.MaxValue;

            // Default X and Y positions
            double defaultHorzCenter;

            double defaultLeft = Math.Round((userRectangle.Left - LeftGap) / (HorizontalSize + HorizontalSpacing)) * (HorizontalSize + HorizontalSpacing) + LeftGap;
            double defaultTop = Math.Round((userRectangle.Top - TopGap) / (VerticalSize + VerticalSpacing)) * (VerticalSize + VerticalSpacing) + TopGap;

            // The grid snap is taken only when both axes are within the threshold, so the box
            // never snaps to a grid column while staying off-grid vertically.
            UpdateSnap(ref bestHorzSnap, defaultLeft, userRectangle.Left, ref bestVertSnap, defaultTop, userRectangle.Top);


            foreach (var rc in _rectangles)
            {
                // Left edges alignment?
                UpdateSnap(ref bestHorzSnap, rc.Left, userRectangle.Left);

                // Right edge alignment?
                UpdateSnap(ref bestHorzSnap, rc.Right, userRectangle.Right);

                // Top edges alignment?
                UpdateSnap(ref bestVertSnap, rc.Top, userRectangle.Top);

                // Bottom edges alignment?
                UpdateSnap(ref bestVertSnap, rc.Bottom, userRectangle.Bottom);


                // Horzontal spacing between boxes?
                if (DoRectangleVIntersect(rc, userRectangle, out defaultHorzCenter))
                {
                    UpdateSnap(ref bestHorzSnap, rc.Left - HorizontalSpacing, userRectangle.Right);
                    UpdateSnap(ref bestHorzSnap, rc.Right + HorizontalSpacing, userRectangle.Left);
                }

                // Vertical spacing between boxes?
                if (DoRectangleHIntersect(rc, userRectangle, out defaultHorzCenter))
                {
                    UpdateSnap(ref bestVertSnap, rc.Top - VerticalSpacing, userRectangle.Bottom);
                    UpdateSnap(ref bestVertSnap, rc.Bottom + VerticalSpacing, userRectangle.Top);
                }
            }

            // Left gap?
            UpdateSnap(ref bestHorzSnap, LeftGap, userRectangle.Left);

            // Top gap?
            UpdateSnap(ref bestVertSnap, TopGap, userRectangle.Top);


            // Did we get both a horizontal and vertical snap?
            if (bestHorzSnap == double.MaxValue)
                bestHorzSnap = 0;
            if (bestVertSnap == double.MaxValue)
                bestVertSnap = 0;

            return new Vector(bestHorzSnap, bestVertSnap);
        }

        void UpdateSnap(ref double currentBestSnap, double snapPosition, double userPosition)
        {
            var distance = (snapPosition - userPosition);
            // A strictly closer candidate wins, so on a tie the earlier candidate stays (grid,
            // then static boxes in insertion order, then the gaps).
            if (Math.Abs(distance) < Math.Abs(currentBestSnap) && Math.Abs(distance) < SnapThreshold)
            {
                currentBestSnap = distance;
            }
        }

        /// <summary>
        /// Updates both axes together or neither, used for the grid snap.
        /// </summary>
        void UpdateSnap(ref double currentBestSnapA, double snapPositionA, double userPositionA, ref double currentBestSnapB, double snapPositionB, double userPositionB)
        {
            var distanceA = (snapPositionA - userPositionA);
            var distanceB = (snapPositionB - userPositionB);
            if (Math.Abs(distanceA) < Math.Abs(currentBestSnapA) && Math.Abs(distanceA) < SnapThreshold &&
                Math.Abs(distanceB) < Math.Abs(currentBestSnapB) && Math.Abs(distanceB) < SnapThreshold)
            {
                currentBestSnapA = distanceA;
                currentBestSnapB = distanceB;
            }
        }

        /// <summary>
        /// b is a copy because Rectangle is passed by value. Giving it a's vertical extent makes
        /// the test depend only on horizontal overlap. center receives a's horizontal centre.
        /// </summary>
        bool DoRectangleHIntersect(Rectangle a, Rectangle b, out double center)
        {
            b.Top = a.Top;
            b.Height = a.Height;
            if (!a.Intersect(b))
            {
                center = 0;
                return false;
            }

            center = a.Center.X;
            return true;
        }

        /// <summary>
        /// Same approach as DoRectangleHIntersect with the axes swapped: tests only vertical
        /// overlap and returns a's vertical centre.
        /// </summary>
        bool DoRectangleVIntersect(Rectangle a, Rectangle b, out double center)
        {
            b.Left = a.Left;
            b.Width = a.Width;
            if (!a.Intersect(b))
            {
                center = 0;
                return false;
            }

            center = a.Center.Y;
            return true;
        }

        /// <summary>
        /// The tolerance is fixed at 0.01 and does not depend on SnapThreshold, so it only matches
        /// positions that have already snapped.
        /// </summary>
        static bool IsNear(double a, double b)
        {
            return Math.Abs(a - b) < 0.01;
        }
    }
}
