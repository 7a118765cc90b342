/*
 * Runs a diagnostic pass over no-fit-polygon placement and reports counts and problem messages in
 * one summary instead of producing a layout. It keeps the largest valid pieces and computes an
 * inner-fit rectangle of allowed translations for each of their rotation variants. It then builds
 * and caches a boundary for each ordered pair of variants from different pieces. Finally it tests
 * candidate positions for up to six pieces against those cached boundaries. The shouldStop
 * callback is polled before each pair and each trial placement, and a true result sets TimedOut.
 */
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services.PolygonNesting;

internal static partial class NfpPlacementCoreV2
{
    /// <summary>
    /// Candidates are kept as integer multiples of this step in millimetres and decoded by
    /// multiplying back, so nearby points collapse into one grid cell.
    /// </summary>
    private const double QuantizationMm = 0.1;
    private const int MaximumSamplesPerContour = 28;

    public static NfpCoreV2Summary Analyze(
        IReadOnlyList<PreparedPolygon> variants,
        IReadOnlyList<IsoPiece> allPieces,
        double areaWidth,
        double areaHeight,
        int diagnosticPieceLimit,
        int maximumPairVariants,
        Func<bool> shouldStop)
    {
        var summary = new NfpCoreV2Summary
        {
            TotalPieces = allPieces.Count,
            DiagnosticPieceLimit = diagnosticPieceLimit
        };
        // A limit of zero or less means no limit.
        var pieceLimit = diagnosticPieceLimit > 0 ? diagnosticPieceLimit : int.MaxValue;
        var pairLimit = maximumPairVariants > 0 ? maximumPairVariants : int.MaxValue;
        // Pieces are ranked by the largest absolute area among their valid variants. With a limit
        // of 2 and pieces of area 50, 300 and 120, only the 300 and 120 pieces are analyzed.
        var selectedPieces = variants
            .Where(v => v.IsValid)
            .GroupBy(v => v.Piece)
            .OrderByDescending(g => g.Max(v => Math.Abs(v.SignedArea)))
            .Take(pieceLimit)
            .Select(g => g.Key)
            .ToHashSet();
        // Sorting by name and then rotation fixes the pair order, which decides which pairs
        // survive once the pair limit stops the loops.
        var selectedVariants = variants
            .Where(v => v.IsValid && selectedPieces.Contains(v.Piece))
            .OrderBy(v => v.Piece.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(v => v.RotationDeg)
            .ToList();
        summary.AnalyzedPieces = selectedPieces.Count;
        summary.AnalyzedVariants = selectedVariants.Count;

        var innerFits = new Dictionary<PreparedPolygon, Rect>();
        foreach (var candidate in selectedVariants)
        {
            // The inner fit holds the translations that keep this box inside the area. For
            // example, Left 5, Right 25 and a width of 100 give a dx range of -5 to 75.
            var kernel = candidate.KernelBounds.IsEmpty ? candidate.Bounds : candidate.KernelBounds;
            var minDx = -kernel.Left;
            var maxDx = areaWidth - kernel.Right;
            var minDy = -kernel.Top;
            var maxDy = areaHeight - kernel.Bottom;
            // The tolerance lets a piece exactly as wide as the area keep a zero-width fit instead
            // of being rejected.
            if (maxDx + 0.000001 < minDx || maxDy + 0.000001 < minDy)
            {
                summary.InvalidInnerFitVariants++;
                summary.Problems.Add($"IFP vuoto {candidate.Piece.Name}@{candidate.RotationDeg:0.#}°");
                continue;
            }
            // Math.Max clamps the tiny negative spans that the tolerance lets through to zero.
            innerFits[candidate] = new Rect(
                minDx,
                minDy,
                Math.Max(0.0, maxDx - minDx),
                Math.Max(0.0, maxDy - minDy));
            summary.ValidInnerFitVariants++;
        }

        var cache = new Dictionary<NfpCoreV2CacheKey, NfpCoreV2CacheEntry>();
        var pairCount = 0;
        // Pairs are ordered, so (A,B) and (B,A) are requested separately because the fixed and
        // moving roles differ.
        for (var fixedIndex = 0; fixedIndex < selectedVariants.Count; fixedIndex++)
        {
            var fixedCandidate = selectedVariants[fixedIndex];
            for (var movingIndex = 0; movingIndex < selectedVariants.Count; movingIndex++)
            {
                var movingCandidate = selectedVariants[movingIndex];
                if (ReferenceEquals(fixedCandidate.Piece, movingCandidate.Piece))
                    continue;
                // This break leaves only the inner loop, and the check after it stops the outer
                // loop.
                if (pairCount >= pairLimit)
                    break;
                if (shouldStop())
                {
                    summary.TimedOut = true;
                    break;
                }
                // Cache hits also count toward the pair limit, so the limit caps requests rather
                // than builds.
                pairCount++;
                summary.PairVariantsRequested++;
                var key = CreateKey(fixedCandidate, movingCandidate);
                if (cache.ContainsKey(key))
                {
                    summary.CacheHits++;
                    continue;
                }
                summary.CacheMisses++;
                var entry = BuildEntry(fixedCandidate, movingCandidate, key, shouldStop);
                cache[key] = entry;
                summary.PairVariantsCompleted++;
                summary.TotalBoundaryVertices += entry.Boundary.Count;
                if (!entry.IsSimple)
                {
                    summary.SelfIntersectingBoundaries++;
                }
            }
            if (pairCount >= pairLimit || summary.TimedOut)
                break;
        }
        summary.CacheEntries = cache.Count;

        // One variant per piece is taken, the one closest to zero rotation, for at most six
        // pieces. The first one is only ever a fixed obstacle because the loop below starts at 1.
        var placedVariants = selectedVariants
            .GroupBy(v => v.Piece)
            .Select(g => g.OrderBy(v => Math.Abs(v.RotationDeg)).First())
            .Take(Math.Min(6, selectedPieces.Count))
            .ToList();
        for (var materialized = 1; materialized < placedVariants.Count; materialized++)
        {
            if (shouldStop())
            {
                summary.TimedOut = true;
                break;
            }
            var movingCandidate = placedVariants[materialized];
            // A moving variant with an empty inner fit gets no candidates.
            if (!innerFits.TryGetValue(movingCandidate, out var innerFit))
                continue;

            var translatedObstacles = new List<IReadOnlyList<Point>>();
            for (var fixedIndex = 0; fixedIndex < materialized; fixedIndex++)
            {
                var fixedCandidate = placedVariants[fixedIndex];
                var key = CreateKey(fixedCandidate, movingCandidate);
                if (!cache.TryGetValue(key, out var entry))
                    continue;
                // Cached boundaries are relative to the fixed piece, so they are shifted by its
                // current offsets into area coordinates.
                var fixedX = fixedCandidate.Piece.OffsetX;
                var fixedY = fixedCandidate.Piece.OffsetY;
                var world = entry.Boundary
                    .Select(p => new Point(p.X + fixedX, p.Y + fixedY))
                    .ToList();
                translatedObstacles.Add(world);
                summary.TranslatedForbiddenRegions++;
            }

            // Candidates are the four inner-fit corners plus every obstacle vertex. The set drops
            // points that fall in the same grid cell.
            var candidates = new HashSet<(long X, long Y)>();
            AddCandidate(candidates, innerFit.Left, innerFit.Top);
            AddCandidate(candidates, innerFit.Right, innerFit.Top);
            AddCandidate(candidates, innerFit.Right, innerFit.Bottom);
            AddCandidate(candidates, innerFit.Left, innerFit.Bottom);
            foreach (var ring in translatedObstacles)
            {
                foreach (var p in ring)
                {
                    AddCandidate(candidates, p.X, p.Y);
                }
            }
            summary.GeometricCandidates += candidates.Count;

            foreach (var encoded in candidates)
            {
                var p = new Point(encoded.X * QuantizationMm, encoded.Y * QuantizationMm);
                if (!Contains(innerFit, p))
                    continue;
                summary.CandidatesInsideInnerFit++;
                // A candidate counts as free when it lies in no obstacle ring, and rings with
                // fewer than three points are ignored.
                var feasible = !translatedObstacles.Any(ring => ring.Count >= 3 && PolygonPreprocessor.PointInPolygon(p, ring, false));
                if (feasible)
                    summary.FreeCandidates++;
            }
        }

        // An empty cache is reported even when the cause is a timeout or a limit of one piece.
        if (summary.CacheEntries == 0)
            summary.Problems.Add("cache NFP vuota");
        if (summary.PairVariantsCompleted < summary.PairVariantsRequested && !summary.TimedOut)
            summary.Problems.Add("cache NFP incompleta");
        return summary;
    }
}
