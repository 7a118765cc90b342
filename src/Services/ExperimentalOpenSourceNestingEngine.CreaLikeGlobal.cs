/*
 * Builds a full nesting layout greedily, one piece per step, and returns it only if every piece is
 * placed and passes a final hard check. Each step scores anchor candidates for the first remaining
 * pieces and their valid variants, sorts them by penalty, and sends wider and wider shortlists to
 * the kernel validator until one of them yields a best placement. Placements, their bounds and the
 * diagnostic counters live in fields of the search context, which the scoring, anchor, shake and
 * append helpers share. After the loop, a shake repack runs, then a residual append if only a few
 * pieces are missing, and then every placement is checked again against all the others; the run
 * context supplies the count-based thresholds, the length cap and the time-out test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        private sealed partial class CreaLikeSearchContext
        {
            /// <summary>
            /// Returns true only when all pieces are placed and hard-valid. Every path sets the
            /// summary, and on failure the out list is empty and the length is positive infinity.
            /// </summary>
            internal bool TryBuildCreaLikeGlobal(double budgetSeconds, out List<ExperimentalKernelPlacement> candidatePlacements, out double candidateLengthMm, out string candidateSummary)
            {
                candidatePlacements = new List<ExperimentalKernelPlacement>();
                candidateLengthMm = double.PositiveInfinity;
                candidateSummary = "PATCH 589 CREA-LIKE GLOBAL BUILDER: attempted=no.";
                // Both delegates are needed later: the bounds provider is called for every
                // candidate, and the validator is called in the final hard check. Without them the
                // method gives up before any state is touched.
                if (budgetSeconds <= 0d || context.options.KernelCandidateValidator == null || context.options.KernelPlacementBoundsProvider == null)
                {
                    candidateSummary = "PATCH 589 CREA-LIKE GLOBAL BUILDER: attempted=no, motivo=budget/kernel non disponibile.";
                    return false;
                }

                // The stopwatch restarts on each call, so the reported time covers only this
                // build. The budget is copied into the instance field of the same name, which is
                // separate from the parameter.
                localWatch = Stopwatch.StartNew();
                this.budgetSeconds = budgetSeconds;
                // Only valid variants are kept, so a piece whose variants are all invalid has no
                // key here. The step loop indexes this dictionary directly, so such a piece would
                // throw KeyNotFoundException there; the check below stops first.
                variantsByPiece = context.preparation.Variants
                    .Where(v => v.IsValid)
                    .GroupBy(v => v.Piece)
                    .ToDictionary(g => g.Key, g => g.ToList());

                var missing = context.pieces
                    .Where(piece => !variantsByPiece.ContainsKey(piece))
                    .Select(piece => piece.Name)
                    .ToList();
                // The names of all pieces that have no variants are listed in the summary, not
                // just the first one.
                if (missing.Count > 0)
                {
                    candidateSummary = "PATCH 589 CREA-LIKE GLOBAL BUILDER: attempted=si, complete=no, motivo=varianti mancanti " + string.Join(",", missing);
                    return false;
                }

                const string creaReferenceOrder = "N5,N20,N4,N1,N6,N7,N3,N8,N9,N12,N10,N13,N2,N11,N14,N16,N17,N18,N26,N19,N21,N22,N24,N25,N23,N15,N27,N29,N28,N30,N31,N32,N33,N34,N35,N36,N38,N37,N39,N40,N41,N42,N43,N44,N46,N45,N47,N48,N50,N49,N52,N51,N54,N53,N56,N55,N57,N58,N59,N60,N61,N62,N65,N64,N63,N66,N67,N68,N69,N70,N71,N73,N72,N74,N76,N75,N77,N79,N78,N80,N81,N83,N84,N87,N85,N86,N82,N89,N88,N90";
                string[] creaReferenceNames = creaReferenceOrder.Split(',');
                // Maps each name to its position in the list, ignoring case, so "N5" gets rank 0
                // and "N20" gets rank 1.
                creaReferenceRank = creaReferenceNames
                    .Select((name, index) => new { name = name, index = index })
                    .ToDictionary(x => x.name, x => x.index, StringComparer.OrdinalIgnoreCase);

                // True only for exactly 90 pieces with at least 85 of their names in the rank map;
                // the value is only reported in the summary.
                bool referenceProfile = context.pieces.Count == 90
                    && context.pieces.Count(p => creaReferenceRank.ContainsKey(p.Name)) >= 85;
                // PATCH 590: la mappa A-CLAN resta diagnostica per la cavita', non comanda piu' l'ordine.
                useCreaReferenceOrder = false;
                // Per-piece metrics are computed once, before any placement, and are read by piece
                // during scoring.
                metrics = context.pieces.ToDictionary(piece => piece, GetPieceMetrics);

                // New collections on every call, so a second build on the same context does not
                // inherit the placements of an earlier one.
                placed = new List<ExperimentalKernelPlacement>();
                placedPieces = new HashSet<IsoPiece>();
                boundsByPlacement = new Dictionary<ExperimentalKernelPlacement, Rect>();
                var trace = new List<string>();

                // Diagnostic counters for the summary. Those that are fields are reset here too,
                // so the counts do not carry over between calls.
                int candidateCount = 0;
                kernelTests = 0;
                validCandidates = 0;
                cavitySelected = 0;
                edgeTopSelected = 0;
                edgeBottomSelected = 0;
                int contactRichCount = 0;
                int edgeOnlyCount = 0;
                int newFrontierCount = 0;
                int skeletonFrontierCount = 0;
                cavityShortlistReserved = 0;
                contactRichRawCandidates = 0;
                edgeOnlyRawPenalized = 0;
                earlyCavityCandidates = 0;
                int failedSteps = 0;
                shortlistKernelTests = 0;
                int preRawPruned = 0;
                int repeatedFailures = 0;
                int skippedPieces = 0;
                int shortlistHits24 = 0;
                int shortlistHits64 = 0;
                int shortlistHits128 = 0;
                int shortlistHitsWide = 0;
                int frontierFallbackUsed = 0;
                patch636EarlySmallWindowPieces = 0;
                int patch636EarlySmallSelected = 0;
                patch636SmallNewPenalized = 0;
                patch635LivePreviewUpdates = 0;
                patch635LivePreviewErrors = 0;
                patch635LivePreviewEnabled = false;
                int emptyConsecutiveSteps = 0;
                int macroBlockCandidates = 0;
                int macroBlockPruned = 0;
                int macroBlockOpenPenalized = 0;
                int macroBlockFillSelected = 0;
                int macroBlockNewSelected = 0;
                int macroBlockLowFillRounds = 0;
                macroBlockLastFill = 0d;
                macroBlockLastStart = 0d;
                int targetPruned = 0;
                int targetPenalized = 0;
                double targetMaxSelectedArea = 0d;

                // Ends when all pieces are placed or the controlled time-out fires; the
                // three-empty-steps rule below can also end it early.
                while (placed.Count < context.pieces.Count && !context.ControlledTimedOut())
                {
                    ShortlistSearchState search = default;
                    search.bestKind = "-";
                    search.bestScore = double.PositiveInfinity;
                    bool earlyStep = context.IsEarlyStep(placed.Count);
                    // Widens the search after empty steps: it is 1 after a step that placed a
                    // piece, then 2 and 3. The loop exits when the empty count reaches 3, so the
                    // cap of 4 is not reached.
                    int shortlistGrowFactor = Math.Min(4, 1 + emptyConsecutiveSteps);
                    var ranked = new List<(ExperimentalKernelPlacement p, IsoPiece piece, Rect bounds, string kind, double penalty)>();

                    // Prima tentativi ampi; se il passo e' vuoto allarga AUTOMATICAMENTE la shortlist.
                    // Niente rotazioni aggiuntive: solo piu' candidati gia' generati.
                    int variantTake = earlyStep ? 10 + shortlistGrowFactor * 3 : 18 + shortlistGrowFactor * 4;
                    // Early steps consider 13, 16 or 19 pieces as the grow factor goes from 1 to
                    // 3, and later steps 22, 26 or 30, in the order OrderRemainingPieces gives.
                    foreach (var piece in OrderRemainingPieces().Take(variantTake))
                    {
                        if (context.ControlledTimedOut()) break;
                        // Sorts variants by smallest absolute rotation, then narrowest core width.
                        // The later sort by penalty is stable, so among equal penalties the
                        // candidates generated first win.
                        foreach (var v in variantsByPiece[piece].OrderBy(v => Math.Abs(v.RotationDeg)).ThenBy(v => GetCoreGeometryBounds651(v).Width))
                        {
                            Rect reverseBounds = GetCoreGeometryBounds651(v);
                            // Skips a variant that is empty or taller than the strip height plus
                            // the 0.25 mm tolerance, since it cannot fit at any offset.
                            if (reverseBounds.IsEmpty || reverseBounds.Height > context.height + 0.250001) continue;

                            // Anchors per variant: 36, 48 or 60 in early steps and 52, 68 or 84
                            // later, for grow factors 1 to 3.
                            int offsetsPerPoint = earlyStep ? 24 + shortlistGrowFactor * 12 : 36 + shortlistGrowFactor * 16;
                            foreach (var candidate in GenerateAnchors(v).Take(offsetsPerPoint))
                            {
                                double x = candidate.Item1;
                                double y = candidate.Item2;
                                string kind = candidate.Item3;
                                // Counts every generated anchor, including those pruned below.
                                candidateCount++;
                                var cp = new ExperimentalKernelPlacement { Piece = piece, OffsetX = x, OffsetY = y, RotationDeg = v.RotationDeg };
                                Rect cb = context.PlacementBounds(cp);
                                // Rejects a candidate whose bounds go above 0 or below the strip
                                // height by more than about 0.25 mm, before any kernel call is
                                // spent on it.
                                if (cb.IsEmpty || cb.Top < -0.250001 || cb.Bottom > context.height + 0.250001)
                                {
                                    preRawPruned++;
                                    continue;
                                }

                                // The envelope is infinite until 58% of the pieces are being
                                // placed, and from then on equals the fast incumbent length minus
                                // 0.5 mm. With an envelope of 3000, a right edge of 3000.3 is
                                // pruned here, while 3000.2 survives and gets 0.2 × 65000 = 13000
                                // extra penalty below.
                                double targetEnvelope = context.TargetEnvelopeForStep(placed.Count + 1);
                                if (double.IsFinite(targetEnvelope))
                                {
                                    // Keeps the largest finite envelope seen; the summary reports
                                    // it as target-max-cap.
                                    targetMaxSelectedArea = Math.Max(targetMaxSelectedArea, targetEnvelope);
                                    const double targetToleranceMm = 0.25;
                                    if (cb.Right > targetEnvelope + targetToleranceMm)
                                    {
                                        targetPruned++;
                                        continue;
                                    }
                                }

                                // PATCH 565: apertura 650mm adattiva in livello corsie, senza rigidita' per pezzo.
                                if (UseMacroBlocks(placed.Count))
                                {
                                    // In macro-block steps this branch only counts candidates, and
                                    // counts those reaching more than 0.5 mm past the block end
                                    // while the last measured fill is under 72%; it adds nothing
                                    // to the penalty.
                                    macroBlockCandidates++;
                                    MeasureCurrentMacroBlockFill();
                                    double adaptiveTarget = GetMacroBlockEnd();
                                    if (macroBlockLastFill < 0.72 && cb.Right > adaptiveTarget + 0.5)
                                    {
                                        macroBlockOpenPenalized++;
                                    }
                                }

                                // The base penalty comes from Score; lower is better, since the
                                // list is sorted ascending.
                                double localTieBreak = Score(piece, cb, kind, placed.Count);
                                if (double.IsFinite(targetEnvelope) && cb.Right > targetEnvelope)
                                {
                                    targetPenalized++;
                                    localTieBreak += (cb.Right - targetEnvelope) * 65000d;
                                }
                                if (useCreaReferenceOrder)
                                {
                                    int referenceDelta = metrics[piece].ReferenceRank - placed.Count;
                                    if (referenceDelta > 0)
                                    {
                                        localTieBreak += referenceDelta * (earlyStep ? 4200d : 1250d);
                                    }
                                    else
                                    {
                                        localTieBreak += Math.Abs(referenceDelta) * 35d;
                                    }
                                }
                                ranked.Add((cp, piece, cb, kind, localTieBreak));
                            }
                        }
                    }

                    // Se il tetto operativo blocca tutto, non accettare placement invalidi: passa subito allo step successivo.
                    if (ranked.Count == 0)
                    {
                        // A step with no surviving candidates counts as failed. The next pass
                        // repeats with a larger grow factor, and three such passes in a row end
                        // the loop.
                        failedSteps++;
                        emptyConsecutiveSteps++;
                        if (emptyConsecutiveSteps >= 3) break;
                        continue;
                    }

                    // Ascending penalty; candidates with equal penalty keep the order in which
                    // they were generated.
                    search.orderedRaw = ranked
                        .OrderBy(c => c.penalty)
                        .ToList();
                    // One key set for all shortlist tiers of this step, carried in the search
                    // state passed by ref.
                    search.testedKeys = new HashSet<string>(StringComparer.Ordinal);
                    bool rescueMode = UseMacroBlocks(placed.Count);
                    // Kernel-test limit for the first tier: 36 in early steps, 72 in macro-block
                    // steps, otherwise 48. Each wider tier adds 28, 56 or 96, so early steps go
                    // 36, 64, 92, 132.
                    int baseLimit = earlyStep ? 36 : (rescueMode ? 72 : 48);

                    // Tiers of 24, 64 and 128 candidates come first. The shortlistHits counters
                    // count failures of a tier, not successes.
                    if (!TryValidateShortlist(BuildTieredShortlist(24, ref search), baseLimit, ref search))
                    {
                        repeatedFailures++;
                        shortlistHits24++;
                        if (!TryValidateShortlist(BuildTieredShortlist(64, ref search), baseLimit + 28, ref search))
                        {
                            repeatedFailures++;
                            shortlistHits64++;
                            if (!TryValidateShortlist(BuildTieredShortlist(128, ref search), baseLimit + 56, ref search))
                            {
                                repeatedFailures++;
                                shortlistHits128++;
                                // The wide tier is the raw count clamped to 160..384, so 100 raw
                                // candidates give 160 and 500 give 384.
                                int wideCount = Math.Min(384, Math.Max(160, search.orderedRaw.Count));
                                if (!TryValidateShortlist(BuildTieredShortlist(wideCount, ref search), baseLimit + 96, ref search))
                                {
                                    shortlistHitsWide++;

                                    if (rescueMode)
                                    {
                                        // In macro-block steps, a last try on up to 160 candidates
                                        // of the macro, cavity and frontier kinds, in penalty
                                        // order.
                                        var cavityAndFrontier = search.orderedRaw
                                            .Where(c => c.kind.StartsWith("macro", StringComparison.Ordinal) || c.kind == "cavity" || c.kind == "frontier")
                                            .Take(160)
                                            .ToList();
                                        TryValidateShortlist(cavityAndFrontier, baseLimit + 120, ref search);
                                    }

                                    // Tried only if nothing was accepted so far: up to 96 "new" or
                                    // skeleton-frontier candidates.
                                    if (search.bestPlacement == null)
                                    {
                                        var frontierFirst = search.orderedRaw
                                            .Where(c => c.kind.StartsWith("new", StringComparison.Ordinal) || c.kind.StartsWith("skeleton-frontier", StringComparison.Ordinal))
                                            .Take(96)
                                            .ToList();
                                        if (frontierFirst.Count > 0) frontierFallbackUsed++;
                                        TryValidateShortlist(frontierFirst, baseLimit + 96, ref search);
                                    }
                                }
                            }
                        }
                    }

                    // No piece is marked as skipped. The same remaining pieces are tried again on
                    // the next pass with larger limits, until three empty passes in a row end the
                    // loop.
                    if (search.bestPlacement == null || search.bestPiece == null)
                    {
                        failedSteps++;
                        skippedPieces++;
                        emptyConsecutiveSteps++;
                        if (emptyConsecutiveSteps >= 3) break;
                        continue;
                    }

                    // A success resets the widening, so the next step starts with the narrowest
                    // limits again.
                    emptyConsecutiveSteps = 0;

                    // The placement list, the set of placed pieces and the bounds map are updated
                    // together, keyed by the same placement object.
                    placed.Add(search.bestPlacement);
                    placedPieces.Add(search.bestPiece);
                    boundsByPlacement[search.bestPlacement] = search.bestBounds;
                    if (search.bestKind.IndexOf("cavity", StringComparison.OrdinalIgnoreCase) >= 0) cavitySelected++;

                    double selectedFillY;
                    // The threshold is 22% of the selected height clamped to [45, 140]. A height
                    // of 300 gives 66, a height of 100 gives 45, and a height of 1000 gives 140.
                    double selectedClusterArea = MeasureBounds(search.bestBounds, out selectedFillY);
                    if (selectedClusterArea >= Math.Max(45d, Math.Min(140d, search.bestBounds.Height * 0.22)))
                    {
                        contactRichCount++;
                    }
                    // Statistics only: early small-window pieces are counted as selected when they
                    // went into a cavity, touch at least 35 of cluster area, or end by min(2800,
                    // 1.95 × height).
                    if (placed.Count <= context.EarlyMacroSelectionLimit() && IncludeSmallPatchWindow(search.bestPiece))
                    {
                        if (search.bestKind.IndexOf("cavity", StringComparison.OrdinalIgnoreCase) >= 0
                            || selectedClusterArea >= 35d
                            || search.bestBounds.Right <= Math.Min(2800d, context.height * 1.95))
                        {
                            patch636EarlySmallSelected++;
                        }
                    }
                    // Edge-only means a top or bottom kind that is not a cavity and has a cluster
                    // area under 45.
                    if ((search.bestKind.Contains("top", StringComparison.Ordinal) || search.bestKind.Contains("bottom", StringComparison.Ordinal))
                        && search.bestKind.IndexOf("cavity", StringComparison.OrdinalIgnoreCase) < 0
                        && selectedClusterArea < 45d)
                    {
                        edgeOnlyCount++;
                    }
                    if (search.bestKind.StartsWith("macro", StringComparison.Ordinal)) macroBlockFillSelected++;
                    if (UseMacroBlocks(placed.Count) && search.bestKind.StartsWith("new", StringComparison.Ordinal)) macroBlockNewSelected++;
                    if (UseMacroBlocks(placed.Count) && MeasureCurrentMacroBlockFill() < 0.72) macroBlockLowFillRounds++;
                    if (search.bestKind.StartsWith("skeleton", StringComparison.Ordinal)) skeletonFrontierCount++;
                    if (search.bestKind.Contains("top", StringComparison.Ordinal)) edgeTopSelected++;
                    if (search.bestKind.Contains("bottom", StringComparison.Ordinal)) edgeBottomSelected++;
                    if (search.bestKind == "new" || search.bestKind.StartsWith("new-", StringComparison.Ordinal)) newFrontierCount++;
                    // The trace keeps only the first 30 selections, as name@right/kind.
                    if (trace.Count < 30) trace.Add($"{search.bestPiece.Name}@{search.bestBounds.Right:0.#}/{search.bestKind}");
                    PublishLivePreview(search.bestPlacement);
                }

                // These fields are reset before the shake and append phases, so the summary
                // reports this run only.
                partialAppendAttempted = false;
                partialAppendComplete = false;
                partialAppendMissing = 0;
                partialAppendAppended = 0;
                partialAppendColumns = 0;
                partialAppendTests = 0;
                partialAppendPasses = 0;
                partialAppendSkipped = 0;
                partialAppendTrace = "-";
                partialAppendStartRight = 0d;
                partialAppendFinalRight = 0d;
                partialAppendRightLimit = 0d;
                shakeTests = 0;
                shakeMoves = 0;
                shakeVerticalMoves = 0;
                shakePasses = 0;
                shakeRightBefore = 0d;
                shakeRightAfter = 0d;
                shakeGain = 0d;
                shakeFillBefore = 0d;
                shakeFillAfter = 0d;
                shakeDensityBefore = 0d;
                shakeDensityAfter = 0d;

                // The shake repack runs whether or not the layout is complete.
                RunShakeRepack();

                // The append runs only when the number of missing pieces is within the residual
                // limit; for 90 pieces that limit is 18.
                if (placed.Count < context.pieces.Count && context.pieces.Count - placed.Count <= context.ResidualGreedyResearchLimit())
                {
                    TryAppendRemainingFrontier();
                }

                int invalidPairs = 0;
                string firstProblem = "-";
                double finalL = 0d;
                double finalHe = 0d;
                bool complete = placed.Count == context.pieces.Count;
                if (complete)
                {
                    foreach (var placement in placed)
                    {
                        // Every placement is checked against the strip again, because the shake
                        // and append phases may have moved or added pieces. The loop stops at the
                        // first problem found.
                        Rect hb = context.PlacementBounds(placement);
                        if (hb.IsEmpty || hb.Top < -0.250001 || hb.Bottom > context.height + 0.250001)
                        {
                            invalidPairs++;
                            firstProblem = placement.Piece.Name + ":outside";
                            break;
                        }

                        finalL = Math.Max(finalL, hb.Right);
                        finalHe = Math.Max(finalHe, hb.Bottom);

                        // The validator gets all the other placements, so each pair is checked
                        // once from each side. The work grows with the square of the piece count.
                        var others = placed.Where(p => !ReferenceEquals(p, placement)).ToList();
                        var hardCheck = context.options.KernelCandidateValidator(placement, others);
                        if (hardCheck.IsInvalid)
                        {
                            invalidPairs++;
                            firstProblem = $"{placement.Piece.Name}:{hardCheck.Pair}:{hardCheck.Reason}";
                            break;
                        }
                    }
                }
                else
                {
                    // Stato di diagnostica dopo budget controllato. Le coppie non verificate non sono fallimenti hard-nesting.
                    finalL = GetPlacedRight();
                    // For an incomplete layout, only length and height are collected for the
                    // summary; the height is 0 if nothing has valid bounds.
                    finalHe = placed.Select(context.PlacementBounds).Where(b => !b.IsEmpty).Select(b => b.Bottom).DefaultIfEmpty(0d).Max();
                }

                // Both conditions are needed: complete is true only when the count matches, and
                // invalidPairs stays 0 when the loop did not run.
                bool success = placed.Count == context.pieces.Count && invalidPairs == 0;

                // The length L is printed only on success, and problem only on failure; "-" stands
                // for no problem found.
                candidateSummary =
                    $"PATCH 589 CREA-LIKE GLOBAL BUILDER: attempted=si, mode=macro-block-packer-reference-column-diagnostic-shadow, " +
                    $"reference-profile={(referenceProfile ? "si" : "no")}, reference-order=disabled, best-valid=disabled, bounds-scan=24, target-envelope=fast-incumbent-cap, budget-mode=active-reserve-ratio-shaker-589, residual-target=guarded, residual-fill=restore-566-greedy, residual-limit={context.ResidualGreedyResearchLimit()}, residual-min-placed={context.MinPlacedForResidualTarget()}, shaker-min-placed={context.MinPlacedForRatioShaker()}, shaker-reserve={GetFinishReserveSeconds():0.###}s, " +
                    $"macro-block-width={650d:0.#}, macro-fill-target={72d:0.#}%, macro-last-start={macroBlockLastStart:0.#}, macro-last-fill={macroBlockLastFill * 100d:0.#}%, macro-candidates={macroBlockCandidates}, macro-pruned={macroBlockPruned}, macro-open-penalized={macroBlockOpenPenalized}, macro-fill-selected={macroBlockFillSelected}, macro-new-selected={macroBlockNewSelected}, macro-lowfill-rounds={macroBlockLowFillRounds}, " +
                    $"target-pruned={targetPruned}, target-penalized={targetPenalized}, target-max-cap={targetMaxSelectedArea:0.#}, " +
                    $"shake-tests={shakeTests}, shake-moves={shakeMoves}, shake-vertical={shakeVerticalMoves}, shake-passes={shakePasses}, shake-gain={shakeGain:0.###}, shake-right={shakeRightBefore:0.#}->{shakeRightAfter:0.#}, shake-fillY={shakeFillBefore * 100d:0.#}%->{shakeFillAfter * 100d:0.#}%, shake-density={shakeDensityBefore * 100d:0.#}%->{shakeDensityAfter * 100d:0.#}%, " +
                    $"budget={budgetSeconds:0.###}s, tempo={localWatch.Elapsed.TotalSeconds:0.###}s, " +
                    $"placed={placed.Count}/{context.pieces.Count}, complete={(success ? "si" : "no")}, " +
                    $"hard-valid={(invalidPairs == 0 ? "si" : "no")}, L={(success ? finalL.ToString("0.###") : "-")} mm, " +
                    $"candidates={candidateCount}, kernel={kernelTests}, valid={validCandidates}, " +
                    $"patch635=construction-preview-disabled-PATCH637, live-preview={(patch635LivePreviewEnabled ? "si" : "no")}, live-updates={patch635LivePreviewUpdates}, live-errors={patch635LivePreviewErrors}, " +
                    $"patch636=early-small-fillers, early-small-window={patch636EarlySmallWindowPieces}, early-small-selected={patch636EarlySmallSelected}, small-new-penalized={patch636SmallNewPenalized}, " +
                    $"patch633=balanced-cavity-frontier, patch632=limited, " +
                    $"cavity-selected={cavitySelected}, contact-selected={contactRichCount}, edge-only-selected={edgeOnlyCount}, " +
                    $"edge-top={edgeTopSelected}, edge-bottom={edgeBottomSelected}, new-frontier={newFrontierCount}, skeleton={skeletonFrontierCount}, " +
                    $"early-cavity-candidates={earlyCavityCandidates}, cavity-shortlist={cavityShortlistReserved}, contact-rich-raw={contactRichRawCandidates}, edge-only-penalized={edgeOnlyRawPenalized}, " +
                    $"raw-pruned={preRawPruned}, shortlist-kernel={shortlistKernelTests}, retries={repeatedFailures}, skipped-pieces={skippedPieces}, shortlist24={shortlistHits24}, shortlist64={shortlistHits64}, shortlist128={shortlistHits128}, shortlist-wide={shortlistHitsWide}, frontier-fallback={frontierFallbackUsed}, " +
                    $"partial-append-attempted={(partialAppendAttempted ? "si" : "no")}, partial-missing={partialAppendMissing}, partial-appended={partialAppendAppended}, partial-columns={partialAppendColumns}, partial-tests={partialAppendTests}, partial-passes={partialAppendPasses}, partial-skipped={partialAppendSkipped}, partial-complete={(partialAppendComplete ? "si" : "no")}, partial-start-right={partialAppendStartRight:0.#}, partial-final-right={partialAppendFinalRight:0.#}, partial-right-limit={partialAppendRightLimit:0.#}, partial-trace={partialAppendTrace}, failed={failedSteps}, " +
                    $"trace={string.Join(">", trace)}, problem={(success ? "-" : firstProblem)}.";

                // On failure the out values keep their empty list and infinity, even though placed
                // may hold a partial layout.
                if (!success) return false;
                // Hands out the placed list itself, not a copy.
                candidatePlacements = placed;
                candidateLengthMm = finalL;
                return true;
            }
        }

        private sealed partial class NestingRunContext
        {
            /// <summary>
            /// At least 1. For 90 pieces, 90 × 0.2 = 18; for 10 pieces, ceil(10 × 0.24) = 3.
            /// </summary>
            internal int ResidualGreedyResearchLimit()
            {
                return Math.Max(1, (int)Math.Ceiling(pieces.Count * ResidualGreedyResearchShare()));
            }

            /// <summary>
            /// The share is 18/n clamped to [0.08, 0.24]. Up to 75 pieces it is 0.24, from 225
            /// pieces it is 0.08, and with no pieces it is 0.
            /// </summary>
            internal double ResidualGreedyResearchShare()
            {
                if (pieces.Count <= 0) return 0d;
                double ratio = 18.0 / Math.Max(18.0, pieces.Count);
                return Math.Max(0.08, Math.Min(0.24, ratio));
            }

            /// <summary>
            /// One minus the share, so 0.76 to 0.92 for nonempty runs and 1 with no pieces.
            /// </summary>
            internal double ResidualTargetCompactRatio()
            {
                return Math.Max(0.7, 1d - ResidualGreedyResearchShare());
            }

            /// <summary>
            /// For 90 pieces, ceil(90 × 0.8) = 72.
            /// </summary>
            internal int MinPlacedForResidualTarget()
            {
                return Math.Max(1, (int)Math.Ceiling(pieces.Count * ResidualTargetCompactRatio()));
            }

            // PATCH 590 SOTTRAI 0.5: accetta un miglioramento solo se costa meno di almeno 0.5 mm.
            internal double FastIncumbentTargetCap()
            {
                // Only a finite, positive incumbent gives a cap, floored at 1 mm; 3200 gives
                // 3199.5. Otherwise the cap is infinite and nothing is pruned.
                if (double.IsFinite(fastIncumbentLengthMm) && fastIncumbentLengthMm > 0d)
                    return Math.Max(1d, fastIncumbentLengthMm - 0.5);
                return double.PositiveInfinity;
            }

            /// <summary>
            /// At least 2. For 90 pieces, ceil(90 × 0.55) = 50; for 10 pieces, ceil(4.5) = 5.
            /// </summary>
            internal int MinPlacedForRatioShaker()
            {
                return Math.Max(2, (int)Math.Ceiling(pieces.Count * PatchMinCompactRatio()));
            }

            internal double PatchMinCompactRatio()
            {
                // 0.45 up to 12 pieces, 0.50 up to 80, 0.55 above that.
                if (pieces.Count <= 12) return 0.45;
                if (pieces.Count <= 80) return 0.50;
                return 0.55;
            }

            internal int EarlyMacroSelectionLimit()
            {
                // Rounds 32% of the count, clamps it to [4, 60], and never goes above the count.
                // For 90 pieces this gives 29, for 10 it gives 4, for 3 it gives 3, and for 300 it
                // gives 60.
                return Math.Min(pieces.Count, Math.Max(4, Math.Min(60, (int)Math.Round(pieces.Count * 0.32))));
            }

            internal bool IsEarlyStep(int stepIndex)
            {
                // Step indexes are zero-based, so with a limit of 29 the steps 0 to 28 count as
                // early.
                return stepIndex < EarlyMacroSelectionLimit();
            }

            internal double MinimumRealNormRequirement()
            {
                // Never below 0.2 mm, whatever the options say.
                return Math.Max(0.2d, options.MinimumRealDistanceMm);
            }

            internal double TargetEnvelopeForStep(int nextPlacedCount)
            {
                if (pieces.Count <= 0) return double.PositiveInfinity;
                // For 90 pieces, ceil(52.2) = 53. The builder passes placed.Count + 1, so the cap
                // first applies when the 53rd piece is being placed.
                int firstCappedStep = Math.Max(1, (int)Math.Ceiling(pieces.Count * 0.58));
                if (nextPlacedCount < firstCappedStep) return double.PositiveInfinity;
                return FastIncumbentTargetCap();
            }

            internal Rect PlacementBounds(ExperimentalKernelPlacement placement)
            {
                // Calls the options delegate directly; the global builder checks that it is
                // non-null before its first use.
                return options.KernelPlacementBoundsProvider(placement);
            }

            internal bool ControlledTimedOut()
            {
                // True once the controlled run time is used up or a stop is requested; the
                // builder's own budget is not consulted here.
                return controlledStopwatch.Elapsed.TotalSeconds >= controlledMaxSeconds || IsStopRequested();
            }
        }
    }
}
