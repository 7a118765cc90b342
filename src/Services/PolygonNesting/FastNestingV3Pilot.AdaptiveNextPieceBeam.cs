/*
 * Re-places a complete fixed-order nesting seed one piece at a time with a small beam search,
 * where each beam state may pick any of the next few remaining pieces and place it either at a
 * backbone probe or at the best NFP-lite probe that the kernel validator accepts. Every result,
 * counter and problem message is written into the shared summary. The NFP probe counters go into a
 * private Summary and a shared probe cache, then are copied into the adaptive fields at the end.
 * If no beam state finishes, the states are handed to the closure's completion step, and failing
 * that the closure's rollback is called with a reason. A finished state is published as the
 * adaptive candidate only after hard validation passes within the overall time budget.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace PriveVia.Services.PolygonNesting;

internal static partial class FastNestingV3Pilot
{
    /// <summary>
    /// Returns nothing and reads its seed from portfolio or beam fields already stored in summary.
    /// The beam width and piece window are clamped and recorded before any check, so those two
    /// fields hold their clamped values even on an early return.
    /// </summary>
    private static void RunNfpLiteAdaptiveNextPieceBeam(
        IReadOnlyList<PieceGroup> groups,
        Summary summary,
        double areaHeight,
        double gapMm,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        double maximumMilliseconds,
        int beamWidth,
        int pieceWindow,
        int maximumExpandedPiecesPerState,
        int maximumAnchorsPerState,
        int maximumKernelChecks,
        int maximumKernelChecksPerStatePiece,
        Func<bool>? externalStop)
    {
        // One stopwatch times the search deadline, the final hard validation and the timeout flag
        // set in finally.
        var totalSw = Stopwatch.StartNew();
        // Beam width is kept in 1..4 and the piece window in 2..12, so a request of 10 gives 4 and
        // a request of 1 gives 2.
        summary.NfpLiteAdaptiveBeamWidth = Math.Clamp(beamWidth, 1, 4);
        summary.NfpLiteAdaptivePieceWindow = Math.Clamp(pieceWindow, 2, 12);

        try
        {
            // Neither NFP probes nor final hard validation can run without a validator, so the
            // method stops before reading the seed; finally still records the elapsed time.
            if (kernelValidator == null)
            {
                summary.NfpLiteAdaptiveProblem = "kernel validator non disponibile";
                return;
            }

            // The portfolio result is the seed only when it holds exactly RequestedPieces
            // placements; otherwise the beam candidate placements are used, and the matching
            // validity evidence goes to the closure.
            var sourceMatchedFixedOrder = summary.NfpLitePortfolioBestPlacements.Count == summary.RequestedPieces;
            var seed = sourceMatchedFixedOrder
                ? summary.NfpLitePortfolioBestPlacements
                : summary.NfpLiteBeamCandidatePlacements;
            var sourceKnownHardValid = sourceMatchedFixedOrder
                ? summary.NfpLitePortfolioCandidateAvailable && summary.NfpLitePortfolioHardValid > 0
                : summary.NfpLiteBeamComplete && summary.NfpLiteBeamHardValid && summary.NfpLiteBeamCandidatePlacements.Count == summary.RequestedPieces;
            // A seed of the wrong size is rejected, and so is an empty seed even when zero pieces
            // were requested.
            if (seed.Count != summary.RequestedPieces || seed.Count == 0)
            {
                summary.NfpLiteAdaptiveProblem = "candidato portfolio completo non disponibile";
                return;
            }

            // Keep total production runtime bounded after Fixed Order.  The adaptive phase is allowed to use a
            // dedicated budget, but the remaining final validation/arbitration budget is always protected.
            maximumMilliseconds = Math.Max(3000.0, maximumMilliseconds);
            // These clamps bound the work done for each state: how many pieces it expands, how
            // many anchors and kernel checks each piece may use, and the total kernel checks.
            maximumExpandedPiecesPerState = Math.Clamp(maximumExpandedPiecesPerState, 1, 6);
            maximumAnchorsPerState = Math.Clamp(maximumAnchorsPerState, 1, 10);
            maximumKernelChecks = Math.Clamp(maximumKernelChecks, 1, 8192);
            maximumKernelChecksPerStatePiece = Math.Clamp(maximumKernelChecksPerStatePiece, 1, 8);
            // The reserve is kept between the search deadline and maximumMilliseconds for final
            // validation; 10000 ms gives a 750 ms reserve and a 9250 ms deadline, the 3000 ms
            // floor gives 700 and 2300, and 30000 ms gives 1500 and 28500.
            var geometryReserveMs = Math.Min(1500.0, Math.Max(700.0, maximumMilliseconds * 0.075));
            var geometryDeadlineMs = Math.Max(1000.0, maximumMilliseconds - geometryReserveMs);

            // The baseline fixes the reference order, and its count is the number of pieces a
            // state must place to count as complete.
            var baseline = seed.Select(p => ClonePlacement(p, 0.0, 0.0)).ToList();
            // The fixed-order length is the reference for the final gain, taken from the portfolio
            // when finite and otherwise measured on the baseline.
            summary.NfpLiteAdaptiveFixedOrderLengthMm = double.IsFinite(summary.NfpLitePortfolioBestLengthMm)
                ? summary.NfpLitePortfolioBestLengthMm
                : ComputePlacementEnvelopeMm(baseline, boundsProvider);

            // ToDictionary throws on a duplicate Piece; the catch block then records the exception
            // and marks the run rolled back.
            var groupByPiece = groups.ToDictionary(g => g.Piece);
            // Probe cache shared by every state and step; its size is reported at the end.
            var cache = new Dictionary<string, NfpLiteCacheEntry>(StringComparer.Ordinal);
            // The probe builder writes its counters into this private Summary rather than the
            // caller's beam fields; its kernel-check count also enforces the global
            // maximumKernelChecks limit.
            var hidden = new Summary();
            var closure = new AdaptiveBeamClosure { groupByPiece = groupByPiece, baseline = baseline, sourceKnownHardValid = sourceKnownHardValid };
            var locals = new AdaptiveBeamLocals { externalStop = externalStop, areaHeight = areaHeight, gapMm = gapMm, boundsProvider = boundsProvider, summary = summary };
            bool IsComplete(AdaptiveBeamState s) => closure.IsComplete(s);
            AdaptiveBeamState TryNfpLiteReverseChildStateRepair(AdaptiveBeamState start) => closure.CompleteAdaptiveState(start, ref locals);
            void RollbackToFixedOrder(string reason) => closure.RollbackToFixedOrder(reason, ref locals);
            // The search starts from a single empty state with every baseline piece remaining,
            // right edge at zero and signature "A".
            var currentBeam = new List<AdaptiveBeamState>
            {
                new()
                {
                    Placed = new List<RectPlacement>(baseline.Count),
                    Remaining = baseline.Select(p => ClonePlacement(p, 0.0, 0.0)).ToList(),
                    CurrentRight = 0.0,
                    NfpSelections = 0,
                    BackboneSelections = 0,
                    TotalContacts = 0,
                    OrderDeviations = 0,
                    FallbackSelections = 0,
                    PathSignature = "A"
                }
            };
            var timedOut = false;

            // Each step adds at most one piece to every surviving state, so a state can only
            // finish if every step produces children.
            for (var piece = 0; piece < baseline.Count; piece++)
            {
                // A user stop sets timedOut, which later skips completion and returns rolled back
                // without hard validation.
                if (externalStop?.Invoke() == true)
                {
                    timedOut = true;
                    summary.NfpLiteAdaptiveTimedOut = true;
                    summary.NfpLiteAdaptiveProblem = "interrotto dall'utente";
                    break;
                }

                // Running out of geometry time stops the search without setting timedOut, so the
                // completion step can still run.
                if (totalSw.Elapsed.TotalMilliseconds >= geometryDeadlineMs)
                {
                    summary.NfpLiteAdaptiveGeometryCutoff = true;
                    break;
                }

                var nextStates = new List<AdaptiveBeamState>(32);
                var nextSeen = new HashSet<string>(StringComparer.Ordinal);

                foreach (var state in currentBeam)
                {
                    summary.NfpLiteAdaptiveStatesExpanded++;
                    // Only the first pieceWindow remaining pieces, in their current order, are
                    // considered; a window of 5 with 3 pieces left scans 3.
                    var scanCount = Math.Min(summary.NfpLiteAdaptivePieceWindow, state.Remaining.Count);
                    var options = new List<AdaptivePieceOption>(scanCount);
                    for (var choiceIndex = 0; choiceIndex < scanCount; choiceIndex++)
                    {
                        if (totalSw.Elapsed.TotalMilliseconds >= geometryDeadlineMs)
                        {
                            summary.NfpLiteAdaptiveGeometryCutoff = true;
                            break;
                        }

                        var baselinePlacement = state.Remaining[choiceIndex];
                        // Pieces with no group, no variant at the baseline rotation, or a height
                        // above the area are skipped silently; if all are skipped, the state has
                        // no children.
                        if (!groupByPiece.TryGetValue(baselinePlacement.Piece, out var group))
                            continue;
                        var exactVariant = FindVariant(group, baselinePlacement.RotationDeg);
                        if (exactVariant == null)
                            continue;
                        var bounds = exactVariant.LocalBounds;
                        if (bounds.Height > areaHeight + Epsilon)
                            continue;
                        summary.NfpLiteAdaptivePieceAlternatives++;

                        // A backbone probe is required; a piece without one gets neither a
                        // backbone child nor an NFP attempt.
                        var backboneProbe = BuildShadowBackboneProbe(group, exactVariant, state.Placed, state.CurrentRight, areaHeight, gapMm, boundsProvider);
                        if (backboneProbe != null)
                        {
                            options.Add(new AdaptivePieceOption
                            {
                                ChoiceIndex = choiceIndex,
                                BaselinePlacement = baselinePlacement,
                                Group = group,
                                Variant = exactVariant,
                                Backbone = backboneProbe
                            });
                        }
                    }

                    foreach (var option in SelectAdaptivePieceOptions(options, maximumExpandedPiecesPerState))
                    {
                        // The backbone child is always built. Signatures are deduplicated across
                        // the whole step, so equal paths reached from different parents are kept
                        // once.
                        var backboneChild = CreateAdaptiveBeamChild(
                            state,
                            option,
                            option.Backbone,
                            fromNfp: false,
                            fromFallback: false);
                        if (nextSeen.Add(backboneChild.PathSignature))
                        {
                            nextStates.Add(backboneChild);
                            summary.NfpLiteAdaptiveBackboneBranches++;
                        }

                        // NFP probing needs at least one placed piece to anchor against, time
                        // before the deadline, and global kernel checks left.
                        if (state.Placed.Count > 0 &&
                            totalSw.Elapsed.TotalMilliseconds < geometryDeadlineMs &&
                            hidden.NfpLiteBeamKernelChecks < maximumKernelChecks)
                        {
                            // Adapts the adaptive state to the shape the NFP probe builder
                            // expects; it counts as pure backbone only when no order deviation has
                            // occurred yet.
                            var beamState = new ShadowBeamState
                            {
                                Placed = state.Placed,
                                CurrentRight = state.CurrentRight,
                                IsPureBackbone = state.OrderDeviations == 0,
                                NfpSelections = state.NfpSelections,
                                TotalContacts = state.TotalContacts,
                                PathSignature = state.PathSignature
                            };
                            // Of the accepted probes, the one with the smallest envelope wins,
                            // then the smallest right edge, then the most contacts.
                            var nfpProbe = BuildShadowBeamNfpProbes(
                                    option.Group,
                                    option.Variant,
                                    beamState,
                                    option.Backbone,
                                    cache,
                                    hidden,
                                    areaHeight,
                                    gapMm,
                                    boundsProvider,
                                    kernelValidator,
                                    totalSw,
                                    geometryDeadlineMs,
                                    maximumAnchorsPerState,
                                    maximumKernelChecks,
                                    maximumKernelChecksPerStatePiece)
                                .OrderBy(p => p.EnvelopeMm)
                                .ThenBy(p => p.Bounds.Right)
                                .ThenByDescending(p => p.Contacts)
                                .FirstOrDefault();

                            if (nfpProbe != null)
                            {
                                var nfpChild = CreateAdaptiveBeamChild(
                                    state,
                                    option,
                                    nfpProbe,
                                    fromNfp: true,
                                    fromFallback: false);
                                if (nextSeen.Add(nfpChild.PathSignature))
                                {
                                    nextStates.Add(nfpChild);
                                    summary.NfpLiteAdaptiveNfpBranches++;
                                }
                            }
                        }
                    }
                }

                // A step with no children ends the search; the problem message names the step
                // index only when the geometry deadline was not the cause.
                if (nextStates.Count == 0)
                {
                    if (!summary.NfpLiteAdaptiveGeometryCutoff)
                        summary.NfpLiteAdaptiveProblem = "nessuna espansione valida al passo " + piece.ToString(CultureInfo.InvariantCulture);
                    break;
                }

                // The best in-order state and the best reordered state are ranked by the same
                // comparer used for general survival.
                var bestComplete = nextStates
                    .Where(c => c.OrderDeviations == 0)
                    .OrderBy(c => c, AdaptiveBeamStateComparer.Instance)
                    .FirstOrDefault();
                var bestAdaptive = nextStates
                    .Where(c => c.OrderDeviations > 0)
                    .OrderBy(c => c, AdaptiveBeamStateComparer.Instance)
                    .FirstOrDefault();

                // The adaptive order may legitimately move later pieces toward the beginning of
                // the fixed sheet.  Those reordered states have a high signed order-deviation
                // total, but they are not the "easier/remaining side" of the beam. Reserve one
                // adaptive slot so the exploratory search cannot discard them.
                var survivors = new List<AdaptiveBeamState>(summary.NfpLiteAdaptiveBeamWidth);
                // Survivors are filled in order: the best in-order state, then the best reordered
                // one if room remains, then the rest by comparer rank, skipping duplicate
                // signatures. With a width of 1 and an in-order state present, only that state
                // survives.
                if (bestComplete != null)
                    survivors.Add(bestComplete);
                if (bestAdaptive != null && survivors.Count < summary.NfpLiteAdaptiveBeamWidth &&
                    !survivors.Any(s => string.Equals(s.PathSignature, bestAdaptive.PathSignature, StringComparison.Ordinal)))
                {
                    survivors.Add(bestAdaptive);
                }

                foreach (var candidate in nextStates.OrderBy(c => c, AdaptiveBeamStateComparer.Instance))
                {
                    if (survivors.Count >= summary.NfpLiteAdaptiveBeamWidth)
                        break;
                    if (!survivors.Any(s => string.Equals(s.PathSignature, candidate.PathSignature, StringComparison.Ordinal)))
                        survivors.Add(candidate);
                }

                // Counts states dropped at this step.
                summary.NfpLiteAdaptivePrunedStates += Math.Max(0, nextStates.Count - survivors.Count);
                currentBeam = survivors;
                // Records the deepest state reached so far.
                summary.NfpLiteAdaptivePieces = currentBeam.Count == 0
                    ? piece
                    : currentBeam.Max(s => s.Placed.Count);
            }

            // Placed-piece depth before any completion attempt, kept separate from the final
            // count.
            summary.NfpLiteAdaptivePiecesBeforeFallback = currentBeam.Count == 0
                ? 0
                : currentBeam.Max(s => s.Placed.Count);

            // Completion runs only when no state finished, the user did not stop the run, and
            // states exist. States are tried best first, and only results that place every
            // baseline piece are kept; if none qualify, the beam is left unchanged and the run
            // rolls back.
            if (!currentBeam.Any(IsComplete) && !timedOut && currentBeam.Count > 0)
            {
                var repairedCandidates = new List<AdaptiveBeamState>(currentBeam.Count);
                foreach (var beamCandidate in currentBeam.OrderBy(s => s, AdaptiveBeamStateComparer.Instance))
                {
                    var repaired = TryNfpLiteReverseChildStateRepair(beamCandidate);
                    if (repaired != null &&
                        repaired.Remaining.Count == 0 &&
                        repaired.Placed.Count == baseline.Count)
                    {
                        repairedCandidates.Add(repaired);
                    }
                }

                if (repairedCandidates.Count > 0)
                {
                    currentBeam = repairedCandidates;
                    summary.NfpLiteAdaptiveFallbackCompleted = true;
                    summary.NfpLiteAdaptivePieces = baseline.Count;
                }
            }

            // The private counters are copied into the adaptive fields, and the probe builder's
            // geometry cutoff is OR-ed with the search's own.
            summary.NfpLiteAdaptivePairRequests = hidden.NfpLiteBeamPairRequests;
            summary.NfpLiteAdaptiveCacheEntries = cache.Count;
            summary.NfpLiteAdaptiveCacheHits = hidden.NfpLiteBeamCacheHits;
            summary.NfpLiteAdaptiveCacheMisses = hidden.NfpLiteBeamCacheMisses;
            summary.NfpLiteAdaptiveGeneratedOffsets = hidden.NfpLiteBeamGeneratedOffsets;
            summary.NfpLiteAdaptiveCandidatePoses = hidden.NfpLiteBeamCandidatePoses;
            summary.NfpLiteAdaptiveKernelChecks = hidden.NfpLiteBeamKernelChecks;
            summary.NfpLiteAdaptiveKernelValid = hidden.NfpLiteBeamKernelValid;
            summary.NfpLiteAdaptiveGeometryCutoff |= hidden.NfpLiteBeamGeometryCutoff;
            summary.NfpLiteAdaptiveComplete = currentBeam.Count > 0 && currentBeam.Any(IsComplete);

            if (!summary.NfpLiteAdaptiveComplete)
            {
                // A user stop only marks the run rolled back and returns without calling the
                // closure's rollback.
                if (timedOut)
                {
                    summary.NfpLiteAdaptiveRolledBack = true;
                    return;
                }

                // A materialized partial best prefix is not a production candidate; the validated
                // fixed-order seed stands.
                RollbackToFixedOrder("fallback al candidato fixed-order hard-valid");
                return;
            }


            // Among fully placed states, the smallest CurrentRight wins and the comparer breaks
            // ties.
            var adaptive = currentBeam
                .Where(s => s.Remaining.Count == 0)
                .OrderBy(s => s.CurrentRight)
                .ThenBy(s => s, AdaptiveBeamStateComparer.Instance)
                .First();
            // The reported length is the chosen state's right edge, not a newly measured envelope.
            summary.NfpLiteAdaptiveLengthMm = adaptive.CurrentRight;
            summary.NfpLiteAdaptiveOrderDeviations = adaptive.OrderDeviations;
            summary.NfpLiteAdaptiveNfpSelections = adaptive.NfpSelections;
            summary.NfpLiteAdaptiveBackboneSelections = adaptive.BackboneSelections;
            summary.NfpLiteAdaptiveFallbackTailPieces = adaptive.FallbackSelections;

            var adaptivePlacements = adaptive.Placed
                .Select(p => ClonePlacement(p.Placement, 0.0, 0.0))
                .ToList();
            // Validation uses the full maximumMilliseconds on the same stopwatch, so it runs in
            // the reserve left after the geometry deadline.
            var hardValid = HardValidatePlacements(adaptivePlacements, areaHeight, boundsProvider, kernelValidator, totalSw, maximumMilliseconds, out var timedOutDuringValidation);
            if (timedOutDuringValidation || !hardValid)
            {
                RollbackToFixedOrder(
                    timedOutDuringValidation
                        ? "validazione adaptive fuori budget; mantenuto fixed-order hard-valid"
                        : "validazione adaptive fallita; mantenuto fixed-order hard-valid");
                return;
            }

            summary.NfpLiteAdaptiveHardValid = true;
            // A positive gain means the adaptive result is shorter: a fixed order of 1200 mm and
            // an adaptive result of 1150 mm give 50.
            summary.NfpLiteAdaptiveGainMm = summary.NfpLiteAdaptiveFixedOrderLengthMm - summary.NfpLiteAdaptiveLengthMm;
            summary.NfpLiteAdaptiveCandidateAvailable = true;
            // Cleared first so the list holds only this run's placements.
            summary.NfpLiteAdaptiveCandidatePlacements.Clear();
            foreach (var p in adaptivePlacements)
                summary.NfpLiteAdaptiveCandidatePlacements.Add(ClonePlacement(p, 0.0, 0.0));
        }
        catch (Exception ex)
        {
            // Any exception marks the run rolled back and invalid and keeps the exception type and
            // message; the candidate placement list is left as it was.
            summary.NfpLiteAdaptiveRolledBack = true;
            summary.NfpLiteAdaptiveHardValid = false;
            summary.NfpLiteAdaptiveCandidateAvailable = false;
            summary.NfpLiteAdaptiveProblem = ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            totalSw.Stop();
            summary.NfpLiteAdaptiveElapsedMilliseconds = totalSw.Elapsed.TotalMilliseconds;
            // The timeout flag is set even on a successful run if total time reached the limit.
            // After the 3000 ms floor has been applied, this compares against the raised value;
            // earlier returns compare against the value passed in.
            if (totalSw.Elapsed.TotalMilliseconds >= maximumMilliseconds)
                summary.NfpLiteAdaptiveTimedOut = true;
        }
    }
}
