/*
 * Finds rectangles that sit against one straight edge of a frame rectangle, using only
 * axis-aligned line segments taken from raw paths. ExtractAxisSegments964 splits path steps into
 * horizontal and vertical segments, and BuildBoundaryGroups964 clusters segments that share a
 * coordinate. The touch helpers then take, for each cluster, a perpendicular line that starts at
 * the frame edge and note how far inward it reaches. The Recover methods pair neighbouring touches
 * along the edge and work out the inner side, which may be snapped to a nearby parallel line. They
 * check with CoverageOnAxis964 that the three non-frame sides are drawn, and append each accepted
 * rectangle to both the generated list and the duplicate-bounds list, so later candidates are
 * tested against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PriveVia.Services;

public sealed partial class HpglExperimentalDocumentBuilder
{
    /// <summary>
    /// Candidate rectangles come only from touches that are adjacent after sorting by x, so touches
    /// at x=0, 50 and 100 give spans 0–50 and 50–100 but never 0–100. Unlike
    /// RecoverHorizontalFrameEdgeRectangles964, this variant works straight from raw vertical
    /// segments rather than prebuilt boundary groups. It takes the deeper of the two reaches
    /// without snapping and uses separate inner and side coverage thresholds.
    /// </summary>
    private static void RecoverDirectHorizontalFrameEdgeRectangles969(List<Rect> generated, List<Rect> duplicateBounds, double edgeY, bool isMaxEdge, Rect frame, IReadOnlyList<AxisSegment964> horizontalSegments, IReadOnlyList<AxisSegment964> verticalSegments, double tolerance, double minSide, double minArea, double maxDepth)
    {
        List<FrameTouch969> orderedTouches = BuildDirectHorizontalFrameTouches969(verticalSegments, edgeY, isMaxEdge, tolerance, minSide).OrderBy(t => t.Coord).ToList();

        for (int i = 0; i < orderedTouches.Count - 1; i++)
        {
            FrameTouch969 left = orderedTouches[i];
            FrameTouch969 right = orderedTouches[i + 1];
            double x0 = left.Coord;
            double x1 = right.Coord;
            double width = x1 - x0;
            // A span narrower than minSide, or wider than the whole frame, cannot be one slot
            // along this edge.
            if (width < minSide || width > frame.Width)
            {
                continue;
            }

            // Both side lines must reach to nearly the same depth: with tolerance 2 the limit is
            // Math.Max(6, 3) = 6, and with tolerance 10 it is 15.
            double touchTolerance = Math.Max(6, tolerance * 1.5);
            if (Math.Abs(left.InnerCoord - right.InnerCoord) > touchTolerance)
            {
                continue;
            }

            // For the max edge the inner side lies below edgeY, so Min takes the deeper reach; for
            // the min edge Max does the same, and y0/y1 then order the span whichever edge is
            // used.
            double inner = isMaxEdge ? Math.Min(left.InnerCoord, right.InnerCoord) : Math.Max(left.InnerCoord, right.InnerCoord);
            double y0 = Math.Min(edgeY, inner);
            double y1 = Math.Max(edgeY, inner);
            double height = y1 - y0;
            // maxDepth caps how far a slot may extend inward from the frame edge.
            if (height < minSide || height > maxDepth)
            {
                continue;
            }

            // Each coverage amount is divided by its span length so it compares as a fraction;
            // Math.Max(0.001, …) keeps the divisor positive even when minSide allows a zero span.
            double innerCoverage = CoverageOnAxis964(horizontalSegments, inner, x0, x1, tolerance) / Math.Max(0.001, width);
            double sideA = CoverageOnAxis964(verticalSegments, x0, y0, y1, tolerance) / Math.Max(0.001, height);
            double sideB = CoverageOnAxis964(verticalSegments, x1, y0, y1, tolerance) / Math.Max(0.001, height);
            double rectangleSideCoverage = Math.Min(sideA, sideB);

            // The sides must be drawn much more fully than the inner line: for a 40 by 40 slot, 20
            // units of inner line (0.5) and 30 units on the weaker side (0.75) pass, while 28
            // units on a side (0.7) fail.
            if (innerCoverage < 0.42 || rectangleSideCoverage < 0.72)
            {
                continue;
            }

            Rect rect = new Rect(new Point(x0, y0), new Point(x1, y1));
            // The candidate is checked against duplicateBounds and generated before it is added,
            // so a rectangle accepted earlier in this loop or by another edge pass can reject a
            // later overlapping one, depending on IsRecoverableFrameRect964.
            if (!IsRecoverableFrameRect964(rect, frame, duplicateBounds, generated, minSide, minArea, maxDepth))
            {
                continue;
            }

            // Appending to both lists is what lets each later candidate see this rectangle.
            generated.Add(rect);
            duplicateBounds.Add(rect);
        }
    }

    /// <summary>
    /// Mirrors BuildDirectHorizontalFrameTouches969 for a left or right frame edge: each group of
    /// horizontal segments at one y gives at most one touch, whose InnerCoord is the x where that
    /// line ends away from the edge.
    /// </summary>
    private static List<FrameTouch969> BuildDirectVerticalFrameTouches969(IReadOnlyList<AxisSegment964> horizontalSegments, double edgeX, bool isMaxEdge, double tolerance, double minSide)
    {
        List<FrameTouch969> touches = new List<FrameTouch969>();
        if (horizontalSegments == null || horizontalSegments.Count == 0)
        {
            return touches;
        }

        // Worked values: tolerance 10 gives 0.5, tolerance 100 is capped to 2, and tolerance 2 is
        // raised to the floor of 0.25; intervalGap never drops below 1.
        double coordinateTolerance = Math.Max(0.25, Math.Min(2, tolerance * 0.05));
        double intervalGap = Math.Max(1, tolerance);
        List<BoundaryGroup964> groups = BuildBoundaryGroups964(horizontalSegments, coordinateTolerance, intervalGap);

        foreach (BoundaryGroup964 group in groups)
        {
            foreach (Interval964 interval in group.Intervals)
            {
                // For the max edge this branch either skips the interval or adds a touch and
                // breaks, so the min-edge code below runs only when isMaxEdge is false.
                if (isMaxEdge)
                {
                    // The interval must reach to within tolerance of the edge; unlike
                    // TryGetVerticalEdgeTouch964, there is no limit on how far past the edge it
                    // runs.
                    if (interval.End < edgeX - tolerance)
                    {
                        continue;
                    }

                    double inner = interval.Start;
                    if (edgeX - inner < minSide)
                    {
                        continue;
                    }

                    touches.Add(new FrameTouch969(group.Coord, inner));
                    // Only the first qualifying interval in the group's Intervals order is kept;
                    // later intervals at the same coordinate are ignored.
                    break;
                }

                if (interval.Start > edgeX + tolerance)
                {
                    continue;
                }

                double innerX = interval.End;
                if (innerX - edgeX < minSide)
                {
                    continue;
                }

                touches.Add(new FrameTouch969(group.Coord, innerX));
                break;
            }
        }

        // Touches from groups whose coordinates fall within coordinateTolerance of each other are
        // merged before the caller pairs them.
        return MergeFrameTouches969(touches, coordinateTolerance);
    }

    /// <summary>
    /// Produces one touch for a top or bottom frame edge per group of vertical lines sharing an x:
    /// Coord is that x and InnerCoord is the y where the first qualifying interval ends away from
    /// the edge. Lines that reach inward less than minSide are dropped.
    /// </summary>
    private static List<FrameTouch969> BuildDirectHorizontalFrameTouches969(IReadOnlyList<AxisSegment964> verticalSegments, double edgeY, bool isMaxEdge, double tolerance, double minSide)
    {
        List<FrameTouch969> touches = new List<FrameTouch969>();
        if (verticalSegments == null || verticalSegments.Count == 0)
        {
            return touches;
        }

        double coordinateTolerance = Math.Max(0.25, Math.Min(2, tolerance * 0.05));
        double intervalGap = Math.Max(1, tolerance);
        List<BoundaryGroup964> groups = BuildBoundaryGroups964(verticalSegments, coordinateTolerance, intervalGap);

        foreach (BoundaryGroup964 group in groups)
        {
            foreach (Interval964 interval in group.Intervals)
            {
                if (isMaxEdge)
                {
                    if (interval.End < edgeY - tolerance)
                    {
                        continue;
                    }

                    double inner = interval.Start;
                    // Depth check: with edgeY 200 and an interval from 185 to 200, depth is 15, so
                    // the touch is kept only if minSide is at most 15.
                    if (edgeY - inner < minSide)
                    {
                        continue;
                    }

                    touches.Add(new FrameTouch969(group.Coord, inner));
                    break;
                }

                // Min edge: the interval must start no more than tolerance past edgeY, and
                // InnerCoord becomes the point where it ends.
                if (interval.Start > edgeY + tolerance)
                {
                    continue;
                }

                double innerY = interval.End;
                if (innerY - edgeY < minSide)
                {
                    continue;
                }

                touches.Add(new FrameTouch969(group.Coord, innerY));
                break;
            }
        }

        return MergeFrameTouches969(touches, coordinateTolerance);
    }

    /// <summary>
    /// Sorted merge by Coord: a touch within coordinateTolerance of the last merged entry is
    /// averaged into it, in both Coord and InnerCoord. Because the comparison uses the running
    /// average, 10, 10.2 and 10.4 with tolerance 0.5 become 10.1 and then 10.25, a single touch. A
    /// null list returns a new empty list, and zero or one touch returns the same list.
    /// </summary>
    private static List<FrameTouch969> MergeFrameTouches969(List<FrameTouch969> touches, double coordinateTolerance)
    {
        if (touches == null || touches.Count <= 1)
        {
            return touches ?? new List<FrameTouch969>();
        }

        List<FrameTouch969> ordered = touches.OrderBy(t => t.Coord).ToList();
        List<FrameTouch969> merged = new List<FrameTouch969>();
        foreach (FrameTouch969 touch in ordered)
        {
            if (merged.Count == 0 || Math.Abs(touch.Coord - merged[merged.Count - 1].Coord) > coordinateTolerance)
            {
                merged.Add(touch);
                continue;
            }

            FrameTouch969 last = merged[merged.Count - 1];
            merged[merged.Count - 1] = new FrameTouch969((last.Coord + touch.Coord) / 2.0, (last.InnerCoord + touch.InnerCoord) / 2.0);
        }

        return merged;
    }

    /// <summary>
    /// Turns each consecutive pair of points in every path into a horizontal segment, a vertical
    /// segment or neither; results are appended to the caller's lists, which are not cleared first.
    /// </summary>
    private static void ExtractAxisSegments964(IReadOnlyList<HpglExperimentalRawPath> paths, double tolerance, List<AxisSegment964> horizontalSegments, List<AxisSegment964> verticalSegments)
    {
        // Tolerance 10 gives 2, which is raised to 2.5; tolerance 50 gives 10, which is capped at
        // 8.
        double slopeTolerance = Math.Max(2.5, Math.Min(8, tolerance * 0.2));
        foreach (HpglExperimentalRawPath rawPath in paths)
        {
            if (rawPath == null || rawPath.Points.Count < 2)
            {
                continue;
            }

            for (int j = 0; j < rawPath.Points.Count - 1; j++)
            {
                Point a = rawPath.Points[j];
                Point b = rawPath.Points[j + 1];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                // Steps shorter than 2 are skipped and never become segments.
                if (length < 2)
                {
                    continue;
                }

                // The allowed drift grows with step length but is capped by the tolerance term:
                // length 100 with tolerance 10 gives min(max(2.5, 5), max(2.5, 3)) = 3, so a step
                // with |dy| up to 3 counts as horizontal.
                double xTolerance = Math.Min(Math.Max(slopeTolerance, length * 0.05), Math.Max(slopeTolerance, tolerance * 0.3));
                // Horizontal is tested first, so a short step where both |dx| and |dy| are within
                // xTolerance, for example 2.1 by 2.1 with xTolerance 2.5, is recorded only as
                // horizontal.
                if (Math.Abs(dy) <= xTolerance)
                {
                    // Coord is the mean of the two end ordinates, so a slightly sloped step is
                    // treated as lying on its average line; Start and End are ordered so Start ≤
                    // End whatever the drawing direction.
                    horizontalSegments.Add(new AxisSegment964
                    {
                        Coord = (a.Y + b.Y) / 2.0,
                        Start = Math.Min(a.X, b.X),
                        End = Math.Max(a.X, b.X),
                        Length = length
                    });
                }
                else if (Math.Abs(dx) <= xTolerance)
                {
                    verticalSegments.Add(new AxisSegment964
                    {
                        Coord = (a.X + b.X) / 2.0,
                        Start = Math.Min(a.Y, b.Y),
                        End = Math.Max(a.Y, b.Y),
                        Length = length
                    });
                }
            }
        }
    }

    /// <summary>
    /// Clusters segments by Coord in ascending order; each group is closed with
    /// FinalizeGroup(intervalGap) before the next begins, so the returned list is in ascending
    /// coordinate order.
    /// </summary>
    private static List<BoundaryGroup964> BuildBoundaryGroups964(IReadOnlyList<AxisSegment964> segments, double coordinateTolerance, double intervalGap)
    {
        List<BoundaryGroup964> groups = new List<BoundaryGroup964>();
        if (segments == null || segments.Count == 0)
        {
            return groups;
        }

        // Null segments and segments whose End is not greater than Start are dropped here, so
        // zero-length spans never enter a group.
        List<AxisSegment964> ordered = segments
            .Where(s => s != null && s.End > s.Start)
            .OrderBy(s => s.Coord)
            .ToList();

        BoundaryGroup964 current = null;
        foreach (AxisSegment964 segment in ordered)
        {
            // A segment joins the current group when its Coord is within tolerance of the group's
            // LastCoord, so a chain can drift: with tolerance 0.5, coords 0, 0.4 and 0.8 form one
            // group that spans 0.8.
            if (current == null || Math.Abs(segment.Coord - current.LastCoord) > coordinateTolerance)
            {
                if (current != null)
                {
                    groups.Add(current.FinalizeGroup(intervalGap));
                }

                current = new BoundaryGroup964();
            }

            current.Add(segment);
        }

        // The last open group still has to be finalized after the loop ends.
        if (current != null)
        {
            groups.Add(current.FinalizeGroup(intervalGap));
        }

        return groups;
    }

    /// <summary>
    /// Collects bounding boxes of closed paths with at least three points that pass the size
    /// filters in options; a null paths list yields an empty list.
    /// </summary>
    private static List<Rect> BuildExistingContourBounds964(IReadOnlyList<HpglExperimentalRawPath> paths, HpglExperimentalImportOptions options)
    {
        List<Rect> bounds = new List<Rect>();
        if (paths == null)
        {
            return bounds;
        }

        foreach (HpglExperimentalRawPath path in paths)
        {
            if (path == null || path.Points.Count < 3 || !path.IsClosed(options.CloseToleranceMm))
            {
                continue;
            }

            Rect rect = GetBounds(path.Points);
            if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
            {
                continue;
            }

            // Area uses the absolute signed area, so winding direction does not matter; a negative
            // MinimumPieceAreaMm2 is treated as 0.
            double area = Math.Abs(SignedArea(path.Points));
            if (area < Math.Max(0, options.MinimumPieceAreaMm2))
            {
                continue;
            }

            // A positive MaximumHoleDiameterMm drops paths whose larger side is at most that size:
            // with 8, a 6 by 5 box is skipped and a 9 by 3 box is kept. Zero or a negative value
            // turns this filter off.
            if (options.MaximumHoleDiameterMm > 0 && Math.Max(rect.Width, rect.Height) <= options.MaximumHoleDiameterMm)
            {
                continue;
            }

            bounds.Add(rect);
        }

        return bounds;
    }

    /// <summary>
    /// Pairs neighbouring vertical boundary groups that touch a top or bottom frame edge. It starts
    /// from the shallower of the two reaches and lets SnapInnerHorizontalBoundary968 move it inward
    /// to a nearby drawn line. It then requires each of the three drawn sides to be at least half
    /// covered.
    /// </summary>
    private static void RecoverHorizontalFrameEdgeRectangles964(List<Rect> generated, List<Rect> duplicateBounds, double edgeY, bool isMaxEdge, Rect frame, IReadOnlyList<BoundaryGroup964> verticalBoundaries, IReadOnlyList<AxisSegment964> horizontalSegments, IReadOnlyList<AxisSegment964> verticalSegments, double tolerance, double minSide, double minArea, double maxDepth)
    {
        List<EdgeTouch964> touches = new List<EdgeTouch964>();
        foreach (BoundaryGroup964 group in verticalBoundaries)
        {
            double inner;
            // Groups that do not touch the edge within tolerance with an interval of at least
            // minSide are left out of the pairing.
            if (TryGetHorizontalEdgeTouch964(group, edgeY, isMaxEdge, tolerance, minSide, out inner))
            {
                touches.Add(new EdgeTouch964(group.Coord, inner));
            }
        }

        touches = touches.OrderBy(t => t.Coord).ToList();
        for (int i = 0; i < touches.Count - 1; i++)
        {
            EdgeTouch964 left = touches[i];
            EdgeTouch964 right = touches[i + 1];
            double x0 = left.Coord;
            double x1 = right.Coord;
            double width = x1 - x0;
            if (width < minSide || width > frame.Width)
            {
                continue;
            }

            // For the max edge the inner y is below edgeY, so Max picks the reach nearer the edge;
            // Min does the same for the min edge.
            double inner = isMaxEdge ? Math.Max(left.InnerCoord, right.InnerCoord) : Math.Min(left.InnerCoord, right.InnerCoord);
            inner = SnapInnerHorizontalBoundary968(x0, x1, edgeY, isMaxEdge, inner, horizontalSegments, verticalSegments, tolerance, minSide, maxDepth);
            double y0 = Math.Min(edgeY, inner);
            double y1 = Math.Max(edgeY, inner);
            double height = y1 - y0;
            if (height < minSide || height > maxDepth)
            {
                continue;
            }

            double innerCoverage = CoverageOnAxis964(horizontalSegments, inner, x0, x1, tolerance) / Math.Max(0.001, width);
            double sideA = CoverageOnAxis964(verticalSegments, x0, y0, y1, tolerance) / Math.Max(0.001, height);
            double sideB = CoverageOnAxis964(verticalSegments, x1, y0, y1, tolerance) / Math.Max(0.001, height);
            // One threshold of 0.50 applies to the weakest of the inner side and both sides, so
            // inner 0.9 with sides 0.6 and 0.45 fails.
            if (Math.Min(innerCoverage, Math.Min(sideA, sideB)) < 0.50)
            {
                continue;
            }

            Rect rect = new Rect(new Point(x0, y0), new Point(x1, y1));
            if (!IsRecoverableFrameRect964(rect, frame, duplicateBounds, generated, minSide, minArea, maxDepth))
            {
                continue;
            }

            generated.Add(rect);
            duplicateBounds.Add(rect);
        }
    }

    /// <summary>
    /// Same procedure as the horizontal version with the axes swapped: adjacent horizontal boundary
    /// groups that touch a left or right frame edge give the y span, and the inner side is an x.
    /// </summary>
    private static void RecoverVerticalFrameEdgeRectangles964(List<Rect> generated, List<Rect> duplicateBounds, double edgeX, bool isMaxEdge, Rect frame, IReadOnlyList<BoundaryGroup964> horizontalBoundaries, IReadOnlyList<AxisSegment964> horizontalSegments, IReadOnlyList<AxisSegment964> verticalSegments, double tolerance, double minSide, double minArea, double maxDepth)
    {
        List<EdgeTouch964> touches = new List<EdgeTouch964>();
        foreach (BoundaryGroup964 group in horizontalBoundaries)
        {
            double inner;
            if (TryGetVerticalEdgeTouch964(group, edgeX, isMaxEdge, tolerance, minSide, out inner))
            {
                touches.Add(new EdgeTouch964(group.Coord, inner));
            }
        }

        touches = touches.OrderBy(t => t.Coord).ToList();
        for (int i = 0; i < touches.Count - 1; i++)
        {
            EdgeTouch964 left = touches[i];
            EdgeTouch964 right = touches[i + 1];
            double y0 = left.Coord;
            double y1 = right.Coord;
            double height = y1 - y0;
            // Height is capped by the frame height here, as width is in the horizontal version.
            if (height < minSide || height > frame.Height)
            {
                continue;
            }

            double inner = isMaxEdge ? Math.Max(left.InnerCoord, right.InnerCoord) : Math.Min(left.InnerCoord, right.InnerCoord);
            inner = SnapInnerVerticalBoundary968(y0, y1, edgeX, isMaxEdge, inner, horizontalSegments, verticalSegments, tolerance, minSide, maxDepth);
            double x0 = Math.Min(edgeX, inner);
            double x1 = Math.Max(edgeX, inner);
            double width = x1 - x0;
            if (width < minSide || width > maxDepth)
            {
                continue;
            }

            double innerCoverage = CoverageOnAxis964(verticalSegments, inner, y0, y1, tolerance) / Math.Max(0.001, height);
            // Here the sides are the horizontal lines at y0 and y1, spanning x0 to x1.
            double sideA = CoverageOnAxis964(horizontalSegments, y0, x0, x1, tolerance) / Math.Max(0.001, width);
            double sideB = CoverageOnAxis964(horizontalSegments, y1, x0, x1, tolerance) / Math.Max(0.001, width);
            if (Math.Min(innerCoverage, Math.Min(sideA, sideB)) < 0.50)
            {
                continue;
            }

            Rect rect = new Rect(new Point(x0, y0), new Point(x1, y1));
            if (!IsRecoverableFrameRect964(rect, frame, duplicateBounds, generated, minSide, minArea, maxDepth))
            {
                continue;
            }

            generated.Add(rect);
            duplicateBounds.Add(rect);
        }
    }

    /// <summary>
    /// Moves the inner boundary to the closest drawn horizontal line that is no nearer the edge and
    /// at most axisTolerance deeper, provided the rectangle it gives has a weakest coverage of at
    /// least 0.45. Returns currentInnerY unchanged when an input list is null, the span is too
    /// narrow, the original depth is outside minSide to maxDepth, or no candidate qualifies.
    /// </summary>
    private static double SnapInnerHorizontalBoundary968(double x0, double x1, double edgeY, bool isMaxEdge, double currentInnerY, IReadOnlyList<AxisSegment964> horizontalSegments, IReadOnlyList<AxisSegment964> verticalSegments, double tolerance, double minSide, double maxDepth)
    {
        double width = x1 - x0;
        if (horizontalSegments == null || verticalSegments == null || width < minSide)
        {
            return currentInnerY;
        }

        double originalDepth = Math.Abs(edgeY - currentInnerY);
        if (originalDepth < minSide || originalDepth > maxDepth)
        {
            return currentInnerY;
        }

        double axisTolerance = Math.Max(2, tolerance);
        double best = currentInnerY;
        double bestScore = 0;
        double bestMove = double.PositiveInfinity;
        // Candidate ys are the segment coordinates merged within a quarter of axisTolerance, so
        // near-identical lines are scored once.
        List<double> candidates = BuildDistinctAxisCoords968(horizontalSegments, axisTolerance * 0.25);
        foreach (double candidate in candidates)
        {
            // move is positive when the candidate lies further from the edge: for a max edge at
            // 200 with current 180, candidate 178 gives move 2 and candidate 181 gives -1, which
            // is rejected. A move of 0, meaning the current line itself, is allowed.
            double move = isMaxEdge ? currentInnerY - candidate : candidate - currentInnerY;
            // With tolerance 1, axisTolerance is 2, so only candidates at most 2 deeper are
            // considered.
            if (move < -0.001 || move > axisTolerance)
            {
                continue;
            }

            double depth = Math.Abs(edgeY - candidate);
            if (depth < minSide || depth > maxDepth)
            {
                continue;
            }

            double y0 = Math.Min(edgeY, candidate);
            double y1 = Math.Max(edgeY, candidate);
            double innerCoverage = CoverageOnAxis964(horizontalSegments, candidate, x0, x1, tolerance) / Math.Max(0.001, width);
            double sideA = CoverageOnAxis964(verticalSegments, x0, y0, y1, tolerance) / Math.Max(0.001, depth);
            double sideB = CoverageOnAxis964(verticalSegments, x1, y0, y1, tolerance) / Math.Max(0.001, depth);
            double score = Math.Min(innerCoverage, Math.Min(sideA, sideB));
            if (score < 0.45)
            {
                continue;
            }

            // The smallest move wins, and moves within 0.0001 of each other are decided by the
            // higher score; because bestMove starts at infinity, the first qualifying candidate is
            // always taken.
            if (move < bestMove - 0.0001 || (Math.Abs(move - bestMove) <= 0.0001 && score > bestScore))
            {
                best = candidate;
                bestScore = score;
                bestMove = move;
            }
        }

        return best;
    }

    /// <summary>
    /// Mirrors SnapInnerHorizontalBoundary968 with x and y swapped, snapping to a vertical line at
    /// most axisTolerance deeper than currentInnerX.
    /// </summary>
    private static double SnapInnerVerticalBoundary968(double y0, double y1, double edgeX, bool isMaxEdge, double currentInnerX, IReadOnlyList<AxisSegment964> horizontalSegments, IReadOnlyList<AxisSegment964> verticalSegments, double tolerance, double minSide, double maxDepth)
    {
        double height = y1 - y0;
        if (horizontalSegments == null || verticalSegments == null || height < minSide)
        {
            return currentInnerX;
        }

        double originalDepth = Math.Abs(edgeX - currentInnerX);
        if (originalDepth < minSide || originalDepth > maxDepth)
        {
            return currentInnerX;
        }

        double axisTolerance = Math.Max(2, tolerance);
        double best = currentInnerX;
        double bestScore = 0;
        double bestMove = double.PositiveInfinity;
        List<double> candidates = BuildDistinctAxisCoords968(verticalSegments, axisTolerance * 0.25);
        foreach (double candidate in candidates)
        {
            double move = isMaxEdge ? currentInnerX - candidate : candidate - currentInnerX;
            if (move < -0.001 || move > axisTolerance)
            {
                continue;
            }

            double depth = Math.Abs(edgeX - candidate);
            if (depth < minSide || depth > maxDepth)
            {
                continue;
            }

            double x0 = Math.Min(edgeX, candidate);
            double x1 = Math.Max(edgeX, candidate);
            double innerCoverage = CoverageOnAxis964(verticalSegments, candidate, y0, y1, tolerance) / Math.Max(0.001, height);
            double sideA = CoverageOnAxis964(horizontalSegments, y0, x0, x1, tolerance) / Math.Max(0.001, depth);
            double sideB = CoverageOnAxis964(horizontalSegments, y1, x0, x1, tolerance) / Math.Max(0.001, depth);
            double score = Math.Min(innerCoverage, Math.Min(sideA, sideB));
            if (score < 0.45)
            {
                continue;
            }

            if (move < bestMove - 0.0001 || (Math.Abs(move - bestMove) <= 0.0001 && score > bestScore))
            {
                best = candidate;
                bestScore = score;
                bestMove = move;
            }
        }

        return best;
    }

    /// <summary>
    /// Returns sorted coordinates in which neighbours within tol are averaged into the last entry;
    /// as in MergeFrameTouches969, the comparison uses the running average. tol is floored at
    /// 0.001, so exact duplicates always merge.
    /// </summary>
    private static List<double> BuildDistinctAxisCoords968(IReadOnlyList<AxisSegment964> segments, double coordinateTolerance)
    {
        List<double> coords = new List<double>();
        if (segments == null || segments.Count == 0)
        {
            return coords;
        }

        double tol = Math.Max(0.001, coordinateTolerance);
        foreach (AxisSegment964 segment in segments.OrderBy(s => s.Coord))
        {
            if (coords.Count == 0 || Math.Abs(segment.Coord - coords[coords.Count - 1]) > tol)
            {
                coords.Add(segment.Coord);
            }
            else
            {
                coords[coords.Count - 1] = (coords[coords.Count - 1] + segment.Coord) / 2.0;
            }
        }

        return coords;
    }

    /// <summary>
    /// Judges a candidate slab from its size and coverage ratios alone. Both sides must be at least
    /// minSide, the shorter at most maxDepth, the longer at most max(maxDepth, 8 × shorter), and
    /// both side coverages at least 0.8. Inner coverage of 0.2 or more then accepts it; otherwise
    /// the aspect ratio must be at most 3.5. For example, 10 by 30 with maxDepth 12 and inner 0.1
    /// gives ratio 3 and is accepted, while 10 by 40 gives ratio 4 and is rejected.
    /// </summary>
    private static bool IsFrameEdgeSlabFallback965(double width, double height, double sideCoverageA, double sideCoverageB, double innerSideCoverage, double minSide, double maxDepth)
    {
        if (width < minSide || height < minSide)
        {
            return false;
        }

        double shallow = Math.Min(width, height);
        double deep = Math.Max(width, height);
        // Reachable only when minSide is zero or negative, because the check above already rejects
        // smaller sides.
        if (shallow <= 0 || deep <= 0)
        {
            return false;
        }

        if (shallow > maxDepth || deep > Math.Max(maxDepth, shallow * 8.0))
        {
            return false;
        }

        if (Math.Min(sideCoverageA, sideCoverageB) < 0.8)
        {
            return false;
        }

        if (innerSideCoverage >= 0.2)
        {
            return true;
        }

        return deep / shallow <= 3.5;
    }

    /// <summary>
    /// Looks only at the group's intervals of at least minSide. For the max edge an interval must
    /// end within tolerance of edgeY, and the largest Start among these wins, giving the shortest
    /// reach nearest the edge. For the min edge the smallest End wins. innerCoord is 0 when the
    /// method returns false.
    /// </summary>
    private static bool TryGetHorizontalEdgeTouch964(BoundaryGroup964 group, double edgeY, bool isMaxEdge, double tolerance, double minSide, out double innerCoord)
    {
        innerCoord = 0;
        bool found = false;
        foreach (Interval964 interval in group.Intervals)
        {
            if (interval.End - interval.Start < minSide)
            {
                continue;
            }

            if (isMaxEdge)
            {
                if (Math.Abs(interval.End - edgeY) <= tolerance && (!found || interval.Start > innerCoord))
                {
                    innerCoord = interval.Start;
                    found = true;
                }
            }
            else
            {
                if (Math.Abs(interval.Start - edgeY) <= tolerance && (!found || interval.End < innerCoord))
                {
                    innerCoord = interval.End;
                    found = true;
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Mirrors TryGetHorizontalEdgeTouch964 for a left or right edge, reading the intervals of a
    /// horizontal boundary group against edgeX.
    /// </summary>
    private static bool TryGetVerticalEdgeTouch964(BoundaryGroup964 group, double edgeX, bool isMaxEdge, double tolerance, double minSide, out double innerCoord)
    {
        innerCoord = 0;
        bool found = false;
        foreach (Interval964 interval in group.Intervals)
        {
            if (interval.End - interval.Start < minSide)
            {
                continue;
            }

            if (isMaxEdge)
            {
                if (Math.Abs(interval.End - edgeX) <= tolerance && (!found || interval.Start > innerCoord))
                {
                    innerCoord = interval.Start;
                    found = true;
                }
            }
            else
            {
                if (Math.Abs(interval.Start - edgeX) <= tolerance && (!found || interval.End < innerCoord))
                {
                    innerCoord = interval.End;
                    found = true;
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Searches all horizontal segments, without removing duplicates, for an inner line that is
    /// more than minSide inward from the edge and within maxDepth. The line must cover at least
    /// half of x0 to x1 and give a rectangle with each side at least half covered. Among qualifying
    /// lines the one nearest the edge wins, and bestScore is that line's score rather than the
    /// highest score seen.
    /// </summary>
    private static bool TryFindInnerHorizontalBoundary964(double x0, double x1, double edgeY, bool isMaxEdge, IReadOnlyList<AxisSegment964> horizontalSegments, IReadOnlyList<AxisSegment964> verticalSegments, double tolerance, double minSide, double maxDepth, out double innerY, out double bestScore)
    {
        innerY = 0;
        bestScore = 0;
        bool found = false;
        double width = x1 - x0;
        foreach (AxisSegment964 candidate in horizontalSegments)
        {
            double y = candidate.Coord;
            double depth = Math.Abs(edgeY - y);
            if (depth < minSide || depth > maxDepth)
            {
                continue;
            }

            // Lines on the edge, beyond it, or within minSide of it cannot form the inner side.
            if (isMaxEdge && y >= edgeY - minSide)
            {
                continue;
            }

            if (!isMaxEdge && y <= edgeY + minSide)
            {
                continue;
            }

            double innerCoverage = CoverageOnAxis964(horizontalSegments, y, x0, x1, tolerance) / Math.Max(0.001, width);
            if (innerCoverage < 0.5)
            {
                continue;
            }

            double y0 = Math.Min(edgeY, y);
            double y1 = Math.Max(edgeY, y);
            double sideA = CoverageOnAxis964(verticalSegments, x0, y0, y1, tolerance) / Math.Max(0.001, depth);
            double sideB = CoverageOnAxis964(verticalSegments, x1, y0, y1, tolerance) / Math.Max(0.001, depth);
            double score = Math.Min(innerCoverage, Math.Min(sideA, sideB));
            if (score < 0.5)
            {
                continue;
            }

            // For the max edge a larger y is nearer the edge; for the min edge a smaller y is.
            if (!found || (isMaxEdge ? y > innerY : y < innerY))
            {
                innerY = y;
                bestScore = score;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Mirrors TryFindInnerHorizontalBoundary964 with the axes swapped, returning the qualifying
    /// vertical line nearest edgeX together with its own score.
    /// </summary>
    private static bool TryFindInnerVerticalBoundary964(double y0, double y1, double edgeX, bool isMaxEdge, IReadOnlyList<AxisSegment964> horizontalSegments, IReadOnlyList<AxisSegment964> verticalSegments, double tolerance, double minSide, double maxDepth, out double innerX, out double bestScore)
    {
        innerX = 0;
        bestScore = 0;
        bool found = false;
        double height = y1 - y0;
        foreach (AxisSegment964 candidate in verticalSegments)
        {
            double x = candidate.Coord;
            double depth = Math.Abs(edgeX - x);
            if (depth < minSide || depth > maxDepth)
            {
                continue;
            }

            if (isMaxEdge && x >= edgeX - minSide)
            {
                continue;
            }

            if (!isMaxEdge && x <= edgeX + minSide)
            {
                continue;
            }

            double innerCoverage = CoverageOnAxis964(verticalSegments, x, y0, y1, tolerance) / Math.Max(0.001, height);
            if (innerCoverage < 0.5)
            {
                continue;
            }

            double rectX0 = Math.Min(edgeX, x);
            double rectX1 = Math.Max(edgeX, x);
            double sideA = CoverageOnAxis964(horizontalSegments, y0, rectX0, rectX1, tolerance) / Math.Max(0.001, depth);
            double sideB = CoverageOnAxis964(horizontalSegments, y1, rectX0, rectX1, tolerance) / Math.Max(0.001, depth);
            double score = Math.Min(innerCoverage, Math.Min(sideA, sideB));
            if (score < 0.5)
            {
                continue;
            }

            if (!found || (isMaxEdge ? x > innerX : x < innerX))
            {
                innerX = x;
                bestScore = score;
                found = true;
            }
        }

        return found;
    }
}
