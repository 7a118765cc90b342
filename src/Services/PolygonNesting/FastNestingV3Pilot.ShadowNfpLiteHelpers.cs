/*
 * Helpers for a beam search that packs rotated pieces into a strip of fixed height, where each
 * layout is scored by how far right its pieces reach. BuildGroups turns prepared polygons into
 * per-piece variant lists with local bounds. For one variant, BuildShadowBackboneProbe tries
 * grid-like x/y spots, scores each legal one through CreateShadowProbe and keeps the winner by
 * IsShadowProbeBetter. CreateShadowBeamChild then extends a beam state with the chosen probe. The
 * NFP-lite routines derive and cache contact offsets between an anchor variant and a candidate
 * variant, and HardValidatePlacements re-checks a finished layout against the strip and a kernel
 * validator under a time budget.
 */
using PriveVia.Models;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace PriveVia.Services.PolygonNesting;

internal static partial class FastNestingV3Pilot
{
    /// <summary>
    /// Builds a new beam state rather than mutating the parent, so sibling children can share one
    /// parent; the placed list is a fresh copy with the probe appended last, and
    /// SelectShadowAnchors relies on that last position.
    /// </summary>
    private static FastNestingV3Pilot.ShadowBeamState CreateShadowBeamChild(
        FastNestingV3Pilot.ShadowBeamState parent,
        FastNestingV3Pilot.CandidateProbe probe,
        FastNestingV3Pilot.VariantBox variant,
        bool fromNfp)
    {
        List<FastNestingV3Pilot.RectPlacement> placed = new(parent.Placed.Count + 1);
        placed.AddRange(parent.Placed);
        placed.Add(new FastNestingV3Pilot.RectPlacement
        {
            Placement = ClonePlacement(probe.Placement, 0, 0),
            Bounds = probe.Bounds,
            Variant = variant
        });

        // Path step is "N" or "B" for the probe source, followed by the offsets in units of
        // CoordinateQuantumMm, so placements closer together than about half a quantum produce the
        // same step text.
        string pathKey = (fromNfp ? "N" : "B") + ":" + Math.Round(probe.Placement.OffsetX / FastNestingV3Pilot.CoordinateQuantumMm) + ":" + Math.Round(probe.Placement.OffsetY / FastNestingV3Pilot.CoordinateQuantumMm);
        // CurrentRight only grows; IsPureBackbone stays true only while every step came from the
        // backbone scan, and PathSignature accumulates one "|step" per placement, so its segment
        // count equals the depth below the root.
        return new FastNestingV3Pilot.ShadowBeamState
        {
            Placed = placed,
            CurrentRight = Math.Max(parent.CurrentRight, probe.Bounds.Right),
            IsPureBackbone = parent.IsPureBackbone && !fromNfp,
            NfpSelections = parent.NfpSelections + (fromNfp ? 1 : 0),
            TotalContacts = parent.TotalContacts + probe.Contacts,
            PathSignature = $"{parent.PathSignature}|{pathKey}"
        };
    }

    /// <summary>
    /// Approximates the right-hand skyline of the layout: the vertical span of all pieces is cut
    /// into 8 equal bands, each band takes the largest right edge among the rectangles crossing it,
    /// and the result is the mean band right plus the spread between the fullest and emptiest band.
    /// </summary>
    private static (double Envelope, double BottleneckDrop) ComputeShadowBeamSkyline(IReadOnlyList<FastNestingV3Pilot.RectPlacement> placed)
    {
        if (placed.Count == 0)
            return (0, 0);

        double top = placed.Min(p => p.Bounds.Top);
        double bottom = placed.Max(p => p.Bounds.Bottom);
        // Floored at 1 mm so that a zero-height span still yields bands of nonzero height.
        double usableHeight = Math.Max(1, bottom - top);
        const int segments = 8;
        double sum = 0;
        double minRight = double.PositiveInfinity;
        double maxRight = 0;
        for (int i = 0; i < segments; i++)
        {
            double segTop = top + usableHeight * i / segments;
            double segBottom = top + usableHeight * (i + 1) / segments;
            double right = 0;
            foreach (FastNestingV3Pilot.RectPlacement item in placed)
            {
                // Rectangles that only touch a band edge within Epsilon are ignored. Example: span
                // 0..80 gives bands 10 mm tall; with A at 0..40 reaching right 100 and B at 40..80
                // reaching right 60, bands 0-3 see only A and bands 4-7 only B, giving envelope
                // (4*100+4*60)/8 = 80 and drop 100-60 = 40.
                if (item.Bounds.Bottom <= segTop + FastNestingV3Pilot.Epsilon || item.Bounds.Top >= segBottom - FastNestingV3Pilot.Epsilon)
                    continue;
                right = Math.Max(right, item.Bounds.Right);
            }
            // A band crossed by no rectangle contributes 0, which pulls the envelope down and
            // widens the bottleneck drop.
            sum += right;
            minRight = Math.Min(minRight, right);
            maxRight = Math.Max(maxRight, right);
        }
        if (!double.IsFinite(minRight))
            minRight = 0;
        return (sum / segments, maxRight - minRight);
    }

