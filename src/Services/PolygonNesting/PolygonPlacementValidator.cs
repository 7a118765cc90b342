/*
 * Checks a finished nesting layout without changing it, producing a PolygonValidationSummary. Each
 * piece's unrotated valid variant is shifted by the piece's offset, and its overall bounding box
 * is tested against the material area. Every pair of placed pieces is then compared: first by
 * bounding boxes for the gap and a quick overlap reject, then by exact segment and vertex tests on
 * the collision contours. The caller's shouldStop callback is polled once per pair, so a long run
 * can end early with a partial summary.
 */
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

// ─── v5.0.0: Stage 3 — validazione esatta del layout finale ─────────────
// Verifica geometrica indipendente del layout (contenimento nell'area
// materiale + broad-phase AABB + incroci di bordo e contenimento fra pezzi).
// Non ritenta né modifica alcun piazzamento: produce solo il riepilogo.

internal static class PolygonPlacementValidator
{
    /// <summary>
    /// Distance in mm at or below which two boundaries count as touching; a boundary excursion
    /// above this but within BoundaryTolerance counts as near the edge.
    /// </summary>
    private const double TouchTolerance = 0.001;

    /// <summary>Tolleranza di uscita dall'area materiale (mm).</summary>
    private const double BoundaryTolerance = 0.25;

    public static PolygonValidationSummary ValidateCurrentLayout(
        IReadOnlyList<IsoPiece> pieces,
        IReadOnlyList<PreparedPolygon> variants,
        double materialWidth,
        double materialHeight,
        Func<bool> shouldStop)
    {
        var summary = new PolygonValidationSummary
        {
            PieceCount = pieces.Count,
            BoundaryToleranceMm = BoundaryTolerance,
        };
        // Only valid variants with a rotation of effectively zero are used, one per piece (the
        // first one found), because the placed offsets are applied to that shape.
        var variantByPiece = variants
            .Where(v => v.IsValid && Math.Abs(v.RotationDeg) < 0.000001)
            .GroupBy(v => v.Piece)
            .ToDictionary(g => g.Key, g => g.First());

        var items = new List<(IsoPiece Piece, List<IReadOnlyList<Point>> Contours, Rect Bounds)>();
        foreach (var piece in pieces)
        {
            // A piece with no such variant is left out of both the boundary check and every pair
            // check.
            if (!variantByPiece.TryGetValue(piece, out var variant))
            {
                continue;
            }
            var contours = variant.CollisionContours
                .Select(c => PolygonPreprocessor.Translate(c, piece.OffsetX, piece.OffsetY))
                .ToList<IReadOnlyList<Point>>();
            var bounds = ComputeUnionBounds(contours);
            items.Add((piece, contours, bounds));
            // The piece is still kept in the item list, so it takes part in the pair loop even
            // when its bounds are empty.
            if (bounds.IsEmpty)
            {
                continue;
            }
            // ── Contenimento nell'area materiale (vettoriale esatto) ───
            var overLeft = Math.Max(0, -bounds.Left);
            var overTop = Math.Max(0, -bounds.Top);
            // A width or height of zero or less turns off the check against that far edge, while
            // the left and top edges are always checked against 0.
            var overRight = materialWidth > 0 ? Math.Max(0, bounds.Right - materialWidth) : 0;
            var overBottom = materialHeight > 0 ? Math.Max(0, bounds.Bottom - materialHeight) : 0;
            var maxOver = Math.Max(Math.Max(overLeft, overTop), Math.Max(overRight, overBottom));
            summary.MaximumBoundaryExcursionMm = Math.Max(summary.MaximumBoundaryExcursionMm, maxOver);
            // For example, a left edge at -0.3 gives an excursion of 0.3, which is above 0.25 and
            // counts as outside; a left edge at -0.1 only counts as near the boundary.
            if (maxOver > BoundaryTolerance)
            {
                summary.OutsidePieces++;
                // The Problems list is shared by boundary and pair reports and is capped at 20
                // entries, while the counters keep rising past that.
                if (summary.Problems.Count < 20)
                {
                    summary.Problems.Add(
                        $"{piece.Name}: fuori area di {maxOver:0.###} mm " +
                        $"({bounds.Left:0.###},{bounds.Top:0.###})-({bounds.Right:0.###},{bounds.Bottom:0.###})");
                }
            }
            else if (maxOver > TouchTolerance)
            {
                summary.NearBoundaryPieces++;
            }
        }

        for (var i = 0; i < items.Count; i++)
        {
            for (var j = i + 1; j < items.Count; j++)
            {
                // Stopping returns at once with TimedOut set, so the counts only cover the pairs
                // seen so far and the infinity reset below is not reached.
                if (shouldStop())
                {
                    summary.TimedOut = true;
                    return summary;
                }
                summary.PairCount++;
                var left = items[i];
                var right = items[j];
                var gap = BoundsGap(left.Bounds, right.Bounds);
                if (gap < summary.MinimumGapMm)
                {
                    summary.MinimumGapMm = gap;
                    summary.MinimumGapPair = left.Piece.Name + "<->" + right.Piece.Name;
                }
                // The gap is recorded before this check, so pairs that are far apart still set the
                // minimum gap.
                if (!left.Bounds.IntersectsWith(right.Bounds))
                {
                    continue;
                }
                summary.BroadPhasePairs++;
                var crossing = left.Contours.Any(ma => right.Contours.Any(mb => HasProperCrossing(ma, mb)));
                var leftInside = left.Contours.Any(ma => right.Contours.Any(mb => HasStrictInteriorVertex(ma, mb)));
                var rightInside = right.Contours.Any(mb => left.Contours.Any(ma => HasStrictInteriorVertex(mb, ma)));
                var touch = left.Contours.Any(ma => right.Contours.Any(mb => HasBoundaryTouch(ma, mb)));
                if (crossing)
                {
                    summary.ProperCrossingPairs++;
                }
                if (leftInside || rightInside)
                {
                    summary.ContainmentPairs++;
                }
                // A touch is counted only for pairs that neither cross nor contain each other, so
                // each touching pair lands in exactly one bucket.
                if (touch && !crossing && !leftInside && !rightInside)
                {
                    summary.TouchingPairs++;
                }
                if (crossing || leftInside || rightInside)
                {
                    summary.InvalidPairs++;
                    if (summary.Problems.Count < 20)
                    {
                        // Crossing takes precedence in the label; otherwise "A dentro B" means a
                        // vertex of the left piece lies strictly inside the right piece.
                        var kindSummary = crossing
                            ? "crossing"
                            : leftInside && rightInside
                                ? "overlap/containment"
                                : leftInside ? "A dentro B" : "B dentro A";
                        summary.Problems.Add($"{left.Piece.Name}<->{right.Piece.Name}: {kindSummary}");
                    }
                }
            }
        }
        // Still positive infinity means no pair was compared, for example with fewer than two
        // items, so the gap is reported as 0.
        if (double.IsPositiveInfinity(summary.MinimumGapMm))
        {
            summary.MinimumGapMm = 0;
        }
        return summary;
    }

