/*
 * Diagnoses, repairs, stitches and filters raw plotter paths, working on shared path lists and a
 * build result that collects counters and diagnostic text. One routine follows each bridge-merged
 * target through the stitched list, the contour candidates, the accepted contours and the document
 * pieces, matching by object identity. Other routines count proper self-intersections and closed
 * paths, cut short out-and-back loops from large paths when the enclosed area barely changes, and
 * merge open paths end to end until no pair merges. The last routine classifies open paths by role
 * and shape, using a grid of contour endpoints, to choose which of them may take part in open
 * healing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class HpglExperimentalDocumentBuilder
    {
        /// <summary>
        /// For each target it records where that exact object sits in three lists and how many
        /// points it has there, with -1 meaning not found. The exported count reads document.Pieces
        /// at the same index as the accepted contour, so it treats the pieces as positionally
        /// parallel to acceptedContours.
        /// </summary>
        private static void CaptureBridgeReferenceFlow1014(
            string stage,
            IReadOnlyList<HpglExperimentalRawPath> stitchedPaths,
            IReadOnlyList<PathInfo> contourCandidates,
            IReadOnlyList<PathInfo> acceptedContours,
            IsoDocument document,
            HpglExperimentalDocumentBuildResult result)
        {
            // A null result, or no targets, logs nothing and leaves the snapshot counter
            // unchanged.
            if (result == null || result.BridgeMergedTargets1014.Count == 0) return;

            result.BridgeReferenceSnapshotCount1014++;
            result.SquareCandidateDiagnostics1007.Add(
                "PATCH1014 SUMMARY-BEGIN; stage=" + stage + ", targets=" + result.BridgeMergedTargets1014.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));

            for (int i = 0; i < result.BridgeMergedTargets1014.Count; i++)
            {
                HpglExperimentalRawPath target = result.BridgeMergedTargets1014[i];
                // The original-index list may be shorter than the target list, in which case the
                // missing entries are logged as -1.
                int originalTargetIndex = i < result.BridgeMergedTargetOriginalIndexes1014.Count ? result.BridgeMergedTargetOriginalIndexes1014[i] : -1;

                int listIndex = -1;
                int listPoints = -1;
                bool candidateReferenceFound = false;
                if (stitchedPaths != null)
                {
                    for (int j = 0; j < stitchedPaths.Count; j++)
                    {
                        // Matching is by reference, so a copy with identical points does not
                        // match. The log therefore shows whether the same object survived each
                        // stage.
                        if (!ReferenceEquals(stitchedPaths[j], target)) continue;
                        listIndex = j;
                        listPoints = stitchedPaths[j]?.Points?.Count ?? -1;
                        candidateReferenceFound = true;
                        break;
                    }
                }

                int candidateIndex = -1;
                int candidatePoints = -1;
                if (contourCandidates != null)
                {
                    for (int j = 0; j < contourCandidates.Count; j++)
                    {
                        // Unlike the stitched list, candidate entries are dereferenced without
                        // null checks on Path or Points.
                        if (!ReferenceEquals(contourCandidates[j].Path, target)) continue;
                        candidateIndex = j;
                        candidatePoints = contourCandidates[j].Path.Points.Count;
                        break;
                    }
                }

                int acceptedIndex = -1;
                int acceptedPoints = -1;
                int exportedPoints = -1;
                if (acceptedContours != null)
                {
                    for (int j = 0; j < acceptedContours.Count; j++)
                    {
                        if (!ReferenceEquals(acceptedContours[j].Path, target)) continue;
                        acceptedIndex = j;
                        acceptedPoints = acceptedContours[j].Path.Points.Count;
                        // The exported count stays -1 when the document has fewer pieces than the
                        // accepted index.
                        if (document != null && j >= 0 && j < document.Pieces.Count)
                        {
                            exportedPoints = document.Pieces[j].Contour?.Count ?? -1;
                        }
                        break;
                    }
                }

                // Closed needs at least 4 points with the last point within 1e-6 of the first. For
                // example, a triangle that repeats its start point has exactly 4 points.
                bool closed = target.Points != null && target.Points.Count >= 4 && Distance(target.Points[0], target.Points[^1]) <= 0.000001;
                result.SquareCandidateDiagnostics1007.Add(
                    "PATCH1014 TARGET; stage=" + stage +
                    ", originalTarget=" + originalTargetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ", targetPoints=" + (target.Points?.Count ?? -1).ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ", closed=" + (closed ? "si" : "no") +
                    ", listIndex=" + listIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ", listContainsSameReference=" + (candidateReferenceFound ? "YES" : "NO") +
                    ", pointsInList=" + listPoints.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ", candidateIndex=" + candidateIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ", candidatePoints=" + candidatePoints.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ", acceptedIndex=" + acceptedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ", acceptedPoints=" + acceptedPoints.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ", exportedPoints=" + exportedPoints.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // The BEGIN and END lines bracket each stage's target lines so that snapshots can be
            // told apart in the shared diagnostics list.
            result.SquareCandidateDiagnostics1007.Add("PATCH1014 SUMMARY-END; stage=" + stage);
        }

        /// <summary>
        /// Treats the points as a polyline of Count-1 segments and counts pairs of non-adjacent
        /// segments that properly intersect. Zero-length segments are ignored, and fewer than 4
        /// points can hold no non-adjacent pair.
        /// </summary>
        private static int CountSelfIntersections1011A(IReadOnlyList<Point> points)
        {
            if (points == null || points.Count < 4) return 0;
            int count = 0;
            int segmentCount = points.Count - 1;
            for (int i = 0; i < segmentCount; i++)
            {
                Point a0 = points[i];
                Point a1 = points[i + 1];
                if (Distance(a0, a1) <= 0.000001) continue;
                // Starting j at i+2 skips the neighbouring segment, which shares a vertex with
                // segment i.
                for (int j = i + 2; j < segmentCount; j++)
                {
                    // With 5 points forming a square, segments 0 and 3 meet at the start vertex.
                    // This pair is skipped even when the polyline is open.
                    if (i == 0 && j == segmentCount - 1) continue; // closing return to start.
                    Point b0 = points[j];
                    Point b1 = points[j + 1];
                    if (Distance(b0, b1) <= 0.000001) continue;
                    if (SegmentsProperlyIntersect1002(a0, a1, b0, b1)) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// For each large path it looks for a later point j, at most 12 steps after i, that comes
        /// back within 0.35 of point i. It then tries removing the loop i+1..j, and accepts the
        /// removal only if crossings drop or a local spike exists, and the area changes by at most
        /// 0.10 percent. After each accepted removal the scan restarts from i=0.
        /// </summary>
        private static void RepairDoubleNotchFoldbacks1008(
            List<HpglExperimentalRawPath> paths,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result)
        {
            if (paths == null || paths.Count == 0 || result == null) return;

            // The notch length is floored at 1, and a branch may be up to twice that. For example,
            // an option of 3 allows branch lengths from 0.2 to 6.
            double maxNotchMm = Math.Max(1.0, GetMaxNotchLength954(options));

            for (int pathIndex = 0; pathIndex < paths.Count; pathIndex++)
            {
                HpglExperimentalRawPath path = paths[pathIndex];
                if (path?.Points == null || path.Points.Count < 5) continue;
                Rect bounds = GetBounds(path.Points);
                // Paths whose larger bounding dimension is under 50 are left untouched.
                if (Math.Max(bounds.Width, bounds.Height) < 50.0) continue;

                bool changedPath;
                int safety = 0;
                do
                {
                    changedPath = false;
                    safety++;
                    // Each pass removes at most one loop and the cap stops after 20 passes, so a
                    // path loses at most 20 loops.
                    if (safety > 20 || path.Points.Count < 5) break;

                    // The crossing count and area are taken once per pass, before any removal, and
                    // serve as the baseline for every trial in that pass.
                    int beforeCrossings = FindCrossings1007(path.Points).Count;
                    double beforeArea = Math.Abs(SignedArea(path.Points));

                    for (int i = 0; i < path.Points.Count - 2 && !changedPath; i++)
                    {
                        int jMax = Math.Min(path.Points.Count - 1, i + 12);
                        for (int j = i + 2; j <= jMax; j++)
                        {
                            double returnDistance = Distance(path.Points[i], path.Points[j]);
                            if (returnDistance > 0.35) continue; // near-square notch.

                            double branchLength = 0.0;
                            // Sums the segments from i to j, so this is the length of the loop
                            // that would be cut.
                            for (int k = i + 1; k <= j; k++) branchLength += Distance(path.Points[k - 1], path.Points[k]);
                            if (branchLength < 0.2 || branchLength > maxNotchMm * 2.0) continue;

                            var trial = path.Points.ToList();
                            int removeCount = j - i;
                            // Keeps point i and drops indices i+1..j. For example, i=3 and j=7
                            // removes 4 points, and the old point 8 then follows point 3.
                            trial.RemoveRange(i + 1, removeCount);
                            if (trial.Count < 4) continue;

                            int afterCrossings = FindCrossings1007(trial).Count;
                            double afterArea = Math.Abs(SignedArea(trial));
                            // A path with zero area yields a delta of 0, so the area test always
                            // passes for it.
                            double areaDeltaPercent = beforeArea > 0.000001 ? Math.Abs(afterArea - beforeArea) / beforeArea * 100.0 : 0.0;

                            // Either evidence suffices, but the area limit is always required. For
                            // an area of 10000, at most 10 of change is tolerated.
                            bool looksLikeRemovedFoldback = afterCrossings < beforeCrossings || HasLocalFoldback1008(path.Points, i, j);
                            bool areaAllowed = areaDeltaPercent <= 0.10;
                            if (!looksLikeRemovedFoldback || !areaAllowed)
                            {
                                result.DoubleNotchRepairRejectedCount1008++;
                                result.DoubleNotchRepairDiagnostics1008.Add(
                                    "path=" + pathIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                    ", i=" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                    ", j=" + j.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                    ", returnDistance=" + returnDistance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
                                    ", branchLength=" + branchLength.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
                                    ", crossings=" + beforeCrossings.ToString(System.Globalization.CultureInfo.InvariantCulture) + "->" + afterCrossings.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                    ", areaDeltaPct=" + areaDeltaPercent.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) +
                                    ", accepted=no");
                                // A rejection is logged and the next j is tried, so one i can
                                // produce several rejection lines.
                                continue;
                            }

                            // The list is modified in place, so anyone holding path.Points sees
                            // the repaired points.
                            path.Points.Clear();
                            path.Points.AddRange(trial);
                            result.DoubleNotchFoldbackRepairCount1008++;
                            result.DoubleNotchRemovedPointCount1008 += removeCount;
                            result.DoubleNotchRepairDiagnostics1008.Add(
                                "path=" + pathIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                ", i=" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                ", j=" + j.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                ", removedPoints=" + removeCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                ", returnDistance=" + returnDistance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
                                ", branchLength=" + branchLength.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
                                ", crossings=" + beforeCrossings.ToString(System.Globalization.CultureInfo.InvariantCulture) + "->" + afterCrossings.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                                ", areaDeltaPct=" + areaDeltaPercent.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) +
                                ", accepted=si");
                            changedPath = true;
                            // Leaving the j loop also ends the i loop through its !changedPath
                            // condition, and the do-while then starts a fresh pass.
                            break;
                        }
                    }
                } while (changedPath);
            }
        }

        /// <summary>
        /// Reports a spike at an interior vertex k whose two neighbours lie within 0.10 of each
        /// other while both adjacent segments are non-zero. For example, (0,0),(5,0),(0,0.05) gives
        /// a skip of 0.05, which returns true.
        /// </summary>
        private static bool HasLocalFoldback1008(IReadOnlyList<Point> points, int i, int j)
        {
            // Requiring j > i+1 guarantees at least one interior vertex, and j < Count keeps k+1
            // in range.
            if (points == null || i < 0 || j >= points.Count || j <= i + 1) return false;

            // A near-duplicate spike/foldback: the branch changes direction
            // and quickly returns close to a previous point.
            for (int k = i + 1; k < j; k++)
            {
                double segmentBefore = Distance(points[k - 1], points[k]);
                double segmentAfter = Distance(points[k], points[k + 1]);
                double skipDistance = Distance(points[k - 1], points[k + 1]);
                if (segmentBefore > 0.000001 && segmentAfter > 0.000001 && skipDistance <= 0.10) return true;
            }
            return false;
        }

        private static int CountClosedPaths962(IReadOnlyList<HpglExperimentalRawPath> paths, double closeTolerance)
        {
            if (paths == null || paths.Count == 0) return 0;
            int count = 0;
            // A negative tolerance is clamped to 0, and null entries are not counted.
            double tol = Math.Max(0, closeTolerance);
            foreach (var path in paths)
            {
                if (path != null && path.IsClosed(tol)) count++;
            }
            return count;
        }

        /// <summary>
        /// Repeatedly finds the first ordered pair of stitchable open paths on a compatible layer
        /// that TryMergeOpenPaths962 accepts, removes the second path, and rescans. It returns the
        /// number of merges, which is at most Count-1 because each merge shortens the list by one.
        /// </summary>
        private static int StitchOpenPathsByAnyEndpoint962(List<HpglExperimentalRawPath> paths, double tolerance)
        {
            if (paths == null || paths.Count < 2) return 0;

            int stitchedCount = 0;
            bool changed;
            int safety = 0;
            // The pass cap is the larger of 1000 and n squared.
            int maxPasses = Math.Max(1000, paths.Count * paths.Count);

            do
            {
                changed = false;
                safety++;
                if (safety > maxPasses) break;

                for (int i = 0; i < paths.Count; i++)
                {
                    HpglExperimentalRawPath a = paths[i];
                    if (!IsOpenStitchablePath962(a, tolerance)) continue;

                    for (int j = 0; j < paths.Count; j++)
                    {
                        // Both orderings of each pair are tried, so the merge direction is left to
                        // TryMergeOpenPaths962.
                        if (i == j) continue;
                        HpglExperimentalRawPath b = paths[j];
                        if (!IsOpenStitchablePath962(b, tolerance)) continue;
                        if (!CanStitchSameLayer949(a, b)) continue;

                        if (TryMergeOpenPaths962(a, b, tolerance))
                        {
                            // Only b is removed from the list, so a is the entry that remains
                            // after a successful merge.
                            paths.RemoveAt(j);
                            stitchedCount++;
                            changed = true;
                            break;
                        }
                    }

                    // After a removal the indices have shifted, so the scan restarts instead of
                    // continuing.
                    if (changed) break;
                }
            }
            while (changed);

            return stitchedCount;
        }

        /// <summary>
        /// Returns the set of open paths allowed into open healing and fills stats. With up to 1000
        /// open paths, all of them are allowed and counted as Contour without any classification.
        /// Above that, contour candidates are allowed, plus short paths that touch a contour
        /// endpoint.
        /// </summary>
        private static HashSet<HpglExperimentalRawPath> ClassifyGeometryForOpenHeal1021(
            List<HpglExperimentalRawPath> paths,
            double tolerance,
            out HpglGeometryClassificationStats1021 stats)
        {
            // Counts the non-degenerate segments that are nearly axis-aligned: the minor extent is
            // at most max(0.05, 4% of the major). For example, dx=10 and dy=0.3 has a limit of
            // 0.4, so it counts.
            static double OrthogonalSegmentRatio1021(IReadOnlyList<Point> points)
            {
                if (points == null || points.Count < 2) return 0;
                int segmentCount = 0;
                int orthogonalCount = 0;
                for (int i = 1; i < points.Count; i++)
                {
                    double dx = Math.Abs(points[i].X - points[i - 1].X);
                    double dy = Math.Abs(points[i].Y - points[i - 1].Y);
                    if (dx <= 0.000001 && dy <= 0.000001) continue;
                    segmentCount++;
                    double major = Math.Max(dx, dy);
                    double minor = Math.Min(dx, dy);
                    if (minor <= Math.Max(0.05, major * 0.04)) orthogonalCount++;
                }
                return segmentCount == 0 ? 0 : (double)orthogonalCount / segmentCount;
            }

            static HpglGeometryClass1021 ClassifySinglePath1021(HpglExperimentalRawPath path)
            {
                // Role checks come first, so an assigned role overrides every shape test below.
                if (path.Role == HpglExperimentalPathRole.Contour) return HpglGeometryClass1021.ContourCandidate;
                if (path.Role == HpglExperimentalPathRole.InternalLine) return HpglGeometryClass1021.InternalLine;
                if (path.Role == HpglExperimentalPathRole.Label) return HpglGeometryClass1021.TextStroke;
                if (path.Role == HpglExperimentalPathRole.Hole || path.Role == HpglExperimentalPathRole.Notch) return HpglGeometryClass1021.SymbolOrMark;

                // Empty bounds give zero width and height instead of the infinite sizes of an
                // empty Rect.
                Rect b = GetBounds(path.Points);
                double width = b.IsEmpty ? 0 : b.Width;
                double height = b.IsEmpty ? 0 : b.Height;
                double major = Math.Max(width, height);
                double minor = Math.Min(width, height);
                double area = width * height;
                double length = PathLength(path.Points);
                int n = path.Points?.Count ?? 0;
                double orthogonalRatio = OrthogonalSegmentRatio1021(path.Points);

                // Test order matters. A 5-point 100x40 rectangle (area 4000) becomes TechnicalBox
                // before the text or contour tests are reached.
                if (n <= 12 && orthogonalRatio >= 0.80 && major <= 240 && minor <= 90 && area <= 12000)
                    return HpglGeometryClass1021.TechnicalBox;

                // Small, short paths with few points are taken as text strokes.
                if (major <= 40 && area <= 1000 && length <= 220 && n <= 50)
                    return HpglGeometryClass1021.TextStroke;

                if (major <= 18 && length <= 90)
                    return HpglGeometryClass1021.SymbolOrMark;

                // Any one threshold suffices. For example, a thin stroke 150 long is a contour
                // candidate despite having almost no area.
                bool largeShape = length >= 140 || major >= 90 || area >= 2200 || (n >= 18 && length >= 80 && major >= 35);
                if (largeShape) return HpglGeometryClass1021.ContourCandidate;

                // Long, thin, and at most 6 points.
                bool lineCandidate = major >= 35 && minor <= 1.0 && n <= 6;
                if (lineCandidate) return HpglGeometryClass1021.InternalLine;

                return HpglGeometryClass1021.Unknown;
            }

            stats = new HpglGeometryClassificationStats1021();
            var open = new List<HpglExperimentalRawPath>();
            if (paths != null)
            {
                foreach (var path in paths)
                {
                    if (!IsOpenStitchablePath962(path, tolerance)) continue;
                    open.Add(path);
                }
            }
            stats.Open = open.Count;
            if (open.Count <= 1000)
            {
                stats.Contour = open.Count;
                return new HashSet<HpglExperimentalRawPath>(open);
            }

            var classByPath = new Dictionary<HpglExperimentalRawPath, HpglGeometryClass1021>();
            var allowed = new HashSet<HpglExperimentalRawPath>();

            // 1021 - endpoint-index para no comparar cada contorno candidato contra todos
            // los segmentos del archivo. En HP-GL real puede haber muchos miles de
            // segmentos cortos; un barrido completo por segmento es prohibitivo en Obmelio.
            // Conservamos los mismos contornos permitidos, pero descartamos candidatos
            // a conector dentro de la celda/vecindad de sus endpoints.
            var contourEndpoints = new Dictionary<(long, long), List<Point>>();
            // The 3x3 neighbour search in TouchesContour1021 relies on cells being at least as
            // large as the tolerance. The floor of 1e-6 avoids a zero cell size.
            double cellSize = Math.Max(tolerance, 0.000001);

            void AddContourEndpoint1021(Point point)
            {
                var key = GetEndpointCell1019(point, cellSize);
                if (!contourEndpoints.TryGetValue(key, out var list))
                {
                    list = new List<Point>();
                    contourEndpoints[key] = list;
                }
                list.Add(point);
            }

            // Checks the stored contour endpoints in the point's cell and its 8 neighbours against
            // the exact distance tolerance.
            bool TouchesContour1021(Point point)
            {
                var key = GetEndpointCell1019(point, cellSize);
                for (long dx = -1; dx <= 1; dx++)
                {
                    for (long dy = -1; dy <= 1; dy++)
                    {
                        var neighborKey = (key.Item1 + dx, key.Item2 + dy);
                        if (!contourEndpoints.TryGetValue(neighborKey, out var list)) continue;
                        for (int contourIndex = 0; contourIndex < list.Count; contourIndex++)
                        {
                            Point contourPoint = list[contourIndex];
                            if (Distance(point, contourPoint) <= tolerance) return true;
                        }
                    }
                }
                return false;
            }

            // This first pass indexes every contour candidate's endpoints before any connector
            // test, so connector acceptance does not depend on list order.
            foreach (var path in open)
            {
                var cls = ClassifySinglePath1021(path);
                classByPath[path] = cls;
                switch (cls)
                {
                    case HpglGeometryClass1021.ContourCandidate:
                        stats.Contour++;
                        allowed.Add(path);
                        AddContourEndpoint1021(path.Points[0]);
                        AddContourEndpoint1021(path.Points[^1]);
                        break;
                    case HpglGeometryClass1021.InternalLine: stats.InternalLine++; break;
                    case HpglGeometryClass1021.TextStroke: stats.Text++; break;
                    case HpglGeometryClass1021.TechnicalBox: stats.TechnicalBox++; break;
                    case HpglGeometryClass1021.SymbolOrMark: stats.Symbol++; break;
                    default: stats.Unknown++; break;
                }
            }

            // Permitimos pequeños segmentos conectores solo si tocan contornos ya aceptados.
            // No rescatamos textos, líneas internas ni tramas aunque estén cerca.
            foreach (var path in open)
            {
                if (allowed.Contains(path)) continue;
                var cls = classByPath[path];
                // Only Symbol and Unknown paths can become connectors.
                if (cls == HpglGeometryClass1021.InternalLine || cls == HpglGeometryClass1021.TextStroke || cls == HpglGeometryClass1021.TechnicalBox) continue;
                if (PathLength(path.Points) > 80.0) continue;

                Point a0 = path.Points[0];
                Point a1 = path.Points[^1];
                // Only contour endpoints are indexed, so a newly accepted connector does not let
                // another connector chain from it.
                if (TouchesContour1021(a0) || TouchesContour1021(a1))
                {
                    allowed.Add(path);
                    classByPath[path] = HpglGeometryClass1021.ContourConnector;
                    stats.Connector++;
                    // The path's count moves from its original class to Connector, so the class
                    // counts still add up to Open.
                    if (cls == HpglGeometryClass1021.SymbolOrMark) stats.Symbol--;
                    else if (cls == HpglGeometryClass1021.Unknown) stats.Unknown--;
                }
            }

            // Everything open that was not allowed is counted as excluded.
            stats.Excluded = Math.Max(0, open.Count - allowed.Count);
            return allowed;
        }
    }
}
