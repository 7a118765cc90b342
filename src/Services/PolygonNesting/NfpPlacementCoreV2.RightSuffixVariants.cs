/*
 * Generates and ranks candidate positions for one piece near the right edge of a nesting layout,
 * and supplies the helpers used around that search: baseline-bounds lookups, beam-width choice,
 * forced-rotation matching, a validation cache key and a memoised NFP cache entry.
 * TryExpandRightSuffixVariants walks the piece's rotation variants and proposes offsets from four
 * sources: the baseline anchor, frontier alignment, bounding-box alignment against the rightmost
 * placed pieces, and vertex-on-vertex contact. Each proposal is deduplicated, checked with
 * TryEvaluatePlacement against the current state and scored with ComputeExperimentalScore. The
 * search shares a caller-owned stopwatch, so earlier work counts against the same 18-second limit.
 * GetOrBuildCacheEntry fills a caller-owned dictionary through BuildEntry and adds per-pair timing
 * to a profile map.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using PriveVia.Core;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal static partial class NfpPlacementCoreV2
{
    /// <summary>
    /// A missing or empty baseline rect gives 0, so a piece without a baseline also has a baseline
    /// area of 0.
    /// </summary>
    private static double GetBaselineWidth(IReadOnlyDictionary<IsoPiece, Rect> baselineBounds, IsoPiece piece)
        => baselineBounds.TryGetValue(piece, out Rect b) && !b.IsEmpty ? b.Width : 0.0;

    private static double GetBaselineHeight(IReadOnlyDictionary<IsoPiece, Rect> baselineBounds, IsoPiece piece)
        => baselineBounds.TryGetValue(piece, out Rect b) && !b.IsEmpty ? b.Height : 0.0;

    /// <summary>
    /// This is the bounding-rect area, not the contour area.
    /// </summary>
    private static double GetBaselineArea(IReadOnlyDictionary<IsoPiece, Rect> baselineBounds, IsoPiece piece)
        => GetBaselineWidth(baselineBounds, piece) * GetBaselineHeight(baselineBounds, piece);

    /// <summary>
    /// There is no fallback here; the piece must be present in the index.
    /// </summary>
    private static int GetBaselineOrderIndex(IReadOnlyDictionary<IsoPiece, int> baselineIndex, IsoPiece piece)
        => baselineIndex[piece];

    /// <summary>
    /// Returns at most four valid candidates whose right edge stays within the baseline's right
    /// edge; if the piece has no group, the list is empty. The list is sorted by ascending score.
    /// </summary>
    private static List<(ExperimentalKernelPlacement Placement, Rect Bounds, bool NfpLike, double Score)> TryExpandRightSuffixVariants(
        PlacementRun run,
        RightSuffixBeamState state,
        IReadOnlyList<ExperimentalKernelPlacement> suffixBaseline,
        Stopwatch suffixWatch,
        int suffixCandidateLimit,
        double suffixBaselineRight,
        double fixedFrontier,
        IsoPiece piece)
    {
        List<(ExperimentalKernelPlacement Placement, Rect Bounds, bool NfpLike, double Score)> built = [];
        // Positions are deduplicated at 0.1 resolution; for example, offsets 12.31 and 12.34 both
        // round to 123, so the second one is dropped.
        HashSet<(long X, long Y, long Rot)> exact = [];
        var group = run.Groups.FirstOrDefault(g => g.Piece == piece);
        if (group == null)
        {
            return built;
        }

        // The current right frontier of the placed pieces, ignoring empty bounds; it is 0 when
        // nothing is placed.
        double frontier = state.Placements.Select(run.BoundsProvider).Where(b => !b.IsEmpty).DefaultIfEmpty(Rect.Empty).Max(b => b.IsEmpty ? 0 : b.Right);
        // Only the seven rightmost placed pieces serve as alignment and contact references.
        List<(ExperimentalKernelPlacement Placement, Rect Bounds)> frontierRefs = state.Placements
            .Select(placement => (Placement: placement, Bounds: run.BoundsProvider(placement)))
            .Where(item => !item.Bounds.IsEmpty)
            .OrderByDescending(item => item.Bounds.Right)
            .Take(7)
            .ToList();
        // rawAttempts counts each unique signature that is tried, including ones that fail
        // validation, so at most twice the output limit are evaluated.
        int rawLimit = suffixCandidateLimit * 2;
        int rawAttempts = 0;
        ExperimentalKernelPlacement? baselineAnchor = suffixBaseline.FirstOrDefault(placement => placement.Piece == piece);
        foreach (PreparedPolygon? variant in group.Variants)
        {
            if (suffixWatch.ElapsedMilliseconds >= 18000 || rawAttempts >= rawLimit)
            {
                break;
            }

            // Kernel bounds are preferred; the prepared bounds are used only when kernel bounds
            // are empty.
            Rect vb = variant.KernelBounds.IsEmpty ? variant.Bounds : variant.KernelBounds;
            // Variants taller than the area, allowing a 0.250001 tolerance, can never fit and are
            // skipped.
            if (vb.IsEmpty || vb.Height > run.AreaHeight + 0.250001)
            {
                continue;
            }

            void Add(double offsetX, double offsetY, bool nfpLike)
            {
                if (suffixWatch.ElapsedMilliseconds >= 18000 || built.Count >= suffixCandidateLimit || rawAttempts >= rawLimit)
                {
                    return;
                }

                (long X, long Y, long Rot) signature = (
                    (long)Math.Round(offsetX * 10.0),
                    (long)Math.Round(offsetY * 10.0),
                    (long)Math.Round(variant.RotationDeg * 10.0));

                // Duplicates return before rawAttempts is incremented, so they do not use up the
                // attempt budget.
                if (!exact.Add(signature))
                {
                    return;
                }

                rawAttempts++;
                run.ExperimentalResult!.RightSuffixCandidates++;
                ExperimentalKernelPlacement placement = new()
                {
                    Piece = piece,
                    OffsetX = offsetX,
                    OffsetY = offsetY,
                    RotationDeg = variant.RotationDeg
                };
                // Evaluation is run against state.Placements only; a failure still counts toward
                // rawAttempts and RightSuffixCandidates.
                if (!TryEvaluatePlacement(run, placement, state.Placements, out Rect bounds))
                {
                    return;
                }

                // A candidate that pushes past the baseline's right edge would not improve the
                // suffix, so it is rejected.
                if (bounds.Right > suffixBaselineRight + 0.250001)
                {
                    return;
                }

                run.ExperimentalResult!.RightSuffixValidCandidates++;
                // The score is computed on a copy with the candidate appended, which leaves
                // state.Placements unchanged.
                List<ExperimentalKernelPlacement> mixed = [.. state.Placements, placement];
                built.Add((placement, bounds, nfpLike, ComputeExperimentalScore(run, mixed)));
            }

            // The baseline position is tried first, but only for a variant whose rotation is
            // within 0.01 of the baseline's rotation.
            if (baselineAnchor != null && RotationDistance(baselineAnchor.RotationDeg, variant.RotationDeg) <= 0.01)
            {
                Add(baselineAnchor.OffsetX, baselineAnchor.OffsetY, false);
            }

            // Top, centred and bottom placements; for example, AreaHeight 100 and a variant height
            // of 30 give 0, 35 and 70.
            double[] targetYs =
            [
                0,
                Math.Max(0, (run.AreaHeight - vb.Height) * 0.5),
                Math.Max(0, run.AreaHeight - vb.Height)
            ];
            foreach (double targetY in targetYs)
            {
                // The first candidate puts the left edge one gap past fixedFrontier; the second
                // puts the right edge flush with the current frontier, clamped so the left edge is
                // not below 0.
                Add(fixedFrontier + run.GapMm - vb.Left, targetY - vb.Top, false);
                Add(Math.Max(0, frontier - vb.Width) - vb.Left, targetY - vb.Top, false);
            }

            foreach ((ExperimentalKernelPlacement Placement, Rect Bounds) frontierRef in frontierRefs)
            {
                Rect b = frontierRef.Bounds;
                // X targets: abut the reference's right side with a gap, abut its left side with a
                // gap, align the left edges, or align the right edges.
                double[] xCandidates =
                [
                    b.Right + run.GapMm - vb.Left,
                    b.Left - run.GapMm - vb.Right,
                    b.Left - vb.Left,
                    b.Right - vb.Right
                ];
                // Y targets mirror the X targets vertically: align the tops, align the bottoms,
                // sit below with a gap, or sit above with a gap.
                double[] yCandidates =
                [
                    b.Top - vb.Top,
                    b.Bottom - vb.Bottom,
                    b.Bottom + run.GapMm - vb.Top,
                    b.Top - run.GapMm - vb.Bottom
                ];

                // Sixteen combinations per reference, all flagged as NFP-like.
                foreach (double targetX in xCandidates)
                {
                    foreach (double targetY in yCandidates)
                    {
                        Add(targetX, targetY, true);
                    }
                }

                PreparedPolygon? frontierPrepared = run.PreparedProvider(frontierRef.Placement);
                if (frontierPrepared != null)
                {
                    // Contact candidates translate the variant so that each sampled vertex lands
                    // on each sampled vertex of the reference, with the reference's placement
                    // offset applied.
                    IReadOnlyList<Point> a = Downsample(frontierPrepared.OuterContour, 3);
                    IReadOnlyList<Point> c = Downsample(variant.OuterContour, 3);
                    foreach (Point pa in a)
                    {
                        Point fixedPoint = new Point(pa.X + frontierRef.Placement.OffsetX, pa.Y + frontierRef.Placement.OffsetY);
                        foreach (Point pm in c)
                        {
                            Add(fixedPoint.X - pm.X, fixedPoint.Y - pm.Y, true);
                        }
                    }
                }
            }
        }

        // A lower score ranks first; ties prefer the smaller right edge, then the smaller top.
        return built
            .OrderBy(item => item.Score)
            .ThenBy(item => item.Bounds.Right)
            .ThenBy(item => item.Bounds.Top)
            .Take(4)
            .ToList();
    }

    /// <summary>
    /// The fast-baseline option forces width 1. Otherwise, fewer than 8 placements give 3, 8 to 11
    /// give 2, and 12 or more give 1.
    /// </summary>
    private static int ResolveBaselineBeamWidth(NfpCoreV2SearchOptions searchOptions, NfpCoreV2ControlledPlacementSummary summary)
    {
        if (searchOptions.LargeLayoutFastBaseline)
        {
            return 1;
        }

        int placed = summary.Placements.Count;
        if (placed < 8)
        {
            return 3;
        }

        if (placed < 12)
        {
            return 2;
        }

        return 1;
    }

    private static bool MatchesForcedRotationPiece(IsoPiece piece, string forcedRotationPieceName)
        => string.Equals(piece.Name, forcedRotationPieceName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// forcedRotationDeg must be non-null, because .Value throws otherwise. The difference is not
    /// wrapped around 360 here.
    /// </summary>
    private static double ForcedRotationDistance(PreparedPolygon variant, double? forcedRotationDeg)
        => Math.Abs(NormalizeRotation(variant.RotationDeg) - forcedRotationDeg!.Value);

    /// <summary>
    /// Uses the same distance with a 0.001 tolerance.
    /// </summary>
    private static bool MatchesForcedRotation(PreparedPolygon variant, double? forcedRotationDeg)
        => Math.Abs(NormalizeRotation(variant.RotationDeg) - forcedRotationDeg!.Value) <= 0.001;

    /// <summary>
    /// Only the first variant is consulted, so the list must be non-empty.
    /// </summary>
    private static Rect GetGroupBaseBounds(IReadOnlyList<PreparedPolygon> variants)
    {
        PreparedPolygon first = variants[0];
        return first.KernelBounds.IsEmpty ? first.Bounds : first.KernelBounds;
    }

    /// <summary>
    /// This is the largest absolute contour area across the variants; an empty list makes Max
    /// throw.
    /// </summary>
    private static double GetGroupMaxContourArea(IReadOnlyList<PreparedPolygon> variants)
        => variants.Max(v => Math.Abs(PolygonPreprocessor.SignedArea(v.OuterContour)));

    /// <summary>
    /// Piece identity uses reference hash codes, so two equal-valued but distinct piece objects
    /// give different keys. Positions and rotations are rounded to thousandths.
    /// </summary>
    private static string BuildValidationCacheKey(
        ExperimentalKernelPlacement placement,
        Rect bounds,
        IReadOnlyList<ExperimentalKernelPlacement> neighbours,
        Func<ExperimentalKernelPlacement, Rect>? boundsProvider)
    {
        StringBuilder key = new(96 + neighbours.Count * 48);
        key.Append(RuntimeHelpers.GetHashCode(placement.Piece))
            .Append(':').Append((long)Math.Round(bounds.Left * 1000.0))
            .Append(':').Append((long)Math.Round(bounds.Top * 1000.0))
            .Append(':').Append((long)Math.Round(NormalizeRotation(placement.RotationDeg) * 1000.0))
            .Append('|').Append(neighbours.Count);
        // Neighbour order is part of the key, so the same set in a different order misses the
        // cache.
        for (int i = 0; i < neighbours.Count; i++)
        {
            ExperimentalKernelPlacement neighbour = neighbours[i];
            // Without a bounds provider, every neighbour contributes the same empty rect, so only
            // its piece and rotation tell neighbours apart.
            Rect nb = boundsProvider != null ? boundsProvider(neighbour) : Rect.Empty;
            key.Append(';').Append(RuntimeHelpers.GetHashCode(neighbour.Piece))
                .Append(':').Append((long)Math.Round(nb.Left * 1000.0))
                .Append(':').Append((long)Math.Round(nb.Top * 1000.0))
                .Append(':').Append((long)Math.Round(NormalizeRotation(neighbour.RotationDeg) * 1000.0));
        }

        return key.ToString();
    }

    private static NfpCoreV2CacheEntry GetOrBuildCacheEntry(
        PreparedPolygon fixedVariant,
        PreparedPolygon movingVariant,
        Dictionary<NfpCoreV2CacheKey, NfpCoreV2CacheEntry> cache,
        NfpCoreV2ControlledPlacementSummary summary,
        Dictionary<PreparedPolygon, IReadOnlyList<Point>> variantSamples,
        Dictionary<string, (long ElapsedMs, int Builds, int ContactSamples, int BoundaryPoints)> cacheBuildProfile,
        Func<bool> shouldStop,
        ref long cacheBuildElapsedMs)
    {
        NfpCoreV2CacheKey key = CreateKey(fixedVariant, movingVariant);
        // The key comes from CreateKey on the variant pair, so the argument order of fixed and
        // moving matters.
        if (cache.TryGetValue(key, out var cached))
        {
            summary.CacheHits++;
            return cached;
        }

        summary.CacheMisses++;
        // Each build reads two sample lists, one for each variant, from variantSamples.
        summary.NfpSampleCacheUses += 2;
        Stopwatch watch = Stopwatch.StartNew();
        // variantSamples must already hold both variants, or the indexer throws.
        NfpCoreV2CacheEntry entry = BuildEntry(fixedVariant, movingVariant, variantSamples[fixedVariant], variantSamples[movingVariant], key, shouldStop);
        watch.Stop();
        long elapsed = watch.ElapsedMilliseconds;
        // The ref total accumulates build time across calls; cache hits add nothing.
        cacheBuildElapsedMs += elapsed;
        // A label such as "A@90->B@0", with one decimal place; different variant pairs with the
        // same names and rotations merge into one profile entry.
        string profileKey = $"{fixedVariant.Piece.Name}@{NormalizeRotation(fixedVariant.RotationDeg):0.#}->{movingVariant.Piece.Name}@{NormalizeRotation(movingVariant.RotationDeg):0.#}";
        if (cacheBuildProfile.TryGetValue(profileKey, out var existing))
        {
            cacheBuildProfile[profileKey] = (
                existing.ElapsedMs + elapsed,
                existing.Builds + 1,
                existing.ContactSamples + entry.ContactSamples,
                existing.BoundaryPoints + entry.Boundary.Count);
        }
        else
        {
            cacheBuildProfile[profileKey] = (elapsed, 1, entry.ContactSamples, entry.Boundary.Count);
        }

        // The entry is stored after profiling, so later calls with the same key take the hit path.
        cache[key] = entry;
        return entry;
    }
}