    /// <summary>
    /// Returns the best legal spot for this variant among backbone candidates, or falls back to
    /// appending at the right edge at top 0; returns null when even the append spot leaves the
    /// strip or breaks the gap to a placed piece.
    /// </summary>
    private static FastNestingV3Pilot.CandidateProbe? BuildShadowBackboneProbe(
        FastNestingV3Pilot.PieceGroup group,
        FastNestingV3Pilot.VariantBox variant,
        IReadOnlyList<FastNestingV3Pilot.RectPlacement> placed,
        double currentRight,
        double areaHeight,
        double gapMm,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider)
    {
        FastNestingV3Pilot.CandidateProbe? best = null;
        double localWidth = variant.LocalBounds.Width;
        double localHeight = variant.LocalBounds.Height;
        IReadOnlyList<double> xCandidates = FastNestingV3Pilot.BuildBackboneXCandidates(placed, localWidth, gapMm, currentRight);
        foreach (double left in xCandidates)
        {
            // Negative x candidates would start left of the strip origin and are dropped before
            // any bounds are computed.
            if (left < -FastNestingV3Pilot.Epsilon)
                continue;
            IReadOnlyList<double> yCandidates = FastNestingV3Pilot.BuildBackboneYCandidates(placed, left, localWidth, localHeight, areaHeight, gapMm);
            foreach (double top in yCandidates)
            {
                ExperimentalKernelPlacement placement = CreatePlacementForBounds(group, variant, left, top);
                // Legality is judged on the bounds reported by boundsProvider, not on the
                // requested left/top, so any drift between the two is still caught by the strip
                // and gap checks.
                Rect actualBounds = boundsProvider(placement);
                if (!IsShadowBoundsInside(actualBounds, areaHeight))
                    continue;
                // Every placed rectangle must be separated from the spot by gapMm, so probes from
                // this scan always have RectangleSeparated true and zero overlap.
                if (placed.Any(p => !FastNestingV3Pilot.Separated(actualBounds, p.Bounds, gapMm)))
                    continue;
                FastNestingV3Pilot.CandidateProbe probe = CreateShadowProbe(placement, variant, actualBounds, placed, currentRight, areaHeight, gapMm, fromNfp: false);
                if (best == null || IsShadowProbeBetter(probe, best))
                    best = probe;
            }
        }

        if (best != null)
            return best;

        // No gap is added when nothing extends past Epsilon yet, so the first piece of an empty
        // layout lands at x = 0.
        double append = currentRight + (currentRight > FastNestingV3Pilot.Epsilon ? gapMm : 0);
        ExperimentalKernelPlacement appendPlacement = CreatePlacementForBounds(group, variant, append, 0);
        Rect appendBounds = boundsProvider(appendPlacement);
        if (!IsShadowBoundsInside(appendBounds, areaHeight) || placed.Any(p => !FastNestingV3Pilot.Separated(appendBounds, p.Bounds, gapMm)))
            return null;
        return CreateShadowProbe(appendPlacement, variant, appendBounds, placed, currentRight, areaHeight, gapMm, fromNfp: false);
    }

    /// <summary>
    /// Chooses offsets so that the variant's local bounds move to the given corner. Example:
    /// LocalBounds.Left = -5 and left = 20 give OffsetX = 25, placing the bounds' left edge at 20
    /// if bounds shift with the offset.
    /// </summary>
    private static ExperimentalKernelPlacement CreatePlacementForBounds(
        FastNestingV3Pilot.PieceGroup group,
        FastNestingV3Pilot.VariantBox variant,
        double left,
        double top)
    {
        return new ExperimentalKernelPlacement
        {
            Piece = group.Piece,
            OffsetX = left - variant.LocalBounds.Left,
            OffsetY = top - variant.LocalBounds.Top,
            RotationDeg = variant.Polygon.RotationDeg
        };
    }

