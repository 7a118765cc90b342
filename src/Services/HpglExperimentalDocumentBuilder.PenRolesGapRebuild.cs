/*
 * Rebuilds rectangular outlines in HPGL raw paths from pieces whose endpoints sit between 4.75 and
 * 5.25 apart, and supplies the geometry, role-counting and pen-filter helpers around that step.
 * The rebuild pairs every two paths on their closest endpoints, keeps pairs whose gap falls in
 * that band as edges, and walks the edges into connected components. A component that closes into
 * one simple, mostly orthogonal loop becomes a single closed path. Other components may become one
 * or more open-rectangle contours. All members of a rebuilt component are then swapped for the new
 * paths, and every step appends lines to the result's diagnostics list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace PriveVia.Services
{
    public sealed partial class HpglExperimentalDocumentBuilder
    {
        /// <summary>
        /// Returns how much of the range [start, end] is covered by segments lying on the line at
        /// coord (within tolerance), counting overlaps once. For example, segments [0,4], [3,7] and
        /// [9,12] with start 1 and end 10 clip to [1,4], [3,7] and [9,10], merge to [1,7] and
        /// [9,10], and give 6 + 1 = 7. A null list or an empty or inverted range gives 0.
        /// </summary>
        private static double CoverageOnAxis964(
            IReadOnlyList<AxisSegment964> segments,
            double coord,
            double start,
            double end,
            double tolerance)
        {
            if (segments == null || end <= start)
            {
                return 0.0;
            }

            // Clip each matching segment to the query range and drop pieces that vanish after
            // clipping; sorting by start is what lets the single merge pass below work.
            var intervals = segments
                .Where(s => Math.Abs(s.Coord - coord) <= tolerance)
                .Select(s => new Interval964(Math.Max(start, s.Start), Math.Min(end, s.End)))
                .Where(i => i.End > i.Start)
                .OrderBy(i => i.Start)
                .ToList();

            if (intervals.Count == 0)
            {
                return 0.0;
            }

            double covered = 0.0;
            double currentStart = intervals[0].Start;
            double currentEnd = intervals[0].End;
            for (int i = 1; i < intervals.Count; i++)
            {
                // The 1e-6 slack joins intervals that only touch, so rounding noise does not split
                // one covered run into two.
                if (intervals[i].Start <= currentEnd + 1e-6)
                {
                    currentEnd = Math.Max(currentEnd, intervals[i].End);
                }
                else
                {
                    // A gap was found: close the current run, add its length, and begin a new run.
                    covered += currentEnd - currentStart;
                    currentStart = intervals[i].Start;
                    currentEnd = intervals[i].End;
                }
            }

            // The last run is never closed inside the loop, so it is added here.
            covered += currentEnd - currentStart;
            // Clamped to the range length as a final guard, so the result stays between 0 and end
            // - start.
            return Math.Max(0.0, Math.Min(end - start, covered));
        }

        /// <summary>
        /// Decides whether a candidate rectangle may be recovered inside a frame. It must be
        /// non-empty, at least minSide on each side and minArea in area, and not deep in both
        /// directions. It must also lie inside the frame with 1.0 slack, not repeat an existing
        /// bound, and not overlap an already generated rectangle. Both lists are looped with
        /// foreach without a null check, so neither may be null.
        /// </summary>
        private static bool IsRecoverableFrameRect964(
            Rect rect,
            Rect frame,
            IReadOnlyList<Rect> duplicateBounds,
            IReadOnlyList<Rect> generated,
            double minSide,
            double minArea,
            double maxDepth)
        {
            if (rect.IsEmpty || rect.Width < minSide || rect.Height < minSide)
            {
                return false;
            }

            if (rect.Width * rect.Height < minArea)
            {
                return false;
            }

            // Rejects only when both sides are large. With maxDepth 20, a 25×40 rectangle fails
            // (25 > 20 and 40 > 30), while 25×28 passes because 28 is not above 30.
            if (Math.Min(rect.Width, rect.Height) > maxDepth &&
                Math.Max(rect.Width, rect.Height) > maxDepth * 1.5)
            {
                return false;
            }

            if (!IsBoundsInsideFrame960(rect, frame, 1.0))
            {
                return false;
            }

            foreach (Rect item in duplicateBounds)
            {
                // An overlap ratio of 0.88 or more against an existing bound counts as the same
                // shape.
                if (IntersectionOverUnion964(rect, item) >= 0.88)
                {
                    return false;
                }
            }

            foreach (Rect item in generated)
            {
                // Against rectangles already generated the limit is looser: any overlap ratio of
                // 0.45 or more rejects.
                if (IntersectionOverUnion964(rect, item) >= 0.45)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Intersection-over-union of two rectangles, from 0 (disjoint or degenerate) to 1
        /// (identical). For (0,0,10,10) and (5,0,10,10) the intersection is 5×10 = 50 and the union
        /// is 100 + 100 - 50 = 150, giving about 0.333.
        /// </summary>
        private static double IntersectionOverUnion964(Rect a, Rect b)
        {
            if (a.IsEmpty || b.IsEmpty || a.Width <= 0 || a.Height <= 0 || b.Width <= 0 || b.Height <= 0)
            {
                return 0.0;
            }

            double left = Math.Max(a.Left, b.Left);
            double top = Math.Max(a.Top, b.Top);
            double right = Math.Min(a.Right, b.Right);
            double bottom = Math.Min(a.Bottom, b.Bottom);
            // Clamping each extent at zero makes rectangles that do not overlap give zero
            // intersection instead of a negative area.
            double intersection = Math.Max(0.0, right - left) * Math.Max(0.0, bottom - top);
            if (intersection <= 0)
            {
                return 0.0;
            }

            double union = a.Width * a.Height + b.Width * b.Height - intersection;
            return union <= 0 ? 0.0 : intersection / union;
        }

        /// <summary>
        /// Adds one to the result's counter for each non-null path's role. Counters are
        /// incremented, not reset, so repeated calls accumulate. Any role outside the six listed
        /// goes to the unknown counter.
        /// </summary>
        private static void CountRawPathRoles959(IReadOnlyList<HpglExperimentalRawPath> paths, HpglExperimentalDocumentBuildResult result)
        {
            if (paths == null || result == null)
            {
                return;
            }

            foreach (HpglExperimentalRawPath path in paths)
            {
                if (path == null)
                {
                    continue;
                }

                switch (path.Role)
                {
                    case HpglExperimentalPathRole.Contour:
                        result.RoleContourPathCount++;
                        break;
                    case HpglExperimentalPathRole.InternalLine:
                        result.RoleInternalLinePathCount++;
                        break;
                    case HpglExperimentalPathRole.Hole:
                        result.RoleHolePathCount++;
                        break;
                    case HpglExperimentalPathRole.Notch:
                        result.RoleNotchPathCount++;
                        break;
                    case HpglExperimentalPathRole.Label:
                        result.RoleLabelPathCount++;
                        break;
                    case HpglExperimentalPathRole.Ignore:
                        result.RoleIgnorePathCount++;
                        break;
                    default:
                        result.RoleUnknownPathCount++;
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the text that records which pen number maps to each role, such as
        /// "SP1=contorni,SP2=linee,..." when ContourPen is 1 and InternalLinesPen is 2. Numbers use
        /// the invariant culture so the text does not change with locale. Null options or disabled
        /// mapping give the fixed short text instead.
        /// </summary>
        private static string BuildPenMappingDescription959(HpglExperimentalImportOptions options)
        {
            if (options == null || !options.UsePenMapping)
            {
                return "disattiva";
            }

            return "SP" + options.ContourPen.ToString(CultureInfo.InvariantCulture) + "=contorni," +
                   "SP" + options.InternalLinesPen.ToString(CultureInfo.InvariantCulture) + "=linee," +
                   "SP" + options.HolesPen.ToString(CultureInfo.InvariantCulture) + "=fori," +
                   "SP" + options.NotchesPen.ToString(CultureInfo.InvariantCulture) + "=tacche," +
                   "SP" + options.LabelsPen.ToString(CultureInfo.InvariantCulture) + "=label," +
                   "SP" + options.IgnorePen.ToString(CultureInfo.InvariantCulture) + "=ignora";
        }

        /// <summary>
        /// Filter for paths that take part in processing after contours. With no options or pen
        /// mapping off, every non-null path passes. With mapping on, the four drawing roles pass,
        /// labels pass only when LabelsAsInternalSegments is set, and Ignore or any other role is
        /// dropped.
        /// </summary>
        private static bool ShouldProcessPostContourPath959(HpglExperimentalRawPath path, HpglExperimentalImportOptions options)
        {
            if (path == null)
            {
                return false;
            }

            if (options == null || !options.UsePenMapping)
            {
                return true;
            }

            switch (path.Role)
            {
                case HpglExperimentalPathRole.Contour:
                case HpglExperimentalPathRole.InternalLine:
                case HpglExperimentalPathRole.Hole:
                case HpglExperimentalPathRole.Notch:
                    return true;
                case HpglExperimentalPathRole.Label:
                    return options.LabelsAsInternalSegments;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Finds endpoint gaps of 4.75 to 5.25 between paths, groups the linked paths into
        /// components, and rebuilds components that form rectangles. paths is passed by ref
        /// because, when anything is rebuilt, the variable is pointed at a new list; otherwise the
        /// caller's list is left as it was.
        /// </summary>
        private static void ApplyCreaFiveMillimeterGapRectangleRebuild1015B(ref List<HpglExperimentalRawPath> paths, HpglExperimentalImportOptions options, HpglExperimentalDocumentBuildResult result)
        {
            // Inclusive gap band for an endpoint pair to count as an edge.
            const double GapMin = 4.75;
            const double GapMax = 5.25;
            List<GapEdge1015A> edges = new List<GapEdge1015A>();
            Dictionary<int, List<GapEdge1015A>> adjacency = new Dictionary<int, List<GapEdge1015A>>();
            // Path indexes replaced by the closed-loop rebuild and by the open-rectangle rebuild;
            // they are kept apart so each summary can report its own count.
            HashSet<int> consumedPathIndexes1015B = new HashSet<int>();
            HashSet<int> consumedPathIndexes1015D = new HashSet<int>();
            List<HpglExperimentalRawPath> generated1015B = new List<HpglExperimentalRawPath>();
            List<HpglExperimentalRawPath> generated1015D = new List<HpglExperimentalRawPath>();
            int rebuilt = 0;
            int rejected = 0;
            int openRectRebuilt = 0;
            int components = 0;
            int reported = 0;
            int closedPreview = 0;
            int largeRectPreview = 0;
            int ambiguous = 0;
            int openRectComponents = 0;
            int openRectSplitGenerated = 0;
            int openRectRejected = 0;

            // Every unordered pair i < j is checked once, so the cost grows with the square of the
            // path count and each pair yields at most one edge.
            for (int i = 0; i < paths.Count; i++)
            {
                HpglExperimentalRawPath pathA = paths[i];
                if (pathA == null || pathA.Points.Count < 2)
                {
                    continue;
                }

                for (int j = i + 1; j < paths.Count; j++)
                {
                    HpglExperimentalRawPath pathB = paths[j];
                    // Paths with fewer than two points have no distinct ends, and pairs rejected
                    // by CanStitchSameLayer949 never become edges.
                    if (pathB == null || pathB.Points.Count < 2 || !CanStitchSameLayer949(pathA, pathB))
                    {
                        continue;
                    }

                    // Index 0 is the path's first point and index 1 its last, matching the EndA
                    // and EndB values stored in the edge.
                    Point[] aEnds = new Point[] { pathA.Points[0], pathA.Points[pathA.Points.Count - 1] };
                    Point[] bEnds = new Point[] { pathB.Points[0], pathB.Points[pathB.Points.Count - 1] };
                    double best = double.MaxValue;
                    int bestA = -1;
                    int bestB = -1;
                    // Of the four end-to-end pairings, keeps the one with the shortest distance;
                    // only that closest gap is tested against the band.
                    for (int ea = 0; ea < 2; ea++)
                    {
                        for (int eb = 0; eb < 2; eb++)
                        {
                            double distance = Distance(aEnds[ea], bEnds[eb]);
                            if (distance < best)
                            {
                                best = distance;
                                bestA = ea;
                                bestB = eb;
                            }
                        }
                    }

                    if (best < GapMin || best > GapMax)
                    {
                        continue;
                    }

                    // The edge records which end of each path it joins; the degree counts below
                    // depend on those end indexes.
                    GapEdge1015A edge = new GapEdge1015A
                    {
                        PathA = i,
                        EndA = bestA,
                        PathB = j,
                        EndB = bestB,
                        Distance = best
                    };
                    edges.Add(edge);

                    // The edge object is registered under both paths so the traversal can reach
                    // either side from the other.
                    List<GapEdge1015A> edgesForA;
                    if (!adjacency.TryGetValue(i, out edgesForA))
                    {
                        edgesForA = new List<GapEdge1015A>();
                        adjacency[i] = edgesForA;
                    }

                    List<GapEdge1015A> edgesForB;
                    if (!adjacency.TryGetValue(j, out edgesForB))
                    {
                        edgesForB = new List<GapEdge1015A>();
                        adjacency[j] = edgesForB;
                    }

                    edgesForA.Add(edge);
                    edgesForB.Add(edge);
                }
            }

            result.SquareCandidateDiagnostics1007.Add(
                "PATCH1015A SUMMARY-BEGIN; paths=" + paths.Count.ToString(CultureInfo.InvariantCulture) +
                ",gapMin=" + GapMin.ToString("0.###", CultureInfo.InvariantCulture) +
                ",gapMax=" + GapMax.ToString("0.###", CultureInfo.InvariantCulture) +
                ",gap5Edges=" + edges.Count.ToString(CultureInfo.InvariantCulture));

            // Depth-first search over the adjacency map; only paths with at least one edge become
            // component seeds.
            HashSet<int> visited = new HashSet<int>();
            // Keys are visited in ascending order so component ids in the diagnostics are
            // deterministic for the same input.
            foreach (int start in adjacency.Keys.OrderBy(v => v))
            {
                if (!visited.Add(start))
                {
                    continue;
                }

                components++;
                Stack<int> stack = new Stack<int>();
                List<int> memberList = new List<int>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int current = stack.Pop();
                    memberList.Add(current);
                    foreach (GapEdge1015A edge in adjacency[current])
                    {
                        // Whichever side of the edge is not the current path is the neighbour to
                        // visit.
                        int other = edge.PathA == current ? edge.PathB : edge.PathA;
                        if (visited.Add(other))
                        {
                            stack.Push(other);
                        }
                    }
                }

                HashSet<int> memberSet = new HashSet<int>(memberList);
                // Edges with both ends in this component; since components come from the same
                // edges, this is every edge that touches a member.
                List<GapEdge1015A> componentEdges = edges.Where(e => memberSet.Contains(e.PathA) && memberSet.Contains(e.PathB)).ToList();
                Rect bounds = Rect.Empty;
                double length = 0.0;
                bool allEndpointsSimple = true;
                int endpointAmbiguities = 0;
                // Accumulates the component's bounding box and total drawn length, and checks how
                // many edges meet each end of each member.
                foreach (int idx in memberList)
                {
                    HpglExperimentalRawPath member = paths[idx];
                    bounds = bounds.IsEmpty ? GetBounds(member.Points) : Rect.Union(bounds, GetBounds(member.Points));
                    length += PathLength(member.Points);
                    for (int end = 0; end < 2; end++)
                    {
                        // Degree of one end: 0 means a loose end, 1 a clean join, and 2 or more an
                        // ambiguous join; each extra edge past the first adds one to
                        // endpointAmbiguities.
                        int degree = componentEdges.Count(e => (e.PathA == idx && e.EndA == end) || (e.PathB == idx && e.EndB == end));
                        if (degree != 1)
                        {
                            allEndpointsSimple = false;
                        }
                        if (degree > 1)
                        {
                            endpointAmbiguities += degree - 1;
                        }
                    }
                }

                // Components whose longer bounding side is under 80 are skipped with no
                // diagnostics. The component counter has already advanced, so reported ids can
                // have gaps.
                if (Math.Max(bounds.Width, bounds.Height) < 80.0)
                {
                    continue;
                }

                reported++;
                // When every end has exactly one edge, each member links to two neighbours and the
                // component is a single cycle. Because a pair yields at most one edge, such a
                // cycle needs at least three members; four sides with four edges is the plain
                // rectangle case.
                bool closedTopology = memberList.Count >= 2 && componentEdges.Count == memberList.Count && allEndpointsSimple;
                List<Point> componentPreview = closedTopology
                    ? TryBuildGapCyclePreview1015A(paths, memberList, componentEdges)
                    : null;
                int crossings = componentPreview == null ? -1 : CountSelfIntersections1011A(componentPreview);
                double area = componentPreview == null ? 0.0 : Math.Abs(SignedArea(componentPreview));
                double bboxArea = bounds.Width * bounds.Height;
                double fill = bboxArea <= 0.000001 ? 0.0 : area / bboxArea;
                double orthoRatio = componentPreview == null ? 0.0 : ComputeOrthogonalSegmentRatio1015A(componentPreview);
                bool bigRect = bounds.Width >= 30.0 && bounds.Height >= 30.0;
                // A preview qualifies as a large rectangle only if it has no self-crossings, both
                // sides are at least 30, it fills at least 45% of its box, and at least 75% of its
                // segments are orthogonal. For example, a 100×60 box whose loop encloses 5400 has
                // a fill of 0.9.
                bool preview = componentPreview != null && crossings == 0 && bigRect && fill >= 0.45 && orthoRatio >= 0.75;
                if (componentPreview != null && crossings == 0)
                {
                    closedPreview++;
                }
                if (preview)
                {
                    largeRectPreview++;
                }
                if (endpointAmbiguities > 0)
                {
                    ambiguous++;
                }

                // The closed rebuild also needs no ambiguous ends and no member already claimed by
                // either rebuild.
                bool applied = preview && endpointAmbiguities == 0 && memberList.All(index => !consumedPathIndexes1015B.Contains(index) && !consumedPathIndexes1015D.Contains(index));
                if (applied)
                {
                    // The new path takes its pen and role from the lowest-index member.
                    int representativeIndex = memberList.Min();
                    HpglExperimentalRawPath representative = paths[representativeIndex];
                    HpglExperimentalRawPath generated = new HpglExperimentalRawPath
                    {
                        Pen = representative.Pen,
                        Role = representative.Role,
                        IsGeneratedFromCircle = false
                    };
                    foreach (Point point in componentPreview)
                    {
                        AddPointIfDifferent949(generated.Points, point);
                    }
                    // Closes the loop by repeating the first point when the last point differs by
                    // more than 0.0001.
                    if (generated.Points.Count > 1 && Distance(generated.Points[0], generated.Points[generated.Points.Count - 1]) > 0.0001)
                    {
                        generated.Points.Add(generated.Points[0]);
                    }
                    // A closed ring needs at least four points (three corners plus the repeated
                    // start) and non-zero area. If not, the component counts as rejected and stays
                    // unapplied, so its original paths are kept.
                    if (generated.Points.Count >= 4 && Math.Abs(SignedArea(generated.Points)) > 0.000001)
                    {
                        foreach (int memberIndex in memberList)
                        {
                            consumedPathIndexes1015B.Add(memberIndex);
                        }
                        generated1015B.Add(generated);
                        rebuilt++;
                    }
                    else
                    {
                        rejected++;
                        applied = false;
                    }
                }
                else if (bigRect && closedTopology)
                {
                    rejected++;
                }

                bool open1015D = false;
                string openReason = string.Empty;
                double openRatio = 0.0;
                int openGenerated = 0;
                // Open rebuild is tried only for components that are not a closed cycle; a cycle
                // that failed the preview is left as it is.
                if (!applied && !closedTopology)
                {
                    // On success the helper yields one or more loops plus a reason and an
                    // orthogonality ratio; on failure openReason may still be set and is used
                    // below to decide counting and logging.
                    if (memberList.All(index => !consumedPathIndexes1015B.Contains(index) && !consumedPathIndexes1015D.Contains(index)) &&
                        TryBuildOpenGapRectangles1015D(paths, memberList, componentEdges, bounds, length, endpointAmbiguities, out List<List<Point>> openLoops, out openReason, out openRatio))
                    {
                        int representativeIndex = memberList.Min();
                        HpglExperimentalRawPath representative = paths[representativeIndex];
                        openGenerated = 0;
                        foreach (List<Point> loop in openLoops)
                        {
                            HpglExperimentalRawPath generatedLoop = new HpglExperimentalRawPath
                            {
                                Pen = representative.Pen,
                                Role = HpglExperimentalPathRole.Contour,
                                IsGeneratedFromCircle = false
                            };
                            foreach (Point point in loop)
                            {
                                AddPointIfDifferent949(generatedLoop.Points, point);
                            }
                            if (generatedLoop.Points.Count > 1 && Distance(generatedLoop.Points[0], generatedLoop.Points[generatedLoop.Points.Count - 1]) > 0.0001)
                            {
                                generatedLoop.Points.Add(generatedLoop.Points[0]);
                            }
                            if (generatedLoop.Points.Count >= 4 && Math.Abs(SignedArea(generatedLoop.Points)) > 0.000001)
                            {
                                // Notches found in the component's original paths within this
                                // loop's bounds are stored in the result, keyed by the new path
                                // object, so a later step can attach them to it.
                                List<Tuple<Point, Point>> capturedNotches = CaptureOpenRectangleComponentNotches1015I(paths, memberList, GetBounds(generatedLoop.Points), options, result);
                                if (capturedNotches.Count > 0)
                                {
                                    result.PendingOpenRectangleNotches1015I[generatedLoop] = capturedNotches;
                                    result.OpenRectangleNotchesCaptured1015I += capturedNotches.Count;
                                }
                                result.OpenRectangleContourPaths1015J.Add(generatedLoop);
                                generated1015D.Add(generatedLoop);
                                openGenerated++;
                            }
                        }

                        // Members are claimed only if at least one loop survived the ring checks;
                        // otherwise the component stays untouched and is logged as
                        // generated-empty.
                        if (openGenerated > 0)
                        {
                            foreach (int memberIndex in memberList)
                            {
                                consumedPathIndexes1015D.Add(memberIndex);
                            }
                            openRectRebuilt += openGenerated;
                            // More than one loop means the component was split into several
                            // rectangles; these are tallied apart.
                            if (openGenerated > 1)
                            {
                                openRectSplitGenerated += openGenerated;
                            }
                            openRectComponents++;
                            open1015D = true;
                        }
                        else
                        {
                            openRectRejected++;
                            openReason = "generated-empty";
                        }
                    }
                    else if (bigRect && openReason.StartsWith("rect-like", StringComparison.OrdinalIgnoreCase))
                    {
                        openRectRejected++;
                    }
                }

                // The open-rectangle line is logged when a rebuild was applied or an open attempt
                // left a reason.
                if (open1015D || (!closedTopology && !string.IsNullOrWhiteSpace(openReason)))
                {
                    result.SquareCandidateDiagnostics1007.Add(
                        "PATCH1015D OPEN-RECT; component=" + components.ToString(CultureInfo.InvariantCulture) +
                        ",members=" + memberList.Count.ToString(CultureInfo.InvariantCulture) +
                        ",edges=" + componentEdges.Count.ToString(CultureInfo.InvariantCulture) +
                        ",bbox=" + FormatRect1007(bounds) +
                        ",totalLength=" + length.ToString("0.###", CultureInfo.InvariantCulture) +
                        ",orthoRatio=" + openRatio.ToString("0.###", CultureInfo.InvariantCulture) +
                        ",generated=" + openGenerated.ToString(CultureInfo.InvariantCulture) +
                        ",patch1015D=" + (open1015D ? "APPLIED" : "SKIPPED") +
                        ",reason=" + openReason);
                }

                // One summary line per reported component, holding the metrics behind both rebuild
                // decisions.
                result.SquareCandidateDiagnostics1007.Add(
                    "PATCH1015A COMPONENT; id=" + components.ToString(CultureInfo.InvariantCulture) +
                    ",members=" + memberList.Count.ToString(CultureInfo.InvariantCulture) +
                    ",edges=" + componentEdges.Count.ToString(CultureInfo.InvariantCulture) +
                    ",bbox=" + FormatRect1007(bounds) +
                    ",totalLength=" + length.ToString("0.###", CultureInfo.InvariantCulture) +
                    ",closedTopology=" + (closedTopology ? "si" : "no") +
                    ",endpointAmbiguities=" + endpointAmbiguities.ToString(CultureInfo.InvariantCulture) +
                    ",previewPoints=" + (componentPreview == null ? 0 : componentPreview.Count).ToString(CultureInfo.InvariantCulture) +
                    ",crossings=" + crossings.ToString(CultureInfo.InvariantCulture) +
                    ",area=" + area.ToString("0.###", CultureInfo.InvariantCulture) +
                    ",fill=" + fill.ToString("0.###", CultureInfo.InvariantCulture) +
                    ",orthoRatio=" + orthoRatio.ToString("0.###", CultureInfo.InvariantCulture) +
                    ",largeRectPreview=" + (preview ? "YES" : "NO") +
                    ",patch1015B=" + (applied ? "APPLIED" : "SKIPPED"));
                result.SquareCandidateDiagnostics1007.Add(
                    "PATCH1015A MEMBERS; component=" + components.ToString(CultureInfo.InvariantCulture) +
                    ",paths=" + string.Join(",", memberList.OrderBy(v => v).Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray()));
                // Edges are listed sorted by path indexes so the log is stable between runs.
                foreach (GapEdge1015A edge in componentEdges.OrderBy(e => e.PathA).ThenBy(e => e.PathB))
                {
                    result.SquareCandidateDiagnostics1007.Add(
                        "PATCH1015A EDGE; component=" + components.ToString(CultureInfo.InvariantCulture) +
                        ",pathA=" + edge.PathA.ToString(CultureInfo.InvariantCulture) +
                        ",endA=" + edge.EndA.ToString(CultureInfo.InvariantCulture) +
                        ",pathB=" + edge.PathB.ToString(CultureInfo.InvariantCulture) +
                        ",endB=" + edge.EndB.ToString(CultureInfo.InvariantCulture) +
                        ",distance=" + edge.Distance.ToString("0.###", CultureInfo.InvariantCulture));
                }
            }

            // Builds a new list with unconsumed paths in their original order, then appends closed
            // rebuilds and then open rebuilds. The list stays unchanged when nothing was consumed.
            if (consumedPathIndexes1015B.Count > 0 || consumedPathIndexes1015D.Count > 0)
            {
                HashSet<int> consumedCombined = new HashSet<int>(consumedPathIndexes1015B);
                consumedCombined.UnionWith(consumedPathIndexes1015D);
                // The capacity is the expected final count: kept paths plus both generated lists.
                List<HpglExperimentalRawPath> replacedPaths = new List<HpglExperimentalRawPath>(Math.Max(0, paths.Count - consumedCombined.Count + generated1015B.Count + generated1015D.Count));
                for (int i = 0; i < paths.Count; i++)
                {
                    if (!consumedCombined.Contains(i))
                    {
                        replacedPaths.Add(paths[i]);
                    }
                }
                replacedPaths.AddRange(generated1015B);
                replacedPaths.AddRange(generated1015D);
                paths = replacedPaths;
            }

            result.SquareCandidateDiagnostics1007.Add(
                "PATCH1015A SUMMARY-END; components=" + components.ToString(CultureInfo.InvariantCulture) +
                ",reported=" + reported.ToString(CultureInfo.InvariantCulture) +
                ",closedPreview=" + closedPreview.ToString(CultureInfo.InvariantCulture) +
                ",largeRectPreview=" + largeRectPreview.ToString(CultureInfo.InvariantCulture) +
                ",ambiguous=" + ambiguous.ToString(CultureInfo.InvariantCulture));

            // pathsAfter here and in the next summary reads the list after replacement.
            result.SquareCandidateDiagnostics1007.Add(
                "PATCH1015B APPLY-SUMMARY; rebuiltRectangles=" + rebuilt.ToString(CultureInfo.InvariantCulture) +
                ",consumedPaths=" + consumedPathIndexes1015B.Count.ToString(CultureInfo.InvariantCulture) +
                ",generatedPaths=" + generated1015B.Count.ToString(CultureInfo.InvariantCulture) +
                ",rejected=" + rejected.ToString(CultureInfo.InvariantCulture) +
                ",pathsAfter=" + paths.Count.ToString(CultureInfo.InvariantCulture));

            result.SquareCandidateDiagnostics1007.Add(
                "PATCH1015D OPEN-RECT APPLY-SUMMARY; rebuiltRectangles=" + openRectRebuilt.ToString(CultureInfo.InvariantCulture) +
                ",splitGenerated=" + openRectSplitGenerated.ToString(CultureInfo.InvariantCulture) +
                ",consumedComponents=" + openRectComponents.ToString(CultureInfo.InvariantCulture) +
                ",consumedPaths=" + consumedPathIndexes1015D.Count.ToString(CultureInfo.InvariantCulture) +
                ",generatedPaths=" + generated1015D.Count.ToString(CultureInfo.InvariantCulture) +
                ",rejected=" + openRectRejected.ToString(CultureInfo.InvariantCulture) +
                ",pathsAfter=" + paths.Count.ToString(CultureInfo.InvariantCulture));
        }
    }
}
