/*
 * Builds approximate no-fit boundaries for a fixed and moving polygon pair, plus geometry and
 * bookkeeping helpers for the placement core. BuildEntry tries every sampled vertex-to-vertex
 * translation, keeps those that PolygonPairGeometry classifies as Touching, and wraps them in a
 * convex hull with its bounds. Cache keys pair piece names with normalized rotations, and
 * candidate offsets are snapped to a QuantizationMm grid so near-equal positions collapse. The
 * other helpers measure rotations, edges and polylines, key placements at 0.001 resolution, and
 * apply SWAP, MOVE and REVERSE mutations to a piece order.
 */
using System.Windows;
using System.Collections.Concurrent;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal static partial class NfpPlacementCoreV2
{
    /// <summary>
    /// Takes coordinates already in grid units, unlike AddCandidate, which divides by
    /// QuantizationMm first.
    /// </summary>
    static void AddQuantizedCandidate(HashSet<(long X, long Y)> set, long x, long y) => set.Add((x, y));
    /// <summary>
    /// Solves a1 + t·(a2−a1) = b1 + u·(b2−b1) with Cramer's rule, where den is the cross product of
    /// the two directions, so parallel or collinear segments return false. For example, (0,0)-(2,0)
    /// against (1,-1)-(1,1) gives den=4, t=u=0.5 and the point (1,0).
    /// </summary>
    static bool TrySegmentIntersection(Point a1, Point a2, Point b1, Point b2, out Point intersection)
    {
        intersection = default;
        double r1 = a2.X - a1.X, s1 = a2.Y - a1.Y;
        double r2 = b2.X - b1.X, s2 = b2.Y - b1.Y;
        double den = r1 * s2 - s1 * r2;
        if (Math.Abs(den) < 1e-9) return false;
        double startDeltaX = b1.X - a1.X;
        double startDeltaY = b1.Y - a1.Y;
        double outsideDistance = (startDeltaX * s2 - startDeltaY * r2) / den;
        double movingOutsideDistance = (startDeltaX * s1 - startDeltaY * r1) / den;
        const double tolerance = 1e-7;
        // Both parameters must fall in [0,1], widened by 1e-7, so a hit exactly at an endpoint
        // still counts.
        if (outsideDistance < -tolerance || outsideDistance > 1.0 + tolerance ||
            movingOutsideDistance < -tolerance || movingOutsideDistance > 1.0 + tolerance) return false;
        intersection = new Point(a1.X + outsideDistance * r1, a1.Y + outsideDistance * s1);
        return double.IsFinite(intersection.X) && double.IsFinite(intersection.Y);
    }
    /// <summary>
    /// Null names become empty, and rotations are normalized, so 360 and 0, or -90 and 270, share a
    /// key.
    /// </summary>
    static NfpCoreV2CacheKey CreateKey(PreparedPolygon fixedVariant, PreparedPolygon movingVariant) => new NfpCoreV2CacheKey(
        fixedVariant.Piece.Name ?? string.Empty,
        NormalizeRotation(fixedVariant.RotationDeg),
        movingVariant.Piece.Name ?? string.Empty,
        NormalizeRotation(movingVariant.RotationDeg));
    /// <summary>
    /// Caps both outer contours at MaximumSamplesPerContour before the pairwise search, which is
    /// quadratic in the sample counts.
    /// </summary>
    static NfpCoreV2CacheEntry BuildEntry(
        PreparedPolygon fixedVariant,
        PreparedPolygon movingVariant,
        NfpCoreV2CacheKey key,
        Func<bool> shouldStop) => BuildEntry(
            fixedVariant,
            movingVariant,
            Sample(fixedVariant.OuterContour, MaximumSamplesPerContour),
            Sample(movingVariant.OuterContour, MaximumSamplesPerContour),
            key,
            shouldStop);
    static NfpCoreV2CacheEntry BuildEntry(
        PreparedPolygon fixedVariant,
        PreparedPolygon movingVariant,
        IReadOnlyList<Point> fixedSamples,
        IReadOnlyList<Point> movingSamples,
        NfpCoreV2CacheKey key,
        Func<bool> shouldStop)
    {
        // Each translation moves one moving vertex onto one fixed vertex. When shouldStop fires,
        // the entry is built from the contacts found so far.
        var contacts = new List<Point>();
        var seen = new HashSet<(long X, long Y)>();
        foreach (var fixedPoint in fixedSamples)
        foreach (var movingPoint in movingSamples)
        {
            if (shouldStop()) break;
            double dx = fixedPoint.X - movingPoint.X;
            double dy = fixedPoint.Y - movingPoint.Y;
            var qk = Quantized(dx, dy);
            // Translations that fall in the same grid cell are classified only once.
            if (!seen.Add(qk)) continue;
            var translated = PolygonPreprocessor.Translate(movingVariant.OuterContour, dx, dy);
            if (PolygonPairGeometry.Classify(fixedVariant.OuterContour, translated) != PolygonPairRelation.Touching) continue;
            // The contact is stored at the grid-snapped position, not at the exact dx, dy.
            contacts.Add(new Point(qk.X * QuantizationMm, qk.Y * QuantizationMm));
        }
        var hull = ConvexHull(contacts);
        var bounds = Bounds(hull);
        // A hull with fewer than three points encloses no area, so the entry is not simple.
        bool simple = hull.Count >= 3;
        return new NfpCoreV2CacheEntry
        {
            Key = key,
            Boundary = hull,
            Bounds = bounds,
            ContactSamples = contacts.Count,
            IsSimple = simple
        };
    }
    static List<Point> Sample(IReadOnlyList<Point> contour, int maximum)
    {
        // Returns a copy even when no sampling is needed.
        if (contour.Count <= maximum) return contour.ToList();
        var result = new List<Point>(maximum);
        for (int i = 0; i < maximum; i++)
        {
            // Picks evenly spaced indices floor(i·n/max). For n=10 and max=4 that gives 0, 2, 5
            // and 7.
            int source = (int)Math.Floor(i * contour.Count / (double)maximum);
            result.Add(contour[Math.Min(source, contour.Count - 1)]);
        }
        return result;
    }
    static List<Point> ConvexHull(IEnumerable<Point> points)
    {
        // Points equal to six decimals are merged first, then sorted by X and then Y, as the
        // monotone-chain hull requires.
        var list = points.DistinctBy(p => (Math.Round(p.X, 6), Math.Round(p.Y, 6))).OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        double Cross(Point o, Point h, Point i) => (h.X - o.X) * (i.Y - o.Y) - (h.Y - o.Y) * (i.X - o.X);
        // Zero, one or two points are returned as they are, in sorted order.
        if (list.Count <= 2) return list;
        var lower = new List<Point>();
        foreach (var point in list)
        {
            while (lower.Count >= 2 && Cross(lower[^2], lower[^1], point) <= 0) lower.RemoveAt(lower.Count - 1);
            lower.Add(point);
        }
        var upper = new List<Point>();
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var point = list[i];
            while (upper.Count >= 2 && Cross(upper[^2], upper[^1], point) <= 0) upper.RemoveAt(upper.Count - 1);
            upper.Add(point);
        }
        // The last point of each chain is the first point of the other, so one copy is dropped
        // from each before joining.
        lower.RemoveAt(lower.Count - 1);
        upper.RemoveAt(upper.Count - 1);
        lower.AddRange(upper);
        return lower;
    }
    static Rect Bounds(IReadOnlyList<Point> points)
    {
        // An empty point list gives Rect.Empty rather than a zero-size rectangle at the origin.
        if (points.Count == 0) return Rect.Empty;
        double left = points.Min(p => p.X), top = points.Min(p => p.Y);
        double right = points.Max(p => p.X), bottom = points.Max(p => p.Y);
        return new Rect(left, top, right - left, bottom - top);
    }
    static void AddCandidate(HashSet<(long X, long Y)> target, double x, double y)
        => target.Add(((long)Math.Round(x / QuantizationMm), (long)Math.Round(y / QuantizationMm)));
    static (long X, long Y) Quantized(double x, double y) => ((long)Math.Round(x / QuantizationMm), (long)Math.Round(y / QuantizationMm));
    /// <summary>
    /// The edges count as inside, with 1e-6 of slack.
    /// </summary>
    static bool Contains(Rect rect, Point p) => p.X >= rect.Left - 1e-6 && p.X <= rect.Right + 1e-6 && p.Y >= rect.Top - 1e-6 && p.Y <= rect.Bottom + 1e-6;
    static double NormalizeRotation(double value)
    {
        // The C# % operator keeps the sign, so -90 becomes -90 here and 270 after the correction.
        var normalized = value % 360.0;
        if (normalized < 0) normalized += 360.0;
        // Values within 1e-6 of 360, such as 359.9999999, snap to 0.
        return Math.Abs(normalized - 360.0) < 1e-6 ? 0.0 : normalized;
    }
    internal static int TrailingNumber(IsoPiece piece)
    {
        // Parses the last run of digits anywhere in the name, so "P12a" gives 12. A minus sign is
        // not included.
        var name = piece?.Name ?? string.Empty;
        int lastDigit = name.Length - 1;
        while (lastDigit >= 0 && !char.IsDigit(name[lastDigit])) lastDigit--;
        if (lastDigit < 0) return int.MinValue;
        int first = lastDigit;
        while (first >= 0 && char.IsDigit(name[first])) first--;
        // A name with no digits, or digits too long for an int, gives int.MinValue.
        return int.TryParse(name.Substring(first + 1, lastDigit - first), out int value) ? value : int.MinValue;
    }

    internal static string PieceName(IsoPiece piece) => piece?.Name ?? string.Empty;

    internal static double RotationDistance(double a, double b)
    {
        // Returns the shorter way around the circle. For 350 and 10, the difference is 340, so the
        // result is 20.
        double difference = Math.Abs((a - b) % 360.0);
        return difference > 180.0 ? 360.0 - difference : difference;
    }

    internal static IReadOnlyList<Point> Downsample(IReadOnlyList<Point> points, int maximum)
    {
        // Returns the same instance when short enough, whereas Sample always copies.
        if (points.Count <= maximum) return points;
        var result = new List<Point>(maximum);
        double stride = points.Count / (double)maximum;
        for (int i = 0; i < maximum; i++)
        {
            int index = Math.Min(points.Count - 1, (int)Math.Floor(i * stride));
            result.Add(points[index]);
        }
        return result;
    }

    /// <summary>
    /// Copies only these four fields.
    /// </summary>
    internal static ExperimentalKernelPlacement ClonePlacement(ExperimentalKernelPlacement p) =>
        new()
        {
            Piece = p.Piece,
            OffsetX = p.OffsetX,
            OffsetY = p.OffsetY,
            RotationDeg = p.RotationDeg
        };

    internal static (long x, long y, long r) PlacementKey(ExperimentalKernelPlacement placement)
    {
        // Works in thousandths, so offsets closer than about 0.0005 give equal keys, and 0°
        // matches 360°.
        return ((long)Math.Round(placement.OffsetX * 1000), (long)Math.Round(placement.OffsetY * 1000),
            (long)Math.Round(NormalizeRotation(placement.RotationDeg) * 1000));
    }

    internal static double PolylineLength(IReadOnlyList<Point> points)
    {
        // This is an open path: no closing edge from the last point back to the first is added.
        if (points == null || points.Count < 2) return 0;
        double total = 0;
        for (int i = 1; i < points.Count; i++)
        {
            double dx = points[i].X - points[i - 1].X;
            double dy = points[i].Y - points[i - 1].Y;
            total += Math.Sqrt(dx * dx + dy * dy);
        }
        return total;
    }

    internal static void ApplyMutation(List<int> order, string mutation)
    {
        // Expects "KIND:a:b". Anything malformed, or an unknown kind, leaves the order unchanged.
        if (order.Count < 2 || string.IsNullOrWhiteSpace(mutation)) return;
        string[] parts = mutation.Split(':');
        if (parts.Length != 3) return;
        if (!int.TryParse(parts[1], out int a) || !int.TryParse(parts[2], out int b)) return;
        // Out-of-range indices are clamped to the ends rather than rejected.
        a = Math.Clamp(a, 0, order.Count - 1);
        b = Math.Clamp(b, 0, order.Count - 1);
        if (a == b) return;
        switch (parts[0])
        {
            case "SWAP":
                (order[a], order[b]) = (order[b], order[a]);
                break;
            case "MOVE":
                // Removal shortens the list before insertion. For [A,B,C,D], "MOVE:0:3" gives
                // [B,C,D,A].
                int item = order[a]; order.RemoveAt(a); if (b > order.Count) b = order.Count; order.Insert(b, item);
                break;
            case "REVERSE":
                // Both ends are inclusive and may come in either order, so "REVERSE:3:1" reverses
                // indices 1 through 3.
                int start = Math.Min(a, b), count = Math.Abs(a - b) + 1; order.Reverse(start, count);
                break;
        }
    }

    internal static Point ClosestPointOnSegment(Point p, Point a, Point b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double lengthSquared = dx * dx + dy * dy;
        // A zero-length segment has no direction, so its start point is returned.
        if (lengthSquared <= 1e-12) return a;
        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared;
        // Clamping t keeps the result on the segment rather than on its infinite line.
        t = Math.Clamp(t, 0.0, 1.0);
        return new Point(a.X + t * dx, a.Y + t * dy);
    }

    internal static List<(Point A, Point B, double Length)> LongestEdges(IReadOnlyList<Point> contour, int maximum)
    {
        var edges = new List<(Point A, Point B, double Length)>();
        if (contour == null || contour.Count < 2) return edges;
        // Only consecutive pairs are used, with no closing edge. Edges of 0.001 or shorter are
        // skipped.
        for (int i = 0, end = contour.Count - 1; i < end; i++)
        {
            Point a = contour[i];
            Point b = contour[i + 1];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length > 0.001) edges.Add((a, b, length));
        }
        // At least two edges are kept even when maximum is smaller.
        return edges.OrderByDescending(e => e.Length).Take(Math.Max(2, maximum)).ToList();
    }

    internal static (long X, long Y, long R) BoundsKey(ExperimentalKernelPlacement placement, Rect bounds)
    {
        // Keys on the bounding box's top-left corner instead of the placement offsets, so
        // different offsets that give the same box position collide.
        return ((long)Math.Round(bounds.Left * 1000),
            (long)Math.Round(bounds.Top * 1000),
            (long)Math.Round(NormalizeRotation(placement.RotationDeg) * 1000));
    }
}