    /// <summary>
    /// Scores a spot without rejecting it. Any neighbour closer than gapMm clears
    /// RectangleSeparated, but only true positive-area intersections count toward
    /// BoundsOverlapCount and BoundsOverlapArea, so a gap-only violation leaves both at zero.
    /// </summary>
    private static FastNestingV3Pilot.CandidateProbe CreateShadowProbe(
        ExperimentalKernelPlacement placement,
        FastNestingV3Pilot.VariantBox variant,
        Rect bounds,
        IReadOnlyList<FastNestingV3Pilot.RectPlacement> placed,
        double currentRight,
        double areaHeight,
        double gapMm,
        bool fromNfp)
    {
        bool rectSeparated = true;
        int overlapCount = 0;
        double overlapArea = 0;
        foreach (FastNestingV3Pilot.RectPlacement item in placed)
        {
            if (!FastNestingV3Pilot.Separated(bounds, item.Bounds, gapMm))
            {
                rectSeparated = false;
                Rect overlap = Rect.Intersect(bounds, item.Bounds);
                if (!overlap.IsEmpty && overlap.Width > FastNestingV3Pilot.Epsilon && overlap.Height > FastNestingV3Pilot.Epsilon)
                {
                    overlapCount++;
                    overlapArea += overlap.Width * overlap.Height;
                }
            }
        }

        double envelope = Math.Max(currentRight, bounds.Right);
        int contacts = FastNestingV3Pilot.CountContacts(bounds, placed, areaHeight, gapMm);
        // Lower rank is better: the envelope dominates, right and top break near-ties, and each
        // contact and the NFP origin earn small bonuses. Example: envelope 200, right 200, top 10,
        // 2 contacts, from NFP gives 200 + 0.1 + 0.001 - 0.16 - 0.15 = 199.791.
        double rank = envelope + bounds.Right * 0.0005 + bounds.Top * 0.0001 - contacts * 0.08 - (fromNfp ? 0.15 : 0);
        return new FastNestingV3Pilot.CandidateProbe
        {
            Placement = ClonePlacement(placement, 0, 0),
            Bounds = bounds,
            Variant = variant,
            EnvelopeMm = envelope,
            RankScore = rank,
            BoundsOverlapArea = overlapArea,
            BoundsOverlapCount = overlapCount,
            Contacts = contacts,
            RectangleSeparated = rectSeparated,
            FromFeatureContact = fromNfp
        };
    }

    /// <summary>
    /// Lexicographic comparison with a 0.05 mm dead band per length: smaller envelope, then smaller
    /// right edge, then smaller left edge, then more contacts, then smaller top. A full tie returns
    /// false, so the earlier probe is kept. RankScore is not consulted here.
    /// </summary>
    private static bool IsShadowProbeBetter(FastNestingV3Pilot.CandidateProbe candidate, FastNestingV3Pilot.CandidateProbe current)
    {
        if (candidate.EnvelopeMm < current.EnvelopeMm - 0.05)
            return true;
        if (candidate.EnvelopeMm > current.EnvelopeMm + 0.05)
            return false;
        if (candidate.Bounds.Right < current.Bounds.Right - 0.05)
            return true;
        if (candidate.Bounds.Right > current.Bounds.Right + 0.05)
            return false;
        if (candidate.Bounds.Left < current.Bounds.Left - 0.05)
            return true;
        if (candidate.Bounds.Left > current.Bounds.Left + 0.05)
            return false;
        if (candidate.Contacts != current.Contacts)
            return candidate.Contacts > current.Contacts;
        return candidate.Bounds.Top < current.Bounds.Top - 0.05;
    }

    /// <summary>
    /// Only the left, top and bottom are limited; the right is unbounded because the strip grows in
    /// that direction, and empty or degenerate bounds are rejected.
    /// </summary>
    private static bool IsShadowBoundsInside(Rect bounds, double areaHeight)
    {
        return !bounds.IsEmpty
               && bounds.Width > FastNestingV3Pilot.Epsilon
               && bounds.Height > FastNestingV3Pilot.Epsilon
               && bounds.Left >= -FastNestingV3Pilot.Epsilon
               && bounds.Top >= -FastNestingV3Pilot.Epsilon
               && bounds.Bottom <= areaHeight + FastNestingV3Pilot.Epsilon;
    }

