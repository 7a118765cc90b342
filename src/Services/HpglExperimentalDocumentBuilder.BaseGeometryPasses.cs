/*
 * Turns raw plotter paths into pieces: it strips a rectangular outer frame and everything outside
 * it, joins and closes open contours, rebuilds closed contours from segment cycles in IP/SC files,
 * attaches notches and holes to their owning piece and places labels. Passes that replace the path
 * list take it by ref, and the rest edit IsoDocument pieces in place. All of them report into one
 * HpglExperimentalDocumentBuildResult, as counters or as comma-joined tags. Gap closing can follow
 * a frame edge only after the frame clip has stored the frame bounds. The two scan-based notch
 * passes share consumedByNotch, so a path one of them takes is skipped by the other.
 */
using System.Globalization;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed partial class HpglExperimentalDocumentBuilder
{
    #region GEOMETRIA DI BASE

    private static double Distance(Point a, Point b)
    {
        double dx = a.X - b.X;
        double dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static double DistancePointToSegment(Point p, Point a, Point b) => DistancePointToSegment973(p, a, b);

    private static double PathLength(IReadOnlyList<Point> points) => PolylineLength984(points);

    /// <summary>
    /// The arguments are passed frame first, so this asks whether frame contains bounds within
    /// tolerance.
    /// </summary>
    private static bool IsBoundsInsideFrame960(Rect bounds, Rect frame, double tolerance) => RectContainsRect975(frame, bounds, tolerance);

    /// <summary>
    /// Each call converts the IsoPoint contour into a fresh list of WPF points before measuring.
    /// </summary>
    private static double DistanceToPolyline(Point p, IReadOnlyList<IsoPoint> contour) =>
        DistancePointToPolyline993(p, contour.Select(q => new Point(q.X, q.Y)).ToList());

    /// <summary>
    /// Shoelace formula. The index wraps from the last point to the first, so the closing point
    /// need not be repeated; a repeated closing point only adds a zero term. Example:
    /// (0,0),(10,0),(10,10),(0,10) gives terms 0+100+100+0 = 200, so the area is 100. The sign
    /// follows the winding direction, which is why callers take Math.Abs. With fewer than 3 points
    /// the result is 0, and such a path fails every minimum-area test.
    /// </summary>
    private static double SignedArea(IReadOnlyList<Point> points)
    {
        if (points == null || points.Count < 3)
            return 0;

        double twiceArea = 0;
        for (int i = 0; i < points.Count; i++)
        {
            Point a = points[i];
            Point b = points[(i + 1) % points.Count];
            twiceArea += a.X * b.Y - b.X * a.Y;
        }

        return twiceArea / 2.0;
    }

    /// <summary>
    /// Even-odd ray casting toward +X. The straddle test ensures a.Y != b.Y before the division, so
    /// horizontal edges never divide by zero. A repeated closing point forms a zero-length edge
    /// that the test skips. Points lying exactly on an edge may land on either side.
    /// </summary>
    private static bool PointInPolygon(Point p, IReadOnlyList<Point> polygon)
    {
        if (polygon == null || polygon.Count < 3)
            return false;

        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            Point a = polygon[i];
            Point b = polygon[j];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }

        return inside;
    }

    /// <summary>
    /// An empty sequence leaves minX infinite and returns Rect.Empty. A single point gives a
    /// zero-size Rect, which is not IsEmpty.
    /// </summary>
    private static Rect GetBounds(IEnumerable<Point> points)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (Point p in points)
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }

        return double.IsInfinity(minX) ? Rect.Empty : new Rect(new Point(minX, minY), new Point(maxX, maxY));
    }

    /// <summary>
    /// Math.Floor rather than a cast keeps negative coordinates in the right cell: with cellSize 1,
    /// x = -0.5 maps to cell -1, where a cast would give 0.
    /// </summary>
    private static (long, long) GetEndpointCell1019(Point p, double cellSize) =>
        ((long)Math.Floor(p.X / cellSize), (long)Math.Floor(p.Y / cellSize));

    // Contorno del pezzo: punti ripuliti e chiusura esatta sul primo punto.
    private static List<Point> NormalizeClosedPoints(IReadOnlyList<Point> points, double closeTolerance)
    {
        // With more than two points and ends within tolerance, the last point is replaced by the
        // first, so no near-duplicate is left. Otherwise the first point is appended whatever the
        // gap, so any non-empty result ends on its first point: two points A,B become A,B,A. A
        // negative tolerance counts as 0.
        var closed = CleanPoints949(points);
        if (closed.Count > 2 && Distance(closed[0], closed[^1]) <= Math.Max(0, closeTolerance))
            closed[^1] = closed[0];
        else if (closed.Count > 0)
            closed.Add(closed[0]);
        return closed;
    }

    // Porta l'angolo in alto a sinistra del documento a 0,0; le etichette seguono i pezzi.
    private static void NormalizeDocumentToZero(IsoDocument doc)
    {
        // The bounds are read once, before anything moves, so labels and geometry are shifted by
        // the same corner.
        Rect bounds = GeometryTransformEngine.GetRealDocumentBounds(doc);
        if (bounds.IsEmpty)
            return;

        // Label positions get their piece offset added as well as the shift. Example: label X 5,
        // OffsetX 10, bounds.Left 50 gives 5 + 10 - 50 = -35.
        foreach (IsoPiece piece in doc.Pieces)
            foreach (IsoLabel label in piece.Labels)
                label.Position = new IsoPoint(label.Position.X + piece.OffsetX - bounds.Left, label.Position.Y + piece.OffsetY - bounds.Top);

        GeometryTransformEngine.TransformDocumentGeometry(doc, -bounds.Left, -bounds.Top, updateDocumentBounds: false);
    }

    private static void AppendFrameValidation1015Q(HpglExperimentalDocumentBuildResult result, string text)
    {
        // A null result or a blank tag is ignored. The first tag is stored without a leading
        // comma, and later tags are appended after a comma.
        if (result == null || string.IsNullOrWhiteSpace(text))
            return;

        result.FrameEdgeRectangleValidation = string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation)
            ? text
            : result.FrameEdgeRectangleValidation + "," + text;
    }

    #endregion

    #region 1006 STAGE SNAPSHOT

    private static void CaptureStageSnapshot1006(string stage, IReadOnlyList<HpglExperimentalRawPath> paths, HpglExperimentalDocumentBuildResult result)
    {
        if (paths == null || result == null)
            return;

        // Closure here uses a fixed tolerance of 0.000001, so paths that are closed only within
        // CloseToleranceMm count as open. Null entries count toward the path total and therefore
        // as open, and they contribute zero points.
        int closed = paths.Count(p => p != null && p.IsClosed(0.000001));
        result.StageSnapshotCount1006++;
        result.StageSnapshotDiagnostics1006.Add("stage=" + stage +
            ", path=" + paths.Count.ToString(CultureInfo.InvariantCulture) +
            ", chiusi=" + closed.ToString(CultureInfo.InvariantCulture) +
            ", aperti=" + (paths.Count - closed).ToString(CultureInfo.InvariantCulture) +
            ", punti=" + paths.Sum(p => p?.Points.Count ?? 0).ToString(CultureInfo.InvariantCulture));
    }

    private static void CaptureDocumentPieceSnapshot1006(string stage, IsoDocument doc, HpglExperimentalDocumentBuildResult result)
    {
        if (doc == null || result == null)
            return;

        // Both snapshot methods add to the same counter and list, so the diagnostics keep the
        // order in which the stages called them.
        result.StageSnapshotCount1006++;
        result.StageSnapshotDiagnostics1006.Add("stage=" + stage +
            ", pezzi=" + doc.Pieces.Count.ToString(CultureInfo.InvariantCulture) +
            ", punti=" + doc.Pieces.Sum(p => p.Contour.Count).ToString(CultureInfo.InvariantCulture) +
            ", fori=" + doc.Pieces.Sum(p => p.Holes.Count).ToString(CultureInfo.InvariantCulture) +
            ", tacche=" + doc.Pieces.Sum(p => p.Notches.Count).ToString(CultureInfo.InvariantCulture) +
            ", linee=" + doc.Pieces.Sum(p => p.Segments.Count).ToString(CultureInfo.InvariantCulture) +
            ", etichette=" + doc.Pieces.Sum(p => p.Labels.Count).ToString(CultureInfo.InvariantCulture));
    }

    #endregion

    #region 960 OUTER FRAME CLIP

    /// <summary>
    /// Four times the larger of the join and close tolerances, but at least 1 mm. Example: join 0.2
    /// and close 0.5 give 2.0, while 0.1 and 0.1 give 0.4, raised to 1.0. Null options give 1.0.
    /// </summary>
    private static double GetOuterFrameTolerance960(HpglExperimentalImportOptions? options) =>
        Math.Max(1.0, Math.Max(options?.JoinToleranceMm ?? 0.0, options?.CloseToleranceMm ?? 0.0) * 4.0);

    // Il frame esterno (materasso) è il rettangolo più grande che racchiude contorni di pezzi:
    // viene tolto insieme a tutto ciò che sta fuori; il resto prosegue.
    private static void ApplyOuterFrameClip960(
        ref List<HpglExperimentalRawPath> paths,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        // The flag is copied before the early return, so the result reflects the option even when
        // the clip is off.
        result.OuterFrameRemovalEnabled = options.RemoveOuterFrameAndOutside;
        if (!options.RemoveOuterFrameAndOutside)
        {
            result.OuterFrameValidation = "disattiva";
            return;
        }

        double tolerance = GetOuterFrameTolerance960(options);
        // The side of a square with the minimum piece area, but at least 10: a minimum area of 400
        // mm² gives 20, and 0 or a negative area gives 10.
        double minSide = Math.Max(10.0, Math.Sqrt(Math.Max(0.0, options.MinimumPieceAreaMm2)));
        // The bounds are keyed by path reference, so the same path instance must not appear twice
        // in the list, or ToDictionary throws.
        var bounds = paths.ToDictionary(p => p, p => GetBounds(p.Points));
        var outlines = paths.Where(p => IsPieceOutline960(p, bounds[p], minSide)).ToList();
        HpglExperimentalRawPath? frame = null;
        Rect frameBounds = Rect.Empty;
        // Largest box area first, so the first candidate that qualifies is the largest rectangular
        // frame. Paths with empty bounds sort as area 0.
        foreach (var path in paths.OrderByDescending(p => bounds[p].IsEmpty ? 0 : bounds[p].Width * bounds[p].Height))
        {
            Rect candidate = bounds[path];
            if (candidate.IsEmpty || candidate.Width < minSide || candidate.Height < minSide || !IsAxisAlignedRectanglePath974(path, candidate, tolerance))
                continue;

            // The candidate must enclose at least one piece outline that is not the same
            // rectangle. A lone rectangular piece is itself an outline of nearly the same size, so
            // it is not taken as a frame.
            if (!outlines.Any(o => IsBoundsInsideFrame960(bounds[o], candidate, tolerance) && !RectanglesNearlySame974(bounds[o], candidate, tolerance)))
                continue;

            frame = path;
            frameBounds = candidate;
            break;
        }

        if (frame == null)
        {
            result.OuterFrameValidation = "nessun-frame-rettangolare";
            return;
        }

        Rect reach = frameBounds;
        // Paths are kept if they intersect this inflated box, not only if they fit inside it, so a
        // path that crosses the frame stays whole.
        reach.Inflate(tolerance, tolerance);
        var kept = new List<HpglExperimentalRawPath>();
        foreach (var path in paths)
        {
            Rect pathBounds = bounds[path];
            // Besides the chosen frame, any other axis-aligned rectangle nearly matching it (such
            // as a redrawn copy) is dropped and counted as a frame path.
            if (ReferenceEquals(path, frame) ||
                (RectanglesNearlySame974(pathBounds, frameBounds, tolerance) && IsAxisAlignedRectanglePath974(path, pathBounds, tolerance)))
            {
                result.OuterFramePathCount++;
                continue;
            }

            // Paths with empty bounds are counted as outside and dropped.
            if (pathBounds.IsEmpty || !reach.IntersectsWith(pathBounds))
            {
                result.OuterFrameOutsidePathCount++;
                // Large closed paths outside the frame are still dropped; they are only counted,
                // for diagnostics.
                if (path.IsClosed(options.CloseToleranceMm) && Math.Abs(SignedArea(path.Points)) >= options.MinimumPieceAreaMm2)
                    result.OuterFrameOutsideCandidatePathCount++;
                continue;
            }

            result.OuterFrameInsidePathCount++;
            kept.Add(path);
        }

        result.OuterFrameDetected = true;
        result.OuterFrameBounds = frameBounds;
        result.OuterFrameValidation = "ok-frame-rimosso";
        // The caller's list is replaced only when a frame was found. Otherwise the paths are left
        // exactly as given.
        paths = kept;
    }

    // Un contorno di pezzo gira attorno a un'area: non è un foro piccolo né una linea dritta.
    private static bool IsPieceOutline960(HpglExperimentalRawPath path, Rect bounds, double minSide) =>
        !bounds.IsEmpty &&
        bounds.Width >= minSide &&
        bounds.Height >= minSide &&
        PathLength(path.Points) >= (bounds.Width + bounds.Height) * 1.1;

    #endregion

    #region 962 OPEN CONTOUR HEAL

    private static void ApplyOpenContourHeal962(
        ref List<HpglExperimentalRawPath> paths,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        // The before and after chain counts are recorded even when healing is off. The validation
        // tag stays "disattiva" unless the healing branch runs.
        double close = Math.Max(0.0, options.CloseToleranceMm);
        result.OpenContourHealEnabled = options.HealOpenContours;
        result.OpenContourHealGapMm = Math.Max(0.0, options.OpenContourCloseGapMm);
        result.OpenContourHealChainsBefore = paths.Count;
        result.OpenContourHealClosedBefore = CountClosedPaths962(paths, close);
        result.OpenContourHealValidation = "disattiva";

        if (options.HealOpenContours)
        {
            // Join tra estremi di tracciati non consecutivi (stesso layer), poi ponti 1011B e chiusura dei gap.
            double joinTolerance = Math.Max(options.JoinToleranceMm, close);
            var allowed = ClassifyGeometryForOpenHeal1021(paths, joinTolerance, out var stats);
            var stitchable = paths.Where(allowed.Contains).ToList();
            result.OpenContourHealEndpointJoinCount = StitchOpenPathsByAnyEndpoint962(stitchable, joinTolerance);
            // A path classified as allowed survives only if it is still in stitchable after
            // joining. Paths never classified are kept untouched, and the original order is
            // preserved.
            var survivors = new HashSet<HpglExperimentalRawPath>(stitchable);
            paths = paths.Where(p => !allowed.Contains(p) || survivors.Contains(p)).ToList();
            BuilderProfile1018A("OPEN HEAL 1018B JOIN END joins=" + result.OpenContourHealEndpointJoinCount.ToString(CultureInfo.InvariantCulture));

            // The bridge steps run after endpoint joining and before gap closing, so gap closing
            // sees the paths as the bridge merge leaves them.
            AnalyzeLargeOpenContourBridgeCandidates1010(paths, options, result);
            PreviewLargeOpenContourBridgeMerge1011A(paths, options, result);
            ApplyLargeOpenContourBridgeMerge1011B(paths, options, result);
            ApplyBridgeFoldbackCleanup1015C(options, result);
            BuilderProfile1018A("OPEN HEAL 1018B BRIDGE END merged=" + result.BridgeMergedCount1011B.ToString(CultureInfo.InvariantCulture));

            result.OpenContourHealGapClosedCount = CloseOpenContourGaps962(paths, options, result);
            BuilderProfile1018A("OPEN HEAL 1018B GAP END closed=" + result.OpenContourHealGapClosedCount.ToString(CultureInfo.InvariantCulture));
            result.OpenContourHealValidation =
                "ok-join=" + result.OpenContourHealEndpointJoinCount.ToString(CultureInfo.InvariantCulture) +
                ",gap=" + result.OpenContourHealGapClosedCount.ToString(CultureInfo.InvariantCulture) +
                ",classify1021:open=" + stats.Open.ToString(CultureInfo.InvariantCulture) +
                ",contorni=" + stats.Contour.ToString(CultureInfo.InvariantCulture) +
                ",connettori=" + stats.Connector.ToString(CultureInfo.InvariantCulture) +
                ",esclusi=" + stats.Excluded.ToString(CultureInfo.InvariantCulture);
        }

        result.OpenContourHealChainsAfter = paths.Count;
        result.OpenContourHealClosedAfter = CountClosedPaths962(paths, close);
    }

    // Chiude i contorni aperti con gap entro OpenContourCloseGapMm che racchiudono almeno l'area minima di un pezzo;
    // se entrambi gli estremi stanno sullo stesso lato del frame, la chiusura segue il lato (1003).
    private static int CloseOpenContourGaps962(List<HpglExperimentalRawPath> paths, HpglExperimentalImportOptions options, HpglExperimentalDocumentBuildResult result)
    {
        double close = Math.Max(0.0, options.CloseToleranceMm);
        double maxGap = Math.Max(0.0, options.OpenContourCloseGapMm);
        // The frame edge is used only if the clip both detected a frame and stored non-empty
        // bounds. If the clip was disabled or found nothing, gaps are closed only with a straight
        // segment.
        bool frameDetected = result.OuterFrameDetected && !result.OuterFrameBounds.IsEmpty;
        Rect frame = result.OuterFrameBounds;
        int closed = 0;
        for (int i = 0; i < paths.Count; i++)
        {
            HpglExperimentalRawPath path = paths[i];
            // Candidates are open, not made from circles, and have at least 3 points. Under pen
            // mapping only Contour-role paths qualify.
            if (!IsOpenStitchablePath962(path, close) || path.Points.Count < 3)
                continue;
            if (options.UsePenMapping && path.Role != HpglExperimentalPathRole.Contour)
                continue;

            Point first = path.Points[0];
            Point last = path.Points[^1];
            // The area is computed as if the path were already closed, and must reach at least
            // max(1, minimum piece area). Example: (0,0),(100,0),(100,50),(0,50) with a max gap of
            // 60 has a 50 mm gap and an area of 5000, so it is closed.
            if (Distance(first, last) > maxGap || Math.Abs(SignedArea(path.Points)) < Math.Max(1.0, options.MinimumPieceAreaMm2))
                continue;

            // The count rises before the closing method is chosen, so it includes closures made
            // along a frame edge.
            closed++;
            AddGapClosureDiagnostic1002(result, closed, paths, i, path, first, last, frame, frameDetected, maxGap);
            // The frame tolerance matches the one used by the clip. When the edge closure is not
            // possible, the first point is added back to the end through AddPointIfDifferent949.
            if (!frameDetected || !TryCloseGapAlongSameFrameEdge1003(path, first, last, frame, GetOuterFrameTolerance960(options), result))
                AddPointIfDifferent949(path.Points, first);
        }

        return closed;
    }

    /// <summary>
    /// Circle-generated paths are never stitched or healed.
    /// </summary>
    private static bool IsOpenStitchablePath962(HpglExperimentalRawPath path, double tolerance) =>
        path != null && path.Points.Count >= 2 && !path.IsGeneratedFromCircle && !path.IsClosed(tolerance);

    // Unisce source a target sulla coppia di estremi più vicina (entro tolerance), girando source se serve.
    private static bool TryMergeOpenPaths962(HpglExperimentalRawPath target, HpglExperimentalRawPath source, double tolerance)
    {
        if (target == null || source == null || ReferenceEquals(target, source) || target.Points.Count == 0 || source.Points.Count == 0)
            return false;

        // Example: target (0,0)-(10,0) and source (10.1,0)-(20,0) give endStart 0.1, endEnd 10,
        // startEnd 20 and startStart 10.1. The best value is 0.1, so the source is appended after
        // the target without reversing.
        double endStart = Distance(target.Points[^1], source.Points[0]);
        double endEnd = Distance(target.Points[^1], source.Points[^1]);
        double startEnd = Distance(target.Points[0], source.Points[^1]);
        double startStart = Distance(target.Points[0], source.Points[0]);
        double best = Math.Min(Math.Min(endStart, endEnd), Math.Min(startEnd, startStart));
        if (best > tolerance)
            return false;

        // Best is one of these very distances, so the exact comparisons hold. On ties, joining at
        // the target's end wins.
        if (best == endStart || best == endEnd)
        {
            AppendPoints949(target.Points, source.Points, reverse: best == endEnd, skipFirst: false);
            return true;
        }

        // The source goes before the target. It is reversed when its start is the end nearest the
        // target's start, so the two near ends meet.
        var merged = new List<Point>();
        AppendPoints949(merged, source.Points, reverse: best == startStart, skipFirst: false);
        AppendPoints949(merged, target.Points, reverse: false, skipFirst: false);
        target.Points.Clear();
        target.Points.AddRange(merged);
        return true;
    }

    #endregion

    #region 1033 IP/SC COMPONENT CONTOUR RECOVERY

    /// <summary>
    /// A null parse result is never treated as this profile.
    /// </summary>
    private static bool IsGenericIpScProfile1033(HpglExperimentalParseResult parse) =>
        parse != null && parse.UnsupportedCommands.Contains("IP") && parse.UnsupportedCommands.Contains("SC");

    // Nei file IP/SC i contorni arrivano a tratti con estremi coincidenti: i tratti che formano un ciclo semplice
    // (tolte a ripetizione le diramazioni con un estremo libero, come le tacche) diventano un contorno chiuso.
    private static void ApplyGenericIpScComponentContourRecovery1033(
        ref List<HpglExperimentalRawPath> paths,
        HpglExperimentalParseResult parse,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        // Runs only without pen mapping and only for parses where both IP and SC are listed among
        // the unsupported commands.
        if (paths == null || options == null || result == null || options.UsePenMapping || !IsGenericIpScProfile1033(parse))
            return;

        // All indexes below refer to this original list, even after the ref parameter is
        // reassigned.
        var source = paths;
        var endpoints = new Dictionary<EndpointKey1033, List<EndpointRef1033>>();
        var active = new HashSet<int>();
        for (int i = 0; i < source.Count; i++)
        {
            if (!IsOpenStitchablePath962(source[i], options.CloseToleranceMm))
                continue;

            active.Add(i);
            // Each open path adds two references, one for its start and one for its end, under the
            // key of that point.
            foreach (var end in new[] { new EndpointRef1033(i, true), new EndpointRef1033(i, false) })
            {
                var key = EndpointKey1033.From(end.IsStart ? source[i].Points[0] : source[i].Points[^1]);
                if (!endpoints.TryGetValue(key, out var refs))
                    endpoints[key] = refs = new List<EndpointRef1033>();
                refs.Add(end);
            }
        }

        int openCount = active.Count;
        EndpointKey1033 KeyOf(int index, bool start) => EndpointKey1033.From(start ? source[index].Points[0] : source[index].Points[^1]);
        // Counts the active path ends that meet at a key, including both ends of the same path if
        // they share a key.
        int Degree(EndpointKey1033 key) => endpoints[key].Count(r => active.Contains(r.PathIndex));

        bool pruned;
        do
        {
            // Paths with a free end are removed over and over until none are left, because each
            // removal can free another end. Example: a square of four segments with a stub hanging
            // from one corner first loses the stub (its far end has degree 1); the corner then has
            // degree 2 and the square stays.
            pruned = active.RemoveWhere(i => Degree(KeyOf(i, true)) < 2 || Degree(KeyOf(i, false)) < 2) > 0;
        }
        while (pruned);

        var sets = new DisjointSet1033(source.Count);
        // Union-find joins the active paths whose ends share a key into connected components.
        foreach (var refs in endpoints.Values)
        {
            var linked = refs.Where(r => active.Contains(r.PathIndex)).ToList();
            for (int k = 1; k < linked.Count; k++)
                sets.Union(linked[0].PathIndex, linked[k].PathIndex);
        }

        var recovered = new List<HpglExperimentalRawPath>();
        var consumed = new HashSet<int>();
        // Indexes are sorted, so the lowest-indexed path starts the walk and is the template for
        // the clone.
        foreach (var component in active.GroupBy(sets.Find).Select(g => g.OrderBy(i => i).ToList()))
        {
            // Every end must have degree exactly 2, so the component is a simple cycle with no
            // junction of three or more. All its paths must also be stitchable onto the same layer
            // as the first.
            if (component.Count < 2 ||
                component.Any(i => Degree(KeyOf(i, true)) != 2 || Degree(KeyOf(i, false)) != 2 || !CanStitchSameLayer949(source[component[0]], source[i])))
                continue;

            var points = CleanPoints949(source[component[0]].Points);
            var used = new HashSet<int> { component[0] };
            var current = KeyOf(component[0], false);
            // The walk starts from the first path's end. Each step takes the single unused active
            // path at the current key, appends it reversed if it was entered at its end, skips its
            // first point (the shared junction) and moves to its other end. The list pattern
            // matches only when Take(1) yields exactly one path, which ends the loop.
            while (endpoints[current].Where(r => active.Contains(r.PathIndex) && !used.Contains(r.PathIndex)).Take(1).ToList() is [var next])
            {
                used.Add(next.PathIndex);
                AppendPoints949(points, source[next.PathIndex].Points, reverse: !next.IsStart, skipFirst: true);
                current = KeyOf(next.PathIndex, !next.IsStart);
            }

            // The walk must use every path and return to the first path's start key. The minimum
            // area here has no 1 mm floor, unlike gap closing.
            if (used.Count != component.Count || !current.Equals(KeyOf(component[0], true)) ||
                Math.Abs(SignedArea(points)) < Math.Max(0, options.MinimumPieceAreaMm2))
                continue;

            recovered.Add(ClonePath949(source[component[0]], points));
            consumed.UnionWith(component);
        }

        // The list is rebuilt only if something was recovered. Recovered contours move to the end,
        // after all untouched paths.
        if (recovered.Count > 0)
        {
            paths = source.Where((_, index) => !consumed.Contains(index)).ToList();
            paths.AddRange(recovered);
        }

        // The tag is appended even when nothing was recovered. "open" counts the candidates before
        // pruning.
        AppendFrameValidation1015Q(result,
            "ipscComponent1033:open=" + openCount.ToString(CultureInfo.InvariantCulture) +
            ",recovered=" + recovered.Count.ToString(CultureInfo.InvariantCulture) +
            ",segments=" + consumed.Count.ToString(CultureInfo.InvariantCulture));
    }

    #endregion

    #region TACCHE E FORI SUL PEZZO PROPRIETARIO

    private static IsoPiece FindOwnerPiece(IsoDocument doc, HpglExperimentalRawPath path)
    {
        if (doc == null || path == null || path.Points.Count == 0)
            return null;

        // The owner is looked up from the plain mean of the path's points, not from an area
        // centroid.
        return FindOwnerPieceByPoint1015Q(doc, new Point(path.Points.Average(p => p.X), path.Points.Average(p => p.Y)));
    }

    // Tratto aperto corto con un solo estremo sul contorno del pezzo: tacca lineare dal contorno verso l'altro estremo.
    private static bool TryAddNotch(IsoPiece owner, HpglExperimentalRawPath path, HpglExperimentalImportOptions options, HpglExperimentalDocumentBuildResult result)
    {
        if (!options.RecognizeNotches || owner == null || path == null)
            return false;

        // Under pen mapping only paths with the Notch role can become notches.
        if (options.UsePenMapping && path.Role != HpglExperimentalPathRole.Notch)
            return false;

        if (path.IsGeneratedFromCircle || path.Points.Count < 2 || path.IsClosed(options.CloseToleranceMm))
            return false;

        double length = PathLength(path.Points);
        if (length <= 0.000001 || length > GetRelaxedMaxNotchLength1023(options))
            return false;

        // Example: join 0.2 and close 0.5 give max(0.75, max(0.6, 1.0)) = 1.0.
        double touchTolerance = Math.Max(0.75, Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));
        // Exactly one end must lie within touchTolerance of the contour. The equality test rejects
        // paths where both ends touch and paths where neither does.
        if (!TryClosestPointOnIsoContour988(path.Points[0], owner.Contour, out Point rootA, out _, out _, out double da) ||
            !TryClosestPointOnIsoContour988(path.Points[^1], owner.Contour, out Point rootB, out _, out _, out double db) ||
            (da <= touchTolerance) == (db <= touchTolerance))
            return false;

        // The root is the contour projection of the nearer end, and the tip is the other raw end.
        // Equal distances favour the first point.
        Point root = da <= db ? rootA : rootB;
        Point tip = da <= db ? path.Points[^1] : path.Points[0];
        AddLinearNotch989(owner, root, tip);
        return true;
    }

    // Tacca lineare aperta da radice a punta, se il pezzo non ne ha già una uguale (false = duplicato).
    private static bool TryAddOpenLinearNotch(IsoPiece owner, Point root, Point tip, double touchTolerance, HpglExperimentalDocumentBuildResult result)
    {
        // The duplicate test uses at least 0.5 mm. The four counters rise only when the notch is
        // actually added.
        if (HasDuplicateNotch953(owner, root, tip, Math.Max(0.5, touchTolerance)))
            return false;

        AddLinearNotch989(owner, root, tip);
        result.NotchCount++;
        result.NotchSlitCount++;
        result.NotchLinearCount++;
        result.NotchOpenLinearCount++;
        return true;
    }

    private static void AppendNotchScanValidation(HpglExperimentalDocumentBuildResult result, string stage, int scanned, int applied, int duplicates, int rejected)
    {
        AppendFrameValidation1015Q(result,
            stage + ":scan=" + scanned.ToString(CultureInfo.InvariantCulture) +
            ",applied=" + applied.ToString(CultureInfo.InvariantCulture) +
            ",dup=" + duplicates.ToString(CultureInfo.InvariantCulture) +
            ",rejected=" + rejected.ToString(CultureInfo.InvariantCulture));
    }

    private static void AddLinearNotch989(IsoPiece owner, Point root, Point tip)
    {
        // Size is at least 0.1, and the angle comes from Atan2 in degrees, in the range (-180,
        // 180]. Example: root (0,0) and tip (0,5) give Size 5 and AngleDeg 90. The notch is
        // internal when its tip lies inside the contour polygon.
        owner.Notches.Add(new IsoNotch
        {
            Position = new IsoPoint(root.X, root.Y),
            EndPosition = new IsoPoint(tip.X, tip.Y),
            Type = NotchType.Slit,
            Size = Math.Max(0.1, Distance(root, tip)),
            Width = 0.0,
            AngleDeg = Math.Atan2(tip.Y - root.Y, tip.X - root.X) * 180.0 / Math.PI,
            IsInternal = PointInPolygon(tip, owner.Contour.Select(p => new Point(p.X, p.Y)).ToList())
        });
    }

    // Tacche staccate o appoggiate vicino al contorno (entro la tolleranza "near"), non parallele al lato.
    private static void RecognizeFrameNearContourNotches989(
        IsoDocument doc,
        IReadOnlyList<HpglExperimentalRawPath> paths,
        HashSet<HpglExperimentalRawPath> contourSet,
        HashSet<HpglExperimentalRawPath> alreadyConsumed,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result,
        HashSet<HpglExperimentalRawPath> consumedByNotch)
    {
        if (doc == null || paths == null || options == null || result == null || !options.RecognizeNotches || doc.Pieces.Count == 0)
            return;

        double maxNotch = GetRelaxedMaxNotchLength1023(options);
        double touchTolerance = Math.Max(0.75, Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));
        // Example: maxNotch 6 gives min(3, 1.8) = 1.8, so with touchTolerance 1.0 the near
        // tolerance is 1.8. With maxNotch 20 it is capped at 3.
        double nearTolerance = Math.Max(touchTolerance, Math.Min(3.0, maxNotch * 0.3));
        // The piece boxes are inflated by nearTolerance so that paths far from a piece are skipped
        // before any projection.
        var reach = doc.Pieces.ToDictionary(p => p, p =>
        {
            Rect b = GetPieceBounds977(p);
            if (!b.IsEmpty)
                b.Inflate(nearTolerance, nearTolerance);
            return b;
        });
        int scanned = 0, applied = 0, duplicates = 0, rejected = 0;
        foreach (HpglExperimentalRawPath path in paths)
        {
            if (path == null || contourSet.Contains(path) || alreadyConsumed.Contains(path) || consumedByNotch.Contains(path))
                continue;
            // Only open, non-circle paths of 2 to 4 points are considered.
            if (path.IsGeneratedFromCircle || path.Points.Count < 2 || path.Points.Count > 4 || path.IsClosed(options.CloseToleranceMm))
                continue;

            bool explicitlyNotch = options.UsePenMapping && path.Role == HpglExperimentalPathRole.Notch;
            double length = PathLength(path.Points);
            // Under pen mapping only Notch-role paths pass. Without it, any short open path is a
            // candidate.
            if ((options.UsePenMapping && !explicitlyNotch) || length <= 0.000001 || length > maxNotch)
                continue;

            IsoPiece? owner = null;
            Point root = default, tip = default, edgeA = default, edgeB = default;
            double best = double.PositiveInfinity;
            bool aNear = false, bNear = false;
            Rect pathBounds = GetBounds(path.Points);
            foreach (IsoPiece piece in doc.Pieces)
            {
                if (piece?.Contour == null || piece.Contour.Count < 3 || !reach[piece].IntersectsWith(pathBounds) ||
                    !TryClosestPointOnIsoContour988(path.Points[0], piece.Contour, out Point ca, out Point a0, out Point a1, out double da) ||
                    !TryClosestPointOnIsoContour988(path.Points[^1], piece.Contour, out Point cb, out Point b0, out Point b1, out double db) ||
                    Math.Min(da, db) >= best)
                    continue;

                // la radice può staccarsi dal contorno fino a nearTolerance, la punta deve restarne fuori
                bool fromA = da <= db;
                best = Math.Min(da, db);
                owner = piece;
                // The end nearer the contour may sit up to nearTolerance away. The far end counts
                // as near only within touchTolerance.
                aNear = fromA ? da <= nearTolerance : da <= touchTolerance;
                bNear = fromA ? db <= touchTolerance : db <= nearTolerance;
                root = fromA ? ca : cb;
                tip = fromA ? path.Points[^1] : path.Points[0];
                edgeA = fromA ? a0 : b0;
                edgeB = fromA ? a1 : b1;
            }

            if (owner == null || (!aNear && !bNear))
                continue;

            // Scanned counts only paths that found an owner and have a near end.
            scanned++;
            if (ShouldRejectAmbiguousFrameNotch987(owner, path, options, explicitlyNotch, aNear, bNear, length, maxNotch, nearTolerance) ||
                (aNear && bNear && !explicitlyNotch) ||
                Math.Abs(Dot951(UnitVector951(edgeA, edgeB), UnitVector951(root, tip))) > 0.8)
            {
                rejected++;
                continue;
            }

            // The path is marked consumed before the duplicate check, so even a duplicate is not
            // offered to later passes.
            consumedByNotch.Add(path);
            if (TryAddOpenLinearNotch(owner, root, tip, touchTolerance, result))
                applied++;
            else
                duplicates++;
        }

        AppendNotchScanValidation(result, "frameNearNotch989", scanned, applied, duplicates, rejected);
    }

    private static bool TryClosestContourSample989(
        IsoPiece piece,
        Point start,
        Point finish,
        Point mid,
        out Point contourPoint,
        out Point projectionA,
        out Point projectionB,
        out double distance)
    {
        contourPoint = projectionA = projectionB = default;
        distance = double.PositiveInfinity;
        if (piece?.Contour == null)
            return false;

        // Samples are tried as start, finish, mid. The strict less-than keeps the earlier sample
        // on ties. False is returned if the contour is null or no projection succeeded.
        foreach (Point sample in new[] { start, finish, mid })
        {
            if (TryClosestPointOnIsoContour988(sample, piece.Contour, out Point c, out Point a, out Point b, out double d) && d < distance)
            {
                contourPoint = c;
                projectionA = a;
                projectionB = b;
                distance = d;
            }
        }

        return !double.IsInfinity(distance);
    }

    // Radice della tacca staccata: proiezione sul contorno dell'estremo più vicino; rootDistance = distanza del punto medio.
    private static bool TryFindBestDetachedNotchProjection1015F(
        IReadOnlyList<Point> polygon,
        Point a,
        Point b,
        Point mid,
        out Point contourRoot,
        out Point edgeA,
        out Point edgeB,
        out double endpointDistance,
        out double rootDistance)
    {
        contourRoot = edgeA = edgeB = default;
        endpointDistance = rootDistance = double.PositiveInfinity;
        // All three projections must succeed. The root comes from the nearer endpoint (a on ties),
        // but rootDistance reports the midpoint's distance, so the two distances can differ.
        if (!TryClosestContourPointToPoint1036(polygon, a, out Point ra, out Point a0, out Point a1, out double da) ||
            !TryClosestContourPointToPoint1036(polygon, b, out Point rb, out Point b0, out Point b1, out double db) ||
            !TryClosestContourPointToPoint1036(polygon, mid, out _, out _, out _, out double dm))
            return false;

        bool fromA = da <= db;
        contourRoot = fromA ? ra : rb;
        edgeA = fromA ? a0 : b0;
        edgeB = fromA ? a1 : b1;
        endpointDistance = Math.Min(da, db);
        rootDistance = dm;
        return true;
    }

    // Fori da testo vettoriale nei pezzi del frame: un foro circondato da molti tratti corti è una lettera, non un foro.
    private static void PruneFrameContainerVectorTextHoles1015L(
        IsoDocument doc,
        IReadOnlyList<HpglExperimentalRawPath> paths,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        if (doc == null || paths == null || options == null || result == null)
            return;

        foreach (IsoPiece piece in doc.Pieces)
        {
            if (piece?.Holes == null || piece.Holes.Count == 0)
                continue;

            // Only pieces with holes are counted. The rectangle count is for diagnostics only, and
            // its out value is discarded.
            result.FrameHoleTextPrunePieces1015L++;
            if (IsPieceAxisAlignedRectangle977(piece, 4.0, out _))
                result.FrameHoleTextPruneRectangles1015L++;

            // The loop runs backwards, so RemoveAt does not shift holes that are still to be
            // visited.
            for (int i = piece.Holes.Count - 1; i >= 0; i--)
            {
                var center = new Point(piece.Holes[i].Center.X, piece.Holes[i].Center.Y);
                // A neighbourhood score of 6 or more removes the hole.
                if (ComputeVectorTextNeighborhoodScore1015L(paths, piece, center, options) < 6)
                    continue;

                piece.Holes.RemoveAt(i);
                result.FrameHoleTextPruneRemoved1015L++;
                // The document hole count is kept at zero or above.
                result.HoleCount = Math.Max(0, result.HoleCount - 1);
            }
        }

        AppendFrameValidation1015Q(result,
            "frameHoleText1015L:pieces=" + result.FrameHoleTextPrunePieces1015L.ToString(CultureInfo.InvariantCulture) +
            ",rect=" + result.FrameHoleTextPruneRectangles1015L.ToString(CultureInfo.InvariantCulture) +
            ",removed=" + result.FrameHoleTextPruneRemoved1015L.ToString(CultureInfo.InvariantCulture));
    }

    // Pannelli grandi: la tacca interna vicina alle linee interne è il foro mancante (1015S); poi la pulizia 1015Y.
    private static void PromoteInternalHoleLikeNotches1015S(
        IsoDocument doc,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        if (doc == null || options == null || result == null)
            return;

        double maxNotch = Math.Max(1.0, GetMaxNotchLength954(options));
        // The option is used when positive; otherwise the limit is max(3, maxNotch). The notch
        // limit is at least 1.
        double maxHole = options.MaximumHoleDiameterMm > 0 ? options.MaximumHoleDiameterMm : Math.Max(3.0, maxNotch);
        int promoted = 0;
        foreach (IsoPiece piece in doc.Pieces)
        {
            if (!ShouldRunLargePanelHoleFallback1015S(piece))
                continue;

            // At most one notch per piece is promoted in each call.
            int index = FindBestLargePanelHoleNotch1015S(piece, piece.Contour.Select(p => new Point(p.X, p.Y)).ToList(), maxHole, maxNotch);
            if (index < 0)
                continue;

            IsoNotch notch = piece.Notches[index];
            piece.Notches.RemoveAt(index);
            // The hole sits at the notch midpoint, and its diameter is the notch length clamped to
            // [0.5, 3]: a length of 2.4 gives 2.4, 7 gives 3 and 0.2 gives 0.5.
            piece.Holes.Add(new IsoHole
            {
                Center = new IsoPoint((notch.Position.X + notch.EndPosition.X) / 2.0, (notch.Position.Y + notch.EndPosition.Y) / 2.0),
                Diameter = Math.Max(0.5, Math.Min(3.0, Distance(notch.Position.ToWpf(), notch.EndPosition.ToWpf()))),
                Type = IsoHoleType.Drill
            });
            promoted++;
            result.HoleCount++;
            result.NotchCount = Math.Max(0, result.NotchCount - 1);
            result.NotchSlitCount = Math.Max(0, result.NotchSlitCount - 1);
        }

        int piecesTouched = 0, notchesRemoved = 0, segmentsRemoved = 0;
        // The foldback cleanup runs over the document even if nothing was promoted. Its removed
        // notches are subtracted from the notch counters, which are kept at zero or above.
        PruneLargePanelFoldbackHoleArtifact1015Y(doc, options, ref piecesTouched, ref notchesRemoved, ref segmentsRemoved);
        result.NotchCount = Math.Max(0, result.NotchCount - notchesRemoved);
        result.NotchSlitCount = Math.Max(0, result.NotchSlitCount - notchesRemoved);
        AppendFrameValidation1015Q(result,
            "holeLikeNotch1015S=" + promoted.ToString(CultureInfo.InvariantCulture) +
            ",foldbackHole1015Y:pieces=" + piecesTouched.ToString(CultureInfo.InvariantCulture) +
            ",notches=" + notchesRemoved.ToString(CultureInfo.InvariantCulture) +
            ",lines=" + segmentsRemoved.ToString(CultureInfo.InvariantCulture));
    }

    #endregion

    #region 1025 ALGOTEX EDGE TICKS

    // Tratti grezzi corti e dritti che toccano il contorno con un estremo (stub 1025).
    private static void RecognizeAlgotexRawEdgeTickPaths1025F(
        IsoDocument doc,
        IReadOnlyList<HpglExperimentalRawPath> paths,
        HashSet<HpglExperimentalRawPath> contourSet,
        HashSet<HpglExperimentalRawPath> alreadyConsumed,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result,
        HashSet<HpglExperimentalRawPath> consumedByNotch)
    {
        // Unlike the near-contour pass, this pass does not run at all under pen mapping.
        if (doc == null || paths == null || options == null || result == null || !options.RecognizeNotches || options.UsePenMapping)
            return;

        double maxNotch = GetRelaxedMaxNotchLength1023(options);
        double touchTolerance = Math.Max(0.75, Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));
        int scanned = 0, applied = 0, duplicates = 0, rejected = 0;
        foreach (HpglExperimentalRawPath path in paths)
        {
            if (path == null || contourSet.Contains(path) || alreadyConsumed.Contains(path) || consumedByNotch.Contains(path))
                continue;
            if (path.IsGeneratedFromCircle || path.Points.Count < 2 || path.Points.Count > 4 || path.IsClosed(options.CloseToleranceMm))
                continue;

            double length = PathLength(path.Points);
            // The length must lie in [0.35, maxNotch] and the path must pass
            // IsNearlyStraightPath1024 with 0.5.
            if (length < 0.35 || length > maxNotch || !IsNearlyStraightPath1024(path.Points, 0.5))
                continue;

            // Scanned counts every path that reaches the stub test, so rejected includes every
            // stub failure.
            scanned++;
            if (!TryFindAlgotexContourStub1025(doc, path, length, maxNotch, touchTolerance, out var owner, out var root, out var tip, out _) || owner == null)
            {
                rejected++;
                continue;
            }

            // As in the near-contour pass, the path is consumed even if the notch turns out to be
            // a duplicate.
            consumedByNotch.Add(path);
            if (TryAddOpenLinearNotch(owner, root, tip, touchTolerance, result))
                applied++;
            else
                duplicates++;
        }

        AppendNotchScanValidation(result, "algotexRawTick1025F", scanned, applied, duplicates, rejected);
    }

    // Tick integrati nel contorno (andata e ritorno), quasi perpendicolari al lato che interrompono.
    private static void RecognizeAlgotexIntegratedEdgeTicks1025E(
        IsoDocument doc,
        HpglExperimentalImportOptions options,
        HpglExperimentalDocumentBuildResult result)
    {
        if (doc == null || options == null || result == null || !options.RecognizeNotches)
            return;

        double maxNotch = GetRelaxedMaxNotchLength1023(options);
        // Example: maxNotch 6 gives a minimum depth of max(0.15, min(0.75, 0.3)) = 0.3.
        double minDepth = Math.Max(0.15, Math.Min(0.75, maxNotch * 0.05));
        // Example: maxNotch 6, join 0.2 and close 0.5 give min(max(1.25, 2.1), max(0.8, 1.5)) =
        // 1.5, which is kept above the 0.12 floor.
        double rootTolerance = Math.Max(0.12, Math.Min(Math.Max(1.25, maxNotch * 0.35), Math.Max(options.JoinToleranceMm * 4.0, options.CloseToleranceMm * 3.0)));
        double duplicateTolerance = Math.Max(0.5, Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));
        int applied = 0, duplicates = 0;
        foreach (IsoPiece piece in doc.Pieces)
        {
            var contour = piece.Contour.Select(p => new Point(p.X, p.Y)).ToList();
            // The repeated closing point is dropped, so the wrap-around indexing does not meet a
            // zero-length edge.
            if (contour.Count >= 2 && Distance(contour[0], contour[^1]) <= 0.000001)
                contour.RemoveAt(contour.Count - 1);

            int n = contour.Count;
            // Needs at least 5 distinct vertices. Each i tests vertices i, i+1 and i+2 as a spike,
            // wrapping past the end. The contour is a snapshot, so added notches do not change
            // what is scanned.
            for (int i = 0; n >= 5 && i < n; i++)
            {
                if (!TryRecognizeLinearSpikeNotch953(contour[i], contour[(i + 1) % n], contour[(i + 2) % n], maxNotch, minDepth, rootTolerance,
                        out Point root, out Point tip, out _, out _))
                    continue;

                // The side being interrupted runs from the vertex before the spike to the vertex
                // after it. The spike is kept only if |cos| is at most 0.5, meaning at least 60°
                // from that side.
                Point edge = UnitVector951(contour[(i + n - 1) % n], contour[(i + 3) % n]);
                if (Math.Abs(Dot951(edge, UnitVector951(root, tip))) > 0.5)
                    continue;

                if (HasDuplicateNotch953(piece, root, tip, duplicateTolerance))
                {
                    duplicates++;
                    continue;
                }

                AddLinearNotch989(piece, root, tip);
                result.NotchCount++;
                result.NotchSlitCount++;
                result.NotchLinearCount++;
                result.NotchLinearContourCount++;
                applied++;
            }
        }

        AppendFrameValidation1015Q(result,
            "algotexIntegratedTick1025E:applied=" + applied.ToString(CultureInfo.InvariantCulture) +
            ",dup=" + duplicates.ToString(CultureInfo.InvariantCulture));
    }

    #endregion

    #region 1015Q LB LABEL

    // Posizione dell'etichetta del pezzo: media dei punti LB, o il punto LB più vicino se la media cade fuori dal pezzo.
    private static Point ComputeHpglLabelPosition1015Q(IsoPiece owner, IReadOnlyList<HpglExperimentalLabelRecord> labels)
    {
        // The label list must not be empty, since Average and First throw on an empty sequence.
        var average = new Point(labels.Average(l => l.Position.X), labels.Average(l => l.Position.Y));
        if (PointInPolygon(average, owner.Contour.Select(p => new Point(p.X, p.Y)).ToList()))
            return average;

        // When the average falls outside the piece, the nearest LB point is used. Example: labels
        // at (0,0) and (100,0) average to (50,0); if that point is outside the piece, both are 50
        // away, and the stable sort returns the first one.
        return labels.Select(l => l.Position).OrderBy(p => Distance(p, average)).First();
    }

    #endregion
}
