/*
 * Turns parsed HPGL pen paths into stitched open chains, and tests groups of gap-linked paths for
 * rectangle or cycle shapes. BuildOrderedStitchedPaths949 makes one pass over the usable paths in
 * order. It strips consecutive duplicate points, then appends each path to the single open chain
 * when pen and role match and an endpoint lies within the join tolerance. Otherwise it finishes
 * that chain and starts a new one, and short branch notches become chains of their own.
 * TryBuildOpenGapRectangles1015D runs a component through size, gap-edge, coverage, orthogonality
 * and four-side gates, then emits one or two closed five-point rectangles. The Crea multi-tool
 * helpers recognise a profile by pens 1 to 5 and path counts, and rewrite pens and roles on the
 * paths in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace PriveVia.Services;

/// <summary>
/// Constructs the experimental document from parsed PEN contour paths.
///
/// Endpoint stitching requires the same logical export layer: PEN number and AutoCAD-like role. This prevents two nearby HPGL contours from
/// PEN 1 (cut) and PEN 8 (outline) being merged into one open chain.
/// </summary>
public sealed partial class HpglExperimentalDocumentBuilder
{
    /// <summary>Narrow protection for rectangles represented as many PD/PU segments.
    /// Builds closed rectangles when the component has enough gap edges, axis-oriented geometry and touches all four sides of its bounds.</summary>
    private static bool TryBuildOpenGapRectangles1015D(
        IReadOnlyList<HpglExperimentalRawPath> paths,
        IReadOnlyList<int> members,
        IReadOnlyList<GapEdge1015A> componentEdges,
        Rect bounds,
        double totalLength,
        int endpointAmbiguities,
        out List<List<Point>> rectangles,
        out string reason,
        out double orthoRatio)
    {
        // The out values are set before any check, so every early return leaves an empty rectangle
        // list, an empty reason and a ratio of 0.
        rectangles = new List<List<Point>>();
        reason = string.Empty;
        orthoRatio = 0;

        // Rect.IsEmpty is true only for Rect.Empty. A zero-area rectangle at a real position
        // passes here and is caught by the next check.
        if (paths == null || members == null || members.Count == 0 || bounds.IsEmpty)
        {
            reason = "empty";
            return false;
        }

        double width = bounds.Width;
        double height = bounds.Height;
        // Any side of 0.001 or less means the bounds are a line or a point, so there is nothing
        // rectangular to close.
        if (width <= 0.001 || height <= 0.001)
        {
            reason = "empty-bounds";
            return false;
        }

        // For bounds of 200 by 100, shortSide is 100 and longSide is 200. That passes both size
        // gates, since 100 is at least 80 and 200 is at most 750.
        double shortSide = Math.Min(width, height);
        double longSide = Math.Max(width, height);

        // Non tagliare rettangoli piccoli/regolari tipo sportelli: i casi M375 tollerabili sono molto grandi.
        if (shortSide < 80.0)
        {
            reason = "small-side";
            return false;
        }

        // Lasciare la protezione multi-tool per profili molto grandi di carrozzeria/finestrini.
        if (longSide > 750.0)
        {
            reason = "large-shaped-guard";
            return false;
        }

        // At least 8 member paths are needed, and at least max(4, members - 1) gap edges. For
        // example, 10 members need 9 or more edges, which is roughly one link per member.
        if (members.Count < 8 || componentEdges == null || componentEdges.Count < Math.Max(4, members.Count - 1))
        {
            reason = "not-enough-gap-chain";
            return false;
        }

        // Coverage compares the total drawn length with the bounds perimeter. For 200 by 100 the
        // perimeter is 600, so a totalLength of 540 gives 0.9 and passes. Anything under 270
        // (0.45) or over 1350 (2.25) is rejected.
        double perimeter = 2.0 * (width + height);
        double coverage = perimeter <= 0.001 ? 0.0 : totalLength / perimeter;
        if (coverage < 0.45 || coverage > 2.25)
        {
            reason = "coverage-out:" + coverage.ToString("0.###", CultureInfo.InvariantCulture);
            return false;
        }

        // A segment counts as axis-aligned when its X change or its Y change is at most 1.25
        // units.
        const double axisTol = 1.25;
        // The gate requires at least 90% of the component's drawn length to be near-horizontal or
        // near-vertical. The ratio is also returned to the caller through the out parameter.
        orthoRatio = ComputeComponentOrthogonalSegmentRatio1015D(paths, members, axisTol);
        if (orthoRatio < 0.90)
        {
            reason = "not-orthogonal:" + orthoRatio.ToString("0.###", CultureInfo.InvariantCulture);
            return false;
        }

        // Each bounds side must have at least one member point within 2.0 units of it. A corner
        // point can satisfy two sides at once.
        if (!ComponentTouchesAllBoundsSides1015D(paths, members, bounds, 2.0))
        {
            reason = "rect-like-no-four-sides";
            return false;
        }

        // Proteggi rettangoli piccoli/regolari tipo sportelli anche quando vengono divisi da gap PD/PU.
        // Se non c'è un vero divisore orizzontale/verticale interno, trattiamo il componente come un unico rettangolo aperto.
        if (width >= height * 1.55 &&
            TryFindInteriorAxisCoordinate1015D(paths, members, bounds, vertical: true, axisTol: 2.0, out double splitX))
        {
            // Example: bounds with left 0, width 400 and height 200 (ratio 2, at least 1.55) and
            // splitX 190 give halves of 190 and 210. Both are at least 80, so two rectangles are
            // emitted that share the divider line.
            double leftWidth = splitX - bounds.Left;
            double rightWidth = bounds.Right - splitX;
            if (leftWidth >= 80.0 && rightWidth >= 80.0)
            {
                rectangles.Add(BuildRectanglePoints1015D(new Rect(bounds.Left, bounds.Top, leftWidth, height)));
                rectangles.Add(BuildRectanglePoints1015D(new Rect(splitX, bounds.Top, rightWidth, height)));
                reason = "rect-like-split-x";
                return true;
            }
        }

        // Only one of the two elongation tests can hold for positive sides, so at most one split
        // direction is tried.
        if (height >= width * 1.55 &&
            TryFindInteriorAxisCoordinate1015D(paths, members, bounds, vertical: false, axisTol: 2.0, out double splitY))
        {
            double topHeight = splitY - bounds.Top;
            double bottomHeight = bounds.Bottom - splitY;
            if (topHeight >= 80.0 && bottomHeight >= 80.0)
            {
                rectangles.Add(BuildRectanglePoints1015D(new Rect(bounds.Left, bounds.Top, width, topHeight)));
                rectangles.Add(BuildRectanglePoints1015D(new Rect(bounds.Left, splitY, width, bottomHeight)));
                reason = "rect-like-split-y";
                return true;
            }
        }

        // Eventuali elementi singoli RECT-like ma stretti tipo 540 × 90,5 NON vengono chiusi.
        // Formato tipico: sportello/vano.
        if (width >= height * 1.55 || height >= width * 1.55)
        {
            // This is reached when the bounds are elongated but no divider was found, or a divider
            // would leave a half narrower than 80.
            reason = "rect-like-wide-no-real-split";
            return false;
        }

        // The whole bounds become one closed rectangle. endpointAmbiguities changes only the
        // reason text, not whether the rectangle is built.
        rectangles.Add(BuildRectanglePoints1015D(bounds));
        reason = endpointAmbiguities > 0 ? "rect-like-ambiguous-single" : "rect-like-single";
        return true;
    }

    /// <summary>
    /// Gives the length-weighted share of member segments within axisTolerance of horizontal or
    /// vertical. Example: a 100-long horizontal segment plus a diagonal with dx = dy = 7.07 (length
    /// 10) gives 100 / 110, about 0.909. Member indices out of range, null paths and segments of
    /// 0.001 or less are skipped, and with no counted length the result is 0.
    /// </summary>
    private static double ComputeComponentOrthogonalSegmentRatio1015D(
        IReadOnlyList<HpglExperimentalRawPath> paths,
        IReadOnlyList<int> members,
        double axisTolerance)
    {
        double total = 0;
        double orthogonal = 0;

        foreach (int memberIndex in members)
        {
            if (memberIndex < 0 || memberIndex >= paths.Count)
                continue;

            var points = paths[memberIndex]?.Points;
            if (points == null || points.Count < 2)
                continue;

            for (int i = 0; i + 1 < points.Count; i++)
            {
                double dx = points[i + 1].X - points[i].X;
                double dy = points[i + 1].Y - points[i].Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 0.001)
                    continue;

                total += len;
                if (Math.Abs(dx) <= axisTolerance || Math.Abs(dy) <= axisTolerance)
                    orthogonal += len;
            }
        }

        return total <= 0.001 ? 0.0 : orthogonal / total;
    }

    /// <summary>
    /// Returns as soon as all four sides have been touched by some point. Otherwise it scans every
    /// member point and reports whether all four flags were set.
    /// </summary>
    private static bool ComponentTouchesAllBoundsSides1015D(
        IReadOnlyList<HpglExperimentalRawPath> paths,
        IReadOnlyList<int> members,
        Rect bounds,
        double tolerance)
    {
        bool hasLeft = false;
        bool hasRight = false;
        bool hasTop = false;
        bool hasBottom = false;

        foreach (int memberIndex in members)
        {
            if (memberIndex < 0 || memberIndex >= paths.Count)
                continue;

            var points = paths[memberIndex]?.Points;
            if (points == null)
                continue;

            foreach (var p in points)
            {
                if (Math.Abs(p.X - bounds.Left) <= tolerance) hasLeft = true;
                if (Math.Abs(p.X - bounds.Right) <= tolerance) hasRight = true;
                if (Math.Abs(p.Y - bounds.Top) <= tolerance) hasTop = true;
                if (Math.Abs(p.Y - bounds.Bottom) <= tolerance) hasBottom = true;

                if (hasLeft && hasRight && hasTop && hasBottom)
                    return true;
            }
        }

        return hasLeft && hasRight && hasTop && hasBottom;
    }

    /// <summary>
    /// With vertical set to true, this looks for near-vertical segments (|dx| at most axisTol)
    /// whose midpoint X is an interior divider candidate. With vertical set to false, it does the
    /// same for near-horizontal segments and their Y. Segments of length 4 or less are ignored.
    /// </summary>
    private static bool TryFindInteriorAxisCoordinate1015D(
        IReadOnlyList<HpglExperimentalRawPath> paths,
        IReadOnlyList<int> members,
        Rect bounds,
        bool vertical,
        double axisTol,
        out double coordinate)
    {
        coordinate = 0;
        var orthoCounts = new List<Tuple<double, double>>();

        double lowerBound = vertical ? bounds.Left : bounds.Top;
        double upperBound = vertical ? bounds.Right : bounds.Bottom;
        double crossLow = vertical ? bounds.Top : bounds.Left;
        double crossHigh = vertical ? bounds.Bottom : bounds.Right;
        double crossSpan = Math.Max(0.001, crossHigh - crossLow);
        // Candidates must keep clear of both ends by max(20, 12% of the span). For a span of 400
        // the margin is 48, so the axis must lie strictly between lower + 48 and upper - 48.
        double edgeMargin = Math.Max(20.0, (upperBound - lowerBound) * 0.12);

        foreach (int memberIndex in members)
        {
            if (memberIndex < 0 || memberIndex >= paths.Count)
                continue;

            var points = paths[memberIndex]?.Points;
            if (points == null || points.Count < 2)
                continue;

            for (int i = 0; i + 1 < points.Count; i++)
            {
                var a = points[i];
                var b = points[i + 1];

                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 4.0)
                    continue;

                if (vertical)
                {
                    if (Math.Abs(dx) <= axisTol)
                    {
                        double axis = (a.X + b.X) * 0.5;
                        if (axis > lowerBound + edgeMargin && axis < upperBound - edgeMargin)
                            orthoCounts.Add(Tuple.Create(axis, len));
                    }
                }
                else
                {
                    if (Math.Abs(dy) <= axisTol)
                    {
                        double axis = (a.Y + b.Y) * 0.5;
                        if (axis > lowerBound + edgeMargin && axis < upperBound - edgeMargin)
                            orthoCounts.Add(Tuple.Create(axis, len));
                    }
                }
            }
        }

        if (orthoCounts.Count == 0)
            return false;

        // Bucket stretti su 3 mm: evita split causati da rumore +/-0.1 mm.
        var ordered = orthoCounts.OrderBy(s => s.Item1).ToList();
        // Sorted candidates are grouped greedily: each bucket takes every following entry within
        // 3.0 of the bucket's first coordinate. The bucket with the greatest total length wins,
        // and its coordinate is the length-weighted mean. Example: 199.9 (length 50) and 200.1
        // (length 50) form one bucket with weight 100 at 200. On equal weights the
        // lower-coordinate bucket is kept, because the comparison is strict.
        double bestCoord = 0;
        double bestWeight = 0;

        for (int i = 0, j; i < ordered.Count; i = j)
        {
            double sum = 0;
            double weight = 0;
            double baseCoord = ordered[i].Item1;

            j = i;
            while (j < ordered.Count && Math.Abs(ordered[j].Item1 - baseCoord) <= 3.0)
            {
                sum += ordered[j].Item1 * ordered[j].Item2;
                weight += ordered[j].Item2;
                j++;
            }

            if (weight > bestWeight)
            {
                bestWeight = weight;
                bestCoord = sum / Math.Max(0.001, weight);
            }
        }

        // Deve essere chiaramente un divisore centrale/interno, con peso sufficiente.
        if (bestWeight < crossSpan * 0.35)
            return false;

        // Getting here means the winning bucket's length is at least 35% of the perpendicular
        // span. For bounds 200 high, the divider segments must add up to 70 or more.
        coordinate = bestCoord;
        return true;
    }

    /// <summary>
    /// Gives the corners in the order top-left, top-right, bottom-right, bottom-left, then repeats
    /// the first point so the ring is explicitly closed.
    /// </summary>
    private static List<System.Windows.Point> BuildRectanglePoints1015D(Rect r)
    {
        return new List<Point>
        {
            new Point(r.Left, r.Top),
            new Point(r.Right, r.Top),
            new Point(r.Right, r.Bottom),
            new Point(r.Left, r.Bottom),
            new Point(r.Left, r.Top)
        };
    }

    /// <summary>
    /// Walks gap edges from the lowest member index, entering that path at end 0 so it is read
    /// forward. Each path is left through its opposite end, and exactly one edge may touch that
    /// exit end; zero or several edges return null. Members must be non-empty, since Enumerable.Min
    /// throws on an empty sequence.
    /// </summary>
    private static List<System.Windows.Point> TryBuildGapCyclePreview1015A(
        IReadOnlyList<HpglExperimentalRawPath> paths,
        IReadOnlyList<int> members,
        IReadOnlyList<GapEdge1015A> edges)
    {
        int current = members.Min();
        int enterEnd = 0;
        var visited = new HashSet<int>();
        var featurePoints = new List<System.Windows.Point>();

        do
        {
            // A revisit yields a closed preview only when the revisited path is the start and
            // every member has been seen. Any other revisit means the edges do not form a single
            // cycle.
            if (!visited.Add(current))
            {
                return current == members.Min() && visited.Count == members.Count
                    ? ClosePreview1015A(featurePoints)
                    : null;
            }

            // Paths entered at end 1 are appended in reverse, so the points always follow the
            // walking direction.
            List<Point> pathPoints = paths[current].Points;
            if (enterEnd == 0)
            {
                for (int i = 0; i < pathPoints.Count; i++)
                    AppendDistinct1015A(featurePoints, pathPoints[i]);
            }
            else
            {
                for (int i = pathPoints.Count - 1; i >= 0; i--)
                    AppendDistinct1015A(featurePoints, pathPoints[i]);
            }

            int exitEnd = enterEnd == 0 ? 1 : 0;
            var nextEdges = edges.Where(e =>
                (e.PathA == current && e.EndA == exitEnd) ||
                (e.PathB == current && e.EndB == exitEnd)).ToList();
            if (nextEdges.Count != 1)
                return null;

            var edge = nextEdges[0];
            int nextPath;
            int nextEnd;
            if (edge.PathA == current)
            {
                nextPath = edge.PathB;
                nextEnd = edge.EndB;
            }
            else
            {
                nextPath = edge.PathA;
                nextEnd = edge.EndA;
            }

            // The next path's entry point is appended first. AppendDistinct1015A then drops it
            // again if it coincides with the point just added.
            Point nextEntry = nextEnd == 0
                ? paths[nextPath].Points[0]
                : paths[nextPath].Points[paths[nextPath].Points.Count - 1];

            AppendDistinct1015A(featurePoints, nextEntry);
            current = nextPath;
            enterEnd = nextEnd;
        }
        while (current != members.Min());

        // On the normal loop exit, the start path must be re-entered at end 0, which matches how
        // it was first traversed, and all members must have been visited.
        if (visited.Count != members.Count || enterEnd != 0)
            return null;

        return ClosePreview1015A(featurePoints);
    }

    /// <summary>
    /// Mutates the list it is given and returns that same list. The first point is appended only
    /// when the last point is more than 0.0001 away from it.
    /// </summary>
    private static List<System.Windows.Point> ClosePreview1015A(List<System.Windows.Point> points)
    {
        if (points.Count > 1 && Distance(points[0], points[points.Count - 1]) > 0.0001)
            points.Add(points[0]);
        return points;
    }

    /// <summary>
    /// Drops only a point equal, within 0.0001, to the one just before it. Repeats that are not
    /// adjacent are kept.
    /// </summary>
    private static void AppendDistinct1015A(List<System.Windows.Point> points, System.Windows.Point point)
    {
        if (points.Count == 0 || Distance(points[points.Count - 1], point) > 0.0001)
            points.Add(point);
    }

    /// <summary>
    /// A segment counts as aligned when its smaller axis component is at most max(0.25, 8% of its
    /// length). For dx 100 and dy 5 the tolerance is about 8.01, so it is aligned. For dx 100 and
    /// dy 10 the tolerance is about 8.04, so it is not.
    /// </summary>
    private static double ComputeOrthogonalSegmentRatio1015A(IReadOnlyList<System.Windows.Point> points)
    {
        double total = 0;
        double aligned = 0;
        for (int i = 1; i < points.Count; i++)
        {
            double dx = Math.Abs(points[i].X - points[i - 1].X);
            double dy = Math.Abs(points[i].Y - points[i - 1].Y);
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len <= 0.000001)
                continue;

            total += len;
            if (Math.Min(dx, dy) <= Math.Max(0.25, len * 0.08))
                aligned += len;
        }

        return total <= 0.000001 ? 0 : aligned / total;
    }

    /// <summary>
    /// The first gate passes when the scale source matches the profile name, or when there are at
    /// least 120 labels. Every pen from 1 to 5 must also be in use.
    /// </summary>
    private static bool IsLikelyCreaMultiToolProfile1027(HpglExperimentalParseResult parse, IReadOnlyList<HpglExperimentalRawPath> usablePaths)
    {
        if (parse == null || usablePaths == null)
            return false;

        if (!string.Equals(parse.ScaleSource, "profile-crea-multitool1027", StringComparison.OrdinalIgnoreCase) &&
            parse.Labels.Count < 120)
            return false;

        bool hasPen1 = parse.PensUsed.Contains(1);
        bool hasPen2 = parse.PensUsed.Contains(2);
        bool hasPen3 = parse.PensUsed.Contains(3);
        bool hasPen4 = parse.PensUsed.Contains(4);
        bool hasPen5 = parse.PensUsed.Contains(5);
        if (!hasPen1 || !hasPen2 || !hasPen3 || !hasPen4 || !hasPen5)
            return false;

        int pen12Contours = 0;
        int pen3Holes = 0;
        int pen4Gaps = 0;
        // The else-if chain puts each path in at most one bucket. Pen 4 is counted only as short
        // dashes of 3 or fewer points and 10 or less in length.
        foreach (var path in usablePaths)
        {
            if (path == null || path.Points.Count < 2)
                continue;

            if ((path.Pen == 1 || path.Pen == 2) && PathLength(path.Points) >= 8.0)
                pen12Contours++;
            else if (path.Pen == 3 && path.IsGeneratedFromCircle)
                pen3Holes++;
            else if (path.Pen == 4 && path.Points.Count <= 3 && PathLength(path.Points) <= 10.0)
                pen4Gaps++;
        }

        // Su profili multi-tool, PEN1/2 sono il contorno, PEN3 crea cerchi e PEN4 sono trattini PU/PD fra contorni.
        return pen12Contours >= 80 && pen3Holes >= 20 && pen4Gaps >= 20;
    }

    /// <summary>
    /// Mutates the paths in place and returns only the number of pen 1 and pen 2 paths turned into
    /// pen 1 contours. Pen 1 and pen 2 paths shorter than 4 keep their pen and role, a lower length
    /// limit than the 8 used for detection.
    /// </summary>
    private static int NormalizeCreaMultiToolContourPens1027(IReadOnlyList<HpglExperimentalRawPath> paths)
    {
        if (paths == null)
            return 0;

        int converted = 0;
        foreach (var path in paths)
        {
            if (path == null || path.Points.Count < 2)
                continue;

            if (path.Pen == 1 || path.Pen == 2)
            {
                // Su questi stampi anche il PEN2 è un contorno da tagliare.
                // Non trasformarlo in artwork/esportazione neutra.
                if (PathLength(path.Points) >= 4.0)
                {
                    path.Pen = 1;
                    path.Role = HpglExperimentalPathRole.Contour;
                    converted++;
                }
                continue;
            }

            if (path.Pen == 3 && path.IsGeneratedFromCircle)
            {
                path.Role = HpglExperimentalPathRole.Hole;
                continue;
            }

            // Every pen 4 path becomes an internal line, whatever its length.
            if (path.Pen == 4)
            {
                path.Role = HpglExperimentalPathRole.InternalLine;
                continue;
            }
        }

        return converted;
    }
    /// <summary>
    /// Greedy and single-pass: a source can join only the chain currently open, and closed chains
    /// are never revisited. Because of this the order of usablePaths decides the chaining. Negative
    /// tolerances are clamped to 0.
    /// </summary>
    private static List<HpglExperimentalRawPath> BuildOrderedStitchedPaths949(
        IReadOnlyList<HpglExperimentalRawPath> usablePaths,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        var chains = new List<HpglExperimentalRawPath>();
        double stitchTolerance = Math.Max(0.0, options.JoinToleranceMm);
        double closeTolerance = Math.Max(0.0, options.CloseToleranceMm);
        HpglExperimentalRawPath current = null;
        int joinedLinks = 0;
        int traceSourceIndex = -1;
        int traceEvents = 0;
        int traceBreaks = 0;
        int traceAppends = 0;

        result.SquareCandidateDiagnostics1007.Add($"PATCH1013 SUMMARY-BEGIN; usablePaths={usablePaths.Count.ToString(CultureInfo.InvariantCulture)},joinTolerance={stitchTolerance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");

        for (int sourceIndex = 0; sourceIndex < usablePaths.Count; sourceIndex++)
        {
            // A progress line is written for the first path and every 250th path.
            if (sourceIndex == 0 || sourceIndex % 250 == 0)
                BuilderProfile1018A("STITCH 949 progress=" + sourceIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + usablePaths.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", chains=" + chains.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));

            var source = usablePaths[sourceIndex];
            // This counter is incremented before the skip checks, so it always equals sourceIndex.
            traceSourceIndex++;
            if (source == null || source.Points.Count < 2)
                continue;

            // Consecutive points closer than 1e-6 are merged. A path left with fewer than two
            // distinct points is skipped and does not break the current chain.
            var cleanPoints = CleanPoints949(source.Points);
            if (cleanPoints.Count < 2)
                continue;

            if (current == null)
            {
                current = ClonePath949(source, cleanPoints);
                continue;
            }

            // v1.0.948: junctions are restricted by export layer.
            // PEN 1 cut contours and PEN 8 outline contours may have endpoints within
            // a fraction of a millimetre, but they are different logical layers and
            // must not be joined into the same open cut chain.
            bool sameLayer = CanStitchSameLayer949(current, source);
            var currentEnd = current.Points[current.Points.Count - 1];
            var sourceStart = cleanPoints[0];
            var sourceEnd = cleanPoints[cleanPoints.Count - 1];

            double appendStartDistance = Distance(currentEnd, sourceStart);
            double appendEndDistance = Distance(currentEnd, sourceEnd);
            var currentBounds949 = GetBounds(current.Points);
            var sourceBounds949 = GetBounds(cleanPoints);
            var unionBounds949 = Rect.Union(currentBounds949, sourceBounds949);
            // Relevance controls only whether diagnostic lines are written, never how paths are
            // chained.
            bool traceRelevant949 = IsChainTraceRelevant1013(currentBounds949, sourceBounds949, unionBounds949);

            if (sameLayer && Math.Min(appendStartDistance, appendEndDistance) <= stitchTolerance &&
                ShouldBypassOrderedBranchPath1015P(current, source, cleanPoints, sourceIndex, usablePaths, stitchTolerance, options))
            {
                // The notch is emitted as its own chain while current stays open. This lets the
                // following long path attach directly to current's end.
                result.OrderedBranchNotchBypassCount1015P++;
                // A short, independent notch crosses the current exterior contour. Leave the main contour continuous
                // and let this notch form its own open path so its ends remain visible in the editor.
                var notch = ClonePath949(source, cleanPoints);
                AddChainMetrics949(notch, closeTolerance, options, result);
                chains.Add(notch);
                if (traceRelevant949 && traceEvents < 400)
                {
                    traceEvents++;
                    result.SquareCandidateDiagnostics1007.Add("PATCH1015P BYPASS-BRANCH; source=" + traceSourceIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",chain=" + chains.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",dStart=" + appendStartDistance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ",dEnd=" + appendEndDistance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ",length=" + GetPointListLength1015P(cleanPoints).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ",currentEnd=" + FormatPoint1013(currentEnd) + ",sourceBBox=" + FormatRect1007(sourceBounds949));
                }
            }
            else if (sameLayer && TryAppendPath949(current, cleanPoints, stitchTolerance))
            {
                // TryAppendPath949 has already extended current.Points in place when this branch
                // runs.
                joinedLinks++;
                if (traceRelevant949 && traceEvents < 400)
                {
                    traceEvents++;
                    traceAppends++;
                    result.SquareCandidateDiagnostics1007.Add("PATCH1013 APPEND; source=" + traceSourceIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",chain=" + chains.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",dStart=" + appendStartDistance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ",dEnd=" + appendEndDistance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ",orientation=" + (appendStartDistance <= appendEndDistance ? "forward" : "reverse") + ",currentBBox=" + FormatRect1007(currentBounds949) + ",sourceBBox=" + FormatRect1007(sourceBounds949));
                }
            }
            else
            {
                if (traceRelevant949 && traceEvents < 400)
                {
                    traceEvents++;
                    traceBreaks++;
                    // Checks are ordered so a layer mismatch is reported ahead of distance, even
                    // when the endpoints touch.
                    string reason = !sameLayer
                        ? "layer-role-mismatch"
                        : Math.Min(appendStartDistance, appendEndDistance) > stitchTolerance
                            ? "endpoint-too-far"
                            : "append-rejected";
                    result.SquareCandidateDiagnostics1007.Add("PATCH1013 BREAK; source=" + traceSourceIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",chain=" + chains.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",reason=" + reason + ",sameLayer=" + (sameLayer ? "si" : "no") + ",currentPen=" + current.Pen.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",sourcePen=" + source.Pen.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",currentRole=" + current.Role.ToString() + ",sourceRole=" + source.Role.ToString() + ",dStart=" + appendStartDistance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ",dEnd=" + appendEndDistance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ",currentEnd=" + FormatPoint1013(currentEnd) + ",sourceStart=" + FormatPoint1013(sourceStart) + ",sourceEnd=" + FormatPoint1013(sourceEnd) + ",currentBBox=" + FormatRect1007(currentBounds949) + ",sourceBBox=" + FormatRect1007(sourceBounds949) + ",unionBBox=" + FormatRect1007(unionBounds949));
                }
                // The open chain is finished with its metrics, and the rejected source seeds the
                // next chain.
                AddChainMetrics949(current, closeTolerance, options, result);
                chains.Add(current);
                current = ClonePath949(source, cleanPoints);
            }
        }

        // The last open chain is not closed by the loop, so it is flushed here.
        if (current != null)
        {
            AddChainMetrics949(current, closeTolerance, options, result);
            chains.Add(current);
        }

        result.StitchedChainCount = chains.Count;
        result.StitchedJoinedLinkCount = joinedLinks;
        result.ChainTraceEventCount1013 = traceEvents;
        result.ChainTraceBreakCount1013 = traceBreaks;
        result.ChainTraceAppendCount1013 = traceAppends;
        result.SquareCandidateDiagnostics1007.Add($"PATCH1013 SUMMARY-END; events={traceEvents.ToString(CultureInfo.InvariantCulture)},breaks={traceBreaks.ToString(CultureInfo.InvariantCulture)},appends={traceAppends.ToString(CultureInfo.InvariantCulture)},branchBypass1015P={result.OrderedBranchNotchBypassCount1015P.ToString(CultureInfo.InvariantCulture)},chains={chains.Count.ToString(CultureInfo.InvariantCulture)}");

        return chains;
    }

    /// <summary>
    /// A path is treated as a bypassable notch only under four conditions. It must be on the same
    /// layer, and its length must be above 0.05 and at most max(4, max notch length × 1.15). Its
    /// own ends must be farther apart than the join tolerance, so it is not a closed loop. One of
    /// its ends must touch current's end.
    /// </summary>
    private static bool ShouldBypassOrderedBranchPath1015P(HpglExperimentalRawPath current, HpglExperimentalRawPath source, IReadOnlyList<Point> cleanedSource, int sourceIndex, IReadOnlyList<HpglExperimentalRawPath> usablePaths, double joinTolerance, HpglExperimentalImportOptions options)
    {
        if (current == null || source == null || cleanedSource == null || cleanedSource.Count < 2 || usablePaths == null)
            return false;
        if (!CanStitchSameLayer949(current, source))
            return false;

        // Example: a maximum notch length of 5 gives a length limit of 5.75. A 3-long source then
        // qualifies on length.
        double maxNotchLength = Math.Max(2.0, GetMaxNotchLength954(options));
        double notchLength = GetPointListLength1015P(cleanedSource);
        if (notchLength <= 0.05 || notchLength > Math.Max(4.0, maxNotchLength * 1.15))
            return false;

        double notchLooseness = Distance(cleanedSource[0], cleanedSource[cleanedSource.Count - 1]);
        if (notchLooseness <= Math.Max(0.001, joinTolerance))
            return false;

        Point currentEnd = current.Points[current.Points.Count - 1];
        double currentToStart = Distance(currentEnd, cleanedSource[0]);
        double currentToEnd = Distance(currentEnd, cleanedSource[cleanedSource.Count - 1]);
        if (Math.Min(currentToStart, currentToEnd) > joinTolerance)
            return false;

        // Find the next profile-like path after this short branch. If it already starts at the
        // current open end, preserve the branch as a separate open path so the standalone notch
        // regains its own open terminals in the editor and eventual export.
        for (int i = sourceIndex + 1; i < usablePaths.Count; i++)
        {
            var candidate = usablePaths[i];
            if (candidate == null || candidate.Points.Count < 2) continue;
            var candidatePoints = CleanPoints949(candidate.Points);
            if (candidatePoints.Count < 2) continue;
            if (!CanStitchSameLayer949(current, candidate)) return false;
            if (GetPointListLength1015P(candidatePoints) <= Math.Max(4.0, maxNotchLength * 1.15)) return false;
            double nextStart = Distance(currentEnd, candidatePoints[0]);
            double nextEnd = Distance(currentEnd, candidatePoints[candidatePoints.Count - 1]);
            return Math.Min(nextStart, nextEnd) <= joinTolerance;
        }

        return false;
    }

    /// <summary>
    /// Sums the straight distances between consecutive points, and returns 0 for null or
    /// single-point input.
    /// </summary>
    private static double GetPointListLength1015P(IReadOnlyList<Point> points)
    {
        if (points == null || points.Count < 2) return 0.0;
        double length = 0.0;
        for (int i = 1; i < points.Count; i++) length += Distance(points[i - 1], points[i]);
        return length;
    }

    /// <summary>
    /// A pair is traced when either box has a side of 150 or more, or the union has a side of 180
    /// or more. A long thin box also qualifies: a side of 80 or more with the other side at most
    /// 20.
    /// </summary>
    private static bool IsChainTraceRelevant1013(Rect currentBounds, Rect sourceBounds, Rect unionBounds)
    {
        double currentLargestSide = Math.Max(currentBounds.Width, currentBounds.Height);
        double sourceLargestSide = Math.Max(sourceBounds.Width, sourceBounds.Height);
        double unionLargestSide = Math.Max(unionBounds.Width, unionBounds.Height);
        double currentSmallestSide = Math.Min(currentBounds.Width, currentBounds.Height);
        double sourceSmallestSide = Math.Min(sourceBounds.Width, sourceBounds.Height);

        return currentLargestSide >= 150.0 || sourceLargestSide >= 150.0 || unionLargestSide >= 180.0 ||
               (currentLargestSide >= 80.0 && currentSmallestSide <= 20.0) ||
               (sourceLargestSide >= 80.0 && sourceSmallestSide <= 20.0);
    }

    private static string FormatPoint1013(Point p)
    {
        return p.X.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "," + p.Y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Pen and role must both match exactly. Nearby endpoints on different layers are never
    /// stitched, whatever their distance.
    /// </summary>
    private static bool CanStitchSameLayer949(HpglExperimentalRawPath current, HpglExperimentalRawPath next)
    {
        if (current == null || next == null)
            return false;

        // Never connect endpoints from different PEN numbers or logical roles into one open cut path.
        return current.Pen == next.Pen && current.Role == next.Role;
    }

    /// <summary>
    /// A forward join from the next path's start is tried before a reversed join from its end. On
    /// success, target.Points grows in place.
    /// </summary>
    private static bool TryAppendPath949(HpglExperimentalRawPath target, IReadOnlyList<Point> nextPoints, double tolerance)
    {
        if (target.Points.Count == 0 || nextPoints.Count == 0)
            return false;

        var currentEnd = target.Points[target.Points.Count - 1];
        var nextStart = nextPoints[0];
        var nextEnd = nextPoints[nextPoints.Count - 1];

        if (Distance(currentEnd, nextStart) <= tolerance)
        {
            AppendPoints949(target.Points, nextPoints, reverse: false, skipFirst: true);
            return true;
        }

        if (Distance(currentEnd, nextEnd) <= tolerance)
        {
            AppendPoints949(target.Points, nextPoints, reverse: true, skipFirst: true);
            return true;
        }

        return false;
    }

    /// <summary>
    /// skipFirst drops the point that meets the chain end. For a reversed source [A, B, C], C is
    /// skipped and then B and A are added.
    /// </summary>
    private static void AppendPoints949(List<Point> target, IReadOnlyList<Point> source, bool reverse, bool skipFirst)
    {
        if (!reverse)
        {
            for (int i = skipFirst ? 1 : 0; i < source.Count; i++)
                AddPointIfDifferent949(target, source[i]);
        }
        else
        {
            for (int i = skipFirst ? source.Count - 2 : source.Count - 1; i >= 0; i--)
                AddPointIfDifferent949(target, source[i]);
        }
    }

    /// <summary>
    /// Only consecutive near-duplicates (1e-6) are removed, so a closed path keeps its repeated end
    /// point.
    /// </summary>
    private static List<Point> CleanPoints949(IReadOnlyList<Point> points)
    {
        var cleaned = new List<Point>();
        foreach (var p in points)
            AddPointIfDifferent949(cleaned, p);
        return cleaned;
    }

    private static void AddPointIfDifferent949(List<Point> points, Point p)
    {
        if (points.Count > 0 && Distance(points[points.Count - 1], p) <= 0.000001)
            return;
        points.Add(p);
    }

}
