/*
 * Reads raw point paths and document piece contours, and records what it finds as text lines and
 * counters on a build result; the geometry itself is never changed. The contour trace reports
 * foldbacks and self-crossings point by point, and the document variant first copies each piece
 * contour into a temporary path so it can reuse that trace. The square overview lists
 * rectangle-like paths and says whether each one is in the candidate set. The large-frame probe
 * groups open, mostly axis-aligned paths near the outer frame into clusters and scores each
 * cluster as a possible rectangle. The file also declares helper types: a rounded endpoint key, a
 * union-find, and boundary groups that merge intervals along one axis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed partial class HpglExperimentalDocumentBuilder
{
    private static readonly object BuilderProfileLock1018A = new();
    private static string BuilderProfilePath1018A = string.Empty;

    #region SURVIVIENTE 1007 COMPLETO

    /// <summary>
    /// Writes a block only for paths that have at least one foldback or crossing. A block holds a
    /// separator, a header, one line per point, then one line per crossing pair and one per
    /// foldback. When both arguments are non-null, the closing SUMMARY line is written even if no
    /// path was traced.
    /// </summary>
    private static void CaptureContourOrderTrace1007(
        string stage,
        IReadOnlyList<HpglExperimentalRawPath> paths,
        HpglExperimentalDocumentBuildResult result)
    {
        // With a null argument nothing is written, not even the summary, and the counter is left
        // unchanged.
        if (paths == null || result == null)
        {
            return;
        }

        int tracedCount = 0;
        for (int i = 0; i < paths.Count; i++)
        {
            HpglExperimentalRawPath path = paths[i];
            // Null paths and paths with fewer than four points are skipped without any output.
            if (path == null || path.Points.Count < 4)
            {
                continue;
            }

            HashSet<int> foldbackPoints = FindFoldbacks1007(path.Points);
            List<Tuple<int, int>> crossingSegments = FindCrossings1007(path.Points);

            if (foldbackPoints.Count == 0 && crossingSegments.Count == 0)
            {
                continue;
            }

            tracedCount++;

            result.ContourOrderTrace1007.Add("============================================================");
            result.ContourOrderTrace1007.Add(
                "STAGE=" + stage +
                "; PATH=" + i.ToString(CultureInfo.InvariantCulture) +
                "; POINTS=" + path.Points.Count.ToString(CultureInfo.InvariantCulture) +
                "; FOLDBACKS=" + foldbackPoints.Count.ToString(CultureInfo.InvariantCulture) +
                "; CROSSINGS=" + crossingSegments.Count.ToString(CultureInfo.InvariantCulture));

            // A pair (i, j) names the segments i→i+1 and j→j+1, so four point indices get marked;
            // for example, pair (2, 7) marks points 2, 3, 7 and 8.
            HashSet<int> crossingSegmentMembers = new HashSet<int>();
            foreach (Tuple<int, int> pair in crossingSegments)
            {
                crossingSegmentMembers.Add(pair.Item1);
                crossingSegmentMembers.Add(pair.Item1 + 1);
                crossingSegmentMembers.Add(pair.Item2);
                crossingSegmentMembers.Add(pair.Item2 + 1);
            }

            for (int p = 0; p < path.Points.Count; p++)
            {
                Point pt = path.Points[p];
                // NaN marks a missing neighbour for the first or last point and is printed as
                // "n/a".
                double prevLen = p > 0 ? Distance(path.Points[p - 1], pt) : double.NaN;
                double nextLen = p + 1 < path.Points.Count ? Distance(pt, path.Points[p + 1]) : double.NaN;

                double turn = double.NaN;
                // A turn needs both neighbours, so it is only computed for interior points.
                if (p > 0 && p + 1 < path.Points.Count)
                {
                    turn = AngleBetweenVectors1002(
                        new Vector(pt.X - path.Points[p - 1].X, pt.Y - path.Points[p - 1].Y),
                        new Vector(path.Points[p + 1].X - pt.X, path.Points[p + 1].Y - pt.Y));
                }

                string flags = string.Empty;
                if (foldbackPoints.Contains(p))
                    flags += "FOLDBACK|";
                if (crossingSegmentMembers.Contains(p))
                    flags += "CROSSING_MEMBER|";
                // ZERO_SEGMENT flags an incoming segment of 0.01 or less. DUPLICATE_RETURN flags a
                // point within 0.05 of the point two steps back, as in the sequence A, B, A.
                if (p > 0 && prevLen <= 0.01)
                    flags += "ZERO_SEGMENT|";
                if (p > 1 && Distance(path.Points[p - 2], pt) <= 0.05)
                    flags += "DUPLICATE_RETURN|";

                // Flags are joined with '|' and the trailing separator is trimmed; a point with no
                // flags shows "none".
                if (flags.Length == 0)
                    flags = "none";
                else
                    flags = flags.TrimEnd('|');

                // "D4" pads the index to four digits, so point 7 prints as P0007.
                result.ContourOrderTrace1007.Add(
                    "P" + p.ToString("D4", CultureInfo.InvariantCulture) +
                    "; X=" + pt.X.ToString("0.###", CultureInfo.InvariantCulture) +
                    "; Y=" + pt.Y.ToString("0.###", CultureInfo.InvariantCulture) +
                    "; prevLen=" + (double.IsNaN(prevLen) ? "n/a" : prevLen.ToString("0.###", CultureInfo.InvariantCulture)) +
                    "; nextLen=" + (double.IsNaN(nextLen) ? "n/a" : nextLen.ToString("0.###", CultureInfo.InvariantCulture)) +
                    "; turn=" + (double.IsNaN(turn) ? "n/a" : turn.ToString("0.###", CultureInfo.InvariantCulture)) +
                    "; origin=" + InferPointOrigin1007(pt, result) +
                    "; flags=" + flags);
            }

            foreach (Tuple<int, int> pair in crossingSegments)
            {
                result.ContourOrderTrace1007.Add(
                    "*** CROSSING *** SEG_A=" + pair.Item1.ToString(CultureInfo.InvariantCulture) +
                    "; SEG_B=" + pair.Item2.ToString(CultureInfo.InvariantCulture));
            }

            // These lines follow the enumeration order of the HashSet, which is not guaranteed to
            // be sorted by index.
            foreach (int fb in foldbackPoints)
            {
                result.ContourOrderTrace1007.Add(
                    "*** FOLDBACK *** POINT=" + fb.ToString(CultureInfo.InvariantCulture));
            }
        }

        // The count is added to the existing total, so repeated calls for different stages
        // accumulate.
        result.ContourOrderTracePathCount1007 += tracedCount;
        result.ContourOrderTrace1007.Add(
            "SUMMARY; stage=" + stage +
            "; tracedPaths=" + tracedCount.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// PATH= in the trace counts only the pieces that were converted, so it can differ from the
    /// index in doc.Pieces once a piece is skipped. Contours with two or three points are
    /// converted, but the trace then skips them because it needs at least four.
    /// </summary>
    private static void CaptureDocumentPieceOrderTrace1007(
        string stage,
        IsoDocument doc,
        HpglExperimentalDocumentBuildResult result)
    {
        if (doc == null || result == null)
        {
            return;
        }

        List<HpglExperimentalRawPath> tempPaths = new();
        foreach (IsoPiece piece in doc.Pieces)
        {
            // Null pieces and contours with fewer than two points are left out of the temporary
            // list.
            if (piece?.Contour == null || piece.Contour.Count < 2)
            {
                continue;
            }

            HpglExperimentalRawPath tempPath = new HpglExperimentalRawPath();
            foreach (IsoPoint pt in piece.Contour)
            {
                tempPath.Points.Add(new Point(pt.X, pt.Y));
            }

            tempPaths.Add(tempPath);
        }

        CaptureContourOrderTrace1007(stage, tempPaths, result);
    }

    /// <summary>
    /// An interior point is a foldback when both adjacent segments are longer than 0.05, the turn
    /// value is at least 145, and the chord between its neighbours is short. For example, with
    /// segments of 10 and 8 the chord limit is max(1, 4.4) = 4.4, so a chord of 3 counts.
    /// </summary>
    private static HashSet<int> FindFoldbacks1007(IReadOnlyList<Point> pts)
    {
        HashSet<int> foldbacks = new();

        for (int i = 1; i < pts.Count - 1; i++)
        {
            double prevLen = Distance(pts[i - 1], pts[i]);
            double nextLen = Distance(pts[i], pts[i + 1]);
            double chord = Distance(pts[i - 1], pts[i + 1]);

            // Points next to a segment of 0.05 or less are never reported as foldbacks.
            if (prevLen <= 0.05 || nextLen <= 0.05)
            {
                continue;
            }

            double turn = AngleBetweenVectors1002(
                new Vector(pts[i].X - pts[i - 1].X, pts[i].Y - pts[i - 1].Y),
                new Vector(pts[i + 1].X - pts[i].X, pts[i + 1].Y - pts[i].Y));

            if (double.IsNaN(turn) || turn < 145.0)
            {
                continue;
            }

            // The floor of 1.0 applies to short spikes: with segments of 1.5 and 1.2 the limit is
            // max(1, 0.66) = 1.
            if (chord <= Math.Max(1.0, Math.Min(prevLen, nextLen) * 0.55))
            {
                foldbacks.Add(i);
            }
        }

        return foldbacks;
    }

    /// <summary>
    /// Tests every pair of segments that do not share a point, with j starting at i + 2, so each
    /// pair is reported once with i &lt; j. This is quadratic in the point count. Segments of
    /// length 1e-6 or less are ignored on both sides of a pair.
    /// </summary>
    private static List<Tuple<int, int>> FindCrossings1007(IReadOnlyList<Point> pts)
    {
        List<Tuple<int, int>> crossings = new();

        for (int i = 0; i < pts.Count - 1; i++)
        {
            if (Distance(pts[i], pts[i + 1]) <= 0.000001)
            {
                continue;
            }

            for (int j = i + 2; j < pts.Count - 1; j++)
            {
                // The first and last segments share the closing point when a path is closed, so
                // that pair is excluded. With 10 points these are segments 0 and 8.
                if (i == 0 && j == pts.Count - 2)
                {
                    continue;
                }

                if (Distance(pts[j], pts[j + 1]) <= 0.000001)
                {
                    continue;
                }

                if (SegmentsProperlyIntersect1002(pts[i], pts[i + 1], pts[j], pts[j + 1]))
                {
                    crossings.Add(Tuple.Create(i, j));
                }
            }
        }

        return crossings;
    }

    /// <summary>
    /// Labels a point as near the frame when its X is within 0.01 of the left or right frame edge,
    /// or its Y is within 0.01 of the top or bottom edge. Only one coordinate is checked, so a
    /// point on an extended edge line also matches. Without a detected, non-empty frame the second
    /// label is always returned.
    /// </summary>
    private static string InferPointOrigin1007(Point p, HpglExperimentalDocumentBuildResult result)
    {
        if (result.OuterFrameDetected)
        {
            if (!result.OuterFrameNormalizedBounds.IsEmpty)
            {
                Rect frame = result.OuterFrameNormalizedBounds;
                if (Math.Abs(p.X - frame.Left) <= 0.01 ||
                    Math.Abs(p.X - frame.Right) <= 0.01 ||
                    Math.Abs(p.Y - frame.Top) <= 0.01 ||
                    Math.Abs(p.Y - frame.Bottom) <= 0.01)
                {
                    return "FrameOrFrameClose(inferred)";
                }
            }
        }

        return "OriginalOrHeal(inferred)";
    }

    /// <summary>
    /// Writes one line per rectangle-like path, giving its gap, bounding box, candidate status and
    /// a reason.
    /// </summary>
    private static void CaptureSquareCandidateOverview1007(
        string stage,
        IReadOnlyList<HpglExperimentalRawPath> allPaths,
        IReadOnlyList<PathInfo> candidates,
        HpglExperimentalDocumentBuildResult result)
    {
        if (allPaths == null || candidates == null || result == null)
        {
            return;
        }

        // Candidate status is membership of the path object in this set, built from each
        // PathInfo.Path.
        HashSet<HpglExperimentalRawPath> candidatePaths = new(candidates.Select(c => c.Path));
        int rectangleLikeCount = 0;
        int missingCount = 0;

        for (int i = 0; i < allPaths.Count; i++)
        {
            HpglExperimentalRawPath path = allPaths[i];
            if (path == null || !IsRectangleLike1007(path.Points))
            {
                continue;
            }

            rectangleLikeCount++;

            bool passed = candidatePaths.Contains(path);
            if (!passed)
            {
                missingCount++;
            }

            Rect bounds = GetBounds(path.Points);
            // closedGap is the distance from the first point to the last; it is 0 when the path
            // ends where it starts.
            double closedGap = Distance(path.Points[0], path.Points[path.Points.Count - 1]);
            string reason = passed
                ? "passed-contour-candidate"
                : ExplainRectangleCandidateFailure1007(path);

            result.SquareCandidateDiagnostics1007.Add(
                "phase=" + stage +
                ", path=" + i.ToString(CultureInfo.InvariantCulture) +
                ", points=" + path.Points.Count.ToString(CultureInfo.InvariantCulture) +
                ", closedGap=" + closedGap.ToString("0.###", CultureInfo.InvariantCulture) +
                ", bbox=" + FormatRect1007(bounds) +
                ", candidate=" + (passed ? "si" : "no") +
                ", reason=" + reason);
        }

        // Unlike the contour trace counter, these totals overwrite earlier values rather than
        // adding to them.
        result.SquareRectangleLikeCount1007 = rectangleLikeCount;
        result.SquareMissingFromCandidateCount1007 = missingCount;
    }

    /// <summary>
    /// A path is rectangle-like when it has 4 to 30 points, a bounding box at least 3 wide and 3
    /// high, a length between 0.7 and 1.4 times the box perimeter, and enough points near a box
    /// edge. For a 20×10 box the perimeter is 60, so the length must be between 42 and 84.
    /// </summary>
    private static bool IsRectangleLike1007(IReadOnlyList<Point> pts)
    {
        if (pts == null || pts.Count < 4 || pts.Count > 30)
        {
            return false;
        }

        Rect bounds = GetBounds(pts);
        if (bounds.IsEmpty || bounds.Width < 3.0 || bounds.Height < 3.0)
        {
            return false;
        }

        double perimeterExpected = 2.0 * (bounds.Width + bounds.Height);
        double actualLength = PathLength(pts);
        if (perimeterExpected <= 0.0 || actualLength < perimeterExpected * 0.7 || actualLength > perimeterExpected * 1.4)
        {
            return false;
        }

        int onBoundaryCount = 0;
        // The tolerance grows with the shorter side: a 10-high box gives max(0.4, 0.4) = 0.4, and
        // a 50-high box gives 2.0.
        double tol = Math.Max(0.4, Math.Min(bounds.Width, bounds.Height) * 0.04);

        foreach (Point p in pts)
        {
            bool onBoundary =
                Math.Abs(p.X - bounds.Left) <= tol ||
                Math.Abs(p.X - bounds.Right) <= tol ||
                Math.Abs(p.Y - bounds.Top) <= tol ||
                Math.Abs(p.Y - bounds.Bottom) <= tol;

            if (onBoundary)
            {
                onBoundaryCount++;
            }
        }

        // The required share is 75% of the points, with a minimum of four; 8 points need 6 near
        // the edges, and 5 points need 4.
        return onBoundaryCount >= Math.Max(4, (int)Math.Ceiling(pts.Count * 0.75));
    }

    /// <summary>
    /// Returns the first check that fails, in this order: point count, an end gap above 0.75, then
    /// an absolute area of 1.0 or less. When none of these fails, a generic label is returned.
    /// </summary>
    private static string ExplainRectangleCandidateFailure1007(HpglExperimentalRawPath path)
    {
        if (path == null || path.Points.Count < 4)
        {
            return "too-few-points";
        }

        double gap = Distance(path.Points[0], path.Points[path.Points.Count - 1]);
        if (gap > 0.75)
        {
            return "open-contour-gap=" + gap.ToString("0.###", CultureInfo.InvariantCulture);
        }

        double area = Math.Abs(SignedArea(path.Points));
        if (area <= 1.0)
        {
            return "area-too-small=" + area.ToString("0.###", CultureInfo.InvariantCulture);
        }

        return "rejected-by-IsContourCandidate-or-filter";
    }
    #endregion

    #region SURVIVIENTE 1012A COMPLETO

    /// <summary>
    /// Holds the measurements of one path that passed the filter; Index is the path's position in
    /// allPaths, and Candidate records whether it was in the candidate set.
    /// </summary>
    private sealed class LargeFrameRectProbe1012A
    {
        public HpglExperimentalRawPath Path { get; set; }
        public int Index { get; set; }
        public Rect Bounds { get; set; }
        public double Gap { get; set; }
        public double Length { get; set; }
        public double OrthogonalRatio { get; set; }
        public bool Candidate { get; set; }
        public Point Start { get; set; }
        public Point End { get; set; }
    }

    /// <summary>
    /// Keeps only paths that are large, open, mostly axis-aligned and near the frame. It then
    /// groups them into clusters, scores each cluster as a possible rectangle, and writes summary,
    /// cluster and member lines to the square diagnostics list.
    /// </summary>
    private static void CaptureLargeFrameRectangleClusters1012A(
        IReadOnlyList<HpglExperimentalRawPath> allPaths,
        IReadOnlyList<PathInfo> candidates,
        HpglExperimentalDocumentBuildResult result)
    {
        if (allPaths == null || candidates == null || result == null)
        {
            return;
        }

        HashSet<HpglExperimentalRawPath> candidatePaths = new(candidates.Select(c => c.Path));
        // If this frame is empty, no path can touch it, so there are no probes and the summary
        // lines report zeros.
        Rect frame = result.OuterFrameBounds;

        const double frameTouchTolerance = 40.0;
        const double clusterTouchTolerance = 12.0;

        List<LargeFrameRectProbe1012A> probes = new();

        for (int i = 0; i < allPaths.Count; i++)
        {
            HpglExperimentalRawPath path = allPaths[i];
            if (path == null || path.Points == null || path.Points.Count < 2)
            {
                continue;
            }

            Rect b = GetBounds(path.Points);
            if (b.IsEmpty)
            {
                continue;
            }

            double w = b.Width;
            double h = b.Height;
            double longSide = Math.Max(w, h);
            double shortSide = Math.Min(w, h);
            double gap = Distance(path.Points[0], path.Points[path.Points.Count - 1]);
            double length = PathLength(path.Points);
            double orthRatio = CalculateOrthogonalLengthRatio1012A(path.Points);

            bool touchesFrame = !frame.IsEmpty && BoundsTouchesFrame1012A(b, frame, frameTouchTolerance);
            // Size passes either for a box of at least 30×30 or for a long thin box; for example,
            // 200×10 passes the second test.
            bool nearLargeRect = (w >= 30.0 && h >= 30.0) || (longSide >= 150.0 && shortSide >= 8.0);
            // Only open paths are probed: the gap between the first and last point must exceed
            // 0.75.
            bool hasOpenGap = gap > 0.75;
            bool orthogonalEnough = orthRatio >= 0.75;

            if (!nearLargeRect || !hasOpenGap || !orthogonalEnough || !touchesFrame)
            {
                continue;
            }

            probes.Add(new LargeFrameRectProbe1012A
            {
                Path = path,
                Index = i,
                Bounds = b,
                Gap = gap,
                Length = length,
                OrthogonalRatio = orthRatio,
                Candidate = candidatePaths.Contains(path),
                Start = path.Points[0],
                End = path.Points[path.Points.Count - 1]
            });
        }

        HashSet<int> visited = new();
        int clusterId = 0;
        int plausibleCount = 0;

        result.SquareCandidateDiagnostics1007.Add(
            "PATCH1012A SUMMARY-BEGIN; probes=" + probes.Count.ToString(CultureInfo.InvariantCulture));

        // Breadth-first search finds connected groups, and the linking is transitive: A near B and
        // B near C puts all three in one cluster even when A and C are far apart.
        for (int i = 0; i < probes.Count; i++)
        {
            if (visited.Contains(i))
            {
                continue;
            }

            Queue<int> queue = new();
            List<int> members = new();

            queue.Enqueue(i);
            // A probe is marked visited when it is queued, so it enters exactly one cluster and is
            // never queued twice.
            visited.Add(i);

            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                members.Add(cur);

                for (int j = 0; j < probes.Count; j++)
                {
                    if (visited.Contains(j))
                    {
                        continue;
                    }

                    if (EndpointDistance1012A(probes[cur], probes[j]) <= clusterTouchTolerance ||
                        RectsTouchOrOverlap1012A(probes[cur].Bounds, probes[j].Bounds, clusterTouchTolerance))
                    {
                        visited.Add(j);
                        queue.Enqueue(j);
                    }
                }
            }

            clusterId++;

            Rect clusterBounds = Rect.Empty;
            double totalLength = 0.0;

            foreach (int m in members)
            {
                var probe = probes[m];
                clusterBounds = clusterBounds.IsEmpty ? probe.Bounds : Rect.Union(clusterBounds, probe.Bounds);
                totalLength += probe.Length;
            }

            // Coverage compares the total drawn length with the cluster box perimeter; for
            // example, a 300×100 box expects 800, so a total of 760 gives 0.95.
            double expectedPerimeter = clusterBounds.IsEmpty ? 0.0 : 2.0 * (clusterBounds.Width + clusterBounds.Height);
            double perimeterCoverageRatio = expectedPerimeter > 0.0 ? totalLength / expectedPerimeter : 0.0;

            int freeEndpoints = 0;
            foreach (int m in members)
            {
                freeEndpoints += CountFreeEndpoints1012A(probes[m], probes, members, clusterTouchTolerance);
            }

            // A cluster is plausible when one side is at least 150 and the other at least 30,
            // coverage is between 0.55 and 2.20, and there are at most 8 free endpoints. A single
            // open path scores 2 free endpoints.
            bool plausible =
                members.Count >= 1 &&
                !clusterBounds.IsEmpty &&
                ((clusterBounds.Width >= 150.0 && clusterBounds.Height >= 30.0) ||
                 (clusterBounds.Height >= 150.0 && clusterBounds.Width >= 30.0)) &&
                perimeterCoverageRatio >= 0.55 &&
                perimeterCoverageRatio <= 2.20 &&
                freeEndpoints <= 8;

            if (plausible)
            {
                plausibleCount++;
            }

            result.SquareCandidateDiagnostics1007.Add(
                "PATCH1012A CLUSTER; id=" + clusterId.ToString(CultureInfo.InvariantCulture) +
                ", members=" + members.Count.ToString(CultureInfo.InvariantCulture) +
                ", bbox=" + FormatRect1007(clusterBounds) +
                ", totalLength=" + totalLength.ToString("0.###", CultureInfo.InvariantCulture) +
                ", expectedPerimeter=" + expectedPerimeter.ToString("0.###", CultureInfo.InvariantCulture) +
                ", coverage=" + perimeterCoverageRatio.ToString("0.###", CultureInfo.InvariantCulture) +
                ", freeEndpoints=" + freeEndpoints.ToString(CultureInfo.InvariantCulture) +
                ", plausibleLargeRectangle=" + (plausible ? "YES" : "NO"));

            foreach (int m in members)
            {
                var probe = probes[m];

                result.SquareCandidateDiagnostics1007.Add(
                    "PATCH1012A MEMBER; cluster=" + clusterId.ToString(CultureInfo.InvariantCulture) +
                    ", path=" + probe.Index.ToString(CultureInfo.InvariantCulture) +
                    ", points=" + probe.Path.Points.Count.ToString(CultureInfo.InvariantCulture) +
                    ", bbox=" + FormatRect1007(probe.Bounds) +
                    ", gap=" + probe.Gap.ToString("0.###", CultureInfo.InvariantCulture) +
                    ", length=" + probe.Length.ToString("0.###", CultureInfo.InvariantCulture) +
                    ", orthoRatio=" + probe.OrthogonalRatio.ToString("0.###", CultureInfo.InvariantCulture) +
                    ", candidate=" + (probe.Candidate ? "si" : "no") +
                    ", start=" + FormatPoint1002(probe.Start) +
                    ", end=" + FormatPoint1002(probe.End));
            }
        }

        // All three totals overwrite earlier values.
        result.LargeFrameRectangleProbeCount1012A = probes.Count;
        result.LargeFrameRectangleClusterCount1012A = clusterId;
        result.LargeFrameRectanglePlausibleCount1012A = plausibleCount;

        result.SquareCandidateDiagnostics1007.Add(
            "PATCH1012A SUMMARY-END; probes=" + probes.Count.ToString(CultureInfo.InvariantCulture) +
            ", clusters=" + clusterId.ToString(CultureInfo.InvariantCulture) +
            ", plausible=" + plausibleCount.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns the length-weighted share of segments that are nearly horizontal or vertical, from 0
    /// to 1. Segments of length 1e-9 or less are ignored, and the result is 0 when no length
    /// remains.
    /// </summary>
    private static double CalculateOrthogonalLengthRatio1012A(IReadOnlyList<Point> pts)
    {
        if (pts == null || pts.Count < 2)
        {
            return 0.0;
        }

        double total = 0.0;
        double orthogonal = 0.0;

        for (int i = 1; i < pts.Count; i++)
        {
            double dx = Math.Abs(pts[i].X - pts[i - 1].X);
            double dy = Math.Abs(pts[i].Y - pts[i - 1].Y);
            double len = Math.Sqrt(dx * dx + dy * dy);

            if (len <= 1e-9)
            {
                continue;
            }

            total += len;

            // A segment counts when its smaller offset is within max(0.35, 8% of its length); dx
            // 10 and dy 0.5 passes against a limit of about 0.8, while dx 10 and dy 10 fails.
            bool looksOrthogonal = Math.Min(dx, dy) <= Math.Max(0.35, len * 0.08);
            if (looksOrthogonal)
            {
                orthogonal += len;
            }
        }

        return total > 0.0 ? orthogonal / total : 0.0;
    }

    /// <summary>
    /// Compares each edge only with the frame edge of the same side, such as left with left; a
    /// match on any single edge is enough.
    /// </summary>
    private static bool BoundsTouchesFrame1012A(Rect b, Rect frame, double tol)
    {
        return
            Math.Abs(b.Left - frame.Left) <= tol ||
            Math.Abs(b.Right - frame.Right) <= tol ||
            Math.Abs(b.Top - frame.Top) <= tol ||
            Math.Abs(b.Bottom - frame.Bottom) <= tol;
    }

    /// <summary>
    /// Returns the smallest of the four start/end distances, so the direction of either path does
    /// not matter.
    /// </summary>
    private static double EndpointDistance1012A(LargeFrameRectProbe1012A a, LargeFrameRectProbe1012A b)
    {
        return Math.Min(
            Math.Min(Distance(a.Start, b.Start), Distance(a.Start, b.End)),
            Math.Min(Distance(a.End, b.Start), Distance(a.End, b.End)));
    }

    private static bool RectsTouchOrOverlap1012A(Rect a, Rect b, double tol)
    {
        // Grows a by tol on every side before testing, so boxes up to tol apart still count as
        // touching.
        Rect expanded = new Rect(a.Left - tol, a.Top - tol, a.Width + 2.0 * tol, a.Height + 2.0 * tol);
        return expanded.IntersectsWith(b);
    }

    /// <summary>
    /// Returns 0, 1 or 2. An endpoint is free when no other member's start or end lies within tol.
    /// A path's own ends are never compared with each other, so a lone member always returns 2.
    /// </summary>
    private static int CountFreeEndpoints1012A(
        LargeFrameRectProbe1012A probe,
        IReadOnlyList<LargeFrameRectProbe1012A> all,
        IReadOnlyList<int> members,
        double tol)
    {
        int free = 0;

        Point[] endpoints =
        {
            probe.Start,
            probe.End
        };

        foreach (Point p in endpoints)
        {
            bool connected = false;

            foreach (int memberIndex in members)
            {
                var other = all[memberIndex];
                if (ReferenceEquals(other, probe))
                {
                    continue;
                }

                if (Distance(p, other.Start) <= tol || Distance(p, other.End) <= tol)
                {
                    connected = true;
                    break;
                }
            }

            if (!connected)
            {
                free++;
            }
        }

        return free;
    }

    /// <summary>
    /// Formats as "left,top,widthxheight" with up to three decimals, for example "10,20,30x40"; an
    /// empty Rect prints "empty".
    /// </summary>
    private static string FormatRect1007(Rect r)
    {
        if (r.IsEmpty)
        {
            return "empty";
        }

        return
            r.Left.ToString("0.###", CultureInfo.InvariantCulture) + "," +
            r.Top.ToString("0.###", CultureInfo.InvariantCulture) + "," +
            r.Width.ToString("0.###", CultureInfo.InvariantCulture) + "x" +
            r.Height.ToString("0.###", CultureInfo.InvariantCulture);
    }
    #endregion

    #region SURVIVIENTE 1016A COMPLETO

    /// <summary>
    /// Public tallies, one per category, that all start at zero and have no behaviour of their own.
    /// </summary>
    private sealed class HpglGeometryClassificationStats1021
    {
        public int Open;
        public int Contour;
        public int Connector;
        public int InternalLine;
        public int Text;
        public int TechnicalBox;
        public int Symbol;
        public int Unknown;
        public int Excluded;
    }

    #endregion

    #region SURVIVIENTE 1015A COMPLETO

    /// <summary>
    /// Holds two path indices, an integer end value for each path, and the distance between those
    /// ends.
    /// </summary>
    private sealed class GapEdge1015A
    {
        public int PathA;
        public int EndA;
        public int PathB;
        public int EndB;
        public double Distance;
    }

    #endregion

    #region SURVIVIENTE 1033 COMPLETO

    /// <summary>
    /// Identifies a path endpoint by the path index and whether it is the start.
    /// </summary>
    private readonly struct EndpointRef1033
    {
        public EndpointRef1033(int pathIndex, bool isStart)
        {
            PathIndex = pathIndex;
            IsStart = isStart;
        }

        public int PathIndex { get; }
        public bool IsStart { get; }
    }

    /// <summary>
    /// Two points share a key when both coordinates match after rounding to thousandths. Points
    /// just either side of a rounding boundary get different keys; for example, 1.2344 gives 1234
    /// and 1.2345 gives 1235.
    /// </summary>
    private readonly struct EndpointKey1033 : IEquatable<EndpointKey1033>
    {
        private const double Scale = 1000.0;

        public EndpointKey1033(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }
        public int Y { get; }

        /// <summary>
        /// Rounds away from zero at midpoints. Coordinates beyond about ±2,147,483 do not fit in
        /// int, and an unchecked cast of such values gives an unspecified result.
        /// </summary>
        public static EndpointKey1033 From(Point point)
        {
            return new EndpointKey1033(
                (int)Math.Round(point.X * Scale, MidpointRounding.AwayFromZero),
                (int)Math.Round(point.Y * Scale, MidpointRounding.AwayFromZero));
        }

        public bool Equals(EndpointKey1033 other)
        {
            return X == other.X && Y == other.Y;
        }

        public override bool Equals(object? obj)
        {
            return obj is EndpointKey1033 key && Equals(key);
        }

        /// <summary>
        /// The hash is built from the same two fields as Equals, so equal keys always hash equally.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y);
        }
    }

    /// <summary>
    /// A union-find over indices 0 to count−1. A negative count gives an empty set, and any index
    /// outside the range throws.
    /// </summary>
    private sealed class DisjointSet1033
    {
        private readonly int[] _parent;

        public DisjointSet1033(int count)
        {
            _parent = new int[Math.Max(0, count)];
            for (int i = 0; i < _parent.Length; i++)
            {
                _parent[i] = i;
            }
        }

        /// <summary>
        /// The first loop walks to the root; the second points every node on the way directly at
        /// it. For the chain 3→2→1, Find(3) returns 1 and leaves nodes 3 and 2 pointing at 1.
        /// </summary>
        public int Find(int value)
        {
            int root = value;
            while (_parent[root] != root)
            {
                root = _parent[root];
            }

            while (_parent[value] != value)
            {
                int next = _parent[value];
                _parent[value] = root;
                value = next;
            }

            return root;
        }

        /// <summary>
        /// The root of a becomes the root of the merged set, so the order of the arguments decides
        /// the representative.
        /// </summary>
        public void Union(int a, int b)
        {
            int aRoot = Find(a);
            int bRoot = Find(b);
            if (aRoot != bRoot)
            {
                _parent[bRoot] = aRoot;
            }
        }
    }

    #endregion

    #region SURVIVIENTE 1000 COMPLETO

    #region GRAPH-LINK-GROUP FUNCTIONS

    /// <summary>
    /// An immutable endpoint holding the path index, whether it is the start, and its coordinate.
    /// </summary>
    private sealed class GraphEndpoint1000
    {
        public GraphEndpoint1000(int pathIndex, bool isStart, Point point)
        {
            PathIndex = pathIndex;
            IsStart = isStart;
            Point = point;
        }

        public int PathIndex { get; }
        public bool IsStart { get; }
        public Point Point { get; }
    }

    /// <summary>
    /// Path and Owner start as new empty instances, so they are non-null before they are assigned.
    /// </summary>
    private sealed class CrossHoleCandidate950
    {
        public HpglExperimentalRawPath Path { get; set; } = new();
        public IsoPiece Owner { get; set; } = new();
        public Point Center { get; set; }
        public double Length { get; set; }
        public double UnitX { get; set; }
        public double UnitY { get; set; }
    }

    #endregion

    #endregion

    #region SURVIVIENTE 965 COMPLETO

    /// <summary>
    /// An immutable pair of coordinates.
    /// </summary>
    private sealed class EdgeTouch964
    {
        public EdgeTouch964(double coord, double innerCoord) { Coord = coord; InnerCoord = innerCoord; }
        public double Coord { get; }
        public double InnerCoord { get; }
    }

    /// <summary>
    /// An immutable pair of coordinates with the same layout as EdgeTouch964.
    /// </summary>
    private sealed class FrameTouch969
    {
        public FrameTouch969(double coord, double innerCoord) { Coord = coord; InnerCoord = innerCoord; }
        public double Coord { get; }
        public double InnerCoord { get; }
    }

    /// <summary>
    /// A span from Start to End on the line at Coord. Length is stored on its own and is not
    /// computed from Start and End here.
    /// </summary>
    private sealed class AxisSegment964
    {
        public double Coord { get; set; }
        public double Start { get; set; }
        public double End { get; set; }
        public double Length { get; set; }
    }

    private sealed class Interval964
    {
        public Interval964(double start, double end) { Start = start; End = end; }
        public double Start { get; set; }
        public double End { get; set; }
    }

    /// <summary>
    /// Segments are collected with Add, then FinalizeGroup averages their coordinates and merges
    /// their spans. Intervals stays empty until FinalizeGroup runs. A repeat call clears Intervals
    /// and rebuilds it from every raw interval added so far.
    /// </summary>
    private sealed class BoundaryGroup964
    {
        private readonly List<double> _coords = new();
        private readonly List<Interval964> _rawIntervals = new();
        public double Coord { get; private set; }
        public List<Interval964> Intervals { get; } = new();
        public double LastCoord { get; private set; }

        public void Add(AxisSegment964 segment)
        {
            _coords.Add(segment.Coord);
            _rawIntervals.Add(new Interval964(segment.Start, segment.End));
            LastCoord = segment.Coord;
        }

        public BoundaryGroup964 FinalizeGroup(double intervalGap)
        {
            // An empty group gets Coord 0.
            Coord = _coords.Count == 0 ? 0 : _coords.Average();
            Intervals.Clear();

            // Intervals with End at or below Start are discarded rather than flipped.
            var sorted = _rawIntervals.Where(i => i.End > i.Start).OrderBy(i => i.Start).ToList();
            if (sorted.Count == 0) return this;

            double a = sorted[0].Start;
            double b = sorted[0].End;

            for (int i = 1; i < sorted.Count; i++)
            {
                // Spans merge when the next one starts within intervalGap of the current end; with
                // a gap of 1, [0,5], [5.5,8] and [10,12] become [0,8] and [10,12].
                if (sorted[i].Start <= b + intervalGap)
                    b = Math.Max(b, sorted[i].End);
                else
                {
                    Intervals.Add(new Interval964(a, b));
                    a = sorted[i].Start;
                    b = sorted[i].End;
                }
            }
            Intervals.Add(new Interval964(a, b));
            // Returns the same instance, so the call can be chained.
            return this;
        }
    }

    #endregion
}
