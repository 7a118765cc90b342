/*
 * Decides whether two placed pieces may stay where they are during nesting, and builds a text
 * trace that explains the decision. IsInvalidNestingPlacement is the entry point. It accepts null,
 * identical and butterfly pairs, gives pure axis-aligned rectangles a bounding-box gap test, and
 * sends every other pair through a broad-phase box check and then a chain of overlap, buffer,
 * containment and profile-crossing tests. The distance rules rest on GetNestingProfileSegments,
 * which turns a contour plus its offset into world segments. GetMinimumNestingProfileDistanceInfo
 * then classifies the closest approach as clean contact, unclean near contact or vertex-cone risk.
 * Thresholds come from _settings and grow with the safety gap in industrial mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using PriveVia.Models;

namespace PriveVia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns one diagnostic line naming the first rule that fires for the pair, with the
        /// profile distance and bounding-box figures. It does not throw: any exception becomes a
        /// TRACE-ERROR line built from the piece names.
        /// </summary>
        private string BuildFinalNestingCollisionTrace(IsoPiece piece, IsoPiece other, double bufferMm, bool trueZeroNestingBuffer = false)
        {
            try
            {
                if (piece == null || other == null)
                    return "PATCH 260 FINAL TRACE: pair=null, reason=NULL-PIECE";

                string pair = piece.Name + "<->" + other.Name;
                // Negative buffers are clamped to zero, so the later Inflate calls never shrink a
                // box.
                double buffer = Math.Max(0.0, bufferMm);
                NestingDistanceInfo distInfo = GetMinimumNestingProfileDistanceInfo(piece, other);

                Rect a = piece.Bounds;
                Rect b = other.Bounds;

                // The separation between the boxes along each axis is zero when they overlap on
                // that axis. Example: a spans X 0..10 and b spans X 12..20, so gapX = max(12-10,
                // 0-20) = 2.
                double gapX = Math.Max(0.0, Math.Max(b.Left - a.Right, a.Left - b.Right));
                double gapY = Math.Max(0.0, Math.Max(b.Top - a.Bottom, a.Top - b.Bottom));
                // The overlap depth on each axis is zero when the boxes are apart. With the same
                // boxes, min(10,20) - max(0,12) = -2, which clamps to 0.
                double overlapX = Math.Max(0.0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left));
                double overlapY = Math.Max(0.0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));

                // This stays UNKNOWN when no check below fires, which is the outcome for a pair
                // that would be accepted.
                string reason = "UNKNOWN";

                if (ReferenceEquals(piece, other))
                {
                    reason = "SAME-REFERENCE";
                }
                else if (AreSameButterflyPair(piece, other))
                {
                    reason = "BUTTERFLY-PAIR-SKIPPED";
                }
                else if (IsAxisAlignedRectangularPiece(piece) && IsAxisAlignedRectangularPiece(other))
                {
                    // For two pure rectangles, only overlap deeper than 0.01 on both axes counts.
                    // The other label records that the boxes at most touch.
                    reason = RectInteriorOverlap(a, b, 0.01) ? "RECT-INTERIOR-OVERLAP" : "RECT-CONTACT-OK-BUT-UNEXPECTED";
                }
                else
                {
                    Rect broadA = a;
                    Rect broadB = b;

                    if (buffer > 0)
                    {
                        broadA.Inflate(buffer, buffer);
                        broadB.Inflate(buffer, buffer);
                    }

                    // Broad phase: if the boxes inflated by the buffer don't meet, the pair is
                    // reported as far apart. For other pairs, the chain below runs in the same
                    // order as IsInvalidNestingPlacement, so the first label matches the rule that
                    // would reject the placement.
                    if (!broadA.IntersectsWith(broadB) && !a.Contains(b) && !b.Contains(a))
                        reason = "BROADPHASE-SHOULD-HAVE-SKIPPED";
                    else if (PiecesOverlap(piece, other))
                        reason = "PIECES-OVERLAP/" + ExplainPiecesOverlapFinalOnly(piece, other);
                    else if (HasFinalHardAreaOverlap(piece, other, 0.01))
                        reason = "FINAL-HARD-AREA-OVERLAP";
                    else if (PiecesTooCloseForNestingBuffer(piece, other, buffer, trueZeroNestingBuffer))
                        reason = "NESTING-BUFFER-TOO-CLOSE";
                    else if (PieceInsideSplitComposite(piece, other))
                        reason = "PIECE-INSIDE-SPLIT-COMPOSITE-A-IN-B";
                    else if (PieceInsideSplitComposite(other, piece))
                        reason = "PIECE-INSIDE-SPLIT-COMPOSITE-B-IN-A";
                    else if (IsPieceFullyInsideOther(piece, other))
                        reason = "FULLY-INSIDE-A-IN-B";
                    else if (IsPieceFullyInsideOther(other, piece))
                        reason = "FULLY-INSIDE-B-IN-A";
                    else if (IsPieceInsideSolidAreaForNesting(piece, other))
                        reason = "SOLID-AREA-A-IN-B";
                    else if (IsPieceInsideSolidAreaForNesting(other, piece))
                        reason = "SOLID-AREA-B-IN-A";
                    else if (HasHardNestingOverlap(piece, other, trueZeroNestingBuffer && buffer <= 0.0001))
                        reason = "HARD-NESTING-OVERLAP";
                }

                // A distance of double.MaxValue is the sentinel for one piece having no profile
                // segments, and it is printed as n/d.
                string distText = double.IsInfinity(distInfo.Distance) || distInfo.Distance == double.MaxValue
                    ? "n/d"
                    : distInfo.Distance.ToString("0.###", CultureInfo.InvariantCulture);
                // The unclean and vertex-cone distances are printed only when the distance pass
                // found a pair of segments of that kind.
                string uncleanText = distInfo.HasUncleanNearContact
                    ? distInfo.UncleanDistance.ToString("0.###", CultureInfo.InvariantCulture)
                    : "none";
                string vertexText = distInfo.HasVertexConeRisk
                    ? distInfo.VertexConeDistance.ToString("0.###", CultureInfo.InvariantCulture)
                    : "none";

                // Numbers use the invariant culture with the format "0.###", at most three
                // decimals, so the trace reads the same on every locale.
                return $"PATCH 260 FINAL TRACE: pair={pair}, reason={reason}, d={distText} mm, bbox-gap=({gapX:0.###},{gapY:0.###}), bbox-overlap=({overlapX:0.###},{overlapY:0.###}), clean={distInfo.IsCleanOrthogonalOrCollinearContact}, unclean={distInfo.HasUncleanNearContact}/{uncleanText}, vertex={distInfo.HasVertexConeRisk}/{vertexText}, buffer={buffer:0.###}, trueZero={trueZeroNestingBuffer}";
            }
            catch (Exception ex)
            {
                // The names are rebuilt with null-conditional access because the exception may
                // have been thrown before pair was assigned.
                string nameA = piece?.Name ?? "null";
                string nameB = other?.Name ?? "null";
                return $"PATCH 260 FINAL TRACE: pair={nameA}<->{nameB}, reason=TRACE-ERROR, error={ex.Message}";
            }
        }

        /// <summary>
        /// Describes the first pair of boundary segments, A against B, whose interiors strictly
        /// cross, with their parameters, end distances and coordinates. B's segments go into a
        /// spatial hash grid so that each segment of A is tested only against nearby candidates.
        /// </summary>
        private string ExplainPiecesOverlapFinalOnly(IsoPiece a, IsoPiece b)
        {
            try
            {
                double tol = GetCollisionTolerance(0.05, 0.5);
                double crossTol = GetStrictInteriorCrossTolerance(tol);
                // The query padding is tol clamped into [0.05, 1.0]. Example: tol 0.2 gives 0.2,
                // and tol 3 gives 1.0.
                double queryPadding = Math.Min(1.0, Math.Max(0.05, tol));

                Rect worldA = ComputePieceBoundsWorld(a);
                Rect worldB = ComputePieceBoundsWorld(b);

                double overlapX = Math.Max(0.0, Math.Min(worldA.Right, worldB.Right) - Math.Max(worldA.Left, worldB.Left));
                double overlapY = Math.Max(0.0, Math.Min(worldA.Bottom, worldB.Bottom) - Math.Max(worldA.Top, worldB.Top));

                List<Segment2D> sa = GetContourBoundarySegmentsForCollision(a, tol);
                List<Segment2D> sb = GetContourBoundarySegmentsForCollision(b, tol);

                // The cell size is max(30, tol*50) capped at 80, so it always lands between 30 and
                // 80. Example: tol 0.5 gives 25, which is raised to 30; tol 2 gives 100, which is
                // capped to 80.
                double gridCell = Math.Max(25.0, Math.Min(80.0, Math.Max(30.0, tol * 50.0)));
                SegmentSpatialHashGrid gridB = new SegmentSpatialHashGrid(sb, gridCell);

                for (int indexA = 0; indexA < sa.Count; indexA++)
                {
                    Segment2D segA = sa[indexA];

                    // The query radius covers the crossing tolerance plus the padding, so segments
                    // that only reach into a neighbouring cell are still returned.
                    foreach (SegmentGridItem itemB in gridB.Query(segA, crossTol + queryPadding))
                    {
                        int indexB = itemB.Index;
                        Segment2D segB = itemB.Segment;

                        if (!StrictSegmentsInteriorCross(segA.A, segA.B, segB.A, segB.B, crossTol))
                            continue;

                        double lenA = Dist(segA.A, segA.B);
                        double lenB = Dist(segB.A, segB.B);

                        // ta and tb are the crossing positions along each segment. endA =
                        // min(|ta|, |1-ta|) * lenA is the distance to A's nearer endpoint.
                        // Example: ta = 0.25 and lenA = 8 give min(2, 6) = 2. Both are NaN when no
                        // parameters are returned.
                        bool hasParams = TryGetSegmentIntersectionParameters(segA.A, segA.B, segB.A, segB.B, out double ta, out double tb);
                        double endA = hasParams ? Math.Min(Math.Abs(ta) * lenA, Math.Abs(1.0 - ta) * lenA) : double.NaN;
                        double endB = hasParams ? Math.Min(Math.Abs(tb) * lenB, Math.Abs(1.0 - tb) * lenB) : double.NaN;

                        double minSeg = SegmentToSegmentDistanceNoIntersect(segA.A, segA.B, segB.A, segB.B);
                        double angle = SegmentAngleDifferenceDeg(segA.A, segA.B, segB.A, segB.B);

                        // The method returns at the first crossing found, so only one crossing is
                        // ever reported. ia is the position in A's list and ib is the index
                        // carried by the grid item.
                        return string.Format(CultureInfo.InvariantCulture,
                            "STRICT-CROSS ia={0},ib={1}, ta={2:0.####},tb={3:0.####}, end=({4:0.###},{5:0.###}), minSeg={6:0.###}, angle={7:0.###}, worldBBox=({8:0.###},{9:0.###}), A=({10:0.###},{11:0.###})->({12:0.###},{13:0.###}), B=({14:0.###},{15:0.###})->({16:0.###},{17:0.###})",
                            indexA, indexB, ta, tb, endA, endB, minSeg, angle, overlapX, overlapY,
                            segA.A.X, segA.A.Y, segA.B.X, segA.B.Y,
                            segB.A.X, segB.A.Y, segB.B.X, segB.B.Y);
                    }
                }

                // Reached when no strict interior crossing exists. It reports the world-box
                // overlap and both segment counts instead.
                return string.Format(CultureInfo.InvariantCulture,
                    "NO-STRICT-CROSS worldBBox=({0:0.###},{1:0.###}), segs=({2},{3})",
                    overlapX, overlapY, sa.Count, sb.Count);
            }
            catch (Exception ex)
            {
                // Errors are turned into text so that building the trace can't interrupt the
                // caller.
                return "EXPLAIN-ERROR:" + ex.Message;
            }
        }

        /// <summary>
        /// Returns true when the placement breaks a nesting rule. Null, identical and butterfly
        /// pairs are never invalid. The checks run in a fixed order and the first one that holds
        /// decides.
        /// </summary>
        private bool IsInvalidNestingPlacement(IsoPiece piece, IsoPiece other, double bufferMm, bool trueZeroNestingBuffer = false)
        {
            if (piece == null || other == null) return false;
            if (ReferenceEquals(piece, other)) return false;
            if (AreSameButterflyPair(piece, other)) return false;

            Rect a = piece.Bounds;
            Rect b = other.Bounds;

            // Two pure rectangles get only the gap and overlap rule of
            // PiecesTooCloseForNestingBuffer and skip every profile test below.
            if (IsAxisAlignedRectangularPiece(piece) && IsAxisAlignedRectangularPiece(other))
            {
                return PiecesTooCloseForNestingBuffer(piece, other, bufferMm, trueZeroNestingBuffer);
            }

            double buffer = Math.Max(0.0, bufferMm);
            Rect broadA = a;
            Rect broadB = b;

            if (buffer > 0)
            {
                broadA.Inflate(buffer, buffer);
                broadB.Inflate(buffer, buffer);
            }

            // Boxes that stay apart after inflating by the buffer can't overlap, so the pair is
            // accepted without any segment work.
            if (!broadA.IntersectsWith(broadB) && !a.Contains(b) && !b.Contains(a))
                return false;

            // This order is the one BuildFinalNestingCollisionTrace mirrors when it labels a
            // rejection.
            if (PiecesOverlap(piece, other)) return true;
            if (HasFinalHardAreaOverlap(piece, other, 0.01)) return true;
            if (PiecesTooCloseForNestingBuffer(piece, other, bufferMm, trueZeroNestingBuffer)) return true;
            if (PieceInsideSplitComposite(piece, other) || PieceInsideSplitComposite(other, piece)) return true;

            if (IsPieceFullyInsideOther(piece, other) ||
                IsPieceFullyInsideOther(other, piece) ||
                IsPieceInsideSolidAreaForNesting(piece, other) ||
                IsPieceInsideSolidAreaForNesting(other, piece))
            {
                return true;
            }

            // The true-zero touch exemption is requested only when the buffer is effectively zero
            // (≤ 0.0001).
            if (HasHardNestingOverlap(piece, other, trueZeroNestingBuffer && bufferMm <= 0.0001)) return true;

            return false;
        }

        /// <summary>
        /// Detects real invasion between nesting profiles: interiors that cross, segments closer
        /// than a tolerance without clean contact, or a sample point of one piece lying deep inside
        /// the other. Rectangle pairs use only box interior overlap.
        /// </summary>
        private bool HasHardNestingOverlap(IsoPiece a, IsoPiece b, bool trueZeroIndustrialTouch = false)
        {
            if (a == null || b == null) return false;
            if (ReferenceEquals(a, b)) return false;
            if (AreSameButterflyPair(a, b)) return false;

            if (IsAxisAlignedRectangularPiece(a) && IsAxisAlignedRectangularPiece(b))
            {
                return RectInteriorOverlap(a.Bounds, b.Bounds, 0.01);
            }

            Rect rawA = a.Bounds;
            Rect rawB = b.Bounds;

            // Empty bounds mean there is no geometry to test, so the pair can't overlap.
            if (rawA.IsEmpty || rawB.IsEmpty) return false;

            Rect broadA = rawA;
            Rect broadB = rawB;
            // The fixed 0.6 inflation lets near-touching pairs through the broad phase even though
            // no buffer is passed in.
            broadA.Inflate(0.6, 0.6);
            broadB.Inflate(0.6, 0.6);

            if (!broadA.IntersectsWith(broadB) &&
                !broadA.Contains(rawB) &&
                !broadB.Contains(rawA))
            {
                return false;
            }

            // A perfect zero-gap touch exempts the pair from every segment and sample test below.
            if (trueZeroIndustrialTouch && IsTrueZeroIndustrialTouchForNesting(a, b))
                return false;

            // When _settings is null the safety gap defaults to 0.03. Negative values are clamped
            // to 0.
            double safety = Math.Max(0, _settings?.AutomaticSafetyGapMm ?? 0.03);
            double geometricCrossTol = (_settings?.IndustrialNestingMode ?? false) ? 0.002 : 0.005;
            // In industrial mode with the default safety of 0.03, segmentTol = max(0.08, 0.13) =
            // 0.13 and the sample depth = max(0.06, 0.10) = 0.10. In normal mode they are 0.12 and
            // 0.10.
            double segmentTol = (_settings?.IndustrialNestingMode ?? false)
                ? Math.Max(0.080, safety + 0.10)
                : 0.120;
            double sampleContourMinDepth = (_settings?.IndustrialNestingMode ?? false)
                ? Math.Max(0.060, safety + 0.070)
                : 0.100;

            // PATCH 300.4.1:
            // El anti-invasión real compara el perfil geométrico de nesting,
            // no la hard-area interna ni el rectángulo de selección.
            List<Segment2D> sa = GetNestingProfileSegments(a);
            List<Segment2D> sb = GetNestingProfileSegments(b);

            // The cell is segmentTol*120, floored at 30 and capped at 80. Example: 0.13 gives
            // 15.6, which becomes 30; a tolerance of 0.5 gives 60.
            double gridCell = Math.Max(25.0, Math.Min(80.0, (Math.Max(30.0, segmentTol * 120.0)))); // PATCH 215 SPATIAL HASH
            SegmentSpatialHashGrid gridB = new SegmentSpatialHashGrid(sb, gridCell); // PATCH 215 SPATIAL HASH

            foreach (Segment2D segA in sa)
            {
                // The query radius is segmentTol + 0.1, so every B segment within the distance
                // test's range is returned.
                foreach (SegmentGridItem itemB in gridB.Query(segA, segmentTol + 0.1)) // PATCH 215 SPATIAL HASH
                {
                    Segment2D segB = itemB.Segment; // PATCH 215 SPATIAL HASH
                    double dist = SegmentToSegmentDistance(segA.A, segA.B, segB.A, segB.B);
                    // A clean orthogonal or collinear contact exempts the segment pair from both
                    // rejections below.
                    bool cleanContact = IsCleanNestingContact(segA.A, segA.B, segB.A, segB.B, dist);

                    // Crossing interiors reject the pair unless two endpoints lie within 0.04 of
                    // each other, that is, the segments share a vertex.
                    if (!cleanContact &&
                        StrictSegmentsInteriorCross(segA.A, segA.B, segB.A, segB.B, geometricCrossTol) &&
                        !IsHardSafeEndpointTouch(segA.A, segA.B, segB.A, segB.B))
                    {
                        return true; // PATCH 121 TRUE: SEGMENT CROSSING NEVER CLEAN
                    }

                    // Segments closer than segmentTol without clean contact are also rejected,
                    // again except at a shared vertex.
                    if (!cleanContact && dist < segmentTol &&
                        !IsHardSafeEndpointTouch(segA.A, segA.B, segB.A, segB.B))
                        return true; // PATCH 121 TRUE: SEGMENT-TO-SEGMENT MUST BE CLEAN
                }
            }

            // The test runs in both directions because either piece may hold the other's sample
            // points.
            if (HasHardInteriorSample(a, b, sampleContourMinDepth)) return true;
            if (HasHardInteriorSample(b, a, sampleContourMinDepth)) return true;

            return false;
        }

        /// <summary>
        /// Returns true when any of the four endpoint pairings lie within 0.04, so a touch exactly
        /// at a vertex is not treated as invasion.
        /// </summary>
        private bool IsHardSafeEndpointTouch(Point a1, Point a2, Point b1, Point b2)
        {
            // Tolerancias muy estrictas: solo considerar seguro cuando los vértices están casi idénticos.
            if (Dist(a1, b1) <= 0.04) return true;
            if (Dist(a1, b2) <= 0.04) return true;
            if (Dist(a2, b1) <= 0.04) return true;
            if (Dist(a2, b2) <= 0.04) return true;
            return false;
        }

        /// <summary>
        /// Returns true only when the profiles touch (distance ≤ 0.01) and no invasion is present.
        /// The crossing tolerance (0.002) and sample depth (0.020) are tighter than those in
        /// HasHardNestingOverlap.
        /// </summary>
        private bool IsTrueZeroIndustrialTouchForNesting(IsoPiece a, IsoPiece b)
        {
            if (a == null || b == null) return false;

            NestingDistanceInfo distInfo = GetMinimumNestingProfileDistanceInfo(a, b);

            // A MaxValue distance means one piece has no segments, so there is no touch to
            // confirm.
            if (double.IsInfinity(distInfo.Distance) || distInfo.Distance == double.MaxValue)
                return false;

            if (distInfo.Distance > 0.01)
                return false;

            // Aun con margen industrial 0:
            // no se permite overlap real, hard-area invadida ni sample interior profundo.
            if (PiecesOverlap(a, b)) return false;
            if (HasFinalHardAreaOverlap(a, b, 0.01)) return false;
            if (PieceInsideSplitComposite(a, b) || PieceInsideSplitComposite(b, a) ||
                IsPieceFullyInsideOther(a, b) || IsPieceFullyInsideOther(b, a) ||
                IsPieceInsideSolidAreaForNesting(a, b) || IsPieceInsideSolidAreaForNesting(b, a))
            {
                return false;
            }

            // Un toque perfecto no puede tener segmentos que se crucen por dentro.
            List<Segment2D> sa = GetNestingProfileSegments(a);
            List<Segment2D> sb = GetNestingProfileSegments(b);
            // Two pieces without segments can't be shown to touch cleanly, so the exemption is
            // refused.
            if (sa.Count == 0 || sb.Count == 0) return false;

            // The fixed 35-unit cell and the small 0.06 query radius suit a search that only looks
            // for crossings at contact.
            double gridCell = 35.0; // PATCH 215 SPATIAL HASH
            SegmentSpatialHashGrid gridB = new SegmentSpatialHashGrid(sb, gridCell); // PATCH 215 SPATIAL HASH

            foreach (Segment2D segA in sa)
            {
                foreach (SegmentGridItem itemB in gridB.Query(segA, 0.06)) // PATCH 215 SPATIAL HASH
                {
                    Segment2D segB = itemB.Segment; // PATCH 215 SPATIAL HASH
                    if (StrictSegmentsInteriorCross(segA.A, segA.B, segB.A, segB.B, 0.002)
                        && !IsHardSafeEndpointTouch(segA.A, segA.B, segB.A, segB.B))
                    {
                        return false;
                    }
                }
            }

            // Any sample point more than 0.020 inside the other piece rules out a perfect touch.
            if (HasHardInteriorSample(a, b, 0.020)) return false;
            if (HasHardInteriorSample(b, a, 0.020)) return false;

            return true;
        }

        /// <summary>
        /// Walks the source's test points and returns true at the first one inside target that lies
        /// more than minDepthMm from target's contour. Points on or near the contour never count.
        /// </summary>
        private bool HasHardInteriorSample(IsoPiece source, IsoPiece target, double minDepthMm)
        {
            if (source == null || target == null) return false;

            List<Point> pts = GetPieceTestPoints(source);
            if (pts.Count == 0) return false;

            int counted = 0;

            foreach (Point p in pts)
            {
                counted++;
                // counted is incremented before the limit test, so at most the first 120 points
                // are checked and the 121st triggers the break.
                if (counted > 120) break;

                if (IsWorldPointInsidePiece(target, p) && DistanceToPieceContour(target, p) > minDepthMm)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the pair sits closer than allowed. The allowed distance depends on the
        /// buffer, on whether the closest contact is clean, and on true-zero mode. True-zero mode
        /// needs both the flag and a buffer ≤ 0.0001.
        /// </summary>
        private bool PiecesTooCloseForNestingBuffer(IsoPiece a, IsoPiece b, double bufferMm, bool trueZeroNestingBuffer = false)
        {
            if (a == null || b == null) return false;

            bufferMm = Math.Max(0.0, bufferMm);

            // PATCH 300.2.8:
            // Modo normal 0 mm menos agresivo.
            // Bloqueamos overlap y contacto ambiguo,
            // pero NO creamos una separación mínima artificial
            // cuando el contacto es limpio.
            bool trueZeroMode = trueZeroNestingBuffer && bufferMm <= 0.0001;

            Rect a0 = a.Bounds;
            Rect b0 = b.Bounds;

            // Rectangles use the Euclidean box gap. Example: gapX 3 and gapY 4 give 5. The pair is
            // too close when 0.05 < gap < buffer - 0.0001, so gaps of 0.05 or less count as
            // allowed contact. Example: buffer 2 with gap 1 is rejected, while gap 0.03 passes.
            if (IsAxisAlignedRectangularPiece(a) && IsAxisAlignedRectangularPiece(b))
            {
                // Como en las demás piezas: el contacto limpio se permite, una separación respeta el buffer.
                double gapX = Math.Max(0.0, Math.Max(b0.Left - a0.Right, a0.Left - b0.Right));
                double gapY = Math.Max(0.0, Math.Max(b0.Top - a0.Bottom, a0.Top - b0.Bottom));
                double gap = Math.Sqrt(gapX * gapX + gapY * gapY);
                return RectInteriorOverlap(a0, b0, 0.01) || (gap > 0.05 && gap < bufferMm - 0.0001);
            }

            // The safety gap only raises the unclean and vertex-cone minimums in industrial mode.
            double safety = Math.Max(0, _settings?.AutomaticSafetyGapMm ?? 0.03);

            // Umbrales geométricos:
            // - Contacto limpio: no genera separación extra.
            // - Diagonal casi vértice: conserva protección anti-clavo.
            double nearTouchingUncleanMin = (_settings?.IndustrialNestingMode ?? false)
                ? Math.Max(0.22, safety + 0.19)
                : 0.22;

            // With the default safety of 0.03 the minimums stay 0.22 and 0.45. With safety 0.1
            // they become 0.29 and 0.52.
            double vertexConeMin = (_settings?.IndustrialNestingMode ?? false)
                ? Math.Max(0.45, safety + 0.42)
                : 0.45;

            // The broad-phase margin is the largest of the three limits. Example: buffer 1 gives
            // 1, and buffer 0 gives 0.45.
            double minSeparation = Math.Max(bufferMm, Math.Max(nearTouchingUncleanMin, vertexConeMin));

            Rect a1 = a0;
            Rect b1 = b0;
            a1.Inflate(minSeparation, minSeparation);
            b1.Inflate(minSeparation, minSeparation);

            // Boxes still apart after inflating by minSeparation are farther apart than any limit
            // below, so the pair passes.
            if (!a1.IntersectsWith(b0) && !b1.IntersectsWith(a0) && !a1.Contains(b0) && !b1.Contains(a0))
                return false;

            NestingDistanceInfo distInfo = GetMinimumNestingProfileDistanceInfo(a, b);

            // A MaxValue distance means no profile segments, and the pair is not flagged.
            if (double.IsInfinity(distInfo.Distance) || distInfo.Distance == double.MaxValue)
                return false;

            // The unclean and vertex-cone minimums apply only outside true-zero mode. A slanted
            // near contact closer than 0.22, or a vertex pointing at a segment closer than 0.45,
            // rejects the pair.
            if (!trueZeroMode)
            {
                if (distInfo.HasUncleanNearContact &&
                    distInfo.UncleanDistance < nearTouchingUncleanMin - 0.0001)
                    return true;

                if (distInfo.HasVertexConeRisk &&
                    distInfo.VertexConeDistance < vertexConeMin - 0.0001)
                    return true;
            }

            // Contacto perfectamente horizontal/vertical/colineal
            // o modo TRUE ZERO: se permite tocar sin separación.
            double allowedDistance;

            // Example: buffer 0.1 with a non-clean closest contact gives max(0.1, 0.22) = 0.22, so
            // a distance of 0.2 is rejected. A clean contact allows 0.
            if (trueZeroMode)
            {
                allowedDistance = 0.0;
            }
            else if (distInfo.IsCleanOrthogonalOrCollinearContact)
            {
                allowedDistance = 0.0;
            }
            else
            {
                allowedDistance = Math.Max(bufferMm, nearTouchingUncleanMin);
            }

            // The 0.0001 slack lets a distance equal to the allowed value pass.
            return distInfo.Distance < allowedDistance - 0.0001;
        }

        /// <summary>
        /// Returns true only when the overlap on both axes exceeds eps. Example: boxes X 0..10 and
        /// 9.995..20 overlap by 0.005 in X, which is not more than 0.01, so this is a touch rather
        /// than an overlap.
        /// </summary>
        private bool RectInteriorOverlap(Rect a, Rect b, double eps)
        {
            if (a.IsEmpty || b.IsEmpty) return false;

            double x = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
            double y = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);

            return x > eps && y > eps;
        }

        /// <summary>
        /// Recognises a pure axis-aligned rectangle. The first valid run of world contour points is
        /// taken, points within 0.08 of the previous one are merged, and the result needs at least
        /// four points, no diagonal edge, and a point near each of the four bounds corners.
        /// </summary>
        private bool IsAxisAlignedRectangularPiece(IsoPiece piece)
        {
            if (piece == null || piece.Bounds.IsEmpty) return false;

            Rect r = piece.Bounds;

            if (r.Width < 0.05 || r.Height < 0.05) return false;

            List<Point> points = new List<Point>();

            foreach (IsoPoint p in piece.Contour)
            {
                if (!IsValidPoint(p))
                {
                    // An invalid point ends the run once points exist, so only the first valid run
                    // is examined.
                    if (points.Count > 0) break;
                    continue;
                }

                Point wp = new Point(p.X + piece.OffsetX, p.Y + piece.OffsetY);

                if (points.Count == 0 || Dist(points[points.Count - 1], wp) > 0.08)
                    points.Add(wp);
            }

            // A closing point within 0.08 of the first is dropped, so a closed square gives four
            // points, not five.
            if (points.Count > 1 && Dist(points[0], points[points.Count - 1]) <= 0.08)
                points.RemoveAt(points.Count - 1);

            if (points.Count < 4) return false;

            for (int i = 0; i < points.Count; i++)
            {
                Point a = points[i];
                Point b = points[(i + 1) % points.Count];

                double dx = Math.Abs(b.X - a.X);
                double dy = Math.Abs(b.Y - a.Y);

                // An edge whose X and Y both change by more than 0.08 is diagonal, so the piece is
                // a polygon even when its box is rectangular.
                if (!(dx <= 0.08 || dy <= 0.08))
                {
                    // Si un segmento no es horizontal ni vertical, esta pieza es polígono,
                    // no rectángulo puro, aunque su bbox sea rectangular.
                    if (dx > 0.08 && dy > 0.08) return false;
                }
            }

            bool HasCorner(double x, double y)
            {
                return points.Any(q =>
                    Math.Abs(q.X - x) <= 0.08 &&
                    Math.Abs(q.Y - y) <= 0.08);
            }

            // A rectangular box alone is not enough: every box corner must have a contour point
            // within 0.08.
            return HasCorner(r.Left, r.Top) &&
                   HasCorner(r.Right, r.Top) &&
                   HasCorner(r.Right, r.Bottom) &&
                   HasCorner(r.Left, r.Bottom);
        }

        /// <summary>
        /// Builds the world-space profile segments. Invalid points split the contour into runs, and
        /// each run is closed back to its own first point. A point within 0.05 of the previous one
        /// adds no segment but still becomes the new start.
        /// </summary>
        private List<Segment2D> GetNestingProfileSegments(IsoPiece piece)
        {
            List<Segment2D> list = new List<Segment2D>();
            if (piece == null) return list;

            Point? firstValid = null;
            Point? lastValid = null;

            foreach (IsoPoint p in piece.Contour)
            {
                if (!IsValidPoint(p))
                {
                    // The run that just ended is closed before the state resets for the next run.
                    if (lastValid != null && firstValid != null && Dist(lastValid.Value, firstValid.Value) > 0.05)
                        list.Add(new Segment2D { A = lastValid.Value, B = firstValid.Value });

                    firstValid = null;
                    lastValid = null;
                    continue;
                }

                Point wp = new Point(p.X + piece.OffsetX, p.Y + piece.OffsetY);

                if (firstValid == null) firstValid = wp;

                if (lastValid != null && Dist(lastValid.Value, wp) > 0.05)
                    list.Add(new Segment2D { A = lastValid.Value, B = wp });

                lastValid = wp;
            }

            if (lastValid != null && firstValid != null && Dist(lastValid.Value, firstValid.Value) > 0.05)
                list.Add(new Segment2D { A = lastValid.Value, B = firstValid.Value });

            // When the contour yields nothing, the segments from GetPieceSegments are used
            // instead, so callers rarely see an empty list.
            if (list.Count == 0)
                // PATCH 215 SPATIAL HASH: fallback seguro; no amplia tolerancia de contacto. // PATCH 215 SPATIAL HASH
                list.AddRange(GetPieceSegments(piece)); // PATCH 215 SPATIAL HASH

            return list;
        }

        /// <summary>
        /// Compares every A segment with every B segment, without a grid, and tracks three minima:
        /// the overall distance with its cleanness, the closest unclean pair, and the closest
        /// vertex-cone distance. A new value replaces the old one only when it is smaller by more
        /// than 0.0001.
        /// </summary>
        private NestingDistanceInfo GetMinimumNestingProfileDistanceInfo(IsoPiece a, IsoPiece b)
        {
            List<Segment2D> sa = GetNestingProfileSegments(a);
            List<Segment2D> sb = GetNestingProfileSegments(b);

            NestingDistanceInfo info = new NestingDistanceInfo
            {
                Distance = double.MaxValue,
                IsCleanOrthogonalOrCollinearContact = false,
                UncleanDistance = double.MaxValue,
                HasUncleanNearContact = false,
                VertexConeDistance = double.MaxValue,
                HasVertexConeRisk = false
            };

            // With no segments on either side, the MaxValue sentinels and false flags are returned
            // unchanged. Callers test for MaxValue.
            if (sa.Count == 0 || sb.Count == 0) return info;

            foreach (Segment2D segA in sa)
            {
                foreach (Segment2D segB in sb)
                {
                    double d = SegmentToSegmentDistance(segA.A, segA.B, segB.A, segB.B);
                    bool clean = IsCleanNestingContact(segA.A, segA.B, segB.A, segB.B, d);

                    if (!clean && d < info.UncleanDistance - 0.0001)
                    {
                        info.UncleanDistance = d;
                        info.HasUncleanNearContact = true;
                    }

                    double coneDistance = GetVertexConeRiskDistance(segA.A, segA.B, segB.A, segB.B, clean);
                    if (coneDistance < info.VertexConeDistance - 0.0001)
                    {
                        info.VertexConeDistance = coneDistance;
                        info.HasVertexConeRisk = true;
                    }

                    if (d < info.Distance - 0.0001)
                    {
                        info.Distance = d;
                        info.IsCleanOrthogonalOrCollinearContact = clean;
                    }
                    else if (Math.Abs(d - info.Distance) <= 0.0001)
                    {
                        // On a tie within 0.0001 the contact counts as clean if any tied pair is
                        // clean. Example: a clean edge contact and a slanted one, both at 0.02,
                        // give a clean result.
                        info.IsCleanOrthogonalOrCollinearContact = info.IsCleanOrthogonalOrCollinearContact || clean;
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Distance-only shortcut. It returns double.MaxValue when either profile is empty.
        /// </summary>
        private double GetMinimumNestingProfileDistance(IsoPiece a, IsoPiece b)
        {
            return GetMinimumNestingProfileDistanceInfo(a, b).Distance;
        }

        /// <summary>
        /// Returns the closest distance from an endpoint of one segment to the other segment, for
        /// unclean, slanted pairs that meet at 5 degrees or more. Clean contacts, segments shorter
        /// than 0.05, pairs where both are axis-aligned, and near-parallel pairs return MaxValue.
        /// </summary>
        private double GetVertexConeRiskDistance(Point a1, Point a2, Point b1, Point b2, bool cleanContact)
        {
            // Los contactos limpios no generan separación extra.
            if (cleanContact) return double.MaxValue;

            double lenA = Dist(a1, a2);
            double lenB = Dist(b1, b2);

            if (lenA < 0.05 || lenB < 0.05) return double.MaxValue;

            bool hA = IsAxisAlignedSegment(a1, a2);
            bool hB = IsAxisAlignedSegment(b1, b2);

            // Dos líneas horizontales/verticales no generan riesgo de vértice.
            if (hA && hB) return double.MaxValue;

            // Líneas casi paralelas tampoco se tratan como vértice.
            const double coneAngle = 5.0;

            // The angle is folded into 0..90, so lines at 3 or 177 degrees both count as
            // near-parallel.
            double sharp1 = SegmentAngleDifferenceDeg(a1, a2, b1, b2);
            if (sharp1 < coneAngle)
                return double.MaxValue;

            double d1 = EndpointConeDistance(a1, b1, b2);
            double d2 = EndpointConeDistance(a2, b1, b2);
            double d3 = EndpointConeDistance(b1, a1, a2);
            double d4 = EndpointConeDistance(b2, a1, a2);

            // Endpoints that don't project onto the opposite segment give MaxValue and drop out of
            // the minimum.
            return Math.Min(Math.Min(Math.Min(Math.Min(double.MaxValue, d1), d2), d3), d4);
        }

        /// <summary>
        /// The margin of -0.08..1.08 is in parameter units, so it scales with length. Example: on a
        /// 10-unit segment it reaches 0.8 past each end.
        /// </summary>
        private double EndpointConeDistance(Point p, Point s1, Point s2)
        {
            double t = ProjectionT(p, s1, s2);

            // Solo cuenta si el endpoint proyecta sobre el segmento, con un pequeño margen.
            if (double.IsNaN(t) || t < -0.08 || t > 1.08) return double.MaxValue;

            return DistancePointToSegment(p, s1, s2);
        }

        /// <summary>
        /// Returns NaN when the segment is shorter than 0.001 (den &lt; 1e-6). Callers treat NaN as
        /// "no projection".
        /// </summary>
        private double ProjectionT(Point p, Point a, Point b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double den = dx * dx + dy * dy;

            if (den < 0.000001) return double.NaN;

            return ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / den;
        }

        /// <summary>
        /// A contact is clean only within 0.05 and only between segments at least 0.05 long. It
        /// needs either collinear parallel segments sharing more than 0.05 of length, or two
        /// axis-aligned segments, parallel or perpendicular within 1 degree, with an endpoint
        /// within 0.05 of the other segment.
        /// </summary>
        private bool IsCleanNestingContact(Point a1, Point a2, Point b1, Point b2, double distance)
        {
            if (distance > 0.05) return false;

            double lenA = Dist(a1, a2);
            double lenB = Dist(b1, b2);
            if (lenA < 0.05 || lenB < 0.05) return false;

            double angleDiff = SegmentAngleDifferenceDeg(a1, a2, b1, b2);

            bool paralelo = angleDiff <= 1.0 || angleDiff >= 179.0;
            bool orto = Math.Abs(angleDiff - 90.0) <= 1.0;
            bool aHorizontalVertical = IsAxisAlignedSegment(a1, a2);
            bool bHorizontalVertical = IsAxisAlignedSegment(b1, b2);

            // Paralelas colineales solo son limpias si comparten contacto real.
            // Evita estrellas de paralelas abiertas a 1/2/3 mm.
            if (paralelo && AreSegmentsCollinear(a1, a2, b1, b2) && CollinearOverlapLength(a1, a2, b1, b2) > 0.05)
                return true;

            // Contacto limpio entre líneas horizontales/verticales, paralelas o a 90°.
            if (aHorizontalVertical && bHorizontalVertical && (orto || paralelo) && EndpointTouchesSegment(a1, a2, b1, b2, 0.05))
                return true;

            return false;
        }

        /// <summary>
        /// The test uses total coordinate drift, not angle. Example: a 100-unit segment whose Y
        /// changes by 0.04 counts as horizontal; one that drifts 0.06 does not.
        /// </summary>
        private bool IsAxisAlignedSegment(Point p1, Point p2)
        {
            return Math.Abs(p1.X - p2.X) <= 0.05 || Math.Abs(p1.Y - p2.Y) <= 0.05;
        }

        /// <summary>
        /// Returns the acute angle between the two lines, 0..90, ignoring direction. Example: (1,0)
        /// against (-1,0) gives 180, folded to 0; (1,0) against (1,1) gives 45. A near-zero-length
        /// segment returns 0.
        /// </summary>
        private double SegmentAngleDifferenceDeg(Point a1, Point a2, Point b1, Point b2)
        {
            double ax = a2.X - a1.X;
            double ay = a2.Y - a1.Y;
            double bx = b2.X - b1.X;
            double by = b2.Y - b1.Y;

            double lenA = Math.Sqrt(ax * ax + ay * ay);
            double lenB = Math.Sqrt(bx * bx + by * by);

            if (lenA < 0.0001 || lenB < 0.0001) return 0;

            double dot = (ax * bx + ay * by) / (lenA * lenB);
            // The clamp keeps rounding from pushing the value outside [-1, 1], where Acos would
            // return NaN.
            dot = Math.Max(-1.0, Math.Min(1.0, dot));

            double angle = Math.Acos(dot) * 180.0 / Math.PI;

            if (angle > 90.0) angle = 180.0 - angle;

            return angle;
        }

        /// <summary>
        /// Both endpoints of B must lie within 0.05, measured perpendicularly, of the infinite line
        /// through A. Overlap along that line is checked separately.
        /// </summary>
        private bool AreSegmentsCollinear(Point a1, Point a2, Point b1, Point b2)
        {
            double dx = a2.X - a1.X;
            double dy = a2.Y - a1.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);

            if (len < 0.0001) return false;

            double cross1 = Math.Abs((b1.X - a1.X) * dy - (b1.Y - a1.Y) * dx) / len;
            double cross2 = Math.Abs((b2.X - a1.X) * dy - (b2.Y - a1.Y) * dx) / len;

            return cross1 <= 0.05 && cross2 <= 0.05;
        }

        /// <summary>
        /// Projects both segments onto A's dominant axis and measures how much the intervals share.
        /// Example: A spans X 0..10 and B spans X 8..15, giving 2.
        /// </summary>
        private double CollinearOverlapLength(Point a1, Point a2, Point b1, Point b2)
        {
            double dx = a2.X - a1.X;
            double dy = a2.Y - a1.Y;

            bool useX = Math.Abs(dx) >= Math.Abs(dy);

            double aMin = useX ? Math.Min(a1.X, a2.X) : Math.Min(a1.Y, a2.Y);
            double aMax = useX ? Math.Max(a1.X, a2.X) : Math.Max(a1.Y, a2.Y);
            double bMin = useX ? Math.Min(b1.X, b2.X) : Math.Min(b1.Y, b2.Y);
            double bMax = useX ? Math.Max(b1.X, b2.X) : Math.Max(b1.Y, b2.Y);

            return Math.Max(0, Math.Min(aMax, bMax) - Math.Max(aMin, bMin));
        }

        /// <summary>
        /// Returns true if any endpoint of either segment lies within tol of the other segment.
        /// </summary>
        private bool EndpointTouchesSegment(Point a1, Point a2, Point b1, Point b2, double tol)
        {
            return DistancePointToSegment(a1, b1, b2) <= tol ||
                   DistancePointToSegment(a2, b1, b2) <= tol ||
                   DistancePointToSegment(b1, a1, a2) <= tol ||
                   DistancePointToSegment(b2, a1, a2) <= tol;
        }

        /// <summary>
        /// Returns true when inner's sample points fall inside outer's polygon with real clearance
        /// from its contour. Points within tol of the contour are skipped, so pieces that merely
        /// share edges are not flagged. Two strong samples are enough.
        /// </summary>
        private bool IsPieceInsideSolidAreaForNesting(IsoPiece inner, IsoPiece outer)
        {
            if (inner == null || outer == null) return false;

            if (!inner.Bounds.IntersectsWith(outer.Bounds) &&
                !outer.Bounds.Contains(inner.Bounds))
            {
                return false;
            }

            List<Point> poly = GetValidContourPoints(outer);
            if (poly.Count < 3) return false;

            // The tolerance is never below 0.5, even if the configured collision tolerance is
            // smaller.
            double tol = Math.Max(0.5, _settings.CollisionToleranceMm);

            // PATCH 121 HOLE FIX:
            // Se revisan varios vértices/muestras. Contar solo vértices es peligroso:
            // una pieza técnica ancha puede tener vértices en líneas de corte aunque su relleno
            // esté lejos. Por eso SOLO se considera "dentro" si una muestra tiene margen real
            // al contorno.
            List<Point> samples = GetSolidAreaTestPoints(inner);
            int evaluated = 0;
            int insideStrong = 0;

            foreach (Point p in samples)
            {
                evaluated++;

                if (!IsPointInsidePolygon(p, poly)) continue;
                // A sample that is inside but close to the contour could sit on a cut line rather
                // than in solid material, so it is not counted.
                if (DistanceToPieceContour(outer, p) <= tol) continue;

                insideStrong++;
                if (insideStrong >= 2) return true;
            }

            // Si muchas muestras están dentro con margen, también es invasión aunque el contorno
            // toque el borde de la hard-area.
            if (evaluated > 0)
                return insideStrong >= Math.Max(2, evaluated / 3);

            return false;
        }
    }
}
