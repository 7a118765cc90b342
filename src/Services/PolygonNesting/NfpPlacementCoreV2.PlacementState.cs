/*
 * Holds the working state that controlled NFP placement shares among its helper functions, and
 * checks candidate placements against the material strip. ControlledPlacementContext keeps the
 * caches, the timing counters and the search stacks, and it ranks piece groups by how many
 * near-identical copies exist. Two checks test a placement's bounds against the strip:
 * ControlledPlacementScope.TryGetCandidateBounds and TryEvaluatePlacement. They use the same 0.25
 * tolerance on left, top and bottom and never limit the right edge, so the strip is open in
 * length. TryEvaluatePlacement then asks the optional kernel validator. ComputeExperimentalScore
 * measures a partial layout by its used length.
 */
using System.Windows;
using PriveVia.Models;
namespace PriveVia.Services.PolygonNesting;

internal static partial class NfpPlacementCoreV2
{
    // Stato di RunControlledPlacement condiviso con le sue funzioni di posa, espansione,
    // backtracking e cluster: i campi sono le variabili del metodo che esse leggono.
    private sealed partial class ControlledPlacementContext
    {
        public required NfpCoreV2ControlledPlacementSummary summary;
        public required List<NfpPieceVariantGroup> groups;
        public required NfpCoreV2SearchOptions searchOptions;
        public double areaWidth;
        public double areaHeight;
        public required Func<bool> shouldStop;
        public required Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator;
        public required Func<ExperimentalKernelPlacement, Rect> boundsProvider;
        /// <summary>
        /// Pairs of variants map to entries here, and GetOrAddNfp hands this dictionary to
        /// GetOrBuildCacheEntry, so every helper that shares this context reads and writes the same
        /// entries.
        /// </summary>
        public required Dictionary<NfpCoreV2CacheKey, NfpCoreV2CacheEntry> cache;
        public required Dictionary<PreparedPolygon, IReadOnlyList<Point>> variantSamples;
        public required Dictionary<string, (long ElapsedMs, int Builds, int ContactSamples, int BoundaryPoints)> cacheBuildProfile;
        /// <summary>
        /// Passed by ref to GetOrBuildCacheEntry, so each build's time adds to this running total
        /// instead of being returned.
        /// </summary>
        public long cacheBuildElapsedMs;
        public required List<PreparedPolygon> placedVariants;
        public required List<int> pending;
        public required List<string> effectiveOrder;
        public required List<string> attemptOrder;
        public required Stack<CoreV2ChoiceFrame> choiceStack;
        public int maximumRollbacks;
        public int maximumBacktrackDepth;
        public Dictionary<int, int>? structuralOrderRank;
        public string? forcedAnchorName;
        public required Dictionary<string, (long Elapsed, int Attempts, int Fast, int KernelChecks, int CacheMisses, int Options)> basePieceProfile;
        public long baseCandidateGenerationElapsedMs;
        public long baseCandidateEvaluationElapsedMs;
        public long baseKernelValidationElapsedMs;
        public int baseKernelOriginalPlacementRefs;
        public int baseKernelFilteredPlacementRefs;
        public int baseKernelNoNeighbourSkips;
        public int baseKernelNeighbourBufferReuses;
        public int baseTouchOriginalRefs;
        public int baseTouchFilteredRefs;
        public required Dictionary<string, bool> baseGlobalExactCache;

        /// <summary>
        /// Forwards the context's shared cache, samples, build profile and stop check, so callers
        /// need only name the fixed and moving variant.
        /// </summary>
        internal NfpCoreV2CacheEntry GetOrAddNfp(PreparedPolygon fixedVariant, PreparedPolygon movingVariant) =>
            GetOrBuildCacheEntry(fixedVariant, movingVariant, cache, summary, variantSamples, cacheBuildProfile, shouldStop, ref cacheBuildElapsedMs);

        // Copie stimate dello stesso pezzo: gruppi con la stessa area e lo stesso ingombro
        // (lati ordinati, quindi indipendente da una rotazione di 90 gradi).
        internal int EstimatedInstances(int groupIndex)
        {
            // The group is compared with every group in the list, itself included, so a match
            // always exists and the count is at least 1.
            var group = groups[groupIndex];
            var bounds = GetGroupBaseBounds(group.Variants);
            var count = 0;
            foreach (var other in groups)
            {
                var otherBounds = GetGroupBaseBounds(other.Variants);
                // Area tolerance is 0.5% of the group's area, with a floor of 1: area 1000 allows
                // 5, area 100 allows 1. A 40×20 box matches a 20×40.5 box because the short sides
                // are both 20 and the long sides differ by 0.5.
                if (Math.Abs(other.Area - group.Area) <= Math.Max(1.0, group.Area * 0.005)
                    && Math.Abs(Math.Min(otherBounds.Width, otherBounds.Height) - Math.Min(bounds.Width, bounds.Height)) <= 0.5
                    && Math.Abs(Math.Max(otherBounds.Width, otherBounds.Height) - Math.Max(bounds.Width, bounds.Height)) <= 0.5)
                {
                    count++;
                }
            }
            // The floor of 1 also keeps GetSecondaryPriority from dividing by zero.
            return Math.Max(1, count);
        }

