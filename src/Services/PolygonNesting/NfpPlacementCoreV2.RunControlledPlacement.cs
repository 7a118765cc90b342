using PriveVia.Models;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;

namespace PriveVia.Services.PolygonNesting;

internal static partial class NfpPlacementCoreV2
{
    /// <summary>
    /// Returns a summary even when nothing can be placed: with no valid variant it fills Problem
    /// and the timings and returns early. forcedInitialSeedName is a small command string. Text
    /// before an optional '|' is either ORDER:&lt;mode&gt; or the name of a piece to prefer for the
    /// first placement, and text after it holds directives such as
    /// ROT:&lt;piece&gt;:&lt;degrees&gt;, which are also handed to ApplyMutation. The tightening,
    /// repair and final validation phases run only when kernelValidator and boundsProvider are not
    /// null.
    /// </summary>
    public static
#nullable enable
        NfpCoreV2ControlledPlacementSummary
#nullable restore
        RunControlledPlacement(
            IReadOnlyList<PreparedPolygon> variants,
            double areaWidth,
            double areaHeight,
            int maximumPieceCount,
            Func<bool> shouldStop,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            NfpCoreV2SearchOptions? searchOptions = null,
            string? forcedInitialSeedName = null)
    {
        // overall spans the whole call. basePlacementWatch covers only the option parsing,
        // grouping and directed-rotation step below and is stopped before sampling starts.
        var overall = Stopwatch.StartNew();
        var basePlacementWatch = Stopwatch.StartNew();
        // Sums the time spent in every right-expansion rescue attempt of the construction loop; it
        // is written to the summary after the loop and again at the end.
        long expansionElapsedMs = 0;
        // Null options fall back to NfpCoreV2SearchOptions.Default, so every later read of
        // searchOptions works on a real instance.
        searchOptions ??= NfpCoreV2SearchOptions.Default;
        var startupOrderOverride = forcedInitialSeedName?.Trim() ?? string.Empty;
        var structuralOrderMode = startupOrderOverride;
        string? orderDirectives = null;
        // Splits at the first '|'. For "ORDER:SOFT:3:A,B,C|ROT:P1:90", structuralOrderMode becomes
        // "ORDER:SOFT:3:A,B,C" and orderDirectives becomes "ROT:P1:90". Without a '|' the whole
        // trimmed string is the mode and orderDirectives stays null.
        var directiveSeparator = startupOrderOverride.IndexOf('|');
        if (directiveSeparator >= 0)
        {
            structuralOrderMode = startupOrderOverride[..directiveSeparator].Trim();
            // Directives are upper-cased, so any piece name inside them loses its case; the later
            // lookup of that name compares with OrdinalIgnoreCase, so matching still works.
            orderDirectives = startupOrderOverride[(directiveSeparator + 1)..].Trim().ToUpperInvariant();
        }

        string? forcedRotationPieceName = null;
        double? forcedRotationDeg = null;
        // A rotation directive needs exactly three ':' fields, a non-blank name and a number in
        // invariant culture. "ROT:P1:90" gives piece P1 at 90 degrees after NormalizeRotation.
        // "ROT:P1", or a name that itself contains ':', is ignored, and that piece keeps all its
        // rotations.
        if (!string.IsNullOrWhiteSpace(orderDirectives) &&
            orderDirectives.StartsWith("ROT:", StringComparison.OrdinalIgnoreCase))
        {
            var rotationParts = orderDirectives.Split(':');
            if (rotationParts.Length == 3 &&
                !string.IsNullOrWhiteSpace(rotationParts[1]) &&
                double.TryParse(rotationParts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var directedRotation))
            {
                forcedRotationPieceName = rotationParts[1].Trim();
                forcedRotationDeg = NormalizeRotation(directedRotation);
            }
        }

        // An ORDER: prefix selects a structural order, and the rest is upper-cased: "ORDER:width"
        // gives structuralOrderName "WIDTH". The slice start of 6 is the length of "ORDER:".
        var structuralOrderName = structuralOrderMode.StartsWith("ORDER:", StringComparison.OrdinalIgnoreCase)
            ? structuralOrderMode[6..].Trim().ToUpperInvariant()
            : null;
        // Any other non-empty mode is taken as the name of the piece to prefer for the first
        // placement. It keeps its original case and is compared case-insensitively when the first
        // selection is made.
        var forcedAnchorName = structuralOrderName is null && structuralOrderMode.Length > 0
            ? structuralOrderMode
            : null;
        // Set only by a valid SOFT:<n>: order. The window size is the number of lowest-ranked
        // pending pieces scanned on each construction pass.
        var orderKeepsFiniteSoftWindow = false;
        var softOrderWindowSize = 0;

        // EffectiveSearchOptions records the budgets in force as one compact string, for example
        // pc=passes/tests for post compaction, lane=fusa when lane reflow is fused into rotation,
        // and the large-layout pool, seed and progressive limits.
        var summary = new NfpCoreV2ControlledPlacementSummary
        {
            EffectiveSearchOptions =
                $"pc={searchOptions.PostCompactMaximumPasses}/{searchOptions.PostCompactMaximumTests};" +
                $"lane={(searchOptions.FuseLaneIntoRotation ? "fusa" : $"{searchOptions.LaneMaximumPasses}/{searchOptions.LaneMaximumTests}")};" +
                $"rot={searchOptions.RotationMaximumPasses}/{searchOptions.RotationMaximumTests};" +
                $"cluster={searchOptions.ClusterMaximumRounds}/{searchOptions.ClusterMaximumTests}/{searchOptions.ClusterMaximumMilliseconds}ms;" +
                $"large-fast={(searchOptions.LargeLayoutFastBaseline ? "si" : "no")}/pool={searchOptions.LargeLayoutActivePoolSize}/seed={searchOptions.LargeLayoutBaseSeedLimit}/final={searchOptions.LargeLayoutFinalRescueMaximumPendingPieces}/safe={searchOptions.LargeLayoutSafeTailGapMm:0.###}/prog={searchOptions.LargeLayoutProgressiveCompactionMaximumPasses}:{searchOptions.LargeLayoutProgressiveCompactionMaximumPieces}:{searchOptions.LargeLayoutProgressiveCompactionMaximumTests}"
        };
        // A non-positive maximumPieceCount means all distinct pieces, counted over every variant
        // including invalid ones. The grouping below then keeps the largest-area groups, so asking
        // for 5 of 8 valid pieces drops the three smallest. A group's area is the largest absolute
        // signed area among its variants, so the orientation of a contour does not affect its
        // size.
        var requested = maximumPieceCount > 0
            ? maximumPieceCount
            : variants.Select(v => v.Piece).Distinct().Count();
        // Fast-baseline mode turns off rollbacks and backtracking and uses a beam width of 1.
        // Otherwise up to 12 rollbacks and a depth of 3 are allowed. These limits reach the
        // helpers through the context created below.
        int maximumRollbacks = searchOptions.LargeLayoutFastBaseline ? 0 : 12;
        int maximumBacktrackDepth = searchOptions.LargeLayoutFastBaseline ? 0 : 3;
        summary.BeamWidth = searchOptions.LargeLayoutFastBaseline ? 1 : 3;
        summary.AdaptiveBeamSchedule = searchOptions.LargeLayoutFastBaseline ? "1-large-fast" : "3<=8,2<=12,1>12";
        summary.MaximumRollbacks = maximumRollbacks;
        summary.MaximumBacktrackDepth = maximumBacktrackDepth;

        // Le varianti valide vengono raggruppate per pezzo e ordinate per rotazione;
        // i pezzi entrano per area decrescente.
        var groups = variants.Where(v => v.IsValid)
            .GroupBy(v => v.Piece)
            .Select(g => new NfpPieceVariantGroup
            {
                Piece = g.Key,
                Area = g.Max(v => Math.Abs(v.SignedArea)),
                Variants = g.OrderBy(v => NormalizeRotation(v.RotationDeg)).ToList()
            })
            .OrderByDescending(g => g.Area)
            .Take(requested)
            .ToList();

        // When a ROT directive names a piece in the set, that piece is reduced to the single
        // variant within 0.01 degree of the requested angle. If no variant is that close, the
        // group keeps every rotation. The group's Variants list is cleared in place, so sampling
        // and every later phase, including rotation reflow, see only the forced rotation.
        if (!string.IsNullOrWhiteSpace(forcedRotationPieceName) &&
            forcedRotationDeg.HasValue)
        {
            var directedGroup = groups.FirstOrDefault(g =>
                string.Equals(g.Piece.Name, forcedRotationPieceName, StringComparison.OrdinalIgnoreCase));
            if (directedGroup is not null)
            {
                var directedVariant = directedGroup.Variants
                    .OrderBy(v => RotationDistance(v.RotationDeg, forcedRotationDeg.Value))
                    .FirstOrDefault(v =>
                        RotationDistance(v.RotationDeg, forcedRotationDeg.Value) <= 0.01);
                if (directedVariant is not null)
                {
                    directedGroup.Variants.Clear();
                    directedGroup.Variants.Add(directedVariant);
                }
            }
        }

        // Preparation time ends here. structuralWatch then measures the construction loop, or only
        // the early exit when no group exists.
        basePlacementWatch.Stop();
        summary.PreparationElapsedMs = basePlacementWatch.ElapsedMilliseconds;
        var structuralWatch = Stopwatch.StartNew();
        summary.RequestedPieces = groups.Count;
        // An empty input, or one where every variant is invalid, gives no groups. The summary then
        // returns with RequestedPieces 0 and Problem set, and skips every phase.
        if (groups.Count == 0)
        {
            summary.Problem = "nessun pezzo valido";
            structuralWatch.Stop();
            overall.Stop();
            summary.BasePlacementElapsedMs = structuralWatch.ElapsedMilliseconds;
            summary.TotalElapsedMs = overall.ElapsedMilliseconds;
            return summary;
        }

        // cache is filled by the helpers that receive it through the context; its final size is
        // reported as CacheEntries.
        var cache = new Dictionary<NfpCoreV2CacheKey, NfpCoreV2CacheEntry>();
        var variantSamples = new Dictionary<PreparedPolygon, IReadOnlyList<Point>>();
        // Each remaining variant's outer contour is sampled once here and reused through the
        // context. Fast-baseline mode caps the samples at the smaller of MaximumSamplesPerContour
        // and 14, so each contour contributes fewer points.
        var sampleLimit = searchOptions.LargeLayoutFastBaseline
            ? Math.Min(MaximumSamplesPerContour, 14)
            : MaximumSamplesPerContour;
        foreach (var variant in groups.SelectMany(g => g.Variants))
        {
            variantSamples[variant] = Sample(variant.OuterContour, sampleLimit);
        }

        summary.NfpSampleCacheVariants = variantSamples.Count;

        // placedVariants runs parallel to summary.Placements during construction. Every add or
        // remove on one is matched on the other, including the tentative lookahead placements and
        // the expansion rollback, so an index addresses the same piece in both.
        var placedVariants = new List<PreparedPolygon>();
        var effectiveOrder = new List<string>();
        var attemptOrder = new List<string>();
        var constraintSelected = new List<string>();
        var poseCounts = new List<string>();
        // choiceStack holds one frame for each selection committed by the constraint scan. An
        // accepted expansion rescue clears it.
        var choiceStack = new Stack<CoreV2ChoiceFrame>();
        // Per-piece timing and counter tuples, filled by the pose helpers through the context, are
        // rendered into BasePieceTrace and CacheBuildTrace after the loop.
        var basePieceProfile = new Dictionary<string, (long Ms, int Calls, int Fast, int Checks, int Misses, int Options)>();
        var cacheBuildProfile = new Dictionary<string, (long Ms, int Calls, int Contacts, int Vertices)>();
        // Exact-check results keyed by string and shared through the context during construction.
        // The cluster phase builds its own dictionary of the same shape.
        var baseGlobalExactCache = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Stato condiviso con le funzioni di posa, espansione, backtracking e cluster:
        // pending e i contatori restano variabili del metodo, ma vivono nel contesto.
        var context = new ControlledPlacementContext
        {
            summary = summary,
            groups = groups,
            searchOptions = searchOptions,
            areaWidth = areaWidth,
            areaHeight = areaHeight,
            shouldStop = shouldStop,
            kernelValidator = kernelValidator,
            boundsProvider = boundsProvider,
            cache = cache,
            variantSamples = variantSamples,
            cacheBuildProfile = cacheBuildProfile,
            placedVariants = placedVariants,
            pending = Enumerable.Range(0, groups.Count).ToList(),
            effectiveOrder = effectiveOrder,
            attemptOrder = attemptOrder,
            choiceStack = choiceStack,
            basePieceProfile = basePieceProfile,
            baseGlobalExactCache = baseGlobalExactCache,
            maximumRollbacks = maximumRollbacks,
            maximumBacktrackDepth = maximumBacktrackDepth,
            forcedAnchorName = forcedAnchorName
        };
        // These refs alias fields of context. Increments made inside the context helpers are
        // therefore read here without copying back, and the assignment pending = pendingBefore in
        // the expansion rollback replaces the list held by the context as well.
        ref var pending = ref context.pending;
        ref var cacheBuildElapsedMs = ref context.cacheBuildElapsedMs;
        ref var baseCandidateGenerationElapsedMs = ref context.baseCandidateGenerationElapsedMs;
        ref var baseCandidateEvaluationElapsedMs = ref context.baseCandidateEvaluationElapsedMs;
        ref var baseKernelValidationElapsedMs = ref context.baseKernelValidationElapsedMs;
        ref var baseKernelOriginalPlacementRefs = ref context.baseKernelOriginalPlacementRefs;
        ref var baseKernelFilteredPlacementRefs = ref context.baseKernelFilteredPlacementRefs;
        ref var baseKernelNoNeighbourSkips = ref context.baseKernelNoNeighbourSkips;
        ref var baseKernelNeighbourBufferReuses = ref context.baseKernelNeighbourBufferReuses;
        ref var baseTouchOriginalRefs = ref context.baseTouchOriginalRefs;
        ref var baseTouchFilteredRefs = ref context.baseTouchFilteredRefs;
        // structuralOrder stays null in dynamic mode. structuralOrderRank maps a group index to
        // its position in the accepted order and drives both the soft-window and the strict
        // ordered selection.
        List<int>? structuralOrder = null;
        Dictionary<int, int>? structuralOrderRank = null;
        if (!string.IsNullOrWhiteSpace(structuralOrderName))
        {
            string? explicitPermutation = null;
            // SOFT:<n>:<names> gives a window size and an explicit permutation; SOFT:3:A,B,C scans
            // three pending pieces per pass. A missing, unparsable or non-positive window leaves
            // explicitPermutation null. The switch below then meets a name starting with SOFT,
            // returns no order, and the run falls back to dynamic mode.
            if (structuralOrderName.StartsWith("SOFT:", StringComparison.OrdinalIgnoreCase))
            {
                var softOrder = structuralOrderName[5..];
                var softSeparator = softOrder.IndexOf(':');
                if (softSeparator > 0 &&
                    int.TryParse(softOrder[..softSeparator], out var softWindowSize) &&
                    softWindowSize > 0)
                {
                    orderKeepsFiniteSoftWindow = true;
                    softOrderWindowSize = Math.Max(1, softWindowSize);
                    explicitPermutation = softOrder[(softSeparator + 1)..];
                }
            }
            else if (structuralOrderName.StartsWith("EXPLICIT:", StringComparison.OrdinalIgnoreCase))
            {
                // EXPLICIT: takes the rest as a comma list of piece names in placement order.
                explicitPermutation = structuralOrderName[9..];
            }

            IEnumerable<int> orderEnumerable;
            if (explicitPermutation is not null)
            {
                var requestedNames = explicitPermutation.Split(
                    ',',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Names map case-insensitively to the first group index that carries them. Groups
                // sharing a name therefore cannot all be named, and an explicit order over such
                // groups cannot reach full length.
                var indexByName = Enumerable.Range(0, groups.Count)
                    .GroupBy(i => groups[i].Piece.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                var explicitOrder = new List<int>(groups.Count);
                var usedGroups = new HashSet<int>();
                // Unknown names and repeats are skipped. With groups A, B and C, "C,A,C,B" gives
                // the indices of C, A and B. "C,A" gives two entries and is rejected below because
                // it does not cover every group.
                foreach (var requestedName in requestedNames)
                {
                    if (indexByName.TryGetValue(requestedName, out var matchedIndex) && usedGroups.Add(matchedIndex))
                    {
                        explicitOrder.Add(matchedIndex);
                    }
                }

                orderEnumerable = explicitOrder.Count != groups.Count
                    ? Enumerable.Empty<int>()
                    : explicitOrder;
            }
            else
            {
                // Built-in orders rank all groups. AREA sorts by area. WIDTH and HEIGHT sort by
                // bounding box, with the other side as the tie-break. PERIMETER uses the outer
                // contour length of the first variant, with area as the tie-break. MIXED uses area
                // times variant count, with the name as the tie-break. ALTERNATE comes from the
                // context. Any other name gives an empty sequence. LINQ sorting is stable, so
                // remaining ties keep the area-descending group order.
                orderEnumerable = structuralOrderName switch
                {
                    "AREA" => Enumerable.Range(0, groups.Count).OrderByDescending(i => groups[i].Area),
                    "WIDTH" => Enumerable.Range(0, groups.Count)
                        .OrderByDescending(i => groups[i].Piece.Bounds.Width)
                        .ThenByDescending(i => groups[i].Piece.Bounds.Height),
                    "HEIGHT" => Enumerable.Range(0, groups.Count)
                        .OrderByDescending(i => groups[i].Piece.Bounds.Height)
                        .ThenByDescending(i => groups[i].Piece.Bounds.Width),
                    "PERIMETER" => Enumerable.Range(0, groups.Count)
                        .OrderByDescending(i => PolylineLength(groups[i].Variants[0].OuterContour))
                        .ThenByDescending(i => groups[i].Area),
                    "MIXED" => Enumerable.Range(0, groups.Count)
                        .OrderByDescending(i => groups[i].Area * (double)groups[i].Variants.Count)
                        .ThenBy(i => groups[i].Piece.Name, StringComparer.OrdinalIgnoreCase),
                    "ALTERNATE" => context.BuildAlternatingOrder(),
                    _ => Enumerable.Empty<int>()
                };
            }

            // An order is accepted only if it holds one entry per group. Otherwise structuralOrder
            // is reset, ranks stay null and the run is marked dynamic with an unrecognized-order
            // trace.
            structuralOrder = orderEnumerable.ToList();
            if (structuralOrder.Count == groups.Count)
            {
                // Directives are applied to the full order before ranks are assigned, so the ranks
                // reflect whatever ApplyMutation changes.
                ApplyMutation(structuralOrder, orderDirectives);
                // Rank is the position in the final order. For the order [2, 0, 1], group 2 gets
                // rank 0, group 0 gets rank 1 and group 1 gets rank 2.
                structuralOrderRank = structuralOrder
                    .Select((groupIndex, rank) => (groupIndex, rank))
                    .ToDictionary(x => x.groupIndex, x => x.rank);
                summary.StructuralOrderMode = string.IsNullOrWhiteSpace(orderDirectives)
                    ? structuralOrderName
                    : structuralOrderName + "|" + orderDirectives;
                // The trace lists each piece in order with its area, width, height, perimeter and
                // variant count, formatted to one decimal.
                summary.StructuralOrderTrace = string.Join(">", structuralOrder.Select(i =>
                    $"{groups[i].Piece.Name}:a={groups[i].Area:0.#};w={groups[i].Piece.Bounds.Width:0.#};h={groups[i].Piece.Bounds.Height:0.#};p={PolylineLength(groups[i].Variants[0].OuterContour):0.#};n={groups[i].Variants.Count}"));
                if (orderKeepsFiniteSoftWindow)
                {
                    // The reported window is clamped to the group count. The scan below also
                    // clamps it to the pending count on each pass.
                    summary.SoftOrderWindowSize = Math.Min(softOrderWindowSize, groups.Count);
                }
            }
            else
            {
                structuralOrder = null;
                summary.StructuralOrderMode = "dynamic";
                summary.StructuralOrderTrace = "ordine non riconosciuto";
            }
        }

        context.structuralOrderRank = structuralOrderRank;
        // Each pass scans candidate pieces for poses. If none has a pose, it tries expansion or
        // backtracking; otherwise it selects one piece and commits its best pose. The loop ends
        // when nothing is pending, on timeout, or when neither rescue nor backtracking can
        // proceed.
        while (pending.Count > 0 && !summary.TimedOut)
        {
            summary.ConstraintScans++;
            var candidates = new List<(int GroupIndex, List<CoreV2PoseOption> Poses)>();
            IEnumerable<int> evaluationPending = pending;
            List<int>? evaluationWindow = null;
            // Soft-window mode scans only the lowest-ranked pending pieces. With a window of 3 and
            // 10 pieces pending, the three pending pieces with the smallest ranks are scanned. A
            // pending index missing from the rank map sorts last through int.MaxValue.
            if (orderKeepsFiniteSoftWindow && structuralOrderRank is not null)
            {
                summary.SoftOrderWindowScans++;
                var windowSize = Math.Max(1, Math.Min(softOrderWindowSize, pending.Count));
                evaluationWindow = pending
                    .OrderBy(index => structuralOrderRank.GetValueOrDefault(index, int.MaxValue))
                    .Take(windowSize)
                    .ToList();
                evaluationPending = evaluationWindow;
            }
            else if (searchOptions.LargeLayoutFastBaseline)
            {
                // Fast-baseline mode limits the scan to an active pool of at least 4 pieces:
                // highest GetPlacementPriority first, with fewer EstimatedInstances winning ties.
                summary.PoolPasses++;
                var poolSize = Math.Max(4, searchOptions.LargeLayoutActivePoolSize);
                evaluationPending = pending
                    .OrderByDescending(context.GetPlacementPriority)
                    .ThenBy(context.EstimatedInstances)
                    .Take(poolSize)
                    .ToList();
            }

            foreach (var candidateIndex in evaluationPending)
            {
                // The pose limit is resolved again for each candidate because
                // ResolveBaselineBeamWidth receives the summary, whose counters change as pose
                // collection runs.
                var poseLimit = ResolveBaselineBeamWidth(searchOptions, summary);
                var poses = context.CollectPoseOptions(candidateIndex, poseLimit, false);
                candidates.Add((candidateIndex, poses));
                // Every scanned piece adds a name:count entry to poseCounts. Only the first 48
                // entries are written to the summary.
                poseCounts.Add($"{groups[candidateIndex].Piece.Name}:{poses.Count}");
                // TimedOut is read right after each pose collection, so a timeout stops the scan
                // at once. The check after the loop then leaves the construction phase before any
                // selection is made.
                if (summary.TimedOut)
                {
                    break;
                }
            }

            if (summary.TimedOut)
            {
                break;
            }

            // Pieces with zero poses stay pending. They can be scanned again on later passes once
            // the placements around them change.
            var playable = candidates.Where(item => item.Poses.Count > 0).ToList();
            // When the whole soft window is blocked but more pieces are pending, the rest are
            // scanned in rank order and appended to candidates. A blocked window therefore does
            // not end construction while a later-ranked piece still fits. The fallback runs only
            // after the window scan.
            if (playable.Count == 0 && orderKeepsFiniteSoftWindow &&
                structuralOrderRank is not null && evaluationWindow is not null &&
                evaluationWindow.Count < pending.Count)
            {
                var softWindowSet = new HashSet<int>(evaluationWindow);
                var fallbackPending = pending
                    .Where(index => !softWindowSet.Contains(index))
                    .OrderBy(index => structuralOrderRank.GetValueOrDefault(index, int.MaxValue))
                    .ToList();
                summary.SoftOrderFallbackScans++;
                summary.SoftOrderFallbackPiecesEvaluated += fallbackPending.Count;
                foreach (var fallbackIndex in fallbackPending)
                {
                    var poseLimit = ResolveBaselineBeamWidth(searchOptions, summary);
                    var poses = context.CollectPoseOptions(fallbackIndex, poseLimit, false);
                    candidates.Add((fallbackIndex, poses));
                    poseCounts.Add($"{groups[fallbackIndex].Piece.Name}:{poses.Count}");
                    if (summary.TimedOut)
                    {
                        break;
                    }
                }

                if (summary.TimedOut)
                {
                    break;
                }

                playable = candidates.Where(item => item.Poses.Count > 0).ToList();
            }

            // deferred counts every scanned piece without a pose, including those from the soft
            // fallback, and is added to PoolDeferred.
            var deferred = candidates.Count(item => item.Poses.Count == 0);
            if (deferred > 0)
            {
                summary.PoolDeferred += deferred;
            }

            // No piece has a pose. The code first tries a rescue placement through
            // TryPlaceRightExpansion, then backtracking, and stops only if both fail.
            if (playable.Count == 0)
            {
                var expansionWatch = Stopwatch.StartNew();
                // The rescue is told whether it may act in this state. With
                // LargeLayoutFinalRescueMaximumPendingPieces at 3, it gets true with 3 pieces
                // pending and false with 5; the setting is raised to at least 1.
                // TryPlaceRightExpansion is not called at all when AllowExpansionRescue is off,
                // and allowExpansion is then false.
                var allowExpansionForThisState = pending.Count <= Math.Max(
                    1,
                    searchOptions.LargeLayoutFinalRescueMaximumPendingPieces);
                int expansionGroupIndex = -1;
                CoreV2PoseOption? expansionPose = null;
                var allowExpansion = searchOptions.AllowExpansionRescue &&
                                     context.TryPlaceRightExpansion(
                                         out expansionGroupIndex,
                                         out expansionPose,
                                         allowExpansionForThisState);
                expansionWatch.Stop();
                expansionElapsedMs += expansionWatch.ElapsedMilliseconds;

                if (allowExpansion && expansionPose is not null)
                {
                    // The list sizes and a copy of pending are captured before the tentative
                    // commit, so a rejected rescue can be undone to exactly this state.
                    var placementCount = summary.Placements.Count;
                    var variantCount = placedVariants.Count;
                    var orderCount = effectiveOrder.Count;
                    var pendingBefore = new List<int>(pending);
                    summary.Placements.Add(expansionPose.Placement);
                    placedVariants.Add(expansionPose.Variant);
                    effectiveOrder.Add(groups[expansionGroupIndex].Piece.Name);
                    constraintSelected.Add(groups[expansionGroupIndex].Piece.Name + "[expand]");
                    // commitAccepted starts false if the rescued piece was not pending, which
                    // forces the rollback below.
                    var removed = pending.Remove(expansionGroupIndex);

                    var commitAccepted = removed;
                    // With a bounds provider, the rescued placement must lie inside the area
                    // within a 0.25 mm tolerance, and FrontierRightMm then grows to the rightmost
                    // placed edge. Without a bounds provider, the commit is accepted once the
                    // piece leaves pending.
                    if (removed && boundsProvider is not null)
                    {
                        var expansionBounds = boundsProvider(expansionPose.Placement);
                        commitAccepted =
                            expansionBounds.Left >= -0.250001 &&
                            expansionBounds.Top >= -0.250001 &&
                            expansionBounds.Right <= areaWidth + 0.250001 &&
                            expansionBounds.Bottom <= areaHeight + 0.250001;
                        if (commitAccepted)
                        {
                            summary.FrontierRightMm = Math.Max(
                                summary.FrontierRightMm,
                                summary.Placements.Max(v => boundsProvider(v).Right));
                        }
                    }

                    // The rollback trims placements, variants and effective order back to the
                    // captured sizes. It restores pending through the ref alias, so the context
                    // also sees the earlier list.
                    if (!commitAccepted)
                    {
                        while (summary.Placements.Count > placementCount)
                        {
                            summary.Placements.RemoveAt(summary.Placements.Count - 1);
                        }

                        while (placedVariants.Count > variantCount)
                        {
                            placedVariants.RemoveAt(placedVariants.Count - 1);
                        }

                        while (effectiveOrder.Count > orderCount)
                        {
                            effectiveOrder.RemoveAt(effectiveOrder.Count - 1);
                        }

                        pending = pendingBefore;
                        summary.ExpansionCommitRollbacks++;
                    }
                    else
                    {
                        // An accepted rescue empties choiceStack, counting a beam reset when
                        // frames existed, so later backtracking starts only from frames pushed
                        // after the rescue.
                        if (choiceStack.Count > 0)
                        {
                            summary.ExpansionBeamResets++;
                            choiceStack.Clear();
                        }
                        summary.ExpansionCommitted++;
                        summary.PoolPassesWithoutProgress = 0;
                    }

                    // Only an accepted rescue restarts the scan. A rejected one falls through to
                    // backtracking.
                    if (commitAccepted)
                    {
                        continue;
                    }
                }

                // When TryBacktrack reports success, the scan starts again from the state it
                // leaves. Otherwise the pass counts as without progress, and construction ends
                // with pieces still pending.
                if (context.TryBacktrack())
                {
                    continue;
                }

                summary.PoolPassesWithoutProgress++;
                break;
            }

            (int GroupIndex, List<CoreV2PoseOption> Poses) selected;
            // Soft-window selection prefers the most constrained piece: fewest poses, then lowest
            // best-pose score, then structural rank. Poses[0] is the pose committed for a
            // selection, so its Score stands for the piece in every ranking below.
            if (orderKeepsFiniteSoftWindow && structuralOrderRank is not null)
            {
                var ranked = playable
                    .OrderBy(item => item.Poses.Count)
                    .ThenBy(item => item.Poses[0].Score)
                    .ThenBy(item => structuralOrderRank.GetValueOrDefault(item.GroupIndex, int.MaxValue))
                    .ThenByDescending(item => item.Poses[0].Score)
                    .ToList();
                selected = ranked.First();

                // On the first placement the summary records which piece started and under which
                // ordering mode.
                if (summary.Placements.Count == 0)
                {
                    summary.InitialFastChoice = groups[selected.GroupIndex].Piece.Name;
                    summary.InitialDifficulty = "ordine-soft=" + summary.StructuralOrderMode;
                }
            }
            else if (structuralOrderRank is not null)
            {
                // In strict structural order, the lowest rank among the playable pieces wins. Pose
                // count and score only break ties between equal ranks.
                var ranked = playable
                    .OrderBy(item => structuralOrderRank.GetValueOrDefault(item.GroupIndex, int.MaxValue))
                    .ThenBy(item => item.Poses.Count)
                    .ThenBy(item => item.Poses[0].Score)
                    .ToList();
                selected = ranked.First();

                // Records the starting piece and the strict ordering mode for the first placement.
                if (summary.Placements.Count == 0)
                {
                    summary.InitialFastChoice = groups[selected.GroupIndex].Piece.Name;
                    summary.InitialDifficulty = "ordine-strutturale=" + summary.StructuralOrderMode;
                }
            }
            else if (summary.Placements.Count == 0)
            {
                // For the first dynamic placement, the piece with the highest IsoGroupScarcity
                // starts, then the one with the fewest poses, then the lowest score. A forced
                // anchor overrides this only when that piece is playable.
                var ranked = playable
                    .OrderByDescending(context.IsoGroupScarcity)
                    .ThenBy(item => item.Poses.Count)
                    .ThenBy(item => item.Poses[0].Score)
                    .ToList();
                selected = ranked.First();
                if (!string.IsNullOrWhiteSpace(forcedAnchorName))
                {
                    var directedSelection = playable.FirstOrDefault(item =>
                        string.Equals(
                            groups[item.GroupIndex].Piece.Name,
                            forcedAnchorName,
                            StringComparison.OrdinalIgnoreCase));
                    // A default tuple from FirstOrDefault has null Poses, and this check reads
                    // that as the anchor being absent.
                    if (directedSelection.Poses is not null && directedSelection.Poses.Count > 0)
                    {
                        selected = directedSelection;
                    }
                }

                summary.InitialFastChoice = groups[selected.GroupIndex].Piece.Name;
                // The rest of this branch builds diagnostics only; selected is not changed by any
                // of it.
                var allRanked = playable
                    .OrderByDescending(context.IsoGroupScarcity)
                    .ThenBy(item => item.Poses.Count)
                    .ThenBy(item => item.Poses[0].Score)
                    .ToList();
                summary.InitialDifficulty = string.Join("|",
                    allRanked.Select(item =>
                        $"{groups[item.GroupIndex].Piece.Name}:poses={item.Poses.Count};scarcity={context.IsoGroupScarcity(item):0.000};inst={context.EstimatedInstances(item)};area={context.AreaKey(item.GroupIndex):0.#};w={context.WidthKey(item.GroupIndex):0.#};h={context.HeightKey(item.GroupIndex):0.#};score={item.Poses[0].Score:0.#}"));

                var initialSeeds = allRanked.ToList();
                var allSeeds = initialSeeds.Take(8).ToList();
                summary.MultiSeedDiagnosticCount = allSeeds.Count;
                // The baseline rank is 1-based within the top eight. A forced anchor outside them
                // gives 0, because FindIndex returns -1.
                summary.MultiSeedBaselineRank = allSeeds.FindIndex(item => item.GroupIndex == selected.GroupIndex) + 1;
                summary.MultiSeedCandidates = allSeeds.Count == 0
                    ? "-"
                    : string.Join("|", allSeeds.Select((item, rank) =>
                        $"#{rank + 1}:{groups[item.GroupIndex].Piece.Name}:poses={item.Poses.Count};difficulty={context.GetPlacementPriority(item.GroupIndex):0.###};score={item.Poses[0].Score:0.#}"));
                // MultiSeedOrderedSeeds lists every playable piece name in the initial ranking
                // order, without blank names or duplicates.
                summary.MultiSeedOrderedSeeds.Clear();
                summary.MultiSeedOrderedSeeds.AddRange(initialSeeds
                    .Where(item => item.Poses.Count > 0)
                    .Select(item => groups[item.GroupIndex].Piece.Name)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.Ordinal));
                // A pilot seed is one of the top eight whose placement priority is at most 1.35
                // times that of the selected piece and whose best score is lower. A baseline
                // priority of 20 admits 26 (ratio 1.3) but not 28 (1.4). With a selected score of
                // 400 and a pilot score of 340, the reported gain is 15 percent.
                if (allSeeds.Count > 1)
                {
                    // Both denominators are raised to at least 1, which keeps the ratio and the
                    // percentage finite.
                    var baselineDifficulty = Math.Max(1, context.GetPlacementPriority(selected.GroupIndex));
                    var bestInitialScore = Math.Max(1, selected.Poses[0].Score);
                    var realistic = allSeeds
                        .Select((item, index) => new
                        {
                            Item = item,
                            Rank = index + 1,
                            Difficulty = context.GetPlacementPriority(item.GroupIndex),
                            Best = item.Poses[0].Score,
                            Ratio = context.GetPlacementPriority(item.GroupIndex) / baselineDifficulty
                        })
                        .Where(x => x.Ratio <= 1.35 && x.Best < selected.Poses[0].Score)
                        .OrderBy(x => x.Best)
                        .ThenByDescending(x => x.Difficulty)
                        .ThenBy(x => x.Rank)
                        .FirstOrDefault();
                    if (realistic is not null)
                    {
                        summary.MultiSeedPilotSeed = groups[realistic.Item.GroupIndex].Piece.Name;
                        summary.MultiSeedPilotRank = realistic.Rank;
                        summary.MultiSeedPilotDifficultyRatio = realistic.Ratio;
                        summary.MultiSeedPilotScoreGainPercent = 100.0 * (bestInitialScore - realistic.Best) / bestInitialScore;
                        summary.MultiSeedPilotReason = $"score-iniziale migliore con difficolta={realistic.Ratio * 100.0:0.#}% baseline";
                        // The second pilot uses the same filter and ordering, excluding the first
                        // pilot's group.
                        var realisticSecond = allSeeds
                            .Select((item, index) => new
                            {
                                Item = item,
                                Rank = index + 1,
                                Difficulty = context.GetPlacementPriority(item.GroupIndex),
                                Best = item.Poses[0].Score,
                                Ratio = context.GetPlacementPriority(item.GroupIndex) / baselineDifficulty
                            })
                            .Where(x => x.Item.GroupIndex != realistic.Item.GroupIndex &&
                                        x.Ratio <= 1.35 && x.Best < selected.Poses[0].Score)
                            .OrderBy(x => x.Best)
                            .ThenByDescending(x => x.Difficulty)
                            .ThenBy(x => x.Rank)
                            .FirstOrDefault();
                        if (realisticSecond is not null)
                        {
                            summary.MultiSeedSecondPilotSeed = groups[realisticSecond.Item.GroupIndex].Piece.Name;
                            summary.MultiSeedSecondPilotRank = realisticSecond.Rank;
                            summary.MultiSeedSecondPilotDifficultyRatio = realisticSecond.Ratio;
                            summary.MultiSeedSecondPilotScoreGainPercent = 100.0 * (bestInitialScore - realisticSecond.Best) / bestInitialScore;
                            summary.MultiSeedSecondPilotReason =
                                $"secondo score iniziale utile con difficolta={realisticSecond.Ratio * 100.0:0.#}% baseline";
                        }
                        else
                        {
                            summary.MultiSeedSecondPilotReason = "nessun secondo alternativo supera la soglia conservativa del 35%";
                        }
                    }
                    else
                    {
                        summary.MultiSeedPilotReason = "nessun alternativo supera la soglia conservativa del 35%";
                        summary.MultiSeedSecondPilotReason = "primo pilota non disponibile";
                    }
                }
            }
            else if (searchOptions.LargeLayoutFastBaseline)
            {
                // Costo adattivo: non costruisce la frontiera successiva per ogni coppia.
                // Conserva un ordinamento locale e un budget di poses ridotto sui layout grandi.
                selected = playable
                    .OrderBy(item => item.Poses.Count)
                    .ThenByDescending(item => context.AreaKey(item.GroupIndex))
                    .ThenBy(item => item.Poses[0].Score)
                    .First();
            }
            else if (pending.Count > 1)
            {
                // Lookahead applies when more than one piece is pending. Each shortlisted
                // candidate is placed tentatively, and the pieces most likely to be blocked next
                // are probed for remaining poses.
                summary.LookaheadScans++;
                // The lookahead budget compares the kernel checks made since this point with
                // LookaheadCheckLimit. Reaching it marks the scan truncated and stops further
                // probes.
                var evalStart = summary.KernelChecks;
                var placementCount = summary.Placements.Count;

                // Beam adattivo: tre candidati fino a otto pezzi posati, due fino a dodici,
                // poi uno solo; i pezzi futuri valutati sono due fino a dieci, poi uno.
                var gap = placementCount < 8 ? 3 : placementCount < 12 ? 2 : 1;
                var beam = placementCount < 10 ? 2 : 1;
                var lookaheadLimit = summary.LookaheadCheckLimit;
                // Shortlist by fewest poses, then higher scarcity, then lower score. At 9 placed
                // pieces, gap is 2 and beam is 2, so two candidates are tried with two future
                // probes each. At 10 placed pieces, it is two candidates with one probe each.
                var lookaheadCandidates = playable
                    .OrderBy(item => item.Poses.Count)
                    .ThenByDescending(context.IsoGroupScarcity)
                    .ThenBy(item => item.Poses[0].Score)
                    .Take(gap)
                    .ToList();
                summary.LookaheadCandidates += lookaheadCandidates.Count;

                var lookaheadResults =
                    new List<((int GroupIndex, List<CoreV2PoseOption> Poses) Cand, int Zero, int Poses, double Score)>();
                foreach (var item in lookaheadCandidates)
                {
                    if (summary.KernelChecks - evalStart >= lookaheadLimit)
                    {
                        summary.LookaheadTruncated = true;
                        break;
                    }

                    // The candidate's best pose is appended to both parallel lists, so the probes
                    // see it as an obstacle. It is removed below before any break, so no tentative
                    // placement survives the lookahead.
                    var bestPose = item.Poses[0];
                    summary.LookaheadStates++;
                    summary.Placements.Add(bestPose.Placement);
                    placedVariants.Add(bestPose.Variant);

                    var zeroCount = 0;
                    var poseCount = 0;
                    // Future pieces come from all scanned candidates, including those with no
                    // pose, which sort last through int.MaxValue. At most beam of them are probed.
                    var futureCandidates = candidates
                        .Where(other => other.GroupIndex != item.GroupIndex)
                        .OrderBy(other => other.Poses.Count == 0 ? int.MaxValue : other.Poses.Count)
                        .ThenByDescending(context.IsoGroupScarcity)
                        .Take(beam)
                        .Select(other => other.GroupIndex)
                        .ToList();
                    summary.LookaheadFuturePieces += futureCandidates.Count;

                    foreach (var futureGroup in futureCandidates)
                    {
                        if (summary.KernelChecks - evalStart >= lookaheadLimit)
                        {
                            summary.LookaheadTruncated = true;
                            break;
                        }

                        // A probe asks for a single pose: an empty result raises zeroCount,
                        // otherwise the count is added to poseCount.
                        var futurePoses = context.CollectPoseOptions(
                            futureGroup,
                            1,
                            true
                        );
                        if (futurePoses.Count == 0)
                        {
                            zeroCount++;
                        }
                        else
                        {
                            poseCount += futurePoses.Count;
                        }
                        if (summary.TimedOut)
                        {
                            break;
                        }
                    }

                    summary.Placements.RemoveAt(summary.Placements.Count - 1);
                    placedVariants.RemoveAt(placedVariants.Count - 1);
                    if (summary.TimedOut)
                    {
                        break;
                    }

                    lookaheadResults.Add((item, zeroCount, poseCount, bestPose.Score));

                    if (summary.LookaheadTruncated)
                    {
                        break;
                    }
                }

                if (summary.TimedOut)
                {
                    break;
                }

                if (lookaheadResults.Count > 0)
                {
                    // The winner leaves the fewest future pieces without a pose. After that come
                    // the most future poses, the fewest own poses, higher scarcity and lower
                    // score. If candidate A blocks one future piece and B blocks none, B wins even
                    // when A scores better.
                    var best = lookaheadResults
                        .OrderBy(r => r.Zero)
                        .ThenByDescending(r => r.Poses)
                        .ThenBy(r => r.Cand.Poses.Count)
                        .ThenByDescending(r => context.IsoGroupScarcity(r.Cand))
                        .ThenBy(r => r.Score)
                        .First();
                    selected = best.Cand;
                    summary.LookaheadFutureZeroPoses += best.Zero;
                    // The number logged after scarcity= is the winner's summed future pose count
                    // from the lookahead.
                    summary.LookaheadSelected +=
                        $"{(summary.LookaheadSelected.Length == 0 ? string.Empty : ">")}{groups[selected.GroupIndex].Piece.Name}(zero={best.Zero},scarcity={best.Poses})";
                }
                else
                {
                    // No result means the budget ran out before the first candidate. Selection
                    // falls back to the plain constrained ordering and is logged as fallback.
                    summary.LookaheadTruncated = true;
                    selected = playable
                        .OrderBy(item => item.Poses.Count)
                        .ThenByDescending(context.IsoGroupScarcity)
                        .ThenBy(item => item.Poses[0].Score)
                        .First();
                    summary.LookaheadSelected +=
                        $"{(summary.LookaheadSelected.Length == 0 ? string.Empty : ">")}{groups[selected.GroupIndex].Piece.Name}(fallback)";
                }
            }
            else
            {
                // With a single piece pending, no lookahead is needed and the constrained ordering
                // decides.
                selected = playable
                    .OrderBy(item => item.Poses.Count)
                    .ThenByDescending(context.IsoGroupScarcity)
                    .ThenBy(item => item.Poses[0].Score)
                    .First();
            }

            // An empty pose list ends construction instead of indexing Poses[0] below.
            if (selected.Poses is null || selected.Poses.Count == 0)
            {
                break;
            }

            var groupIndex = selected.GroupIndex;
            constraintSelected.Add(groups[groupIndex].Piece.Name);
            summary.BeamStates += selected.Poses.Count;
            // The frame stores the placement count and the pending list before this commit, the
            // full pose list, and 1 as the next alternative, since pose 0 is committed now.
            // Backtracking reaches these values through choiceStack in the context.
            var choiceFrame = new CoreV2ChoiceFrame
            {
                PlacementCountBefore = summary.Placements.Count,
                PendingBefore = new List<int>(pending),
                GroupIndex = groupIndex,
                Alternatives = selected.Poses,
                NextAlternativeIndex = 1
            };
            choiceStack.Push(choiceFrame);
            var pose = selected.Poses[0];
            summary.Placements.Add(pose.Placement);
            placedVariants.Add(pose.Variant);
            effectiveOrder.Add(groups[groupIndex].Piece.Name);
            pending.Remove(groupIndex);
        }

        // Construction timings and kernel counters, accumulated in the context and read through
        // the ref aliases, are copied into the summary.
        structuralWatch.Stop();
        summary.BasePlacementElapsedMs = structuralWatch.ElapsedMilliseconds;
        summary.BaseCandidateGenerationElapsedMs = baseCandidateGenerationElapsedMs;
        summary.BaseCandidateEvaluationElapsedMs = baseCandidateEvaluationElapsedMs;
        summary.BaseKernelValidationElapsedMs = baseKernelValidationElapsedMs;
        summary.BaseKernelOriginalPlacementRefs = baseKernelOriginalPlacementRefs;
        summary.BaseKernelFilteredPlacementRefs = baseKernelFilteredPlacementRefs;
        summary.BaseKernelNoNeighbourSkips = baseKernelNoNeighbourSkips;
        summary.BaseKernelNeighbourBufferReuses = baseKernelNeighbourBufferReuses;
        summary.BaseTouchOriginalRefs = baseTouchOriginalRefs;
        summary.BaseTouchFilteredRefs = baseTouchFilteredRefs;
        summary.CacheBuildElapsedMs = cacheBuildElapsedMs;
        // CacheBuildTrace shows the 16 slowest cache builds by milliseconds, with the key breaking
        // ties. BasePieceTrace below lists every piece in the same order, without a limit.
        summary.CacheBuildTrace = cacheBuildProfile.Count == 0
            ? "-"
            : string.Join("|", cacheBuildProfile
                .OrderByDescending(kv => kv.Value.Ms)
                .ThenBy(kv => kv.Key)
                .Take(16)
                .Select(kv => $"{kv.Key}:ms={kv.Value.Ms},calls={kv.Value.Calls},contacts={kv.Value.Contacts},verts={kv.Value.Vertices}"));
        summary.ExpansionElapsedMs = expansionElapsedMs;
        summary.BasePieceTrace = basePieceProfile.Count == 0
            ? "-"
            : string.Join("|", basePieceProfile
                .OrderByDescending(kv => kv.Value.Ms)
                .ThenBy(kv => kv.Key)
                .Select(kv => $"{kv.Key}:ms={kv.Value.Ms},calls={kv.Value.Calls},fast={kv.Value.Fast},checks={kv.Value.Checks},miss={kv.Value.Misses},opts={kv.Value.Options}"));

        // Layout length along X: the span from the leftmost to the rightmost bounding box. Boxes
        // at [10,60] and [40,120] give 110, and an empty list gives 0.
        double EnvelopeLength(IReadOnlyList<ExperimentalKernelPlacement> placements, Func<ExperimentalKernelPlacement, Rect> provider)
        {
            if (placements.Count == 0)
            {
                return 0;
            }
            var minX = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            foreach (var p in placements)
            {
                var b = provider(p);
                minX = Math.Min(minX, b.Left);
                maxX = Math.Max(maxX, b.Right);
            }
            return Math.Max(0, maxX - minX);
        }

        // Span of a set whose other members reach from otherMinX to otherMaxX, after one box is
        // swapped in; this avoids rescanning all bounds for each trial. Others at 0..500 with a
        // replacement at 480..530 give 530. With no others, the two infinities reduce it to the
        // replacement's width.
        double EnvelopeLengthWithReplacement(Rect replacementBounds, double otherMinX, double otherMaxX)
        {
            var minX = Math.Min(otherMinX, replacementBounds.Left);
            var maxX = Math.Max(otherMaxX, replacementBounds.Right);
            return Math.Max(0, maxX - minX);
        }

        // The tightening phases run only on a complete layout with both callbacks available. A
        // partial layout keeps its construction placements.
        if (pending.Count == 0 &&
            summary.Placements.Count == summary.RequestedPieces &&
            boundsProvider is not null &&
            kernelValidator is not null)
        {
            var compactionWatch = Stopwatch.StartNew();
            // Fresh copies of every placement form the snapshot that is restored if the final
            // check below rejects the tightened layout.
            var beforeCompaction = summary.Placements
                .Select(p => new ExperimentalKernelPlacement
                {
                    Piece = p.Piece,
                    OffsetX = p.OffsetX,
                    OffsetY = p.OffsetY,
                    RotationDeg = p.RotationDeg
                })
                .ToList();
            summary.PostCompactBeforeMm = EnvelopeLength(summary.Placements, boundsProvider);

            // Steps run from coarse to fine, and each step repeats while the move stays valid. A
            // piece with 63 mm of free space moves 50, then 10, then 2, then 0.5 twice; each
            // failed step hands over to the next finer one.
            var steps = new[] { 50.0, 10.0, 2.0, 0.5, QuantizationMm };
            var maximumCompactionPasses = Math.Max(0, searchOptions.PostCompactMaximumPasses);
            var maximumCompactionTests = Math.Max(0, searchOptions.PostCompactMaximumTests);
            // Passes repeat until one makes no move or the test budget is spent. PostCompactTests
            // counts kernel calls only, not moves rejected by the area bounds.
            for (var pass = 0; pass < maximumCompactionPasses && summary.PostCompactTests < maximumCompactionTests; pass++)
            {
                var movesAtPassStart = summary.PostCompactMoves;
                summary.PostCompactPasses++;
                // Prima prova a stringere verso sinistra i pezzi piu' a destra: una posa cambia
                // solo se il kernel la convalida contro tutti gli altri pezzi.
                foreach (var index in Enumerable.Range(0, summary.Placements.Count)
                             .OrderByDescending(i => context.PlacedRight(i))
                             .ThenByDescending(i => context.PlacementEntry(i).Bounds.Height)
                             .ToList())
                {
                    summary.PostCompactPieces++;
                    // others is built once per piece. It stays valid because only this piece moves
                    // while its steps are tried.
                    var others = summary.Placements.Where((_, otherIndex) => otherIndex != index).ToList();
                    foreach (var step in steps)
                    {
                        while (summary.PostCompactTests < maximumCompactionTests)
                        {
                            var current = summary.Placements[index];
                            var test = new ExperimentalKernelPlacement
                            {
                                Piece = current.Piece,
                                OffsetX = current.OffsetX - step,
                                OffsetY = current.OffsetY,
                                RotationDeg = current.RotationDeg
                            };
                            var testBounds = boundsProvider(test);
                            // A move that leaves the area by more than 0.25 mm ends this step size
                            // without a kernel call.
                            if (testBounds.Left < -0.250001 ||
                                testBounds.Top < -0.250001 || testBounds.Right > areaWidth + 0.250001 ||
                                testBounds.Bottom > areaHeight + 0.250001)
                            {
                                break;
                            }
                            summary.PostCompactTests++;
                            var result = kernelValidator(test, others);
                            if (result.IsInvalid)
                            {
                                break;
                            }
                            // Each accepted step is written at once, so the next trial starts from
                            // the new position and later pieces see it as an obstacle.
                            summary.Placements[index] = test;
                            summary.PostCompactMoves++;
                        }
                    }
                }

                // A pass without any move ends compaction early.
                if (summary.PostCompactMoves == movesAtPassStart)
                {
                    break;
                }
            }
            compactionWatch.Stop();
            summary.PostCompactElapsedMs = compactionWatch.ElapsedMilliseconds;

            // Lane reflow moves tall pieces to another vertical level, slides them left, and keeps
            // a result only if it shortens the layout span. The loop condition skips the phase
            // entirely when FuseLaneIntoRotation is set. Only the 12 tallest pieces are visited
            // per pass.
            var laneWatch = Stopwatch.StartNew();
            summary.LaneReflowBeforeMm = EnvelopeLength(summary.Placements, boundsProvider);
            var maximumLanePasses = Math.Max(0, searchOptions.LaneMaximumPasses);
            var maximumLaneTests = Math.Max(0, searchOptions.LaneMaximumTests);
            var yLevels = new[] { 50.0, 10.0, 2.0, 0.5, QuantizationMm };
            summary.LaneFusedIntoRotation = searchOptions.FuseLaneIntoRotation;
            for (var pass = 0;
                 pass < maximumLanePasses &&
                 summary.LaneReflowTests < maximumLaneTests &&
                 !searchOptions.FuseLaneIntoRotation;
                 pass++)
            {
                var movesAtPass = summary.LaneReflowMoves;
                summary.LaneReflowPasses++;
                // La scansione non usa una griglia densa: ogni quota verticale deriva dai
                // margini dell'area o dai bordi di un pezzo gia' presente.
                foreach (var index in Enumerable.Range(0, summary.Placements.Count)
                             .OrderByDescending(i => context.PlacementEntry(i).Bounds.Height)
                             .ThenByDescending(i => context.PlacedRight(i))
                             .Take(12)
                             .ToList())
                {
                    if (summary.LaneReflowTests >= maximumLaneTests)
                    {
                        break;
                    }

                    summary.LaneReflowPieces++;
                    var original = summary.Placements[index];
                    var originalBounds = boundsProvider(original);
                    var others = summary.Placements.Where((_, otherIndex) => otherIndex != index).ToList();
                    ExperimentalKernelPlacement? best = null;

                    // The X extent of the other pieces is computed once, so each trial span comes
                    // from EnvelopeLengthWithReplacement without a full rescan.
                    var minOtherX = double.PositiveInfinity;
                    var maxOtherX = double.NegativeInfinity;
                    foreach (var otherPlacement in others)
                    {
                        var otherBounds = boundsProvider(otherPlacement);
                        minOtherX = Math.Min(minOtherX, otherBounds.Left);
                        maxOtherX = Math.Max(maxOtherX, otherBounds.Right);
                    }

                    var originalEnvelope = EnvelopeLengthWithReplacement(originalBounds, minOtherX, maxOtherX);
                    var bestEnvelope = originalEnvelope;

                    // Positions already checked for this piece are skipped through PlacementKey.
                    // The same set also ends a slide that reaches a known position.
                    var testedLanePlacements = new HashSet<(long PieceKey, long YKey, long RotationKey)>();
                    // Candidate tops: the top and bottom edges of the area and, for each other
                    // piece, alignment with its top and with its bottom.
                    var yCandidates = new List<double>
                    {
                        0,
                        Math.Max(0, areaHeight - originalBounds.Height)
                    };
                    for (var otherIndex = 0; otherIndex < summary.Placements.Count; otherIndex++)
                    {
                        if (otherIndex == index)
                        {
                            continue;
                        }
                        var otherBounds = boundsProvider(summary.Placements[otherIndex]);
                        yCandidates.Add(otherBounds.Top);
                        yCandidates.Add(otherBounds.Bottom - originalBounds.Height);
                    }

                    // Levels are rounded to 0.1 mm, clamped to the area, de-duplicated, tried
                    // nearest to the current top first, and limited to 36. For a piece 100 high in
                    // an area 300 high, a wanted top of 250 is clamped to 200.
                    var boundedYCandidates = yCandidates
                        .Select(yValue => Math.Max(0,
                            Math.Min(areaHeight - originalBounds.Height, Math.Round(yValue * 10) / 10)))
                        .Distinct()
                        .OrderBy(yValue => Math.Abs(yValue - originalBounds.Top))
                        .Take(36)
                        .ToList();
                    summary.LaneReflowYLevels += boundedYCandidates.Count;
                    foreach (var preferredY in boundedYCandidates)
                    {
                        if (summary.LaneReflowTests >= maximumLaneTests)
                        {
                            break;
                        }

                        // Only OffsetY changes: it shifts by the difference between the wanted top
                        // and the current top of the bounding box.
                        var yAligned = new ExperimentalKernelPlacement
                        {
                            Piece = original.Piece,
                            OffsetX = original.OffsetX,
                            OffsetY = original.OffsetY + (preferredY - originalBounds.Top),
                            RotationDeg = original.RotationDeg
                        };
                        var yBounds = boundsProvider(yAligned);
                        if (yBounds.Left < -0.250001 ||
                            yBounds.Top < -0.250001 || yBounds.Right > areaWidth + 0.250001 ||
                            yBounds.Bottom > areaHeight + 0.250001)
                        {
                            continue;
                        }

                        var laneKey = PlacementKey(yAligned);
                        if (!testedLanePlacements.Add(laneKey))
                        {
                            summary.LaneReflowDuplicateChecksSkipped++;
                            continue;
                        }
                        summary.LaneReflowTests++;
                        var laneResult = kernelValidator(yAligned, others);
                        if (laneResult.IsInvalid)
                        {
                            continue;
                        }
                        summary.LaneReflowValid++;
                        var current = yAligned;
                        // After a valid level the piece slides left with the same coarse-to-fine
                        // steps. Only the left edge is checked, because X only decreases and the
                        // top and bottom do not change.
                        foreach (var step in yLevels)
                        {
                            while (summary.LaneReflowTests < maximumLaneTests)
                            {
                                var test = new ExperimentalKernelPlacement
                                {
                                    Piece = current.Piece,
                                    OffsetX = current.OffsetX - step,
                                    OffsetY = current.OffsetY,
                                    RotationDeg = current.RotationDeg
                                };
                                var testBounds = boundsProvider(test);
                                if (testBounds.Left < -0.250001)
                                {
                                    break;
                                }
                                var testLaneKey = PlacementKey(test);
                                if (!testedLanePlacements.Add(testLaneKey))
                                {
                                    summary.LaneReflowDuplicateChecksSkipped++;
                                    break;
                                }
                                summary.LaneReflowTests++;
                                var result = kernelValidator(test, others);
                                if (result.IsInvalid)
                                {
                                    break;
                                }
                                current = test;
                                summary.LaneReflowValid++;
                            }
                        }

                        // A candidate must beat the best span so far by more than 0.049 mm, so
                        // ties and rounding noise keep the current position.
                        var finalBounds = boundsProvider(current);
                        var candidateEnvelope = EnvelopeLengthWithReplacement(finalBounds, minOtherX, maxOtherX);
                        if (candidateEnvelope + 0.049 < bestEnvelope)
                        {
                            bestEnvelope = candidateEnvelope;
                            best = current;
                        }
                    }

                    // A piece gets at most one new placement per pass: the best over all its
                    // levels.
                    if (best is not null)
                    {
                        summary.Placements[index] = best;
                        summary.LaneReflowMoves++;
                    }
                }

                if (summary.LaneReflowMoves == movesAtPass)
                {
                    break;
                }
            }

            summary.LaneReflowAfterMm = EnvelopeLength(summary.Placements, boundsProvider);
            laneWatch.Stop();
            summary.LaneReflowElapsedMs = laneWatch.ElapsedMilliseconds;

            // Rotation reflow works like lane reflow, but over every rotation variant of the
            // piece. Each variant is first realigned to the original left edge, and then levels
            // are tried.
            var rotationWatch = Stopwatch.StartNew();
            summary.RotationReflowBeforeMm = EnvelopeLength(summary.Placements, boundsProvider);
            var maximumRotationPasses = Math.Max(0, searchOptions.RotationMaximumPasses);
            var maximumRotationTests = Math.Max(0, searchOptions.RotationMaximumTests);
            var rotationYLevels = new[] { 50.0, 10.0, 2.0, 0.5, QuantizationMm };
            var rotationPassTrace = new List<string>();
            for (var pass = 0; pass < maximumRotationPasses && summary.RotationReflowTests < maximumRotationTests; pass++)
            {
                var movesAtPassStart = summary.RotationReflowMoves;
                var testsAtPassStart = summary.RotationReflowTests;
                var validAtPassStart = summary.RotationReflowValid;
                var envelopeAtPassStart = EnvelopeLength(summary.Placements, boundsProvider);
                var passWatch = DateTime.UtcNow;
                summary.RotationReflowPasses++;
                // With RotationCurrentOnlyFirstPass, the first pass tries only the current
                // rotation and leaves other angles to later passes.
                var passCurrentOnly = searchOptions.RotationCurrentOnlyFirstPass && pass == 0;
                if (passCurrentOnly)
                {
                    summary.RotationCurrentOnlyPasses++;
                }

                // Focused polish starts at the 1-based pass RotationFocusedPolishStartPass. It
                // caps both the pieces per pass and the tests added in that pass. With 1000 tests
                // used, a cap of 5000 and 200 focus tests, the pass limit is 1200.
                var focusedPolish = searchOptions.RotationFocusedPolishEnabled &&
                                    (pass + 1) >= Math.Max(1, searchOptions.RotationFocusedPolishStartPass);
                var maximumRotationPieces = focusedPolish
                    ? Math.Max(1, searchOptions.RotationFocusedPolishMaximumPieces)
                    : Math.Min(12, summary.Placements.Count);
                var passMaximumTests = focusedPolish
                    ? Math.Min(maximumRotationTests,
                        summary.RotationReflowTests +
                        Math.Max(1, searchOptions.RotationFocusedPolishMaximumTests))
                    : maximumRotationTests;
                if (focusedPolish)
                {
                    summary.RotationFocusedPolishPasses++;
                    // Skipped pieces are counted against the usual plan of up to 12 pieces.
                    summary.RotationFocusedPolishPiecesSkipped +=
                        Math.Max(0, Math.Min(12, summary.Placements.Count) - maximumRotationPieces);
                }

                // Il piano di rotazione non segue l'ordine per indice: privilegia i pezzi
                // piu' alti e piu' sporgenti a destra.
                var rotationPlan = Enumerable.Range(0, summary.Placements.Count)
                    .OrderByDescending(i => context.PlacementEntry(i).Bounds.Height)
                    .ThenByDescending(i => context.PlacedRight(i))
                    .Take(Math.Min(maximumRotationPieces, summary.Placements.Count))
                    .ToList();
                foreach (var index in rotationPlan)
                {
                        if (summary.RotationReflowTests >= passMaximumTests)
                        {
                            break;
                        }

                        summary.RotationReflowPieces++;
                        var original = summary.Placements[index];
                        var originalBounds = boundsProvider(original);
                        var others = summary.Placements.Where((_, otherIndex) => otherIndex != index).ToList();

                        var minOtherX = double.PositiveInfinity;
                        var maxOtherX = double.NegativeInfinity;
                        foreach (var otherPlacement in others)
                        {
                            var otherBounds = boundsProvider(otherPlacement);
                            minOtherX = Math.Min(minOtherX, otherBounds.Left);
                            maxOtherX = Math.Max(maxOtherX, otherBounds.Right);
                        }
                        // A piece whose removal leaves the span unchanged cannot shorten the
                        // layout by moving. If the others span 0..800 and the piece sits at
                        // 700..780, the span is 800 either way and the piece is skipped. At
                        // 760..830 the span is 830, and the piece is tried.
                        var originalEnvelope = EnvelopeLengthWithReplacement(originalBounds, minOtherX, maxOtherX);
                        if (!double.IsInfinity(minOtherX) &&
                            !double.IsInfinity(maxOtherX) &&
                            maxOtherX - minOtherX + 0.049 >= originalEnvelope)
                        {
                            summary.RotationFixedSpanPrunedPieces++;
                            continue;
                        }

                        ExperimentalKernelPlacement? bestPlacement = null;
                        var changedRotation = false;
                        var testedRotationPlacements = new HashSet<(long PieceKey, long YKey, long RotationKey)>();
                        // The variant group is found by reference to the same Piece object, so a
                        // placement whose piece matches no group is left unchanged.
                        var candidateGroup = groups.FirstOrDefault(item => ReferenceEquals(item.Piece, original.Piece));
                        if (candidateGroup is not null)
                        {
                            foreach (var variant in candidateGroup.Variants)
                            {
                                if (summary.RotationReflowTests >= passMaximumTests)
                                {
                                    break;
                                }

                                // Rotations are compared after normalization, within 0.01 degree.
                                if (passCurrentOnly &&
                                    Math.Abs(NormalizeRotation(variant.RotationDeg) -
                                             NormalizeRotation(original.RotationDeg)) > 0.01)
                                {
                                    summary.RotationVariantsSkippedByStage++;
                                    continue;
                                }

                                summary.RotationReflowVariants++;
                                var rotated = new ExperimentalKernelPlacement
                                {
                                    Piece = original.Piece,
                                    OffsetX = original.OffsetX,
                                    OffsetY = original.OffsetY,
                                    RotationDeg = variant.RotationDeg
                                };
                                // Un pezzo piu' largo o sporgente viene prima riallineato al
                                // lato sinistro del segmento originale, non solo allo Y scelto.
                                var rotatedAnchor = boundsProvider(rotated);
                                // The second bounds call measures the realigned variant, whose
                                // height sets the highest allowed top.
                                rotated = new ExperimentalKernelPlacement
                                {
                                    Piece = rotated.Piece,
                                    OffsetX = rotated.OffsetX + originalBounds.Left - rotatedAnchor.Left,
                                    OffsetY = rotated.OffsetY,
                                    RotationDeg = rotated.RotationDeg
                                };
                                rotatedAnchor = boundsProvider(rotated);
                                var maximumY = Math.Max(0, areaHeight - rotatedAnchor.Height);
                                // Unlike lane reflow, the original top is also a candidate, so
                                // each rotation is tried at the piece's old level.
                                var yCandidates = new List<double> { 0, maximumY, originalBounds.Top };
                                for (var otherIndex = 0; otherIndex < summary.Placements.Count; otherIndex++)
                                {
                                    if (otherIndex == index)
                                    {
                                        continue;
                                    }
                                    var otherBounds = boundsProvider(summary.Placements[otherIndex]);
                                    yCandidates.Add(otherBounds.Top);
                                    yCandidates.Add(otherBounds.Bottom - rotatedAnchor.Height);
                                }
                                var boundedYCandidates = yCandidates
                                    .Select(yValue => Math.Max(0,
                                        Math.Min(maximumY, Math.Round(yValue * 10) / 10)))
                                    .Distinct()
                                    .OrderBy(yValue => Math.Abs(yValue - originalBounds.Top))
                                    .Take(36)
                                    .ToList();
                                summary.RotationReflowYLevels += boundedYCandidates.Count;
                                foreach (var preferredY in boundedYCandidates)
                                {
                                    if (summary.RotationReflowTests >= passMaximumTests)
                                    {
                                        break;
                                    }

                                    var yAligned = new ExperimentalKernelPlacement
                                    {
                                        Piece = rotated.Piece,
                                        OffsetX = rotated.OffsetX,
                                        OffsetY = rotated.OffsetY + (preferredY - rotatedAnchor.Top),
                                        RotationDeg = rotated.RotationDeg
                                    };
                                    var yBounds = boundsProvider(yAligned);
                                    if (yBounds.Left < -0.250001 ||
                                        yBounds.Top < -0.250001 || yBounds.Right > areaWidth + 0.250001 ||
                                        yBounds.Bottom > areaHeight + 0.250001)
                                    {
                                        continue;
                                    }

                                    var rotationKey = PlacementKey(yAligned);
                                    if (!testedRotationPlacements.Add(rotationKey))
                                    {
                                        summary.RotationReflowDuplicateChecksSkipped++;
                                        continue;
                                    }
                                    summary.RotationReflowTests++;
                                    var yResult = kernelValidator(yAligned, others);
                                    if (yResult.IsInvalid)
                                    {
                                        continue;
                                    }
                                    summary.RotationReflowValid++;
                                    var current = yAligned;
                                    foreach (var step in rotationYLevels)
                                    {
                                        while (summary.RotationReflowTests < passMaximumTests)
                                        {
                                            var test = new ExperimentalKernelPlacement
                                            {
                                                Piece = current.Piece,
                                                OffsetX = current.OffsetX - step,
                                                OffsetY = current.OffsetY,
                                                RotationDeg = current.RotationDeg
                                            };
                                            var testBounds = boundsProvider(test);
                                            if (testBounds.Left < -0.250001)
                                            {
                                                break;
                                            }
                                            var testRotationKey = PlacementKey(test);
                                            if (!testedRotationPlacements.Add(testRotationKey))
                                            {
                                                summary.RotationReflowDuplicateChecksSkipped++;
                                                break;
                                            }
                                            summary.RotationReflowTests++;
                                            var result = kernelValidator(test, others);
                                            if (result.IsInvalid)
                                            {
                                                break;
                                            }
                                            current = test;
                                            summary.RotationReflowValid++;
                                        }
                                    }
                                    var candidateEnvelope = EnvelopeLengthWithReplacement(
                                        boundsProvider(current),
                                        minOtherX,
                                        maxOtherX);
                                    // originalEnvelope doubles as the running best. Each
                                    // improvement of more than 0.049 mm raises the bar for later
                                    // variants and levels, and changedRotation follows the current
                                    // best.
                                    if (candidateEnvelope + 0.049 < originalEnvelope)
                                    {
                                        originalEnvelope = candidateEnvelope;
                                        bestPlacement = current;
                                        changedRotation =
                                            Math.Abs(NormalizeRotation(current.RotationDeg) -
                                                     NormalizeRotation(original.RotationDeg)) > 0.01;
                                    }
                                }
                            }
                        }

                        // The best placement over all variants and levels replaces the piece.
                        // RotationReflowChanges counts only the moves that changed the angle.
                        if (bestPlacement is not null)
                        {
                            summary.Placements[index] = bestPlacement;
                            summary.RotationReflowMoves++;
                            if (changedRotation)
                            {
                                summary.RotationReflowChanges++;
                            }
                        }
                }

                var envelopeAfterPass = EnvelopeLength(summary.Placements, boundsProvider);
                // Per-pass time comes from UtcNow differences and feeds only the pass trace.
                var passElapsedMs = (int)Math.Max(0, (DateTime.UtcNow - passWatch).TotalMilliseconds);
                rotationPassTrace.Add(
                    $"P{pass + 1}:ms={passElapsedMs},test={summary.RotationReflowTests - testsAtPassStart},valid={summary.RotationReflowValid - validAtPassStart},moves={summary.RotationReflowMoves - movesAtPassStart},L={envelopeAtPassStart:0.###}->{envelopeAfterPass:0.###},currentOnly={(passCurrentOnly ? "si" : "no")},focus={(focusedPolish ? "si" : "no")},pieces={rotationPlan.Count}");

                // A pass without moves ends the phase.
                if (summary.RotationReflowMoves == movesAtPassStart)
                {
                    break;
                }
            }

            summary.RotationPassTrace = rotationPassTrace.Count == 0
                ? "-"
                : string.Join("|", rotationPassTrace);
            summary.RotationReflowAfterMm = EnvelopeLength(summary.Placements, boundsProvider);
            rotationWatch.Stop();
            summary.RotationReflowElapsedMs = rotationWatch.ElapsedMilliseconds;

            // Cluster reflow moves two pieces at once, a seed and a nearby partner, and searches
            // new positions for both against the fixed rest. Improvements are kept. At most one
            // non-improving bridge move can also be applied, as a starting point for later rounds.
            summary.ClusterReflowBeforeMm = EnvelopeLength(summary.Placements, boundsProvider);
            // I limiti e i tempi del cluster vivono in ClusterReflowState, passato per riferimento alla ricerca.
            var clusterState = new ClusterReflowState
            {
                maximumClusterTests = Math.Max(0, searchOptions.ClusterMaximumTests),
                maximumClusterMilliseconds = Math.Max(0, searchOptions.ClusterMaximumMilliseconds)
            };
            // These refs alias fields of clusterState, which WithinClusterBudget and
            // FindReflowCandidates receive by ref. The budgets set here are therefore the ones
            // they use, and the tick counts they add are read back here.
            ref var maximumClusterTests = ref clusterState.maximumClusterTests;
            var maximumClusterRounds = Math.Max(0, searchOptions.ClusterMaximumRounds);
            var initialMaximumSeeds = searchOptions.ClusterInitialMaximumSeeds;
            var initialMaximumPartnersPerSeed = searchOptions.ClusterInitialMaximumPartnersPerSeed;
            var initialPairTestBudget = searchOptions.ClusterInitialPairTestBudget;
            var initialFirstStageBudget = searchOptions.ClusterInitialFirstStageBudget;
            var initialSecondStageBudget = searchOptions.ClusterInitialSecondStageBudget;
            var initialFirstBeam = searchOptions.ClusterInitialFirstBeam;
            var initialSecondBeam = searchOptions.ClusterInitialSecondBeam;
            ref var activeMaximumRankedCandidates = ref clusterState.activeMaximumRankedCandidates;
            activeMaximumRankedCandidates = searchOptions.ClusterInitialRankedCandidates;
            // The cluster search uses the steps 10, 2 and 0.5 mm for its moves.
            clusterState.clusterSlideSteps = new[] { 10.0, 2.0, 0.5 };
            ref var clusterStartedUtc = ref clusterState.clusterStartedUtc;
            clusterStartedUtc = DateTime.UtcNow;
            // clusterBestEnvelope and clusterBestPlacements track the shortest layout seen at the
            // end of a round, because a bridge can make the layout longer.
            var clusterBestEnvelope = summary.ClusterReflowBeforeMm;
            var clusterBestPlacements = summary.Placements
                .Select(p => new ExperimentalKernelPlacement
                {
                    Piece = p.Piece,
                    OffsetX = p.OffsetX,
                    OffsetY = p.OffsetY,
                    RotationDeg = p.RotationDeg
                })
                .ToList();
            var roundBridgeApplied = false;
            var roundTrace = new List<string>();
            ref var clusterGenerationTicks = ref clusterState.clusterGenerationTicks;
            ref var clusterRankingTicks = ref clusterState.clusterRankingTicks;
            ref var clusterKernelTicks = ref clusterState.clusterKernelTicks;
            clusterState.clusterGlobalExactCache = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Each round first checks the shared time and test budget.
            for (var clusterRound = 0; clusterRound < maximumClusterRounds; clusterRound++)
            {
                if (!context.WithinClusterBudget(ref clusterState))
                {
                    break;
                }
                // Round 0 uses the option budgets, each raised to at least 1, with the ranked
                // candidate count raised to at least 5. Round 1 and later rounds use fixed,
                // smaller budgets, for example 360 and then 240 tests per pair.
                if (clusterRound == 0)
                {
                    initialMaximumSeeds = Math.Max(1, searchOptions.ClusterInitialMaximumSeeds);
                    initialMaximumPartnersPerSeed = Math.Max(1, searchOptions.ClusterInitialMaximumPartnersPerSeed);
                    initialPairTestBudget = Math.Max(1, searchOptions.ClusterInitialPairTestBudget);
                    initialFirstStageBudget = Math.Max(1, searchOptions.ClusterInitialFirstStageBudget);
                    initialSecondStageBudget = Math.Max(1, searchOptions.ClusterInitialSecondStageBudget);
                    initialFirstBeam = Math.Max(1, searchOptions.ClusterInitialFirstBeam);
                    initialSecondBeam = Math.Max(1, searchOptions.ClusterInitialSecondBeam);
                    activeMaximumRankedCandidates = Math.Max(5, searchOptions.ClusterInitialRankedCandidates);
                }
                else if (clusterRound == 1)
                {
                    initialMaximumSeeds = 2;
                    initialMaximumPartnersPerSeed = 2;
                    initialPairTestBudget = 360;
                    initialFirstStageBudget = 100;
                    initialSecondStageBudget = 150;
                    initialFirstBeam = 3;
                    initialSecondBeam = 2;
                    activeMaximumRankedCandidates = 20;
                }
                else
                {
                    initialMaximumSeeds = 2;
                    initialMaximumPartnersPerSeed = 1;
                    initialPairTestBudget = 240;
                    initialFirstStageBudget = 70;
                    initialSecondStageBudget = 100;
                    initialFirstBeam = 2;
                    initialSecondBeam = 2;
                    activeMaximumRankedCandidates = 14;
                }
                summary.ClusterReflowPasses++;
                var testsAtPassStart = summary.ClusterReflowTests;
                var validAtPassStart = summary.ClusterReflowValid;
                var promotedAtPassStart = summary.ClusterReflowPromoted;
                var passWatch = DateTime.UtcNow;
                var movedInPass = false;
                var bridgedInPass = false;
                var envelopeAtPassStart = EnvelopeLength(summary.Placements, boundsProvider);
                List<ExperimentalKernelPlacement>? roundBridgePlacements = null;
                var roundBridgeSeedIndex = -1;
                var roundBridgePartnerIndex = -1;
                var roundBridgeScore = double.PositiveInfinity;
                var roundBridgeGain = 0.0;
                string roundBridgeTrace = "-";
                // Le coppie di pezzi gia' provate nel round non vengono ripetute.
                var testedClusterPieceNamePairs = new HashSet<string>(StringComparer.Ordinal);
                // Seeds are the widest placed pieces, taller first on ties, up to the seed limit.
                var seedCandidates = Enumerable.Range(0, summary.Placements.Count)
                    .OrderByDescending(i => context.PlacedWidth(i))
                    .ThenByDescending(i => context.PlacementEntry(i).Bounds.Height)
                    .Take(Math.Min(initialMaximumSeeds, summary.Placements.Count))
                    .ToList();
                summary.ClusterReflowSeeds += seedCandidates.Count;
                // La prima passata allarga anche la portata delle coppie. Nei round successivi
                // la regione e' gia' congestionata e restano i vicini piu' prossimi.
                foreach (var seedIndex in seedCandidates)
                {
                    if (!context.WithinClusterBudget(ref clusterState))
                    {
                        break;
                    }
                    var seedClusterSeed = summary.Placements[seedIndex];
                    var seedClusterSeedBounds = boundsProvider(seedClusterSeed);
                    // Partners overlap the seed vertically within 5 mm and end no more than 25 mm
                    // right of the seed's right edge. The right edge closest to the seed's left
                    // edge comes first, so a seed spanning X 400..500 prefers a partner ending at
                    // 398 over one ending at 470.
                    foreach (var partnerIndex in Enumerable.Range(0, summary.Placements.Count)
                                 .Where(i => i != seedIndex)
                                 .Select(i => new { Index = i, Bounds = boundsProvider(summary.Placements[i]) })
                                 .Where(x =>
                                     x.Bounds.Bottom >= seedClusterSeedBounds.Top - 5 &&
                                     x.Bounds.Top <= seedClusterSeedBounds.Bottom + 5 &&
                                     x.Bounds.Right <= seedClusterSeedBounds.Right + 25)
                                 .OrderBy(x => Math.Abs(x.Bounds.Right - seedClusterSeedBounds.Left))
                                 .ThenByDescending(x => x.Bounds.Right)
                                 .Take(initialMaximumPartnersPerSeed)
                                 .Select(x => x.Index)
                                 .ToList())
                    {
                        if (!context.WithinClusterBudget(ref clusterState))
                        {
                            break;
                        }
                        // Both placements are read again from the live list, because an earlier
                        // partner of the same seed may already have been promoted.
                        seedClusterSeed = summary.Placements[seedIndex];
                        var seedClusterPartner = summary.Placements[partnerIndex];
                        var seedPieceName = seedClusterSeed.Piece.Name ?? string.Empty;
                        var partnerPieceName = seedClusterPartner.Piece.Name ?? string.Empty;
                        // The key orders the two names case-insensitively, so A|B and B|A count
                        // once per round. Two different pairs with the same names also share a
                        // key.
                        var pairAlgorithmKey = string.Compare(
                            seedPieceName,
                            partnerPieceName,
                            StringComparison.OrdinalIgnoreCase) <= 0
                            ? seedPieceName + "|" + partnerPieceName
                            : partnerPieceName + "|" + seedPieceName;
                        if (!testedClusterPieceNamePairs.Add(pairAlgorithmKey))
                        {
                            continue;
                        }
                        summary.ClusterReflowPairs++;
                        var pairTestStart = summary.ClusterReflowTests;
                        // Each pair gets its own test budget, clipped by the global cap. With 1000
                        // tests used and 360 per pair, the pair stops at 1360.
                        var pairTestEnd = Math.Min(
                            maximumClusterTests,
                            pairTestStart + initialPairTestBudget);
                        var pairStartEnvelope = EnvelopeLength(summary.Placements, boundsProvider);
                        List<ExperimentalKernelPlacement>? passBestPlacements = null;
                        var passBestEnvelope = pairStartEnvelope;
                        List<ExperimentalKernelPlacement>? roundSeedBestPlacements = null;
                        var roundSeedBestScore = double.PositiveInfinity;
                        var roundSeedBestGain = 0.0;
                        var roundSeedBestTrace = "-";
                        var roundSeedBestBridgeTrace = "-";
                        // others holds copies of every other placement and stays fixed while the
                        // pair is searched.
                        var others = summary.Placements
                            .Where((_, i) => i != seedIndex && i != partnerIndex)
                            .Select(p => new ExperimentalKernelPlacement
                            {
                                Piece = p.Piece,
                                OffsetX = p.OffsetX,
                                OffsetY = p.OffsetY,
                                RotationDeg = p.RotationDeg
                            })
                            .ToList();
                        // L'ingombro dei pezzi restanti limita qualsiasi combinazione della coppia:
                        // se non e' gia' inferiore all'inviluppo attuale, la coppia non puo' migliorare.
                        if (EnvelopeLength(others, boundsProvider) >= pairStartEnvelope - 0.049)
                        {
                            summary.ClusterFixedSpanPruned++;
                            continue;
                        }
                        // Entrambi gli ordini della coppia vengono provati; i pezzi restanti restano fermi.
                        foreach (var pair in new[]
                        {
                            new[] { seedClusterSeed, seedClusterPartner },
                            new[] { seedClusterPartner, seedClusterSeed }
                        })
                        {
                            if (!context.WithinClusterBudget(ref clusterState))
                            {
                                break;
                            }
                            if (summary.ClusterReflowTests >= pairTestEnd)
                            {
                                break;
                            }
                            summary.ClusterReflowOrders++;
                            // The first stage ends early enough to leave a full second-stage
                            // budget within the pair. With a start of 0, a pair budget of 360, a
                            // second stage of 150 and a first stage of 100, firstStageEnd =
                            // min(210, 100) = 100. When the pair budget left is below the
                            // second-stage share, this order is abandoned.
                            var firstStageEnd = Math.Min(
                                pairTestEnd - initialSecondStageBudget,
                                summary.ClusterReflowTests + initialFirstStageBudget);
                            if (firstStageEnd <= summary.ClusterReflowTests)
                            {
                                break;
                            }
                            // Ricerca a due stadi: prima il primo pezzo della coppia, poi il secondo
                            // contro gli ostacoli aggiornati; conta solo un inviluppo migliore.
                            var firstPieceRotationSearchEnabled =
                                searchOptions.ClusterStageFirstPieceRotation && clusterRound <= 1;
                            // The first piece searches rotation alternatives only in the first two
                            // rounds and only when ClusterStageFirstPieceRotation is set. The
                            // second-stage call passes false in that position.
                            var firstStageCandidates = context.FindReflowCandidates(
                                pair[0], others, initialFirstBeam, initialFirstStageBudget,
                                firstStageEnd, false, firstPieceRotationSearchEnabled, pairStartEnvelope, ref clusterState);
                            summary.ClusterBeamFirstCandidates += firstStageCandidates.Count;
                            foreach (var firstStage in firstStageCandidates)
                            {
                                if (!context.WithinClusterBudget(ref clusterState))
                                {
                                    break;
                                }
                                if (summary.ClusterReflowTests >= pairTestEnd)
                                {
                                    break;
                                }
                                // Each first-stage result joins the obstacles. If these alone
                                // already span at least the best found for the pair, no second
                                // position can help, and the branch is skipped.
                                var firstStageObstacles = others.Concat(new[] { firstStage }).ToList();
                                if (EnvelopeLength(firstStageObstacles, boundsProvider) >= passBestEnvelope - 0.049)
                                {
                                    summary.ClusterPartialSpanPruned++;
                                    continue;
                                }
                                summary.ClusterBeamSecondCalls++;
                                // The second stage is capped both by its own budget and by the end
                                // of the pair budget.
                                var secondEnd = Math.Min(pairTestEnd, summary.ClusterReflowTests + initialSecondStageBudget);
                                var secondCandidates = context.FindReflowCandidates(
                                    pair[1], firstStageObstacles, initialSecondBeam, initialSecondStageBudget,
                                    secondEnd, true, false, pairStartEnvelope, ref clusterState);
                                summary.ClusterBeamSecondCandidates += secondCandidates.Count;
                                foreach (var second in secondCandidates)
                                {
                                    summary.ClusterBeamCombinations++;
                                    var others2 = firstStageObstacles.Concat(new[] { second }).ToList();
                                    var candidateEnvelope = EnvelopeLength(others2, boundsProvider);
                                    // A full combination becomes the pair's best only when it
                                    // shortens the span by more than 0.049 mm compared with the
                                    // best so far.
                                    if (candidateEnvelope + 0.049 < passBestEnvelope)
                                    {
                                        passBestEnvelope = candidateEnvelope;
                                        passBestPlacements = new List<ExperimentalKernelPlacement> { firstStage, second };
                                        roundSeedBestTrace =
                                            $"R{clusterRound + 1}:{pair[0].Piece.Name}>{pair[1].Piece.Name}:{pairStartEnvelope:0.###}->{candidateEnvelope:0.###}";
                                    }
                                    else if (clusterRound >= 1 && !roundBridgeApplied &&
                                             candidateEnvelope <= pairStartEnvelope + 12)
                                    {
                                        // Ponte: una combinazione che non peggiora l'inviluppo di oltre 12 mm
                                        // ma sposta la coppia a sinistra o la ruota resta candidata per il round successivo.
                                        var seedBoundsRaw = boundsProvider(seedClusterSeed);
                                        var seedRightRaw = seedBoundsRaw.Right;
                                        var partnerBoundsRaw = boundsProvider(seedClusterPartner);
                                        var clusterLeftRaw = Math.Max(seedRightRaw, partnerBoundsRaw.Right);
                                        var firstBoundsRaw = boundsProvider(firstStage);
                                        var firstRightRaw = firstBoundsRaw.Right;
                                        var otherBoundsRaw = boundsProvider(second);
                                        var clusterRightRaw = Math.Max(firstRightRaw, otherBoundsRaw.Right);
                                        // directionalGain is how far the pair's rightmost edge
                                        // moves left. Original rights of 700 and 690 give 700, and
                                        // new rights of 680 and 692 give 692, so the gain is 8 and
                                        // passes the 4 mm threshold. A rotation change passes the
                                        // threshold whatever its gain, but the comparison below
                                        // still needs a gain above the pair's best bridge so far.
                                        var directionalGain = clusterLeftRaw - clusterRightRaw;
                                        var rotatedForBridge =
                                            Math.Abs(NormalizeRotation(firstStage.RotationDeg) -
                                                     NormalizeRotation(pair[0].RotationDeg)) > 0.01 ||
                                            Math.Abs(NormalizeRotation(second.RotationDeg) -
                                                     NormalizeRotation(pair[1].RotationDeg)) > 0.01;
                                        if (directionalGain > 4 || rotatedForBridge)
                                        {
                                            // Bridges for a pair compete on gain. Ties within
                                            // 0.049 mm go to the lower span.
                                            if (directionalGain > roundSeedBestGain + 0.049 ||
                                                (Math.Abs(directionalGain - roundSeedBestGain) < 0.049 &&
                                                 candidateEnvelope < roundSeedBestScore))
                                            {
                                                roundSeedBestGain = directionalGain;
                                                roundSeedBestScore = candidateEnvelope;
                                                roundSeedBestPlacements = new List<ExperimentalKernelPlacement> { firstStage, second };
                                                roundSeedBestBridgeTrace =
                                                    $"R{clusterRound + 1}-bridge:{pair[0].Piece.Name}>{pair[1].Piece.Name}:{pairStartEnvelope:0.###}->{candidateEnvelope:0.###},gain={directionalGain:0.###}";
                                            }
                                        }
                                    }
                                }
                                // ClusterBeamComplete counts the first-stage results for which the
                                // second stage returned at least one position.
                                if (secondCandidates.Count > 0)
                                {
                                    summary.ClusterBeamComplete++;
                                }
                            }
                        }
                        if (summary.ClusterReflowTests >= pairTestEnd)
                        {
                            summary.ClusterPairBudgetStops++;
                        }

                        // The pair's best is found by Piece reference, because the order inside
                        // passBestPlacements depends on which order of the pair produced it.
                        if (passBestPlacements is not null)
                        {
                            var promotedSeed = passBestPlacements.First(p => ReferenceEquals(p.Piece, seedClusterSeed.Piece));
                            var promotedPartner = passBestPlacements.First(p => ReferenceEquals(p.Piece, seedClusterPartner.Piece));
                            if (Math.Abs(NormalizeRotation(promotedSeed.RotationDeg) - NormalizeRotation(seedClusterSeed.RotationDeg)) > 0.01)
                            {
                                summary.ClusterReflowRotationChanges++;
                            }
                            if (Math.Abs(NormalizeRotation(promotedPartner.RotationDeg) - NormalizeRotation(seedClusterPartner.RotationDeg)) > 0.01)
                            {
                                summary.ClusterReflowRotationChanges++;
                            }
                            summary.Placements[seedIndex] = promotedSeed;
                            summary.Placements[partnerIndex] = promotedPartner;
                            summary.ClusterReflowPromoted++;
                            summary.ClusterReflowBest = roundSeedBestTrace;
                            // Promotion changes the layout, so exact results cached during the
                            // cluster phase are reset through the context.
                            context.ResetClusterGlobalExactCache(clusterState.clusterGlobalExactCache);
                            movedInPass = true;
                        }
                        else if (roundSeedBestPlacements is not null && !roundBridgeApplied &&
                                 roundSeedBestGain > roundBridgeGain + 0.049)
                        {
                            // Without a promotion, this pair's bridge becomes the round's bridge
                            // only if its gain beats the previous one by more than 0.049 mm.
                            roundBridgePlacements = roundSeedBestPlacements;
                            roundBridgeSeedIndex = seedIndex;
                            roundBridgePartnerIndex = partnerIndex;
                            roundBridgeScore = roundSeedBestScore;
                            roundBridgeGain = roundSeedBestGain;
                            roundBridgeTrace = roundSeedBestBridgeTrace;
                        }
                    }
                }
                // The best-layout snapshot is updated at the end of each round from fresh copies.
                var roundAfter = EnvelopeLength(summary.Placements, boundsProvider);
                if (roundAfter + 0.049 < clusterBestEnvelope)
                {
                    clusterBestEnvelope = roundAfter;
                    clusterBestPlacements = summary.Placements
                        .Select(p => new ExperimentalKernelPlacement
                        {
                            Piece = p.Piece,
                            OffsetX = p.OffsetX,
                            OffsetY = p.OffsetY,
                            RotationDeg = p.RotationDeg
                        })
                        .ToList();
                }

                // A bridge is applied only in a round with no promotion and not in the last round,
                // so a following round can build on it. Pieces are matched by reference again at
                // the stored indices.
                if (!movedInPass && roundBridgePlacements is not null &&
                    clusterRound < maximumClusterRounds - 1)
                {
                    var bridgedSeed = roundBridgePlacements.First(p =>
                        ReferenceEquals(p.Piece, summary.Placements[roundBridgeSeedIndex].Piece));
                    var bridgedPartner = roundBridgePlacements.First(p =>
                        ReferenceEquals(p.Piece, summary.Placements[roundBridgePartnerIndex].Piece));
                    summary.Placements[roundBridgeSeedIndex] = bridgedSeed;
                    summary.Placements[roundBridgePartnerIndex] = bridgedPartner;
                    roundBridgeApplied = true;
                    bridgedInPass = true;
                    summary.ClusterBridgeMoves++;
                    summary.ClusterReflowBest = roundBridgeTrace;
                    context.ResetClusterGlobalExactCache(clusterState.clusterGlobalExactCache);
                    // roundAfter takes the bridge's span for the round trace.
                    roundAfter = roundBridgeScore;
                }

                var passElapsedMs = (int)Math.Max(0, (DateTime.UtcNow - passWatch).TotalMilliseconds);
                roundTrace.Add(
                    $"R{clusterRound + 1}:ms={passElapsedMs},test={summary.ClusterReflowTests - testsAtPassStart},valid={summary.ClusterReflowValid - validAtPassStart},prom={summary.ClusterReflowPromoted - promotedAtPassStart},L={envelopeAtPassStart:0.###}->{roundAfter:0.###},bridge={(bridgedInPass ? "si" : "no")}");

                // The phase stops after a round with neither promotion nor bridge, or after a
                // promotion round that shortened the span by no more than 0.049 mm. A bridge round
                // goes on to the next round if one remains.
                if (!movedInPass && !bridgedInPass)
                {
                    break;
                }
                if (!bridgedInPass && roundAfter >= envelopeAtPassStart - 0.049)
                {
                    break;
                }
            }

            summary.ClusterRoundTrace = roundTrace.Count == 0 ? "-" : string.Join("|", roundTrace);
            // If the final layout is longer than the best snapshot by more than 0.049 mm, the
            // snapshot is restored as fresh copies.
            if (EnvelopeLength(summary.Placements, boundsProvider) > clusterBestEnvelope + 0.049)
            {
                summary.Placements.Clear();
                summary.Placements.AddRange(clusterBestPlacements.Select(p => new ExperimentalKernelPlacement
                {
                    Piece = p.Piece,
                    OffsetX = p.OffsetX,
                    OffsetY = p.OffsetY,
                    RotationDeg = p.RotationDeg
                }));
                summary.ClusterBestRestored = true;
            }
            summary.ClusterElapsedMs = (int)Math.Max(0,
                (DateTime.UtcNow - clusterStartedUtc).TotalMilliseconds);
            // Tick counts are converted to milliseconds with Stopwatch.Frequency: 25,000,000 ticks
            // at 10,000,000 per second give 2500 ms.
            summary.ClusterCandidateGenerationElapsedMs =
                (long)(clusterGenerationTicks * 1000.0 / Stopwatch.Frequency);
            summary.ClusterCandidateRankingElapsedMs =
                (long)(clusterRankingTicks * 1000.0 / Stopwatch.Frequency);
            summary.ClusterKernelValidationElapsedMs =
                (long)(clusterKernelTicks * 1000.0 / Stopwatch.Frequency);
            summary.ClusterReflowAfterMm = EnvelopeLength(summary.Placements, boundsProvider);
            // Rete di sicurezza finale: se una posa non e' valida si torna allo stato precedente alla compattazione.
            var finalOverlap = false;
            // The check tests each piece's left, top and bottom against the area, then validates
            // it with the kernel against all the others. The first failure stops the scan.
            for (var overlapIndex = 0; overlapIndex < summary.Placements.Count && !finalOverlap; overlapIndex++)
            {
                var overlapBounds = boundsProvider(summary.Placements[overlapIndex]);
                if (overlapBounds.Left < -0.250001 ||
                    overlapBounds.Top < -0.250001 ||
                    overlapBounds.Bottom > areaHeight + 0.250001)
                {
                    finalOverlap = true;
                    break;
                }
                var overlapOthers = summary.Placements
                    .Where((_, otherIndex) => otherIndex != overlapIndex)
                    .ToList();
                var overlapResult = kernelValidator(summary.Placements[overlapIndex], overlapOthers);
                finalOverlap = overlapResult.IsInvalid;
            }
            // Any failure replaces the result of every tightening phase with the pre-compaction
            // snapshot and clears the move and promotion counters, so the reported moves describe
            // the returned layout.
            if (finalOverlap)
            {
                summary.Placements.Clear();
                summary.Placements.AddRange(beforeCompaction);
                summary.PostCompactRollback = true;
                summary.LaneReflowRollback = true;
                summary.RotationReflowRollback = true;
                summary.ClusterReflowRollback = true;
                summary.PostCompactMoves = 0;
                summary.LaneReflowMoves = 0;
                summary.RotationReflowMoves = 0;
                summary.RotationReflowChanges = 0;
                summary.ClusterReflowPromoted = 0;
                summary.ClusterReflowRotationChanges = 0;
                summary.ClusterReflowBest = "-";
            }
            // PostCompactAfterMm is measured after any rollback.
            summary.PostCompactAfterMm = EnvelopeLength(summary.Placements, boundsProvider);
        }

        // PlacedPieces is taken after the tightening phases and before the large-layout repair.
        // The repair and the later checks compare it with RequestedPieces.
        summary.PlacedPieces = summary.Placements.Count;
        summary.PlacementOrder = string.Join(">", effectiveOrder);
        // AttemptOrder keeps the first 120 names and marks longer lists with a trailing '>...'.
        summary.AttemptOrder = string.Join(">", attemptOrder.Take(120)) + (attemptOrder.Count > 120 ? ">..." : string.Empty);
        summary.ConstraintSelected = string.Join(">", constraintSelected);
        summary.PoseCounts = string.Join("|", poseCounts.Take(48));
        summary.RemainingPieces = pending.Count == 0
            ? "-"
            : string.Join(",", pending.Select(i => groups[i].Piece.Name));
        // Pieces still pending without a timeout mean that construction stopped after rescue and
        // backtracking failed. A timed-out run leaves Problem as it was.
        if (pending.Count > 0 && !summary.TimedOut)
        {
            summary.Problem = "nessuna soluzione beam/backtracking per " + summary.RemainingPieces;
        }
        summary.CacheEntries = cache.Count;

        // UsedLengthMm and UsedHeightMm are the bounding box of all placements. They are computed
        // again after the large-layout phases.
        if (summary.Placements.Count > 0 && boundsProvider is not null)
        {
            var first = boundsProvider(summary.Placements[0]);
            var minX = first.Left;
            var minY = first.Top;
            var maxX = first.Right;
            var maxY = first.Bottom;
            foreach (var placement in summary.Placements.Skip(1))
            {
                var b = boundsProvider(placement);
                minX = Math.Min(minX, b.Left);
                minY = Math.Min(minY, b.Top);
                maxX = Math.Max(maxX, b.Right);
                maxY = Math.Max(maxY, b.Bottom);
            }
            summary.UsedLengthMm = Math.Max(0, maxX - minX);
            summary.UsedHeightMm = Math.Max(0, maxY - minY);
        }

        // finalValidationWatch times the large-layout phases and the final checks.
        var finalValidationWatch = Stopwatch.StartNew();
        if (searchOptions.LargeLayoutFastBaseline ||
            searchOptions.LargeLayoutCompletionOvertime)
        {
            // Difesa finale dei layout grandi: un pezzo non valido viene traslato verso destra,
            // accettando il primo offset convalidato dal kernel.
            if (summary.PlacedPieces == summary.RequestedPieces &&
                kernelValidator is not null &&
                boundsProvider is not null)
            {
                // The repair runs at most min(12, count) passes. Each pass handles the first
                // placement, in list order, that the kernel rejects against all the others, and a
                // clean scan ends the loop.
                var repairPasses = Math.Min(12, summary.Placements.Count);
                for (var repairPass = 0; repairPass < repairPasses; repairPass++)
                {
                    var invalidIndex = -1;
                    for (var i = 0; i < summary.Placements.Count; i++)
                    {
                        var remaining = summary.Placements
                            .Where((_, index) => index != i)
                            .ToList();
                        if (kernelValidator(summary.Placements[i], remaining).IsInvalid)
                        {
                            invalidIndex = i;
                            break;
                        }
                    }
                    if (invalidIndex < 0)
                    {
                        break;
                    }

                    var original = summary.Placements[invalidIndex];
                    var others = summary.Placements
                        .Where((_, index) => index != invalidIndex)
                        .ToList();
                    double otherRight = others.Count == 0
                        ? 0
                        : others.Max(p => boundsProvider(p).Right);
                    var originalBounds = boundsProvider(original);
                    var safeTailGap = Math.Max(1,
                        searchOptions.LargeLayoutSafeTailGapMm);
                    var repaired = false;
                    var repairedShift = 0.0;
                    // Each offset is added to OffsetX, from 0.5 to 650 mm, and the first one the
                    // kernel accepts is kept. Only the top and bottom are checked against the area
                    // here.
                    foreach (var upwardShift in new[] { 0.5, 1.0, 2.0, 3.0, 5.0, 8.0, 12.0,
                                 20.0, 35.0, 50.0, 75.0, 100.0, 150.0, 250.0, 400.0, 650.0 })
                    {
                        var shifted = new ExperimentalKernelPlacement
                        {
                            Piece = original.Piece,
                            OffsetX = original.OffsetX + upwardShift,
                            OffsetY = original.OffsetY,
                            RotationDeg = original.RotationDeg
                        };
                        var shiftedBounds = boundsProvider(shifted);
                        if (shiftedBounds.Top < -0.250001 ||
                            shiftedBounds.Bottom > areaHeight + 0.250001)
                        {
                            continue;
                        }

                        var result = kernelValidator(shifted, others);
                        if (!result.IsInvalid)
                        {
                            summary.Placements[invalidIndex] = shifted;
                            repairedShift = upwardShift;
                            repaired = true;
                            break;
                        }
                    }

                    if (!repaired)
                    {
                        // Fallback deterministico: il pezzo viene portato oltre il bordo destro
                        // degli altri pezzi, sempre convalidato dal kernel.
                        foreach (var rightwardAllowance in new[] { 0.0, 0.5, 1.0, 2.0, 5.0 })
                        {
                            // With other pieces ending at 1200, a safe gap of 5 and an allowance
                            // of 0, the wanted left edge is 1205, so a piece whose left edge is
                            // 900 moves 305. A piece already at 1300 would give -95, which is
                            // raised to the minimum shift of 5. No area bounds are checked in this
                            // fallback.
                            var desiredLeft = otherRight + safeTailGap + rightwardAllowance;
                            var offsetX = Math.Max(
                                safeTailGap,
                                desiredLeft - originalBounds.Left);
                            var shifted = new ExperimentalKernelPlacement
                            {
                                Piece = original.Piece,
                                OffsetX = original.OffsetX + offsetX,
                                OffsetY = original.OffsetY,
                                RotationDeg = original.RotationDeg
                            };
                            var result = kernelValidator(shifted, others);
                            if (!result.IsInvalid)
                            {
                                summary.Placements[invalidIndex] = shifted;
                                repairedShift = offsetX;
                                repaired = true;
                                break;
                            }
                        }
                    }

                    // A piece that cannot be repaired ends the repair loop.
                    if (!repaired)
                    {
                        break;
                    }

                    // The largest shift applied is reported alongside the repair count.
                    summary.LargeLayoutFinalCollisionRepairs++;
                    summary.LargeLayoutFinalCollisionRepairMaxShiftMm = Math.Max(
                        summary.LargeLayoutFinalCollisionRepairMaxShiftMm,
                        repairedShift);
                }
            }
        }

        if (searchOptions.LargeLayoutFastBaseline ||
            searchOptions.LargeLayoutCompletionOvertime)
        {
            if (summary.PlacedPieces == summary.RequestedPieces &&
                kernelValidator is not null &&
                boundsProvider is not null &&
                context.CanContinue())
            {
                // A full copy made through ClonePlacement is the rollback point for the
                // progressive compaction.
                var lengthBeforeFinalProgressiveCompaction =
                    summary.Placements.Select(ClonePlacement).ToList();
                summary.LargeLayoutProgressiveCompactionBeforeMm =
                    context.CurrentWidth();
                // Passes, pieces, tests and candidates per piece come from the options, each with
                // a floor. The gap is the clearance kept from a neighbour's right edge.
                var finalProgressivePasses = Math.Max(
                    0,
                    searchOptions.LargeLayoutProgressiveCompactionMaximumPasses);
                var finalProgressiveMaximumPieces = Math.Max(
                    1,
                    searchOptions.LargeLayoutProgressiveCompactionMaximumPieces);
                var finalProgressiveMaximumTests = Math.Max(
                    0,
                    searchOptions.LargeLayoutProgressiveCompactionMaximumTests);
                var finalProgressiveCandidateLimit = Math.Max(
                    4,
                    searchOptions.LargeLayoutProgressiveCompactionCandidateLimit);
                var finalProgressiveGap = Math.Max(
                    0,
                    searchOptions.LargeLayoutProgressiveCompactionGapMm);

                for (var progressivePass = 0;
                     progressivePass < finalProgressivePasses &&
                     context.CanContinue() &&
                     summary.LargeLayoutProgressiveCompactionTests < finalProgressiveMaximumTests;
                     progressivePass++)
                {
                    var movesAtPassStart = summary.LargeLayoutProgressiveCompactionMoves;
                    summary.LargeLayoutProgressiveCompactionPasses++;
                    // Pieces are taken rightmost first, tallest on ties, up to the configured
                    // number per pass.
                    foreach (var index in Enumerable.Range(0, summary.Placements.Count)
                                 .OrderByDescending(i => context.PlacedRight(i))
                                 .ThenByDescending(i => context.PlacementEntry(i).Bounds.Height)
                                 .Take(finalProgressiveMaximumPieces)
                                 .ToList())
                    {
                        if (!context.CanContinue())
                        {
                            break;
                        }
                        if (summary.LargeLayoutProgressiveCompactionTests >= finalProgressiveMaximumTests)
                        {
                            break;
                        }

                        summary.LargeLayoutProgressiveCompactionPieces++;
                        var original = summary.Placements[index];
                        var originalBounds = boundsProvider(original);
                        var others = summary.Placements
                            .Where((_, otherIndex) => otherIndex != index)
                            .ToList();
                        // Candidate left edges are the area's left side and, when left of the
                        // piece, each vertically overlapping neighbour's right edge plus the gap.
                        // They are stored in tenths of a millimetre in a sorted set and tried
                        // leftmost first. With a left edge of 500, neighbours ending at 120 and
                        // 340 and a gap of 2, the edges 0, 122 and 342 give shifts of -500, -378
                        // and -158.
                        var safeLeftEdges = new SortedSet<long> { 0L };
                        foreach (var other in others)
                        {
                            var otherBounds = boundsProvider(other);
                            if (otherBounds.Bottom < originalBounds.Top - 0.250001 ||
                                otherBounds.Top > originalBounds.Bottom + 0.250001)
                            {
                                continue;
                            }
                            var safeLeft = otherBounds.Right + finalProgressiveGap;
                            if (safeLeft < originalBounds.Left - 0.049)
                            {
                                safeLeftEdges.Add((long)Math.Round(safeLeft * 10));
                            }
                        }

                        // Among the valid candidates, the one with the smallest right edge wins,
                        // and it must beat the current right edge by more than 0.049 mm.
                        ExperimentalKernelPlacement? best = null;
                        var bestRight = originalBounds.Right;
                        foreach (var edge in safeLeftEdges.Take(finalProgressiveCandidateLimit))
                        {
                            if (!context.CanContinue())
                            {
                                break;
                            }
                            if (summary.LargeLayoutProgressiveCompactionTests >= finalProgressiveMaximumTests)
                            {
                                break;
                            }
                            var dx = edge / 10.0 - originalBounds.Left;
                            // Edges that would not move the piece left are skipped.
                            if (dx >= -0.049)
                            {
                                continue;
                            }
                            var candidate = new ExperimentalKernelPlacement
                            {
                                Piece = original.Piece,
                                OffsetX = original.OffsetX + dx,
                                OffsetY = original.OffsetY,
                                RotationDeg = original.RotationDeg
                            };
                            var candidateBounds = boundsProvider(candidate);
                            if (candidateBounds.Left < -0.250001 ||
                                candidateBounds.Top < -0.250001 ||
                                candidateBounds.Bottom > areaHeight + 0.250001)
                            {
                                continue;
                            }
                            summary.LargeLayoutProgressiveCompactionTests++;
                            var result = kernelValidator(candidate, others);
                            if (!result.IsInvalid && candidateBounds.Right < bestRight - 0.049)
                            {
                                best = candidate;
                                bestRight = candidateBounds.Right;
                            }
                        }
                        if (best is not null)
                        {
                            summary.Placements[index] = best;
                            summary.LargeLayoutProgressiveCompactionMoves++;
                        }
                    }
                    if (summary.LargeLayoutProgressiveCompactionMoves == movesAtPassStart)
                    {
                        break;
                    }
                }

                // Same final check as after the tightening phases: area edges except the right,
                // plus a kernel check of each piece. Any failure restores the copy and clears the
                // move counter.
                var finalProgressiveInvalid = false;
                for (var i = 0; i < summary.Placements.Count && !finalProgressiveInvalid; i++)
                {
                    var bounds = boundsProvider(summary.Placements[i]);
                    if (bounds.Left < -0.250001 || bounds.Top < -0.250001 || bounds.Bottom > areaHeight + 0.250001)
                    {
                        finalProgressiveInvalid = true;
                        break;
                    }
                    var others = summary.Placements
                        .Where((_, otherIndex) => otherIndex != i)
                        .ToList();
                    if (kernelValidator(summary.Placements[i], others).IsInvalid)
                    {
                        finalProgressiveInvalid = true;
                    }
                }
                if (finalProgressiveInvalid)
                {
                    // Fallback conservativo: in caso di errore non resta mai una soluzione non validata
                    // prodotta dalla compattazione finale dei layout estesi.
                    summary.Placements.Clear();
                    summary.Placements.AddRange(lengthBeforeFinalProgressiveCompaction);
                    summary.LargeLayoutProgressiveCompactionRollback = true;
                    summary.LargeLayoutProgressiveCompactionMoves = 0;
                }
                summary.LargeLayoutProgressiveCompactionAfterMm =
                    context.CurrentWidth();
            }
        }

        // Conteggio diagnostico difensivo, separato da requested/placed.
        summary.InvalidPairs = 0;
        // InvalidPairs counts placements the kernel rejects against all the others, one count per
        // rejected placement, and only on complete layouts.
        if (summary.PlacedPieces == summary.RequestedPieces && kernelValidator is not null)
        {
            for (var i = 0; i < summary.Placements.Count; i++)
            {
                var others = summary.Placements
                    .Where((_, index) => index != i)
                    .ToList();
                var validation = kernelValidator(summary.Placements[i], others);
                if (validation.IsInvalid)
                {
                    summary.InvalidPairs++;
                }
            }
        }

        // The bounding box is computed again after the large-layout phases, and FrontierRightMm
        // becomes the absolute right edge.
        if (summary.Placements.Count > 0 && boundsProvider is not null)
        {
            var first = boundsProvider(summary.Placements[0]);
            var minX = first.Left;
            var minY = first.Top;
            var maxX = first.Right;
            var maxY = first.Bottom;
            foreach (var placement in summary.Placements.Skip(1))
            {
                var b = boundsProvider(placement);
                minX = Math.Min(minX, b.Left);
                minY = Math.Min(minY, b.Top);
                maxX = Math.Max(maxX, b.Right);
                maxY = Math.Max(maxY, b.Bottom);
            }
            summary.UsedLengthMm = Math.Max(0, maxX - minX);
            summary.UsedHeightMm = Math.Max(0, maxY - minY);
            summary.FrontierRightMm = maxX;
        }

        finalValidationWatch.Stop();
        summary.FinalValidationElapsedMs = finalValidationWatch.ElapsedMilliseconds;
        // Cache-build and expansion times are written again, so the summary holds the final
        // values.
        summary.CacheBuildElapsedMs = cacheBuildElapsedMs;
        summary.ExpansionElapsedMs = expansionElapsedMs;
        overall.Stop();
        summary.TotalElapsedMs = overall.ElapsedMilliseconds;
        // The pre-expansion counters on the summary are joined into one string. It is appended to
        // StructuralOrderTrace, or replaces it when the trace is blank or '-'.
        var preExpansionDiagnostics =
            $"preexp-disabled=si/on:{summary.PreExpansionAdaptiveEnabled}/skip:{summary.PreExpansionAdaptiveSkipped}/large-skip:{summary.PreExpansionAdaptiveLargeSkipped}/budget-stop:{summary.PreExpansionAdaptiveBudgetStops}," +
            $"preexp-gen={summary.PreExpansionContactGenerated},test={summary.PreExpansionContactTested}," +
            $"valid={summary.PreExpansionContactValid},groups={summary.PreExpansionContactGroupsSolved}," +
            $"aabb-overlap={summary.PreExpansionContactBoundsOverlapAccepted}," +
            $"rej-ifp={summary.PreExpansionRejectedOutsideIfp},rej-bounds={summary.PreExpansionRejectedOutsideBounds}," +
            $"rej-right={summary.PreExpansionRejectedRightLimit},rej-kernel={summary.PreExpansionRejectedKernel}," +
            $"kernel-kinds={(summary.PreExpansionKernelRejectKinds.Count == 0 ? "-" : string.Join("/", summary.PreExpansionKernelRejectKinds.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key}:{kv.Value}")))}," +
            $"samples={(summary.PreExpansionRejectSamples.Count == 0 ? "-" : string.Join("~", summary.PreExpansionRejectSamples))}";
        summary.StructuralOrderTrace = string.IsNullOrWhiteSpace(summary.StructuralOrderTrace) ||
                                       summary.StructuralOrderTrace == "-"
            ? preExpansionDiagnostics
            : summary.StructuralOrderTrace + "|" + preExpansionDiagnostics;
        return summary;

        // Field-by-field copy used for the rollback snapshots.
        ExperimentalKernelPlacement ClonePlacement(ExperimentalKernelPlacement placement) => new()
        {
            Piece = placement.Piece,
            OffsetX = placement.OffsetX,
            OffsetY = placement.OffsetY,
            RotationDeg = placement.RotationDeg
        };
    }

}
