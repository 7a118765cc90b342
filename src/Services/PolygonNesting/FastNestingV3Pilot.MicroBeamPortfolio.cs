/*
 * Re-places the pieces of the best hard-valid layout one at a time, in the layout's own order,
 * using a small beam search. At each step the beam keeps the best backbone state and at most one
 * NFP-derived alternative. The shortest full result is then hard-validated, and its length, gain
 * and counters are written into the Summary. A second routine runs that search over several
 * selected solution orders, each inside a fresh Summary, with one NFP cache shared across those
 * runs, and keeps the shortest hard-valid full layout. Both routines report failure as problem
 * text on the Summary, catch exceptions into it, and record elapsed time in finally.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using MColor = System.Windows.Media.Color;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;

namespace PriveVia.Services.PolygonNesting;

internal static partial class FastNestingV3Pilot
{
    /// <summary>
    /// Reads BestHardValidPlacements as the piece order, writes every result only into the
    /// NfpLiteBeam fields of summary, and returns nothing. Passing sharedCache lets several runs
    /// reuse NFP entries; otherwise a private cache is created per call.
    /// </summary>
    private static void RunNfpLiteGeometryAwareMicroBeam(
        IReadOnlyList<PieceGroup> groups,
        Summary summary,
        double areaHeight,
        double gapMm,
        Func<ExperimentalKernelPlacement, WinRect> boundsProvider,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelValidator,
        double maximumMilliseconds,
        int maximumAnchorsPerState,
        int maximumKernelChecks,
        int maximumKernelChecksPerStatePiece,
        Func<bool>? externalStop,
        Dictionary<string, NfpLiteCacheEntry>? sharedCache = null)
    {
        var stopwatch = Stopwatch.StartNew();
        // Matches the keep list built per step below, which holds one backbone state plus at most
        // one alternative.
        summary.NfpLiteBeamWidth = 2;

        try
        {
            // An empty elite gives no order to replay, so the run stops before any timing or
            // length field is filled.
            if (summary.BestHardValidPlacements.Count == 0)
            {
                summary.NfpLiteBeamProblem = "nessuna elite hard-valid completa";
                return;
            }

            if (kernelValidator is null)
            {
                summary.NfpLiteBeamProblem = "kernel validator non disponibile";
                return;
            }

            // Budgets are forced into fixed ranges, so zero or negative inputs still give a 1200
            // ms run with at least one anchor and one kernel check.
            maximumMilliseconds = Math.Max(1200, maximumMilliseconds);
            maximumAnchorsPerState = Math.Clamp(maximumAnchorsPerState, 1, 10);
            maximumKernelChecks = Math.Clamp(maximumKernelChecks, 1, 4096);
            maximumKernelChecksPerStatePiece = Math.Clamp(maximumKernelChecksPerStatePiece, 1, 16);

            // Only NFP branching stops at this deadline; backbone stepping and the final hard
            // check use the rest of maximumMilliseconds. Example: 3000 ms gives 3000 - min(1700,
            // 840) = 2160 ms; 10000 ms gives 8300 ms; the 1200 ms floor gives 864 ms.
            var beamDeadlineMilliseconds = Math.Max(
                500,
                maximumMilliseconds - Math.Min(1700, maximumMilliseconds * 0.28));
            // The order of this list fixes the order in which pieces are re-placed, and its length
            // is the piece count a complete state must reach.
            var baseline = summary.BestHardValidPlacements
                .Select(p => ClonePlacement(p, 0, 0))
                .ToList();
            // Backbone and after lengths start equal to the baseline, so any early return leaves
            // no apparent gain.
            summary.NfpLiteBeamLengthBaselineMm = ComputePlacementEnvelopeMm(baseline, boundsProvider);
            // The greedy length is only reported; it comes from the shadow pass already stored on
            // the summary and plays no part in the search.
            summary.NfpLiteBeamLengthGreedyMm = summary.NfpLiteShadowLengthAfterMm;
            summary.NfpLiteBeamLengthBackboneMm = summary.NfpLiteBeamLengthBaselineMm;
            summary.NfpLiteBeamLengthAfterMm = summary.NfpLiteBeamLengthBaselineMm;

            // A NaN or infinite envelope from the bounds provider would make every later gain
            // meaningless, so the run stops here.
            if (!double.IsFinite(summary.NfpLiteBeamLengthBaselineMm))
            {
                summary.NfpLiteBeamProblem = "envelope baseline non valido";
                return;
            }

            // ToDictionary throws on two groups with the same Piece; the catch below turns that
            // into a problem text.
            var groupByPiece = groups.ToDictionary(g => g.Piece);
            // With a shared cache the count recorded here includes entries left by earlier runs.
            var nfpCache = sharedCache ?? new Dictionary<string, NfpLiteCacheEntry>(StringComparer.Ordinal);
            summary.NfpLiteBeamCacheEntries = nfpCache.Count;
            // The search starts from one empty pure-backbone state at right edge 0 with signature
            // B, from which every path signature grows.
            var beam = new List<ShadowBeamState>
            {
                new()
                {
                    Placed = new List<RectPlacement>(baseline.Count),
                    CurrentRight = 0,
                    IsPureBackbone = true,
                    NfpSelections = 0,
                    TotalContacts = 0,
                    PathSignature = "B"
                }
            };

            // Each iteration is one beam step: every surviving state tries to add this piece, and
            // only the kept children become the next beam.
            foreach (var elite in baseline)
            {
                // Breaking here leaves states short of the full piece count, so the completeness
                // test after the loop rolls the run back.
                if (externalStop?.Invoke() == true)
                {
                    summary.NfpLiteBeamTimedOut = true;
                    summary.NfpLiteBeamProblem = "interrotto dall'utente";
                    break;
                }

                // A missing group or unusable variant also ends stepping early; the first problem
                // text written is kept by the rollback branch.
                if (!groupByPiece.TryGetValue(elite.Piece, out var group))
                {
                    summary.NfpLiteBeamProblem = "gruppo mancante per " + (elite.Piece.Name ?? "-");
                    break;
                }

                // The variant is chosen by the elite's rotation; one taller than the area height
                // plus Epsilon cannot fit the strip at all.
                var variant = FindVariant(group, elite.RotationDeg);
                if (variant is null || variant.LocalBounds.Height > areaHeight + Epsilon)
                {
                    summary.NfpLiteBeamProblem = "variante elite non utilizzabile per " + (elite.Piece.Name ?? "-");
                    break;
                }

                // The signature set is shared by all parent states in this step, so two parents
                // producing the same path add only one child.
                var children = new List<ShadowBeamState>(8);
                var childSignatures = new HashSet<string>(StringComparer.Ordinal);

                foreach (var state in beam)
                {
                    summary.NfpLiteBeamStatesExpanded++;

                    CandidateProbe? backboneProbe;
                    // Pure-backbone states probe with the elite's own placement and bounds,
                    // provided those bounds fit the area height. Other states have earlier pieces
                    // in different spots, so their backbone probe is rebuilt from the group.
                    if (state.IsPureBackbone)
                    {
                        var elitePlacement = ClonePlacement(elite, 0, 0);
                        var eliteBounds = boundsProvider(elitePlacement);
                        backboneProbe = IsShadowBoundsInside(eliteBounds, areaHeight)
                            ? CreateShadowProbe(
                                elitePlacement,
                                variant,
                                eliteBounds,
                                state.Placed,
                                state.CurrentRight,
                                areaHeight,
                                gapMm,
                                false)
                            : null;
                    }
                    else
                    {
                        backboneProbe = BuildShadowBackboneProbe(
                            group,
                            variant,
                            state.Placed,
                            state.CurrentRight,
                            areaHeight,
                            gapMm,
                            boundsProvider);
                    }

                    // A null backbone probe gives the state no child at all, neither backbone nor
                    // NFP, so that state drops out at this step.
                    if (backboneProbe is not null)
                    {
                        var child = CreateShadowBeamChild(state, backboneProbe, variant, fromNfp: false);
                        if (childSignatures.Add(child.PathSignature))
                        {
                            children.Add(child);
                            summary.NfpLiteBeamBackboneBranches++;
                        }

                        // NFP probing needs at least one placed piece to touch, must start before
                        // the beam deadline, and must be under the run-wide kernel-check counter
                        // on summary, which the probe builder also receives.
                        if (state.Placed.Count > 0 &&
                            stopwatch.Elapsed.TotalMilliseconds < beamDeadlineMilliseconds &&
                            summary.NfpLiteBeamKernelChecks < maximumKernelChecks)
                        {
                            // Returns NFP-derived poses for this piece against the state's placed
                            // pieces, bounded by the anchor and per-state-piece check limits;
                            // cache hits and counters go through summary and nfpCache.
                            var nfpProbes = BuildShadowBeamNfpProbes(
                                group,
                                variant,
                                state,
                                backboneProbe,
                                nfpCache,
                                summary,
                                areaHeight,
                                gapMm,
                                boundsProvider,
                                kernelValidator,
                                stopwatch,
                                beamDeadlineMilliseconds,
                                maximumAnchorsPerState,
                                maximumKernelChecks,
                                maximumKernelChecksPerStatePiece);

                            // NFP children whose signature was already produced in this step are
                            // dropped and not counted as branches.
                            foreach (var nfpProbe in nfpProbes)
                            {
                                var nfpChild = CreateShadowBeamChild(state, nfpProbe, variant, fromNfp: true);
                                if (childSignatures.Add(nfpChild.PathSignature))
                                {
                                    children.Add(nfpChild);
                                    summary.NfpLiteBeamNfpBranches++;
                                }
                            }
                        }
                        else if (state.Placed.Count > 0 &&
                                 stopwatch.Elapsed.TotalMilliseconds >= beamDeadlineMilliseconds)
                        {
                            // Only the deadline sets this flag; skipping because the kernel-check
                            // budget is spent leaves it unchanged.
                            summary.NfpLiteBeamGeometryCutoff = true;
                        }
                    }
                }

                // The best child flagged as pure backbone carries the reference path forward,
                // ranked by ShadowBeamStateComparer.
                var bestBackbone = children
                    .Where(c => c.IsPureBackbone)
                    .OrderBy(c => c, ShadowBeamStateComparer.Instance)
                    .FirstOrDefault();

                // Without a backbone child the step has no reference path, so stepping stops and
                // the run is later rolled back.
                if (bestBackbone is null)
                {
                    summary.NfpLiteBeamProblem = "ramo backbone interrotto per " + (elite.Piece.Name ?? "-");
                    break;
                }

                // Only one non-backbone child survives per step, which keeps the beam at width 2.
                var bestAlternative = children
                    .Where(c => !c.IsPureBackbone)
                    .OrderBy(c => c, ShadowBeamStateComparer.Instance)
                    .FirstOrDefault();

                // An alternative with the same signature as the backbone would duplicate it, so it
                // is left out.
                var keep = new List<ShadowBeamState>(2) { bestBackbone };
                if (bestAlternative is not null &&
                    !string.Equals(bestAlternative.PathSignature, bestBackbone.PathSignature, StringComparison.Ordinal))
                {
                    keep.Add(bestAlternative);
                }

                // Counts children that were generated but discarded; for example, 5 children with
                // 2 kept adds 3.
                summary.NfpLiteBeamPrunedStates += Math.Max(0, children.Count - keep.Count);
                beam = keep;
                // Progress is reported by the backbone's piece count, the path every kept beam
                // contains.
                summary.NfpLiteBeamPieces = bestBackbone.Placed.Count;
            }

            // An early break leaves states with fewer pieces than the baseline, so a partial run
            // can never be reported complete.
            summary.NfpLiteBeamComplete =
                beam.Count > 0 &&
                beam.All(s => s.Placed.Count == baseline.Count);

            if (!summary.NfpLiteBeamComplete)
            {
                summary.NfpLiteBeamRolledBack = true;
                if (string.IsNullOrWhiteSpace(summary.NfpLiteBeamProblem))
                    summary.NfpLiteBeamProblem = "micro-beam incompleto";
                return;
            }

            // Each step's keep list starts with a backbone state, so a complete beam always has
            // one and First cannot fail.
            var bestBackboneFinal = beam
                .Where(s => s.IsPureBackbone)
                .OrderBy(s => s, ShadowBeamStateComparer.Instance)
                .First();
            var bestAlternativeFinal = beam
                .Where(s => !s.IsPureBackbone)
                .OrderBy(s => s, ShadowBeamStateComparer.Instance)
                .FirstOrDefault();
            // The overall winner is the smallest right edge, with the comparer breaking ties. For
            // example, backbone 1200 mm against alternative 1180 mm picks the alternative.
            var bestFinal = beam
                .OrderBy(s => s.CurrentRight)
                .ThenBy(s => s, ShadowBeamStateComparer.Instance)
                .First();

            summary.NfpLiteBeamLengthBackboneMm = bestBackboneFinal.CurrentRight;
            if (bestAlternativeFinal is not null)
            {
                summary.NfpLiteBeamLengthAlternativeMm = bestAlternativeFinal.CurrentRight;
                summary.NfpLiteBeamAlternativeNfpSelections = bestAlternativeFinal.NfpSelections;
            }

            summary.NfpLiteBeamLengthAfterMm = bestFinal.CurrentRight;
            summary.NfpLiteBeamBestNfpSelections = bestFinal.NfpSelections;

            // Only the winning state's placements are validated; the alternative and backbone
            // lengths above are reported only.
            var candidate = bestFinal.Placed
                .Select(p => ClonePlacement(p.Placement, 0, 0))
                .ToList();
            // This check runs on the same stopwatch against maximumMilliseconds. It can therefore
            // use the time left after the beam deadline, for example up to 840 ms of a 3000 ms
            // budget.
            var hardValid = HardValidatePlacements(
                candidate,
                areaHeight,
                boundsProvider,
                kernelValidator,
                stopwatch,
                maximumMilliseconds,
                out var hardTimeout);

            // A timed-out check counts as rollback, and no candidate placements are stored.
            if (hardTimeout)
            {
                summary.NfpLiteBeamTimedOut = true;
                summary.NfpLiteBeamRolledBack = true;
                summary.NfpLiteBeamProblem = "validazione hard finale interrotta dal timeout";
                return;
            }

            // A failed check stores no candidate, and the gain is forced to zero.
            summary.NfpLiteBeamHardValid = hardValid;
            if (!hardValid)
            {
                summary.NfpLiteBeamRolledBack = true;
                summary.NfpLiteBeamGainMm = 0;
                summary.NfpLiteBeamProblem = "validazione hard finale fallita";
                return;
            }

            // A positive gain means a shorter strip. For example, a 1250 mm baseline and 1212.5 mm
            // after give 37.5 mm.
            summary.NfpLiteBeamGainMm =
                summary.NfpLiteBeamLengthBaselineMm -
                summary.NfpLiteBeamLengthAfterMm;
            // Candidate placements are filled only after hard validation passes; the portfolio
            // reuses exactly this list.
            summary.NfpLiteBeamCandidatePlacements.Clear();
            foreach (var placement in candidate)
                summary.NfpLiteBeamCandidatePlacements.Add(ClonePlacement(placement, 0, 0));
        }
        catch (Exception ex)
        {
            // Any exception is treated as a rolled-back, non-valid run with no gain, and its type
            // and message become the problem text.
            summary.NfpLiteBeamRolledBack = true;
            summary.NfpLiteBeamHardValid = false;
            summary.NfpLiteBeamGainMm = 0;
            summary.NfpLiteBeamProblem = ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            // Runs on every return path, so elapsed time is always recorded and the timeout flag
            // is set whenever the total budget was used up.
            stopwatch.Stop();
            summary.NfpLiteBeamElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            if (stopwatch.Elapsed.TotalMilliseconds >= maximumMilliseconds)
                summary.NfpLiteBeamTimedOut = true;
        }
    }

    /// <summary>
    /// Runs the micro-beam on several distinct solution orders, each in its own Summary. Their
    /// counters are folded into summary, and the shortest hard-valid full layout becomes the
    /// portfolio candidate. An earlier micro-beam result on summary can count as the first order.
    /// </summary>
    private static void RunNfpLiteGeometryAwareMultiOrderPortfolio(
        IReadOnlyList<PieceGroup> groups,
        IReadOnlyList<CandidateSolution> solutions,
        Summary summary,
        double areaHeight,
        double gapMm,
        Func<ExperimentalKernelPlacement, WinRect> boundsProvider,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelValidator,
        double maximumMilliseconds,
        int maximumOrders,
        int maximumAnchorsPerState,
        int maximumKernelChecksPerRun,
        int maximumKernelChecksPerStatePiece,
        Func<bool>? externalStop)
    {
        var stopwatch = Stopwatch.StartNew();
        // The clamp keeps the requested order count between 1 and 8; the same value caps total
        // runs, including a reused one.
        summary.NfpLitePortfolioOrdersRequested = Math.Clamp(maximumOrders, 1, 8);
        // Portfolio gain is measured against this length, not against the micro-beam baseline
        // envelope.
        summary.NfpLitePortfolioBaselineLengthMm = summary.BestHardValidLengthMm;
        // Collects one text entry per run, holding the order name, length, NFP selections and hard
        // flag, joined in finally.
        var traces = new List<string>();

        try
        {
            if (kernelValidator is null)
            {
                summary.NfpLitePortfolioProblem = "kernel validator non disponibile";
                return;
            }

            // An empty solution list or no hard-valid elite leaves nothing to run.
            if (solutions.Count == 0 || summary.BestHardValidPlacements.Count == 0)
            {
                summary.NfpLitePortfolioProblem = "nessun ordine Fast completo disponibile";
                return;
            }

            // The portfolio floor of 2500 ms is above the 1400 ms needed to start even one new
            // run.
            maximumMilliseconds = Math.Max(2500, maximumMilliseconds);
            maximumAnchorsPerState = Math.Clamp(maximumAnchorsPerState, 1, 10);
            maximumKernelChecksPerRun = Math.Clamp(maximumKernelChecksPerRun, 1, 4096);
            maximumKernelChecksPerStatePiece = Math.Clamp(maximumKernelChecksPerStatePiece, 1, 16);

            // Picks up to the requested number of orders starting from the best seed; an empty
            // selection ends the portfolio.
            var selected = SelectPortfolioSolutions(
                solutions,
                summary.BestHardValidSeed,
                summary.NfpLitePortfolioOrdersRequested);
            summary.NfpLitePortfolioOrdersSelected = selected.Count;

            if (selected.Count == 0)
            {
                summary.NfpLitePortfolioProblem = "nessun ordine LENGTH distinto selezionato";
                return;
            }

            var reusedSidecarOrder = false;
            // The earlier micro-beam result counts as a finished run only if it was complete,
            // hard-valid, covered every requested piece and had a finite length. It then adds one
            // run to each of the run, complete, tested and valid counters.
            if (summary.NfpLiteBeamComplete &&
                summary.NfpLiteBeamHardValid &&
                summary.NfpLiteBeamCandidatePlacements.Count == summary.RequestedPieces &&
                double.IsFinite(summary.NfpLiteBeamLengthAfterMm))
            {
                reusedSidecarOrder = true;
                summary.NfpLitePortfolioBeamRuns++;
                summary.NfpLitePortfolioCompleteRuns++;
                summary.NfpLitePortfolioHardTested++;
                summary.NfpLitePortfolioHardValid++;
                summary.NfpLitePortfolioStatesExpanded += summary.NfpLiteBeamStatesExpanded;
                summary.NfpLitePortfolioNfpBranches += summary.NfpLiteBeamNfpBranches;
                summary.NfpLitePortfolioPrunedStates += summary.NfpLiteBeamPrunedStates;
                // Cache entries are assigned rather than added, because they describe the size of
                // a cache, not work done.
                summary.NfpLitePortfolioCacheEntries = summary.NfpLiteBeamCacheEntries;
                summary.NfpLitePortfolioCacheHits += summary.NfpLiteBeamCacheHits;
                summary.NfpLitePortfolioCacheMisses += summary.NfpLiteBeamCacheMisses;
                summary.NfpLitePortfolioGeneratedOffsets += summary.NfpLiteBeamGeneratedOffsets;
                summary.NfpLitePortfolioCandidatePoses += summary.NfpLiteBeamCandidatePoses;
                summary.NfpLitePortfolioKernelChecks += summary.NfpLiteBeamKernelChecks;
                summary.NfpLitePortfolioKernelValid += summary.NfpLiteBeamKernelValid;
                summary.NfpLitePortfolioBestLengthMm = summary.NfpLiteBeamLengthAfterMm;
                summary.NfpLitePortfolioBestOrder = summary.BestHardValidSeed;
                summary.NfpLitePortfolioBestPlacements.Clear();
                foreach (var placement in summary.NfpLiteBeamCandidatePlacements)
                    summary.NfpLitePortfolioBestPlacements.Add(ClonePlacement(placement, 0, 0));
                // The trace entry for the reused order uses the best seed's name and ends with a
                // fixed reuse tag in place of the elapsed-time field.
                traces.Add(
                    summary.BestHardValidSeed + ":" +
                    summary.NfpLiteBeamLengthAfterMm.ToString("0.###", CultureInfo.InvariantCulture) +
                    ":nfp=" +
                    summary.NfpLiteBeamBestNfpSelections.ToString(CultureInfo.InvariantCulture) +
                    ":hard=si:reuse=524");
            }

            // Used only to skip the already reused order, so the same order is not searched twice.
            var activeSignature = BuildPlacementOrderSignature(summary.BestHardValidPlacements);
            // New runs share this cache with each other, but not with the cache used by the
            // earlier micro-beam.
            var sharedCache = new Dictionary<string, NfpLiteCacheEntry>(StringComparer.Ordinal);
            // New runs fill whatever the reused order left of the request. For example, 4
            // requested with a reuse leaves 3.
            var remainingOrderBudget = Math.Max(
                0,
                summary.NfpLitePortfolioOrdersRequested - summary.NfpLitePortfolioBeamRuns);
            var executedNewRuns = 0;

            foreach (var candidateSolution in selected)
            {
                if (executedNewRuns >= remainingOrderBudget)
                    break;
                if (externalStop?.Invoke() == true)
                {
                    summary.NfpLitePortfolioTimedOut = true;
                    summary.NfpLitePortfolioProblem = "interrotto dall'utente";
                    break;
                }

                // A skipped order does not use up the run budget.
                if (reusedSidecarOrder &&
                    string.Equals(
                        BuildSolutionOrderSignature(candidateSolution),
                        activeSignature,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                var elapsedMs = stopwatch.Elapsed.TotalMilliseconds;
                var remainingMs = maximumMilliseconds - elapsedMs;

                // Requiring 1400 ms keeps each run's budget above the micro-beam's own 1200 ms
                // floor, so that floor never stretches a run past the remaining time.
                if (remainingMs < 1400)
                {
                    summary.NfpLitePortfolioTimedOut = true;
                    break;
                }

                // Each run is capped at 6500 ms. For example, 9000 ms remaining gives 6500 ms, and
                // 3000 ms remaining gives all 3000 ms.
                var runTimeBudgetMs = Math.Min(6500, remainingMs);
                // The fresh Summary holds this order's placements as its elite, so the micro-beam
                // replays this order. Its greedy length is this solution's length.
                var materialized = new Summary
                {
                    RequestedPieces = summary.RequestedPieces,
                    NfpLiteShadowLengthAfterMm = candidateSolution.LengthMm
                };
                foreach (var placement in candidateSolution.Placements)
                    materialized.BestHardValidPlacements.Add(ClonePlacement(placement, 0, 0));

                // The nested run writes only into materialized; the lines below copy its results
                // into summary.
                RunNfpLiteGeometryAwareMicroBeam(
                    groups,
                    materialized,
                    areaHeight,
                    gapMm,
                    boundsProvider,
                    kernelValidator,
                    runTimeBudgetMs,
                    maximumAnchorsPerState,
                    maximumKernelChecksPerRun,
                    maximumKernelChecksPerStatePiece,
                    externalStop,
                    sharedCache);
                // Counts only runs actually started, which is what the budget check at the loop
                // head compares against.
                executedNewRuns++;

                summary.NfpLitePortfolioBeamRuns++;
                summary.NfpLitePortfolioStatesExpanded += materialized.NfpLiteBeamStatesExpanded;
                summary.NfpLitePortfolioNfpBranches += materialized.NfpLiteBeamNfpBranches;
                summary.NfpLitePortfolioPrunedStates += materialized.NfpLiteBeamPrunedStates;
                summary.NfpLitePortfolioCacheHits += materialized.NfpLiteBeamCacheHits;
                summary.NfpLitePortfolioCacheMisses += materialized.NfpLiteBeamCacheMisses;
                summary.NfpLitePortfolioGeneratedOffsets += materialized.NfpLiteBeamGeneratedOffsets;
                summary.NfpLitePortfolioCandidatePoses += materialized.NfpLiteBeamCandidatePoses;
                summary.NfpLitePortfolioKernelChecks += materialized.NfpLiteBeamKernelChecks;
                summary.NfpLitePortfolioKernelValid += materialized.NfpLiteBeamKernelValid;
                // Reports the earlier micro-beam cache size plus the shared cache's current size.
                summary.NfpLitePortfolioCacheEntries =
                    summary.NfpLiteBeamCacheEntries + sharedCache.Count;

                // A complete run is one that reached the final hard validation step.
                if (materialized.NfpLiteBeamComplete)
                {
                    summary.NfpLitePortfolioCompleteRuns++;
                    summary.NfpLitePortfolioHardTested++;
                }

                if (materialized.NfpLiteBeamHardValid)
                    summary.NfpLitePortfolioHardValid++;

                // A non-finite run length is written as a dash so the trace stays readable.
                var lengthText = double.IsFinite(materialized.NfpLiteBeamLengthAfterMm)
                    ? materialized.NfpLiteBeamLengthAfterMm.ToString("0.###", CultureInfo.InvariantCulture)
                    : "-";
                traces.Add(
                    candidateSolution.SeedName + ":" +
                    lengthText + ":nfp=" +
                    materialized.NfpLiteBeamBestNfpSelections.ToString(CultureInfo.InvariantCulture) + ":hard=" +
                    (materialized.NfpLiteBeamHardValid ? "si" : "no") + ":ms=" +
                    materialized.NfpLiteBeamElapsedMilliseconds.ToString("0", CultureInfo.InvariantCulture));

                // A run is adopted only if it is hard-valid, full and shorter than the current
                // best by more than 0.001 mm. For example, a best of 1200 mm is not replaced by
                // 1199.9995 mm.
                if (materialized.NfpLiteBeamHardValid &&
                    materialized.NfpLiteBeamCandidatePlacements.Count == summary.RequestedPieces &&
                    materialized.NfpLiteBeamLengthAfterMm < summary.NfpLitePortfolioBestLengthMm - 0.001)
                {
                    summary.NfpLitePortfolioBestLengthMm = materialized.NfpLiteBeamLengthAfterMm;
                    summary.NfpLitePortfolioBestOrder = candidateSolution.SeedName;
                    summary.NfpLitePortfolioBestPlacements.Clear();
                    foreach (var placement in materialized.NfpLiteBeamCandidatePlacements)
                        summary.NfpLitePortfolioBestPlacements.Add(ClonePlacement(placement, 0, 0));
                }

                // Stops only when the run timed out and the portfolio's own budget is also spent,
                // allowing 1 ms of slack.
                if (materialized.NfpLiteBeamTimedOut &&
                    stopwatch.Elapsed.TotalMilliseconds >= maximumMilliseconds - 1)
                {
                    summary.NfpLitePortfolioTimedOut = true;
                    break;
                }
            }

            // The candidate is usable only as a full layout with a finite length.
            summary.NfpLitePortfolioCandidateAvailable =
                summary.NfpLitePortfolioBestPlacements.Count == summary.RequestedPieces &&
                double.IsFinite(summary.NfpLitePortfolioBestLengthMm);

            // Every counted run, including a reused one, must have been complete; zero runs never
            // counts as complete.
            summary.NfpLitePortfolioComplete =
                summary.NfpLitePortfolioCompleteRuns == summary.NfpLitePortfolioBeamRuns &&
                summary.NfpLitePortfolioBeamRuns > 0;

            // A positive gain means the portfolio found a layout shorter than the best hard-valid
            // one.
            if (summary.NfpLitePortfolioCandidateAvailable &&
                double.IsFinite(summary.NfpLitePortfolioBaselineLengthMm))
            {
                summary.NfpLitePortfolioGainMm =
                    summary.NfpLitePortfolioBaselineLengthMm -
                    summary.NfpLitePortfolioBestLengthMm;
            }

            // A problem text that is already set, such as a stop request, is kept instead of this
            // generic one.
            if (!summary.NfpLitePortfolioCandidateAvailable &&
                string.IsNullOrWhiteSpace(summary.NfpLitePortfolioProblem))
            {
                summary.NfpLitePortfolioProblem = "nessun candidato portfolio hard-valid";
            }
        }
        catch (Exception ex)
        {
            // Best placements gathered before the exception stay in the list, but the candidate is
            // marked unavailable.
            summary.NfpLitePortfolioProblem = ex.GetType().Name + ": " + ex.Message;
            summary.NfpLitePortfolioCandidateAvailable = false;
        }
        finally
        {
            // Runs on every path, so elapsed time, the timeout flag and the trace are always
            // filled in.
            stopwatch.Stop();
            summary.NfpLitePortfolioElapsedMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            if (stopwatch.Elapsed.TotalMilliseconds >= maximumMilliseconds)
                summary.NfpLitePortfolioTimedOut = true;
            // With no run at all, the trace is a single dash.
            summary.NfpLitePortfolioOrderTrace = traces.Count == 0 ? "-" : string.Join(" | ", traces);
        }
    }
}
