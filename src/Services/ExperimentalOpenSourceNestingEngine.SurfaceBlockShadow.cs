/*
 * Builds column-based layout estimates for pieces on a mattress of fixed height, and neither
 * method places any piece. BuildColumnBlock652Plans sorts the records three ways and packs each
 * order first-fit into columns as tall as the area. It then merges plans with identical piece
 * sequences and ranks them by summed column width. BuildSurfaceBlockShadowBuilderSummary picks one
 * polygon variant per piece and tries a range of column counts, stacking pieces greedily across
 * one or more fixed-width columns. It keeps the best trial and returns it as a single report
 * string. The two methods share no state.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;
using WpfPath = System.Windows.Shapes.Path;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;

namespace PriveVia.Services;

/// <summary>
/// Motore SPERIMENTALE open-source 100% C# nativo per il fallback manuale.
/// Non usa Python o binari esterni. Mantiene il main nesting isolato.
/// </summary>
public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// Returns the candidate plans ordered by estimated length, shortest first, with higher average
    /// vertical fill breaking ties; empty input gives an empty list.
    /// </summary>
    private static List<ColumnBlock652Plan> BuildColumnBlock652Plans(List<ColumnBlock652Record> records, double areaHeight)
    {
        // The guard is needed because the queue threshold below reads largeFirst[0], which would
        // throw on an empty list.
        if (records.Count == 0)
        {
            return new List<ColumnBlock652Plan>();
        }

        List<ColumnBlock652Record> orderedByHeight = records
            .OrderByDescending(r => r.Height)
            .ThenByDescending(r => r.Area)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        List<ColumnBlock652Record> wideAnchors = records
            .OrderByDescending(r => r.Width)
            .ThenByDescending(r => r.Height)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        List<ColumnBlock652Record> largeFirst = records
            .OrderByDescending(r => r.Area)
            .ThenByDescending(r => r.Height)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        List<ColumnBlock652Record> interleave = new();
        // The large/small threshold is the smaller of areaHeight*420 and 55% of the largest area,
        // floored at 1; e.g. areaHeight 1500 gives 630000, and a largest area of 400000 gives
        // 220000, so 220000 applies.
        List<ColumnBlock652Record> largeQueue = largeFirst
            .Where(r => r.Area >= Math.Min(areaHeight * 420d, Math.Max(1d, largeFirst[0].Area * 0.55d)))
            .ToList();
        // The same threshold splits the rest, so every record lands in exactly one queue; small
        // records go shortest first, then narrowest.
        List<ColumnBlock652Record> smallQueue = largeFirst
            .Where(r => r.Area < Math.Min(areaHeight * 420d, Math.Max(1d, largeFirst[0].Area * 0.55d)))
            .OrderBy(r => r.Height)
            .ThenBy(r => r.Width)
            .ToList();
        int li = 0;
        int si = 0;
        // Takes one large then up to two small per pass, and small ones continue in pairs once
        // large run out: L1,L2 with s1..s5 yields L1 s1 s2 L2 s3 s4 s5.
        while (li < largeQueue.Count || si < smallQueue.Count)
        {
            if (li < largeQueue.Count)
            {
                interleave.Add(largeQueue[li++]);
            }
            for (int k = 0; k < 2 && si < smallQueue.Count; k++)
            {
                interleave.Add(smallQueue[si++]);
            }
        }

        IEnumerable<ColumnBlock652Plan> candidates = new[]
        {
            BuildColumnBlock652PackPlan("height-fill", orderedByHeight),
            BuildColumnBlock652PackPlan("wide-anchor-fill", wideAnchors),
            BuildColumnBlock652PackPlan("large-small-interleave", interleave)
        }.Where(p => p.Order.Count > 0);

        // Plans whose joined piece names match are collapsed to the first, so height-fill wins
        // ties with later strategies because it is listed first.
        return candidates
            .GroupBy(p => string.Join(",", p.Order.Select(x => x.Name)), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(p => p.EstimatedLengthMm)
            .ThenByDescending(p => p.AverageFillY)
            .ToList();

        // Impacchetta l'ordine in colonne alte quanto il materasso (first-fit sull'altezza residua):
        // l'ordine finale del piano e' colonna per colonna.
        ColumnBlock652Plan BuildColumnBlock652PackPlan(string name, List<ColumnBlock652Record> order)
        {
            // Tuples are value types, so the width and height updates must be written back into
            // the list; the Members list is a shared reference and grows in place.
            var columns = new List<(double Width, double UsedHeight, List<ColumnBlock652Record> Members)>();
            foreach (ColumnBlock652Record record in order)
            {
                // Uses first fit with a 0.25 tolerance: with areaHeight 1000, a column at 600
                // accepts a 400.2-high record because 1000.2 <= 1000.25.
                int target = columns.FindIndex(c => c.UsedHeight + record.Height <= areaHeight + 0.25);
                if (target < 0)
                {
                    columns.Add((record.Width, record.Height, new List<ColumnBlock652Record> { record }));
                    continue;
                }
                var column = columns[target];
                column.Members.Add(record);
                columns[target] = (Math.Max(column.Width, record.Width), column.UsedHeight + record.Height, column.Members);
            }

            // Fill per column is capped at 1, and the divisor is floored at 1 so a zero height
            // cannot divide by zero.
            double fill = columns.Count == 0 ? 0d : columns.Average(c => Math.Min(1d, c.UsedHeight / Math.Max(1d, areaHeight)));
            // Order lists pieces column by column, tallest first within each column; length is the
            // plain sum of column widths with no gaps; Trace covers at most six columns.
            return new ColumnBlock652Plan
            {
                Name = name,
                Order = columns.SelectMany(c => c.Members.OrderByDescending(r => r.Height)).Select(r => r.Piece).ToList(),
                Columns = columns.Count,
                AverageFillY = fill,
                EstimatedLengthMm = columns.Sum(c => c.Width),
                Trace = string.Join(">", columns.Take(6).Select((c, i) => $"C{i + 1}:w={c.Width:0.#},n={c.Members.Count}"))
            };
        }
    }

    /// <summary>
    /// Returns only a text report of the best column-span trial; invalid input gives an
    /// "attempted=no" line instead of throwing.
    /// </summary>
    private static string BuildSurfaceBlockShadowBuilderSummary(
        IReadOnlyList<IsoPiece> pieces,
        IReadOnlyList<PreparedPolygon> variants,
        double mattressHeight,
        double gapMm)
    {
        if (pieces == null || pieces.Count == 0 || variants == null || variants.Count == 0 || mattressHeight <= 1)
        {
            return "PATCH 606 SURFACE COLUMN SPAN SHADOW BUILDER: attempted=no, motivo=dati geometrici insufficienti.";
        }

        // Null or invalid variants, and variants without a piece, are dropped before grouping, so
        // a piece whose variants are all unusable counts as missing.
        var variantsByPiece = variants
            .Where(v => v != null && v.IsValid && v.Piece != null)
            .GroupBy(v => v.Piece)
            .ToDictionary(g => g.Key, g => g.ToList());

        var records = new List<SurfaceBlockShadowRecord>();
        int missingVariants = 0;
        foreach (IsoPiece piece in pieces)
        {
            if (piece == null || !variantsByPiece.TryGetValue(piece, out List<PreparedPolygon>? pieceVariants) || pieceVariants.Count == 0)
            {
                missingVariants++;
                continue;
            }

            // Prefers KernelBounds when non-empty and positive. A variant is kept if its height or
            // its width fits the mattress within 0.25, and height-fitting ones rank first. After
            // that the tallest (capped at mattress height) wins, then the smallest normalized
            // rotation, then the narrowest.
            var chosen = pieceVariants
                .Select(v => new
                {
                    Variant = v,
                    Bounds = v.KernelBounds.IsEmpty || v.KernelBounds.Width <= 0 || v.KernelBounds.Height <= 0 ? v.Bounds : v.KernelBounds,
                    Area = Math.Abs(v.SignedArea)
                })
                .Where(x => !x.Bounds.IsEmpty && x.Bounds.Width > 0 && x.Bounds.Height > 0)
                .Where(x => x.Bounds.Height <= mattressHeight + 0.250001d || x.Bounds.Width <= mattressHeight + 0.250001d)
                .OrderBy(x => x.Bounds.Height > mattressHeight + 0.250001d ? 1 : 0)
                .ThenByDescending(x => Math.Min(mattressHeight, x.Bounds.Height))
                .ThenBy(x => Math.Abs(NormalizeAngleForShadow(x.Variant.RotationDeg)))
                .ThenBy(x => x.Bounds.Width)
                .FirstOrDefault();

            if (chosen == null)
            {
                missingVariants++;
                continue;
            }

            Rect b = chosen.Bounds;
            // When the polygon area is near zero, it is estimated as 55% of the bounding box,
            // floored at 1.
            double shapeArea = chosen.Area > 0.001 ? chosen.Area : Math.Max(1d, b.Width * b.Height * 0.55d);
            records.Add(new SurfaceBlockShadowRecord
            {
                Piece = piece,
                Bounds = b,
                RotationDeg = chosen.Variant.RotationDeg,
                Area = shapeArea,
                Width = Math.Max(1d, b.Width),
                Height = Math.Max(1d, b.Height)
            });
        }

        if (records.Count == 0)
        {
            return $"PATCH 606 SURFACE COLUMN SPAN SHADOW BUILDER: attempted=no, motivo=nessun record valido, varianti-mancanti={missingVariants}.";
        }

        double safeGap = Math.Max(0d, gapMm);
        double totalArea = records.Sum(r => Math.Max(1d, r.Area));
        // areaLowerBound is the length the pieces would need with perfect packing, ignoring shape
        // and gaps.
        double areaLowerBound = totalArea / Math.Max(1d, mattressHeight);
        double medianArea = records.OrderBy(r => r.Area).ElementAt(records.Count / 2).Area;
        // The column width is 0.44 of the mattress height clamped to 540..720; e.g. height 1500
        // gives 660.
        double baseColumnWidth = Math.Max(540d, Math.Min(720d, mattressHeight * 0.44d));
        // Uses at least 6 columns, or enough at 72% efficiency: total area 6,000,000 on height
        // 1500 gives a bound of 4000, and 4000/475.2 rounds up to 9.
        int minC = Math.Max(6, (int)Math.Ceiling(areaLowerBound / Math.Max(1d, baseColumnWidth * 0.72d)));
        // Tries up to minC+12 columns (at least 28), but no more than max(8, record count); e.g.
        // 20 records cap it at 20, and minC is then clamped so the loop runs at least once.
        int maxC = Math.Min(Math.Max(minC + 12, 28), Math.Max(8, records.Count));
        minC = Math.Min(minC, maxC);

        // Pieces needing the most columns are laid first, then the taller ones, then the wider
        // ones, with the name as a stable tie-break.
        List<SurfaceBlockShadowRecord> ordered = records
            .OrderByDescending(r => RequiredSpanForShadow(r, baseColumnWidth))
            .ThenByDescending(r => Math.Min(mattressHeight, r.Height))
            .ThenByDescending(r => r.Width)
            .ThenBy(r => r.Piece.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Starting bestLaid at -1 ensures the first trial is always accepted.
        int bestLaid = -1;
        int bestColumns = 0;
        double bestLength = double.PositiveInfinity;
        double bestFillY = 0d;
        double bestDensity = 0d;
        int bestSpan2 = 0;
        int bestOverflow = 0;
        string bestTrace = "-";
        string traceAll = "-";
        bool bestComplete = false;

        for (int columns = minC; columns <= maxC; columns++)
        {
            double[] heights = new double[columns];
            var columnMembers = new List<SurfaceBlockShadowRecord>[columns];
            for (int ci = 0; ci < columns; ci++)
            {
                columnMembers[ci] = new List<SurfaceBlockShadowRecord>();
            }

            int laid = 0;
            int span2 = 0;
            int overflow = 0;
            foreach (SurfaceBlockShadowRecord r in ordered)
            {
                // Span is clamped to 1..columns, so a piece wider than all columns still fits in
                // the range.
                int span = Math.Max(1, Math.Min(columns, RequiredSpanForShadow(r, baseColumnWidth)));
                if (span >= 2)
                {
                    span2++;
                }

                int bestStart = -1;
                double bestScore = double.PositiveInfinity;
                for (int start = 0; start <= columns - span; start++)
                {
                    double startHeight = 0d;
                    double columnSum = 0d;
                    for (int c = start; c < start + span; c++)
                    {
                        startHeight = Math.Max(startHeight, heights[c]);
                        columnSum += heights[c];
                    }
                    // The piece rests on the tallest spanned column; the gap is added only when
                    // stacking on something, and the result may exceed the height by at most
                    // max(0.25, gap).
                    double after = startHeight + (startHeight > 0d ? safeGap : 0d) + r.Height;
                    if (after > mattressHeight + Math.Max(0.25d, safeGap))
                    {
                        continue;
                    }

                    // The score is driven by the resulting top height. Small penalties apply for
                    // columns far from 72% of the mattress height, then for fuller spans, then for
                    // starting further right.
                    double unevenness = 0d;
                    for (int c = 0; c < columns; c++)
                    {
                        double afterCol = c >= start && c < start + span ? after : heights[c];
                        unevenness += Math.Abs(afterCol - mattressHeight * 0.72d) * 0.0004d;
                    }
                    double score = after + unevenness + columnSum * 0.0001d + start * 0.00001d;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestStart = start;
                    }
                }

                // A piece that fits no position is counted as overflow and skipped, so the trial
                // is incomplete.
                if (bestStart < 0)
                {
                    overflow++;
                    continue;
                }

                double after2 = 0d;
                for (int c = bestStart; c < bestStart + span; c++)
                {
                    after2 = Math.Max(after2, heights[c]);
                }
                after2 += (after2 > 0d ? safeGap : 0d) + r.Height;
                // Every spanned column is raised to the same top, and the piece is added to each
                // one; this is why the trace uses Distinct.
                for (int c = bestStart; c < bestStart + span; c++)
                {
                    heights[c] = after2;
                    columnMembers[c].Add(r);
                }
                laid++;
            }

            // Length uses the fixed column width, not the actual piece widths: 9 columns of 660
            // with a 5 mm gap give 5940+40=5980.
            double length = columns * baseColumnWidth + Math.Max(0, columns - 1) * safeGap;
            double avgFill = heights.Length == 0 ? 0d : heights.Average(h => Math.Min(1d, h / Math.Max(1d, mattressHeight)));
            double density = length > 1d && mattressHeight > 1d ? totalArea / (length * mattressHeight) : 0d;
            bool complete = laid == records.Count && overflow == 0;
            // The trace covers at most ten columns and shows at most four distinct names each,
            // plus a count of the rest.
            string trace = string.Join(" | ", heights.Take(10).Select((h, index) =>
            {
                var distinct = columnMembers[index].Distinct().Take(4).Select(r => r.Piece.Name).ToList();
                string names = distinct.Count == 0 ? "-" : string.Join(",", distinct);
                int distinctTotal = columnMembers[index].Distinct().Count();
                if (distinctTotal > 4)
                {
                    names += "+" + (distinctTotal - 4).ToString(CultureInfo.InvariantCulture);
                }
                return $"C{index + 1}:fillY={Math.Min(100d, h / Math.Max(1d, mattressHeight) * 100d):0.#}%,pieces={distinctTotal},members={names}";
            }));
            if (string.IsNullOrWhiteSpace(trace))
            {
                trace = "-";
            }

            string tracePart = $"{columns}c:{laid}/{records.Count},L={length:0.#},fillY={avgFill * 100d:0.#}%,dens={density * 100d:0.#}%,overflow={overflow}";
            traceAll = traceAll == "-" ? tracePart : traceAll + " | " + tracePart;

            // A complete trial beats an incomplete one and is never replaced by one. Among equals,
            // more laid pieces win, then shorter length, so the fewest columns wins among complete
            // trials.
            bool better = false;
            if (complete && !bestComplete)
            {
                better = true;
            }
            else if (complete == bestComplete)
            {
                if (laid > bestLaid)
                {
                    better = true;
                }
                else if (laid == bestLaid && length < bestLength)
                {
                    better = true;
                }
            }

            if (better)
            {
                bestComplete = complete;
                bestLaid = laid;
                bestColumns = columns;
                bestLength = length;
                bestFillY = avgFill;
                bestDensity = density;
                bestSpan2 = span2;
                bestOverflow = overflow;
                bestTrace = trace;
            }
        }

        // "small" means area up to 72% of the median, and "wide" means needing two or more
        // columns.
        int small = records.Count(r => r.Area <= medianArea * 0.72d);
        int wide = records.Count(r => RequiredSpanForShadow(r, baseColumnWidth) >= 2);
        string next = bestComplete && bestLength < 16000d ? "PATCH607-hard-replay-shadow-possible" : "no-hard-replay-yet-column-plan-not-promising";

        // planned is reported against all input pieces, including those skipped for missing
        // variants.
        return "PATCH 606 SURFACE COLUMN SPAN SHADOW BUILDER" +
               $": attempted=si, mode=shadow-column-span, applied=no, promotion=disabled-diagnostic, " +
               $"planned={bestLaid}/{pieces.Count}, variants-missing={missingVariants}, complete={(bestComplete ? "si" : "no")}, " +
               $"columns={bestColumns}, column-width={baseColumnWidth:0.###}, est-L={bestLength:0.###} mm, area-lb={areaLowerBound:0.###} mm, " +
               $"fillY-avg={bestFillY * 100d:0.#}%, density={bestDensity * 100d:0.#}%, span2={bestSpan2}, overflow={bestOverflow}, " +
               $"small={small}, wide={wide}, hard-replay=not-executed, next={next}, candidates={traceAll}, trace={bestTrace}.";
    }
}