    /// <summary>
    /// Picks up to maximumAnchors placed rectangles with no two from the same piece: first the most
    /// recently placed one, then the rest by right edge descending, then those whose right edge is
    /// nearest currentRight. Deduplication is by the piece of the variant's polygon, so repeated
    /// copies of one piece yield only the first one met.
    /// </summary>
    private static List<FastNestingV3Pilot.RectPlacement> SelectShadowAnchors(
        IReadOnlyList<FastNestingV3Pilot.RectPlacement> placed,
        double currentRight,
        int maximumAnchors)
    {
        List<FastNestingV3Pilot.RectPlacement> anchors = new();
        HashSet<IsoPiece> seen = new();
        void Add(FastNestingV3Pilot.RectPlacement item)
        {
            if (seen.Add(item.Variant.Polygon.Piece))
                anchors.Add(item);
        }

        if (placed.Count > 0)
            Add(placed[placed.Count - 1]);
        foreach (FastNestingV3Pilot.RectPlacement item in placed.OrderByDescending(p => p.Bounds.Right))
        {
            Add(item);
            if (anchors.Count >= maximumAnchors)
                break;
        }

        if (anchors.Count < maximumAnchors)
        {
            foreach (FastNestingV3Pilot.RectPlacement item in placed.OrderBy(p => Math.Abs(p.Bounds.Right - currentRight)).ThenBy(p => p.Bounds.Top))
            {
                Add(item);
                if (anchors.Count >= maximumAnchors)
                    break;
            }
        }

        // Take trims the list when maximumAnchors is zero or negative, since the most recent
        // placement is added before any count check.
        return anchors.Take(maximumAnchors).ToList();
    }

    /// <summary>
    /// Identity key for a frontier candidate: piece name ("-" when null), offsets rounded to 0.1 mm
    /// steps, and normalized rotation in thousandths of a degree, so candidates that differ by less
    /// than those steps collapse to one key.
    /// </summary>
    private static string BuildFrontierCandidateKey(ExperimentalKernelPlacement placement)
    {
        return (placement.Piece.Name ?? "-") + ":" +
               Math.Round(placement.OffsetX / 0.1).ToString() + ":" +
               Math.Round(placement.OffsetY / 0.1).ToString() + ":" +
               Math.Round(FastNestingV3Pilot.NormalizeRotation(placement.RotationDeg) * 1000);
    }

