/*
 * Decides which segments of one raw HPGL path become internal marks of a piece, and supplies the
 * geometry tests behind that choice. TryAddInternalSegments gates the path by options and role,
 * asks TryRecognizeHpglGrainline1015Z (which hands two-point paths to the straight-line variant)
 * whether it is a grainline, then drops zero-length, too-short, contour-covered and rectangle-edge
 * segments before adding each survivor to the owner's Segments with an OriginalLine tag. Counters
 * on the optional result record grainlines, hidden paths and length discards.
 * PruneRectangularContainerPieces977 removes rectangle pieces that enclose other pieces. The
 * remaining helpers measure point-to-segment distances and coverage of a segment by piece contour
 * edges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

using PriveVia.Models;

namespace PriveVia.Services
{
    /// <summary>
    /// Generates an datapoint experimental document from a raw HPGL parsing result.
    ///
    /// Responsibilities:
    ///   * Reconstruct the outer frame (rectangle) from the raw paths, applying production-like
    ///     tolerances to detect existing rectangles or close 4-line cycles.
    ///   * Reconstruct the panel contour (possibly multiple pieces) separating frame from panel.
    ///   * Add notches near the contour with explicit classification.
    ///   * Add internal segments (cut marks, labels) not joined with the piece.
    ///   * Calculate bounds of the reconstructed document.
    ///   * Augment the warning list with issues/limitations.
    ///
    /// Does not modify the existing production reader/HpglReader.
    /// Does not alter datapoint real movement (tracker files).
    /// </summary>
    public sealed partial class HpglExperimentalDocumentBuilder
    {
        /// <summary>
        /// Finds the point of an open polyline nearest to p, together with the edge that holds it
        /// and the distance. Returns false for a null contour or fewer than two points; the out
        /// values then keep their defaults and distance stays positive infinity.
        /// </summary>
        private static bool TryClosestPointOnIsoContour988(
            Point p,
            IEnumerable<IsoPoint> contour,
            out Point closest,
            out Point segmentA,
            out Point segmentB,
            out double distance)
        {
            // Every out parameter is set before any early return, as C# requires, so a false
            // result still leaves defined values for the caller.
            closest = default(Point);
            segmentA = default(Point);
            segmentB = default(Point);
            distance = double.PositiveInfinity;

            // A null contour is treated like an empty one, so the count check below rejects it
            // without a separate null branch.
            List<Point> pts = contour != null
                ? contour.Select(q => new Point(q.X, q.Y)).ToList()
                : new List<Point>();
            if (pts.Count < 2)
            {
                return false;
            }

            // Only consecutive pairs are visited, so the edge from the last point back to the
            // first is not tested; the contour is handled as an open polyline, unlike the modulo
            // loops used further down.
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Point a = pts[i];
                Point b = pts[i + 1];
                Point c = ClosestPointOnSegment988(p, a, b);
                double d = Distance(p, c);
                // The strict comparison keeps the earlier edge when two edges are equally close,
                // so ties resolve to the lowest index.
                if (!(d >= distance))
                {
                    distance = d;
                    closest = c;
                    segmentA = a;
                    segmentB = b;
                }
            }

            // Once a single edge has been measured, distance is no longer infinite, so any contour
            // with at least two points returns true here.
            return !double.IsInfinity(distance);
        }

        /// <summary>
        /// Projects p onto segment ab and clamps the projection parameter to [0,1], giving the
        /// nearest point of the segment itself rather than of its infinite line. Example: a=(0,0),
        /// b=(10,0), p=(15,3) gives t=1.5, clamped to 1, so the result is (10,0).
        /// </summary>
        private static Point ClosestPointOnSegment988(Point p, Point a, Point b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = (dx * dx) + (dy * dy);
            // A segment with almost no length has no usable direction, and the division below
            // would be unstable, so its start point stands in for the whole segment.
            if (len2 <= 1e-7)
            {
                return a;
            }

            double t = (((p.X - a.X) * dx) + ((p.Y - a.Y) * dy)) / len2;
            t = Math.Max(0, Math.Min(1, t));
            return new Point(a.X + (t * dx), a.Y + (t * dy));
        }

        /// <summary>
        /// Returns true when a candidate notch should be rejected as frame geometry. Null inputs
        /// are always rejected; explicitly marked notches and pen-mapped imports are never
        /// rejected. The geometric tests only apply when RemoveOuterFrameAndOutside is set, and all
        /// of them must pass for the notch to be kept.
        /// </summary>
        private static bool ShouldRejectAmbiguousFrameNotch987(
            IsoPiece owner,
            HpglExperimentalRawPath path,
            HpglExperimentalImportOptions options,
            bool explicitlyNotch,
            bool aTouchesContour,
            bool bTouchesContour,
            double length,
            double maxNotchLength,
            double touchTolerance)
        {
            if (owner == null || path == null || options == null)
            {
                return true;
            }

            if (explicitlyNotch || options.UsePenMapping)
            {
                return false;
            }

            // A true production HPGL notch is a small cut generated along the convex-corner bisector.
            // If both endpoints already lie on the exterior frame at this point, the segment is frame geometry,
            // not a notch. This prevents CAD rectangle edges that have just been unified from being re-added
            // as small "HPGL NOTCH OUTSIDE" lines.
            if (!options.RemoveOuterFrameAndOutside)
            {
                return false;
            }

            // A notch must start on the contour and run away from it: exactly one endpoint may
            // touch. Both touching means an edge lying along the contour, and neither touching
            // means a stray line, so both cases are rejected.
            if (aTouchesContour == bTouchesContour)
            {
                return true;
            }

            // A notch is drawn as a short stroke of at most three points; longer polylines are
            // treated as other geometry.
            if (path.Points.Count > 3)
            {
                return true;
            }

            // The notch limit is never below 4, and a stroke counts as too long once it exceeds
            // 95% of that limit. Example: maxNotchLength 10 rejects anything longer than 9.5;
            // maxNotchLength 2 is raised to 4 and rejects above 3.8.
            double maxLen = Math.Max(4.0, maxNotchLength);
            if (length > maxLen * 0.95)
            {
                return true;
            }

            // Empty bounds on either side mean there is nothing to compare against, so the
            // candidate is rejected rather than kept on no evidence.
            Rect pieceBounds = GetBounds(owner.Contour.Select(p => new Point(p.X, p.Y)).ToList());
            Rect pathBounds = GetBounds(path.Points);
            if (pieceBounds.IsEmpty || pathBounds.IsEmpty)
            {
                return true;
            }

            // The piece box is grown by the larger of four touch tolerances or two notch lengths
            // on every side. Example: touchTolerance 0.5 and maxLen 10 give expand = max(2, 20) =
            // 20, so a 100×50 piece is tested as a 140×90 box.
            double expand = Math.Max(touchTolerance * 4.0, maxLen * 2.0);
            Rect expandedPiece = new Rect(
                pieceBounds.X - expand,
                pieceBounds.Y - expand,
                Math.Max(0, pieceBounds.Width + expand * 2.0),
                Math.Max(0, pieceBounds.Height + expand * 2.0));

            if (!expandedPiece.IntersectsWith(pathBounds))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Turns a raw path into InternalMark segments on the owner piece and returns true only if
        /// at least one segment was added. Option and role gates run first, then grainline
        /// recognition, then per-segment filters. The doc is read to test coverage by existing
        /// piece contours, so pieces should already be in place before this runs; result may be
        /// null, and every counter update checks for that.
        /// </summary>
        private static bool TryAddInternalSegments(
            IsoDocument doc,
            IsoPiece owner,
            HpglExperimentalRawPath path,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result)
        {
            if (!options.RecognizeInternalLines)
            {
                return false;
            }

            // With pen mapping, the path's role decides what is kept: only InternalLine paths,
            // plus Label paths when labels are enabled. Without pen mapping, any role except a
            // disabled Label reaches the geometric filters.
            if (options.UsePenMapping)
            {
                if (path.Role == HpglExperimentalPathRole.Label && !options.LabelsAsInternalSegments)
                {
                    return false;
                }

                if (path.Role != HpglExperimentalPathRole.InternalLine && path.Role != HpglExperimentalPathRole.Label)
                {
                    return false;
                }
            }

            // This label test also covers imports without pen mapping, so labels are only emitted
            // when LabelsAsInternalSegments is set, whatever mode is in use.
            if (path.Role == HpglExperimentalPathRole.Label && !options.LabelsAsInternalSegments)
            {
                return false;
            }

            // At least two points are needed to form one segment.
            if (path.Points.Count < 2)
            {
                return false;
            }

            // HPGL/RS274D Grainline candidate (1015Z).
            // In production files, Grainline is an internal detail with property CutMark="Grainline"
            // and OriginalLine="HPGL_GRAINLINE SP<pen>". It must be displayable/printable/exportable
            // as an internal detail, but it must never be recognized as notch/frame/contour.
            bool isGrainline = options.RecognizeGrainline && TryRecognizeHpglGrainline1015Z(path, owner, options);
            // Grainline counters are updated before the visibility check, so hidden grainlines
            // still appear in the totals; two-point grainlines are also counted separately as
            // straight ones.
            if (isGrainline && result != null)
            {
                result.GrainlinePathCount1015Z++;
                if (path.Points.Count == 2)
                {
                    result.StraightGrainlinePathCount1023++;
                }
            }
            // A hidden grainline is dropped as a whole path before any segment is built, and the
            // method reports nothing added.
            if (isGrainline && !options.ShowGrainline)
            {
                if (result != null)
                {
                    result.GrainlineHiddenPathCount1015Z++;
                }
                return false;
            }

            // A negative option is clamped to zero, and zero turns the short-segment filter off
            // entirely.
            double minInternalLength = Math.Max(0.0, options.MinimumInternalSegmentLengthMm);
            if (result != null)
            {
                result.InternalMinimumSegmentLengthMm = minInternalLength;
            }

            // The rectangle tolerance is six times the larger of the join and close tolerances,
            // kept between 1.5 and 16. Example: join 0.5 and close 1 give 6. Join 0.1 and close
            // 0.2 give 1.2, which is raised to 1.5.
            double rectTolerance = Math.Max(1.5, Math.Min(16.0, Math.Max(options.JoinToleranceMm, options.CloseToleranceMm) * 6.0));
            // A configured frame-edge tolerance can only raise this value, using 40% of it capped
            // at 16. Example: 25 gives 10, which replaces 6; 5 gives 2, so 6 stays.
            if (options.FrameEdgeRectangleToleranceMm > 0)
            {
                rectTolerance = Math.Max(rectTolerance, Math.Min(16.0, options.FrameEdgeRectangleToleranceMm * 0.40));
            }

            // ownerRect is set even when the owner is not a rectangle, but the two rectangle
            // filters below only run when ownerIsRectangle is true.
            bool ownerIsRectangle = IsPieceAxisAlignedRectangle977(owner, rectTolerance, out Rect ownerRect);
            // When a path leaves the rectangle, or runs along one of its edges, the whole path is
            // dropped before any segment is examined.
            if (ownerIsRectangle && ShouldDiscardWholeInternalPathForRectangle982(path, ownerRect, rectTolerance))
            {
                return false;
            }
            int added = 0;
            int shortDiscarded = 0;

            for (int i = 0; i + 1 < path.Points.Count; i++)
            {
                Point a = path.Points[i];
                Point b = path.Points[i + 1];
                double len = Distance(a, b);
                // Degenerate segments are skipped silently and do not count as short discards.
                if (len <= 1e-6)
                {
                    continue;
                }

                // HPGL-production guard: datapoint segments shorter than the
                // configured internal-line threshold are not drawn as contour
                // pieces. They are usually trimming/cut artefacts and produce
                // spurious wireframe pieces in the viewer.
                if (minInternalLength > 0.0 && len < minInternalLength)
                {
                    // This per-path count decides, after the loop, whether the path is reported as
                    // discarded by length.
                    shortDiscarded++;
                    if (result != null) result.InternalShortSegmentDiscardedCount++;
                    continue;
                }

                // The coverage tolerance is four times the larger of the join and close
                // tolerances, kept between 1 and 6. Example: join 0.5 and close 1 give 4. It
                // depends only on the options, so every segment in the loop gets the same value.
                double frameTolerance = Math.Max(1.0, Math.Min(6.0, Math.Max(options.JoinToleranceMm, options.CloseToleranceMm) * 4.0));
                // Segments that already lie along the contour of any piece, the owner included,
                // would duplicate the outline, so they are not added as marks.
                if (SegmentCoveredByAnyPieceContourUnion977(doc, a, b, frameTolerance))
                {
                    continue;
                }

                // For rectangular owners, segments that leave the rectangle or run along one of
                // its sides are treated as frame lines, not internal marks.
                if (ownerIsRectangle && ShouldDiscardRectangleInternalSegment982(ownerRect, a, b, rectTolerance))
                {
                    continue;
                }

                // The OriginalLine tag records the path's kind and pen. The grainline tag takes
                // priority over the dashed-line tag, and IsHpglGrainlineSegment1015Z later finds
                // grainline segments by searching for that text.
                IsoSegment seg = new IsoSegment
                {
                    A = new IsoPoint(a.X, a.Y),
                    B = new IsoPoint(b.X, b.Y),
                    Type = IsoEntityType.InternalMark,
                    OriginalLine = isGrainline
                        ? "HPGL_GRAINLINE SP" + path.Pen.ToString(CultureInfo.InvariantCulture)
                        : path.IsDashedLine1016M
                            ? "HPGL_STITCH_1016M LT" + path.LineType1016M + " SP" + path.Pen.ToString(CultureInfo.InvariantCulture)
                            : "HPGL SP" + path.Pen.ToString(CultureInfo.InvariantCulture)
                };

                owner.Segments.Add(seg);
                added++;
                if (isGrainline && result != null)
                {
                    result.GrainlineSegmentCount1015Z++;
                }
            }

            // A path is counted as discarded by length only when nothing was added and at least
            // one segment was too short. A path whose segments were all dropped as contour or
            // frame lines does not increase this counter.
            if (added <= 0 && shortDiscarded > 0 && result != null)
            {
                result.InternalPathDiscardedByLengthCount++;
            }
            return added > 0;
        }

        /// <summary>
        /// Decides whether a path is a grainline. It derives a minimum main length from the notch
        /// limit and the owner's size, sends two-point paths to the straight-line test, and
        /// otherwise requires 3 to 8 points with one dominant long segment, few stray vertices, a
        /// short oblique stroke near that segment's ends, and a midpoint placed well inside the
        /// owner piece.
        /// </summary>
        private static bool TryRecognizeHpglGrainline1015Z(
            HpglExperimentalRawPath path,
            IsoPiece owner,
            HpglExperimentalImportOptions options)
        {
            if (path == null || path.Points == null || path.Points.Count < 2)
            {
                return false;
            }

            // A missing or non-positive notch limit falls back to 10, and every tolerance below is
            // derived from it.
            double maxNotchLen = options != null && options.NotchMaximumLengthMm > 0 ? options.NotchMaximumLengthMm : 10.0;

            List<Point> ownerPolygon = null;
            Rect ownerBounds = Rect.Empty;
            double ownerLong = 0.0;
            double ownerShort = 0.0;
            // The owner's polygon and size are only used when its contour has at least three
            // points. Otherwise ownerLong and ownerShort stay 0, and the size- and position-based
            // checks below are skipped.
            if (owner != null && owner.Contour != null && owner.Contour.Count >= 3)
            {
                ownerPolygon = owner.Contour.Select(p => new Point(p.X, p.Y)).ToList();
                ownerBounds = GetBounds(ownerPolygon);
                if (!ownerBounds.IsEmpty)
                {
                    ownerLong = Math.Max(ownerBounds.Width, ownerBounds.Height);
                    ownerShort = Math.Min(ownerBounds.Width, ownerBounds.Height);
                }
            }

            // HPGL native pieces are sometimes too small for a percentage-only rule.
            // Real grainlines still have a meaningful length, normally much longer than a notch.
            // Keep this threshold intentionally low for small pieces and higher only for large pieces.
            double minGrainlineLength = Math.Max(80.0, maxNotchLen * 8.0);
            // For a known owner, the minimum becomes 18% of its long side, or 12% when the short
            // side is under 120, capped by the base value and never below 18. Example: notch 10
            // gives a base of 80; an owner of 300×100 gives min(54, 36) = 36, so the minimum is
            // 36. An owner of 600×400 gives 108, so the minimum stays 80.
            if (ownerLong > 0)
            {
                double proportionalLength = ownerLong * 0.18;
                if (ownerShort > 0 && ownerShort < 120.0)
                {
                    proportionalLength = Math.Min(proportionalLength, ownerLong * 0.12);
                }
                minGrainlineLength = Math.Max(18.0, Math.Min(minGrainlineLength, proportionalLength));
            }

            // Two-point paths cannot have the short side stroke checked below, so they get their
            // own straight-line test.
            if (path.Points.Count == 2)
            {
                return TryRecognizeSimpleStraightHpglGrainline1023(
                    path,
                    ownerPolygon,
                    ownerBounds,
                    ownerLong,
                    ownerShort,
                    minGrainlineLength,
                    maxNotchLen);
            }

            if (path.Points.Count < 3 || path.Points.Count > 8)
            {
                return false;
            }

            // Side strokes must be shorter than this limit and lie within it of the main segment's
            // ends; notch 10 gives max(8, 40) = 40.
            double localLinkTol = Math.Max(8.0, maxNotchLen * 4.0);
            int largestIndex = -1;
            double largestLen = 0.0;
            // Finds the longest segment, which is taken as the grainline body; with equal lengths
            // the first one found is kept.
            for (int i = 0; i + 1 < path.Points.Count; i++)
            {
                double d = Distance(path.Points[i], path.Points[i + 1]);
                if (d > largestLen)
                {
                    largestLen = d;
                    largestIndex = i;
                }
            }

            if (largestIndex < 0 || largestLen < minGrainlineLength)
            {
                return false;
            }

            Point main0 = path.Points[largestIndex];
            Point main1 = path.Points[largestIndex + 1];
            Vector mainVector = new Vector(main1.X - main0.X, main1.Y - main0.Y);
            if (mainVector.Length <= 1e-6)
            {
                return false;
            }

            // Vertices farther than 8% of the main length from the main segment count as strays,
            // with the limit held between 6 and 22. Example: a main length of 200 gives 16. The
            // main segment's own endpoints are at distance zero, so up to two other vertices may
            // be strays.
            int outlierCount = 0;
            double maxOutlierDistance = Math.Max(6.0, Math.Min(22.0, largestLen * 0.08));
            foreach (Point p in path.Points)
            {
                if (DistancePointToSegment(p, main0, main1) > maxOutlierDistance)
                {
                    outlierCount++;
                }
            }
            if (outlierCount > 2)
            {
                return false;
            }

            // The total drawn length may exceed the main segment by at most three link tolerances.
            // Example: main 200 with a link tolerance of 40 allows up to 320, which excludes paths
            // with long detours.
            double mainPathLen = PathLength(path.Points);
            if (mainPathLen > largestLen + localLinkTol * 3.0)
            {
                return false;
            }

            // At least one other segment must be 1.25 to localLinkTol long, touch near an end of
            // the main segment, and meet it at an oblique angle.
            bool hasNotchLikeLocalSegment = false;
            for (int i = 0; i + 1 < path.Points.Count; i++)
            {
                if (i == largestIndex)
                {
                    continue;
                }

                Point a = path.Points[i];
                Point b = path.Points[i + 1];
                double len = Distance(a, b);
                if (len < 1.25 || len > localLinkTol)
                {
                    continue;
                }

                bool nearMain = Distance(a, main0) <= localLinkTol
                    || Distance(a, main1) <= localLinkTol
                    || Distance(b, main0) <= localLinkTol
                    || Distance(b, main1) <= localLinkTol;
                if (!nearMain)
                {
                    continue;
                }

                Vector local = new Vector(b.X - a.X, b.Y - a.Y);
                double angle = AngleBetweenVectors1002(mainVector, local);
                if (double.IsNaN(angle))
                {
                    continue;
                }

                // The angle is folded so that parallel and reversed directions both come out near
                // 0. Example: 150 becomes 30 and qualifies; 175 becomes 5 and is treated as
                // running along the line. The range 10 to 85 also excludes near-perpendicular
                // strokes.
                double acuteDifference = Math.Min(angle, 180.0 - angle);
                if (acuteDifference >= 10.0 && acuteDifference <= 85.0)
                {
                    hasNotchLikeLocalSegment = true;
                    break;
                }
            }

            if (!hasNotchLikeLocalSegment)
            {
                return false;
            }

            // Without an owner polygon there is no placement to check, so the shape test alone
            // decides.
            if (ownerPolygon == null || ownerPolygon.Count < 3)
            {
                return true;
            }

            Point mid = new Point((main0.X + main1.X) * 0.5, (main0.Y + main1.Y) * 0.5);
            bool midInside = PointInPolygon(mid, ownerPolygon);
            Rect expandedPieceBounds = ownerBounds;
            // The piece box is inflated by the larger of the notch limit or 8% of the short side,
            // held between 4 and 18, so that lines running slightly past the outline are still
            // accepted.
            double boundsTol = Math.Max(4.0, Math.Min(18.0, Math.Max(maxNotchLen, ownerShort * 0.08)));
            if (!expandedPieceBounds.IsEmpty)
            {
                expandedPieceBounds.Inflate(boundsTol, boundsTol);
            }

            int insideOrNearCount = 0;
            int boundsNearCount = 0;
            foreach (Point p in path.Points)
            {
                if (PointInPolygon(p, ownerPolygon))
                {
                    insideOrNearCount++;
                }
                if (!expandedPieceBounds.IsEmpty && expandedPieceBounds.Contains(p))
                {
                    boundsNearCount++;
                }
            }

            // A midpoint outside the polygon is accepted only when it lies in the inflated box,
            // all vertices but at most one lie in that box, and at least one vertex is inside the
            // polygon.
            if (!midInside)
            {
                bool enoughContentProjectsInsideBounds = !expandedPieceBounds.IsEmpty
                    && expandedPieceBounds.Contains(mid)
                    && boundsNearCount >= Math.Max(2, path.Points.Count - 1)
                    && insideOrNearCount >= 1;
                if (!enoughContentProjectsInsideBounds)
                {
                    return false;
                }
            }

            // The modulo closes the polygon, so the edge from the last point back to the first is
            // measured as well.
            double minDistanceToContour = double.PositiveInfinity;
            for (int i = 0; i < ownerPolygon.Count; i++)
            {
                Point a = ownerPolygon[i];
                Point b = ownerPolygon[(i + 1) % ownerPolygon.Count];
                minDistanceToContour = Math.Min(minDistanceToContour, DistancePointToSegment(mid, a, b));
            }

            // The midpoint must keep a margin from the outline: at least 2, and otherwise the
            // smaller of max(6, 0.75 × notch) and 10% of the short side. Example: notch 10 and
            // short side 100 give min(7.5, 10) = 7.5. The margin applies only when the midpoint is
            // inside; a midpoint accepted from outside has already passed the box test.
            double requiredInternalMargin = Math.Max(2.0, Math.Min(Math.Max(6.0, maxNotchLen * 0.75), ownerShort > 0 ? ownerShort * 0.1 : Math.Max(6.0, maxNotchLen * 0.75)));
            if (midInside && minDistanceToContour < requiredInternalMargin)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Straight-line grainline test for a two-point path. The segment must be long enough in
        /// absolute terms, take a moderate share of the owner's long side, lie within or just
        /// around the owner, and have its midpoint not too close to the outline.
        /// </summary>
        private static bool TryRecognizeSimpleStraightHpglGrainline1023(
            HpglExperimentalRawPath path,
            List<Point> ownerPolygon,
            Rect ownerBounds,
            double ownerLong,
            double ownerShort,
            double minMainLength,
            double maxNotchLen)
        {
            if (path == null || path.Points == null || path.Points.Count != 2)
            {
                return false;
            }

            Point a = path.Points[0];
            Point b = path.Points[1];
            double len = Distance(a, b);
            // The floor is the largest of the given minimum, 22, and 2.25 notch lengths. Example:
            // notch 10 gives 22.5, so a minimum of 36 wins and a 30-long line is rejected.
            if (len < Math.Max(minMainLength, Math.Max(22.0, maxNotchLen * 2.25)))
            {
                return false;
            }

            // A grainline must be a meaningful two-point segment inside the piece,
            // not a very small two-point segment near a corner or edge.
            if (ownerLong > 0)
            {
                // Relative to the owner, the line must be between 7.5% and 82% of the long side.
                // Example: a long side of 300 allows lengths from 22.5 to 246; longer lines are
                // more likely outline or frame edges.
                if (len < ownerLong * 0.075)
                {
                    return false;
                }
                if (len > ownerLong * 0.82)
                {
                    return false;
                }
            }

            if (ownerPolygon == null || ownerPolygon.Count < 3)
            {
                return true;
            }

            Point mid = new Point((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
            bool midInside = PointInPolygon(mid, ownerPolygon);
            Rect boundsExpanded = ownerBounds;
            // The box tolerance here is the larger of the notch limit or 6% of the short side,
            // held between 3 and 14, which is tighter than the multi-point test.
            double boundsTol = Math.Max(3.0, Math.Min(14.0, Math.Max(maxNotchLen, ownerShort * 0.06)));
            if (!boundsExpanded.IsEmpty)
            {
                boundsExpanded.Inflate(boundsTol, boundsTol);
            }

            // The midpoint must be inside the polygon or inside the inflated box; with empty
            // bounds only the polygon test can accept it.
            if (!midInside && (boundsExpanded.IsEmpty || !boundsExpanded.Contains(mid)))
            {
                return false;
            }

            // Both endpoints must be inside the polygon or the inflated box.
            int insideCount = 0;
            foreach (Point p in path.Points)
            {
                if (PointInPolygon(p, ownerPolygon) || (!boundsExpanded.IsEmpty && boundsExpanded.Contains(p)))
                {
                    insideCount++;
                }
            }
            if (insideCount < 2)
            {
                return false;
            }

            double minDistanceToContour = double.PositiveInfinity;
            for (int i = 0; i < ownerPolygon.Count; i++)
            {
                Point c = ownerPolygon[i];
                Point d = ownerPolygon[(i + 1) % ownerPolygon.Count];
                minDistanceToContour = Math.Min(minDistanceToContour, DistancePointToSegment(mid, c, d));
            }

            // The required margin is the larger of 2 and the smaller of max(5, 0.65 × notch) and
            // 8.5% of the short side. Example: notch 10 and short side 100 give min(6.5, 8.5) =
            // 6.5.
            double requiredInternalMargin = Math.Max(2.0, Math.Min(Math.Max(5.0, maxNotchLen * 0.65), ownerShort > 0 ? ownerShort * 0.085 : Math.Max(5.0, maxNotchLen * 0.65)));
            if (midInside && minDistanceToContour < requiredInternalMargin)
            {
                return false;
            }

            return true;
        }



        /// <summary>
        /// Recognizes segments tagged as grainlines by TryAddInternalSegments, using a
        /// case-insensitive search for the tag anywhere in OriginalLine; null or blank text is not
        /// a match.
        /// </summary>
        private static bool IsHpglGrainlineSegment1015Z(IsoSegment seg)
        {
            return seg != null
                && !string.IsNullOrWhiteSpace(seg.OriginalLine)
                && seg.OriginalLine.IndexOf("HPGL_GRAINLINE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns true when a whole path should be dropped for a rectangular owner: its bounds go
        /// beyond the rectangle by more than the tolerance, or it is a long thin strip lying along
        /// one of the rectangle's sides. Null or short paths and empty bounds return false, which
        /// keeps the path.
        /// </summary>
        private static bool ShouldDiscardWholeInternalPathForRectangle982(
            HpglExperimentalRawPath path,
            Rect ownerBounds,
            double tolerance)
        {
            if (path == null || path.Points == null || path.Points.Count < 2 || ownerBounds.IsEmpty)
            {
                return false;
            }

            Rect bounds = GetBounds(path.Points);
            if (bounds.IsEmpty)
            {
                return false;
            }

            // The tolerance is at least 1, so exact-edge tests still allow for small rounding.
            double tol = Math.Max(1.0, tolerance);
            bool fullyInside = bounds.Left >= ownerBounds.Left - tol
                && bounds.Right <= ownerBounds.Right + tol
                && bounds.Top >= ownerBounds.Top - tol
                && bounds.Bottom <= ownerBounds.Bottom + tol;
            if (!fullyInside)
            {
                return true;
            }

            double longSide = Math.Max(ownerBounds.Width, ownerBounds.Height);
            double shortSide = Math.Min(ownerBounds.Width, ownerBounds.Height);
            double boundsLong = Math.Max(bounds.Width, bounds.Height);
            double boundsShort = Math.Min(bounds.Width, bounds.Height);
            // A strip along a side has a long extent of at least 55% of the rectangle's long side
            // and a short extent of at most max(2·tol, 12% of its short side). Example: a 200×100
            // rectangle with tol 6 catches paths at least 110 long and at most 12 thick.
            if (longSide > 0 && shortSide > 0 && boundsLong >= longSide * 0.55 && boundsShort <= Math.Max(tol * 2.0, shortSide * 0.12))
            {
                bool nearTopOrBottom = Math.Abs(bounds.Top - ownerBounds.Top) <= tol || Math.Abs(bounds.Bottom - ownerBounds.Bottom) <= tol;
                bool nearLeftOrRight = Math.Abs(bounds.Left - ownerBounds.Left) <= tol || Math.Abs(bounds.Right - ownerBounds.Right) <= tol;
                // Any bounding edge within tol of the matching rectangle edge is enough; the
                // strip's orientation is not matched against which side it touches.
                if (nearTopOrBottom || nearLeftOrRight)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when a single segment of a rectangular owner should be skipped: it has no
        /// length, an endpoint lies outside the rectangle plus tolerance, or it is horizontal or
        /// vertical and runs along a side. Diagonal segments fully inside are kept.
        /// </summary>
        private static bool ShouldDiscardRectangleInternalSegment982(
            Rect ownerBounds,
            Point a,
            Point b,
            double tolerance)
        {
            if (ownerBounds.IsEmpty)
            {
                return false;
            }

            double tol = Math.Max(1.0, tolerance);
            double len = Distance(a, b);
            if (len <= 1e-6)
            {
                return true;
            }

            bool aInside = PointInsideRectWithTolerance982(a, ownerBounds, tol);
            bool bInside = PointInsideRectWithTolerance982(b, ownerBounds, tol);
            if (!aInside || !bInside)
            {
                return true;
            }

            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            // A segment shorter than tol in both directions counts as both horizontal and
            // vertical, so both branches below are checked.
            bool horizontal = Math.Abs(dy) <= tol;
            bool vertical = Math.Abs(dx) <= tol;
            if (!horizontal && !vertical)
            {
                return false;
            }

            if (horizontal)
            {
                double y = (a.Y + b.Y) / 2.0;
                double x0 = Math.Min(a.X, b.X);
                double x1 = Math.Max(a.X, b.X);
                // Overlap is the part of the segment's span that falls within the rectangle's
                // width.
                double overlap = Math.Max(0.0, Math.Min(x1, ownerBounds.Right) - Math.Max(x0, ownerBounds.Left));
                double ownerLen = Math.Max(0.001, ownerBounds.Width);
                // Two bands apply. Within tol of the top or bottom, 18% of the width is enough;
                // within 1.5·tol, 45% is needed. Example: width 200 and tol 6, a segment 8 below
                // the top and 100 long misses the first band (8 > 6) but hits the second (8 ≤ 9
                // and 100 ≥ 90).
                if ((Math.Abs(y - ownerBounds.Top) <= tol || Math.Abs(y - ownerBounds.Bottom) <= tol)
                    && overlap >= ownerLen * 0.18)
                {
                    return true;
                }

                double distY = Math.Min(Math.Abs(y - ownerBounds.Top), Math.Abs(y - ownerBounds.Bottom));
                if (distY <= tol * 1.5 && overlap >= ownerLen * 0.45)
                {
                    return true;
                }
            }

            if (vertical)
            {
                double x = (a.X + b.X) / 2.0;
                double y0 = Math.Min(a.Y, b.Y);
                double y1 = Math.Max(a.Y, b.Y);
                double overlap = Math.Max(0.0, Math.Min(y1, ownerBounds.Bottom) - Math.Max(y0, ownerBounds.Top));
                // The same two bands as the horizontal case, measured against the left and right
                // sides and the rectangle's height.
                double ownerLen = Math.Max(0.001, ownerBounds.Height);
                if ((Math.Abs(x - ownerBounds.Left) <= tol || Math.Abs(x - ownerBounds.Right) <= tol)
                    && overlap >= ownerLen * 0.18)
                {
                    return true;
                }

                double distX = Math.Min(Math.Abs(x - ownerBounds.Left), Math.Abs(x - ownerBounds.Right));
                if (distX <= tol * 1.5 && overlap >= ownerLen * 0.45)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Inclusive bounds test with the rectangle grown by the tolerance; a negative tolerance is
        /// treated as 0 and an empty rectangle contains nothing.
        /// </summary>
        private static bool PointInsideRectWithTolerance982(Point p, Rect r, double tolerance)
        {
            if (r.IsEmpty)
            {
                return false;
            }
            double tol = Math.Max(0.0, tolerance);
            return p.X >= r.Left - tol && p.X <= r.Right + tol && p.Y >= r.Top - tol && p.Y <= r.Bottom + tol;
        }

        /// <summary>
        /// Returns true when a segment already lies along piece outlines. For near-horizontal or
        /// near-vertical segments, the matching edges of every piece are clipped to the segment's
        /// span and their combined coverage must reach 82%. In every other case, including
        /// axis-aligned segments that fall short, it falls back to testing whether both endpoints
        /// lie near one contour edge. An empty document returns false before the zero-length check.
        /// </summary>
        private static bool SegmentCoveredByAnyPieceContourUnion977(IsoDocument doc, Point a, Point b, double tolerance)
        {
            if (doc == null || doc.Pieces == null || doc.Pieces.Count == 0)
            {
                return false;
            }

            if (Distance(a, b) <= 1e-6)
            {
                return true;
            }

            double tol = Math.Max(0.5, tolerance);
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;

            if (Math.Abs(dy) <= tol)
            {
                double y = (a.Y + b.Y) / 2.0;
                double x0 = Math.Min(a.X, b.X);
                double x1 = Math.Max(a.X, b.X);
                List<Interval964> intervals = new List<Interval964>();
                foreach (IsoPiece q in doc.Pieces)
                {
                    AddHorizontalContourCoverage977(q, y, x0, x1, tol, intervals);
                }

                // CoveredLengthFromIntervals975 receives 2·tol as its last argument. Example: for
                // a segment from x=0 to x=100, a measured coverage of 82 or more counts as
                // covered.
                double covered = CoveredLengthFromIntervals975(intervals, x0, x1, tol * 2.0);
                if (covered >= (x1 - x0) * 0.82)
                {
                    return true;
                }
            }
            else if (Math.Abs(dx) <= tol)
            {
                double x = (a.X + b.X) / 2.0;
                double y0 = Math.Min(a.Y, b.Y);
                double y1 = Math.Max(a.Y, b.Y);
                List<Interval964> intervals = new List<Interval964>();
                foreach (IsoPiece q in doc.Pieces)
                {
                    AddVerticalContourCoverage977(q, x, y0, y1, tol, intervals);
                }

                double covered = CoveredLengthFromIntervals975(intervals, y0, y1, tol * 2.0);
                if (covered >= (y1 - y0) * 0.82)
                {
                    return true;
                }
            }

            // Pieces are compared one at a time here, so a diagonal segment is covered only if a
            // single edge runs along it.
            return SegmentLiesOnAnyPieceContour976(doc, a, b, tol);
        }

        /// <summary>
        /// Adds the portion of each near-horizontal contour edge of one piece whose mean y is
        /// within tolerance of y, clipped to [x0, x1]. The modulo includes the closing edge, and a
        /// clip of zero or negative width is not added.
        /// </summary>
        private static void AddHorizontalContourCoverage977(IsoPiece piece, double y, double x0, double x1, double tolerance, List<Interval964> intervals)
        {
            if (piece == null || piece.Contour == null || piece.Contour.Count < 2 || intervals == null)
            {
                return;
            }

            for (int i = 0; i < piece.Contour.Count; i++)
            {
                IsoPoint p0 = piece.Contour[i];
                IsoPoint p1 = piece.Contour[(i + 1) % piece.Contour.Count];
                Point a = new Point(p0.X, p0.Y);
                Point b = new Point(p1.X, p1.Y);
                double dy = b.Y - a.Y;
                if (Distance(a, b) <= 1e-6 || Math.Abs(dy) > tolerance || Math.Abs((a.Y + b.Y) / 2.0 - y) > tolerance)
                {
                    continue;
                }

                double left = Math.Max(x0, Math.Min(a.X, b.X));
                double right = Math.Min(x1, Math.Max(a.X, b.X));
                if (right > left)
                {
                    intervals.Add(new Interval964(left, right));
                }
            }
        }

        /// <summary>
        /// Vertical counterpart of the horizontal coverage collector: it collects near-vertical
        /// edges whose mean x is within tolerance of x, clipped to [y0, y1].
        /// </summary>
        private static void AddVerticalContourCoverage977(IsoPiece piece, double x, double y0, double y1, double tolerance, List<Interval964> intervals)
        {
            if (piece == null || piece.Contour == null || piece.Contour.Count < 2 || intervals == null)
            {
                return;
            }

            for (int i = 0; i < piece.Contour.Count; i++)
            {
                IsoPoint p0 = piece.Contour[i];
                IsoPoint p1 = piece.Contour[(i + 1) % piece.Contour.Count];
                Point a = new Point(p0.X, p0.Y);
                Point b = new Point(p1.X, p1.Y);
                double dx = b.X - a.X;
                if (Distance(a, b) <= 1e-6 || Math.Abs(dx) > tolerance || Math.Abs((a.X + b.X) / 2.0 - x) > tolerance)
                {
                    continue;
                }

                double top = Math.Max(y0, Math.Min(a.Y, b.Y));
                double bottom = Math.Min(y1, Math.Max(a.Y, b.Y));
                if (bottom > top)
                {
                    intervals.Add(new Interval964(top, bottom));
                }
            }
        }

        /// <summary>
        /// Removes axis-aligned rectangle pieces that act as containers for other pieces. It walks
        /// backwards so that RemoveAt does not shift pieces not yet visited. A removed container no
        /// longer counts as a contained piece when earlier rectangles are tested.
        /// </summary>
        private static void PruneRectangularContainerPieces977(IsoDocument doc, HpglExperimentalDocumentBuildResult result)
        {
            if (doc == null || doc.Pieces == null || doc.Pieces.Count < 2)
            {
                return;
            }

            int removed = 0;
            for (int i = doc.Pieces.Count - 1; i >= 0; i--)
            {
                if (!IsPieceAxisAlignedRectangle977(doc.Pieces[i], 4.0, out Rect outer))
                {
                    continue;
                }

                double outerArea = Math.Max(1.0, outer.Width * outer.Height);
                int containedOrLargeCount = 0;
                double containedArea = 0.0;
                for (int j = 0; j < doc.Pieces.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }
                    // Pieces whose area is 92% or more of the rectangle's are treated as rivals in
                    // size, not contents, so a duplicate outline does not make the rectangle a
                    // container.
                    Rect inner = GetPieceBounds977(doc.Pieces[j]);
                    if (inner.IsEmpty || inner.Width <= 0 || inner.Height <= 0)
                    {
                        continue;
                    }

                    double innerArea = inner.Width * inner.Height;
                    if (innerArea >= outerArea * 0.92)
                    {
                        continue;
                    }

                    Point center = new Point(inner.Left + inner.Width / 2.0, inner.Top + inner.Height / 2.0);
                    // A piece counts as contained if its center or its whole bounds lie within the
                    // rectangle expanded by 4.
                    bool centerContained = center.X >= outer.Left - 4.0 && center.X <= outer.Right + 4.0 && center.Y >= outer.Top - 4.0 && center.Y <= outer.Bottom + 4.0;
                    bool boundsContained = inner.Left >= outer.Left - 4.0 && inner.Right <= outer.Right + 4.0 && inner.Top >= outer.Top - 4.0 && inner.Bottom <= outer.Bottom + 4.0;
                    if (centerContained || boundsContained)
                    {
                        containedOrLargeCount++;
                        containedArea += Math.Max(0.0, Math.Min(innerArea, outerArea));
                    }
                }

                if (containedOrLargeCount >= 2)
                {
                    // A rectangular HPGL container is useful only when it is clearly an
                    // outer frame/workspace. It must not absorb the real panel geometry
                    // merely because somebody drew a large rectangle around all panels.
                    double coverageRatio = containedArea / outerArea;
                    // Removal needs three contained pieces, or two that cover at least 18% of the
                    // rectangle's area. Example: a 1000×500 rectangle (500000) with two 300×200
                    // pieces gives 120000/500000 = 0.24, so it is removed; two 100×100 pieces give
                    // 0.04, so it stays.
                    if (containedOrLargeCount >= 3 || coverageRatio >= 0.18)
                    {
                        doc.Pieces.RemoveAt(i);
                        removed++;
                    }
                }
            }

            // After pruning, PieceCount is refreshed and a note is added to the validation text.
            // An empty value or the no-action value is replaced with an ok-prefixed note; any
            // other value gets the note appended after a comma.
            if (removed > 0 && result != null)
            {
                result.PieceCount = doc.Pieces.Count;
                string note = "prune977=contenitori:" + removed.ToString(CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation) || result.FrameEdgeRectangleValidation == "nessuna-azione")
                {
                    result.FrameEdgeRectangleValidation = "ok-" + note;
                }
                else
                {
                    result.FrameEdgeRectangleValidation += "," + note;
                }
            }
        }

        /// <summary>
        /// Treats a piece as an axis-aligned rectangle when its contour has 4 to 8 points and every
        /// non-null point lies within tol of a side of its own bounding box. Example: an L shape
        /// fails because its inner corner is far from every side. bounds is set even when the
        /// result is false.
        /// </summary>
        private static bool IsPieceAxisAlignedRectangle977(IsoPiece piece, double tolerance, out Rect bounds)
        {
            bounds = GetPieceBounds977(piece);
            if (piece == null || piece.Contour == null || piece.Contour.Count < 4 || bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return false;
            }
            // More than eight points is taken as a real outline rather than a rectangle drawn with
            // a few extra vertices.
            if (piece.Contour.Count > 8)
            {
                return false;
            }

            double tol = Math.Max(1.0, tolerance);
            foreach (IsoPoint p in piece.Contour)
            {
                if (p == null)
                {
                    continue;
                }
                bool vertex = Math.Abs(p.X - bounds.Left) <= tol || Math.Abs(p.X - bounds.Right) <= tol;
                bool horizontal = Math.Abs(p.Y - bounds.Top) <= tol || Math.Abs(p.Y - bounds.Bottom) <= tol;
                if (!vertex && !horizontal)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Bounding box of a piece's contour; empty for a null piece or an empty contour.
        /// </summary>
        private static Rect GetPieceBounds977(IsoPiece piece)
        {
            if (piece == null || piece.Contour == null || piece.Contour.Count == 0)
            {
                return Rect.Empty;
            }
            return GetBounds(piece.Contour.Select(p => new Point(p.X, p.Y)).ToList());
        }

        /// <summary>
        /// True when both endpoints lie within tol of the same contour edge, with the closing edge
        /// included and zero-length edges skipped. Distance to a straight segment grows evenly
        /// along a line, so two near endpoints mean the whole segment stays within tol of that
        /// edge.
        /// </summary>
        private static bool SegmentLiesOnOwnerContour973(IsoPiece owner, Point a, Point b, double tolerance)
        {
            if (owner == null || owner.Contour == null || owner.Contour.Count < 2)
            {
                return false;
            }

            double tol = Math.Max(0.0, tolerance);
            for (int i = 0; i < owner.Contour.Count; i++)
            {
                IsoPoint s = owner.Contour[i];
                IsoPoint d = owner.Contour[(i + 1) % owner.Contour.Count];
                Point p1 = new Point(s.X, s.Y);
                Point p2 = new Point(d.X, d.Y);
                if (Distance(p1, p2) <= 1e-6)
                {
                    continue;
                }

                if (DistancePointToSegment973(a, p1, p2) <= tol && DistancePointToSegment973(b, p1, p2) <= tol)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the single-contour test to each piece in turn and stops at the first match; null
        /// pieces and contours with fewer than two points are skipped.
        /// </summary>
        private static bool SegmentLiesOnAnyPieceContour976(IsoDocument doc, Point a, Point b, double tolerance)
        {
            if (doc == null || doc.Pieces == null || doc.Pieces.Count == 0)
            {
                return false;
            }

            foreach (IsoPiece q in doc.Pieces)
            {
                if (q == null || q.Contour == null || q.Contour.Count < 2)
                {
                    continue;
                }
                if (SegmentLiesOnOwnerContour973(q, a, b, tolerance))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Distance from p to segment ab, found by clamping the projection onto ab to its ends.
        /// Example: p=(5,4), a=(0,0), b=(10,0) gives t=0.5, projection (5,0) and distance 4.
        /// Degenerate segments measure to a.
        /// </summary>
        private static double DistancePointToSegment973(Point p, Point a, Point b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 <= 1e-9)
            {
                return Distance(p, a);
            }
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            if (t < 0)
            {
                t = 0;
            }
            else if (t > 1)
            {
                t = 1;
            }
            Point proj = new Point(a.X + t * dx, a.Y + t * dy);
            return Distance(p, proj);
        }
    }
}
