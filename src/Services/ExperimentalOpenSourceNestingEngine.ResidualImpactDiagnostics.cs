/*
 * Builds two text diagnostic lines for the pieces appended in the tail of a nesting run, and
 * changes nothing in the run itself. The first line condenses the recorded tail impact records
 * into a frontier cost, the pieces that pushed or opened the frontier, ranked name hints and a
 * per-column summary. The second derives name hints from the same records, turns them into three
 * candidate piece orders through BuildOrderWithFirstNames, shadow-simulates each with
 * TrySimulateOrder and reports the best against a baseline right edge. All three methods read
 * state held by the enclosing scope: the impact records, the missing pieces, their ordered list,
 * the columns, the run and the partial result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        private sealed partial class SafeDeadlineAppendScope
        {
            /// <summary>
            /// With no impact records this returns a fixed "attempted=no" line and computes nothing
            /// else.
            /// </summary>
            internal string BuildPatch607ResidualImpactDiagnostic(double finalRight)
            {
                if (tailImpactRecords.Count == 0)
                {
                    return "PATCH 607 CORE RESIDUAL IMPACT DIAG: attempted=no, motivo=nessun residuo appended.";
                }

                // Frontier cost is how far the right edge grew past its initial value, clamped so
                // a shrink reads as zero: initial 1200 and final 1350 give 150.
                double frontierCost = Math.Max(0.0, finalRight - tailImpactInitialRight);
                // Records flagged as frontier count as opened columns and every other record
                // counts as a reused placement, so the two counts add up to the record count.
                int openedFrontier = tailImpactRecords.Count(r => r.frontier);
                int reused = tailImpactRecords.Count - openedFrontier;
                int maxPlacementColumn = tailImpactRecords
                    .Select(r => r.col)
                    .DefaultIfEmpty(0)
                    .Max();
                // The column count is the larger of the known column list size and the highest
                // column index any record used.
                int tailColumnCount = Math.Max(columns.Count, maxPlacementColumn);

                // Openers are records that opened a column or moved the right edge by more than
                // 0.05. They are listed largest move first, ties broken by column, and at most 12
                // are kept.
                string openers = string.Join(">", tailImpactRecords
                    .Where(r => r.frontier || r.deltaRight > 0.05)
                    .OrderByDescending(r => r.deltaRight)
                    .ThenBy(r => r.col)
                    .Take(12)
                    .Select(r => $"{r.name}@A{r.col},dR={r.deltaRight:0.#},w={r.pieceWidth:0.#},h={r.pieceHeight:0.#}"));
                // An empty join gives an empty string, so "-" keeps the field visible in the
                // output line.
                if (string.IsNullOrWhiteSpace(openers))
                {
                    openers = "-";
                }

                // The threshold sits a third of the frontier cost left of the final right, never
                // closer than 1. With final 1350 and cost 150 it is 1299. With cost 0 it is 1349.
                double frontierThreshold = finalRight - Math.Max(1.0, frontierCost * 0.34);
                string frontierPieces = string.Join(">", tailImpactRecords
                    .Where(r => r.anticipatedRight >= frontierThreshold || r.col >= Math.Max(1, tailColumnCount - 2))
                    .OrderByDescending(r => r.anticipatedRight)
                    .ThenByDescending(r => r.pieceHeight)
                    .Take(14)
                    .Select(r => $"{r.name}@A{r.col},R={r.anticipatedRight:0.#},h={r.pieceHeight:0.#}"));
                if (string.IsNullOrWhiteSpace(frontierPieces))
                {
                    frontierPieces = "-";
                }

                string anticipate = string.Join(">", tailImpactRecords
                    .Where(r => r.frontier || r.deltaRight > 0.05 || r.col >= Math.Max(1, tailColumnCount - 2))
                    .OrderByDescending(r => (r.frontier ? 100000.0 : 0.0) + r.deltaRight * 100.0 + r.pieceWidth * 0.3 + r.pieceHeight * 0.15)
                    .Take(10)
                    .Select(r => r.name));
                if (string.IsNullOrWhiteSpace(anticipate))
                {
                    anticipate = "-";
                }

                // One entry per column index, ascending, capped at the first 10 columns.
                string columnSummary = string.Join(" | ", tailImpactRecords
                    .GroupBy(r => r.col)
                    .OrderBy(g => g.Key)
                    .Take(10)
                    .Select(g =>
                    {
                        double minX = g.Min(r => r.previousRight);
                        double maxX = g.Max(r => r.anticipatedRight);
                        // The highest used Y is shown as a percent of the context height, with the
                        // divisor floored at 1 and the printed value capped at 100.
                        double maxFillY = g.Max(r => r.usedTopY) / Math.Max(1.0, run.context.height) * 100.0;
                        // At most six member names are listed, and "+n" counts the rest.
                        string members = string.Join(",", g.Take(6).Select(r => r.name));
                        if (g.Count() > 6)
                        {
                            members += "+" + (g.Count() - 6).ToString(CultureInfo.InvariantCulture);
                        }
                        return $"A{g.Key}:x={minX:0.#}->{maxX:0.#},fillY={Math.Min(100.0, maxFillY):0.#}%,pieces={g.Count()},members={members}";
                    }));
                if (string.IsNullOrWhiteSpace(columnSummary))
                {
                    columnSummary = "-";
                }

                return
                    $"PATCH 607 CORE RESIDUAL IMPACT DIAG: attempted=si, mode=shadow-tail-impact, " +
                    $"core-partial={partial.PlacedPieces}/{run.context.pieces.Count}, residual={missing.Count}, " +
                    $"tail-columns={tailColumnCount}, opened-columns={openedFrontier}, reused-placements={reused}, " +
                    $"frontier-cost={frontierCost:0.###} mm, initial-right={tailImpactInitialRight:0.###}, final-right={finalRight:0.###}, " +
                    $"openers={openers}, frontier-pieces={frontierPieces}, anticipate-hints={anticipate}, " +
                    $"columns={columnSummary}, applied=no, next=PATCH608-core-order-shadow-from-anticipate-hints.";
            }

            internal string BuildPatch608OrderAnticipationDiagnostic(double baselineRight)
            {
                // Both impact records and missing pieces are required, since the candidate orders
                // are built only from missing pieces.
                if (tailImpactRecords.Count == 0 || missing.Count == 0)
                {
                    return "PATCH 608 CORE ORDER SHADOW DIAG: attempted=no, motivo=nessun residuo diagnostico.";
                }

                // This uses the same score as the anticipate hints, but names are de-duplicated
                // case-insensitively and up to 14 are kept.
                List<string> impactHints = tailImpactRecords
                    .Where(r => r.frontier || r.deltaRight > 0.05)
                    .OrderByDescending(r => (r.frontier ? 100000.0 : 0.0) + r.deltaRight * 100.0 + r.pieceWidth * 0.3 + r.pieceHeight * 0.15)
                    .Select(r => r.name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(14)
                    .ToList();

                // Frontier hints take every record, unfiltered, by anticipated right and then
                // height.
                List<string> frontierHints = tailImpactRecords
                    .OrderByDescending(r => r.anticipatedRight)
                    .ThenByDescending(r => r.pieceHeight)
                    .Select(r => r.name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(14)
                    .ToList();

                // The third candidate reverses the impact hints, so the lowest-scored hinted piece
                // is placed first.
                List<(string label, List<PriveVia.Models.IsoPiece> order)> candidates =
                    new List<(string label, List<PriveVia.Models.IsoPiece> order)>
                    {
                        ("impact-first", BuildOrderWithFirstNames(impactHints)),
                        ("frontier-first", BuildOrderWithFirstNames(frontierHints)),
                        ("impact-reverse", BuildOrderWithFirstNames(impactHints.AsEnumerable().Reverse())),
                    };

                List<string> results = new List<string>();
                string bestLabel = "-";
                double bestRight = double.PositiveInfinity;
                int bestColumns = 0;
                int bestPlaced = 0;
                bool bestComplete = false;
                int shadowTests = 0;

                foreach ((string label, List<PriveVia.Models.IsoPiece> order) in candidates)
                {
                    string trace;
                    bool complete = TrySimulateOrder(
                        order,
                        Math.Max(900, Math.Min(1800, missing.Count * 48)),
                        out double shadowRight,
                        out int shadowPlaced,
                        out int shadowColumns,
                        out int tests,
                        out trace);

                    shadowTests += tests;
                    // A negative delta means the shadow order ended left of the baseline.
                    double delta = shadowRight - baselineRight;
                    results.Add($"{label}:{(complete ? "complete" : "partial")}={shadowPlaced}/{run.context.pieces.Count},L={shadowRight:0.#},d={delta:+0.#;-0.#;0},cols={shadowColumns},tests={tests},trace={trace}");

                    // A complete run always replaces a partial best, and among complete runs only
                    // a strictly smaller right wins, so ties keep the earlier candidate. Before
                    // any complete run, a partial run wins only by placing more pieces. Once a
                    // best is complete, partial runs are ignored.
                    bool better = complete && (shadowRight < bestRight || !bestComplete);
                    bool progressBetter = !bestComplete && shadowPlaced > bestPlaced;
                    if (better)
                    {
                        bestComplete = true;
                        bestRight = shadowRight;
                        bestLabel = label;
                        bestColumns = shadowColumns;
                        bestPlaced = shadowPlaced;
                    }
                    else if (!bestComplete && progressBetter)
                    {
                        bestRight = shadowRight;
                        bestLabel = label;
                        bestColumns = shadowColumns;
                        bestPlaced = shadowPlaced;
                    }
                }

                // If no candidate beats the initial state, the label stays "-" and the right stays
                // infinite.
                string best = bestComplete
                    ? $"{bestLabel}:L={bestRight:0.#},delta={bestRight - baselineRight:+0.#;-0.#;0},columns={bestColumns}"
                    : $"{bestLabel}:partial={bestPlaced}/{run.context.pieces.Count},L={bestRight:0.#},columns={bestColumns}";

                // Promotion is suggested only when the best order is complete and ends more than
                // 1e-6 left of the baseline.
                string decision = bestComplete && bestRight + 0.000001 < baselineRight
                    ? "PATCH609-promote-guarded-order-if-hard-valid"
                    : "no-promotion-order-hints-not-better";

                return
                    $"PATCH 608 CORE ORDER SHADOW DIAG: attempted=si, mode=hint-first-safe-append-shadow, " +
                    $"baseline={baselineRight:0.###}, hints={string.Join(">", impactHints.Take(10))}, " +
                    $"plans={results.Count}, tests={shadowTests}, best={best}, " +
                    $"results={string.Join(" | ", results)}, applied=no, next={decision}.";
            }

            /// <summary>
            /// The result lists the missing pieces with hinted names first, in hint order, followed
            /// by the remaining pieces in orderedMissing order, each piece at most once.
            /// </summary>
            internal List<PriveVia.Models.IsoPiece> BuildOrderWithFirstNames(IEnumerable<string> firstNames)
            {
                // When several missing pieces share a name case-insensitively, only the first one
                // can be pulled forward by a hint. The others follow in the second loop. Null
                // names are keyed as the empty string, which blank hints skip.
                Dictionary<string, PriveVia.Models.IsoPiece> byName = missing
                    .GroupBy(piece => piece.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // The seen set drops a piece named twice in the hints and stops hinted pieces from
                // reappearing in the second pass.
                HashSet<PriveVia.Models.IsoPiece> seen = new HashSet<PriveVia.Models.IsoPiece>();
                List<PriveVia.Models.IsoPiece> result = new List<PriveVia.Models.IsoPiece>();

                foreach (string name in firstNames)
                {
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }
                    if (byName.TryGetValue(name, out PriveVia.Models.IsoPiece piece) && seen.Add(piece))
                    {
                        result.Add(piece);
                    }
                }

                // This pass appends the pieces the hints did not reach, keeping their existing
                // relative order.
                foreach (PriveVia.Models.IsoPiece piece in orderedMissing)
                {
                    if (seen.Add(piece))
                    {
                        result.Add(piece);
                    }
                }
                return result;
            }
        }
    }
}