        internal int EstimatedInstances((int GroupIndex, List<CoreV2PoseOption> Poses) item) => EstimatedInstances(item.GroupIndex);

        // Un pezzo unico e' piu' raro di uno ripetuto: la rarita' e' l'inverso delle copie.
        internal double GetSecondaryPriority(int groupIndex) => 1.0 / EstimatedInstances(groupIndex);

        internal double IsoGroupScarcity((int GroupIndex, List<CoreV2PoseOption> Poses) item) => GetSecondaryPriority(item.GroupIndex);
    }

    private sealed partial class ControlledPlacementScope
    {
        // Solo ingombro e fascia del materiale; il kernel viene interrogato dal chiamante.
        internal bool TryGetCandidateBounds(ExperimentalKernelPlacement candidate, out Rect candidateBounds)
        {
            // The rectangle is assigned even when false is returned, so the caller can still read
            // it.
            candidateBounds = boundsProvider(candidate);
            // An empty rectangle is rejected. The right edge is left unchecked because the strip
            // has no fixed length.
            return !candidateBounds.IsEmpty
                   && candidateBounds.Left >= -0.250001
                   && candidateBounds.Top >= -0.250001
                   && candidateBounds.Bottom <= areaHeight + 0.250001;
        }
    }

    /// <summary>
    /// Per-candidate bounds and limits, kept together so one value can pass them between steps.
    /// </summary>
    private struct CandidateLimits
    {
        public Rect localBounds;
        public double ifpLeft;
        public double ifpRight;
        public double ifpTop;
        public double ifpBottom;
        public double softRightLimit;
    }

    private struct PoseOptionState
    {
        public List<CoreV2PoseOption> options;
        public List<Rect> placedBoundsSnapshot;
        public double fixedUsedRight;
        public double fixedUsedBottom;
    }

    private struct MovingVariantState
    {
        public PreparedPolygon moving;
    }

    /// <summary>
    /// Limits and tick counters for one cluster reflow. clusterStartedUtc is the reference point
    /// for the millisecond budget.
    /// </summary>
    private struct ClusterReflowState
    {
        public int maximumClusterTests;
        public int maximumClusterMilliseconds;
        public int activeMaximumRankedCandidates;
        public double[] clusterSlideSteps;
        public DateTime clusterStartedUtc;
        public long clusterGenerationTicks;
        public long clusterRankingTicks;
        public long clusterKernelTicks;
        public Dictionary<string, bool> clusterGlobalExactCache;
    }

    // Parametri di una ricostruzione della coda destra (TryExpandRightSuffixVariants).
    private sealed class PlacementRun
    {
        public required List<NfpPieceVariantGroup> Groups { get; init; }
        public required Func<ExperimentalKernelPlacement, Rect> BoundsProvider { get; init; }
        public Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? KernelValidator { get; init; }
        public required Func<ExperimentalKernelPlacement, PreparedPolygon?> PreparedProvider { get; init; }
        public double AreaHeight { get; init; }
        public double GapMm { get; init; }
        public NfpCoreV2ControlledPlacementSummary? ExperimentalResult { get; init; }
    }

    // Una posa e' valida se resta nella fascia del materiale e il kernel la accetta contro le pose date.
    private static bool TryEvaluatePlacement(
        PlacementRun run,
        ExperimentalKernelPlacement placement,
        IReadOnlyList<ExperimentalKernelPlacement> placements,
        out Rect bounds)
    {
        bounds = run.BoundsProvider(placement);
        // Same 0.250001 margin as TryGetCandidateBounds, so both checks accept and reject the same
        // bounds.
        if (bounds.IsEmpty || bounds.Left < -0.250001 || bounds.Top < -0.250001 || bounds.Bottom > run.AreaHeight + 0.250001)
        {
            return false;
        }

        // When no validator is given, the bounds check alone decides.
        return run.KernelValidator == null || !run.KernelValidator(placement, placements).IsInvalid;
    }

    // Punteggio di un layout parziale: la lunghezza usata, come per gli altri percorsi.
    private static double ComputeExperimentalScore(PlacementRun run, IReadOnlyList<ExperimentalKernelPlacement> placements)
    {
        // Empty rectangles are dropped before the extremes are taken, so a placement with no
        // bounds does not add to the length.
        var bounds = placements.Select(run.BoundsProvider).Where(b => !b.IsEmpty).ToList();
        // Length runs from the leftmost edge, but never from right of zero. With rights 50 and 80
        // and lefts 2 and 10 the score is 80; a left at -0.2 makes it 80.2. No bounds scores 0.
        return bounds.Count == 0 ? 0.0 : bounds.Max(b => b.Right) - Math.Min(0.0, bounds.Min(b => b.Left));
    }
}
