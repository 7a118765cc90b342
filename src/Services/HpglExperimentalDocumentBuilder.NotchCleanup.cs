/*
 * Post-processing passes over the pieces of an imported IsoDocument that add, remove or collapse
 * notches and related artifacts using geometric heuristics. RecognizeIntegratedContourNotches951
 * slides a four-point window over each contour and turns small U shapes into slit notches.
 * DeduplicateNotches952 drops near-coincident notches, and CollapseRecognizedHpglNotchSpikes1087
 * removes contour spikes that retrace a slit. The 1015Y and 1035 passes prune notches and segments
 * on narrowly gated pieces. The passes that add or remove notches adjust the counters on the build
 * result so they stay in step. The distance helpers return positive infinity when there is nothing
 * to measure, so those cases fail every "within" threshold.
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
        /// For each qualifying piece, removes at most one notch: the best-scoring short notch near
        /// a foldback cusp of the contour that also lies near a hole or an internal segment. It
        /// then removes at most one internal segment matching that notch. The ref counters are only
        /// incremented, never reset, so a caller can accumulate totals across passes. piecesTouched
        /// counts pieces that lost a notch, not pieces that were examined.
        /// </summary>
        private static void PruneLargePanelFoldbackHoleArtifact1015Y(
            IsoDocument? doc,
            HpglExperimentalImportOptions options,
            ref int piecesTouched,
            ref int notchesRemoved,
            ref int internalSegmentsRemoved)
        {
            if (doc?.Pieces == null || options == null)
            {
                return;
            }

            // When no hole diameter is configured, the notch length stands in with a floor of 3.
            // With NotchMaximumLengthMm unset, GetMaxNotchLength954 returns 10, so maxHole =
            // max(3, 10) = 10.
            double maxHole = options.MaximumHoleDiameterMm > 0
                ? options.MaximumHoleDiameterMm
                : Math.Max(3.0, GetMaxNotchLength954(options));
            double maxNotch = Math.Max(1.0, GetMaxNotchLength954(options));
            // Each threshold is a clamped multiple of the larger of maxHole and maxNotch. With
            // both at 10: maxFakePing = min(14, 14.5) = 14, foldbackRadius = min(38, 40) = 38,
            // holeRadius = min(30, 35) = 30, matchTolerance = min(5, 5.5) = 5. With both at 2, the
            // floors apply: 4, 18, 10 and 1.25.
            double maxFakePing = Math.Max(4.0, Math.Min(14.0, Math.Max(maxHole, maxNotch) * 1.45));
            double foldbackRadius = Math.Max(18.0, Math.Min(38.0, Math.Max(maxHole, maxNotch) * 4.0));
            double holeRadius = Math.Max(10.0, Math.Min(30.0, maxHole * 3.5));
            double matchTolerance = Math.Max(1.25, Math.Min(5.0, Math.Max(maxHole, maxNotch) * 0.55));

            foreach (IsoPiece piece in doc.Pieces)
            {
                // Only large panels are considered: at least 250 contour points, at least one
                // notch, at least 9 holes and at least 8 internal segments.
                if (piece == null || piece.Contour == null || piece.Contour.Count < 250)
                {
                    continue;
                }

                if (piece.Notches == null || piece.Notches.Count == 0)
                {
                    continue;
                }

                // fake PING ha sempre molti buchi e molte inner-lines. Ma
                // questa rimozione deve colpire solo quando un geometric U-shape
                // è insieme vicino all'angolo di riga e a linee inner.
                if (piece.Holes == null || piece.Holes.Count < 9)
                {
                    continue;
                }

                // The segment floor is also what makes the later segment removal meaningful, since
                // the artifact is expected to appear both as a notch and as an internal line.
                if (piece.Segments == null || piece.Segments.Count < 8)
                {
                    continue;
                }

                // Fallback conservativo: NON estende la tab, NON muove il contour e
                // NON tocca le geometrie buone. Rimuove solo un notch che combacia con:
                // 1) una cuspide ad U vicina all'angolo/foldback (fake PING),
                // 2) buchi/internal lines vicini.
                List<Point> foldbackPoints = FindLargePanelFoldbackPoints1015Y(piece.Contour);
                // Without a foldback cusp there is nothing to pair a notch with, so the piece is
                // left untouched.
                if (foldbackPoints.Count == 0)
                {
                    continue;
                }

                // The best* locals remember the winning notch's endpoints, its midpoint and the
                // foldback point it paired with. These are reused after the notch is removed to
                // find the matching segment.
                int bestNotchIndex = -1;
                Point bestA = new Point();
                Point bestB = new Point();
                Point bestCenter = new Point();
                Point bestFold = new Point();
                // Despite its name, this holds the lowest weighted score seen so far, not a
                // distance.
                double bestDistance = double.PositiveInfinity;

                for (int ni = 0; ni < piece.Notches.Count; ni++)
                {
                    IsoNotch candidate = piece.Notches[ni];
                    // A notch without an EndPosition has no length or midpoint, so it cannot be a
                    // candidate.
                    if (candidate == null || candidate.EndPosition == null)
                    {
                        continue;
                    }

                    Point a = new Point(candidate.Position.X, candidate.Position.Y);
                    Point b = new Point(candidate.EndPosition.X, candidate.EndPosition.Y);
                    double len = Distance(a, b);
                    // Only notches with a length in (0.05, maxFakePing] are candidates, for
                    // example up to 14 when maxFakePing is 14.
                    if (len <= 0.05 || len > maxFakePing)
                    {
                        continue;
                    }

                    Point center = new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);

                    // Every candidate notch is scored against every foldback point, so a notch can
                    // win through whichever cusp gives it the lowest score.
                    foreach (Point fold in foldbackPoints)
                    {
                        double distToFold = DistancePointToSegment(fold, a, b);
                        double distCenterToFold = Distance(fold, center);
                        // Proximity to the cusp is the smaller of the cusp's distance to the notch
                        // line and its distance to the notch midpoint.
                        double proximityFold = Math.Min(distToFold, distCenterToFold);
                        if (proximityFold > foldbackRadius)
                        {
                            continue;
                        }

                        // Each nearest-feature distance is the minimum over the notch midpoint and
                        // both endpoints. If no hole has a center, nearestHole is infinite.
                        double nearestHole = Math.Min(
                            DistanceToNearestHole1015S(piece, center),
                            Math.Min(
                                DistanceToNearestHole1015S(piece, a),
                                DistanceToNearestHole1015S(piece, b)));
                        double nearestInner = Math.Min(
                            DistanceToInternalSegments1015R(piece, center),
                            Math.Min(
                                DistanceToInternalSegments1015R(piece, a),
                                DistanceToInternalSegments1015R(piece, b)));
                        double nearestInnerEndpoint = Math.Min(
                            DistanceToInternalSegmentEndpoints1015R(piece, center),
                            Math.Min(
                                DistanceToInternalSegmentEndpoints1015R(piece, a),
                                DistanceToInternalSegmentEndpoints1015R(piece, b)));

                        // A candidate needs a hole within holeRadius, or an internal segment or
                        // segment endpoint within foldbackRadius; otherwise it is rejected.
                        bool scritturaEElos = nearestHole <= holeRadius;
                        bool innerLinesEsterne = Math.Min(nearestInner, nearestInnerEndpoint) <= foldbackRadius;

                        if (!scritturaEElos && !innerLinesEsterne)
                        {
                            continue;
                        }

                        // The score is weighted most heavily toward closeness to the cusp.
                        // Example: proximityFold 10, nearestHole 20, inner 5, len 4 gives 5.5 + 6
                        // + 0.5 + 0.2 = 12.2. If nearestHole is infinite, the score is infinite
                        // and can never replace the initial infinite bestDistance.
                        double score = proximityFold * 0.55
                                       + nearestHole * 0.30
                                       + Math.Min(nearestInner, nearestInnerEndpoint) * 0.10
                                       + len * 0.05;

                        // The comparison is strict, so on a tie the earlier notch or foldback
                        // point is kept.
                        if (score < bestDistance)
                        {
                            bestDistance = score;
                            bestNotchIndex = ni;
                            bestA = a;
                            bestB = b;
                            bestCenter = center;
                            bestFold = fold;
                        }
                    }
                }

                if (bestNotchIndex < 0 || bestNotchIndex >= piece.Notches.Count)
                {
                    continue;
                }

                // The notch is removed before the segment search. The search works only on the
                // copied points in best*, so the shifted notch list does not affect it.
                piece.Notches.RemoveAt(bestNotchIndex);
                notchesRemoved++;
                piecesTouched++;

                // The segment length limit passed in is maxFakePing, which the matcher scales by
                // 1.35.
                int segmentIndex = FindMatchingInternalArtifactSegment1015Y(
                    piece,
                    bestA,
                    bestB,
                    bestCenter,
                    bestFold,
                    maxFakePing,
                    matchTolerance,
                    foldbackRadius);

                // If no segment matches, only the notch is removed, and the piece still counts as
                // touched.
                if (segmentIndex >= 0 && segmentIndex < piece.Segments.Count)
                {
                    piece.Segments.RemoveAt(segmentIndex);
                    internalSegmentsRemoved++;
                }
            }
        }

        /// <summary>
        /// Returns the interior contour vertices where the outline runs out and comes almost
        /// straight back. Both adjacent edges must be at least 60 long, the gap between the
        /// neighbours must be small, and the two edges must leave the vertex in nearly the same
        /// direction. The first and last vertices are never tested, and the contour is not treated
        /// as wrapping around. An empty list is returned for fewer than 5 points.
        /// </summary>
        private static List<Point> FindLargePanelFoldbackPoints1015Y(IList<IsoPoint> contour)
        {
            var result = new List<Point>();

            if (contour == null || contour.Count < 5)
            {
                return result;
            }

            // Trova il classico contour-pong: segmenti lunghi + cambio di
            // direzione fortissimo quasi a zero. Serve solo all'euristica
            // notch-score, mai a modificare il contour.
            for (int i = 1; i + 1 < contour.Count; i++)
            {
                Point prev = new Point(contour[i - 1].X, contour[i - 1].Y);
                Point curr = new Point(contour[i].X, contour[i].Y);
                Point next = new Point(contour[i + 1].X, contour[i + 1].Y);

                double len1 = Distance(prev, curr);
                double len2 = Distance(curr, next);
                double gap = Distance(prev, next);

                if (len1 < 60 || len2 < 60)
                {
                    continue;
                }

                // The gap between prev and next must be at most 28% of the shorter edge and never
                // more than 45. Example: prev (0,0), curr (100,0), next (0,10) gives len1 = 100,
                // len2 ≈ 100.5 and gap = 10, which passes.
                if (gap > Math.Min(len1, len2) * 0.28 || gap > 45.0)
                {
                    continue;
                }

                // Both vectors point away from curr, so a foldback makes them nearly parallel
                // rather than opposite.
                Vector v1 = prev - curr;
                Vector v2 = next - curr;
                if (v1.Length <= 0.000001 || v2.Length <= 0.000001)
                {
                    continue;
                }

                v1.Normalize();
                v2.Normalize();
                double dot = v1.X * v2.X + v1.Y * v2.Y;
                // A dot product of at least 0.90 means the edges differ by at most about 25.8
                // degrees. In the example above, v1 = (-1, 0) and v2 ≈ (-0.995, 0.0995), giving a
                // dot of about 0.995, so (100,0) is added.
                if (dot >= 0.90)
                {
                    result.Add(curr);
                }
            }

            return result;
        }

        /// <summary>
        /// Picks the index of the internal segment that best resembles the removed notch, or -1 if
        /// none does. A segment must be no longer than maxLength × 1.35 (18.9 when maxLength is 14)
        /// and lie within foldbackRadius of the same cusp. It must then match the notch by
        /// endpoints, by midpoint, or by lying along it.
        /// </summary>
        private static int FindMatchingInternalArtifactSegment1015Y(
            IsoPiece piece,
            Point notchA,
            Point notchB,
            Point notchCenter,
            Point foldback,
            double maxLength,
            double matchTolerance,
            double foldbackRadius)
        {
            if (piece == null || piece.Segments == null || piece.Segments.Count == 0)
            {
                return -1;
            }

            int best = -1;
            double bestScore = double.PositiveInfinity;

            for (int i = 0; i < piece.Segments.Count; i++)
            {
                IsoSegment segment = piece.Segments[i];
                if (segment == null || segment.A == null || segment.B == null)
                {
                    continue;
                }

                Point a = new Point(segment.A.X, segment.A.Y);
                Point b = new Point(segment.B.X, segment.B.Y);
                double len = Distance(a, b);
                if (len <= 0.05 || len > maxLength * 1.35)
                {
                    continue;
                }

                Point mid = new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
                double distFold = Math.Min(DistancePointToSegment(foldback, a, b), Distance(foldback, mid));
                if (distFold > foldbackRadius)
                {
                    continue;
                }

                // Endpoint distances are summed for both pairings, and the smaller sum is taken,
                // so a segment drawn in the opposite direction still matches.
                double sameAsNotchDirect = Math.Min(
                    Distance(a, notchA) + Distance(b, notchB),
                    Distance(a, notchB) + Distance(b, notchA));
                double midToCenter = Distance(mid, notchCenter);
                // For each direction, this takes the farther of the two endpoints' distances to
                // the other line, then keeps the smaller of the two results. It is small when
                // either line lies along the other, even if their lengths differ.
                double notchNearLine = Math.Min(
                    Math.Max(DistancePointToSegment(notchA, a, b), DistancePointToSegment(notchB, a, b)),
                    Math.Max(DistancePointToSegment(a, notchA, notchB), DistancePointToSegment(b, notchA, notchB)));

                // Any one test is enough. With matchTolerance 5, that means endpoint sums up to
                // 12.5, midpoints up to 5 apart, or overlap within 5.
                if (sameAsNotchDirect <= matchTolerance * 2.5
                    || midToCenter <= matchTolerance
                    || notchNearLine <= matchTolerance)
                {
                    // Among the matching segments, the lowest weighted score wins, with ties going
                    // to the earlier index.
                    double score = sameAsNotchDirect * 0.45 + midToCenter * 0.35 + notchNearLine * 0.20;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = i;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Returns true only for pieces with at least 250 contour points, at least 8 segments,
        /// exactly 7 or 8 holes and at least 8 notches. The 7–8 hole range does not overlap the
        /// at-least-9 hole gate of PruneLargePanelFoldbackHoleArtifact1015Y.
        /// </summary>
        private static bool ShouldRunLargePanelHoleFallback1015S(IsoPiece piece)
        {
            if (piece == null || piece.Contour == null || piece.Notches == null || piece.Holes == null || piece.Segments == null)
            {
                return false;
            }

            if (piece.Contour.Count < 250)
            {
                return false;
            }

            if (piece.Segments.Count < 8)
            {
                return false;
            }

            int holeCount = piece.Holes.Count;
            // The upper bound is exclusive, so 9 holes already fails here.
            if (holeCount < 7 || holeCount >= 9)
            {
                return false;
            }

            return piece.Notches.Count >= 8;
        }

        /// <summary>
        /// Returns the index of the best short notch that looks like a stray mark near internal
        /// lines on a large panel, or -1 if there is none. It only selects and does not remove
        /// anything. Example thresholds with maxHole 4 and maxNotch 10: tinyMax = 10, innerLineNear
        /// = 4.8, endpointNear = 8, holeClearance = 4.4.
        /// </summary>
        private static int FindBestLargePanelHoleNotch1015S(
            IsoPiece piece,
            IReadOnlyList<Point> polygon,
            double maxHole,
            double maxNotch)
        {
            int best = -1;
            double bestScore = double.PositiveInfinity;
            double tinyMax = Math.Max(1.0, Math.Min(12.0, Math.Max(maxHole, maxNotch)));
            double minLinearClearance = 1.25;
            double innerLineNear = Math.Max(2.5, Math.Min(8.0, maxHole * 1.2));
            double endpointNear = Math.Max(4.0, Math.Min(12.0, maxHole * 2.0));
            double holeClearance = Math.Max(3.0, Math.Min(7.0, maxHole * 1.1));

            for (int i = 0; i < piece.Notches.Count; i++)
            {
                IsoNotch notch = piece.Notches[i];
                if (notch == null || notch.EndPosition == null)
                {
                    continue;
                }

                var a = new Point(notch.Position.X, notch.Position.Y);
                var b = new Point(notch.EndPosition.X, notch.EndPosition.Y);
                double length = Distance(a, b);
                if (length <= 0.1 || length > tinyMax)
                {
                    continue;
                }

                var center = new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
                // The midpoint must fall inside the given polygon, which the caller supplies
                // separately from piece.Contour.
                if (!PointInPolygon(center, polygon))
                {
                    continue;
                }

                // il centro deve distanziarsi dal contour del pezzo: un piccolo
                // segmento a circa 1mm dal contour può appartenere ad altri oggetti.
                if (DistanceToPolyline(center, piece.Contour) <= minLinearClearance)
                {
                    continue;
                }

                // Either distance is infinite when the piece has no usable segments, which then
                // fails the nearness test.
                double innerDistance = DistanceToInternalSegments1015R(piece, center);
                double endpointDistance = DistanceToInternalSegmentEndpoints1015R(piece, center);

                // Deve stare vicino a inner-lines o ai loro estremi, ma lontano dai buchi di fissaggio.
                if (innerDistance > innerLineNear && endpointDistance > endpointNear)
                {
                    continue;
                }

                // Distance is measured to hole centers. A piece with no holes gives infinity here,
                // so this test passes.
                if (DistanceToNearestHole1015S(piece, center) <= holeClearance)
                {
                    continue;
                }

                // Closeness to segment endpoints weighs most. Example: endpoint 3, inner 1, length
                // 5 gives 1.95 + 0.35 + 0.4 = 2.7. Lower is better, and ties keep the earlier
                // notch.
                double score = endpointDistance * 0.65 + innerDistance * 0.35 + 0.08 * length;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// Returns the distance from the point to the closest hole center, ignoring hole size.
        /// Holes without a center are skipped, and the result is positive infinity when none
        /// remain.
        /// </summary>
        private static double DistanceToNearestHole1015S(IsoPiece piece, Point point)
        {
            double best = double.PositiveInfinity;
            if (piece == null || piece.Holes == null)
            {
                return best;
            }

            foreach (IsoHole hole in piece.Holes)
            {
                if (hole?.Center == null)
                {
                    continue;
                }

                best = Math.Min(best, Distance(point, new Point(hole.Center.X, hole.Center.Y)));
            }

            return best;
        }

        /// <summary>
        /// Returns the shortest distance from the point to any internal segment, grainline segments
        /// included. Null segments or endpoints are skipped, and the result is positive infinity
        /// when none remain.
        /// </summary>
        private static double DistanceToInternalSegments1015R(IsoPiece piece, Point point)
        {
            double best = double.PositiveInfinity;
            if (piece == null || piece.Segments == null)
            {
                return best;
            }

            foreach (IsoSegment segment in piece.Segments)
            {
                if (segment == null || segment.A == null || segment.B == null)
                {
                    continue;
                }

                double distance = DistancePointToSegment(
                    point,
                    new Point(segment.A.X, segment.A.Y),
                    new Point(segment.B.X, segment.B.Y));
                best = Math.Min(best, distance);
            }

            return best;
        }

        /// <summary>
        /// Like DistanceToInternalSegments1015R, but it measures only to segment endpoints, so a
        /// point beside the middle of a long segment still scores far.
        /// </summary>
        private static double DistanceToInternalSegmentEndpoints1015R(IsoPiece piece, Point point)
        {
            double best = double.PositiveInfinity;
            if (piece == null || piece.Segments == null)
            {
                return best;
            }

            foreach (IsoSegment segment in piece.Segments)
            {
                if (segment == null || segment.A == null || segment.B == null)
                {
                    continue;
                }

                best = Math.Min(best, Distance(point, new Point(segment.A.X, segment.A.Y)));
                best = Math.Min(best, Distance(point, new Point(segment.B.X, segment.B.Y)));
            }

            return best;
        }

        /// <summary>
        /// Counts short open raw paths whose bounding-box center lies inside the owner's contour
        /// and within scoreDistance of center. Each such path adds 1, plus 1 more if it is not
        /// almost on top of center. Example: JoinToleranceMm 0.5 and MaximumHoleDiameterMm 5 give
        /// scoreDistance 15 and a length limit of 15. A path of length 8 whose box center is 6 away
        /// and inside the polygon then adds 2, because 6 &gt; max(1, 1.75).
        /// </summary>
        private static int ComputeVectorTextNeighborhoodScore1015L(
            IReadOnlyList<HpglExperimentalRawPath> paths,
            IsoPiece owner,
            Point center,
            HpglExperimentalImportOptions options)
        {
            if (paths == null || owner == null)
            {
                return 0;
            }

            double scoreDistance = Math.Max(12.0, Math.Max(options.JoinToleranceMm * 10.0, options.MaximumHoleDiameterMm * 3.0));
            double maxOtherLineLengthForSeed = Math.Max(14.0, options.MaximumHoleDiameterMm * 3.0);
            // The owner polygon is built once per call and reused for every path.
            List<Point> ownPolygon = owner.Contour.Select(p => new Point(p.X, p.Y)).ToList();
            int score = 0;

            foreach (HpglExperimentalRawPath other in paths)
            {
                if (other == null || other.Points == null || other.Points.Count < 2)
                {
                    continue;
                }

                // Closed paths and paths generated from circles are ignored, so hole outlines
                // never contribute.
                if (other.IsClosed(options.CloseToleranceMm) || other.IsGeneratedFromCircle)
                {
                    continue;
                }

                double length = PathLength(other.Points);
                if (length <= 0.000001 || length > maxOtherLineLengthForSeed)
                {
                    continue;
                }

                // The path is located by its bounding-box center, not by the midpoint along its
                // length.
                Rect bounds = GetBounds(other.Points);
                if (bounds.IsEmpty)
                {
                    continue;
                }

                Point otherCenter = new Point(
                    bounds.Left + bounds.Width / 2.0,
                    bounds.Top + bounds.Height / 2.0);

                if (Distance(otherCenter, center) > scoreDistance)
                {
                    continue;
                }

                if (!PointInPolygon(otherCenter, ownPolygon))
                {
                    continue;
                }

                score += 1;
                if (Distance(otherCenter, center) > Math.Max(1.0, options.MaximumHoleDiameterMm * 0.35))
                {
                    score += 1;
                }
            }

            return score;
        }

        /// <summary>
        /// On tiny pieces, removes every zero-width slit notch no longer than 24 and returns how
        /// many were removed. A piece qualifies only with at most 8 contour points and a bounding
        /// box no larger than 420 on its longer side and 260 on its shorter side.
        /// </summary>
        private static int PruneGenericIpScTinyComponentFalseNotches1035(
            IsoDocument? doc,
            HpglExperimentalDocumentBuildResult result)
        {
            if (doc == null || result == null || doc.Pieces == null || doc.Pieces.Count == 0)
            {
                return 0;
            }

            int pruned = 0;
            foreach (IsoPiece piece in doc.Pieces)
            {
                if (piece == null || piece.Contour == null || piece.Notches == null || piece.Notches.Count == 0)
                {
                    continue;
                }

                // Il falso cat.3 generico arriva normalmente da un piccolo gruppo/IP000055
                // con 4-5 vertici e un'unica tacca minuscola. Non tocchiamo i pezzi molto
                // grandi, così non altero i confronti già calibrati su pezzi-sola e cartella.
                if (piece.Contour.Count > 8)
                {
                    continue;
                }

                // A contour that yields an empty bounding box is skipped rather than measured.
                Rect bounds = GetBounds(piece.Contour.Select(p => new Point(p.X, p.Y)).ToList());
                if (bounds.IsEmpty)
                {
                    continue;
                }

                double outer = Math.Max(bounds.Width, bounds.Height);
                double inner = Math.Min(bounds.Width, bounds.Height);

                // Scope volutamente stretto: micro-componente HPGL piccolo, non
                // un cutpart importato normalmente. Così lascia intatte le cartelle
                // multi-material generiche e il pezzo singolo già validato.
                if (outer > 420 || inner > 260)
                {
                    continue;
                }

                // Iterating backwards keeps RemoveAt from shifting notches that are still to be
                // visited.
                for (int i = piece.Notches.Count - 1; i >= 0; i--)
                {
                    IsoNotch notch = piece.Notches[i];
                    if (notch == null)
                    {
                        continue;
                    }

                    // Width is compared by absolute value within 0.001 so that tiny negative or
                    // rounding values still count as zero.
                    bool isDuplicatedLinearSlit = notch.Type == NotchType.Slit
                                               && Math.Abs(notch.Width) <= 0.001
                                               && notch.Size <= 24.0;
                    if (!isDuplicatedLinearSlit)
                    {
                        continue;
                    }

                    piece.Notches.RemoveAt(i);
                    pruned++;
                }
            }

            // The same total is subtracted from all five counters, each clamped at zero so a
            // mismatch cannot drive it negative.
            if (pruned > 0)
            {
                result.NotchCount = Math.Max(0, result.NotchCount - pruned);
                result.NotchSlitCount = Math.Max(0, result.NotchSlitCount - pruned);
                result.NotchLinearCount = Math.Max(0, result.NotchLinearCount - pruned);
                result.NotchOpenLinearCount = Math.Max(0, result.NotchOpenLinearCount - pruned);
                result.NotchLinearContourCount = Math.Max(0, result.NotchLinearContourCount - pruned);
            }

            return pruned;
        }

        /// <summary>
        /// Keeps the first notch of each near-duplicate group and discards later ones. A later
        /// notch is a duplicate of a retained one if it has the same Type, its Position is within
        /// tolerance, and either one has no EndPosition or both ends are within tolerance.
        /// </summary>
        private static void DeduplicateNotches952(
            IsoDocument? doc,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result)
        {
            if (doc == null || doc.Pieces.Count == 0)
            {
                return;
            }

            // Contour "scratchy" con due centro-linee quasi coincidenti possono
            // produrre la stessa tacca due volte. Dedupe solo su tacche centro+estremo
            // molto vicini, senza assumere piatte/pezzi/variante.
            double tolerance = Math.Max(0.10, Math.Min(2.00, Math.Max(options.JoinToleranceMm * 1.5, options.CloseToleranceMm * 1.5)));

            foreach (IsoPiece piece in doc.Pieces)
            {
                if (piece == null || piece.Notches == null || piece.Notches.Count < 2)
                {
                    continue;
                }

                List<IsoNotch> retained = new List<IsoNotch>();
                foreach (IsoNotch notch in piece.Notches)
                {
                    // Null notches and notches without a Position are not retained, so the rebuilt
                    // list drops them. They are included in the removed count but not in
                    // NotchDuplicateDiscardedCount.
                    if (notch == null || notch.Position == null)
                    {
                        continue;
                    }

                    Point pos = new Point(notch.Position.X, notch.Position.Y);
                    // Candidates are compared only with retained notches. If B is dropped as a
                    // duplicate of A, a C that is near B but not near A is still kept.
                    bool duplicate = retained.Any(existing =>
                    {
                        if (existing == null || existing.Position == null)
                        {
                            return false;
                        }

                        if (existing.Type != notch.Type)
                        {
                            return false;
                        }

                        if (Distance(new Point(existing.Position.X, existing.Position.Y), pos) > tolerance)
                        {
                            return false;
                        }

                        if (existing.EndPosition == null || notch.EndPosition == null)
                        {
                            return true;
                        }

                        Point existingEnd = new Point(existing.EndPosition.X, existing.EndPosition.Y);
                        Point candidateEnd = new Point(notch.EndPosition.X, notch.EndPosition.Y);
                        return Distance(existingEnd, candidateEnd) <= tolerance;
                    });

                    if (duplicate)
                    {
                        result.NotchDuplicateDiscardedCount++;
                        continue;
                    }

                    retained.Add(notch);
                }

                // The list is rebuilt in place with Clear and Add, so code holding a reference to
                // piece.Notches sees the result.
                if (retained.Count != piece.Notches.Count)
                {
                    int removed = piece.Notches.Count - retained.Count;
                    piece.Notches.Clear();
                    foreach (IsoNotch notch in retained)
                    {
                        piece.Notches.Add(notch);
                    }

                    // NotchCount and NotchSlitCount are reduced by the total removed, regardless
                    // of type, and clamped at zero.
                    result.NotchCount = Math.Max(0, result.NotchCount - removed);
                    result.NotchSlitCount = Math.Max(0, result.NotchSlitCount - removed);
                }
            }
        }

        /// <summary>
        /// For each slit notch with an end, this looks for three consecutive contour points that go
        /// out from the notch start to the notch end and back again, each within 0.2. It removes
        /// the tip and the return point, leaving a single visit to the start. The notch itself is
        /// kept. At most one spike is collapsed per notch, the windows do not wrap around the
        /// contour, and the return value is the number of spikes collapsed.
        /// </summary>
        private static int CollapseRecognizedHpglNotchSpikes1087(
            IsoDocument? doc)
        {
            if (doc?.Pieces == null || doc.Pieces.Count == 0)
            {
                return 0;
            }

            int collapsed = 0;
            foreach (IsoPiece piece in doc.Pieces)
            {
                if (piece?.Contour == null || piece.Contour.Count < 3 || piece.Notches == null || piece.Notches.Count == 0)
                {
                    continue;
                }

                foreach (IsoNotch notch in piece.Notches)
                {
                    if (notch == null || notch.Type != NotchType.Slit || notch.EndPosition == null)
                    {
                        continue;
                    }

                    for (int i = 0; i + 2 < piece.Contour.Count; i++)
                    {
                        IsoPoint a = piece.Contour[i];
                        IsoPoint tip = piece.Contour[i + 1];
                        IsoPoint b = piece.Contour[i + 2];

                        bool firstNearStart = Distance(new Point(a.X, a.Y), new Point(notch.Position.X, notch.Position.Y)) <= 0.2;
                        bool tipNearEnd = Distance(new Point(tip.X, tip.Y), new Point(notch.EndPosition.X, notch.EndPosition.Y)) <= 0.2;
                        bool lastNearStart = Distance(new Point(b.X, b.Y), new Point(notch.Position.X, notch.Position.Y)) <= 0.2;

                        if (firstNearStart && tipNearEnd && lastNearStart)
                        {
                            // The first RemoveAt drops the tip. The return point then moves to
                            // index i + 1, so the second call drops it too, leaving a joined
                            // directly to the following point.
                            piece.Contour.RemoveAt(i + 1);
                            piece.Contour.RemoveAt(i + 1);
                            // The contour has changed, so any cached collision geometry on the
                            // piece must be rebuilt.
                            piece.InvalidateCollisionGeometry();
                            collapsed++;
                            // The indices have shifted after the removal, so the scan for this
                            // notch stops here and moves on to the next notch.
                            break;
                        }
                    }
                }
            }

            return collapsed;
        }

        /// <summary>
        /// Rebuilds result.PieceDiagnostics with one line per non-null piece. Each line reports the
        /// contour point count, non-grainline segments, grainline segments, holes and notches.
        /// Numbers are formatted with the invariant culture so the text is the same on any locale.
        /// </summary>
        private static void CollectPieceValidationDiagnostics952(
            IsoDocument? doc,
            HpglExperimentalDocumentBuildResult result)
        {
            // Clearing happens before the empty check, so an empty or null document leaves no
            // stale diagnostics behind.
            result.PieceDiagnostics.Clear();

            if (doc == null || doc.Pieces.Count == 0)
            {
                return;
            }

            foreach (IsoPiece piece in doc.Pieces)
            {
                if (piece == null)
                {
                    continue;
                }

                // Unnamed pieces are labelled "HPGL_?" so every line still has a prefix.
                string name = string.IsNullOrWhiteSpace(piece.Name) ? "HPGL_?" : piece.Name.Trim();
                int contourPoints = piece.Contour?.Count ?? 0;
                // Il drittofilo è una guida, non geometria di taglio.
                int segmentsWithoutGrain = piece.Segments?.Count(s => !IsHpglGrainlineSegment1015Z(s)) ?? 0;
                int grainSkipped = piece.Segments?.Count(IsHpglGrainlineSegment1015Z) ?? 0;
                int holes = piece.Holes?.Count ?? 0;
                int notches = piece.Notches?.Count ?? 0;

                result.PieceDiagnostics.Add(
                    $"{name}:pts={contourPoints.ToString(CultureInfo.InvariantCulture)},linee={segmentsWithoutGrain.ToString(CultureInfo.InvariantCulture)},drittofilo={grainSkipped.ToString(CultureInfo.InvariantCulture)},fori={holes.ToString(CultureInfo.InvariantCulture)},tacche={notches.ToString(CultureInfo.InvariantCulture)}");
            }
        }

        /// <summary>
        /// Returns the configured maximum notch length when it is positive, and 10 otherwise,
        /// including when options is null.
        /// </summary>
        private static double GetMaxNotchLength954(HpglExperimentalImportOptions options)
        {
            if (options != null && options.NotchMaximumLengthMm > 0.0)
            {
                return options.NotchMaximumLengthMm;
            }
            return 10.0;
        }

        /// <summary>
        /// For each piece, scans the closed contour with a four-point window and adds a slit notch
        /// wherever TryRecognizeIntegratedUNotch951 accepts a U shape. The contour itself is not
        /// changed. A new notch is skipped if an existing notch, including one added earlier in
        /// this loop, starts within duplicateTolerance of its base. Each added notch increments
        /// four result counters.
        /// </summary>
        private static void RecognizeIntegratedContourNotches951(
            IsoDocument? doc,
            HpglExperimentalImportOptions options,
            HpglExperimentalDocumentBuildResult result)
        {
            if (!options.RecognizeNotches || doc.Pieces.Count == 0)
            {
                return;
            }

            double maxNotchLength = GetMaxNotchLength954(options);
            // minSegment is 10% of the maximum notch length, clamped to [0.2, 0.8]. For example,
            // 10 gives 0.8 and 3 gives 0.3.
            double minSegment = Math.Max(0.2, Math.Min(0.8, maxNotchLength * 0.10));
            // Example: JoinToleranceMm 0.1 and CloseToleranceMm 0.2 give max(0.75, max(0.3, 0.4))
            // = 0.75.
            double duplicateTolerance = Math.Max(0.75, Math.Max(options.JoinToleranceMm * 3.0, options.CloseToleranceMm * 2.0));

            foreach (IsoPiece piece in doc.Pieces)
            {
                if (piece == null || piece.Contour.Count < 4)
                {
                    continue;
                }

                List<Point> contour = piece.Contour.Select(p => new Point(p.X, p.Y)).ToList();
                // A closing point equal to the first would create a zero-length edge in the cyclic
                // window and fail the minSegment check, so it is dropped.
                if (contour.Count >= 2 && Distance(contour[0], contour[^1]) <= 0.000001)
                {
                    contour.RemoveAt(contour.Count - 1);
                }

                int n = contour.Count;
                if (n < 4)
                {
                    continue;
                }

                bool[] consumed = new bool[n];
                // This copy is the polygon used to classify the notch tip as inside or outside.
                var pointsBefore = contour.ToList();
                for (int i = 0; i < n; i++)
                {
                    // A recognised notch marks p0, p1 and p2 as consumed, so the next two
                    // overlapping windows are skipped. p3 stays free, so a new U can start there.
                    if (consumed[i] || consumed[(i + 1) % n] || consumed[(i + 2) % n])
                    {
                        continue;
                    }
                    Point p0 = contour[i];
                    Point p1 = contour[(i + 1) % n];
                    Point p2 = contour[(i + 2) % n];
                    Point p3 = contour[(i + 3) % n];

                    if (!TryRecognizeIntegratedUNotch951(
                            p0,
                            p1,
                            p2,
                            p3,
                            maxNotchLength,
                            minSegment,
                            out Point baseCenter,
                            out Point tipCenter,
                            out double depth,
                            out double width,
                            out double angleDeg))
                    {
                        continue;
                    }

                    // Il percorso HPGL della tacca non viene collassato nel contorno:
                    // la tacca resta autonoma.
                    if (piece.Notches.Any(n => Distance(new Point(n.Position.X, n.Position.Y), baseCenter) <= duplicateTolerance))
                    {
                        continue;
                    }

                    // A tip inside the contour polygon marks the notch as internal.
                    bool internalFlag = PointInPolygon(tipCenter, pointsBefore);
                    piece.Notches.Add(new IsoNotch
                    {
                        Position = new IsoPoint(baseCenter.X, baseCenter.Y),
                        EndPosition = new IsoPoint(tipCenter.X, tipCenter.Y),
                        Type = NotchType.Slit,
                        Size = Math.Max(0.1, depth),
                        Width = Math.Max(0.0, width),
                        AngleDeg = angleDeg,
                        IsInternal = internalFlag
                    });

                    consumed[i] = true;
                    consumed[(i + 1) % n] = true;
                    consumed[(i + 2) % n] = true;
                    result.NotchCount++;
                    result.NotchIntegratedCount++;
                    result.NotchSlotCount++;
                    result.NotchSlitCount++;
                }
            }
        }

        /// <summary>
        /// Tests whether four consecutive points form a small U: two arms of similar length heading
        /// in opposite directions, joined by a roughly perpendicular base. On success it returns
        /// the base midpoint, the tip midpoint, the depth, the width and the angle. Example: (0,0),
        /// (0,3), (2,3), (2,0) with maxNotchLength 10 gives base (1,0), tip (1,3), depth 3, width 2
        /// and angle 90.
        /// </summary>
        private static bool TryRecognizeIntegratedUNotch951(
            Point p0,
            Point p1,
            Point p2,
            Point p3,
            double maxNotchLength,
            double minSegment,
            out Point baseCenter,
            out Point tipCenter,
            out double depth,
            out double width,
            out double angleDeg)
        {
            // The outputs are reset first so every false return leaves zeros and default points.
            baseCenter = default;
            tipCenter = default;
            depth = 0.0;
            width = 0.0;
            angleDeg = 0.0;

            double length1 = Distance(p0, p1);
            double length2 = Distance(p1, p2);
            double length3 = Distance(p2, p3);

            // Every edge must lie within [minSegment, maxNotchLength].
            if (length1 < minSegment || length2 < minSegment || length3 < minSegment)
            {
                return false;
            }

            if (length1 > maxNotchLength || length2 > maxNotchLength || length3 > maxNotchLength)
            {
                return false;
            }

            double minArm = Math.Min(length1, length3);
            double maxArm = Math.Max(length1, length3);
            // The arm lengths may differ by at most a factor of 2.5. Arms of 3 and 3 pass, while 1
            // and 3 fail.
            if (minArm <= 0.000001 || maxArm / minArm > 2.5)
            {
                return false;
            }

            // A dot product of at most −0.75 between u1 and u3 means the arms differ in direction
            // by at least about 138.6 degrees.
            Point u1 = UnitVector951(p0, p1);
            Point u2 = UnitVector951(p1, p2);
            Point u3 = UnitVector951(p2, p3);

            // Le due estremità della U devono avanzare in direzioni opposte.
            if (Dot951(u1, u3) > -0.75)
            {
                return false;
            }

            // An absolute dot of at most 0.70 keeps the middle edge between about 45.6 and 134.4
            // degrees from each arm.
            if (Math.Abs(Dot951(u1, u2)) > 0.70 || Math.Abs(Dot951(u2, u3)) > 0.70)
            {
                return false;
            }

            // Distanza tra i due estremi coerente con una piccola U di tacca.
            double openingDistance = Distance(p0, p3);
            // The mouth may be as wide as maxNotchLength, or the width plus 2 when that is larger.
            // In the example, 2 ≤ max(10, 4).
            if (openingDistance > Math.Max(maxNotchLength, length2 + 2.0))
            {
                return false;
            }

            baseCenter = new Point((p0.X + p3.X) / 2.0, (p0.Y + p3.Y) / 2.0);
            tipCenter = new Point((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0);
            // Depth is measured between the midpoints of the mouth and of the middle edge, so it
            // can differ from either arm length when the arms are unequal.
            depth = Distance(baseCenter, tipCenter);
            width = length2;

            if (depth < minSegment || depth > maxNotchLength)
            {
                return false;
            }

            if (width > maxNotchLength)
            {
                return false;
            }

            // The angle points from base to tip in degrees, as returned by Atan2, in the range
            // −180 to 180.
            angleDeg = Math.Atan2(tipCenter.Y - baseCenter.Y, tipCenter.X - baseCenter.X) * 180.0 / Math.PI;
            return true;
        }
    }
}
