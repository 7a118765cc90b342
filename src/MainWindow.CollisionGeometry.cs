/*
 * Decides whether placed pieces truly cross each other or only touch, and measures how far a
 * manually moved piece is from its neighbours. Contour points are shifted by each piece's
 * OffsetX/OffsetY into world space. Boundary segments come from closed material blocks, with cuts
 * that lie deep inside a block left out. Segment pairs go through cheap rejections first (padded
 * bounds, collinear overlap, near-parallel contact, endpoint grazing) before a strict orientation
 * test. World bounds are cached per piece against CollisionRevision, in a cache tied to the
 * current document and an optional per-operation cache that the contact-gap logging also reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using PriveVia.Models;

namespace PriveVia;

public partial class MainWindow
{
    // Punti da collaudare: vertici + midpoint lungo il contorno + baricentro.
    private List<Point> GetContourBlockTestPoints(List<Point> block)
    {
        // For n vertices this returns 2n+1 points: every vertex, the midpoint of every edge
        // including the closing edge back to the first vertex, and finally the mean of the
        // vertices. Example: square (0,0),(10,0),(10,10),(0,10) gives 9 points, the last being
        // (5,5); fewer than 3 points gives an empty list.
        var pts = new List<Point>();
        if (block == null || block.Count < 3) return pts;

        for (int i = 0; i < block.Count; i++)
        {
            var a = block[i];
            var b = block[(i + 1) % block.Count];
            pts.Add(a);
            pts.Add(new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0));
        }

        pts.Add(new Point(block.Average(p => p.X), block.Average(p => p.Y)));
        return pts;
    }

    /// <summary>
    /// Same sampling as GetContourBlockTestPoints, applied to each material block with at least 3
    /// points and concatenated, so each block adds 2n+1 points; a piece with no such blocks yields
    /// an empty list.
    /// </summary>
    private List<Point> GetPieceWorldMaterialTestPoints(IsoPiece? p)
    {
        var pts = new List<Point>();

        var blocks = GetMaterialContourBlocks(p)
            .Where(b => b.Count >= 3)
            .ToList();

        foreach (var block in blocks)
        {
            for (int i = 0; i < block.Count; i++)
            {
                var a = block[i];
                var b = block[(i + 1) % block.Count];
                pts.Add(a);
                pts.Add(new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0));
            }

            var barX = block.Average(p2 => p2.X);
            var barY = block.Average(p2 => p2.Y);
            pts.Add(new Point(barX, barY));
        }

        return pts;
    }

    /// <summary>
    /// Overlap test for nearly collinear segments: |cross|/(la*lb) is |sin| of the angle between
    /// them, so 0.01 allows about 0.57°. At least one endpoint must lie within tol of the other
    /// segment, then b's endpoints are projected onto a's unit direction and clamped to [0, la].
    /// Example: a (0,0)-(10,0), b (4,0.1)-(20,0.1), tol 0.8: projections 4 and 20 clamp to 4..10,
    /// overlap 6 &gt; 0.8, so true.
    /// </summary>
    private bool SegmentsOverlapCollinear(Point a1, Point a2, Point b1, Point b2, double tol)
    {
        var ax = a2.X - a1.X;
        var ay = a2.Y - a1.Y;
        var bx = b2.X - b1.X;
        var by = b2.Y - b1.Y;

        double la = Math.Sqrt(ax * ax + ay * ay);
        double lb = Math.Sqrt(bx * bx + by * by);
        if (la < 1e-3 || lb < 1e-3) return false;

        double cross = Math.Abs(ax * by - ay * bx) / Math.Max(1e-9, la * lb);
        if (cross > 0.01) return false;

        double distA = Math.Min(DistancePointToSegment(b1, a1, a2), DistancePointToSegment(b2, a1, a2));
        double distB = Math.Min(DistancePointToSegment(a1, b1, b2), DistancePointToSegment(a2, b1, b2));
        if (distA > tol && distB > tol) return false;

        double ux = ax / la, uy = ay / la;
        double tb1 = (b1.X - a1.X) * ux + (b1.Y - a1.Y) * uy;
        double tb2 = (b2.X - a1.X) * ux + (b2.Y - a1.Y) * uy;

        double qLow = Math.Max(0.0, Math.Min(tb1, tb2));
        double qHigh = Math.Min(la, Math.Max(tb1, tb2));

        return Math.Max(0.0, qHigh - qLow) > tol;
    }


    /// <summary>
    /// Axis-aligned boxes of both segments, each grown by tol on every side, so boxes up to 2*tol
    /// apart still count as overlapping.
    /// </summary>
    private bool SegmentBoundsOverlap(Point a1, Point a2, Point b1, Point b2, double tol)
    {
        double aMinX = Math.Min(a1.X, a2.X) - tol;
        double aMaxX = Math.Max(a1.X, a2.X) + tol;
        double aMinY = Math.Min(a1.Y, a2.Y) - tol;
        double aMaxY = Math.Max(a1.Y, a2.Y) + tol;

        double bMinX = Math.Min(b1.X, b2.X) - tol;
        double bMaxX = Math.Max(b1.X, b2.X) + tol;
        double bMinY = Math.Min(b1.Y, b2.Y) - tol;
        double bMaxY = Math.Max(b1.Y, b2.Y) + tol;

        return aMinX <= bMaxX && aMaxX >= bMinX && aMinY <= bMaxY && aMaxY >= bMinY;
    }

    /// <summary>
    /// Measures b1 and b2 against the infinite line through a, not the segment, so collinear but
    /// disjoint segments also pass; callers need a bounds check first. A segment a no longer than
    /// tol returns false.
    /// </summary>
    private bool AreSegmentsCollinear(Point a1, Point a2, Point b1, Point b2, double tol)
    {
        var ax = a2.X - a1.X;
        var ay = a2.Y - a1.Y;
        double len = Math.Sqrt(ax * ax + ay * ay);
        if (len <= tol) return false;

        double d1 = Math.Abs((b1.X - a1.X) * ay - (b1.Y - a1.Y) * ax) / len;
        double d2 = Math.Abs((b2.X - a1.X) * ay - (b2.Y - a1.Y) * ax) / len;
        return d1 <= tol && d2 <= tol;
    }

    /// <summary>
    /// Solves a1 + ta*(a2-a1) = b1 + tb*(b2-b1) with Cramer's rule; both parameters in [0,1] means
    /// the point lies on both segments. Example: a (0,0)-(10,0), b (5,-5)-(5,5): denom 100, ta 0.5,
    /// tb 0.5. The 1e-9 threshold applies to the raw cross product, so it scales with both lengths.
    /// </summary>
    private bool TryGetSegmentIntersectionParameters(Point a1, Point a2, Point b1, Point b2, out double ta, out double tb)
    {
        ta = 0;
        tb = 0;

        double ax = a2.X - a1.X;
        double ay = a2.Y - a1.Y;
        double bx = b2.X - b1.X;
        double by = b2.Y - b1.Y;
        double denom = ax * by - ay * bx;
        if (Math.Abs(denom) < 1e-9) return false;

        double dx = b1.X - a1.X;
        double dy = b1.Y - a1.Y;
        ta = (dx * by - dy * bx) / denom;
        tb = (dx * ay - dy * ax) / denom;
        return true;
    }

    /// <summary>
    /// Order matters: the bounds check rejects distant pairs cheaply, collinear pairs are settled
    /// by overlap length alone, and near-parallel or endpoint contacts are excluded before the
    /// strict test, so touching neighbours are not reported.
    /// </summary>
    private bool SegmentsReallyCross(Point a1, Point a2, Point b1, Point b2, double tol)
    {
        // Incrocio 2D proprio per contorni sporchi/contigui.
        // Contatti quasi paralleli e sfioramenti sulle estremita' non contano come incrocio.
        double eps = Math.Max(0.8, tol);
        // With eps at or above 0.8, eps*0.10 is at least 0.08, so the clamp yields 0.05 here.
        double parallelEps = Math.Max(0.001, Math.Min(0.05, eps * 0.10));

        if (!SegmentBoundsOverlap(a1, a2, b1, b2, parallelEps)) return false;

        if (AreSegmentsCollinear(a1, a2, b1, b2, parallelEps))
            return SegmentsOverlapCollinear(a1, a2, b1, b2, Math.Max(eps, parallelEps));

        if (IsIndustrialNearParallelContact(a1, a2, b1, b2, eps)) return false;
        if (IsEndpointGrazingContact(a1, a2, b1, b2, eps)) return false;

        // Orientation values are twice a signed triangle area, so parallelEps is compared against
        // length-scaled quantities, not distances; a proper crossing needs each segment's
        // endpoints strictly on opposite sides of the other.
        double o1 = Orientation(a1, a2, b1);
        double o2 = Orientation(a1, a2, b2);
        double o3 = Orientation(b1, b2, a1);
        double o4 = Orientation(b1, b2, a2);

        bool strictProp =
            ((o1 > parallelEps && o2 < -parallelEps) || (o1 < -parallelEps && o2 > parallelEps)) &&
            ((o3 > parallelEps && o4 < -parallelEps) || (o3 < -parallelEps && o4 > parallelEps));

        return strictProp;
    }

    /// <summary>
    /// Both intersection parameters must fall on the segments (0.001 slack) and at least one within
    /// 8% of an end; then any endpoint lying within eps (at least 0.8) of the other segment marks a
    /// graze. Example: a (0,0)-(100,0), b (99.5,-10)-(99.5,0.3): ta 0.995, and a2 is 0.5 from b, so
    /// true.
    /// </summary>
    private bool IsEndpointGrazingContact(Point a1, Point a2, Point b1, Point b2, double tol)
    {
        double ta, tb;
        if (!TryGetSegmentIntersectionParameters(a1, a2, b1, b2, out ta, out tb)) return false;
        if (ta < -0.001 || ta > 1.001 || tb < -0.001 || tb > 1.001) return false;

        const double endpointBand = 0.08;
        bool aNearEndpoint = ta <= endpointBand || ta >= 1.0 - endpointBand;
        bool bNearEndpoint = tb <= endpointBand || tb >= 1.0 - endpointBand;
        if (!aNearEndpoint && !bNearEndpoint) return false;

        double eps = Math.Max(0.8, tol);
        if (DistancePointToSegment(a1, b1, b2) <= eps) return true;
        if (DistancePointToSegment(a2, b1, b2) <= eps) return true;
        if (DistancePointToSegment(b1, a1, a2) <= eps) return true;
        if (DistancePointToSegment(b2, a1, a2) <= eps) return true;

        return false;
    }

    // Segmenti quasi paralleli e vicini entro la tolleranza direzionale: contatto valido, non collisione.
    private bool IsIndustrialNearParallelContact(Point a1, Point a2, Point b1, Point b2, double tol)
    {
        // Segments shorter than 1e-3 never count as near-parallel contact.
        double la = Dist(a1, a2);
        double lb = Dist(b1, b2);
        if (la < 1e-3 || lb < 1e-3) return false;

        var ax = a2.X - a1.X;
        var ay = a2.Y - a1.Y;
        var bx = b2.X - b1.X;
        var by = b2.Y - b1.Y;
        double cross = Math.Abs(ax * by - ay * bx) / Math.Max(1e-9, la * lb);

        // 0.015 ~= 0.86° di scostamento.
        if (cross > 0.015) return false;

        // The closest of the four endpoint-to-other-segment distances decides whether the two
        // lines are close enough to be a contact.
        double minDist = Math.Min(
            Math.Min(DistancePointToSegment(a1, b1, b2), DistancePointToSegment(a2, b1, b2)),
            Math.Min(DistancePointToSegment(b1, a1, a2), DistancePointToSegment(b2, a1, a2)));

        double tolParallel = GetDirectionalContactTolerance(tol);
        if (minDist > tolParallel) return false;

        // A true result makes SegmentsReallyCross return false, so close parallel edges of
        // adjacent pieces read as touching rather than colliding.
        return ParallelSegmentsReallyOverlap(a1, a2, b1, b2, tolParallel);
    }


    /// <summary>
    /// True only when p lies within eps of the segment and its projection parameter is strictly
    /// between 0.02 and 0.98. Example: a (0,0), b (100,0): p (1,0) gives t 0.01, false; p (50,0)
    /// gives true. Segments no longer than eps return false.
    /// </summary>
    private bool PointOnSegmentInterior(Point p, Point a, Point b, double eps)
    {
        if (DistancePointToSegment(p, a, b) > eps) return false;

        double len2 = Dist2(a, b);
        if (len2 <= eps * eps) return false;

        double t = ((p.X - a.X) * (b.X - a.X) + (p.Y - a.Y) * (b.Y - a.Y)) / len2;
        return t > 0.02 && t < 0.98;
    }

    /// <summary>
    /// Uses a fixed 0.0001 tolerance; endpoints shared exactly or falling in the first or last 2%
    /// of the other segment are not counted, because PointOnSegmentInterior excludes those ends.
    /// </summary>
    private bool BasicSegmentsIntersect(Point p1, Point p2, Point q1, Point q2)
    {
        double eps = 0.0001;
        if (!SegmentBoundsOverlap(p1, p2, q1, q2, eps)) return false;

        double o1 = Orientation(p1, p2, q1);
        double o2 = Orientation(p1, p2, q2);
        double o3 = Orientation(q1, q2, p1);
        double o4 = Orientation(q1, q2, p2);

        // Incrocio proprio, oppure un estremo che cade all'interno dell'altro segmento.
        if (((o1 > eps && o2 < -eps) || (o1 < -eps && o2 > eps)) &&
            ((o3 > eps && o4 < -eps) || (o3 < -eps && o4 > eps)))
            return true;
        if (Math.Abs(o1) <= eps && PointOnSegmentInterior(q1, p1, p2, eps)) return true;
        if (Math.Abs(o2) <= eps && PointOnSegmentInterior(q2, p1, p2, eps)) return true;
        if (Math.Abs(o3) <= eps && PointOnSegmentInterior(p1, q1, q2, eps)) return true;
        if (Math.Abs(o4) <= eps && PointOnSegmentInterior(p2, q1, q2, eps)) return true;

        return false;
    }

    /// <summary>
    /// Returns the first contour point that passes IsValidPoint, shifted into world coordinates, or
    /// null when none does.
    /// </summary>
    private Point? GetFirstValidWorldPoint(IsoPiece piece)
    {
        foreach (var p in piece.Contour)
        {
            if (!IsValidPoint(p)) continue;
            return new Point(p.X + piece.OffsetX, p.Y + piece.OffsetY);
        }

        return null;
    }

    /// <summary>
    /// Smallest distance from pt to any collision segment; double.MaxValue when the piece yields no
    /// segments.
    /// </summary>
    private double DistanceToPieceContour(IsoPiece piece, Point pt)
    {
        double best = double.MaxValue;
        foreach (var s in GetPieceSegments(piece))
            best = Math.Min(best, DistancePointToSegment(pt, s.A, s.B));
        return best;
    }

    /// <summary>
    /// Filters from coarse to fine: null, same-piece or same butterfly pair, empty bounds, padded
    /// world bounds, then padded per-segment boxes, before the strict interior crossing test. The
    /// first crossing found is logged and ends the search; the pair loop is quadratic in segment
    /// counts.
    /// </summary>
    private bool HasManualVisibleContourCrossing851(IsoPiece? a, IsoPiece? b)
    {
        if (a is null || b is null || ReferenceEquals(a, b)) return false;
        if (AreSameButterflyPair(a, b)) return false;

        var ba = ComputePieceBoundsWorld(a);
        var bb = ComputePieceBoundsWorld(b);
        if (ba.IsEmpty || bb.IsEmpty) return false;

        // tol is reused for the bounds padding, the segment box padding and the near-duplicate
        // threshold in GetRawVisibleContourSegments851.
        double tol = GetCollisionTolerance(0.05, 0.8);
        // epsCross is 5% of the segment tolerance clamped to [0.001, 0.01]; if that tolerance were
        // 0.28, 0.014 would clamp to 0.01.
        double epsCross = Math.Max(0.001, Math.Min(0.01, GetCollisionSegmentTolerance(0.28) * 0.05));

        // Rect is a struct, so ga and gb are copies and inflating them leaves ba and bb unchanged.
        var ga = ba; ga.Inflate(Math.Max(0.5, tol), Math.Max(0.5, tol));
        var gb = bb; gb.Inflate(Math.Max(0.5, tol), Math.Max(0.5, tol));
        if (!ga.IntersectsWith(gb)) return false;

        var sa = GetRawVisibleContourSegments851(a, tol);
        var sb = GetRawVisibleContourSegments851(b, tol);
        if (sa.Count == 0 || sb.Count == 0) return false;

        for (int i = 0; i < sa.Count; i++)
        {
            var segA = sa[i];
            // Each segment's box is padded by at least 0.25 so axis-aligned segments with zero
            // width or height can still intersect other boxes.
            var ra = new Rect(segA.A, segA.B);
            ra.Inflate(Math.Max(0.25, tol), Math.Max(0.25, tol));

            for (int k = 0; k < sb.Count; k++)
            {
                var segB = sb[k];
                var rb = new Rect(segB.A, segB.B);
                rb.Inflate(Math.Max(0.25, tol), Math.Max(0.25, tol));
                if (!ra.IntersectsWith(rb)) continue;

                if (StrictSegmentsInteriorCross(segA.A, segA.B, segB.A, segB.B, epsCross))
                {
                    CollisionDiagLog("MANUAL-VISIBLE-CONTOUR-CROSS-851", a, i, segA.A, segA.B, b, k, segB.A, segB.B, tol, epsCross);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Builds segments from visible contour blocks with near duplicates removed (threshold 2% of
    /// tol, at least 0.001). Edges of length 0.25 or less are dropped, and the closing edge is
    /// added only for blocks that look closed, so open polylines stay open.
    /// </summary>
    private List<Segment2D> GetRawVisibleContourSegments851(IsoPiece? piece, double tol)
    {
        var list = new List<Segment2D>();
        if (piece is null) return list;

        // Deliberatamente usa i contorni VISIBILI:
        // l'utente deve vedere una collisione dove il contorno passa sopra quello di un altro pezzo.
        foreach (var block in GetWorldContourBlocks(piece))
        {
            if (block == null || block.Count < 2) continue;
            var clean = RemoveNearDuplicatePoints(block, Math.Max(0.001, tol * 0.02));
            if (clean.Count < 2) continue;

            for (int i = 1; i < clean.Count; i++)
                if (Dist(clean[i - 1], clean[i]) > 0.25)
                    list.Add(new Segment2D { A = clean[i - 1], B = clean[i] });

            if (clean.Count >= 3 && IsLikelyClosedCollisionBlock(clean, tol))
            {
                var first = clean[0];
                var last = clean[clean.Count - 1];
                if (Dist(first, last) > 0.25)
                    list.Add(new Segment2D { A = last, B = first });
            }
        }

        return list;
    }

    /// <summary>
    /// Collision segments at the default tolerance bounds used across this class for piece-to-piece
    /// checks.
    /// </summary>
    private List<Segment2D> GetPieceSegments(IsoPiece? piece) =>
        GetContourBoundarySegmentsForCollision(piece, GetCollisionTolerance(0.05, 0.5));

    /// <summary>
    /// Every segment, including the closing edge, passes through AddCollisionSegment with the full
    /// block list, so an edge of one block is dropped when it lies deep inside any collision block.
    /// The closing edge needs a gap over 0.001 and a block that looks closed.
    /// </summary>
    private List<Segment2D> GetContourBoundarySegmentsForCollision(IsoPiece? piece, double collisionTol)
    {
        var list = new List<Segment2D>();
        if (piece is null) return list;

        // Per il rilevamento collisione non devono pesare i tagli ausiliari/interni.
        var materialBlocks = GetCollisionContourBlocks(piece, collisionTol);
        foreach (var block in materialBlocks)
        {
            if (block == null || block.Count < 2) continue;

            for (int i = 1; i < block.Count; i++)
                AddCollisionSegment(list, block[i - 1], block[i], materialBlocks, collisionTol);

            var first = block[0];
            var last = block[block.Count - 1];
            if (Dist(first, last) > 0.001 && IsLikelyClosedCollisionBlock(block, collisionTol))
                AddCollisionSegment(list, last, first, materialBlocks, collisionTol);
        }

        return list;
    }

    /// <summary>
    /// Uses only blocks with at least 3 points. All blocks that look closed are returned; if none
    /// does, only the block with the largest GetContourBlockArea is returned; with no blocks the
    /// result is an empty list.
    /// </summary>
    private List<List<Point>> GetCollisionContourBlocks(IsoPiece? piece, double tol)
    {
        var blocks = GetMaterialContourBlocks(piece)
            .Where(b => b != null && b.Count >= 3)
            .ToList();

        if (blocks.Count == 0) return new List<List<Point>>();

        // Il contorno chiuso resta il predefinito sicuro.
        // Se non ce n'e' nessuno, si usa il blocco con area maggiore.
        var closed = blocks.Where(b => IsLikelyClosedCollisionBlock(b, tol)).ToList();
        if (closed.Count > 0)
            return closed;

        var fallback = blocks
            .OrderByDescending(b => GetContourBlockArea(b))
            .FirstOrDefault();

        return fallback is null ? new List<List<Point>>() : new List<List<Point>> { fallback };
    }

    /// <summary>
    /// A block counts as closed when its area is at least 5, its bounds are at least 1 by 1, and
    /// the first-to-last gap is within maxGap.
    /// </summary>
    private bool IsLikelyClosedCollisionBlock(List<Point> block, double tol)
    {
        if (block == null || block.Count < 3) return false;

        double area = GetContourBlockArea(block);
        if (area < 5.0) return false;

        var bb = GetContourBlockBounds(block);
        if (bb.IsEmpty || bb.Width < 1.0 || bb.Height < 1.0) return false;

        double openGap = Dist(block[0], block[block.Count - 1]);
        double diag = Math.Sqrt(bb.Width * bb.Width + bb.Height * bb.Height);

        // Tolleranza ampia ma proporzionata alla diagonale del blocco.
        double maxGap = Math.Max(2.0, tol * 4.0);
        maxGap = Math.Min(25.0, Math.Max(maxGap, diag * 0.035));
        return openGap <= maxGap;
    }

    private void AddCollisionSegment(
        List<Segment2D> list,
        Point a,
        Point b,
        List<List<Point>> materialBlocks,
        double tol)
    {
        // Zero-length edges (0.001 or less) are discarded before the costlier interior test.
        if (Dist(a, b) <= 0.001) return;
        if (IsInternalAuxiliaryCollisionSegment(a, b, materialBlocks, tol)) return;
        list.Add(new Segment2D { A = a, B = b });
    }

    private bool IsInternalAuxiliaryCollisionSegment(
        Point a,
        Point b,
        List<List<Point>> materialBlocks,
        double tol)
    {
        // An edge is treated as internal when its midpoint lies inside some block and farther than
        // inset from that block's outline. Example: tol 0.5 gives inset 1.25; a cut through a
        // 100x100 block with midpoint (50,50) is 50 away and dropped, while a boundary edge's
        // midpoint is about 0 away and kept.
        if (materialBlocks == null || materialBlocks.Count == 0) return false;
        if (Dist(a, b) <= 0.001) return false;

        var mid = new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
        double inset = Math.Max(1.0, tol * 2.5);

        foreach (var block in materialBlocks)
        {
            if (block == null || block.Count < 3) continue;
            // The padded bounds check is a cheap filter run before the point-in-polygon test.
            var bb = GetContourBlockBounds(block);
            if (bb.IsEmpty) continue;
            bb.Inflate(inset, inset);
            if (!bb.Contains(mid)) continue;
            if (!IsPointInsidePolygon(mid, block)) continue;

            // Se il segmento è dentro il blocco e non è parte del contorno stesso,
            // in collision usiamo il contorno esterno. Così buchi interni/tagli ausiliari
            // non possono diventare collisioni fantasma tra pezzi adiacenti.
            if (DistancePointToContourBlock(mid, block) > inset)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Distance to the block treated as a loop: the closing edge is included only for 3 or more
    /// points; fewer than 2 points gives double.MaxValue.
    /// </summary>
    private double DistancePointToContourBlock(Point p, List<Point> block)
    {
        if (block == null || block.Count < 2) return double.MaxValue;

        double best = double.MaxValue;
        for (int i = 1; i < block.Count; i++)
            best = Math.Min(best, DistancePointToSegment(p, block[i - 1], block[i]));

        if (block.Count >= 3)
            best = Math.Min(best, DistancePointToSegment(p, block[block.Count - 1], block[0]));

        return best;
    }

    /// <summary>
    /// Squared distance, so length comparisons need no square root; callers compare it against
    /// eps*eps.
    /// </summary>
    private double Dist2(Point a, Point b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y; return dx * dx + dy * dy;
    }

    /// <summary>
    /// Bounds are valid while the cached CollisionRevision matches the piece's, so any change to
    /// Contour or offsets must change that revision or stale bounds are returned. The per-operation
    /// cache is used only when it is non-null, and hits from the persistent cache are copied into
    /// it.
    /// </summary>
    private Rect ComputePieceBoundsWorld(IsoPiece? p)
    {
        bool found = false;
        double minX = 0, minY = 0, maxX = 0, maxY = 0;
        if (p is null) return Rect.Empty;

        // La cache persistente e' legata al documento corrente: cambiando documento si svuota.
        if (_collisionBoundsPersistentDocument898 != (object?)_doc)
        {
            _collisionBoundsPersistentCache898.Clear();
            _collisionBoundsPersistentDocument898 = _doc;
        }

        if (_collisionBoundsOperationCache893 != null &&
            _collisionBoundsOperationCache893.TryGetValue(p, out var opCached) &&
            opCached.Item1 == p.CollisionRevision)
        {
            // Hit and miss counters are updated only while a performance diagnostic is active.
            if (_collisionPerformanceDiagnosticDepth897 > 0) _collisionBoundsCacheHits897++;
            return opCached.Item2;
        }

        if (_collisionBoundsPersistentCache898.TryGetValue(p, out var cached) &&
            cached.Item1 == p.CollisionRevision)
        {
            if (_collisionBoundsOperationCache893 != null)
                _collisionBoundsOperationCache893[p] = cached;
            if (_collisionPerformanceDiagnosticDepth897 > 0) _collisionBoundsCacheHits897++;
            return cached.Item2;
        }

        if (_collisionPerformanceDiagnosticDepth897 > 0) _collisionBoundsCacheMisses897++;

        foreach (var pt in p.Contour)
            IncludePointInCollisionBounds(p, pt, ref found, ref minX, ref minY, ref maxX, ref maxY);

        // Pieces with no valid points are cached as Rect.Empty too, so they are not rescanned
        // until their revision changes.
        if (!found)
        {
            var emptyEntry = (p.CollisionRevision, Rect.Empty);
            _collisionBoundsPersistentCache898[p] = emptyEntry;
            if (_collisionBoundsOperationCache893 != null)
                _collisionBoundsOperationCache893[p] = emptyEntry;
            return Rect.Empty;
        }

        var rect = new Rect(new Point(minX, minY), new Point(maxX, maxY));
        var newEntry = (p.CollisionRevision, rect);
        _collisionBoundsPersistentCache898[p] = newEntry;
        if (_collisionBoundsOperationCache893 != null)
            _collisionBoundsOperationCache893[p] = newEntry;
        return rect;
    }

    /// <summary>
    /// The first valid point seeds all four limits and sets found; later points only widen them.
    /// Invalid points are skipped.
    /// </summary>
    private void IncludePointInCollisionBounds(IsoPiece? piece, IsoPoint p, ref bool found, ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        if (piece is null || !IsValidPoint(p)) return;

        double x = p.X + piece.OffsetX;
        double y = p.Y + piece.OffsetY;
        if (!found) { minX = maxX = x; minY = maxY = y; found = true; return; }
        minX = Math.Min(minX, x); minY = Math.Min(minY, y);
        maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
    }

    /// <summary>
    /// Cross product of a→b and a→c: zero when collinear, its sign tells the side, and its
    /// magnitude equals |ab| times c's distance from the line. Example: a (0,0), b (10,0), c (0,3)
    /// gives 30.
    /// </summary>
    private double Orientation(Point a, Point b, Point c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    private void LogManualContactGap(IsoPiece selected, string actionLabel)
    {
        // A zero direction makes the directional gap return double.MaxValue, so this overload logs
        // only the nearest gap; an infinite limit means no distance cap.
        LogManualContactGap(selected, actionLabel, 0, 0, double.PositiveInfinity, false);
    }

    private void LogManualContactGap(IsoPiece selected, string actionLabel, double dirX, double dirY)
    {
        LogManualContactGap(selected, actionLabel, dirX, dirY, double.PositiveInfinity, false);
    }

    private void LogManualContactGap(IsoPiece selected, string actionLabel, double dirX, double dirY, double maxDirectionalDistanceMm)
    {
        LogManualContactGap(selected, actionLabel, dirX, dirY, maxDirectionalDistanceMm, false);
    }

    private void LogManualContactGap(
        IsoPiece selected,
        string actionLabel,
        double dirX,
        double dirY,
        double maxDirectionalDistanceMm,
        bool startedAlreadyProblem)
    {
        // Any exception during the gap measurement or log formatting is caught and discarded, so
        // the caller continues.
        try
        {
            if (_doc is null || selected is null) return;

            var gap = GetManualContactGapInfo(selected);
            var directional = GetManualDirectionalContactGapInfo(selected, dirX, dirY, maxDirectionalDistanceMm);

            // double.MaxValue or infinity means no target was found.
            bool hasNearestGap = !double.IsInfinity(gap.gap) && gap.gap != double.MaxValue;
            bool hasDirectionalGap = !double.IsInfinity(directional.gap) && directional.gap != double.MaxValue;

            string status;
            // Pre-existing problems take precedence over a current collision, which takes
            // precedence over contacts within 0.01 mm.
            if (startedAlreadyProblem && selected.HasCollision)
                status = hasDirectionalGap ? "PREEXISTING-COLLISION-DIR" : "PREEXISTING-COLLISION-OUT-OF-DIR";
            else if (startedAlreadyProblem)
                status = hasDirectionalGap ? "PREEXISTING-TOUCH-DIR" : "PREEXISTING-TOUCH-ONLY";
            else if (selected.HasCollision)
                status = hasDirectionalGap ? "COLLISION" : "COLLISION-OUT-OF-DIR";
            else if (hasDirectionalGap && Math.Abs(directional.gap) <= 0.01)
                status = "DIR-CONTACT";
            else if (hasNearestGap && Math.Abs(gap.gap) <= 0.01)
                status = hasDirectionalGap ? "OK" : "NEAREST-CONTACT-ONLY";
            else
                status = "OK";

            string nearestText = hasNearestGap
                ? $"nearest={gap.gap:0.###} mm | target={gap.target}"
                : "nearest=n/d | target=" + gap.target;

            string directionalText = hasDirectionalGap
                ? $"dir-gap={directional.gap:0.###} mm | dir-target={directional.target}"
                : "dir-gap=n/d | dir-target=" + directional.target;

            Log($"CONTACT-DIAG {selected.Name} {actionLabel}: {nearestText} | {directionalText} | status={status}");
        }
        catch { }
    }

    /// <summary>
    /// Returns the smallest distance along the dominant axis of (dirX, dirY), with ties going to
    /// horizontal, from any piece of the moving group to the placement area border or to another
    /// piece that overlaps it on the other axis. Example: dir (3,-1) is horizontal and rightward; a
    /// moving right edge at 100 and another piece's left edge at 112 give 12.
    /// </summary>
    private (double gap, string target) GetManualDirectionalContactGapInfo(
        IsoPiece selected,
        double dirX,
        double dirY,
        double maxDirectionalDistanceMm)
    {
        double best = double.MaxValue;
        string target = "none";
        if (_doc is null || selected is null) return (best, target);

        double len = Math.Sqrt(dirX * dirX + dirY * dirY);
        if (len < 0.0001) return (best, target);

        dirX /= len;
        dirY /= len;

        bool horizontal = Math.Abs(dirX) >= Math.Abs(dirY);
        double tol = GetCollisionTolerance(0.05, 0.5);
        double targetTol = Math.Max(1.0, tol * 2.0);
        // A finite, non-negative cap is widened by at least 0.5; NaN, infinite or negative caps
        // mean no limit.
        double limit = (!double.IsNaN(maxDirectionalDistanceMm) &&
                        !double.IsInfinity(maxDirectionalDistanceMm) &&
                        maxDirectionalDistanceMm >= 0)
            ? maxDirectionalDistanceMm + Math.Max(0.5, targetTol)
            : double.PositiveInfinity;

        var movingGroup = GetButterflyMoveGroup(selected)
            .Where(p => p is not null)
            .ToList();
        // Falls back to the selected piece alone when the butterfly group yields nothing.
        if (movingGroup.Count == 0) movingGroup.Add(selected);
        var movingSet = new HashSet<IsoPiece>(movingGroup);

        // 851: riusa il subset già calcolato dal mini-batch del movimento manuale.
        IEnumerable<IsoPiece> others = _manualMoveCandidateSet852 is null
            ? _doc.Pieces
            : _manualMoveCandidateSet852;

        var area = GetPlacementAreaRect();

        foreach (var cur in movingGroup)
        {
            // Bounding boxes only: the gap is between facing box edges, not exact contours.
            var r = ComputePieceBoundsWorld(cur);
            if (r.IsEmpty) continue;

            // Bordo area di piazzamento: distanza solo sulla direzione del movimento.
            if (!area.IsEmpty)
            {
                double borderDist;
                string borderLabel;

                if (horizontal)
                {
                    if (dirX >= 0)
                    {
                        borderDist = area.Right - r.Right;
                        borderLabel = "bordo-destro";
                    }
                    else
                    {
                        borderDist = r.Left - area.Left;
                        borderLabel = "bordo-sinistro";
                    }
                }
                else
                {
                    if (dirY >= 0)
                    {
                        borderDist = area.Bottom - r.Bottom;
                        borderLabel = "bordo-basso";
                    }
                    else
                    {
                        borderDist = r.Top - area.Top;
                        borderLabel = "bordo-alto";
                    }
                }

                // Border distances pass only the limit check, not the -targetTol check applied to
                // pieces.
                if (borderDist <= limit && borderDist < best)
                {
                    best = borderDist;
                    target = borderLabel;
                }
            }

            foreach (var other in others)
            {
                if (other is null || movingSet.Contains(other)) continue;
                if (AreSameButterflyPair(cur, other)) continue;

                var rr = ComputePieceBoundsWorld(other);
                if (rr.IsEmpty) continue;

                double distance;
                if (horizontal)
                {
                    // A piece counts as ahead only if its extent on the other axis overlaps the
                    // moving piece's, within targetTol.
                    bool overlapsOnOrthogonalAxis =
                        r.Bottom >= rr.Top - targetTol &&
                        rr.Bottom >= r.Top - targetTol;
                    if (!overlapsOnOrthogonalAxis) continue;

                    distance = dirX >= 0
                        ? rr.Left - r.Right
                        : r.Left - rr.Right;
                }
                else
                {
                    bool overlapsOnOrthogonalAxis =
                        r.Right >= rr.Left - targetTol &&
                        rr.Right >= r.Left - targetTol;
                    if (!overlapsOnOrthogonalAxis) continue;

                    distance = dirY >= 0
                        ? rr.Top - r.Bottom
                        : r.Top - rr.Bottom;
                }

                // Pieces overlapping by more than targetTol along the movement axis are skipped,
                // as are those beyond the limit.
                if (distance < -targetTol) continue;
                if (distance > limit) continue;

                if (distance < best)
                {
                    best = distance;
                    target = other.Name;
                }
            }
        }

        return (best, target);
    }
}
