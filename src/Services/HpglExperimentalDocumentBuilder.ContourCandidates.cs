/*
 * Sorts raw plotted paths into pattern-piece contours and side categories, then builds pieces and
 * attaches labels for the HPGL import builder. The side categories are technical details,
 * descriptor containers, inset seams and nested boxes. Most predicates compare a candidate's
 * bounding box, polygon area, point count and the raw paths lying inside it against fixed
 * thresholds and the import options. Other helpers turn accepted contours into IsoPiece objects
 * and remove frame reference pieces. Native HPGL labels go to the smallest piece whose contour
 * contains each label position. The only shared state is the document and build result passed in,
 * which several methods update with counters and status strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed partial class HpglExperimentalDocumentBuilder
{
    /// <summary>
    /// Takes pen, role, circle flag and line type from the source but the points from the separate
    /// argument, so a caller can give a changed point sequence the source's attributes; the
    /// source's own points are not copied.
    /// </summary>
    private static HpglExperimentalRawPath ClonePath949(
        HpglExperimentalRawPath source,
        IReadOnlyList<Point> points)
    {
        var clone = new HpglExperimentalRawPath
        {
            Pen = source.Pen,
            Role = source.Role,
            IsGeneratedFromCircle = source.IsGeneratedFromCircle,
            LineType1016M = source.LineType1016M
        };

        foreach (var point in points)
            clone.Points.Add(point);

        return clone;
    }

    /// <summary>
    /// A null chain adds nothing; otherwise the chain counts as closed or open. A closed chain
    /// whose absolute area is below the minimum piece area (a negative option counts as 0) also
    /// counts as degenerate, so the degenerate count is a subset of the closed count.
    /// </summary>
    private static void AddChainMetrics949(
        HpglExperimentalRawPath? chain,
        double closeTolerance,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        if (chain == null)
            return;

        if (chain.IsClosed(closeTolerance))
        {
            result.ClosedChainCount++;

            // With MinimumPieceAreaMm2 = 50, a closed chain of area 30 increments both
            // ClosedChainCount and DegenerateClosedChainCount; with area 80 only ClosedChainCount.
            if (Math.Abs(SignedArea(chain.Points)) < Math.Max(0, options.MinimumPieceAreaMm2))
                result.DegenerateClosedChainCount++;
        }
        else
        {
            result.OpenChainCount++;
        }
    }

    /// <summary>
    /// Returns true only when all of these hold: the parse shows the profile markers (both IP and
    /// SC among unsupported commands, or one of the two source/status strings), there are no native
    /// labels, any detected frame fits the size and aspect window, and there are at least 100
    /// paths.
    /// </summary>
    private static bool IsLikelyAlgotexProfile1024(
        HpglExperimentalParseResult parse,
        HpglExperimentalDocumentBuildResult result,
        IReadOnlyList<HpglExperimentalRawPath> paths,
        HpglExperimentalImportOptions options)
    {
        if (parse == null)
            return false;

        if (result == null)
            return false;

        var hasProfileCommands =
            parse.UnsupportedCommands.Contains("IP") &&
            parse.UnsupportedCommands.Contains("SC");

        var profileSource =
            string.Equals(
                parse.ScaleSource,
                "profile-algotex1024",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                parse.HeaderMetadataStatus,
                "valid-algotex-profile1024",
                StringComparison.OrdinalIgnoreCase);

        if (!hasProfileCommands && !profileSource)
            return false;

        // Nei file descrittore AAMA/HPGL standard le etichette reali provengono già da LB.
        // Non attivare il fallback AAMA istituzionale se esistono etichette native.
        if (parse.Labels != null && parse.Labels.Count > 0)
            return false;

        // Prefers the normalized frame bounds and falls back to the raw ones when those are empty;
        // with no detected frame the rectangle stays empty and every size test below is skipped.
        var frame = result.OuterFrameDetected ? result.OuterFrameNormalizedBounds : Rect.Empty;

        if (frame.IsEmpty && result.OuterFrameDetected)
            frame = result.OuterFrameBounds;

        if (!frame.IsEmpty)
        {
            var width = Math.Abs(frame.Width);
            var height = Math.Abs(frame.Height);

            // Example: a 3000 x 1000 frame passes this window and the next one (aspect 3.0 ≥ 2.05,
            // height within 650..1800); a 2000 x 1000 frame passes here but fails below because
            // its width is under 2500.
            if (width < 1500 || width > 8000 || height < 500 || height > 2200)
                return false;

            var aspect = Math.Max(width, height) / Math.Max(1.0, Math.Min(width, height));

            if (!(width >= 2500 && height >= 650 && height <= 1800 && aspect >= 2.05))
                return false;
        }

        // A null path list is not rejected here; only a known count below 100 rejects.
        if (paths != null && paths.Count < 100)
            return false;

        return true;
    }

    /// <summary>
    /// Accepts a rectangle-like candidate that is at least 5:1 elongated, has a long side ≥ 250 and
    /// a short side ≥ 15, and contains at least two smaller candidates and at least 12 other raw
    /// paths. The out counts hold what was counted before the method returned, so they stay 0 on
    /// the early exits.
    /// </summary>
    private static bool IsLikelyNarrowDescriptorContainer1026(
        PathInfo candidate,
        IList<PathInfo> allCandidates,
        IList<HpglExperimentalRawPath> allPaths,
        out int childCandidateCount,
        out int innerPathCount)
    {
        childCandidateCount = 0;
        innerPathCount = 0;

        if (candidate == null || candidate.Bounds.IsEmpty || candidate.Path == null || candidate.Path.Points.Count < 4)
            return false;

        if (!IsRectangleLike1007(candidate.Path.Points))
            return false;

        var width = Math.Abs(candidate.Bounds.Width);
        var height = Math.Abs(candidate.Bounds.Height);

        if (width <= 0.001 || height <= 0.001)
            return false;

        var large = Math.Max(width, height);
        var small = Math.Min(width, height);

        // Contenitore descrittore tipico:
        // molto allungato, contiene più candidati e molti tracciati.
        if (large / Math.Max(0.000001, small) < 5.0)
            return false;

        if (large < 250 || small < 15)
            return false;

        var rect = candidate.Bounds;
        // Growing the bounds by 1 on every side lets shapes that touch the container's border
        // still count as inside.
        rect.Inflate(1.0, 1.0);

        var area = Math.Abs(candidate.Area);

        // A child needs both its centre and its whole bounds inside the grown rectangle;
        // candidates sharing the container's Path object are skipped.
        foreach (var other in allCandidates)
        {
            if (other == null || ReferenceEquals(other.Path, candidate.Path))
                continue;

            if (other.Bounds.IsEmpty)
                continue;

            var center = new Point(
                other.Bounds.Left + other.Bounds.Width / 2.0,
                other.Bounds.Top + other.Bounds.Height / 2.0);

            if (!rect.Contains(center))
                continue;

            if (!IsRectInside1026(other.Bounds, rect))
                continue;

            var otherArea = Math.Abs(other.Area);

            // A shape with at least 85% of the container's area is not counted, so a near-copy of
            // the container is not treated as its child; when the container area is 0 this test is
            // skipped.
            if (area > 0.0 && otherArea >= area * 0.85)
                continue;

            childCandidateCount++;
        }

        if (childCandidateCount < 2)
            return false;

        // The raw-path test is looser than the child test (centre or bounds inside), and it also
        // counts the paths behind the child candidates.
        foreach (var path in allPaths)
        {
            if (path == null || ReferenceEquals(path, candidate.Path))
                continue;

            if (path.Points == null || path.Points.Count == 0)
                continue;

            var bounds = GetBounds(path.Points);

            if (bounds.IsEmpty)
                continue;

            var center = new Point(
                bounds.Left + bounds.Width / 2.0,
                bounds.Top + bounds.Height / 2.0);

            if (rect.Contains(center) || IsRectInside1026(bounds, rect))
                innerPathCount++;
        }

        // Example: 3 children and 11 inner paths give false; 3 children and 12 inner paths give
        // true.
        return innerPathCount >= 12;
    }

    /// <summary>
    /// Edges are inclusive, so equal rectangles count as inside; an empty rectangle on either side
    /// gives false.
    /// </summary>
    private static bool IsRectInside1026(Rect inner, Rect outer)
    {
        if (inner.IsEmpty || outer.IsEmpty)
            return false;

        return inner.Left >= outer.Left &&
               inner.Right <= outer.Right &&
               inner.Top >= outer.Top &&
               inner.Bottom <= outer.Bottom;
    }

    /// <summary>
    /// A closed candidate counts as a small technical detail when it matches any of four size
    /// classes. The close tolerance is at least 0.001 even when options is null.
    /// </summary>
    private static bool IsLikelyAlgotexTechnicalClosedContour1024(PathInfo candidate, IReadOnlyList<HpglExperimentalRawPath> allPaths, HpglExperimentalImportOptions options)
    {
        if (candidate == null)
            return false;

        if (candidate.Path == null || candidate.Bounds.IsEmpty || candidate.Path.Points == null)
            return false;

        var tolerance = Math.Max(0.001, options?.CloseToleranceMm ?? 0.0);

        if (!candidate.Path.IsClosed(tolerance))
            return false;

        var bounds = candidate.Bounds;
        var width = Math.Abs(bounds.Width);
        var height = Math.Abs(bounds.Height);

        if (width <= 0.0 || height <= 0.0)
            return false;

        var large = Math.Max(width, height);
        var small = Math.Min(width, height);
        var boundsArea = width * height;

        var pointCount = candidate.Path.Points.Count;

        // Dettagli tecnici Algotex piccoli.
        // Vengono marcati come technical closed contour, non come pezzo rilevato.
        var explosionBadge = large <= 35 && small <= 25 && boundsArea <= 900 && pointCount <= 40;

        // Dettaglio più grande o meno regolare, ma ancora clearly technical detail.
        var explosionDetail = large <= 70 && small <= 45 && boundsArea <= 2600 && pointCount <= 40;

        // Linee/tracciati sottili.
        var thinTechnicalStroke = small <= 7 && large <= 90 && pointCount <= 30;

        // Rettangolo chiuso tecnico senza geometria sostanziale al suo interno.
        var technicalRectangle =
            IsRectangleLike1007(candidate.Path.Points) &&
            large <= 95 &&
            small <= 60 &&
            boundsArea <= 4500 &&
            !HasSubstantialGeometryInsideAlgotex1024(candidate, allPaths);

        return explosionBadge || explosionDetail || thinTechnicalStroke || technicalRectangle;
    }

    /// <summary>
    /// Looks for other raw paths of at least 2 points whose bounds lie within the candidate's
    /// bounds plus 1 and whose bounds centre falls inside the candidate polygon. It returns true as
    /// soon as two such paths of length ≥ 3 are found or their combined length reaches 25.
    /// </summary>
    private static bool HasSubstantialGeometryInsideAlgotex1024(PathInfo candidate, IReadOnlyList<HpglExperimentalRawPath> allPaths)
    {
        if (candidate == null || candidate.Path == null || candidate.Bounds.IsEmpty || allPaths == null)
            return false;

        var bounds = candidate.Bounds;
        var innerCount = 0;
        var innerLength = 0.0;

        foreach (var path in allPaths)
        {
            if (path == null || ReferenceEquals(path, candidate.Path))
                continue;

            if (path.Points == null || path.Points.Count < 2)
                continue;

            var other = GetBounds(path.Points);

            if (other.IsEmpty)
                continue;

            if (other.Left < bounds.Left - 1.0 || other.Right > bounds.Right + 1.0)
                continue;

            if (other.Top < bounds.Top - 1.0 || other.Bottom > bounds.Bottom + 1.0)
                continue;

            var center = new Point(other.Left + other.Width / 2.0, other.Top + other.Height / 2.0);

            if (!PointInPolygon(center, candidate.Path.Points))
                continue;

            var length = PathLength(path.Points);

            // Paths shorter than 3 are ignored entirely. Examples: one path of length 30 gives
            // true through length, two paths of length 4 give true through count, and a single
            // path of length 20 gives false.
            if (length >= 3.0)
            {
                innerCount++;
                innerLength += length;

                if (innerCount >= 2 || innerLength >= 25.0)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tallies non-contour paths of at least 2 points into three probe counters, taking the first
    /// match in order: grainline, notch, text or fiducial. Only those three fields of result are
    /// written; a null argument leaves them untouched.
    /// </summary>
    private static void ProbeAlgotexInternalSignals1024(IsoDocument doc, IReadOnlyList<HpglExperimentalRawPath> paths, HashSet<HpglExperimentalRawPath> contourSet, HpglExperimentalImportOptions options, HpglExperimentalDocumentBuildResult result)
    {
        if (doc == null || paths == null || contourSet == null || result == null)
            return;

        var grainline = 0;
        var notch = 0;
        var textOrFiducial = 0;
        // Floored at 1 so the notch limit below is never tiny or negative.
        var maxNotch = Math.Max(1.0, GetMaxNotchLength954(options));

        foreach (var path in paths)
        {
            if (path == null || contourSet.Contains(path) || path.Points == null || path.Points.Count < 2)
                continue;

            var bounds = GetBounds(path.Points);

            if (bounds.IsEmpty)
                continue;

            var length = PathLength(path.Points);
            var large = Math.Max(Math.Abs(bounds.Width), Math.Abs(bounds.Height));
            var small = Math.Min(Math.Abs(bounds.Width), Math.Abs(bounds.Height));
            var straight = IsNearlyStraightPath1024(path.Points, 1.0);
            var owner = FindOwnerPiece(doc, path);

            // Example: a straight owned path of length 200 with a 200 x 2 bounding box is a
            // grainline. A straight owned path of length 30 in a 30 x 1 box also matches here
            // before the notch test.
            if (owner != null && straight && length >= 25 && length <= 450 && large >= 25 && small <= 8)
            {
                grainline++;
                continue;
            }

            // If GetMaxNotchLength954 gives 20, the upper bound is max(12, 25) = 25, so a straight
            // owned path of length 5 counts as a notch.
            if (owner != null && straight && length >= 0.5 && length <= Math.Max(12, maxNotch * 1.25))
            {
                notch++;
                continue;
            }

            // Paths with no owner or that are not straight reach this test; they count only when
            // their bounds fit within 35 x 25.
            if (large <= 35 && small <= 25)
                textOrFiducial++;
        }

        result.AlgotexGrainlineProbe1024 = grainline;
        result.AlgotexNotchProbe1024 = notch;
        result.AlgotexVectorTextProbe1024 = textOrFiducial;
    }

    /// <summary>
    /// Measures every interior point against the segment between the first and last point and
    /// accepts when the largest distance is within max(0.05, tolerance). A two-point path has no
    /// interior points and is straight. Coinciding endpoints, as in a closed loop, give false.
    /// </summary>
    private static bool IsNearlyStraightPath1024(IReadOnlyList<Point> points, double tolerance)
    {
        if (points == null || points.Count < 2)
            return false;

        var a = points[0];
        var b = points[points.Count - 1];

        if (Distance(a, b) <= 0.000001)
            return false;

        var maxDeviation = 0.0;

        for (var i = 1; i < points.Count - 1; i++)
        {
            var deviation = DistancePointToSegment(points[i], a, b);

            if (deviation > maxDeviation)
                maxDeviation = deviation;
        }

        return maxDeviation <= Math.Max(0.05, tolerance);
    }

    /// <summary>
    /// Replaces the caller's list through ref with a new filtered list and records the minimum,
    /// before, after and filtered counts in result. When the minimum is 0 or less, or the list is
    /// null or empty, the list is left unchanged and after equals before.
    /// </summary>
    private static void ApplyMinimumContourPointsFilter961(
        ref List<PathInfo> contourCandidates,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        var minPoints = Math.Max(0, options?.MinimumContourPoints ?? 0);
        result.ContourMinimumPoints = minPoints;
        result.ContourCandidateBeforePointFilterCount = contourCandidates?.Count ?? 0;

        if (contourCandidates == null || contourCandidates.Count == 0 || minPoints <= 0)
        {
            result.ContourCandidateAfterPointFilterCount = result.ContourCandidateBeforePointFilterCount;
            result.ContourPointFilteredCount = 0;
            return;
        }

        var before = contourCandidates.Count;
        // Null candidates and candidates without a path are also dropped and counted as filtered.
        // Example: 10 candidates with a minimum of 8, three of them with fewer points, give
        // filtered 3 and after 7.
        contourCandidates = contourCandidates
            .Where(x => x != null &&
                        x.Path != null &&
                        x.Path.Points.Count >= minPoints)
            .ToList();

        result.ContourPointFilteredCount = Math.Max(0, before - contourCandidates.Count);
        result.ContourCandidateAfterPointFilterCount = contourCandidates.Count;
    }

    /// <summary>
    /// Point count and closure are checked first. With pen mapping on, the role alone decides and
    /// the area and hole checks are skipped. Otherwise the shape needs closed-contour recognition
    /// or the Contour role, enough area, and, when holes are recognized, a larger side above the
    /// maximum hole diameter.
    /// </summary>
    private static bool IsContourCandidate(PathInfo info, HpglExperimentalImportOptions options)
    {
        if (info.Path.Points.Count < 3)
            return false;

        if (!info.Path.IsClosed(options.CloseToleranceMm))
            return false;

        if (options.UsePenMapping)
            return info.Path.Role == HpglExperimentalPathRole.Contour;

        if (!options.RecognizeClosedContours && info.Path.Role != HpglExperimentalPathRole.Contour)
            return false;

        if (Math.Abs(info.Area) < Math.Max(0, options.MinimumPieceAreaMm2))
            return false;

        if (!info.Bounds.IsEmpty && options.RecognizeHoles)
        {
            var diameter = Math.Max(info.Bounds.Width, info.Bounds.Height);

            // Example: with MaximumHoleDiameterMm = 10, an 8 x 6 closed shape is treated as a hole
            // and rejected; a value of 0 turns this test off.
            if (options.MaximumHoleDiameterMm > 0 && diameter <= options.MaximumHoleDiameterMm)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Accepts a child that sits inside its parent (each side may overhang by up to 1.5) and covers
    /// at least 55% of the parent's width and height. Its area must be 40% to 98.5% of the
    /// parent's, its largest inset small enough, and it must be inset by more than 0.75 on at least
    /// two sides.
    /// </summary>
    private static bool IsLikelyNestedInsetSeam1017(PathInfo child, PathInfo parent)
    {
        if (child == null || parent == null)
            return false;

        if (child.Bounds.IsEmpty || parent.Bounds.IsEmpty)
            return false;

        var c = child.Bounds;
        var p = parent.Bounds;

        if (c.Width <= 0 || c.Height <= 0 || p.Width <= 0 || p.Height <= 0)
            return false;

        var insetLeft = c.Left - p.Left;
        var insetRight = p.Right - c.Right;
        var insetTop = c.Top - p.Top;
        var insetBottom = p.Bottom - c.Bottom;

        if (insetLeft < -1.5 || insetRight < -1.5 || insetTop < -1.5 || insetBottom < -1.5)
            return false;

        var widthRatio = c.Width / p.Width;
        var heightRatio = c.Height / p.Height;
        var parentArea = Math.Abs(parent.Area);
        var childArea = Math.Abs(child.Area);
        // A parent area near zero gives a ratio of 0, which then fails the 0.40 lower bound.
        var areaRatio = parentArea > 0.000001 ? childArea / parentArea : 0;

        if (widthRatio < 0.55 || heightRatio < 0.55 || areaRatio < 0.40 || areaRatio > 0.985)
            return false;

        var maxInset = Math.Max(Math.Max(insetLeft, insetRight), Math.Max(insetTop, insetBottom));
        var smallParentDim = Math.Min(p.Width, p.Height);
        // The allowed inset is 22% of the parent's short side, clamped to 8..40: a 100 x 200
        // parent allows 22, a 20 x 30 parent allows 8, and a 300 x 400 parent allows 40.
        var maxAllowedInset = Math.Min(40.0, Math.Max(8.0, smallParentDim * 0.22));

        if (maxInset > maxAllowedInset)
            return false;

        // Requiring two inset sides rejects a child that shares three edges with its parent and
        // only pulls in on one side.
        var sides = 0;
        if (insetLeft > 0.75) sides++;
        if (insetRight > 0.75) sides++;
        if (insetTop > 0.75) sides++;
        if (insetBottom > 0.75) sides++;

        if (sides < 2)
            return false;

        return true;
    }

    /// <summary>
    /// The candidate box must be at most 320 x 120 with area ≤ 26000. It returns true at the first
    /// rectangle-like raw path of at least 4 points that lies within the box plus 0.75, has its
    /// centre in the candidate polygon and matches the size ratios.
    /// </summary>
    private static bool IsLikelyNestedTechnicalBox1017A(PathInfo candidate, IReadOnlyList<HpglExperimentalRawPath> allPaths)
    {
        if (candidate == null || candidate.Path == null || candidate.Bounds.IsEmpty || allPaths == null)
            return false;

        var box = candidate.Bounds;
        if (box.Width <= 0 || box.Height <= 0)
            return false;

        var large = Math.Max(box.Width, box.Height);
        var small = Math.Min(box.Width, box.Height);
        var boxArea = box.Width * box.Height;

        if (large > 320 || small > 120 || boxArea > 26000)
            return false;

        foreach (var path in allPaths)
        {
            if (path == null || ReferenceEquals(path, candidate.Path))
                continue;

            if (path.Points == null || path.Points.Count < 4)
                continue;

            var other = GetBounds(path.Points);
            if (other.IsEmpty || other.Width <= 0 || other.Height <= 0)
                continue;

            if (other.Left < box.Left - 0.75 ||
                other.Right > box.Right + 0.75 ||
                other.Top < box.Top - 0.75 ||
                other.Bottom > box.Bottom + 0.75)
            {
                continue;
            }

            var center = new Point(
                other.Left + other.Width / 2.0,
                other.Top + other.Height / 2.0);

            if (!PointInPolygon(center, candidate.Path.Points))
                continue;

            if (!IsRectangleLike1007(path.Points))
                continue;

            var otherArea = other.Width * other.Height;
            var areaRatio = otherArea / Math.Max(0.000001, boxArea);
            var widthRatio = other.Width / box.Width;
            var heightRatio = other.Height / box.Height;

            // Example: for a 100 x 50 box (area 5000), an inner 80 x 40 rectangle gives an area
            // ratio of 0.64 and width and height ratios of 0.8, so the method returns true.
            if (areaRatio < 0.35 || areaRatio > 0.92)
                continue;

            if (widthRatio < 0.50 || widthRatio > 0.98)
                continue;

            if (heightRatio < 0.45 || heightRatio > 0.98)
                continue;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts a closed candidate within 160 x 75 whose polygon fills at least 72% of its bounds.
    /// It must also either pass the axis-aligned rectangle check or have at least 88% of its length
    /// in near-horizontal or near-vertical segments over at least 4 segments.
    /// </summary>
    private static bool IsLikelyCompactNestedTechnicalBox1017B(PathInfo candidate, HpglExperimentalImportOptions options)
    {
        if (candidate == null || candidate.Path == null || candidate.Bounds.IsEmpty)
            return false;

        var box = candidate.Bounds;
        if (box.Width <= 0 || box.Height <= 0)
            return false;

        var tolerance = Math.Max(0.001, options?.CloseToleranceMm ?? 0.0);

        if (!candidate.Path.IsClosed(tolerance))
            return false;

        var large = Math.Max(box.Width, box.Height);
        var small = Math.Min(box.Width, box.Height);

        // Rettangoli tecnici interni piccoli: notch/box/dettaglio di taglio.
        if (large > 160 || small > 75)
            return false;

        var boxArea = box.Width * box.Height;
        var polygonArea = Math.Abs(candidate.Area);

        if (boxArea <= 0 || polygonArea <= 0)
            return false;

        var fillRatio = polygonArea / boxArea;

        // Per un vero rettangolo, il rapporto area poligono / area bounds dovrebbe essere alto.
        if (fillRatio < 0.72)
            return false;

        // Four times the larger of the join and close tolerances, but at least 1: join 0.5 and
        // close 0.2 give 2.0, and both at 0 give 1.0.
        var closeTolerance = Math.Max(1.0, Math.Max(options?.JoinToleranceMm ?? 0.0, options?.CloseToleranceMm ?? 0.0) * 4.0);
        if (IsAxisAlignedRectanglePath974(candidate.Path, box, closeTolerance))
            return true;

        // Rettangolo chiuso non perfettamente allineato.
        // Contiamo quanti segmenti sono sostanzialmente orizzontali/verticali.
        var total = 0.0;
        var orthogonal = 0.0;
        var segmentCount = 0;

        // Only consecutive points are paired, so there is no wrap-around segment from the last
        // point to the first; segments of length ≤ 0.001 are neither measured nor counted.
        for (var i = 0; i + 1 < candidate.Path.Points.Count; i++)
        {
            var a = candidate.Path.Points[i];
            var b = candidate.Path.Points[i + 1];

            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);

            if (len <= 0.001)
                continue;

            total += len;
            segmentCount++;

            // A segment counts as orthogonal when either its dx or its dy is within tolerance;
            // with tolerance 2, a segment with dx 50 and dy 1.5 counts in full.
            if (Math.Abs(dx) <= closeTolerance || Math.Abs(dy) <= closeTolerance)
                orthogonal += len;
        }

        return segmentCount >= 4 && total > 0 && (orthogonal / total) >= 0.88;
    }

    /// <summary>
    /// Follows the same rectangle tests as IsLikelyCompactNestedTechnicalBox1017B but has no upper
    /// size limit. It requires a short side of at least max(12, 1.2 × hole diameter) and a polygon
    /// area of at least the minimum piece area. The orthogonal share is looser, at 82%.
    /// </summary>
    private static bool ShouldPromoteFrameChildRectangle997(PathInfo candidate, HpglExperimentalImportOptions options)
    {
        if (candidate == null || candidate.Path == null || candidate.Bounds.IsEmpty)
            return false;

        var box = candidate.Bounds;
        if (box.Width <= 0 || box.Height <= 0)
            return false;

        var tolerance = Math.Max(0.001, options?.CloseToleranceMm ?? 0.0);

        if (!candidate.Path.IsClosed(tolerance))
            return false;

        var holeDiameter = Math.Max(0.0, options?.MaximumHoleDiameterMm ?? 0.0);
        // Example: a hole diameter of 15 gives a minimum of 18. A 100 x 160 rectangle with a hole
        // diameter of 10 needs only 12, fills about 100% of its bounds, and passes.
        var minimumNestedDim = Math.Max(12.0, holeDiameter * 1.20);

        // I due rettangoli reali 100 x 160 devono sopravvivere.
        // I piccoli rettangoli interni no.
        if (Math.Min(box.Width, box.Height) < minimumNestedDim)
            return false;

        var polygonArea = Math.Abs(candidate.Area);
        var boxArea = box.Width * box.Height;

        if (boxArea <= 0)
            return false;

        var minimumPieceArea = Math.Max(0.0, options?.MinimumPieceAreaMm2 ?? 0.0);

        // 1017 B filtra i rettangoli interni compatti, non i rettangoli grandi principali.
        if (polygonArea < minimumPieceArea)
            return false;

        var fillRatio = polygonArea / boxArea;

        // Rettangolo quasi pieno = grande poligono reale.
        // Esempio: 100 x 160.
        if (fillRatio < 0.72)
            return false;

        var closeTolerance = Math.Max(1.0, Math.Max(options?.JoinToleranceMm ?? 0.0, options?.CloseToleranceMm ?? 0.0) * 4.0);
        if (IsAxisAlignedRectanglePath974(candidate.Path, box, closeTolerance))
            return true;

        var total = 0.0;
        var orthogonal = 0.0;
        var segmentCount = 0;

        for (var i = 0; i + 1 < candidate.Path.Points.Count; i++)
        {
            var a = candidate.Path.Points[i];
            var b = candidate.Path.Points[i + 1];

            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);

            if (len <= 0.001)
                continue;

            total += len;
            segmentCount++;

            if (Math.Abs(dx) <= closeTolerance || Math.Abs(dy) <= closeTolerance)
                orthogonal += len;
        }

        if (segmentCount < 4 || total <= 0)
            return false;

        return (orthogonal / total) >= 0.82;
    }

    /// <summary>
    /// The name comes from the index in invariant culture, so it never depends on the machine's
    /// locale. The contour is the normalized closed point list. SaveOriginalContour runs after the
    /// contour is filled, so the saved copy holds those points.
    /// </summary>
    private static IsoPiece CreatePieceFromContour(HpglExperimentalRawPath path, int index, HpglExperimentalImportOptions options)
    {
        var piece = new IsoPiece
        {
            Name = "HPGL_" + index.ToString(CultureInfo.InvariantCulture)
        };

        foreach (var point in NormalizeClosedPoints(path.Points, options.CloseToleranceMm))
            piece.Contour.Add(new IsoPoint(point.X, point.Y));

        piece.SaveOriginalContour();
        return piece;
    }

    /// <summary>
    /// Copies the raw points exactly as plotted, without closure normalization. Paths with fewer
    /// than 2 points give null, so callers must handle a missing piece.
    /// </summary>
    private static IsoPiece? CreateDebugPiece(HpglExperimentalRawPath path, int index)
    {
        if (path.Points.Count < 2)
            return null;

        var piece = new IsoPiece
        {
            Name = "HPGL_RAW_" + index.ToString(CultureInfo.InvariantCulture)
        };

        foreach (var point in path.Points)
            piece.Contour.Add(new IsoPoint(point.X, point.Y));

        piece.SaveOriginalContour();
        return piece;
    }

    /// <summary>
    /// Runs only when the unwind flag is set and an outer frame with positive size was detected. It
    /// removes every piece named HPGL_FRAME_REF_DELETE (case-insensitive), refreshes PieceCount and
    /// appends a status entry.
    /// </summary>
    private static void AddOuterFrameReferencePiece995(IsoDocument doc, HpglExperimentalImportOptions options, HpglExperimentalDocumentBuildResult result, bool frameContainerUnwind978)
    {
        if (doc == null || result == null || !frameContainerUnwind978)
            return;

        if (!result.OuterFrameDetected || result.OuterFrameBounds.IsEmpty)
            return;

        if (result.OuterFrameBounds.Width <= 0 || result.OuterFrameBounds.Height <= 0)
            return;

        var removed = 0;

        // Walking backwards keeps RemoveAt from shifting the indices of pieces not yet visited.
        for (var i = doc.Pieces.Count - 1; i >= 0; i--)
        {
            var existing = doc.Pieces[i];

            if (existing != null &&
                string.Equals(existing.Name, "HPGL_FRAME_REF_DELETE", StringComparison.OrdinalIgnoreCase))
            {
                doc.Pieces.RemoveAt(i);
                removed++;
            }
        }

        result.PieceCount = doc.Pieces.Count;

        var status = "frameRef995=auto-removed1015M";

        if (removed > 0)
            status += ":existingRemoved=" + removed.ToString(CultureInfo.InvariantCulture);

        // The status is appended comma-separated: with an existing value "a" and two removals the
        // result is "a,frameRef995=auto-removed1015M:existingRemoved=2".
        result.FrameEdgeRectangleValidation = string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation)
            ? status
            : result.FrameEdgeRectangleValidation + "," + status;
    }

    /// <summary>
    /// Skips labels that are blank, that look like header or marker text, or that lie inside no
    /// piece. The rest are grouped by owner piece and joined into one newline-separated IsoLabel
    /// per piece, at a computed position and the mean angle. The parsed, assigned and skipped
    /// counts go into result.
    /// </summary>
    private static void AssignHpglNativeLabels1015Q(
        HpglExperimentalParseResult parse,
        IsoDocument doc,
        HpglExperimentalDocumentBuildResult result)
    {
        // On this early exit, labels that exist but find no pieces are neither assigned nor
        // counted as skipped; the status line reports skipped=0.
        if (parse == null || parse.Labels == null || parse.Labels.Count == 0 || doc == null || doc.Pieces == null || doc.Pieces.Count == 0)
        {
            if (parse != null && parse.Labels != null)
                result.HpglNativeLabelsParsed1015Q = parse.Labels.Count;

            AppendFrameValidation1015Q(result, "labels1015Q:parsed=" + (parse?.Labels?.Count ?? 0).ToString(CultureInfo.InvariantCulture) + ",assigned=0,skipped=0");
            return;
        }

        var parsed = parse.Labels.Count;
        var skipped = 0;
        // Labels in each group keep their parse order, which sets the line order of the joined
        // text.
        var groups = new Dictionary<IsoPiece, List<HpglExperimentalLabelRecord>>();

        foreach (var label in parse.Labels)
        {
            if (label == null || string.IsNullOrWhiteSpace(label.Text))
            {
                skipped++;
                continue;
            }

            var normalizedText = NormalizeHpglLabelText1015Q(label.Text);

            if (string.IsNullOrWhiteSpace(normalizedText))
            {
                skipped++;
                continue;
            }

            if (IsHpglHeaderOrMarkerLabel1015Q(normalizedText))
            {
                skipped++;
                continue;
            }

            var owner = FindOwnerPieceByPoint1015Q(doc, label.Position);

            if (owner == null)
            {
                skipped++;
                continue;
            }

            // A new record carries the normalized text, so the parsed label keeps its original
            // text.
            var normalizedLabel = new HpglExperimentalLabelRecord
            {
                Position = label.Position,
                Text = normalizedText,
                AngleDeg = label.AngleDeg,
                SizeX = label.SizeX,
                SizeY = label.SizeY
            };

            if (!groups.TryGetValue(owner, out var list))
            {
                list = new List<HpglExperimentalLabelRecord>();
                groups[owner] = list;
            }

            list.Add(normalizedLabel);
        }

        var assigned = 0;

        foreach (var group in groups)
        {
            var owner = group.Key;
            var labels = group.Value;

            if (owner == null || labels == null || labels.Count == 0)
                continue;

            var text = string.Join(
                "\n",
                labels
                    .Select(l => l.Text)
                    .Where(t => !string.IsNullOrWhiteSpace(t)));

            if (string.IsNullOrWhiteSpace(text))
                continue;

            var position = ComputeHpglLabelPosition1015Q(owner, labels);
            // The angle is the plain arithmetic mean: labels at 0 and 90 degrees give 45.
            var angle = labels.Count == 0 ? 0.0 : labels.Average(l => l.AngleDeg);

            // A label with the same text (case-insensitive) within 2 units of the new position
            // already on the piece stops a duplicate, so repeated runs do not stack copies.
            var alreadyExists = owner.Labels.Any(l =>
                l != null &&
                string.Equals(l.Text, text, StringComparison.OrdinalIgnoreCase) &&
                Distance(new Point(l.Position.X, l.Position.Y), position) <= 2.0);

            if (alreadyExists)
                continue;

            owner.Labels.Add(new IsoLabel
            {
                Position = new IsoPoint(position.X, position.Y),
                Text = text,
                MirrorText = string.Empty,
                AngleDeg = angle
            });

            assigned++;
        }

        result.HpglNativeLabelsParsed1015Q = parsed;
        result.HpglNativeLabelsAssigned1015Q = assigned;
        result.HpglNativeLabelsSkipped1015Q = skipped;
        // The assigned count is pieces labelled, not labels: 4 labels on 2 pieces give
        // "labels1015Q:parsed=4,assigned=2,skipped=0".
        AppendFrameValidation1015Q(result, "labels1015Q:parsed=" + parsed.ToString(CultureInfo.InvariantCulture) + ",assigned=" + assigned.ToString(CultureInfo.InvariantCulture) + ",skipped=" + skipped.ToString(CultureInfo.InvariantCulture));
    }

    private static string NormalizeHpglLabelText1015Q(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var normalized = text
            .Replace('\u0003', ' ')
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();

        while (normalized.Contains("  ", StringComparison.Ordinal))
            normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);

        return normalized;
    }

    /// <summary>
    /// Blank text counts as a marker. Otherwise the label is excluded when it is longer than 48
    /// characters or contains any of the listed substrings, compared case-insensitively.
    /// </summary>
    private static bool IsHpglHeaderOrMarkerLabel1015Q(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;

        var normalized = text.Trim();

        // Le etichette del descrittore sono corte. Le intestazioni lunghe sono escluse.
        if (normalized.Length > 48)
            return true;

        if (normalized.IndexOf("File:", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        if (normalized.IndexOf("Modificato", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        if (normalized.IndexOf("Q.ta", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        if (normalized.IndexOf("La.:", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        if (normalized.IndexOf("Lu.:", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        return false;
    }

    /// <summary>
    /// Picks the piece with the smallest absolute area whose contour contains the point, so a piece
    /// nested inside another wins over its container. Pieces with fewer than 3 contour points are
    /// skipped, and the method returns null when no piece contains the point.
    /// </summary>
    private static IsoPiece FindOwnerPieceByPoint1015Q(IsoDocument doc, Point point)
    {
        IsoPiece owner = null;
        var bestArea = double.PositiveInfinity;

        foreach (var piece in doc.Pieces)
        {
            if (piece == null || piece.Contour == null || piece.Contour.Count < 3)
                continue;

            var polygon = piece.Contour
                .Select(p => new Point(p.X, p.Y))
                .ToList();

            if (!PointInPolygon(point, polygon))
                continue;

            var area = Math.Abs(SignedArea(polygon));

            // The strict comparison keeps the first piece on equal areas. Example: for a point
            // inside pieces of area 10000 and 400, the 400 piece becomes the owner.
            if (area < bestArea)
            {
                bestArea = area;
                owner = piece;
            }
        }

        return owner;
    }
}
