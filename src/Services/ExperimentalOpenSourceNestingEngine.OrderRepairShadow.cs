/*
 * Replays the missing pieces of a partial nesting layout in several candidate orders, working on a
 * private copy of the placements, and reports how far right each order pushes the layout without
 * applying anything. BuildOrderRepairShadowDiagnostic builds four orders from the tail impact
 * records through BuildHintedOrder, runs each one through TrySimulateRepairOrder under a per-order
 * test budget, and folds the outcomes into one diagnostic line with a suggested next step. Both
 * simulators place pieces greedily, one at a time, into columns to the right of the existing
 * layout, and score candidates mainly by the resulting right edge. TrySimulateRepairOrder adds a
 * fallback search that runs only when the normal search finds no valid spot; TrySimulateOrder is
 * the same search without that fallback.
 */
using System;
using System.Collections.Generic;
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
            /// Greedily places each piece of order that is not already placed, choosing the valid
            /// candidate with the lowest score for each. It returns true only if the final
            /// placement count reaches the context's piece count, and fills the out values with the
            /// state reached, also when it stops early.
            /// </summary>
            internal bool TrySimulateOrder(IReadOnlyList<IsoPiece> order, int maxTests, out double resultRight, out int resultPlaced, out int resultColumns, out int resultTests, out string resultTrace)
            {
                resultRight = 0.0;
                resultPlaced = 0;
                resultColumns = 0;
                // resultTests also serves as the running budget counter below, so its value is
                // already correct on every exit path.
                resultTests = 0;
                resultTrace = "-";

                // Builds a new list of new placement objects, keeping the first placement found
                // for each piece, so the simulation never adds to or alters the partial layout's
                // own placements.
                var placementsLocal = @partial.Placements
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

                var usedLocal = new HashSet<IsoPiece>(placementsLocal.Select(p => p.Piece));
                // Columns track only pieces placed during this simulation: Left and Right span
                // their bounds, Bottom is the lowest bottom plus safeGap, and Count is the number
                // of pieces. Existing placements never form a column, so the first new piece
                // always opens one.
                var columnsLocal = new List<(double Left, double Right, double Bottom, int Count)>();
                // New columns open safeGap to the right of this edge, which starts at the right
                // edge of the existing placements.
                double rightLocal = GetMaxRight(placementsLocal);
                var traceLocal = new List<string>();

                foreach (var piece in order)
                {
                    // The budget is checked at every loop level, so the search can stop partway
                    // through a piece; the pieces left over are not placed, and the final count
                    // decides the result.
                    if (resultTests >= maxTests) break;
                    // Pieces already in the layout, or placed earlier in this walk, are skipped at
                    // no cost to the budget; this includes repeats in order.
                    if (usedLocal.Contains(piece)) continue;
                    // A piece with no variants ends the whole walk instead of being skipped.
                    if (!this.variantsByPiece.TryGetValue(piece, out var variants)) break;

                    ExperimentalKernelPlacement bestPlacement = null;
                    Rect bestBounds = Rect.Empty;
                    int bestTargetColumn = -1;
                    bool bestNewColumn = false;
                    double bestScore = double.PositiveInfinity;

                    // Narrowest variant first, then the least rotation. This ordering only decides
                    // ties, because a later candidate must score strictly lower to win.
                    foreach (var variant in variants.OrderBy(v => (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Width).ThenBy(v => Math.Abs(v.RotationDeg)).ToList())
                    {
                        if (resultTests >= maxTests) break;
                        var local = variant.KernelBounds.IsEmpty ? variant.Bounds : variant.KernelBounds;
                        // Variants taller than the context height, beyond a tolerance of about
                        // 0.25, are skipped without counting a test.
                        if (local.IsEmpty || local.Height > this.run.context.height + 0.250001) continue;

                        int targetCount = columnsLocal.Count;
                        // Tries every existing column and then, at index targetCount, one new
                        // column.
                        for (int targetColumn = 0; targetColumn <= targetCount; targetColumn++)
                        {
                            if (resultTests >= maxTests) break;
                            bool newColumn = targetColumn == targetCount;
                            // An existing column reuses its left edge; a new column starts safeGap
                            // to the right of the current right edge.
                            double targetLeft = newColumn
                                ? rightLocal + this.safeGap
                                : columnsLocal[targetColumn].Left;
                            // The Y candidates align the variant's top with 0, its bottom with the
                            // context height, and its centre with the centre of that height. In an
                            // existing column, one more candidate aligns its top with the column's
                            // stored bottom, which already includes safeGap. The sorted set drops
                            // duplicate keys and visits them in ascending order.
                            var yCandidates = new SortedSet<long>();
                            this.run.context.AddOrderYCandidate(-local.Top, ref local, ref yCandidates);
                            this.run.context.AddOrderYCandidate(this.run.context.height - local.Bottom, ref local, ref yCandidates);
                            this.run.context.AddOrderYCandidate((this.run.context.height - local.Height) * 0.5 - local.Top, ref local, ref yCandidates);
                            if (!newColumn)
                            {
                                this.run.context.AddOrderYCandidate(columnsLocal[targetColumn].Bottom - local.Top, ref local, ref yCandidates);
                            }

                            foreach (long targetYKey in yCandidates)
                            {
                                if (resultTests >= maxTests) break;
                                // Keys are turned back into offsets by multiplying by 0.1. OffsetX
                                // moves the variant's left bound onto targetLeft, and both offsets
                                // go through SnapToTenthMm654.
                                var placement = new ExperimentalKernelPlacement
                                {
                                    Piece = variant.Piece,
                                    OffsetX = SnapToTenthMm654(targetLeft - local.Left),
                                    OffsetY = SnapToTenthMm654(targetYKey * 0.1),
                                    RotationDeg = variant.RotationDeg
                                };
                                // Every candidate that is built counts toward the budget, whether
                                // it is valid or not.
                                resultTests++;
                                if (!IsCandidateValid(placement, placementsLocal, out var bounds)) continue;
                                double candidateRight = Math.Max(rightLocal, bounds.Right);
                                double columnPenalty = newColumn ? 250.0 : 0.0;
                                // The right edge dominates the score. Example: a new column ending
                                // at 1199.9 with bottom 500 scores 1,199,900,750, which beats an
                                // existing column ending at 1200 with bottom 300 at 1,200,000,300.
                                // When the right edges are equal, an existing column wins unless
                                // the new candidate's bottom is smaller by more than 250.
                                double score = candidateRight * 1000000.0 + columnPenalty + bounds.Bottom;
                                // The strict comparison keeps the first of any tied candidates.
                                if (score < bestScore)
                                {
                                    bestScore = score;
                                    bestPlacement = placement;
                                    bestBounds = bounds;
                                    bestTargetColumn = targetColumn;
                                    bestNewColumn = newColumn;
                                }
                            }
                        }
                    }

                    // If this piece has no valid spot within the budget, the walk stops and
                    // returns false with the state reached so far.
                    if (bestPlacement == null)
                    {
                        resultRight = rightLocal;
                        resultPlaced = placementsLocal.Count;
                        resultColumns = columnsLocal.Count;
                        resultTrace = string.Join(">", traceLocal);
                        return false;
                    }

                    placementsLocal.Add(bestPlacement);
                    usedLocal.Add(bestPlacement.Piece);
                    // The right edge only ever grows, and it sets where the next new column
                    // starts.
                    rightLocal = Math.Max(rightLocal, bestBounds.Right);
                    // A new column records the piece's bounds. An existing column widens to cover
                    // the piece and keeps the larger of its stored bottom and the piece's bottom
                    // plus safeGap.
                    if (bestNewColumn || bestTargetColumn >= columnsLocal.Count)
                        columnsLocal.Add((bestBounds.Left, bestBounds.Right, bestBounds.Bottom + this.safeGap, 1));
                    else
                    {
                        var column = columnsLocal[bestTargetColumn];
                        columnsLocal[bestTargetColumn] = (
                            Math.Min(column.Left, bestBounds.Left),
                            Math.Max(column.Right, bestBounds.Right),
                            Math.Max(column.Bottom, bestBounds.Bottom + this.safeGap),
                            column.Count + 1);
                    }

                    // Only the first ten placements are traced, each as name@right edge after that
                    // piece is placed.
                    if (traceLocal.Count < 10) traceLocal.Add($"{bestPlacement.Piece.Name}@{rightLocal:0.#}");
                }

                resultRight = rightLocal;
                resultPlaced = placementsLocal.Count;
                resultColumns = columnsLocal.Count;
                resultTrace = string.Join(">", traceLocal);
                // The layout counts as complete only when all placements, the existing ones
                // included, reach the run's total piece count.
                return placementsLocal.Count >= this.run.context.pieces.Count;
            }
            /// <summary>
            /// Compares four orders for the missing pieces against baselineRight and returns a
            /// single diagnostic string. Nothing is applied to the layout, and the text says
            /// applied=no along with a suggested next step.
            /// </summary>
            internal string BuildOrderRepairShadowDiagnostic(double baselineRight)
            {
                // With no tail impact records or no missing pieces there is nothing to reorder, so
                // it reports attempted=no.
                if (this.tailImpactRecords.Count == 0 || this.missing.Count == 0)
                    return "PATCH 609 CORE ORDER REPAIR SHADOW DIAG: attempted=no, motivo=nessun residuo diagnostico.";

                // Impact hints keep records with Item3 set or Item8 above 0.05. Item3 outweighs
                // everything else, then Item8, Item6 and Item7 with falling weights; for example,
                // Item3 false, Item8 0.2, Item6 10 and Item7 4 rank at 20 + 3 + 0.6 = 23.6. Names
                // are deduplicated ignoring case, and at most 14 are kept.
                var impactHints = this.tailImpactRecords
                    .Where(r => r.Item3 || r.Item8 > 0.05)
                    .OrderByDescending(r => (r.Item3 ? 100000.0 : 0.0) + r.Item8 * 100.0 + r.Item6 * 0.30 + r.Item7 * 0.15)
                    .Select(r => r.Item1)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(14)
                    .ToList();

                // Frontier hints take every record, ranked by Item5 and then Item7, with the same
                // deduplication and limit.
                var frontierHints = this.tailImpactRecords
                    .OrderByDescending(r => r.Item5)
                    .ThenByDescending(r => r.Item7)
                    .Select(r => r.Item1)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(14)
                    .ToList();

                var orders = new List<(string Name, List<IsoPiece> Order)>();
                // legacy passes no hints, so it is simply orderedMissing; impact-reverse puts the
                // impact hints first in reverse rank order.
                orders.Add(("legacy", this.BuildHintedOrder(Array.Empty<string>())));
                orders.Add(("impact-first", this.BuildHintedOrder(impactHints)));
                orders.Add(("frontier-first", this.BuildHintedOrder(frontierHints)));
                orders.Add(("impact-reverse", this.BuildHintedOrder(impactHints.AsEnumerable().Reverse())));

                var lines = new List<string>();
                string bestName = "-";
                double bestRight = double.PositiveInfinity;
                int bestColumns = 0;
                int bestPlaced = 0;
                int attempted = 0;
                // The budget for each order is 130 tests per missing piece, clamped to the range
                // 2200 to 5200: 10 missing pieces give 2200, 30 give 3900, and 50 give 5200.
                int maxTests = Math.Max(2200, Math.Min(5200, this.missing.Count * 130));

                foreach (var item in orders)
                {
                    bool ok = this.TrySimulateRepairOrder(
                        item.Order,
                        maxTests,
                        out double r,
                        out int placed,
                        out int cols,
                        out int t,
                        out int normal,
                        out int repair,
                        out string trace);

                    // attempted adds up the tests spent by all four orders for the report.
                    attempted += t;
                    double delta = r - baselineRight;
                    // The delta format prints a sign for gains and losses, and a plain 0 when the
                    // result equals the baseline.
                    lines.Add($"{item.Name}:{(ok ? "complete" : "partial")}={placed}/{this.run.context.pieces.Count},L={r:0.#},d={delta:+0.#;-0.#;0},cols={cols},normal={normal},repair={repair},tests={t},trace={trace}");

                    // A complete order wins if it is narrower, or if the current best is still
                    // partial. The partial fallback below applies only while bestRight is
                    // infinite, so once any result is recorded no later partial order replaces it.
                    if (ok && (r < bestRight || bestPlaced < this.run.context.pieces.Count))
                    {
                        bestRight = r;
                        bestColumns = cols;
                        bestPlaced = placed;
                        bestName = item.Name;
                    }
                    else if (!double.IsFinite(bestRight) && placed > bestPlaced)
                    {
                        // Se nessuna versione completa, tieni comunque la migliore per dettaglio residuo.
                        bestRight = r;
                        bestColumns = cols;
                        bestPlaced = placed;
                        bestName = item.Name;
                    }
                }

                // best is "-" only when no order was recorded at all.
                string best = double.IsFinite(bestRight)
                    ? $"{bestName}:L={bestRight:0.#},delta={bestRight - baselineRight:+0.#;-0.#;0},columns={bestColumns},placed={bestPlaced}/{this.run.context.pieces.Count}"
                    : "-";

                // Promotion is suggested only for a complete order that beats the baseline by more
                // than 0.000001.
                string decision = double.IsFinite(bestRight)
                    && bestRight + 0.000001 < baselineRight
                    && bestPlaced >= this.run.context.pieces.Count
                        ? "PATCH610-promote-repaired-order-guarded"
                        : "no-promotion-repaired-orders-not-better";

                // The hints field shows at most the first ten impact hints.
                return "PATCH 609 CORE ORDER REPAIR SHADOW DIAG: attempted=si, mode=partial-repair-shadow, " +
                    $"baseline={baselineRight:0.###}, hints={string.Join(">", impactHints.Take(10))}, " +
                    $"plans={lines.Count}, tests={attempted}, best={best}, " +
                    $"results={string.Join(" | ", lines)}, applied=no, next={decision}.";
            }
            /// <summary>
            /// Builds a visiting order: the named pieces come first, in the given order, then the
            /// rest of orderedMissing in its own order, with no piece appearing twice.
            /// </summary>
            internal List<IsoPiece> BuildHintedOrder(IEnumerable<string> firstNames)
            {
                // Names are matched ignoring case. When several missing pieces share a name, only
                // the first can be reached by a hint; a null name is keyed as empty, which the
                // blank-name check below never looks up.
                var byName = this.missing
                    .GroupBy(piece => piece.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                var result = new List<IsoPiece>();
                var used = new HashSet<IsoPiece>();
                foreach (string name in firstNames)
                {
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Unknown names and repeated names are skipped without error.
                    if (byName.TryGetValue(name, out var piece) && used.Add(piece)) result.Add(piece);
                }
                // Pieces of orderedMissing that a hint has already taken are not added again.
                foreach (var piece in this.orderedMissing)
                {
                    if (used.Add(piece)) result.Add(piece);
                }
                return result;
            }
            /// <summary>
            /// Runs the same greedy walk as TrySimulateOrder, with a second search phase per piece
            /// and separate counts of pieces placed normally and by repair. Its budget counter is
            /// local and is copied to resultTests on each exit.
            /// </summary>
            internal bool TrySimulateRepairOrder(
                IReadOnlyList<IsoPiece> order,
                int maxTests,
                out double resultRight,
                out int resultPlaced,
                out int resultColumns,
                out int resultTests,
                out int resultNormal,
                out int resultRepair,
                out string resultTrace)
            {
                resultRight = 0.0;
                resultPlaced = 0;
                resultColumns = 0;
                resultTests = 0;
                resultNormal = 0;
                resultRepair = 0;
                resultTrace = "-";

                int normalInserted = 0;
                int repairInserted = 0;
                int attempted = 0;

                var placementsLocal = @partial.Placements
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

                var usedLocal = new HashSet<IsoPiece>(placementsLocal.Select(p => p.Piece));
                var columnsLocal = new List<(double Left, double Right, double Bottom, int Count)>();
                double rightLocal = GetMaxRight(placementsLocal);
                var traceLocal = new List<string>();

                foreach (var piece in order)
                {
                    if (attempted >= maxTests) break;
                    if (usedLocal.Contains(piece)) continue;
                    if (!this.variantsByPiece.TryGetValue(piece, out var variants)) break;

                    ExperimentalKernelPlacement bestPlacement = null;
                    Rect bestBounds = Rect.Empty;
                    int bestTargetColumn = -1;
                    bool bestNewColumn = false;
                    bool bestRepair = false;
                    double bestScore = double.PositiveInfinity;

                    // The variants are sorted once per piece and shared by both phases.
                    var orderedVariants = variants
                        .OrderBy(v => (v.KernelBounds.IsEmpty ? v.Bounds : v.KernelBounds).Width)
                        .ThenBy(v => Math.Abs(v.RotationDeg))
                        .ToList();

                    // 1) Inserzione NORMALE, quindi non-repair.
                    foreach (var variant in orderedVariants)
                    {
                        if (attempted >= maxTests) break;
                        var local = variant.KernelBounds.IsEmpty ? variant.Bounds : variant.KernelBounds;
                        if (local.IsEmpty || local.Height > this.run.context.height + 0.250001) continue;

                        int targetCount = columnsLocal.Count;
                        for (int targetColumn = 0; targetColumn <= targetCount; targetColumn++)
                        {
                            if (attempted >= maxTests) break;
                            bool newColumn = targetColumn == targetCount;
                            double targetLeft = newColumn
                                ? rightLocal + this.safeGap
                                : columnsLocal[targetColumn].Left;

                            var yCandidates = new SortedSet<long>();
                            this.run.context.AddOrderYCandidate(-local.Top, ref local, ref yCandidates);
                            this.run.context.AddOrderYCandidate(this.run.context.height - local.Bottom, ref local, ref yCandidates);
                            this.run.context.AddOrderYCandidate((this.run.context.height - local.Height) * 0.5 - local.Top, ref local, ref yCandidates);
                            if (!newColumn)
                            {
                                this.run.context.AddOrderYCandidate(columnsLocal[targetColumn].Bottom - local.Top, ref local, ref yCandidates);
                            }

                            foreach (long targetYKey in yCandidates)
                            {
                                if (attempted >= maxTests) break;

                                var placement = new ExperimentalKernelPlacement
                                {
                                    Piece = variant.Piece,
                                    OffsetX = SnapToTenthMm654(targetLeft - local.Left),
                                    OffsetY = SnapToTenthMm654(targetYKey * 0.1),
                                    RotationDeg = variant.RotationDeg
                                };

                                attempted++;
                                if (!IsCandidateValid(placement, placementsLocal, out var bounds)) continue;

                                double candidateRight = Math.Max(rightLocal, bounds.Right);
                                double columnPenalty = newColumn ? 250.0 : 0.0;
                                double score = candidateRight * 1000000.0 + columnPenalty + bounds.Bottom;
                                if (score < bestScore)
                                {
                                    bestScore = score;
                                    bestPlacement = placement;
                                    bestBounds = bounds;
                                    bestTargetColumn = targetColumn;
                                    bestNewColumn = newColumn;
                                    bestRepair = false;
                                }
                            }
                        }
                    }

                    // 2) SOLO se il pezzo resterebbe fuori, prova a riparare con
                    // posizioni alternative in una nuova colonna.
                    if (bestPlacement == null && attempted < maxTests)
                    {
                        // The repair phase runs only when the normal phase found nothing and
                        // budget remains. It ignores the existing columns and tries only a new
                        // column at the current right edge plus safeGap.
                        foreach (var variant in orderedVariants)
                        {
                            if (attempted >= maxTests) break;
                            var local = variant.KernelBounds.IsEmpty ? variant.Bounds : variant.KernelBounds;
                            if (local.IsEmpty || local.Height > this.run.context.height + 0.250001) continue;

                            double targetLeft = rightLocal + this.safeGap;
                            var yCandidates = new SortedSet<long>();
                            // The top, bottom and centre positions repeat the new-column
                            // candidates of the normal phase. The added ones centre the variant at
                            // a quarter and at three quarters of the context height.
                            this.run.context.AddOrderYCandidate(-local.Top, ref local, ref yCandidates);
                            this.run.context.AddOrderYCandidate(this.run.context.height - local.Bottom, ref local, ref yCandidates);
                            this.run.context.AddOrderYCandidate((this.run.context.height - local.Height) * 0.5 - local.Top, ref local, ref yCandidates);
                            this.run.context.AddOrderYCandidate((this.run.context.height * 0.25 - local.Height * 0.5) - local.Top, ref local, ref yCandidates);
                            this.run.context.AddOrderYCandidate((this.run.context.height * 0.75 - local.Height * 0.5) - local.Top, ref local, ref yCandidates);

                            foreach (long targetYKey in yCandidates)
                            {
                                if (attempted >= maxTests) break;

                                var placement = new ExperimentalKernelPlacement
                                {
                                    Piece = variant.Piece,
                                    OffsetX = SnapToTenthMm654(targetLeft - local.Left),
                                    OffsetY = SnapToTenthMm654(targetYKey * 0.1),
                                    RotationDeg = variant.RotationDeg
                                };

                                attempted++;
                                if (!IsCandidateValid(placement, placementsLocal, out var bounds)) continue;

                                // The first valid candidate is taken without scoring, and the
                                // breaks leave both loops, so narrower, less-rotated variants and
                                // smaller Y keys take precedence.
                                bestPlacement = placement;
                                bestBounds = bounds;
                                bestTargetColumn = columnsLocal.Count;
                                bestNewColumn = true;
                                bestRepair = true;
                                break;
                            }

                            if (bestPlacement != null) break;
                        }
                    }

                    // If both phases fail, the walk ends with false and the counts reached so far.
                    if (bestPlacement == null)
                    {
                        resultRight = rightLocal;
                        resultPlaced = placementsLocal.Count;
                        resultColumns = columnsLocal.Count;
                        resultTests = attempted;
                        resultNormal = normalInserted;
                        resultRepair = repairInserted;
                        resultTrace = traceLocal.Count == 0 ? "-" : string.Join(">", traceLocal);
                        return false;
                    }

                    placementsLocal.Add(bestPlacement);
                    usedLocal.Add(bestPlacement.Piece);
                    rightLocal = Math.Max(rightLocal, bestBounds.Right);

                    // Each placed piece is counted as either a repair placement or a normal one,
                    // which feeds resultRepair and resultNormal.
                    if (bestRepair)
                        repairInserted++;
                    else
                        normalInserted++;

                    if (bestNewColumn || bestTargetColumn >= columnsLocal.Count)
                        columnsLocal.Add((bestBounds.Left, bestBounds.Right, bestBounds.Bottom + this.safeGap, 1));
                    else
                    {
                        var column = columnsLocal[bestTargetColumn];
                        columnsLocal[bestTargetColumn] = (
                            Math.Min(column.Left, bestBounds.Left),
                            Math.Max(column.Right, bestBounds.Right),
                            Math.Max(column.Bottom, bestBounds.Bottom + this.safeGap),
                            column.Count + 1);
                    }

                    // The trace keeps twelve entries and marks repair placements with an asterisk.
                    if (traceLocal.Count < 12)
                        traceLocal.Add($"{bestPlacement.Piece.Name}{(bestRepair ? "*" : string.Empty)}@{rightLocal:0.#}");
                }

                resultRight = rightLocal;
                resultPlaced = placementsLocal.Count;
                resultColumns = columnsLocal.Count;
                resultTests = attempted;
                resultNormal = normalInserted;
                resultRepair = repairInserted;
                resultTrace = traceLocal.Count == 0 ? "-" : string.Join(">", traceLocal);

                // As in TrySimulateOrder, the result is complete only when the placement count
                // reaches the run's total piece count.
                return placementsLocal.Count >= this.run.context.pieces.Count;
            }
        }
    }
}
