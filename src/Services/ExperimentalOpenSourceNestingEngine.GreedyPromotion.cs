/*
 * Tries to find a narrower complete layout by replaying the still-unplaced pieces, in several
 * orders, on top of the existing partial placement. The first method builds up to three orders
 * from the tail impact records through GetOrderedMissingForPromotionNames. It runs each order
 * through TryPromoteGreedyOrderAfterBandSolverForDiagnostics under a test budget, and promotes
 * only a complete plan that ends at least 1 unit left of baselineRight. The replay copies the
 * partial placement and then puts each piece either into an existing column or into a new column
 * at the current right edge. When neither works it falls back to a frontier search with more
 * vertical candidates, and it stops at the first piece that cannot be placed. Both methods read
 * the scope's shared state (missing, orderedMissing, partial, variantsByPiece, safeGap) and report
 * every attempt through diagnostic strings.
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
        private sealed partial class SafeDeadlineAppendScope
        {
            /// <summary>
            /// Rigioca l'ordine Core-Order dei residui sopra il piazzamento parziale
            /// e promuove il miglior piano completo che riduce la larghezza occupata.
            /// </summary>
            internal bool TryTryGreedyPromotion610FromTailImpactDiagnostics(
                double baselineRight,
                out List<ExperimentalKernelPlacement> promotedPlacements,
                out List<(double Left, double Right, double Bottom, int Count)> promotedColumns,
                out List<string> promotedTrace,
                out double promotedRight,
                out string promotionDiagnostic,
                out string patch619FastAcceptDiagnostic)
            {
                // Every out value is assigned before any early return, so callers always get
                // defined lists; promotedRight starts at baselineRight so a rejected promotion
                // reports no width change.
                promotedPlacements = new List<ExperimentalKernelPlacement>();
                promotedColumns = new List<(double Left, double Right, double Bottom, int Count)>();
                promotedTrace = new List<string>();
                promotedRight = baselineRight;
                promotionDiagnostic = "PATCH 610 CORE ORDER PROMOTION GUARD: attempted=no, motivo=nessun candidato.";
                patch619FastAcceptDiagnostic = "PATCH 624 PROMOTION610 ADAPTIVE PLAN SELECTOR: attempted=si, mode=adaptive-first-improving, status=not-started.";

                // The stopwatch covers the whole search, and its elapsed seconds are written to
                // run.patch618Promotion610SearchSeconds on each of the four return paths.
                var sw = Stopwatch.StartNew();

                // With no impact records there is nothing to rank, and with no missing pieces
                // there is nothing to replay, so both cases return false and leave the baseline
                // outputs untouched.
                if (this.tailImpactRecords.Count == 0 || this.missing.Count == 0)
                {
                    promotionDiagnostic = "PATCH 610 CORE ORDER PROMOTION GUARD: attempted=no, motivo=nessun residuo diagnostico.";
                    patch619FastAcceptDiagnostic = "PATCH 624 PROMOTION610 ADAPTIVE PLAN SELECTOR: attempted=no, motivo=nessun residuo diagnostico.";
                    this.run.patch618Promotion610SearchSeconds = sw.Elapsed.TotalSeconds;
                    return false;
                }

                // Only records whose third item is true or whose eighth item (Rest.Item1) exceeds
                // 0.05 qualify, and the 100000 weight ranks every flagged record above every
                // unflagged one. Example: a flagged record with Rest.Item1 0.1, Item6 10 and Item7
                // 20 scores 100000 + 10 + 3 + 3 = 100016. Names are deduplicated ignoring case and
                // capped at 14.
                var highImpactFirst = this.tailImpactRecords
                    .Where(r => r.Item3 || r.Rest.Item1 > 0.05)
                    .OrderByDescending(r => (r.Item3 ? 100000.0 : 0.0)
                        + r.Rest.Item1 * 100.0
                        + r.Item6 * 0.3
                        + r.Item7 * 0.15)
                    .Select(r => r.Item1)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(14)
                    .ToList();

                // The second ranking uses all records, with no filter, ordered by the fifth item
                // and then the seventh, with the same case-insensitive dedup and cap of 14.
                var frontierFirst = this.tailImpactRecords
                    .OrderByDescending(r => r.Item5)
                    .ThenByDescending(r => r.Item7)
                    .Select(r => r.Item1)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(14)
                    .ToList();

                // This is the fraction of all pieces still missing; with no pieces at all it
                // counts as 1.0, which selects impact-first. Example: 20 missing of 50 gives 0.40,
                // below 0.47, so impact-reverse is tried first.
                var missingShare = this.run.context.pieces.Count <= 0
                    ? 1.0
                    : (double)this.missing.Count / this.run.context.pieces.Count;

                // Ordine adattivo per coda: con una quota di residui alta si parte da impact-first,
                // altrimenti da impact-reverse.
                var preferImpactReverse = missingShare < 0.47;
                var preferredDescription = preferImpactReverse ? "impact-reverse" : "impact-first";
                // Only used in the selector diagnostic; the P1 format renders the share as a
                // percentage with one decimal.
                var preferenceReason = $"missing-share={this.missing.Count}/{this.run.context.pieces.Count} ({missingShare:P1})";

                // Each order starts with the ranked names that still match a missing piece and
                // then lists the remaining pieces canonically, so all three orders cover the same
                // pieces and differ only in their prefix.
                var highImpactOrder = this.GetOrderedMissingForPromotionNames(highImpactFirst);
                // Only the ranked prefix is reversed; the canonical tail appended by
                // GetOrderedMissingForPromotionNames keeps its usual order.
                var reverseHighImpactOrder = this.GetOrderedMissingForPromotionNames(highImpactFirst.AsEnumerable().Reverse().ToList());
                var frontierOrder = this.GetOrderedMissingForPromotionNames(frontierFirst);

                // Only the first two plans swap places, and frontier-first always runs last; the
                // position matters because only the first attempt can be accepted early.
                var attempts = preferImpactReverse
                    ? new List<(string Name, List<IsoPiece> Order)>
                    {
                        ("impact-reverse", reverseHighImpactOrder),
                        ("impact-first", highImpactOrder),
                        ("frontier-first", frontierOrder)
                    }
                    : new List<(string Name, List<IsoPiece> Order)>
                    {
                        ("impact-first", highImpactOrder),
                        ("impact-reverse", reverseHighImpactOrder),
                        ("frontier-first", frontierOrder)
                    };

                // These track the lowest-right complete candidate seen so far; bestRight staying
                // infinite after the loop means no attempt produced a complete plan.
                var bestName = "-";
                var bestRight = double.PositiveInfinity;
                var bestColumns = 0;
                var bestTests = 0;
                var bestNormal = 0;
                var bestRepair = 0;
                var bestPlacements = new List<ExperimentalKernelPlacement>();
                var bestColumnsList = new List<(double Left, double Right, double Bottom, int Count)>();
                var bestTrace = new List<string>();
                var allResults = new List<string>();
                var totalTests = 0;

                // The budget is 130 tests per missing piece, clamped to 2200..5200. Examples: 10
                // missing gives 1300, raised to 2200; 30 gives 3900; 50 gives 6500, cut to 5200.
                var maxTestsPerAttempt = Math.Max(2200, Math.Min(5200, this.missing.Count * 130));
                var attemptsSucceeded = 0;
                var attemptsSkipped = 0;
                var earlyAccepted = false;
                var earlyAcceptedName = "-";

                foreach (var attempt in attempts)
                {
                    var attemptName = attempt.Name;
                    var order = attempt.Order;
                    // Counts attempts started, not attempts that succeeded; it is incremented
                    // before the call, so the first attempt sees 1 in the early-accept check
                    // below.
                    attemptsSucceeded++;
                    var ok = this.TryPromoteGreedyOrderAfterBandSolverForDiagnostics(
                        order,
                        maxTestsPerAttempt,
                        out var candidatePlacements,
                        out var candidateColumns,
                        out var candidateTrace,
                        out var candidateRight,
                        out var candidatePlaced,
                        out var candidateTests,
                        out var candidateNormal,
                        out var candidateRepair);

                    totalTests += candidateTests;
                    // A negative delta means the candidate is narrower than the baseline; the
                    // format string prints the sign explicitly for the results log.
                    var delta = candidateRight - baselineRight;

                    allResults.Add($"{attemptName}:{(ok ? "complete" : "partial")}={candidatePlaced}/{this.run.context.pieces.Count},L={candidateRight:0.#},d={delta:+0.#;-0.#;0},cols={candidateColumns.Count},tests={candidateTests}");

                    // A candidate qualifies only when the replay returned true and placed at least
                    // all pieces; the strict comparison keeps the earlier attempt on equal widths.
                    if (ok && candidatePlaced >= this.run.context.pieces.Count && candidateRight < bestRight)
                    {
                        bestRight = candidateRight;
                        bestName = attemptName;
                        bestColumns = candidateColumns.Count;
                        bestTests = candidateTests;
                        bestNormal = candidateNormal;
                        bestRepair = candidateRepair;
                        bestPlacements = candidatePlacements;
                        bestColumnsList = candidateColumns;
                        bestTrace = candidateTrace;
                    }

                    // Il primo piano, se completo e migliore della baseline di almeno 1,
                    // viene accettato subito senza provare gli altri ordini.
                    if (attemptsSucceeded == 1 && ok && candidatePlaced >= this.run.context.pieces.Count && (baselineRight - candidateRight) >= 1.0)
                    {
                        earlyAccepted = true;
                        earlyAcceptedName = attemptName;
                        // The skipped count is the number of plans left untried, e.g. 3 - 1 = 2.
                        // The best fields were already updated in this same iteration, so the
                        // early plan is also the one promoted below.
                        attemptsSkipped = Math.Max(0, attempts.Count - attemptsSucceeded);
                        patch619FastAcceptDiagnostic = $"PATCH 624 PROMOTION610 ADAPTIVE PLAN SELECTOR: attempted=si, mode=adaptive-first-improving, " +
                            $"accepted=si, preferred={preferredDescription}, reason={preferenceReason}, plan={earlyAcceptedName}, " +
                            $"tried={attemptsSucceeded}/{attempts.Count}, skipped={attemptsSkipped}, " +
                            $"tests={totalTests}, L={candidateRight:0.###}, " +
                            $"gain={(baselineRight - candidateRight):0.###}, next=final-validation.";
                        break;
                    }
                }

                // Without an early accept the loop has no other break, so every plan was run and
                // the selector reports a full search.
                if (!earlyAccepted)
                {
                    patch619FastAcceptDiagnostic = $"PATCH 624 PROMOTION610 ADAPTIVE PLAN SELECTOR: attempted=si, mode=adaptive-first-improving, " +
                        $"accepted=no, preferred={preferredDescription}, reason={preferenceReason}, tried={attemptsSucceeded}/{attempts.Count}, skipped=0, tests={totalTests}, " +
                        $"fallback=full-plan-search, reason=first-plan-not-improving-complete.";
                }

                // An infinite bestRight means every attempt was partial or failed; those results
                // still appear in the diagnostic for inspection.
                if (!double.IsFinite(bestRight))
                {
                    promotionDiagnostic = $"PATCH 610 CORE ORDER PROMOTION GUARD: attempted=si, promoted=no, reason=no-complete-candidate, " +
                        $"baseline={baselineRight:0.###}, tests={totalTests}, results={string.Join(" | ", allResults)}.";
                    this.run.patch618Promotion610SearchSeconds = sw.Elapsed.TotalSeconds;
                    return false;
                }

                // The gain must be at least 1 unit. Example: baseline 1200 and best 1199.4 give a
                // gain of 0.6, so the plan is rejected even though it is complete.
                var gain = baselineRight - bestRight;
                if (gain < 1.0)
                {
                    promotionDiagnostic = $"PATCH 610 CORE ORDER PROMOTION GUARD: attempted=si, promoted=no, reason=gain-too-small, " +
                        $"baseline={baselineRight:0.###}, best={bestName}, L={bestRight:0.###}, gain={gain:0.###}, " +
                        $"tests={totalTests}, results={string.Join(" | ", allResults)}.";
                    this.run.patch618Promotion610SearchSeconds = sw.Elapsed.TotalSeconds;
                    return false;
                }

                // The out values are replaced only on this path; the diagnostic marks the plan as
                // still pending final validation.
                promotedPlacements = bestPlacements;
                promotedColumns = bestColumnsList;
                promotedTrace = bestTrace;
                promotedRight = bestRight;
                promotionDiagnostic = $"PATCH 610 CORE ORDER PROMOTION GUARD: attempted=si, promoted=si, pending-final-validation=si, " +
                    $"plan={bestName}, baseline={baselineRight:0.###}, L={bestRight:0.###}, gain={gain:0.###}, " +
                    $"columns={bestColumns}, normal={bestNormal}, repair={bestRepair}, tests={bestTests}/{totalTests}, " +
                    $"trace={(bestTrace.Count == 0 ? "-" : string.Join(">", bestTrace))}, results={string.Join(" | ", allResults)}.";

                this.run.patch618Promotion610SearchSeconds = sw.Elapsed.TotalSeconds;
                return true;
            }

            /// <summary>
            /// Looks up missing pieces by name, ignoring case, with null names keyed as empty.
            /// Pieces sharing a name collapse to the first one, so a ranked name pulls forward only
            /// one piece and the others stay in the canonical tail.
            /// </summary>
            internal List<IsoPiece> GetOrderedMissingForPromotionNames(IEnumerable<string> firstNames)
            {
                var byName = this.missing
                    .GroupBy(piece => piece.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                var selected = new HashSet<IsoPiece>();
                var out_ = new List<IsoPiece>();

                foreach (var name in firstNames)
                {
                    // Blank names and names not matching any missing piece are ignored;
                    // selected.Add keeps a piece from appearing twice if a name repeats.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (!byName.TryGetValue(name, out var piece)) continue;
                    if (selected.Add(piece))
                        out_.Add(piece);
                }

                // Mantiene comunque l'ordine canonico per tutti gli altri residui.
                foreach (var piece in this.orderedMissing)
                {
                    // Every piece of orderedMissing not already chosen is appended in its stored
                    // order, so the result ends with all unranked pieces.
                    if (selected.Add(piece))
                        out_.Add(piece);
                }

                return out_;
            }

            internal bool TryPromoteGreedyOrderAfterBandSolverForDiagnostics(
                IReadOnlyList<IsoPiece> order,
                int maxTests,
                out List<ExperimentalKernelPlacement> candidatePlacements,
                out List<(double Left, double Right, double Bottom, int Count)> candidateColumns,
                out List<string> candidateTrace,
                out double resultRight,
                out int resultPlaced,
                out int resultTests,
                out int resultNormal,
                out int resultRepair)
            {
                // Starts from the partial placement, dropping null entries and keeping only the
                // first placement per piece, copied into fresh objects so the candidate list can
                // grow without changing partial.Placements.
                candidatePlacements = this.partial.Placements
                    .Where(p => p?.Piece != null)
                    .GroupBy(p => p.Piece)
                    .Select(g => g.First())
                    .Select(p => new ExperimentalKernelPlacement
                    {
                        Piece = p.Piece,
                        OffsetX = p.OffsetX,
                        OffsetY = p.OffsetY,
                        RotationDeg = p.RotationDeg
                    })
                    .ToList();

                candidateColumns = new List<(double Left, double Right, double Bottom, int Count)>();
                candidateTrace = new List<string>();

                // The right edge starts at the copied layout's extent, and every new column opens
                // at this value plus safeGap.
                resultRight = GetMaxRight(candidatePlacements);
                resultPlaced = candidatePlacements.Count;
                resultTests = 0;
                resultNormal = 0;
                resultRepair = 0;

                // Pieces already in the partial layout are skipped when they appear in the order.
                var placedPieces = new HashSet<IsoPiece>(candidatePlacements.Select(p => p.Piece));

                // These scopes are reused structs passed by ref to the context helpers; their
                // local bounds and candidate sets are reset for each variant or column before use.
                ShiftYPieceScope bounds = default;
                ShiftYCandidateScope candidates = default;
                FirstCompactionShiftYScope repair = default;

                // The budget check stops the whole replay. A piece without variants breaks rather
                // than skips, so later pieces are never tried and the final count check normally
                // returns false.
                foreach (var piece in order)
                {
                    if (resultTests >= maxTests) break;
                    if (placedPieces.Contains(piece)) continue;
                    if (!this.variantsByPiece.TryGetValue(piece, out var variants)) break;

                    ExperimentalKernelPlacement? bestP = null;
                    var bestBounds = Rect.Empty;
                    var bestKey = -1;
                    var bestIsNew = false;
                    var bestRepair = false;
                    var bestScore = double.PositiveInfinity;

                    // Prima prova: ordine greedy classico, usando direttamente le variant progressive già preparate.
                    var variantsToTry = variants
                        .OrderBy(v => (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Width)
                        .ThenBy(v => Math.Abs(v.RotationDeg))
                        .ToList();

                    // Variants are ordered narrowest first, using kernel bounds when present, then
                    // by smallest absolute rotation; since only a strictly lower score replaces
                    // the best, this order decides ties.
                    foreach (var variant in variantsToTry)
                    {
                        if (resultTests >= maxTests) break;

                        var kb0 = variant.KernelBounds;
                        var localBounds = kb0.IsEmpty ? variant.Bounds : variant.KernelBounds;
                        bounds.local = localBounds;
                        // A variant is skipped when its bounds are empty or its height exceeds the
                        // sheet height plus a 0.250001 tolerance.
                        if (localBounds.IsEmpty || localBounds.Height > this.run.context.height + 0.250001) continue;

                        // The index runs one past the last column; that extra step means opening a
                        // new column at the current right edge plus safeGap.
                        for (var ci = 0; ci <= candidateColumns.Count; ci++)
                        {
                            if (resultTests >= maxTests) break;
                            var openCol = ci == candidateColumns.Count;
                            var colLeft = openCol ? resultRight + this.safeGap : candidateColumns[ci].Left;
                            // The vertical candidates are top-aligned, bottom-aligned and centred,
                            // plus, for an existing column, directly below its stored bottom,
                            // which already includes safeGap. The keys are multiplied by 0.1 when
                            // building the offset, so they are in tenths.
                            candidates.yCandidates = new SortedSet<long>();
                            this.run.context.AddShiftEdgeCandidate(-localBounds.Top, ref bounds, ref candidates);
                            this.run.context.AddShiftEdgeCandidate(this.run.context.height - localBounds.Bottom, ref bounds, ref candidates);
                            this.run.context.AddShiftEdgeCandidate((this.run.context.height - localBounds.Height) * 0.5 - localBounds.Top, ref bounds, ref candidates);
                            if (!openCol)
                                this.run.context.AddShiftEdgeCandidate(candidateColumns[ci].Bottom - localBounds.Top, ref bounds, ref candidates);

                            foreach (var yk in candidates.yCandidates)
                            {
                                if (resultTests >= maxTests) break;
                                var p = new ExperimentalKernelPlacement
                                {
                                    Piece = variant.Piece,
                                    OffsetX = SnapToTenthMm654(colLeft - localBounds.Left),
                                    OffsetY = SnapToTenthMm654(yk * 0.1),
                                    RotationDeg = variant.RotationDeg
                                };
                                resultTests++;
                                if (!IsCandidateValid(p, candidatePlacements, out var b)) continue;
                                var newRight = Math.Max(resultRight, b.Right);
                                var overflow = openCol ? 250.0 : 0.0;
                                // The new right edge dominates the score, a 250 penalty applies to
                                // opening a column, and the bottom edge breaks ties. Example: an
                                // existing column giving right 500 and bottom 300 scores
                                // 500000300, while a new column reaching 500.5 scores 500500250,
                                // so the existing column wins.
                                var score = newRight * 1000000.0 + overflow + b.Bottom;
                                if (score < bestScore)
                                {
                                    bestScore = score;
                                    bestP = p;
                                    bestBounds = b;
                                    bestKey = ci;
                                    bestIsNew = openCol;
                                    bestRepair = false;
                                }
                            }
                        }
                    }

                    // Seconda prova: piazzamento controllato da frontiera, senza bloccare il pezzo troppo presto.
                    if (bestP == null && resultTests < maxTests)
                    {
                        // The frontier fallback runs only when the greedy pass found nothing. It
                        // opens only a new column, adds quarter-height and three-quarter-height
                        // centres, and accepts the first valid candidate in ascending key order
                        // instead of the lowest score.
                        foreach (var variant in variantsToTry)
                        {
                            if (resultTests >= maxTests) break;

                            var kb0 = variant.KernelBounds;
                            var localBounds = kb0.IsEmpty ? variant.Bounds : variant.KernelBounds;
                            repair.local = localBounds;
                            if (localBounds.IsEmpty || localBounds.Height > this.run.context.height + 0.250001) continue;

                            var colLeft = resultRight + this.safeGap;
                            repair.yCandidates = new SortedSet<long>();
                            this.run.context.AddFirstCompactionShiftEdgeCandidate(-localBounds.Top, ref repair);
                            this.run.context.AddFirstCompactionShiftEdgeCandidate(this.run.context.height - localBounds.Bottom, ref repair);
                            this.run.context.AddFirstCompactionShiftEdgeCandidate((this.run.context.height - localBounds.Height) * 0.5 - localBounds.Top, ref repair);
                            this.run.context.AddFirstCompactionShiftEdgeCandidate(this.run.context.height * 0.25 - localBounds.Height * 0.5 - localBounds.Top, ref repair);
                            this.run.context.AddFirstCompactionShiftEdgeCandidate(this.run.context.height * 0.75 - localBounds.Height * 0.5 - localBounds.Top, ref repair);

                            foreach (var yk in repair.yCandidates)
                            {
                                if (resultTests >= maxTests) break;
                                var p = new ExperimentalKernelPlacement
                                {
                                    Piece = variant.Piece,
                                    OffsetX = SnapToTenthMm654(colLeft - localBounds.Left),
                                    OffsetY = SnapToTenthMm654(yk * 0.1),
                                    RotationDeg = variant.RotationDeg
                                };
                                resultTests++;
                                if (!IsCandidateValid(p, candidatePlacements, out var b)) continue;
                                bestP = p;
                                bestBounds = b;
                                bestKey = candidateColumns.Count;
                                bestIsNew = true;
                                bestRepair = true;
                                break;
                            }
                            if (bestP != null) break;
                        }
                    }

                    // One unplaceable piece ends the replay as partial; the count and right edge
                    // are recomputed so the caller's log matches the layout built so far.
                    if (bestP == null)
                    {
                        resultRight = GetMaxRight(candidatePlacements);
                        resultPlaced = candidatePlacements.Count;
                        return false;
                    }

                    // Commits the chosen placement; normal and repair placements are counted
                    // separately for the promotion diagnostic.
                    candidatePlacements.Add(bestP);
                    placedPieces.Add(bestP.Piece);
                    resultRight = Math.Max(resultRight, bestBounds.Right);
                    if (bestRepair) resultRepair++; else resultNormal++;

                    // A new column records the piece's extents and its bottom plus safeGap with
                    // count 1. An existing column widens to include the piece and raises its
                    // bottom, so the next candidate below it clears this piece by safeGap.
                    if (bestIsNew || bestKey >= candidateColumns.Count)
                    {
                        candidateColumns.Add((bestBounds.Left, bestBounds.Right, bestBounds.Bottom + this.safeGap, 1));
                    }
                    else
                    {
                        var c = candidateColumns[bestKey];
                        candidateColumns[bestKey] = (Math.Min(c.Left, bestBounds.Left), Math.Max(c.Right, bestBounds.Right), Math.Max(c.Bottom, bestBounds.Bottom + this.safeGap), c.Count + 1);
                    }

                    // The trace is capped at 12 entries; an asterisk marks a frontier placement,
                    // and the value is the right edge after placing that piece.
                    if (candidateTrace.Count < 12)
                        candidateTrace.Add($"{bestP.Piece.Name}{(bestRepair ? "*" : string.Empty)}@{resultRight:0.#}");
                }

                // The result is true only when the layout holds at least all pieces; running out
                // of test budget exits the loop here with a partial layout and returns false.
                resultRight = GetMaxRight(candidatePlacements);
                resultPlaced = candidatePlacements.Count;
                return candidatePlacements.Count >= this.run.context.pieces.Count;
            }
        }
    }
}