    private static bool HasProperCrossing(
        IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        // Each pair of consecutive vertices forms one segment, and every segment of a is tested
        // against every segment of b.
        for (var i = 0; i + 1 < a.Count; i++)
        {
            for (var j = 0; j + 1 < b.Count; j++)
            {
                if (PolygonPreprocessor.SegmentsProperlyIntersect(
                    a[i], a[i + 1], b[j], b[j + 1]))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Vero se un vertice di <paramref name="source"/> cade strettamente
    /// all'interno di <paramref name="target"/> (non sul suo bordo).
    /// </summary>
    private static bool HasStrictInteriorVertex(
        IReadOnlyList<Point> source, IReadOnlyList<Point> target)
    {
        // Every vertex except the last is tested, with points on the target's boundary not
        // counting as inside.
        for (var i = 0; i + 1 < source.Count; i++)
        {
            if (PolygonPreprocessor.PointInPolygon(source[i], target, includeBoundary: false))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Vero se due segmenti di bordo dei due loop distano al più
    /// la tolleranza di contatto.</summary>
    private static bool HasBoundaryTouch(
        IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        for (var i = 0; i + 1 < a.Count; i++)
        {
            for (var j = 0; j + 1 < b.Count; j++)
            {
                if (SegmentDistance(a[i], a[i + 1], b[j], b[j + 1]) <= TouchTolerance)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// v5.7.0 (G1): distanza minima fra bounding box (0 se si intersecano).
    /// </summary>
    private static double BoundsGap(Rect a, Rect b)
    {
        // Negative separations mean overlap on that axis and are clamped to 0. For example, with
        // a.Right=10, b.Left=13, a.Bottom=4 and b.Top=8, dx=3 and dy=4, which gives a gap of 5.
        var dx = Math.Max(0, Math.Max(a.Left - b.Right, b.Left - a.Right));
        var dy = Math.Max(0, Math.Max(a.Top - b.Bottom, b.Top - a.Bottom));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static double SegmentDistance(Point a, Point b, Point c, Point d)
    {
        // Segments that properly intersect have distance 0. Otherwise the shortest distance
        // between two segments in the plane is reached at an endpoint, so the four
        // endpoint-to-segment distances are enough.
        if (PolygonPreprocessor.SegmentsProperlyIntersect(a, b, c, d))
        {
            return 0;
        }
        return Math.Min(
            Math.Min(PointSegmentDistance(a, c, d), PointSegmentDistance(b, c, d)),
            Math.Min(PointSegmentDistance(c, a, b), PointSegmentDistance(d, a, b)));
    }

    private static double PointSegmentDistance(Point p, Point a, Point b)
    {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var wx = p.X - a.X;
        var wy = p.Y - a.Y;
        var lenSq = vx * vx + vy * vy;
        // A segment of near-zero length is treated as a point to avoid dividing by almost zero.
        if (lenSq <= 1e-18)
        {
            return Math.Sqrt(wx * wx + wy * wy);
        }
        // The projection parameter is clamped to [0,1], so the nearest point stays on the segment.
        // For example, p=(2,3) on a=(0,0), b=(4,0) gives t=0.5 and a distance of 3.
        var t = Math.Max(0d, Math.Min(1d, (wx * vx + wy * vy) / lenSq));
        var dx = p.X - (a.X + t * vx);
        var dy = p.Y - (a.Y + t * vy);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static Rect ComputeUnionBounds(IReadOnlyList<IReadOnlyList<Point>> contours)
    {
        var maxX = 0d;
        var minX = 0d;
        var minY = 0d;
        var maxY = 0d;
        var any = false;
        foreach (var contour in contours)
        {
            foreach (var point in contour)
            {
                // The first point seeds all four extremes, so the zero starting values never leak
                // into the box; for example, points (5,3) and (8,1) give Rect(5,1,3,2).
                if (!any)
                {
                    minX = maxX = point.X;
                    minY = maxY = point.Y;
                    any = true;
                }
                else
                {
                    minX = Math.Min(minX, point.X);
                    minY = Math.Min(minY, point.Y);
                    maxX = Math.Max(maxX, point.X);
                    maxY = Math.Max(maxY, point.Y);
                }
            }
        }
        return any ? new Rect(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY)) : Rect.Empty;
    }
}
