/*
 * Analyses and repairs open paths that lie inside a detected outer frame, and writes counts and
 * diagnostic strings onto the build result. The gap diagnostic measures a candidate closing
 * segment from a path's last point back to its first: how its direction compares with the path
 * ends, how many other paths it crosses, and whether it sits near the frame. It only records a
 * key=value line and never changes geometry. Other routines change paths: one closes a short gap
 * along a shared frame edge, a loose stitch merges and closes open paths, and the rectangle
 * recovery turns open paths and axis segments into rectangle paths. The probe only counts paths
 * against the frame and leaves the list unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace PriveVia.Services;

public sealed partial class HpglExperimentalDocumentBuilder
{
        /// <summary>
        /// Appends one diagnostic line for closing the gap from last back to first, and bumps the
        /// gap counter. It also bumps the suspicious counter when the connector crosses another
        /// path or bends sharply. The path and the list are only read.
        /// </summary>
        private static void AddGapClosureDiagnostic1002(
            HpglExperimentalDocumentBuildResult result,
            int sequence,
            IReadOnlyList<HpglExperimentalRawPath> paths,
            int pathIndex,
            HpglExperimentalRawPath path,
            Point first,
            Point last,
            Rect frame,
            bool frameDetected,
            double maxGap)
        {
            if (result == null || path == null)
            {
                return;
            }

            // The first vector runs from the second-to-last point to the last point, and the
            // second from the second point to the first point. Each points away from the path at
            // that endpoint.
            Vector endpointOutwardStart = GetEndpointOutwardVector1002(path, isStart: false);
            Vector endpointOutwardEnd = GetEndpointOutwardVector1002(path, isStart: true);
            // The first vector runs from last toward first, and the second is its reverse. Each is
            // paired with the outward vector at the end where it starts.
            Vector gapVector = new Vector(first.X - last.X, first.Y - last.Y);
            Vector reverseGapVector = new Vector(last.X - first.X, last.Y - first.Y);
            double angleStart = AngleBetweenVectors1002(endpointOutwardStart, gapVector);
            double angleEnd = AngleBetweenVectors1002(endpointOutwardEnd, reverseGapVector);
            // Each angle is measured by its distance from 180 degrees, and the larger one is kept.
            // Example: angles of 150 and 100 give 30 and 80, so the deviation is 80 and the path
            // is marked suspicious. A NaN angle comes from a zero-length vector and counts as 0.
            double deviation = Math.Max(
                double.IsNaN(angleStart) ? 0 : Math.Abs(180 - angleStart),
                double.IsNaN(angleEnd) ? 0 : Math.Abs(180 - angleEnd));
            double gap = Distance(first, last);
            // The connector is tested against every other path. The path's own index is excluded,
            // and -1 excludes nothing more. Segments that touch the connector's endpoints are not
            // counted.
            int intersections = CountConnectorIntersections1002(paths, last, first, pathIndex, -1);
            // The frame tolerance is at least 2, so a maxGap of 0 or 1 still allows points within
            // 2 units of an edge line.
            bool nearFrame = frameDetected && (IsNearFrame1002(first, frame, Math.Max(2, maxGap)) || IsNearFrame1002(last, frame, Math.Max(2, maxGap)));
            bool sameFrameEdge = frameDetected && AreEndpointsNearSameFrameEdge962(first, last, frame, Math.Max(2, maxGap));
            double pathLength = GetPathLength1002(path);
            // Suspicion depends only on crossings and angle; nearness to the frame and gap length
            // are reported but do not affect it.
            bool suspicious = intersections > 0 || deviation > 60.0;
            if (suspicious)
            {
                result.OpenContourSuspiciousCount1002++;
            }

            // Numbers use the invariant culture with at most three decimals, so the line does not
            // change with the machine's locale. The yes/no flags are written as "si"/"no".
            result.OpenContourDiagnostics1002.Add(
                "tipo=gap, n=" + sequence.ToString(CultureInfo.InvariantCulture) +
                ", path=" + pathIndex.ToString(CultureInfo.InvariantCulture) +
                ", first=(" + FormatPoint1002(first) + ")" +
                ", last=(" + FormatPoint1002(last) + ")" +
                ", distanza=" + gap.ToString("0.###", CultureInfo.InvariantCulture) +
                ", deviazioneMax=" + deviation.ToString("0.###", CultureInfo.InvariantCulture) +
                ", lunghezza=" + pathLength.ToString("0.###", CultureInfo.InvariantCulture) +
                ", vicinoFrame=" + (nearFrame ? "si" : "no") +
                ", stessoBordoFrame=" + (sameFrameEdge ? "si" : "no") +
                ", intersezioni=" + intersections.ToString(CultureInfo.InvariantCulture) +
                ", sospetto=" + (suspicious ? "si" : "no"));
            result.OpenContourGapDiagnosticCount1002++;
        }

        /// <summary>
        /// isStart true gives points[0] minus points[1]; false gives the last point minus the one
        /// before it. A null path or one with fewer than 2 points gives the zero vector, and the
        /// angle for that is NaN.
        /// </summary>
        private static Vector GetEndpointOutwardVector1002(HpglExperimentalRawPath path, bool isStart)
        {
            if (path == null || path.Points.Count < 2)
            {
                return default(Vector);
            }

            if (isStart)
            {
                return new Vector(path.Points[0].X - path.Points[1].X, path.Points[0].Y - path.Points[1].Y);
            }

            int last = path.Points.Count - 1;
            return new Vector(path.Points[last].X - path.Points[last - 1].X, path.Points[last].Y - path.Points[last - 1].Y);
        }

        /// <summary>
        /// Returns the unsigned angle in degrees, from 0 to 180, using the dot product over both
        /// lengths. Example: (1,0) and (0,1) give cos 0, which is 90 degrees. Returns NaN when
        /// either vector is shorter than 1e-9.
        /// </summary>
        private static double AngleBetweenVectors1002(Vector a, Vector b)
        {
            double lenA = a.Length;
            double lenB = b.Length;
            if (lenA <= 1e-9 || lenB <= 1e-9)
            {
                return double.NaN;
            }

            double cos = (a.X * b.X + a.Y * b.Y) / (lenA * lenB);
            // Rounding can push the cosine just past ±1, and Math.Acos would then return NaN.
            // Clamping keeps parallel and opposite vectors at exactly 0 and 180.
            cos = Math.Max(-1.0, Math.Min(1.0, cos));
            return Math.Acos(cos) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Sums the straight segment lengths between consecutive points. Null or single-point paths
        /// give 0.
        /// </summary>
        private static double GetPathLength1002(HpglExperimentalRawPath path)
        {
            if (path == null || path.Points.Count < 2)
            {
                return 0;
            }

            double length = 0;
            for (int i = 1; i < path.Points.Count; i++)
            {
                length += Distance(path.Points[i - 1], path.Points[i]);
            }

            return length;
        }

        /// <summary>
        /// Each frame edge is treated as an infinite line, and only one coordinate is compared per
        /// edge. A point level with the left edge but far above the frame still counts as near.
        /// </summary>
        private static bool IsNearFrame1002(Point p, Rect frame, double tolerance)
        {
            if (frame.IsEmpty)
            {
                return false;
            }

            return Math.Abs(p.X - frame.Left) <= tolerance ||
                   Math.Abs(p.X - frame.Right) <= tolerance ||
                   Math.Abs(p.Y - frame.Top) <= tolerance ||
                   Math.Abs(p.Y - frame.Bottom) <= tolerance;
        }

        /// <summary>
        /// Counts proper crossings between segment a–b and every segment of the paths not excluded
        /// by index. A path that crosses twice adds 2. A zero-length connector returns 0.
        /// </summary>
        private static int CountConnectorIntersections1002(IReadOnlyList<HpglExperimentalRawPath> paths, Point a, Point b, int excludedPathA, int excludedPathB)
        {
            if (paths == null || Distance(a, b) <= 1e-9)
            {
                return 0;
            }

            int intersections = 0;
            for (int p = 0; p < paths.Count; p++)
            {
                // Each of the two indices excludes one path; passing -1 for one of them excludes
                // nothing for that slot.
                if (p == excludedPathA || p == excludedPathB)
                {
                    continue;
                }

                HpglExperimentalRawPath path = paths[p];
                if (path == null || path.Points.Count < 2)
                {
                    continue;
                }

                for (int i = 1; i < path.Points.Count; i++)
                {
                    Point c = path.Points[i - 1];
                    Point d = path.Points[i];

                    // A segment that starts or ends within 0.01 of either connector endpoint is
                    // skipped, so paths joined at the gap ends are not counted as crossings.
                    if (SharesEndpoint1002(a, b, c, d, 0.01))
                    {
                        continue;
                    }

                    // Only strict crossings count. Touching, collinear overlap and T-junctions are
                    // all rejected by the sign test.
                    if (SegmentsProperlyIntersect1002(a, b, c, d))
                    {
                        intersections++;
                    }
                }
            }

            return intersections;
        }

        private static bool SharesEndpoint1002(Point a, Point b, Point c, Point d, double tolerance)
        {
            return Distance(a, c) <= tolerance ||
                   Distance(a, d) <= tolerance ||
                   Distance(b, c) <= tolerance ||
                   Distance(b, d) <= tolerance;
        }

        /// <summary>
        /// The segments cross only when c and d lie strictly on opposite sides of line a–b, and a
        /// and b lie strictly on opposite sides of line c–d. Values within 1e-9 of zero count as on
        /// the line, so the segments are then treated as not crossing.
        /// </summary>
        private static bool SegmentsProperlyIntersect1002(Point a, Point b, Point c, Point d)
        {
            double o1 = Cross1002(a, b, c);
            double o2 = Cross1002(a, b, d);
            double o3 = Cross1002(c, d, a);
            double o4 = Cross1002(c, d, b);
            return ((o1 > 1e-9 && o2 < -1e-9) || (o1 < -1e-9 && o2 > 1e-9))
                && ((o3 > 1e-9 && o4 < -1e-9) || (o3 < -1e-9 && o4 > 1e-9));
        }

        /// <summary>
        /// Twice the signed area of triangle a, b, c; its sign says which side of a→b the point c
        /// is on. Example: a=(0,0), b=(1,0), c=(0,1) gives 1·1 − 0·0 = 1.
        /// </summary>
        private static double Cross1002(Point a, Point b, Point c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        private static string FormatPoint1002(Point p)
        {
            return p.X.ToString("0.###", CultureInfo.InvariantCulture) + "," + p.Y.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// NaN and infinities become "n/a" rather than their culture-specific text, so diagnostic
        /// lines stay readable.
        /// </summary>
        private static string FormatNumber1002(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? "n/a" : value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Closes an open path whose two endpoints both lie within tolerance of the same frame edge
        /// and are at most max(30, tolerance) apart. The closing route drops from last onto the
        /// edge, runs along the edge, and rises back to first. Returns false and leaves the path
        /// unchanged otherwise.
        /// </summary>
        private static bool TryCloseGapAlongSameFrameEdge1003(
            HpglExperimentalRawPath path,
            Point first,
            Point last,
            Rect frame,
            double tolerance,
            HpglExperimentalDocumentBuildResult result)
        {
            if (path == null || path.Points.Count < 2 || frame.IsEmpty)
            {
                return false;
            }

            string edge = string.Empty;
            Point lastFramePoint = last;
            Point firstFramePoint = first;
            // Edges are tried in the order left, right, top, bottom, and the first match wins, so
            // endpoints near a corner use the left or right edge first. Projection keeps the
            // point's other coordinate. Example: with frame.Left=0 and tolerance 5, last=(3,100)
            // and first=(2,120) give (0,100) and (0,120).
            if (Math.Abs(last.X - frame.Left) <= tolerance && Math.Abs(first.X - frame.Left) <= tolerance)
            {
                edge = "left"; lastFramePoint = new Point(frame.Left, last.Y); firstFramePoint = new Point(frame.Left, first.Y);
            }
            else if (Math.Abs(last.X - frame.Right) <= tolerance && Math.Abs(first.X - frame.Right) <= tolerance)
            {
                edge = "right"; lastFramePoint = new Point(frame.Right, last.Y); firstFramePoint = new Point(frame.Right, first.Y);
            }
            else if (Math.Abs(last.Y - frame.Top) <= tolerance && Math.Abs(first.Y - frame.Top) <= tolerance)
            {
                edge = "top"; lastFramePoint = new Point(last.X, frame.Top); firstFramePoint = new Point(first.X, frame.Top);
            }
            else if (Math.Abs(last.Y - frame.Bottom) <= tolerance && Math.Abs(first.Y - frame.Bottom) <= tolerance)
            {
                edge = "bottom"; lastFramePoint = new Point(last.X, frame.Bottom); firstFramePoint = new Point(first.X, frame.Bottom);
            }

            if (edge.Length == 0)
            {
                return false;
            }

            // The gap is the straight distance between the original endpoints, not the route along
            // the edge. In the example above it is about 20.02, which passes the limit of 30.
            double gap = Distance(first, last);
            if (gap > Math.Max(30.0, tolerance))
            {
                return false;
            }

            // The order matters. Appending lastFramePoint, then firstFramePoint, then first traces
            // the notch in the right direction and ends on the path's first point, which closes
            // it.
            AddPointIfDifferent949(path.Points, lastFramePoint);
            AddPointIfDifferent949(path.Points, firstFramePoint);
            AddPointIfDifferent949(path.Points, first);
            if (result != null)
            {
                result.FrameEdgeNotchGapClosedCount1003++;
                result.FrameEdgeNotchGapDiagnostics1003.Add("edge=" + edge +
                    ", first=(" + FormatPoint1002(first) + ")" +
                    ", last=(" + FormatPoint1002(last) + ")" +
                    ", firstFrame=(" + FormatPoint1002(firstFramePoint) + ")" +
                    ", lastFrame=(" + FormatPoint1002(lastFramePoint) + ")" +
                    ", gap=" + FormatNumber1002(gap));
            }

            return true;
        }

        /// <summary>
        /// True when both points are within tolerance of the same edge line, such as both X values
        /// near frame.Left. Like the other frame checks, it ignores how far the points are along
        /// that edge.
        /// </summary>
        private static bool AreEndpointsNearSameFrameEdge962(Point a, Point b, Rect frame, double tolerance)
        {
            if (frame.IsEmpty)
            {
                return false;
            }

            bool left = Math.Abs(a.X - frame.Left) <= tolerance && Math.Abs(b.X - frame.Left) <= tolerance;
            bool right = Math.Abs(a.X - frame.Right) <= tolerance && Math.Abs(b.X - frame.Right) <= tolerance;
            bool top = Math.Abs(a.Y - frame.Top) <= tolerance && Math.Abs(b.Y - frame.Top) <= tolerance;
            bool bottom = Math.Abs(a.Y - frame.Bottom) <= tolerance && Math.Abs(b.Y - frame.Bottom) <= tolerance;
            return left || right || top || bottom;
        }

        /// <summary>
        /// All four conditions must hold. Null options and an empty frame rectangle both give
        /// false. The result must be non-null before ApplyFrameContainerRawProbe983 is called.
        /// </summary>
        private static bool ShouldUseFrameContainerRawProbe983(HpglExperimentalImportOptions options, HpglExperimentalDocumentBuildResult result)
        {
            return options?.RemoveOuterFrameAndOutside == true &&
                result != null &&
                result.OuterFrameDetected &&
                result.OuterFrameBounds.IsEmpty == false;
        }

        /// <summary>
        /// Counts paths by how they relate to the frame and writes them as one summary string into
        /// FrameEdgeRectangleValidation. It also resets both rectangle-added counters to 0. No path
        /// is added, removed or changed.
        /// </summary>
        private static void ApplyFrameContainerRawProbe983(
            ref List<HpglExperimentalRawPath> stitchedPaths,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result)
        {
            // result is written to before any check, so it must not be null.
            result.FrameEdgeRectangleRecoveryEnabled = options?.RecoverFrameEdgeRectangles ?? false;
            result.FrameEdgeRectangleToleranceMm = Math.Max(0, options?.FrameEdgeRectangleToleranceMm ?? 0);
            result.FrameEdgeRectanglesAddedCount = 0;
            result.FrameEdgeOpenLoopRectanglesAddedCount = 0;
            // With no paths, only the short "vuoto" marker is written, and the counters stay at
            // the reset values.
            if (stitchedPaths == null || stitchedPaths.Count == 0)
            {
                result.FrameEdgeRectangleValidation = "probe984=vuoto,synthetic964=off";
                return;
            }

            Rect frame = result.OuterFrameBounds;
            double close = Math.Max(0, options?.CloseToleranceMm ?? 0);
            // The edge tolerance is the larger of 4 × max(join, close) and the frame tolerance
            // capped at 40, and it is never below 1. Example: join 0.5, close 0.2 and frame
            // tolerance 10 give max(2, 10) = 10. A frame tolerance of 100 is capped to 40.
            double edgeTolerance = Math.Max(1, Math.Max(Math.Max(options?.JoinToleranceMm ?? 0, close) * 4, Math.Min(40, Math.Max(0, options?.FrameEdgeRectangleToleranceMm ?? 0))));
            // These three are not updated in this method, so the summary reports them as 0.
            double looseGap = 0;
            int looseJoinCount = 0;
            int looseClosedCount = 0;

            int inside = 0;
            int closedInside = 0;
            int openInside = 0;
            int openEndpointFrame = 0;
            int openBothFrame = 0;
            int openBothFrameStitchable = 0;
            int sameEdgeBothFrame = 0;
            int sameEdgeL = 0;
            int sameEdgeR = 0;
            int sameEdgeT = 0;
            int sameEdgeB = 0;
            int rectangleClosed = 0;
            int candidatePaths = 0;

            // A closed path counts as a candidate piece when its absolute signed area is at least
            // this side squared. With an edge tolerance of 10 the side is max(8, 8) = 8, so the
            // minimum area is 64.
            double candidateMinSide = Math.Max(8, edgeTolerance * 0.8);
            double candidateMinArea = candidateMinSide * candidateMinSide;
            foreach (HpglExperimentalRawPath path in stitchedPaths)
            {
                if (path == null || path.Points == null || path.Points.Count < 2)
                {
                    continue;
                }

                Rect bounds = GetBounds(path.Points);
                // "inside" is counted separately from the closed and open tallies. The
                // closedInside and openInside counters cover every valid path, whether or not it
                // passed this test.
                if (!bounds.IsEmpty && IsBoundsInsideFrame960(bounds, frame, edgeTolerance))
                {
                    inside++;
                }

                // Closed paths are tallied and then skipped with continue, so the
                // endpoint-to-frame counts below only ever see open paths.
                bool closed = path.IsClosed(close);
                if (closed)
                {
                    closedInside++;
                    // The rectangle test uses a quarter of the edge tolerance, but never less than
                    // 2.
                    if (IsAxisAlignedRectanglePath974(path, bounds, Math.Max(2, edgeTolerance * 0.25)))
                    {
                        rectangleClosed++;
                    }
                    if (Math.Abs(SignedArea(path.Points)) >= candidateMinArea)
                    {
                        candidatePaths++;
                    }
                    continue;
                }

                // Endpoints count as near the frame by distance to an edge line, with the same
                // edge tolerance.
                openInside++;
                Point first = path.Points[0];
                Point last = path.Points[path.Points.Count - 1];
                bool firstNearFrame = IsPointNearFrame983(first, frame, edgeTolerance);
                bool lastNearFrame = IsPointNearFrame983(last, frame, edgeTolerance);
                if (firstNearFrame || lastNearFrame)
                {
                    openEndpointFrame++;
                }

                if (firstNearFrame && lastNearFrame)
                {
                    openBothFrame++;
                    // An open path touching the frame at both ends counts as long when its larger
                    // bounds side is at least max(30, 1.5 × edge tolerance). For edge tolerance 10
                    // that is 30.
                    if (Math.Max(bounds.Width, bounds.Height) >= Math.Max(30, edgeTolerance * 1.5))
                    {
                        openBothFrameStitchable++;
                    }

                    // The edge labels are compared as "L", "R", "T" and "B". An endpoint near a
                    // corner can carry two labels.
                    var firstEdges = GetNearFrameEdges971(first, frame, edgeTolerance);
                    var lastEdges = GetNearFrameEdges971(last, frame, edgeTolerance);
                    foreach (string edge in firstEdges)
                    {
                        if (lastEdges.Contains(edge))
                        {
                            sameEdgeBothFrame++;
                            if (edge == "L") { sameEdgeL++; }
                            else if (edge == "R") { sameEdgeR++; }
                            else if (edge == "T") { sameEdgeT++; }
                            else if (edge == "B") { sameEdgeB++; }
                            // Only the first shared label, in the order of the first endpoint's
                            // labels, is counted. Each path therefore adds at most one to the
                            // same-edge totals.
                            break;
                        }
                    }
                }
            }

            // The summary also carries OrderedBranchNotchBypassCount1015P, which this method reads
            // from result but does not set.
            result.FrameEdgeRectangleValidation =
                "probe984-frame-container:" +
                "looseGap=" + looseGap.ToString("0.###", CultureInfo.InvariantCulture) +
                ",looseJoin=" + looseJoinCount.ToString(CultureInfo.InvariantCulture) +
                ",looseClosed=" + looseClosedCount.ToString(CultureInfo.InvariantCulture) +
                ",raw=" + stitchedPaths.Count.ToString(CultureInfo.InvariantCulture) +
                ",inside=" + inside.ToString(CultureInfo.InvariantCulture) +
                ",closedInside=" + closedInside.ToString(CultureInfo.InvariantCulture) +
                ",openInside=" + openInside.ToString(CultureInfo.InvariantCulture) +
                ",openTouchFrame=" + openEndpointFrame.ToString(CultureInfo.InvariantCulture) +
                ",openBothFrame=" + openBothFrame.ToString(CultureInfo.InvariantCulture) +
                ",openLongFrame=" + openBothFrameStitchable.ToString(CultureInfo.InvariantCulture) +
                ",sameEdgeFrame=" + sameEdgeBothFrame.ToString(CultureInfo.InvariantCulture) +
                ",edgeL=" + sameEdgeL.ToString(CultureInfo.InvariantCulture) +
                ",edgeR=" + sameEdgeR.ToString(CultureInfo.InvariantCulture) +
                ",edgeT=" + sameEdgeT.ToString(CultureInfo.InvariantCulture) +
                ",edgeB=" + sameEdgeB.ToString(CultureInfo.InvariantCulture) +
                ",rectClosed=" + rectangleClosed.ToString(CultureInfo.InvariantCulture) +
                ",candidatePiecesNoSynthetic=" + candidatePaths.ToString(CultureInfo.InvariantCulture) +
                ",branchBypass1015P=" + result.OrderedBranchNotchBypassCount1015P.ToString(CultureInfo.InvariantCulture) +
                ",synthetic964=off,loose984=off985";
        }

        /// <summary>
        /// Picks the gap for the loose stitch: the larger of the user close gap and 1.5 × max(edge
        /// tolerance, frame tolerance), clamped to the range 55–85.
        /// </summary>
        private static double GetLooseFrameContainerStitchGap984(HpglExperimentalImportOptions options, double edgeTolerance)
        {
            double userGap = Math.Max(0, options?.OpenContourCloseGapMm ?? 0);
            double frameTolerance = Math.Max(0, options?.FrameEdgeRectangleToleranceMm ?? 0);
            double structural = Math.Max(edgeTolerance * 1.5, frameTolerance * 1.5);
            // Example: user gap 10, edge tolerance 10 and frame tolerance 20 give a structural
            // value of 30. max(10, 30) = 30 is then raised to 55. A user gap of 100 is cut to 85.
            return Math.Min(Math.Max(Math.Max(userGap, structural), 55), 85);
        }

        /// <summary>
        /// Works in two passes on the list. First it repeatedly merges the closest pair of
        /// qualifying open paths and removes the merged source. Then it closes any remaining open
        /// path whose end gap is within looseGap and whose shape looks like a container contour.
        /// joinCount and closedCount report the two passes.
        /// </summary>
        private static void ApplyLooseFrameContainerStitch984(
            List<HpglExperimentalRawPath> paths,
            Rect frame,
            HpglExperimentalImportOptions options,
            double looseGap,
            out int joinCount,
            out int closedCount)
        {
            joinCount = 0;
            closedCount = 0;
            // Fewer than two paths, an empty frame, null options or a non-positive gap leave the
            // list untouched with both counts 0.
            if (paths == null || paths.Count < 2 || frame.IsEmpty || options == null || looseGap <= 0)
            {
                return;
            }

            double close = Math.Max(0, options.CloseToleranceMm);
            double minArea = Math.Max(0, options.MinimumPieceAreaMm2);
            // Paths must span at least 70% of looseGap, bounded to 30–120. Example: looseGap 55
            // gives max(30, 38.5) = 38.5.
            double minSpan = Math.Max(30, Math.Min(120, looseGap * 0.7));
            // The merge loop is capped at the path count, bounded to 20–500 rounds. Each round
            // removes one path, so the cap is only reached on long lists.
            int maxIterations = Math.Max(20, Math.Min(500, paths.Count));
            bool changed;
            int iteration = 0;
            do
            {
                changed = false;
                iteration++;
                if (iteration > maxIterations)
                {
                    break;
                }

                int targetIndex;
                int sourceIndex;
                // The best pair is searched again from scratch each round, because the last merge
                // changed one path's ends and shifted the indices after the removed one.
                if (!TryFindBestLooseFrameContainerMerge984(paths, frame, options, looseGap, minSpan, out targetIndex, out sourceIndex))
                {
                    break;
                }

                if (targetIndex < 0 || sourceIndex < 0 || targetIndex >= paths.Count || sourceIndex >= paths.Count || targetIndex == sourceIndex)
                {
                    break;
                }

                HpglExperimentalRawPath target = paths[targetIndex];
                HpglExperimentalRawPath source = paths[sourceIndex];
                // The merge changes target, the object fetched before removal. Removing
                // sourceIndex afterwards cannot lose it even when the target's index shifts down.
                // If the merge fails, the loop stops instead of trying the next pair.
                if (!TryMergeOpenPaths962(target, source, looseGap))
                {
                    break;
                }

                paths.RemoveAt(sourceIndex);
                joinCount++;
                changed = true;
            }
            while (changed);

            // The closing pass needs at least 4 points. Gaps no larger than the close tolerance
            // count as already closed. Gaps over looseGap are left open.
            foreach (HpglExperimentalRawPath path in paths)
            {
                if (path == null || path.Points.Count < 4 || path.IsClosed(close))
                {
                    continue;
                }

                Point first = path.Points[0];
                Point last = path.Points[path.Points.Count - 1];
                double gap = Distance(first, last);
                if (gap <= close || gap > looseGap)
                {
                    continue;
                }

                Rect bounds = GetBounds(path.Points);
                if (!LooksLikeLooseFrameContainerContour984(path, bounds, frame, looseGap, minSpan, minArea))
                {
                    continue;
                }

                // Closing means appending a copy of the first point, so the final segment runs
                // straight from the old last point to the start.
                AddPointIfDifferent949(path.Points, first);
                closedCount++;
            }
        }

        /// <summary>
        /// Returns the ordered pair of qualifying open paths with the smallest endpoint gap that
        /// also passes the combined-bounds checks. Target is i and source is j. Both indices stay
        /// -1 and the result is false when no pair qualifies.
        /// </summary>
        private static bool TryFindBestLooseFrameContainerMerge984(
            List<HpglExperimentalRawPath> paths,
            Rect frame,
            HpglExperimentalImportOptions options,
            double looseGap,
            double minSpan,
            out int targetIndex,
            out int sourceIndex)
        {
            targetIndex = -1;
            sourceIndex = -1;
            double best = double.MaxValue;
            double minArea = Math.Max(0, options.MinimumPieceAreaMm2);

            for (int i = 0; i < paths.Count; i++)
            {
                HpglExperimentalRawPath a = paths[i];
                if (!IsLooseFrameContainerStitchablePath984(a, frame, options, looseGap, minSpan))
                {
                    continue;
                }

                // Every ordered pair is visited. Because a new best must be strictly smaller, a
                // tie keeps the pair found first, which has the lower i as target.
                for (int j = 0; j < paths.Count; j++)
                {
                    if (i == j)
                    {
                        continue;
                    }

                    HpglExperimentalRawPath b = paths[j];
                    if (!IsLooseFrameContainerStitchablePath984(b, frame, options, looseGap, minSpan))
                    {
                        continue;
                    }

                    if (!CanStitchSameLayer949(a, b))
                    {
                        continue;
                    }

                    double gap = MinEndpointDistance984(a, b);
                    // A gap of exactly 0 is rejected, so endpoints that already coincide are not
                    // chosen here.
                    if (gap <= 0 || gap > looseGap || gap >= best)
                    {
                        continue;
                    }

                    // The pair's combined bounds must lie inside the frame within max(2,
                    // looseGap).
                    Rect union = Rect.Union(GetBounds(a.Points), GetBounds(b.Points));
                    if (union.IsEmpty || !IsBoundsInsideFrame960(union, frame, Math.Max(2, looseGap)))
                    {
                        continue;
                    }

                    // The combined box must be at least max(2 × minimum piece area, minSpan²).
                    // Example: minSpan 38.5 needs 1482.25.
                    double area = union.Width * union.Height;
                    if (area < Math.Max(minArea * 2, minSpan * minSpan))
                    {
                        continue;
                    }

                    // The frame area is never below 1. The box may cover at most 35% of it, so a
                    // pair spanning most of the frame is rejected; for a 1000 × 700 frame the
                    // limit is 245000.
                    double frameArea = Math.Max(1, frame.Width * frame.Height);
                    if (area > frameArea * 0.35)
                    {
                        continue;
                    }

                    best = gap;
                    targetIndex = i;
                    sourceIndex = j;
                }
            }

            return targetIndex >= 0 && sourceIndex >= 0;
        }

        /// <summary>
        /// A path can be stitched only if it is open, inside the frame within max(2, looseGap), and
        /// long enough in bounds or drawn length. options must be non-null.
        /// </summary>
        private static bool IsLooseFrameContainerStitchablePath984(
            HpglExperimentalRawPath path,
            Rect frame,
            HpglExperimentalImportOptions options,
            double looseGap,
            double minSpan)
        {
            if (path == null || path.Points.Count < 2)
            {
                return false;
            }

            double close = Math.Max(0, options.CloseToleranceMm);
            if (path.IsClosed(close))
            {
                return false;
            }

            // With pen mapping on, only paths whose role is Contour or Unknown are accepted. With
            // it off, role is ignored.
            if (options.UsePenMapping && path.Role != HpglExperimentalPathRole.Contour && path.Role != HpglExperimentalPathRole.Unknown)
            {
                return false;
            }

            Rect bounds = GetBounds(path.Points);
            if (bounds.IsEmpty || !IsBoundsInsideFrame960(bounds, frame, Math.Max(2, looseGap)))
            {
                return false;
            }

            double diag = Math.Max(bounds.Width, bounds.Height);
            double length = PolylineLength984(path.Points);
            // Either measure alone is enough. A short but winding path passes on its drawn length
            // even when its box is small.
            if (diag < minSpan && length < minSpan)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether an open path's outline is close enough to a container shape to be closed
        /// by a straight segment. Both sides must be positive, and the box must sit inside the
        /// frame. Its size limits match the pair search, and the enclosed area must be a real share
        /// of the box.
        /// </summary>
        private static bool LooksLikeLooseFrameContainerContour984(
            HpglExperimentalRawPath path,
            Rect bounds,
            Rect frame,
            double looseGap,
            double minSpan,
            double minArea)
        {
            if (path == null || bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return false;
            }

            if (!IsBoundsInsideFrame960(bounds, frame, Math.Max(2, looseGap)))
            {
                return false;
            }

            // The smaller side must be at least max(8, 15% of minSpan), which rejects long thin
            // strips. Example: minSpan 38.5 needs a short side of at least 8.
            if (Math.Max(bounds.Width, bounds.Height) < minSpan ||
                Math.Min(bounds.Width, bounds.Height) < Math.Max(8, minSpan * 0.15))
            {
                return false;
            }

            double area = bounds.Width * bounds.Height;
            if (area < Math.Max(minArea * 2, minSpan * minSpan))
            {
                return false;
            }

            double frameArea = Math.Max(1, frame.Width * frame.Height);
            if (area > frameArea * 0.35)
            {
                return false;
            }

            // The enclosed area must be at least max(minimum piece area, 10% of the box area).
            // Example: a 100 × 50 box needs an absolute signed area of at least 500, so a
            // near-straight zigzag with a large box fails.
            if (Math.Abs(SignedArea(path.Points)) < Math.Max(minArea, area * 0.1))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Smallest of the four start/end distances between the two paths. Both paths must have at
        /// least one point.
        /// </summary>
        private static double MinEndpointDistance984(HpglExperimentalRawPath a, HpglExperimentalRawPath b)
        {
            Point a0 = a.Points[0];
            Point a1 = a.Points[a.Points.Count - 1];
            Point b0 = b.Points[0];
            Point b1 = b.Points[b.Points.Count - 1];
            return Math.Min(Math.Min(Distance(a0, b0), Distance(a0, b1)), Math.Min(Distance(a1, b0), Distance(a1, b1)));
        }

        /// <summary>
        /// Sum of consecutive point distances. Null or single-point lists give 0.
        /// </summary>
        private static double PolylineLength984(IReadOnlyList<Point> points)
        {
            if (points == null || points.Count < 2)
            {
                return 0;
            }

            double length = 0;
            for (int i = 1; i < points.Count; i++)
            {
                length += Distance(points[i - 1], points[i]);
            }

            return length;
        }

        /// <summary>
        /// Same test as IsNearFrame1002: distance to each edge line on one coordinate, and false
        /// for an empty frame.
        /// </summary>
        private static bool IsPointNearFrame983(Point p, Rect frame, double tolerance)
        {
            if (frame.IsEmpty)
            {
                return false;
            }

            return Math.Abs(p.X - frame.Left) <= tolerance ||
                   Math.Abs(p.X - frame.Right) <= tolerance ||
                   Math.Abs(p.Y - frame.Top) <= tolerance ||
                   Math.Abs(p.Y - frame.Bottom) <= tolerance;
        }

        /// <summary>
        /// Tries to restore rectangles that touch the outer frame, in a fixed order. First, open
        /// contours are closed on the frame. If any close, it stops there. Otherwise, local open
        /// paths are turned into rectangles, then rectangles are built directly from horizontal and
        /// vertical segments. Every exit leaves a status word in FrameEdgeRectangleValidation.
        /// </summary>
        private static void ApplyFrameEdgeRectangleRecovery964(
            ref List<HpglExperimentalRawPath> stitchedPaths,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result)
        {
            result.FrameEdgeRectangleRecoveryEnabled = options?.RecoverFrameEdgeRectangles ?? false;
            result.FrameEdgeRectangleToleranceMm = Math.Max(0, options?.FrameEdgeRectangleToleranceMm ?? 0);
            result.FrameEdgeRectangleValidation = result.FrameEdgeRectangleRecoveryEnabled ? "nessuna-azione" : "disattiva";

            if (!result.FrameEdgeRectangleRecoveryEnabled || stitchedPaths == null || stitchedPaths.Count == 0)
            {
                return;
            }

            // Null options fail the != true test here, so options can be dereferenced safely from
            // this point on.
            if (!result.OuterFrameDetected || result.OuterFrameBounds.IsEmpty || options?.RemoveOuterFrameAndOutside != true)
            {
                result.FrameEdgeRectangleValidation = "richiede-frame-esterno";
                return;
            }

            double tolerance = Math.Max(0, result.FrameEdgeRectangleToleranceMm);
            if (tolerance <= 0)
            {
                result.FrameEdgeRectangleValidation = "tolleranza-zero";
                return;
            }

            Rect frame = result.OuterFrameBounds;
            // The backstop side is twice the square root of the minimum piece area, clamped to
            // 60–120. Example: area 400 gives 40, raised to 60; area 2500 gives 100.
            double backstopMinSide = Math.Max(60, Math.Min(120, Math.Sqrt(Math.Max(0, options.MinimumPieceAreaMm2)) * 2.0));
            double minAreaSoft = Math.Max(0, options.MinimumPieceAreaMm2);
            // The maximum depth is at least twice the backstop side. It is otherwise the larger
            // frame side, capped at max(200, 20 × tolerance). Example: a 1000 × 700 frame with
            // tolerance 5 and backstop 60 gives max(120, min(1000, 200)) = 200.
            double maxDepth = Math.Max(
                backstopMinSide * 2.0,
                Math.Min(
                    Math.Max(frame.Width, frame.Height),
                    Math.Max(200, tolerance * 20.0)));

            // When this step closes any contour, no synthetic rectangles are built and both the
            // open-loop and rectangle counters reflect only that step.
            int frameContainerClosed = CloseOpenContoursOnOuterFrame980(stitchedPaths, frame, tolerance, backstopMinSide, minAreaSoft, options);
            if (frameContainerClosed > 0)
            {
                result.FrameEdgeOpenLoopRectanglesAddedCount = frameContainerClosed;
                result.FrameEdgeRectanglesAddedCount = 0;
                result.FrameEdgeRectangleValidation =
                    "ok-container980-contorni-frame-chiusi=" + frameContainerClosed.ToString(CultureInfo.InvariantCulture) +
                    ",synthetic964=skip980";
                return;
            }

            // Existing contour bounds are gathered before recovery so generated rectangles can be
            // checked against them. Each accepted local rectangle is added to this list as well.
            var duplicateBounds = BuildExistingContourBounds964(stitchedPaths, options);
            var generated = new List<Rect>();
            int localRecovered = RecoverLocalOpenFrameRectangles966(
                ref stitchedPaths,
                duplicateBounds,
                generated,
                frame,
                tolerance,
                backstopMinSide,
                minAreaSoft,
                maxDepth,
                options);
            var hLines = new List<AxisSegment964>();
            var vLines = new List<AxisSegment964>();
            // Segments are extracted after local recovery, so open paths already turned into
            // rectangles have been removed and do not feed the direct search.
            ExtractAxisSegments964(stitchedPaths, tolerance, hLines, vLines);
            // Without at least one horizontal and one vertical segment, no direct rectangle can
            // form, so only the local rectangles are appended.
            if (hLines.Count == 0 || vLines.Count == 0)
            {
                AppendRectanglePaths966(stitchedPaths, generated);
                result.FrameEdgeOpenLoopRectanglesAddedCount = localRecovered;
                result.FrameEdgeRectanglesAddedCount = generated.Count;
                result.FrameEdgeRectangleValidation = generated.Count > 0 ? "ok-rettangoli-locali-recuperati" : "nessun-segmento-ortogonale";
                return;
            }

            var directGenerated = new List<Rect>();
            int directFrameEdgeAdded = RecoverDirectFrameEdgeRectangles969(
                directGenerated,
                duplicateBounds,
                frame,
                hLines,
                vLines,
                tolerance,
                backstopMinSide,
                minAreaSoft,
                maxDepth);
            int suppressedByDirect = 0;

            // Local rectangles are appended before direct ones. The rectangle counter sums both
            // lists, while the open-loop counter keeps the number of source paths that were
            // replaced.
            AppendRectanglePaths966(stitchedPaths, generated);
            AppendRectanglePaths966(stitchedPaths, directGenerated);
            result.FrameEdgeOpenLoopRectanglesAddedCount = localRecovered;
            result.FrameEdgeRectanglesAddedCount = generated.Count + directGenerated.Count;
            if (result.FrameEdgeRectanglesAddedCount > 0)
            {
                result.FrameEdgeRectangleValidation = "ok-direct973-real-first-locali=" + generated.Count.ToString(CultureInfo.InvariantCulture) + ",diretti=" + directFrameEdgeAdded.ToString(CultureInfo.InvariantCulture) + ",sorgentiSoppressi=" + suppressedByDirect.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                result.FrameEdgeRectangleValidation = "attiva-nessun-direct973";
            }
        }

        /// <summary>
        /// Scans open paths of at least 6 points for a rectangle against the frame. Each path that
        /// yields a recoverable rectangle is removed and its bounds are recorded in generated and
        /// duplicateBounds. Returns how many paths were replaced. The rectangle paths themselves
        /// are appended later by the caller.
        /// </summary>
        private static int RecoverLocalOpenFrameRectangles966(
            ref List<HpglExperimentalRawPath> stitchedPaths,
            List<Rect> duplicateBounds,
            List<Rect> generated,
            Rect frame,
            double tolerance,
            double minSide,
            double minArea,
            double maxDepth,
            HpglExperimentalImportOptions options)
        {
            if (stitchedPaths == null || stitchedPaths.Count == 0 || generated == null || frame.IsEmpty)
            {
                return 0;
            }

            int recovered = 0;
            double close = Math.Max(0, options?.CloseToleranceMm ?? 0);
            // The scan runs backwards so RemoveAt(i) only shifts entries that have already been
            // visited.
            for (int i = stitchedPaths.Count - 1; i >= 0; i--)
            {
                HpglExperimentalRawPath path = stitchedPaths[i];
                if (path == null || path.Points.Count < 6)
                {
                    continue;
                }

                // Closed paths are skipped, since only open paths are turned into rectangles here.
                if (path.IsClosed(close))
                {
                    continue;
                }

                Rect rectBounds;
                if (!TryGetLocalOpenFrameRectangleBounds966(path, frame, tolerance, minSide, minArea, maxDepth, out rectBounds))
                {
                    continue;
                }

                // The check sees rectangles accepted earlier in this scan through generated and
                // duplicateBounds, so a second path giving the same rectangle is rejected.
                if (!IsRecoverableFrameRect964(rectBounds, frame, duplicateBounds, generated, minSide, minArea, maxDepth))
                {
                    continue;
                }

                // The bounds go into both lists so later candidates and the later direct step both
                // see them as existing.
                generated.Add(rectBounds);
                duplicateBounds.Add(rectBounds);
                stitchedPaths.RemoveAt(i);
                recovered++;
            }

            // Sorting by top, then left, makes the output order depend on position, not on the
            // reverse scan order.
            generated.Sort((a, b) =>
            {
                int result = a.Top.CompareTo(b.Top);
                if (result != 0)
                {
                    return result;
                }

                return a.Left.CompareTo(b.Left);
            });
            return recovered;
        }
}