    /// <summary>
    /// Length of the shared vertical range, 0 when the rectangles do not overlap vertically; e.g.
    /// spans 0..10 and 5..20 give 5.
    /// </summary>
    private static double VerticalOverlapMm(Rect a, Rect b)
    {
        return Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));
    }

    /// <summary>
    /// Largest right edge of the layout; an empty list gives 0, and NaN is returned as soon as any
    /// placement has empty bounds so callers can treat the layout as unmeasurable.
    /// </summary>
    private static double ComputePlacementEnvelopeMm(
        IReadOnlyList<ExperimentalKernelPlacement> placements,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider)
    {
        double envelope = 0;
        foreach (ExperimentalKernelPlacement placement in placements)
        {
            Rect bounds = boundsProvider(placement);
            if (bounds.IsEmpty)
                return double.NaN;
            envelope = Math.Max(envelope, bounds.Right);
        }
        return envelope;
    }

    /// <summary>
    /// Returns true only when every placement stays within the strip (with a 0.25 mm tolerance,
    /// looser than Epsilon) and the kernel validator accepts it against all others. A false result
    /// with timedOut still false means the layout failed a check, not the clock.
    /// </summary>
    private static bool HardValidatePlacements(
        IReadOnlyList<ExperimentalKernelPlacement> placements,
        double areaHeight,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        Stopwatch watch,
        double maximumMilliseconds,
        out bool timedOut)
    {
        timedOut = false;
        for (int i = 0; i < placements.Count; i++)
        {
            // The budget is checked before each placement, not inside the validator, so one slow
            // validator call can overrun maximumMilliseconds.
            if (watch.Elapsed.TotalMilliseconds >= maximumMilliseconds)
            {
                timedOut = true;
                return false;
            }

            ExperimentalKernelPlacement placement = placements[i];
            Rect bounds = boundsProvider(placement);
            if (bounds.IsEmpty || bounds.Left < -0.250001 || bounds.Top < -0.250001 || bounds.Bottom > areaHeight + 0.250001)
                return false;

            // A fresh list of all other placements is built per index, so each pair reaches the
            // validator twice (once from each side) and the cost grows with the square of the
            // count.
            List<ExperimentalKernelPlacement> others = new(placements.Count - 1);
            for (int j = 0; j < placements.Count; j++)
            {
                if (j != i)
                    others.Add(placements[j]);
            }

            if (kernelValidator(placement, others).IsInvalid)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the cached offset set for this ordered anchor/candidate pair or builds and stores
    /// it, updating hit, miss, offset and entry counters in summary. The key leaves out gapMm, so
    /// one cache must only be used with a single gap value.
    /// </summary>
    private static FastNestingV3Pilot.NfpLiteCacheEntry GetOrBuildNfpLiteEntry(
        FastNestingV3Pilot.VariantBox anchor,
        FastNestingV3Pilot.VariantBox candidate,
        double gapMm,
        IDictionary<string, FastNestingV3Pilot.NfpLiteCacheEntry> cache,
        FastNestingV3Pilot.Summary summary)
    {
        string key = BuildNfpLiteCacheKey(anchor, candidate);
        if (cache.TryGetValue(key, out FastNestingV3Pilot.NfpLiteCacheEntry cached))
        {
            summary.NfpLiteCacheHits++;
            return cached;
        }

        summary.NfpLiteCacheMisses++;
        IReadOnlyList<Point> offsets = BuildNfpLiteRelativeOffsets(anchor, candidate, gapMm);
        FastNestingV3Pilot.NfpLiteCacheEntry entry = new()
        {
            RelativeOffsets = offsets
        };
        cache[key] = entry;
        summary.NfpLiteGeneratedOffsets += offsets.Count;
        summary.NfpLiteCacheEntries = cache.Count;
        return entry;
    }

    /// <summary>
    /// Direction matters: the anchor part comes before "&gt;" and the candidate part after, so
    /// swapping the two variants gives a different entry.
    /// </summary>
    private static string BuildNfpLiteCacheKey(FastNestingV3Pilot.VariantBox anchor, FastNestingV3Pilot.VariantBox candidate)
    {
        return (anchor.Polygon.Piece.Name ?? "-") + "@" + Math.Round(FastNestingV3Pilot.NormalizeRotation(anchor.Polygon.RotationDeg) * 1000) + ">" +
               (candidate.Polygon.Piece.Name ?? "-") + "@" + Math.Round(FastNestingV3Pilot.NormalizeRotation(candidate.Polygon.RotationDeg) * 1000);
    }

    /// <summary>
    /// Produces translations, in the variants' local frames, that bring a candidate point onto an
    /// anchor point: feature-to-feature pairs, candidate features onto their nearest anchor edge
    /// points, and anchor features onto their nearest candidate edge points.
    /// </summary>
    private static IReadOnlyList<Point> BuildNfpLiteRelativeOffsets(
        FastNestingV3Pilot.VariantBox anchor,
        FastNestingV3Pilot.VariantBox candidate,
        double gapMm)
    {
        Dictionary<string, Point> offsets = new(StringComparer.Ordinal);

        void Add(Point contactAnchor, Point contactCandidate)
        {
            double offsetX = contactAnchor.X - contactCandidate.X;
            double offsetY = contactAnchor.Y - contactCandidate.Y;
            // With a gap, the offset is pushed by gapMm along whichever axis separates the two
            // bounding-box centres more, away from the anchor. Example: anchor centre (50,50) and
            // shifted candidate centre (80,55) give dx = 30 and dy = 5, so only OffsetX grows by
            // gapMm.
            if (gapMm > FastNestingV3Pilot.Epsilon)
            {
                double anchorCenterX = anchor.LocalBounds.Left + anchor.LocalBounds.Width * 0.5;
                double anchorCenterY = anchor.LocalBounds.Top + anchor.LocalBounds.Height * 0.5;
                double candidateCenterX = candidate.LocalBounds.Left + candidate.LocalBounds.Width * 0.5 + offsetX;
                double candidateCenterY = candidate.LocalBounds.Top + candidate.LocalBounds.Height * 0.5 + offsetY;
                double dx = candidateCenterX - anchorCenterX;
                double dy = candidateCenterY - anchorCenterY;
                if (Math.Abs(dx) >= Math.Abs(dy))
                    offsetX += dx >= 0 ? gapMm : -gapMm;
                else
                    offsetY += dy >= 0 ? gapMm : -gapMm;
            }

            // Offsets are snapped to the coordinate quantum before deduplication, so
            // near-identical contacts from different feature pairs keep only the first snapped
            // point.
            long quantizedX = (long)Math.Round(offsetX / FastNestingV3Pilot.CoordinateQuantumMm);
            long quantizedY = (long)Math.Round(offsetY / FastNestingV3Pilot.CoordinateQuantumMm);
            string key = quantizedX + ":" + quantizedY;
            if (!offsets.ContainsKey(key))
                offsets[key] = new Point(quantizedX * FastNestingV3Pilot.CoordinateQuantumMm, quantizedY * FastNestingV3Pilot.CoordinateQuantumMm);
        }

        IReadOnlyList<Point> anchorFeatures = anchor.FeaturePoints;
        IReadOnlyList<Point> candidateFeatures = candidate.FeaturePoints;
        IReadOnlyList<(Point A, Point B)> anchorEdges = BuildSampledEdges(anchor.Polygon.OuterContour, 16);
        IReadOnlyList<(Point A, Point B)> candidateEdges = BuildSampledEdges(candidate.Polygon.OuterContour, 16);

        foreach (Point ap in anchorFeatures)
        {
            foreach (Point cp in candidateFeatures)
                Add(ap, cp);
        }

        foreach (Point cp in candidateFeatures)
        {
            foreach ((Point A, Point B) edge in anchorEdges)
                Add(ProjectPointToSegment(cp, edge.A, edge.B), cp);
        }

        foreach (Point ap in anchorFeatures)
        {
            foreach ((Point A, Point B) edge in candidateEdges)
                Add(ap, ProjectPointToSegment(ap, edge.A, edge.B));
        }

        // Keeps at most 192 offsets, preferring those with the smallest horizontal and then
        // vertical magnitude, i.e. placements nearest the anchor's own position.
        return offsets.Values
            .OrderBy(p => Math.Abs(p.X))
            .ThenBy(p => Math.Abs(p.Y))
            .Take(192)
            .ToList();
    }

    /// <summary>
    /// Returns at most maximumEdges real contour edges by starting one at every step-th vertex.
    /// Example: 40 distinct vertices and a limit of 16 give step ceil(40/16) = 3 and start vertices
    /// 0, 3, ..., 39, i.e. 14 edges, the last closing back to vertex 0.
    /// </summary>
    private static List<(Point A, Point B)> BuildSampledEdges(IReadOnlyList<Point> contour, int maximumEdges)
    {
        List<(Point A, Point B)> edges = new();
        // A closing vertex that repeats the first one is dropped so the wrap-around edge is not
        // zero-length; note the squared distance is compared against Epsilon directly.
        int rawCount = contour.Count > 1 && FastNestingV3Pilot.DistanceSquared(contour[0], contour[contour.Count - 1]) <= FastNestingV3Pilot.Epsilon
            ? contour.Count - 1
            : contour.Count;
        if (rawCount < 2)
            return edges;

        int step = Math.Max(1, (int)Math.Ceiling(rawCount / (double)Math.Max(1, maximumEdges)));
        for (int start = 0; start < rawCount; start += step)
        {
            Point a = contour[start];
            Point b = contour[(start + 1) % rawCount];
            // Near-zero-length edges are skipped, so the result can be shorter than the number of
            // start vertices.
            if (FastNestingV3Pilot.DistanceSquared(a, b) > 0.000000000001)
                edges.Add((a, b));
            if (edges.Count >= maximumEdges)
                break;
        }
        return edges;
    }

    /// <summary>
    /// Returns the closest point on segment a-b to the point by projecting onto the line and
    /// clamping the parameter to 0..1; a degenerate segment returns a.
    /// </summary>
    private static Point ProjectPointToSegment(Point point, Point a, Point b)
    {
        double vx = b.X - a.X;
        double vy = b.Y - a.Y;
        double lengthSquared = vx * vx + vy * vy;
        if (lengthSquared <= 0.000000000001)
            return a;
        double t = ((point.X - a.X) * vx + (point.Y - a.Y) * vy) / lengthSquared;
        t = Math.Clamp(t, 0, 1);
        return new Point(a.X + vx * t, a.Y + vy * t);
    }

    /// <summary>
    /// Picks the variant whose rotation is closest to the requested one, null when the group has
    /// none; on a tie the earlier variant wins because the sort is stable, and BuildGroups orders
    /// variants by ascending rotation.
    /// </summary>
    private static FastNestingV3Pilot.VariantBox? FindVariant(FastNestingV3Pilot.PieceGroup group, double rotationDeg)
    {
        return group.Variants
            .OrderBy(v => FastNestingV3Pilot.RotationDistanceDeg(v.Polygon.RotationDeg, rotationDeg))
            .FirstOrDefault();
    }

    /// <summary>
    /// Squared distance between the rectangle centres, avoiding a square root when only comparing
    /// distances.
    /// </summary>
    private static double CenterDistanceSquared(Rect a, Rect b)
    {
        double dx = (a.Left + a.Width * 0.5) - (b.Left + b.Width * 0.5);
        double dy = (a.Top + a.Height * 0.5) - (b.Top + b.Height * 0.5);
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Groups valid prepared polygons by piece and keeps one variant per normalized rotation,
    /// measured at zero offset; variants with degenerate bounds or taller than the strip plus 0.25
    /// mm are dropped, and pieces left with none are omitted.
    /// </summary>
    private static List<FastNestingV3Pilot.PieceGroup> BuildGroups(
        IReadOnlyList<PreparedPolygon> variants,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        double areaHeight)
    {
        List<FastNestingV3Pilot.PieceGroup> groups = new();
        var pieceGroups = variants
            .Where(v => v.IsValid)
            .GroupBy(v => v.Piece)
            ;
        foreach (var pieceGroup in pieceGroups)
        {
            List<FastNestingV3Pilot.VariantBox> items = new();
            HashSet<long> rotations = new();
            foreach (PreparedPolygon preparedPolygon in pieceGroup.OrderBy(v => v.RotationDeg))
            {
                // Rotation signature in thousandths of a degree after normalization; a later
                // polygon with the same signature is skipped, so the lowest raw rotation in each
                // class is kept.
                long signature = (long)Math.Round(NormalizeRotation(preparedPolygon.RotationDeg) * 1000);
                if (!rotations.Add(signature))
                    continue;

                ExperimentalKernelPlacement box = new()
                {
                    Piece = preparedPolygon.Piece,
                    OffsetX = 0,
                    OffsetY = 0,
                    RotationDeg = preparedPolygon.RotationDeg
                };
                Rect bounds = boundsProvider(box);
                if (bounds.IsEmpty || bounds.Width <= FastNestingV3Pilot.Epsilon || bounds.Height <= FastNestingV3Pilot.Epsilon || bounds.Height > areaHeight + 0.250001)
                    continue;

                items.Add(new FastNestingV3Pilot.VariantBox
                {
                    Polygon = preparedPolygon,
                    LocalBounds = bounds,
                    FeaturePoints = FastNestingV3Pilot.BuildFeaturePoints(preparedPolygon)
                });
            }

            if (items.Count == 0)
                continue;

            // Size figures are taken across all surviving variants, so MinimumSide may come from a
            // different variant than MaximumSide, and AspectRatio is the largest long-to-short
            // ratio with the short side floored at Epsilon to avoid dividing by zero.
            double maximumWidth = items.Max(v => v.LocalBounds.Width);
            double maximumHeight = items.Max(v => v.LocalBounds.Height);
            double minimumWidth = items.Min(v => v.LocalBounds.Width);
            double minimumHeight = items.Min(v => v.LocalBounds.Height);
            groups.Add(new FastNestingV3Pilot.PieceGroup
            {
                Piece = pieceGroup.Key,
                Variants = items,
                MaximumArea = items.Max(v => v.LocalBounds.Width * v.LocalBounds.Height),
                MaximumWidth = maximumWidth,
                MaximumHeight = maximumHeight,
                MaximumSide = Math.Max(maximumWidth, maximumHeight),
                MinimumSide = Math.Min(minimumWidth, minimumHeight),
                MaximumPerimeter = items.Max(v => 2 * (v.LocalBounds.Width + v.LocalBounds.Height)),
                AspectRatio = items.Max(v => Math.Max(v.LocalBounds.Width, v.LocalBounds.Height) / Math.Max(FastNestingV3Pilot.Epsilon, Math.Min(v.LocalBounds.Width, v.LocalBounds.Height)))
            });
        }

        return groups;
    }
}
