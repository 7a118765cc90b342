/*
 * Decides whether two point loops are Separated, Touching or Overlapping, and measures the
 * smallest gap between their edges. Classify and ClassifyKernelGeometry follow the same order.
 * First a bounding-box reject, then a scan of every edge pair, where a proper crossing returns
 * Overlapping at once and a gap within TouchTolerance only marks contact. Interior tests run only
 * after that scan finds no crossing. Crossing and point-in-polygon tests come from
 * PolygonPreprocessor, while distances are computed here.
 */
using System.Windows;

namespace PriveVia.Services.PolygonNesting;

// ─── v5.0.0: Stage 3 — geometria esatta poligono/poligono sul collision
//     polygon ───────────────────────────────────────────────────────────
// Un bordo condiviso/adiacente è trattato come contatto permesso, un
// incrocio proprio di bordi o un vertice strettamente interno come overlap.
// Tolleranza di contatto 0.001 mm.

internal static class PolygonPairGeometry
{
    /// <summary>
    /// Serves both as the contact threshold and as the offset of the probe points in
    /// HasSharedInterior.
    /// </summary>
    private const double TouchTolerance = 0.001;

    /// <summary>Classificazione geometrica esatta fra due loop chiusi.</summary>
    public static PolygonPairRelation Classify(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        var boundsA = PolygonPreprocessor.ComputeBounds(a);
        var boundsB = PolygonPreprocessor.ComputeBounds(b);
        // Shapes whose boxes are disjoint return Separated here, even when their gap is under
        // TouchTolerance.
        if (!boundsA.IntersectsWith(boundsB))
        {
            return PolygonPairRelation.Separated;
        }

        var hasBoundaryContact = false;
        // Edges join consecutive entries only, so the closing edge is tested only if the last
        // point repeats the first.
        for (var i = 0; i + 1 < a.Count; i++)
        {
            for (var j = 0; j + 1 < b.Count; j++)
            {
                var p = a[i];
                var p2 = a[i + 1];
                var q = b[j];
                var q2 = b[j + 1];
                if (PolygonPreprocessor.SegmentsProperlyIntersect(p, p2, q, q2))
                {
                    return PolygonPairRelation.Overlapping;
                }
                // Contact only sets a flag because a later edge pair may still cross. The guard
                // skips the distance work once contact is known.
                if (!hasBoundaryContact && SegmentDistance(p, p2, q, q2) <= TouchTolerance)
                {
                    hasBoundaryContact = true;
                }
            }
        }

        // Un vertice strettamente interno all'altra forma è overlap, anche
        // senza incrocio di bordi.
        if (HasStrictInteriorVertex(a, b) || HasStrictInteriorVertex(b, a) || HasSharedInterior(a, b) || HasSharedInterior(b, a))
        {
            return PolygonPairRelation.Overlapping;
        }

        // Touching means edges came within tolerance, no edges crossed, and no interior was
        // shared.
        return hasBoundaryContact ? PolygonPairRelation.Touching : PolygonPairRelation.Separated;
    }

