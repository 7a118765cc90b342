/*
 * Cleans short out-and-back spikes out of bridge-merged paths and turns them into slit notches. It
 * also finds short open strokes that start on a side of an open rectangle piece and makes them
 * notches too. ApplyBridgeFoldbackCleanup1015C edits each path in place only when closure,
 * crossings, area and segment checks all pass. It stores the removed spikes as mouth/tip pairs in
 * result.PendingBridgeFoldbackNotches1015G, keyed by the path object, and
 * ApplyPendingBridgeFoldbackNotches1015G later reads that dictionary for a piece's contour path,
 * so the cleanup must run first. The open-rectangle helpers check root/tip geometry against
 * rectangle bounds, and all steps share their counters and diagnostics on the build result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class HpglExperimentalDocumentBuilder
    {
        /// <summary>
        /// Walks each bridge-merged target with a sliding window of three consecutive points. A
        /// middle point reached by two short legs, whose neighbours almost meet, is treated as a
        /// foldback spike and removed. The edited copy is committed to the path only if it still
        /// closes, gains no self-intersections, keeps its area and has no zero-length segment.
        /// Otherwise the path is left as it was.
        /// </summary>
        private static void ApplyBridgeFoldbackCleanup1015C(HpglExperimentalImportOptions options, HpglExperimentalDocumentBuildResult result)
        {
            if (result == null || result.BridgeMergedTargets1014 == null)
                return;

            // With no options, closeMm is 0.05 and reconnectMm is 0.1. With closeMm 0.2,
            // reconnectMm becomes 0.4. The 0.05 floor on reconnectMm holds for very small close
            // tolerances.
            double closeMm = Math.Max(0.001, options?.CloseToleranceMm ?? 0.05);
            double reconnectMm = Math.Max(0.05, closeMm * 2.0);

            // Distinct means a path object listed more than once is cleaned and counted only once,
            // so a second pass cannot strip more points from an already committed result.
            List<HpglExperimentalRawPath> targets = result
                .BridgeMergedTargets1014
                .Distinct()
                .ToList();

            foreach (HpglExperimentalRawPath target in targets)
            {
                // Paths with fewer than 5 points are skipped before the candidate counter, so they
                // appear in no counter or diagnostic.
                if (target?.Points == null || target.Points.Count < 5)
                    continue;

                result.BridgeFoldbackCandidates1015C++;

                // original is kept unchanged for the before/after checks. All edits go to clean,
                // so a rejected target needs no undo because target.Points is never touched.
                List<Point> original = new List<Point>(target.Points);
                List<Point> clean = new List<Point>(original);

                List<Tuple<Point, Point>> capturedNotches = new List<Tuple<Point, Point>>();
                int removedPoints = 0;
                int removedFoldbacks = 0;
                int scan = 0;

                // The loop always ends: each match removes two points, and each miss moves scan
                // forward by one.
                while (scan + 2 < clean.Count)
                {
                    Point previous = clean[scan];
                    Point pKnown = clean[scan + 1];
                    Point afterKnown = clean[scan + 2];

                    double leg1 = Distance(previous, pKnown);
                    double leg2 = Distance(pKnown, afterKnown);
                    double direct = Distance(previous, afterKnown);

                    // The 6.0 leg limit is fixed and does not come from the options. The lower
                    // bound keeps repeated coincident points from counting as a spike.
                    bool shortNotchPattern =
                        leg1 > 0.000001 &&
                        leg2 > 0.000001 &&
                        leg1 <= 6.0 &&
                        leg2 <= 6.0;

                    // Example: previous (0,0), pKnown (0,4), afterKnown (0.05,0) gives legs of
                    // about 4 and a direct gap of 0.05. That is within 0.1, so this is a spike
                    // with mouth (0.025,0) and tip (0,4).
                    bool reconnectIsReasonable = direct <= reconnectMm;

                    if (!shortNotchPattern || !reconnectIsReasonable)
                    {
                        scan++;
                        continue;
                    }

                    // The notch mouth is placed halfway across the gap that is left once the spike
                    // is cut. The spike apex pKnown becomes the notch tip.
                    Point reconstructedMouth = new Point(
                        (previous.X + afterKnown.X) * 0.5,
                        (previous.Y + afterKnown.Y) * 0.5);

                    capturedNotches.Add(Tuple.Create(reconstructedMouth, pKnown));

                    // Both the apex and afterKnown are removed, and previous is kept. afterKnown
                    // lies within reconnectMm of previous, so dropping it shifts the outline by at
                    // most that much. If afterKnown was the last point, the closing point is gone,
                    // and the stillClosed check below then rejects the target.
                    clean.RemoveRange(scan + 1, 2);

                    removedPoints += 2;
                    removedFoldbacks++;

                    // Stepping back two points re-checks triples that the removal made adjacent,
                    // such as nested spikes. At scan 0 or 1 the index stays where it is, so the
                    // new triple starting at scan is still examined next.
                    if (scan > 1)
                        scan -= 2;
                }

                // A target with no spike gets a diagnostic but does not count as rejected, and its
                // points are left unchanged.
                if (removedFoldbacks == 0)
                {
                    result.BridgeFoldbackDiagnostics1015C.Add(
                        "targetPoints=" +
                        original.Count.ToString(CultureInfo.InvariantCulture) +
                        ", foldbacks=0, commit=NO, reason=pattern-non-trovato");

                    continue;
                }

                int crossBefore = CountSelfIntersections1011A(original);
                int crossAfter = CountSelfIntersections1011A(clean);

                double areaBefore = Math.Abs(SignedArea(original));
                double areaAfter = Math.Abs(SignedArea(clean));

                // Example: an area of 1000 before and 1000.3 after gives 0.03%, which passes the
                // 0.05% limit below. If the original area is near zero, any non-zero new area
                // counts as a 100% change.
                double areaDeltaPct =
                    areaBefore > 0.000001
                        ? (Math.Abs(areaAfter - areaBefore) / areaBefore) * 100.0
                        : (areaAfter > 0.000001 ? 100.0 : 0.0);

                // Closure is judged only between the first and last stored points, using the same
                // closeMm tolerance.
                bool stillClosed =
                    clean.Count >= 4 &&
                    Distance(clean[0], clean[clean.Count - 1]) <= closeMm;

                bool noNewCrossings = crossAfter <= crossBefore;
                bool areaStable = areaDeltaPct <= 0.05;

                bool noZeroSegments = true;

                // Only consecutive pairs are checked. The closing span from the last point back to
                // the first is not tested.
                for (int z = 0; z < clean.Count - 1; z++)
                {
                    if (Distance(clean[z], clean[z + 1]) <= 0.000001)
                    {
                        noZeroSegments = false;
                        break;
                    }
                }

                // Any failed check discards both the edited copy and the captured notches for this
                // target, so a rolled-back path never yields pending foldback notches.
                if (!stillClosed || !noNewCrossings || !areaStable || !noZeroSegments)
                {
                    result.BridgeFoldbackRejected1015C++;
                    result.BridgeFoldbackDiagnostics1015C.Add(
                        "points=" +
                        original.Count.ToString(CultureInfo.InvariantCulture) +
                        "->" + clean.Count.ToString(CultureInfo.InvariantCulture) +
                        ", foldbacks=" + removedFoldbacks.ToString(CultureInfo.InvariantCulture) +
                        ", removedPoints=" + removedPoints.ToString(CultureInfo.InvariantCulture) +
                        ", crossings=" + crossBefore.ToString(CultureInfo.InvariantCulture) + "->" + crossAfter.ToString(CultureInfo.InvariantCulture) +
                        ", areaDeltaPct=" + areaDeltaPct.ToString("0.######", CultureInfo.InvariantCulture) +
                        ", closed=" + (stillClosed ? "si" : "no") +
                        ", noZeroSegments=" + (noZeroSegments ? "si" : "no") +
                        ", commit=NO, rollback=si");

                    continue;
                }

                // Pairs are appended when the target already has an entry, so earlier captures for
                // the same path object are kept.
                if (capturedNotches.Count > 0)
                {
                    List<Tuple<Point, Point>> pending;

                    if (!result.PendingBridgeFoldbackNotches1015G.TryGetValue(target, out pending))
                    {
                        pending = new List<Tuple<Point, Point>>();
                        result.PendingBridgeFoldbackNotches1015G[target] = pending;
                    }

                    pending.AddRange(capturedNotches);
                    result.BridgeFoldbackNotchesCaptured1015G += capturedNotches.Count;
                }

                // The list is replaced in place, so every other holder of this path object sees
                // the cleaned points too.
                target.Points.Clear();
                target.Points.AddRange(clean);

                result.BridgeFoldbackCleaned1015C++;
                result.BridgeFoldbacksRemoved1015C += removedFoldbacks;
                result.BridgeFoldbackPointsRemoved1015C += removedPoints;

                result.BridgeFoldbackDiagnostics1015C.Add(
                    "points=" +
                    original.Count.ToString(CultureInfo.InvariantCulture) +
                    "->" + clean.Count.ToString(CultureInfo.InvariantCulture) +
                    ", foldbacks=" + removedFoldbacks.ToString(CultureInfo.InvariantCulture) +
                    ", removedPoints=" + removedPoints.ToString(CultureInfo.InvariantCulture) +
                    ", crossings=" + crossBefore.ToString(CultureInfo.InvariantCulture) + "->" + crossAfter.ToString(CultureInfo.InvariantCulture) +
                    ", areaDeltaPct=" + areaDeltaPct.ToString("0.######", CultureInfo.InvariantCulture) +
                    ", closed=si, commit=YES");
            }
        }
        /// <summary>
        /// Collects root/tip pairs for notch strokes among the member paths of one open rectangle.
        /// Each open, non-empty member whose bounds touch the padded rectangle is tested segment by
        /// segment. A member with at most 4 points is also tested once as a whole stroke from its
        /// first point to its last. The pairs are returned to the caller, and the scan counters are
        /// updated on buildResult.
        /// </summary>
        private static List<Tuple<Point, Point>> CaptureOpenRectangleComponentNotches1015I(
            IReadOnlyList<HpglExperimentalRawPath> paths,
            IReadOnlyList<int> members,
            Rect rectangleBounds,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult buildResult)
        {
            List<Tuple<Point, Point>> result = new List<Tuple<Point, Point>>();

            if (paths == null || members == null || members.Count == 0 || rectangleBounds.IsEmpty || options == null)
                return result;

            // Example: a maximum notch length of 10 gives minDepth 0.8. A maximum of 20 is capped
            // at 1.25, and a maximum of 3 is raised to 0.35.
            double maxLength = Math.Max(1.0, GetMaxNotchLength954(options));
            double minDepth = Math.Max(0.35, Math.Min(1.25, maxLength * 0.08));
            double tolerance = Math.Max(0.45, Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));

            // logProcessedSide is true only for per-segment candidates, so whole-stroke candidates
            // do not add to the sides-processed counter. The depth range is checked again here
            // because the root and tip come back from the side test.
            void AddCandidate(Point root, Point tip, bool logProcessedSide)
            {
                if (logProcessedSide)
                    buildResult.OpenRectangleComponentSidesProcessed1015I++;

                buildResult.OpenRectangleNotchesScanned1015I++;

                double depth = Distance(root, tip);

                if (depth < minDepth || depth > maxLength)
                {
                    buildResult.OpenRectangleNotchesRejected1015I++;
                    return;
                }

                result.Add(Tuple.Create(root, tip));
                buildResult.OpenRectangleNotchesCandidate1015I++;
            }

            // With tolerance 0.45 the padding is 2.0. It grows to twice the tolerance once the
            // tolerance is above 1.0.
            double maximumNotchBoundsPadding = Math.Max(2.0, tolerance * 2.0);

            Rect notchSearchBounds = rectangleBounds;
            notchSearchBounds.Inflate(maximumNotchBoundsPadding, maximumNotchBoundsPadding);

            foreach (int memberIndex in members)
            {
                if (memberIndex < 0 || memberIndex >= paths.Count)
                    continue;

                HpglExperimentalRawPath path = paths[memberIndex];

                if (path == null || path.Points == null || path.Points.Count < 2)
                    continue;

                // Closed members are skipped, because only open strokes are treated as notches
                // here.
                if (path.IsClosed(options.CloseToleranceMm))
                    continue;

                Rect pathBounds = GetBounds(path.Points);

                if (pathBounds.IsEmpty)
                    continue;

                if (!notchSearchBounds.IntersectsWith(pathBounds))
                    continue;

                // The per-segment loop below still runs for these short paths, so one stroke can
                // add both a whole-stroke candidate and one or more segment candidates.
                if (path.Points.Count <= 4)
                {
                    double wholePathLength = PathLength(path.Points);

                    if (wholePathLength >= minDepth && wholePathLength <= maxLength)
                    {
                        Point wholeRoot;
                        Point wholeTip;

                        if (TryGetOpenRectangleNotchRootTip1015I(
                                rectangleBounds,
                                path.Points[0],
                                path.Points[path.Points.Count - 1],
                                minDepth,
                                maxLength,
                                options,
                                out wholeRoot,
                                out wholeTip))
                        {
                            AddCandidate(wholeRoot, wholeTip, false);
                        }
                    }
                }

                for (int i = 0; i + 1 < path.Points.Count; i++)
                {
                    Point a = path.Points[i];
                    Point b = path.Points[i + 1];

                    double dist = Distance(a, b);

                    if (dist < minDepth || dist > maxLength)
                        continue;

                    Point segmentRoot;
                    Point segmentTip;

                    if (!TryGetOpenRectangleNotchRootTip1015I(
                            rectangleBounds,
                            a,
                            b,
                            minDepth,
                            maxLength,
                            options,
                            out segmentRoot,
                            out segmentTip))
                    {
                        continue;
                    }

                    AddCandidate(segmentRoot, segmentTip, true);
                }
            }

            return result;
        }

        /// <summary>
        /// Checks whether the straight stroke a–b can be a notch rooted on one side of rect. It
        /// tries a as the root first, then b, and returns the first orientation that fits. The root
        /// must lie within sideTolerance of a side and at least cornerGuard from that side's ends.
        /// The stroke must run close to perpendicular to that side, and the tip must stay within
        /// rect inflated by 0.75.
        /// </summary>
        private static bool TryGetOpenRectangleNotchRootTip1015I(
            Rect rect,
            Point a,
            Point b,
            double minDepth,
            double maxDepth,
            HpglExperimentalImportOptions options,
            out Point root,
            out Point tip)
        {
            root = default(Point);
            tip = default(Point);

            if (rect.IsEmpty)
                return false;

            // After clamping, sideTolerance always lies between 1.25 and 3.0, so the 0.75 floor
            // here never takes effect on its own.
            double sideTolerance = Math.Max(
                0.75,
                Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));

            sideTolerance = Math.Min(Math.Max(sideTolerance, 1.25), 3.0);

            // axisTolerance ends up between 1.25 and 2.0. cornerGuard is 35% of maxDepth clamped
            // to 1..8, so a maximum depth of 10 keeps roots 3.5 away from each corner.
            double axisTolerance = Math.Max(0.75, Math.Min(2.0, sideTolerance));
            double cornerGuard = Math.Max(1.0, Math.Min(8.0, maxDepth * 0.35));

            bool TryCandidate(Point r, Point t)
            {
                double dx = t.X - r.X;
                double dy = t.Y - r.Y;
                double d = Math.Sqrt(dx * dx + dy * dy);

                if (d < minDepth || d > maxDepth)
                    return false;

                Rect loose = rect;
                loose.Inflate(0.75, 0.75);

                if (!loose.Contains(t))
                    return false;

                // Riquadro aperto: la taglia nasce da un lato reale del rettangolo
                // e può uscire anche oltre il limite esterno del frame.
                if (Math.Abs(r.X - rect.Left) <= sideTolerance &&
                    r.Y >= rect.Top + cornerGuard &&
                    r.Y <= rect.Bottom - cornerGuard &&
                    Math.Abs(dy) <= axisTolerance &&
                    t.X >= rect.Left - sideTolerance &&
                    t.X <= rect.Right + sideTolerance)
                {
                    return true;
                }

                if (Math.Abs(r.X - rect.Right) <= sideTolerance &&
                    r.Y >= rect.Top + cornerGuard &&
                    r.Y <= rect.Bottom - cornerGuard &&
                    Math.Abs(dy) <= axisTolerance &&
                    t.X >= rect.Left - sideTolerance &&
                    t.X <= rect.Right + sideTolerance)
                {
                    return true;
                }

                if (Math.Abs(r.Y - rect.Top) <= sideTolerance &&
                    r.X >= rect.Left + cornerGuard &&
                    r.X <= rect.Right - cornerGuard &&
                    Math.Abs(dx) <= axisTolerance &&
                    t.Y >= rect.Top - sideTolerance &&
                    t.Y <= rect.Bottom + sideTolerance)
                {
                    return true;
                }

                if (Math.Abs(r.Y - rect.Bottom) <= sideTolerance &&
                    r.X >= rect.Left + cornerGuard &&
                    r.X <= rect.Right - cornerGuard &&
                    Math.Abs(dx) <= axisTolerance &&
                    t.Y >= rect.Top - sideTolerance &&
                    t.Y <= rect.Bottom + sideTolerance)
                {
                    return true;
                }

                return false;
            }

            // When both orientations fit, a is chosen as the root, because it is tested first.
            if (TryCandidate(a, b))
            {
                root = a;
                tip = b;
                return true;
            }

            if (TryCandidate(b, a))
            {
                root = b;
                tip = a;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds slit notches to open rectangle pieces directly from short loose strokes. This runs
        /// only when outer-frame removal and notch recognition are on and pen mapping is off. It
        /// first keeps the pieces whose contour is an axis-aligned rectangle at least 25 units on
        /// each side. Each remaining open stroke of 2 to 4 points is then matched against those
        /// rectangles in order, and the first match wins. A matched stroke goes into
        /// consumedByNotch whether it became a new notch or matched an existing one.
        /// </summary>
        private static void RecognizeOpenRectangleEdgeNotches1015J(
            IsoDocument doc,
            IReadOnlyList<HpglExperimentalRawPath> stitchedPaths,
            HashSet<HpglExperimentalRawPath> contourSet,
            HashSet<HpglExperimentalRawPath> alreadyConsumed,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result,
            HashSet<HpglExperimentalRawPath> consumedByNotch)
        {
            if (doc == null || stitchedPaths == null || contourSet == null || options == null || result == null || consumedByNotch == null)
                return;

            if (!options.RemoveOuterFrameAndOutside || options.UsePenMapping || !options.RecognizeNotches)
                return;

            if (result.OpenRectanglePieces1015J == null || result.OpenRectanglePieces1015J.Count == 0)
                return;

            // These thresholds are looser than the ones in
            // CaptureOpenRectangleComponentNotches1015I. Example: join 0.1 and close 0.05 give
            // max(0.6, 0.2), which is raised to a sideTolerance of 1.25. minDepth is 5% of the
            // maximum length, clamped to 0.35..1.0.
            double maxNotchLength = Math.Max(1.0, GetMaxNotchLength954(options));
            double minDepth = Math.Max(0.35, Math.Min(1.0, maxNotchLength * 0.05));
            double sideTolerance = Math.Max(1.25, Math.Min(3.5, Math.Max(options.JoinToleranceMm * 6.0, options.CloseToleranceMm * 4.0)));
            double duplicateTol = Math.Max(0.50, Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));

            List<Tuple<IsoPiece, Rect>> rectangles = new List<Tuple<IsoPiece, Rect>>();

            foreach (IsoPiece piece in result.OpenRectanglePieces1015J)
            {
                if (piece == null || piece.Contour == null || piece.Contour.Count < 4)
                    continue;

                List<Point> contour = piece.Contour
                    .Select(p => new Point(p.X, p.Y))
                    .ToList();

                Rect r = GetBounds(contour);

                // Small boxes are left out, so their own short edges are not matched as notches on
                // a larger frame.
                if (r.IsEmpty || r.Width < 25.0 || r.Height < 25.0)
                    continue;

                if (!IsAxisAlignedRectangleContour1015J(contour, r))
                    continue;

                rectangles.Add(Tuple.Create(piece, r));
            }

            if (rectangles.Count == 0)
                return;

            // Example: sideTolerance 1.25 gives a padding of 2.5, and 3.5 gives 5.25.
            double segmentSearchPadding = Math.Max(2.5, sideTolerance * 1.5);

            foreach (HpglExperimentalRawPath path in stitchedPaths)
            {
                if (path == null || path.Points == null)
                    continue;

                // Contour paths and strokes already turned into notches are never reconsidered, so
                // a stroke can produce at most one notch across all rectangles.
                if (contourSet.Contains(path) || consumedByNotch.Contains(path))
                    continue;

                if (alreadyConsumed != null && alreadyConsumed.Contains(path))
                    continue;

                if (path.Points.Count < 2 || path.Points.Count > 4)
                    continue;

                if (path.IsClosed(options.CloseToleranceMm))
                    continue;

                double length = PathLength(path.Points);

                if (length < minDepth || length > maxNotchLength)
                    continue;

                // A stroke counts as scanned only after the cheap filters above pass. From here
                // on, every scanned stroke ends as a candidate/applied, a duplicate or a
                // rejection.
                result.OpenRectangleEdgeNotchesScanned1015J++;

                Rect pathBounds = GetBounds(path.Points);

                if (pathBounds.IsEmpty)
                {
                    result.OpenRectangleEdgeNotchesRejected1015J++;
                    continue;
                }

                bool applied = false;

                foreach (Tuple<IsoPiece, Rect> item in rectangles)
                {
                    IsoPiece piece = item.Item1;
                    Rect rect = item.Item2;

                    Rect expanded = rect;
                    expanded.Inflate(segmentSearchPadding, segmentSearchPadding);

                    if (!expanded.IntersectsWith(pathBounds))
                        continue;

                    Point root;
                    Point tip;

                    if (!TryBuildOpenRectangleEdgeNotch1015J(
                            rect,
                            path.Points,
                            minDepth,
                            maxNotchLength,
                            sideTolerance,
                            out root,
                            out tip))
                    {
                        continue;
                    }

                    result.OpenRectangleEdgeNotchesCandidate1015J++;

                    // A duplicate still consumes the stroke and stops the search, so it is not
                    // also attached to another rectangle.
                    if (HasDuplicateNotch953(piece, root, tip, duplicateTol))
                    {
                        result.OpenRectangleEdgeNotchesDuplicate1015J++;
                        consumedByNotch.Add(path);
                        applied = true;
                        break;
                    }

                    // IsInternal is set to true here without a point-in-polygon test, unlike the
                    // pending-notch paths below.
                    piece.Notches.Add(new IsoNotch
                    {
                        Position = new IsoPoint(root.X, root.Y),
                        EndPosition = new IsoPoint(tip.X, tip.Y),
                        Type = NotchType.Slit,
                        Size = Math.Max(0.1, Distance(root, tip)),
                        Width = 0.0,
                        AngleDeg = Math.Atan2(tip.Y - root.Y, tip.X - root.X) * 180.0 / Math.PI,
                        IsInternal = true
                    });

                    result.NotchCount++;
                    result.NotchSlitCount++;
                    result.NotchLinearCount++;
                    result.NotchOpenLinearCount++;
                    result.OpenRectangleEdgeNotchesApplied1015J++;
                    consumedByNotch.Add(path);
                    applied = true;
                    break;
                }

                if (!applied)
                    result.OpenRectangleEdgeNotchesRejected1015J++;
            }
        }

        /// <summary>
        /// Treats a contour as an axis-aligned rectangle when at least 85% of its points, and at
        /// least 4, lie within tol of one of the four bounding lines. Example: a 40 × 100 box gives
        /// tol 1.0, and 20 points need 17 near an edge. Math.Round rounds halves to even, so 10
        /// points need 8, not 9.
        /// </summary>
        private static bool IsAxisAlignedRectangleContour1015J(IReadOnlyList<Point> contour, Rect rect)
        {
            if (contour == null || contour.Count < 4 || rect.IsEmpty)
                return false;

            double tol = Math.Max(0.35, Math.Min(rect.Width, rect.Height) * 0.025);
            int onEdge = 0;

            foreach (Point p in contour)
            {
                double dLeft = Math.Abs(p.X - rect.Left);
                double dRight = Math.Abs(p.X - rect.Right);
                double dTop = Math.Abs(p.Y - rect.Top);
                double dBottom = Math.Abs(p.Y - rect.Bottom);

                if (Math.Min(Math.Min(dLeft, dRight), Math.Min(dTop, dBottom)) <= tol)
                    onEdge++;
            }

            return onEdge >= Math.Max(4, (int)Math.Round(contour.Count * 0.85));
        }

        /// <summary>
        /// Builds a notch from only the endpoints a and b of a 2–4 point stroke. Intermediate
        /// points count only toward its length. For each side, in the order left, right, top,
        /// bottom, the root is the stroke midpoint projected onto that side's line. The tip is the
        /// endpoint that reaches farthest inward from that side. The first side that accepts the
        /// stroke sets root and tip through the captured locals.
        /// </summary>
        private static bool TryBuildOpenRectangleEdgeNotch1015J(
            Rect rect,
            IReadOnlyList<Point> points,
            double minDepth,
            double maxDepth,
            double sideTolerance,
            out Point root,
            out Point tip)
        {
            root = default(Point);
            tip = default(Point);

            Point acceptedRoot = default(Point);
            Point acceptedTip = default(Point);

            if (rect.IsEmpty || points == null || points.Count < 2)
                return false;

            Point a = points[0];
            Point b = points[points.Count - 1];
            Point mid = new Point((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5);
            double length = PathLength(points);

            if (length < minDepth || length > maxDepth)
                return false;

            Point stroke = UnitVector951(a, b);
            double axisTolerance = Math.Max(0.75, sideTolerance * 0.75);
            // Example: a 100 × 40 rectangle gives a cornerGuard of 1.6, and the 6.0 cap applies
            // from 150 units on the shorter side.
            double cornerGuard = Math.Max(0.5, Math.Min(6.0, Math.Min(rect.Width, rect.Height) * 0.04));

            bool TryVerticalSide(double xSide, bool leftSide)
            {
                // A vertical side takes only strokes whose unit direction has |X| ≥ 0.74, which is
                // roughly within 42° of horizontal.
                if (Math.Abs(stroke.X) < 0.74)
                    return false;

                if (mid.Y < rect.Top + cornerGuard || mid.Y > rect.Bottom - cornerGuard)
                    return false;

                Point rootCandidate = new Point(xSide, mid.Y);

                // Example: on left edge x=0 with a(−0.5,50) and b(4,50.5), the root (0,50.25)
                // touches the stroke. da=−0.5 and db=4, so b is the tip at depth 4.
                if (DistancePointToSegment(rootCandidate, a, b) > sideTolerance)
                    return false;

                double da = leftSide ? (a.X - xSide) : (xSide - a.X);
                double db = leftSide ? (b.X - xSide) : (xSide - b.X);
                Point tipCandidate = da >= db ? a : b;
                double depth = Math.Max(da, db);

                // Depth is measured along the inward normal and may be up to sideTolerance longer
                // than maxDepth, to allow for a root that starts slightly outside the side.
                if (depth < minDepth || depth > maxDepth + sideTolerance)
                    return false;

                // The tip may drift along the side by the larger of axisTolerance and 40% of the
                // stroke length.
                if (Math.Abs(tipCandidate.Y - rootCandidate.Y) > Math.Max(axisTolerance, length * 0.4))
                    return false;

                if (tipCandidate.Y < rect.Top - sideTolerance || tipCandidate.Y > rect.Bottom + sideTolerance)
                    return false;

                // A stroke starting on the left side cannot run out past the right side, and the
                // same holds the other way round below.
                if (leftSide && tipCandidate.X > rect.Right + sideTolerance)
                    return false;

                if (!leftSide && tipCandidate.X < rect.Left - sideTolerance)
                    return false;

                double tipDistance = Distance(rootCandidate, tipCandidate);

                if (tipDistance < minDepth || tipDistance > maxDepth + sideTolerance)
                    return false;

                acceptedRoot = rootCandidate;
                acceptedTip = tipCandidate;
                return true;
            }

            bool TryHorizontalSide(double ySide, bool topSide)
            {
                // This mirrors TryVerticalSide with the axes swapped. A stroke has to be mostly
                // vertical to be rooted on the top or bottom.
                if (Math.Abs(stroke.Y) < 0.74)
                    return false;

                if (mid.X < rect.Left + cornerGuard || mid.X > rect.Right - cornerGuard)
                    return false;

                Point rootCandidate = new Point(mid.X, ySide);

                if (DistancePointToSegment(rootCandidate, a, b) > sideTolerance)
                    return false;

                double da = topSide ? (a.Y - ySide) : (ySide - a.Y);
                double db = topSide ? (b.Y - ySide) : (ySide - b.Y);
                Point tipCandidate = da >= db ? a : b;
                double depth = Math.Max(da, db);

                if (depth < minDepth || depth > maxDepth + sideTolerance)
                    return false;

                if (Math.Abs(tipCandidate.X - rootCandidate.X) > Math.Max(axisTolerance, length * 0.4))
                    return false;

                if (tipCandidate.X < rect.Left - sideTolerance || tipCandidate.X > rect.Right + sideTolerance)
                    return false;

                if (topSide && tipCandidate.Y > rect.Bottom + sideTolerance)
                    return false;

                if (!topSide && tipCandidate.Y < rect.Top - sideTolerance)
                    return false;

                double tipDistance = Distance(rootCandidate, tipCandidate);

                if (tipDistance < minDepth || tipDistance > maxDepth + sideTolerance)
                    return false;

                acceptedRoot = rootCandidate;
                acceptedTip = tipCandidate;
                return true;
            }

            if (TryVerticalSide(rect.Left, true) ||
                TryVerticalSide(rect.Right, false) ||
                TryHorizontalSide(rect.Top, true) ||
                TryHorizontalSide(rect.Bottom, false))
            {
                root = acceptedRoot;
                tip = acceptedTip;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Applies the root/tip pairs stored for contourPath in
        /// result.PendingOpenRectangleNotches1015I to piece as slit notches. It skips null pairs,
        /// degenerate or overlong pairs and ones that duplicate an existing notch within tol. The
        /// stored list is read but not changed.
        /// </summary>
        private static void ApplyPendingOpenRectangleNotches1015I(
            IsoPiece piece,
            HpglExperimentalRawPath contourPath,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result)
        {
            if (piece == null || contourPath == null || result == null || options == null)
                return;

            List<Tuple<Point, Point>> candidates;

            if (result.PendingOpenRectangleNotches1015I == null ||
                !result.PendingOpenRectangleNotches1015I.TryGetValue(contourPath, out candidates) ||
                candidates == null ||
                candidates.Count == 0)
            {
                return;
            }

            double tol = Math.Max(0.50, Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));
            // With a null contour this list is empty, and every notch is then marked internal by
            // default.
            var contour = piece.Contour?.Select(p => new Point(p.X, p.Y)).ToList() ?? new List<Point>();

            foreach (Tuple<Point, Point> candidate in candidates)
            {
                if (candidate == null)
                {
                    result.OpenRectangleNotchesRejected1015I++;
                    continue;
                }

                Point root = candidate.Item1;
                Point tip = candidate.Item2;

                double len = Distance(root, tip);

                const double validOpenRectangleNotchToleranceMm = 0.000001;
                // The maximum is read again from the options for each candidate, so pairs captured
                // under a larger limit are rejected here.
                double currentNotchMaximumMm = Math.Max(1.0, GetMaxNotchLength954(options));

                if (len <= validOpenRectangleNotchToleranceMm ||
                    len > currentNotchMaximumMm)
                {
                    result.OpenRectangleNotchesRejected1015I++;
                    continue;
                }

                if (HasDuplicateNotch953(piece, root, tip, tol))
                {
                    result.OpenRectangleNotchesDuplicate1015I++;
                    continue;
                }

                bool internalTip = true;

                // IsInternal records whether the tip falls inside the piece outline. Contours with
                // fewer than 3 points keep the default of true.
                if (contour.Count >= 3)
                    internalTip = PointInPolygon(tip, contour);

                piece.Notches.Add(new IsoNotch
                {
                    Position = new IsoPoint(root.X, root.Y),
                    EndPosition = new IsoPoint(tip.X, tip.Y),
                    Type = NotchType.Slit,
                    Size = Math.Max(0.1, len),
                    Width = 0.0,
                    AngleDeg = Math.Atan2(tip.Y - root.Y, tip.X - root.X) * 180.0 / Math.PI,
                    IsInternal = internalTip
                });

                result.NotchCount++;
                result.NotchSlitCount++;
                result.NotchLinearCount++;
                result.NotchOpenLinearCount++;
                result.OpenRectangleNotchesApplied1015I++;
            }
        }

        /// <summary>
        /// Turns the foldback spikes stored by ApplyBridgeFoldbackCleanup1015C for contourPath into
        /// slit notches on piece, running from the gap midpoint to the spike apex. Unlike the
        /// open-rectangle path, options may be null, there is no upper length limit, and the notch
        /// is counted as a contour notch rather than an open one.
        /// </summary>
        private static void ApplyPendingBridgeFoldbackNotches1015G(
            IsoPiece piece,
            HpglExperimentalRawPath contourPath,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result)
        {
            if (piece == null || contourPath == null || result == null)
                return;

            List<Tuple<Point, Point>> candidates;

            if (result.PendingBridgeFoldbackNotches1015G == null ||
                !result.PendingBridgeFoldbackNotches1015G.TryGetValue(contourPath, out candidates) ||
                candidates == null ||
                candidates.Count == 0)
            {
                return;
            }

            double joinMm = Math.Max(0.001, options?.JoinToleranceMm ?? 0.05);
            double closeMm = Math.Max(0.001, options?.CloseToleranceMm ?? 0.05);
            // With default tolerances of 0.05, duplicateTol is max(0.5, 0.15, 0.1) = 0.5.
            double duplicateTol = Math.Max(0.5, Math.Max(joinMm * 3.0, closeMm * 2.0));

            var contour = piece.Contour?.Select(p => new Point(p.X, p.Y)).ToList()
                          ?? new List<Point>();

            foreach (Tuple<Point, Point> candidate in candidates)
            {
                if (candidate == null)
                {
                    result.BridgeFoldbackNotchesRejected1015G++;
                    continue;
                }

                Point mouth = candidate.Item1;
                Point tip = candidate.Item2;

                double len = Distance(mouth, tip);

                // Pairs shorter than 0.05 are dropped. Spikes from the cleanup have legs over
                // 0.000001, so very short apex distances can reach this point.
                if (len < 0.05)
                {
                    result.BridgeFoldbackNotchesRejected1015G++;
                    continue;
                }

                if (HasDuplicateNotch953(piece, mouth, tip, duplicateTol))
                {
                    result.BridgeFoldbackNotchesDuplicate1015G++;
                    continue;
                }

                // The tip counts as external unless the point-in-polygon test succeeds and says
                // otherwise. Any exception from that test also leaves it external.
                bool internalTip = false;

                try
                {
                    if (contour.Count >= 3)
                        internalTip = PointInPolygon(tip, contour);
                }
                catch
                {
                    internalTip = false;
                }

                piece.Notches.Add(new IsoNotch
                {
                    Position = new IsoPoint(mouth.X, mouth.Y),
                    EndPosition = new IsoPoint(tip.X, tip.Y),
                    Type = NotchType.Slit,
                    Size = Math.Max(0.1, len),
                    Width = 0.0,
                    AngleDeg = Math.Atan2(tip.Y - mouth.Y, tip.X - mouth.X) * 180.0 / Math.PI,
                    IsInternal = internalTip
                });

                result.NotchCount++;
                result.NotchSlitCount++;
                result.NotchLinearCount++;
                result.NotchLinearContourCount++;
                result.BridgeFoldbackNotchesApplied1015G++;
            }
        }
    }
}
