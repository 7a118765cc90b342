/*
 * Closes open paths against a rectangular frame and recovers rectangles that sit against that
 * frame, working only with axis-aligned bounds. Open paths whose two ends lie on frame edges are
 * closed by walking back along the frame, through a shared corner if the ends are on adjacent
 * edges. Each closure must pass size, depth, fill and duplicate tests. Cells against the frame are
 * rebuilt from horizontal and vertical segments, either as grid cells or as strips between segment
 * touches on one edge. Each accepted cell is appended to both the generated and duplicateBounds
 * lists, which the recovery methods share and grow as they run. Open paths that mostly run along
 * recovered rectangle edges can then be removed, and rectangles can be turned into closed
 * five-point contour paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace PriveVia.Services
{
    public sealed partial class HpglExperimentalDocumentBuilder
    {
        /// <summary>
        /// Returns true when the cell matches, within tolerance on all four sides, the bounds of
        /// any existing path other than parentToIgnore or of any generated path. An empty cell also
        /// returns true, so it is reported as already covered.
        /// </summary>
        private static bool RectangleHasSimilarExistingContour974(
            IReadOnlyList<HpglExperimentalRawPath> existingPaths,
            HpglExperimentalRawPath parentToIgnore,
            IReadOnlyList<HpglExperimentalRawPath> generatedPaths,
            Rect cell,
            double tolerance)
        {
            if (cell.IsEmpty)
            {
                return true;
            }

            if (existingPaths != null)
            {
                foreach (HpglExperimentalRawPath existing in existingPaths)
                {
                    // The parent is skipped by reference only, so a different path object with the
                    // same bounds as the parent still counts as a match.
                    if (existing == null || ReferenceEquals(existing, parentToIgnore))
                    {
                        continue;
                    }

                    Rect bounds = GetBounds(existing.Points);
                    if (!bounds.IsEmpty && RectanglesNearlySame974(cell, bounds, tolerance))
                    {
                        return true;
                    }
                }
            }

            if (generatedPaths != null)
            {
                foreach (HpglExperimentalRawPath generated in generatedPaths)
                {
                    if (generated == null)
                    {
                        continue;
                    }

                    // No empty-bounds guard is needed here because RectanglesNearlySame974 returns
                    // false when either rectangle is empty.
                    Rect bounds = GetBounds(generated.Points);
                    if (RectanglesNearlySame974(cell, bounds, tolerance))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compares each side separately. For example, with tolerance 1, Left 0/1, Top 0/-1, Right
        /// 100/101 and Bottom 50/50 all differ by at most 1, so the result is true. A 2-unit shift
        /// of any one side makes it false.
        /// </summary>
        private static bool RectanglesNearlySame974(Rect a, Rect b, double tolerance)
        {
            if (a.IsEmpty || b.IsEmpty)
            {
                return false;
            }

            return Math.Abs(a.Left - b.Left) <= tolerance &&
                   Math.Abs(a.Top - b.Top) <= tolerance &&
                   Math.Abs(a.Right - b.Right) <= tolerance &&
                   Math.Abs(a.Bottom - b.Bottom) <= tolerance;
        }

        /// <summary>
        /// Measures the overlap of two 1-D intervals whose endpoints may come in either order. For
        /// [10,0] and [5,20], start = max(0,5) = 5 and end = min(10,20) = 10, so the result is 5.
        /// Disjoint intervals give a negative difference, which is clamped to 0.
        /// </summary>
        private static double OverlapLength974(double a0, double a1, double b0, double b1)
        {
            double start = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1));
            double end = Math.Min(Math.Max(a0, a1), Math.Max(b0, b1));
            return Math.Max(0.0, end - start);
        }

        /// <summary>
        /// Builds a closed clockwise ring: left-top, right-top, right-bottom, left-bottom, then
        /// left-top again. A negative source pen is kept as is, and any other pen is replaced by
        /// -974.
        /// </summary>
        private static HpglExperimentalRawPath CreateRectanglePath974(Rect rect, int sourcePen)
        {
            return new HpglExperimentalRawPath
            {
                Pen = sourcePen < 0 ? sourcePen : -974,
                Role = HpglExperimentalPathRole.Contour,
                Points =
                {
                    new Point(rect.Left, rect.Top),
                    new Point(rect.Right, rect.Top),
                    new Point(rect.Right, rect.Bottom),
                    new Point(rect.Left, rect.Bottom),
                    new Point(rect.Left, rect.Top)
                }
            };
        }

        /// <summary>
        /// Recognises only contour paths tagged with pen -964, -974 or -975. Rectangles from
        /// CreateRectanglePath974 that kept some other negative source pen are not matched here.
        /// </summary>
        private static bool IsGeneratedFrameEdgeRectangle973(HpglExperimentalRawPath path)
        {
            return path != null &&
                   (path.Pen == -964 || path.Pen == -974 || path.Pen == -975) &&
                   path.Role == HpglExperimentalPathRole.Contour;
        }

        /// <summary>
        /// True when some accepted contour covers at least 60% of the candidate's own area. For
        /// example, a 100x50 candidate (5000) overlapped by an 80x40 intersection (3200) gives 0.64
        /// and returns true. Because the ratio is taken over the candidate only, a candidate lying
        /// wholly inside a larger contour always returns true.
        /// </summary>
        private static bool OverlapsAcceptedRealContour973(Rect candidateBounds, IReadOnlyList<PathInfo> acceptedContours)
        {
            if (candidateBounds.IsEmpty || candidateBounds.Width <= 0.0 || candidateBounds.Height <= 0.0)
            {
                return false;
            }

            if (acceptedContours == null || acceptedContours.Count == 0)
            {
                return false;
            }

            double candidateArea = candidateBounds.Width * candidateBounds.Height;
            if (candidateArea <= 0.0)
            {
                return false;
            }

            foreach (PathInfo contour in acceptedContours)
            {
                if (contour == null || contour.Bounds.IsEmpty)
                {
                    continue;
                }
                // Contours tagged as generated frame-edge rectangles are ignored, so the candidate
                // is measured only against contours from other sources.
                if (IsGeneratedFrameEdgeRectangle973(contour.Path))
                {
                    continue;
                }

                Rect intersection = Rect.Intersect(candidateBounds, contour.Bounds);
                if (intersection.IsEmpty || intersection.Width <= 0.0 || intersection.Height <= 0.0)
                {
                    continue;
                }

                double overlapArea = intersection.Width * intersection.Height;
                if (overlapArea / candidateArea >= 0.60)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends one closed contour with pen -964 for each rectangle of positive size. Empty or
        /// zero-width and zero-height rectangles are skipped, and a null list or sequence makes the
        /// call do nothing.
        /// </summary>
        private static void AppendRectanglePaths966(
            List<HpglExperimentalRawPath> stitchedPaths,
            IEnumerable<Rect> rectangles)
        {
            if (stitchedPaths == null || rectangles == null)
            {
                return;
            }

            foreach (Rect rect in rectangles)
            {
                if (rect.IsEmpty || rect.Width <= 0.0 || rect.Height <= 0.0)
                {
                    continue;
                }

                HpglExperimentalRawPath path = new HpglExperimentalRawPath
                {
                    Pen = -964,
                    Role = HpglExperimentalPathRole.Contour
                };
                path.Points.Add(new Point(rect.Left, rect.Top));
                path.Points.Add(new Point(rect.Right, rect.Top));
                path.Points.Add(new Point(rect.Right, rect.Bottom));
                path.Points.Add(new Point(rect.Left, rect.Bottom));
                path.Points.Add(new Point(rect.Left, rect.Top));
                stitchedPaths.Add(path);
            }
        }


        /// <summary>
        /// Works in two phases. First it tests every open path with a trial copy of its closure.
        /// Only if at least two paths qualify are the closures written into the real paths, which
        /// are also re-tagged as contours. The return value is the number of paths changed, which
        /// is 0 whenever fewer than two qualify.
        /// </summary>
        private static int CloseOpenContoursOnOuterFrame980(
            List<HpglExperimentalRawPath> paths,
            Rect frame,
            double tolerance,
            double minSide,
            double minArea,
            HpglExperimentalImportOptions options)
        {
            if (paths == null || paths.Count == 0 || frame.IsEmpty || options == null)
            {
                return 0;
            }

            double closeTolerance = Math.Max(0.0, options.CloseToleranceMm);
            double edgeTolerance = Math.Max(1.0, tolerance);
            // The floors dominate for small minSide. minSide 100 gives span 50 and depth 35, while
            // minSide 60 gives span 40 and depth 25.
            double minSpan = Math.Max(40.0, minSide * 0.5);
            double minDepth = Math.Max(25.0, minSide * 0.35);

            // Seeded with the bounds of paths that are already closed. Each accepted candidate is
            // added at the end of the loop, so a later open path closing to nearly the same
            // rectangle is rejected as a duplicate.
            List<Rect> closedBounds = paths
                .Where(p => p != null && p.Points != null && p.Points.Count >= 4 && p.IsClosed(closeTolerance))
                .Select(p => GetBounds(p.Points))
                .Where(b => !b.IsEmpty && b.Width > 0.0 && b.Height > 0.0)
                .ToList();

            var candidateUpdates =
                new List<Tuple<HpglExperimentalRawPath, List<Point>, Rect>>();

            foreach (HpglExperimentalRawPath path in paths)
            {
                if (path == null || path.Points == null || path.Points.Count < 3 || path.IsClosed(closeTolerance))
                {
                    continue;
                }

                Point first = path.Points[0];
                Point last = path.Points[path.Points.Count - 1];
                if (!TryBuildFrameClosurePoints971(first, last, frame, edgeTolerance, out List<Point> closurePoints))
                {
                    continue;
                }

                // The closure is tried on a copy, so a path that fails any later test is left
                // untouched.
                List<Point> merged = new List<Point>(path.Points);
                foreach (Point p in closurePoints)
                {
                    AddPointIfDifferent949(merged, p);
                }
                // A closed ring needs at least four points, three corners plus the repeated start,
                // to enclose any area.
                if (merged.Count < 4)
                {
                    continue;
                }

                Rect mergedBounds = GetBounds(merged);
                if (mergedBounds.IsEmpty || mergedBounds.Width <= 0.0 || mergedBounds.Height <= 0.0)
                {
                    continue;
                }
                // The closed shape must pass the frame containment check using the same edge
                // tolerance as the endpoint matching.
                if (!IsBoundsInsideFrame960(mergedBounds, frame, edgeTolerance))
                {
                    continue;
                }

                double depth = DistanceFromFrameEdge971(mergedBounds, frame, edgeTolerance);
                double span = SpanAlongFrameEdge971(mergedBounds, frame, edgeTolerance);
                if (depth < minDepth || span < minSpan)
                {
                    continue;
                }

                // The absolute value makes the winding direction irrelevant. Fill ratio compares
                // the enclosed area to the bounding box, so an area of 1200 inside a 100x100 box
                // gives exactly 0.12 and still passes.
                double area = Math.Abs(SignedArea(merged));
                double boundsArea = Math.Max(0.001, mergedBounds.Width * mergedBounds.Height);
                double fillRatio = area / boundsArea;
                if (area < minArea || fillRatio < 0.12)
                {
                    continue;
                }

                // The duplicate test uses a side tolerance of max(2, edgeTolerance*0.25), so
                // edgeTolerance 4 gives 2. It also rejects any intersection-over-union above 0.92
                // with a closed shape already known.
                if (closedBounds.Any(b => RectanglesNearlySame974(b, mergedBounds, Math.Max(2.0, edgeTolerance * 0.25)) ||
                                          RectangleIoU980(b, mergedBounds) > 0.92))
                {
                    continue;
                }

                candidateUpdates.Add(Tuple.Create(path, closurePoints, mergedBounds));
                closedBounds.Add(mergedBounds);
            }

            // A single qualifying closure is discarded along with everything else; nothing is
            // modified unless two or more qualify together.
            if (candidateUpdates.Count < 2)
            {
                return 0;
            }

            foreach (Tuple<HpglExperimentalRawPath, List<Point>, Rect> item in candidateUpdates)
            {
                HpglExperimentalRawPath path = item.Item1;
                List<Point> closurePoints = item.Item2;

                foreach (Point p in closurePoints)
                {
                    // These are the same closure points that were tested on the copy, now appended
                    // to the real point list.
                    AddPointIfDifferent949(path.Points, p);
                }

                path.Role = HpglExperimentalPathRole.Contour;
            }

            return candidateUpdates.Count;
        }

        private static double RectangleIoU980(Rect a, Rect b)
        {
            if (a.IsEmpty || b.IsEmpty || a.Width <= 0 || a.Height <= 0 || b.Width <= 0 || b.Height <= 0)
            {
                return 0;
            }

            double left = Math.Max(a.Left, b.Left);
            double top = Math.Max(a.Top, b.Top);
            double right = Math.Min(a.Right, b.Right);
            double bottom = Math.Min(a.Bottom, b.Bottom);
            double width = Math.Max(0, right - left);
            double height = Math.Max(0, bottom - top);
            double inter = width * height;
            if (inter <= 0)
            {
                return 0;
            }

            double areaA = Math.Max(0, a.Width * a.Height);
            double areaB = Math.Max(0, b.Width * b.Height);
            double union = areaA + areaB - inter;
            return union <= 0 ? 0 : inter / union;
        }

        /// <summary>
        /// Differs from the 980 variant in four ways. It closes each qualifying path at once, with
        /// no minimum count and no duplicate check. It uses minSide directly as the depth and span
        /// floor and caps depth at maxDepth. It requires a 0.18 fill ratio. It leaves the path's
        /// Role unchanged.
        /// </summary>
        private static int CloseOpenContoursOnOuterFrame971(
            List<HpglExperimentalRawPath> paths,
            Rect frame,
            double tolerance,
            double minSide,
            double minArea,
            double maxDepth,
            HpglExperimentalImportOptions options)
        {
            if (paths == null || paths.Count == 0 || frame.IsEmpty || options == null)
            {
                return 0;
            }

            double closeTolerance = Math.Max(0.0, options.CloseToleranceMm);
            double edgeTolerance = Math.Max(1.0, tolerance);
            int closed = 0;

            foreach (HpglExperimentalRawPath path in paths)
            {
                if (path == null || path.Points.Count < 3 || path.IsClosed(closeTolerance))
                {
                    continue;
                }

                Point first = path.Points[0];
                Point last = path.Points[path.Points.Count - 1];
                if (!TryBuildFrameClosurePoints971(first, last, frame, edgeTolerance, out List<Point> closurePoints))
                {
                    continue;
                }

                List<Point> merged = new List<Point>(path.Points);
                foreach (Point p in closurePoints)
                {
                    AddPointIfDifferent949(merged, p);
                }
                if (merged.Count < 4)
                {
                    continue;
                }

                Rect mergedBounds = GetBounds(merged);
                if (mergedBounds.IsEmpty || mergedBounds.Width <= 0 || mergedBounds.Height <= 0)
                {
                    continue;
                }
                if (!IsBoundsInsideFrame960(mergedBounds, frame, edgeTolerance))
                {
                    continue;
                }

                double depth = DistanceFromFrameEdge971(mergedBounds, frame, edgeTolerance);
                double span = SpanAlongFrameEdge971(mergedBounds, frame, edgeTolerance);
                // Depth must lie in [minSide, maxDepth] and span must be at least minSide. For
                // example, with minSide 30 and maxDepth 200, a closure 250 deep is rejected
                // however long its span.
                if (depth < minSide || span < minSide || depth > maxDepth)
                {
                    continue;
                }

                double area = Math.Abs(SignedArea(merged));
                double boundsArea = Math.Max(0.001, mergedBounds.Width * mergedBounds.Height);
                if (area < minArea || area / boundsArea < 0.18)
                {
                    continue;
                }

                foreach (Point p in closurePoints)
                {
                    AddPointIfDifferent949(path.Points, p);
                }
                closed++;
            }

            return closed;
        }

        /// <summary>
        /// For each frame side the bounds touch within tolerance, measures how far the bounds reach
        /// inward from that side, and keeps the smallest. With frame Left 0 and bounds Left 0,
        /// Right 120, the depth is 120. Touching both left and top gives min(Right - frame.Left,
        /// Bottom - frame.Top). Bounds touching no side fall back to the smaller of width and
        /// height.
        /// </summary>
        private static double DistanceFromFrameEdge971(Rect bounds, Rect frame, double tolerance)
        {
            double minDepth = double.PositiveInfinity;
            if (Math.Abs(bounds.Left - frame.Left) <= tolerance)
            {
                minDepth = Math.Min(minDepth, bounds.Right - frame.Left);
            }
            if (Math.Abs(bounds.Right - frame.Right) <= tolerance)
            {
                minDepth = Math.Min(minDepth, frame.Right - bounds.Left);
            }
            if (Math.Abs(bounds.Top - frame.Top) <= tolerance)
            {
                minDepth = Math.Min(minDepth, bounds.Bottom - frame.Top);
            }
            if (Math.Abs(bounds.Bottom - frame.Bottom) <= tolerance)
            {
                minDepth = Math.Min(minDepth, frame.Bottom - bounds.Top);
            }

            if (double.IsInfinity(minDepth))
            {
                minDepth = Math.Min(bounds.Width, bounds.Height);
            }

            return Math.Max(0.0, minDepth);
        }

        /// <summary>
        /// Bounds touching only the left or right side measure their height, and bounds touching
        /// only the top or bottom measure their width. Bounds touching both kinds of side, or
        /// neither, report the larger of the two dimensions.
        /// </summary>
        private static double SpanAlongFrameEdge971(Rect bounds, Rect frame, double tolerance)
        {
            bool vertical = Math.Abs(bounds.Left - frame.Left) <= tolerance ||
                            Math.Abs(bounds.Right - frame.Right) <= tolerance;
            bool horizontal = Math.Abs(bounds.Top - frame.Top) <= tolerance ||
                              Math.Abs(bounds.Bottom - frame.Bottom) <= tolerance;

            if (vertical && !horizontal)
            {
                return Math.Max(0.0, bounds.Height);
            }
            if (horizontal && !vertical)
            {
                return Math.Max(0.0, bounds.Width);
            }
            return Math.Max(bounds.Width, bounds.Height);
        }

        /// <summary>
        /// Closure points are appended after the last point, so the path runs last, optional
        /// corner, first. If the ends share a frame edge, only the first point is appended, giving
        /// a straight run back along that edge. Adjacent edges add their shared corner first.
        /// Opposite edges such as L and R, or ends off the frame, return false.
        /// </summary>
        private static bool TryBuildFrameClosurePoints971(
            Point first,
            Point last,
            Rect frame,
            double tolerance,
            out List<Point> closurePoints)
        {
            // The out list is always non-null, including when the method returns false.
            closurePoints = new List<Point>();
            List<string> firstEdges = GetNearFrameEdges971(first, frame, tolerance);
            List<string> lastEdges = GetNearFrameEdges971(last, frame, tolerance);
            if (firstEdges.Count == 0 || lastEdges.Count == 0)
            {
                return false;
            }

            // The same-edge test runs before the corner search. An end near a corner carries two
            // labels, so it prefers a direct run along one edge over a detour through the corner.
            foreach (string edge in firstEdges)
            {
                if (lastEdges.Contains(edge))
                {
                    closurePoints.Add(first);
                    return true;
                }
            }

            // Example: in a frame spanning 0..100, last at (30,0) is on T and first at (0,40) is
            // on L. The corner (0,0) is found, and the points appended are (0,0) then (0,40).
            foreach (string edgeA in lastEdges)
            {
                foreach (string edgeB in firstEdges)
                {
                    if (TryGetSharedFrameCorner971(edgeA, edgeB, frame, out Point corner))
                    {
                        closurePoints.Add(corner);
                        closurePoints.Add(first);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Labels each frame side the point lies within tolerance of, with the range along that
        /// side also widened by tolerance. A point near a corner therefore gets two labels. The
        /// labels L, R, T and B are the only values TryGetSharedFrameCorner971 understands.
        /// </summary>
        private static List<string> GetNearFrameEdges971(Point p, Rect frame, double tolerance)
        {
            var edges = new List<string>();
            if (Math.Abs(p.X - frame.Left) <= tolerance && p.Y >= frame.Top - tolerance && p.Y <= frame.Bottom + tolerance)
            {
                edges.Add("L");
            }
            if (Math.Abs(p.X - frame.Right) <= tolerance && p.Y >= frame.Top - tolerance && p.Y <= frame.Bottom + tolerance)
            {
                edges.Add("R");
            }
            if (Math.Abs(p.Y - frame.Top) <= tolerance && p.X >= frame.Left - tolerance && p.X <= frame.Right + tolerance)
            {
                edges.Add("T");
            }
            if (Math.Abs(p.Y - frame.Bottom) <= tolerance && p.X >= frame.Left - tolerance && p.X <= frame.Right + tolerance)
            {
                edges.Add("B");
            }
            return edges;
        }

        /// <summary>
        /// Pairs are matched in either order. Same-edge or opposite-edge pairs have no shared
        /// corner and return false with corner left at default.
        /// </summary>
        private static bool TryGetSharedFrameCorner971(string edgeA, string edgeB, Rect frame, out Point corner)
        {
            corner = default(Point);
            if ((edgeA == "L" && edgeB == "T") || (edgeA == "T" && edgeB == "L"))
            {
                corner = new Point(frame.Left, frame.Top);
                return true;
            }
            if ((edgeA == "R" && edgeB == "T") || (edgeA == "T" && edgeB == "R"))
            {
                corner = new Point(frame.Right, frame.Top);
                return true;
            }
            if ((edgeA == "L" && edgeB == "B") || (edgeA == "B" && edgeB == "L"))
            {
                corner = new Point(frame.Left, frame.Bottom);
                return true;
            }
            if ((edgeA == "R" && edgeB == "B") || (edgeA == "B" && edgeB == "R"))
            {
                corner = new Point(frame.Right, frame.Bottom);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a grid from the frame sides plus snapped segment coordinates and tests each grid
        /// cell that touches the frame. A kept cell must be shallow enough, pass
        /// IsRecoverableFrameRect964, and be well drawn on its interior sides. Kept cells go into
        /// both generated and duplicateBounds. Returns how many cells were added.
        /// </summary>
        private static int RecoverFrameAdjacentCells970(
            List<Rect> generated,
            List<Rect> duplicateBounds,
            Rect frame,
            IReadOnlyList<AxisSegment964> horizontalSegments,
            IReadOnlyList<AxisSegment964> verticalSegments,
            double tolerance,
            double minSide,
            double minArea,
            double maxDepth)
        {
            if (generated == null || duplicateBounds == null || frame.IsEmpty ||
                horizontalSegments == null || verticalSegments == null ||
                horizontalSegments.Count == 0 || verticalSegments.Count == 0)
            {
                return 0;
            }

            int before = generated.Count;
            // The snap tolerance is tolerance*0.05 clamped to [0.25, 2]. For tolerance 20 that
            // gives 1.0 and a frame-edge tolerance of max(1, min(20, max(2, 4))) = 4. For
            // tolerance 100 the values are 2 and 8.
            double coordinateSnapTolerance = Math.Max(0.25, Math.Min(2.0, tolerance * 0.05));
            double frameEdgeTolerance = Math.Max(1.0, Math.Min(tolerance, Math.Max(2.0, coordinateSnapTolerance * 4.0)));

            // Vertical segments supply the x grid lines and horizontal segments the y grid lines.
            // Each list always starts from the two frame bounds.
            List<double> xCoords = BuildFrameCellCoords970(verticalSegments, frame.Left, frame.Right, coordinateSnapTolerance, minSide);
            List<double> yCoords = BuildFrameCellCoords970(horizontalSegments, frame.Top, frame.Bottom, coordinateSnapTolerance, minSide);
            if (xCoords.Count < 2 || yCoords.Count < 2)
            {
                return 0;
            }

            for (int xi = 0; xi < xCoords.Count - 1; xi++)
            {
                double left = xCoords[xi];
                double right = xCoords[xi + 1];
                double width = right - left;
                if (width < minSide)
                {
                    continue;
                }

                for (int yi = 0; yi < yCoords.Count - 1; yi++)
                {
                    // Here bottom is the smaller y of the pair. That is why it is tested against
                    // frame.Top, which is the Rect's minimum y, and top against frame.Bottom.
                    double bottom = yCoords[yi];
                    double top = yCoords[yi + 1];
                    double height = top - bottom;
                    if (height < minSide)
                    {
                        continue;
                    }

                    bool leftEdge = Math.Abs(left - frame.Left) <= frameEdgeTolerance;
                    bool rightEdge = Math.Abs(right - frame.Right) <= frameEdgeTolerance;
                    bool bottomEdge = Math.Abs(bottom - frame.Top) <= frameEdgeTolerance;
                    bool topEdge = Math.Abs(top - frame.Bottom) <= frameEdgeTolerance;
                    if (!(leftEdge || rightEdge || bottomEdge || topEdge))
                    {
                        continue;
                    }

                    // A cell on a left or right frame side is measured by its width, and one on a
                    // top or bottom side by its height. A corner cell takes the smaller, so an
                    // 80-wide, 200-tall corner cell has depth 80.
                    double outwardDepth = double.PositiveInfinity;
                    if (leftEdge || rightEdge)
                    {
                        outwardDepth = Math.Min(outwardDepth, width);
                    }
                    if (bottomEdge || topEdge)
                    {
                        outwardDepth = Math.Min(outwardDepth, height);
                    }
                    if (outwardDepth > maxDepth)
                    {
                        continue;
                    }

                    // Building the Rect from two corner points normalises it, so Top ends up as
                    // the smaller y.
                    Rect cell = new Rect(new Point(left, bottom), new Point(right, top));
                    if (!IsRecoverableFrameRect964(cell, frame, duplicateBounds, generated, minSide, minArea, maxDepth))
                    {
                        continue;
                    }

                    // Sides lying on the frame count as fully covered. Interior sides are measured
                    // as drawn segment length over side length, with 0.001 guarding against
                    // division by zero.
                    double leftCoverage = leftEdge
                        ? 1.0
                        : CoverageOnAxis964(verticalSegments, left, bottom, top, frameEdgeTolerance) / Math.Max(0.001, height);
                    double rightCoverage = rightEdge
                        ? 1.0
                        : CoverageOnAxis964(verticalSegments, right, bottom, top, frameEdgeTolerance) / Math.Max(0.001, height);
                    double bottomCoverage = bottomEdge
                        ? 1.0
                        : CoverageOnAxis964(horizontalSegments, bottom, left, right, frameEdgeTolerance) / Math.Max(0.001, width);
                    double topCoverage = topEdge
                        ? 1.0
                        : CoverageOnAxis964(horizontalSegments, top, left, right, frameEdgeTolerance) / Math.Max(0.001, width);

                    // Every side must reach 62% coverage. For example, a left-edge cell with
                    // coverages 1.0, 0.9, 0.75 and 0.65 has a minimum of 0.65 and passes this
                    // test.
                    if (Math.Min(Math.Min(leftCoverage, rightCoverage), Math.Min(bottomCoverage, topCoverage)) < 0.62)
                    {
                        continue;
                    }

                    // Only interior sides at 70% or more count, and at least two are needed. The
                    // example above has two (0.9 and 0.75) and is kept. A cell touching three
                    // frame sides has only one interior side and can never qualify.
                    int cooperatingSides = 0;
                    if (!leftEdge && leftCoverage >= 0.70) cooperatingSides++;
                    if (!rightEdge && rightCoverage >= 0.70) cooperatingSides++;
                    if (!bottomEdge && bottomCoverage >= 0.70) cooperatingSides++;
                    if (!topEdge && topCoverage >= 0.70) cooperatingSides++;
                    if (cooperatingSides < 2)
                    {
                        continue;
                    }

                    // Adding to duplicateBounds as well as generated means the cell is passed to
                    // IsRecoverableFrameRect964 when later cells in this loop are checked.
                    generated.Add(cell);
                    duplicateBounds.Add(cell);
                }
            }

            // The whole list is re-sorted by Top, then Left, including entries that were there
            // before the call. The count difference is still correct because nothing is removed.
            generated.Sort((a, b) =>
            {
                int cmp = a.Top.CompareTo(b.Top);
                if (cmp != 0)
                {
                    return cmp;
                }
                return a.Left.CompareTo(b.Left);
            });

            return generated.Count - before;
        }

        /// <summary>
        /// Returns sorted, merged grid coordinates, always including frameMin and frameMax.
        /// Segments shorter than max(20, minSide*0.25) are ignored, and coordinates more than the
        /// tolerance outside the frame are dropped. Those just outside are clamped onto the frame
        /// bounds.
        /// </summary>
        private static List<double> BuildFrameCellCoords970(
            IReadOnlyList<AxisSegment964> segments,
            double frameMin,
            double frameMax,
            double coordinateTolerance,
            double minSide)
        {
            var raw = new List<double>();
            raw.Add(frameMin);
            raw.Add(frameMax);

            if (segments != null)
            {
                foreach (AxisSegment964 segment in segments)
                {
                    if (segment == null || segment.Length < Math.Max(20.0, minSide * 0.25))
                    {
                        continue;
                    }
                    if (segment.Coord < frameMin - coordinateTolerance || segment.Coord > frameMax + coordinateTolerance)
                    {
                        continue;
                    }
                    raw.Add(Math.Max(frameMin, Math.Min(frameMax, segment.Coord)));
                }
            }

            // Values within tolerance of the last kept value are merged. A frame bound wins over
            // any other value, and otherwise the two are averaged. With tolerance 1, the values 0,
            // 0.6, 50 and 50.8 become 0 and 50.4.
            raw.Sort();
            var merged = new List<double>();
            foreach (double value in raw)
            {
                // Each value is compared with the last kept value, which may already be an
                // average. So 50, 50.8, 51.5 gives 50.4, and then 51.5 stays separate because it
                // is 1.1 away.
                if (merged.Count == 0 || Math.Abs(value - merged[merged.Count - 1]) > coordinateTolerance)
                {
                    merged.Add(value);
                    continue;
                }
                double prev = merged[merged.Count - 1];
                bool prevEdge = Math.Abs(prev - frameMin) <= coordinateTolerance || Math.Abs(prev - frameMax) <= coordinateTolerance;
                bool valueEdge = Math.Abs(value - frameMin) <= coordinateTolerance || Math.Abs(value - frameMax) <= coordinateTolerance;
                merged[merged.Count - 1] = prevEdge ? prev : (valueEdge ? value : (prev + value) / 2.0);
            }
            return merged;
        }

        /// <summary>
        /// Removes open paths that mostly lie along edges of the recovered rectangles and returns
        /// how many were removed. The list is edited in place, and the loop runs backwards so
        /// RemoveAt never shifts an index still to be visited.
        /// </summary>
        private static int SuppressRecoveredRectangleEdgeSourcePaths970(
            ref List<HpglExperimentalRawPath> stitchedPaths,
            IReadOnlyList<Rect> recoveredRectangles,
            HpglExperimentalImportOptions options)
        {
            if (stitchedPaths == null || stitchedPaths.Count == 0 || recoveredRectangles == null || recoveredRectangles.Count == 0)
            {
                return 0;
            }

            double closeTolerance = Math.Max(0.0, options?.CloseToleranceMm ?? 0.0);
            // The edge tolerance is a fifth of the larger of the join and frame-edge tolerances,
            // floored at 1. For example, join 5 and frame-edge 10 give 2. Null options give a
            // close tolerance of 0 and an edge tolerance of 1.
            double edgeTolerance = Math.Max(1.0, Math.Max(options?.JoinToleranceMm ?? 0.0, options?.FrameEdgeRectangleToleranceMm ?? 0.0) * 0.2);
            int suppressed = 0;

            for (int i = stitchedPaths.Count - 1; i >= 0; i--)
            {
                HpglExperimentalRawPath path = stitchedPaths[i];
                // Closed paths are always kept, whatever edges they follow.
                if (path == null || path.Points.Count < 2 || path.IsClosed(closeTolerance))
                {
                    continue;
                }

                if (IsOpenPathOnRecoveredRectangleEdges970(path, recoveredRectangles, edgeTolerance))
                {
                    stitchedPaths.RemoveAt(i);
                    suppressed++;
                }
            }

            return suppressed;
        }

        /// <summary>
        /// Weights each segment by its length. The path counts as lying on the edges when at least
        /// 82% of its length does. For example, segments of 100 and 20 with only the 100 on an edge
        /// give 100/120 = 0.83, which is true.
        /// </summary>
        private static bool IsOpenPathOnRecoveredRectangleEdges970(
            HpglExperimentalRawPath path,
            IReadOnlyList<Rect> rectangles,
            double tolerance)
        {
            if (path == null || rectangles == null || path.Points.Count < 2)
            {
                return false;
            }

            double total = 0.0;
            double covered = 0.0;
            double effectiveTolerance = Math.Max(0.25, tolerance);

            for (int i = 0; i < path.Points.Count - 1; i++)
            {
                Point a = path.Points[i];
                Point b = path.Points[i + 1];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Segments of length 0.001 or less add nothing to either total. A path made only
                // of such segments returns false.
                if (len <= 0.001)
                {
                    continue;
                }

                total += len;
                if (SegmentLiesOnAnyRecoveredRectEdge970(a, b, rectangles, effectiveTolerance))
                {
                    covered += len;
                }
            }

            if (total <= 0.0)
            {
                return false;
            }

            return covered / total >= 0.82;
        }

        /// <summary>
        /// A segment counts when it is horizontal or vertical within tolerance and sits on the
        /// matching pair of sides of some rectangle. Its range along that side only needs to
        /// overlap the rectangle's widened span, not fit inside it. Diagonal segments never match.
        /// </summary>
        private static bool SegmentLiesOnAnyRecoveredRectEdge970(
            Point a,
            Point b,
            IReadOnlyList<Rect> rectangles,
            double tolerance)
        {
            double minX = Math.Min(a.X, b.X);
            double maxX = Math.Max(a.X, b.X);
            double minY = Math.Min(a.Y, b.Y);
            double maxY = Math.Max(a.Y, b.Y);
            double dx = Math.Abs(a.X - b.X);
            double dy = Math.Abs(a.Y - b.Y);

            foreach (Rect r in rectangles)
            {
                if (r.IsEmpty || r.Width <= 0 || r.Height <= 0)
                {
                    continue;
                }

                // The horizontal test runs first, so a very short segment with both dx and dy
                // within tolerance is treated as horizontal.
                if (dy <= tolerance)
                {
                    double y = (a.Y + b.Y) / 2.0;
                    bool onY = Math.Abs(y - r.Top) <= tolerance || Math.Abs(y - r.Bottom) <= tolerance;
                    bool overlapsX = maxX >= r.Left - tolerance && minX <= r.Right + tolerance;
                    if (onY && overlapsX)
                    {
                        return true;
                    }
                }
                else if (dx <= tolerance)
                {
                    double x = (a.X + b.X) / 2.0;
                    bool onX = Math.Abs(x - r.Left) <= tolerance || Math.Abs(x - r.Right) <= tolerance;
                    bool overlapsY = maxY >= r.Top - tolerance && minY <= r.Bottom + tolerance;
                    if (onX && overlapsY)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Scans the left and right frame sides, then the top and bottom sides, and returns the
        /// total added. The scans run in sequence, and each one grows generated and duplicateBounds
        /// before the next starts, so later scans are checked against the cells added by earlier
        /// ones.
        /// </summary>
        private static int RecoverDirectFrameEdgeRectangles969(
            List<Rect> generated,
            List<Rect> duplicateBounds,
            Rect frame,
            IReadOnlyList<AxisSegment964> horizontalSegments,
            IReadOnlyList<AxisSegment964> verticalSegments,
            double tolerance,
            double minSide,
            double minArea,
            double maxDepth)
        {
            if (generated == null || duplicateBounds == null || frame.IsEmpty ||
                horizontalSegments == null || verticalSegments == null ||
                horizontalSegments.Count == 0 || verticalSegments.Count == 0)
            {
                return 0;
            }

            int before = generated.Count;

            RecoverDirectVerticalFrameEdgeRectangles969(generated, duplicateBounds, frame.Left, false, frame, horizontalSegments, verticalSegments, tolerance, minSide, minArea, maxDepth);
            RecoverDirectVerticalFrameEdgeRectangles969(generated, duplicateBounds, frame.Right, true, frame, horizontalSegments, verticalSegments, tolerance, minSide, minArea, maxDepth);
            RecoverDirectHorizontalFrameEdgeRectangles969(generated, duplicateBounds, frame.Top, false, frame, horizontalSegments, verticalSegments, tolerance, minSide, minArea, maxDepth);
            RecoverDirectHorizontalFrameEdgeRectangles969(generated, duplicateBounds, frame.Bottom, true, frame, horizontalSegments, verticalSegments, tolerance, minSide, minArea, maxDepth);

            return generated.Count - before;
        }

        /// <summary>
        /// Sorts the touches on one vertical frame side by y and treats each consecutive pair as a
        /// candidate strip. The strip runs from the frame side inward to the touches' InnerCoord.
        /// isMaxEdge is true for the right side, where the strip lies to the left of edgeX.
        /// </summary>
        private static void RecoverDirectVerticalFrameEdgeRectangles969(
            List<Rect> generated,
            List<Rect> duplicateBounds,
            double edgeX,
            bool isMaxEdge,
            Rect frame,
            IReadOnlyList<AxisSegment964> horizontalSegments,
            IReadOnlyList<AxisSegment964> verticalSegments,
            double tolerance,
            double minSide,
            double minArea,
            double maxDepth)
        {
            List<FrameTouch969> touches = BuildDirectVerticalFrameTouches969(horizontalSegments, edgeX, isMaxEdge, tolerance, minSide)
                .OrderBy(t => t.Coord)
                .ToList();

            for (int i = 0; i < touches.Count - 1; i++)
            {
                FrameTouch969 a = touches[i];
                FrameTouch969 b = touches[i + 1];
                double y0 = a.Coord;
                double y1 = b.Coord;
                double height = y1 - y0;
                // Strips shorter than minSide, or taller than the frame itself, are skipped.
                if (height < minSide || height > frame.Height)
                {
                    continue;
                }

                // The two touches must end at nearly the same inner x. The allowed difference is
                // at least 6, or 1.5 times tolerance, so tolerance 10 allows 15.
                double innerTolerance = Math.Max(6.0, tolerance * 1.5);
                if (Math.Abs(a.InnerCoord - b.InnerCoord) > innerTolerance)
                {
                    continue;
                }

                // Picks the inner x farther from the frame side. On the left side with inner
                // coordinates 118 and 122, this gives 122, so the strip is 122 wide.
                double innerX = isMaxEdge ? Math.Min(a.InnerCoord, b.InnerCoord) : Math.Max(a.InnerCoord, b.InnerCoord);
                double x0 = Math.Min(edgeX, innerX);
                double x1 = Math.Max(edgeX, innerX);
                double width = x1 - x0;
                if (width < minSide || width > maxDepth)
                {
                    continue;
                }

                // Only the three non-frame sides are measured. The inner vertical side needs 42%
                // coverage, and both horizontal sides need 72%.
                double edgeCov = CoverageOnAxis964(verticalSegments, innerX, y0, y1, tolerance) / Math.Max(0.001, height);
                double bottomCov = CoverageOnAxis964(horizontalSegments, y0, x0, x1, tolerance) / Math.Max(0.001, width);
                double topCov = CoverageOnAxis964(horizontalSegments, y1, x0, x1, tolerance) / Math.Max(0.001, width);
                if (edgeCov < 0.42 || Math.Min(bottomCov, topCov) < 0.72)
                {
                    continue;
                }

                Rect cell = new Rect(new Point(x0, y0), new Point(x1, y1));
                if (!IsRecoverableFrameRect964(cell, frame, duplicateBounds, generated, minSide, minArea, maxDepth))
                {
                    continue;
                }

                // The strip is recorded in both lists, so it is passed to
                // IsRecoverableFrameRect964 when the following touch pairs and edge scans are
                // checked.
                generated.Add(cell);
                duplicateBounds.Add(cell);
            }
        }

    }
}