    /// <summary>
    /// Vero se un punto accanto a un bordo di <paramref name="source"/> cade
    /// strettamente all'interno di entrambe le forme.
    /// </summary>
    private static bool HasSharedInterior(IReadOnlyList<Point> source, IReadOnlyList<Point> target)
    {
        // Catches overlap that vertex tests miss, such as two identical squares whose vertices all
        // lie on each other's boundary. For edge (0,0)→(10,0) the probes are (5,0.001) and
        // (5,-0.001), one on each side of the midpoint along the normal. Testing against source as
        // well rejects the probe that falls outside its own shape.
        for (var i = 0; i + 1 < source.Count; i++)
        {
            var vx = source[i + 1].X - source[i].X;
            var vy = source[i + 1].Y - source[i].Y;
            var len = Math.Sqrt(vx * vx + vy * vy);
            // Zero-length edges would divide by zero when normalising the normal.
            if (len <= 1e-9)
            {
                continue;
            }
            var mx = (source[i].X + source[i + 1].X) / 2;
            var my = (source[i].Y + source[i + 1].Y) / 2;
            foreach (var s in new[] { 1d, -1d })
            {
                var pt = new Point(mx - s * TouchTolerance * vy / len, my + s * TouchTolerance * vx / len);
                if (PolygonPreprocessor.PointInPolygon(pt, source, includeBoundary: false)
                    && PolygonPreprocessor.PointInPolygon(pt, target, includeBoundary: false))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Classifica a partire da percorsi e materiali grezzi: incroci e
    /// contatti fra i percorsi, overlap per vertici strettamente interni
    /// fra i materiali.
    /// </summary>
    public static PolygonPairRelation ClassifyKernelGeometry(
        IReadOnlyList<IReadOnlyList<Point>> pathsA, IReadOnlyList<IReadOnlyList<Point>> pathsB,
        IReadOnlyList<IReadOnlyList<Point>> materialA, IReadOnlyList<IReadOnlyList<Point>> materialB)
    {
        // Crossings and contacts are tested only between paths, and interior overlap only between
        // materials. Paths with fewer than two points have no edges and are skipped.
        var hasBoundaryContact = false;
        foreach (var a in pathsA)
        {
            if (a.Count < 2)
            {
                continue;
            }
            foreach (var b in pathsB)
            {
                if (b.Count < 2)
                {
                    continue;
                }
                var boundsA = PolygonPreprocessor.ComputeBounds(a);
                var boundsB = PolygonPreprocessor.ComputeBounds(b);
                // Unlike Classify, a disjoint box skips only this path pair, not the whole
                // classification.
                if (!boundsA.IntersectsWith(boundsB))
                {
                    continue;
                }
                for (var i = 0; i + 1 < a.Count; i++)
                {
                    for (var j = 0; j + 1 < b.Count; j++)
                    {
                        var p = a[i];
                        var p2 = a[i + 1];
                        var q = b[j];
                        var q2 = b[j + 1];
                        if (PolygonPreprocessor.SegmentsProperlyIntersect(p, p2, q, q2))
                        {
                            return PolygonPairRelation.Overlapping;
                        }
                        if (!hasBoundaryContact && SegmentDistance(p, p2, q, q2) <= TouchTolerance)
                        {
                            hasBoundaryContact = true;
                        }
                    }
                }
            }
        }

        // Material pairs have no bounding-box filter, so every pair gets the full vertex and probe
        // tests.
        foreach (var ma in materialA)
        {
            foreach (var mb in materialB)
            {
                if (HasStrictInteriorVertex(ma, mb) || HasStrictInteriorVertex(mb, ma) || HasSharedInterior(ma, mb) || HasSharedInterior(mb, ma))
                {
                    return PolygonPairRelation.Overlapping;
                }
            }
        }

        return hasBoundaryContact ? PolygonPairRelation.Touching : PolygonPairRelation.Separated;
    }

    /// <summary>
    /// Distanza minima fra i due segmenti di bordo piu' ravvicinati (0 se si
    /// incrociano/si toccano).
    /// </summary>
    public static double MinimumBoundaryDistance(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        // Any gap at or under TouchTolerance ends the scan and reports 0. If either list has fewer
        // than two points, no pair is measured and the result is 0.
        var best = double.PositiveInfinity;
        for (var i = 0; i + 1 < a.Count; i++)
        {
            for (var j = 0; j + 1 < b.Count; j++)
            {
                var d = SegmentDistance(a[i], a[i + 1], b[j], b[j + 1]);
                if (d < best)
                {
                    best = d;
                }
                if (best <= TouchTolerance)
                {
                    return 0;
                }
            }
        }
        return double.IsPositiveInfinity(best) ? 0 : best;
    }

    /// <summary>
    /// Vero se un vertice di <paramref name="source"/> cade strettamente
    /// all'interno di <paramref name="target"/> (non sul suo bordo).
    /// </summary>
    private static bool HasStrictInteriorVertex(
        IReadOnlyList<Point> source, IReadOnlyList<Point> target)
    {
        // The last point is not tested, which fits a loop whose last point repeats the first.
        for (var i = 0; i + 1 < source.Count; i++)
        {
            if (PolygonPreprocessor.PointInPolygon(source[i], target, includeBoundary: false))
            {
                return true;
            }
        }
        return false;
    }

    private static double SegmentDistance(Point a, Point b, Point c, Point d)
    {
        // Two non-crossing segments are always closest at an endpoint of one of them, so the four
        // endpoint-to-segment distances suffice.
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
        // A degenerate segment is treated as the single point a.
        if (lenSq <= 1e-18)
        {
            return Math.Sqrt(wx * wx + wy * wy);
        }
        // Clamping t keeps the foot on the segment. For a=(0,0), b=(10,0), p=(12,3), the raw t is
        // 120/100=1.2, which clamps to 1. The foot is then (10,0), giving a distance of √13≈3.606.
        var t = Math.Max(0d, Math.Min(1d, (wx * vx + wy * vy) / lenSq));
        var dx = p.X - (a.X + t * vx);
        var dy = p.Y - (a.Y + t * vy);
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
