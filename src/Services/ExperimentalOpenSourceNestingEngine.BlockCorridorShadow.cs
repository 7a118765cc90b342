/*
 * Estimates, without placing anything, how the nesting pieces could be grouped into fixed-width
 * vertical blocks along the material, and reports the estimate as one diagnostic string. Valid
 * polygon variants are grouped per piece into rows. Each row is flagged as small, large, slender,
 * wide or tall against medians, percentiles and the material height. The rows are then greedily
 * assigned to blocks in three passes: prominent pieces, then medium, then small. Fill, density,
 * risk counts and a length estimate are computed from the resulting blocks. Median and
 * Percentile648 sort the list they receive in place, so callers pass fresh copies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.InternalZero;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        /// <summary>
        /// Returns a summary string in every case. An exception raised anywhere inside is turned
        /// into a status=ERROR summary instead of propagating.
        /// </summary>
        private static string BuildBlockCorridorBuilderShadowSummary(IReadOnlyList<IsoPiece> pieces, IReadOnlyList<PreparedPolygon> variants, double materialWidth, double materialHeight)
        {
            try
            {
                if (pieces.Count == 0) return "PATCH 648 BLOCK/CORRIDOR BUILDER SHADOW: attempted=no, reason=no-pieces.";
                if (materialHeight <= 1.0) return "PATCH 648 BLOCK/CORRIDOR BUILDER SHADOW: attempted=no, reason=invalid-material-height.";
                // Produces one row per distinct piece that has at least one valid variant. Rows
                // the factory returns as null are dropped, so rows.Count can be lower than
                // pieces.Count.
                var rows = variants.Where(v => v != null && v.IsValid && v.Piece != null)
                    .GroupBy(v => v.Piece)
                    .Select(Patch648MakeRow)
                    .Where(x => x != null).Select(x => x!).ToList();
                if (rows.Count == 0) return $"PATCH 648 BLOCK/CORRIDOR BUILDER SHADOW: attempted=no, pieces=0/{pieces.Count}, reason=no-valid-variants.";
                // Each statistic gets its own list from ToList, so the in-place sort never
                // reorders rows.
                double medArea = Median(rows.Select(r => r.Area).ToList());
                double medW = Median(rows.Select(r => r.Width).ToList());
                double p75W = Percentile648(rows.Select(r => r.Width).ToList(), 0.75);
                double p75H = Percentile648(rows.Select(r => r.Height).ToList(), 0.75);
                foreach (var r in rows)
                {
                    // With a median area of 1000, small means at most 450 and large means at least
                    // 1350. Pieces in between are neither, and these later count as medium.
                    r.IsSmall = medArea > 0 && r.Area <= medArea * 0.45;
                    r.IsLarge = medArea > 0 && r.Area >= medArea * 1.35;
                    r.IsSlender = r.SlenderRatio >= 4.0;
                    // With a median width of 200 and a material height of 1000, the threshold is
                    // max(240, 340) = 340.
                    r.IsWide = r.Width >= Math.Max(medW * 1.2, materialHeight * 0.34);
                    r.IsTall = r.Height >= materialHeight * 0.58;
                }
                // Clamped to the range 300..900. For example, height 1000, median width 250 and
                // p75 width 400 give max(420, max(337.5, 432)) = 432.
                double blockWidth = Math.Max(300.0, Math.Min(900.0, Math.Max(materialHeight * 0.42, Math.Max(medW * 1.35, p75W * 1.08))));
                // A known material width caps the block width, but never below 220: a width of 150
                // yields 220.
                if (materialWidth > 0) blockWidth = Math.Min(blockWidth, Math.Max(220.0, materialWidth));
                double targetFillY = pieces.Count >= 140 ? 0.82 : (pieces.Count >= 60 ? 0.86 : 0.78);
                double targetDensity = pieces.Count >= 60 ? 0.52 : 0.46;
                // Risk thresholds sit below the targets. A fill target of 0.86 gives 0.64, and a
                // density target of 0.52 gives 0.34.
                double lowFillRisk = Math.Max(0.48, targetFillY - 0.22);
                double lowDensityRisk = Math.Max(0.25, targetDensity - 0.18);
                var blocks = new List<Patch648BlockShadowBin>();
                var placedPieces = new HashSet<IsoPiece>();
                int heightRejects = 0, overflowNewBlocks = 0, reusedBlocks = 0, openedBlocks = 0;
                // Local function, usable in the LINQ pipeline above even though it is declared
                // later.
                Patch648BlockShadowItem? Patch648MakeRow(IGrouping<IsoPiece, PreparedPolygon> group) =>
                    new BlockShadowItemFactory { materialHeight = materialHeight }.CreateShadowItem(group);
                // Places a row into the best-scoring existing block that accepts it, or opens a
                // new block. It fails only for a null row or a row that does not fit the height;
                // each height failure is counted.
                bool TryAdd(Patch648BlockShadowItem item, bool overflowPass)
                {
                    if (item == null) return false;
                    if (!item.FitsHeight) { heightRejects++; return false; }
                    Patch648BlockShadowBin? best = null; double bestScore = double.MaxValue;
                    foreach (var b in blocks)
                    {
                        if (!b.CanAccept(item, false)) continue;
                        // Projected width ratio if the item joins the block. The gap is added only
                        // when the block already holds pieces.
                        double after = (b.MaxPieceWidth + item.Width + (b.PieceCount == 0 ? 0 : InternalZeroDecisionEngine.ExecutorPieceGapMm)) / Math.Max(1, blockWidth);
                        bool risky = b.FillY < lowFillRisk || b.Density < lowDensityRisk;
                        // Lower scores are better. Blocks with two or more pieces and large or
                        // tall items get small bonuses, while blocks already below a risk
                        // threshold get a 0.45 penalty.
                        double score = after - (b.PieceCount >= 2 ? 0.06 : 0) - (item.IsLarge || item.IsTall ? 0.05 : 0) + (risky ? 0.45 : 0);
                        if (score < bestScore) { best = b; bestScore = score; }
                    }
                    // Because the comparison is strict, ties keep the earliest block.
                    if (best != null) { best.Add(item); placedPieces.Add(item.Piece); reusedBlocks++; return true; }
                    blocks.Add(Patch648BlockShadowBin.Start(blocks.Count + 1, item, blockWidth, materialHeight));
                    placedPieces.Add(item.Piece);
                    openedBlocks++; if (overflowPass) overflowNewBlocks++;
                    return true;
                }
                // First pass: non-small rows that are large, tall, wide or slender, tallest first.
                // Blocks opened here are not counted as overflow.
                foreach (var item in rows.Where(r => !r.IsSmall && (r.IsLarge || r.IsTall || r.IsWide || r.IsSlender)).OrderByDescending(r => r.Height).ThenByDescending(r => r.Width).ThenByDescending(r => r.Area).ToList())
                    TryAdd(item, false);
                // Second pass: unplaced rows that are neither large nor small. A medium row
                // refused on height in the first pass is tried again here.
                foreach (var item in rows.Where(r => !placedPieces.Contains(r.Piece) && !r.IsLarge && !r.IsSmall).OrderByDescending(r => r.Height).ThenByDescending(r => r.Area).ToList())
                    TryAdd(item, true);
                // Third pass: unplaced small rows.
                foreach (var item in rows.Where(r => !placedPieces.Contains(r.Piece) && r.IsSmall).OrderByDescending(r => r.Height).ThenByDescending(r => r.Area).ToList())
                    TryAdd(item, true);
                // Since TryAdd refuses only on height, residual rows are those that failed the
                // height check.
                var residual = rows.Where(r => !placedPieces.Contains(r.Piece)).OrderByDescending(r => r.Area).ToList();
                double estimatedLength = blocks.Sum(b => b.Width);
                // Lower bound on length from total area. For example, 500000 mm² over a height of
                // 1000 gives 500 mm.
                double areaLengthLowerBound = materialHeight > 0 ? rows.Sum(r => r.Area) / Math.Max(1.0, materialHeight) : 0;
                double avgFillY = blocks.Count == 0 ? 0 : blocks.Average(b => b.FillY);
                double minFillY = blocks.Count == 0 ? 0 : blocks.Min(b => b.FillY);
                double avgDensity = blocks.Count == 0 ? 0 : blocks.Average(b => b.Density);
                double minDensity = blocks.Count == 0 ? 0 : blocks.Min(b => b.Density);
                int highFill = blocks.Count(b => b.FillY >= 0.82 && b.Density >= 0.52);
                int lowFill = blocks.Count(b => b.FillY < lowFillRisk);
                int lowDensity = blocks.Count(b => b.Density < lowDensityRisk);
                int overfill = blocks.Count(b => b.FillY > 1.04 || b.Density > 0.96);
                // A block counts as structural risk if it holds a large piece, anchors or internal
                // pieces. It also counts if at least three other blocks have a max-piece-width
                // ratio with it below 0.68.
                int structural = blocks.Count(b => b.LargeCount > 0 || b.TopAnchors > 0 || b.BottomAnchors > 0 || b.InternalPieces > 0 || blocks.Count(x => !ReferenceEquals(x, b) && Math.Min(x.MaxPieceWidth, b.MaxPieceWidth) / Math.Max(1, Math.Max(x.MaxPieceWidth, b.MaxPieceWidth)) < 0.68) >= 3);
                int smallCount = blocks.Sum(b => b.SmallCount), mediumCount = blocks.Sum(b => b.MediumCount), largeCount = blocks.Sum(b => b.LargeCount);
                int topAnchors = blocks.Sum(b => b.TopAnchors), bottomAnchors = blocks.Sum(b => b.BottomAnchors), internals = blocks.Sum(b => b.InternalPieces), crossBlock = blocks.Sum(b => b.CrossBlockPieces);
                int openedLowFill = blocks.Count(b => b.FillY < lowFillRisk || b.Density < lowDensityRisk);
                // Number of whole blocks that fit in the material width, at least 1. The value is
                // 0 when the width is not given.
                int expectedByCurrentWidthPreview = materialWidth > 0 && blockWidth > 0 ? Math.Max(1, (int)Math.Floor(materialWidth / blockWidth)) : 0;
                // Complete requires every piece to have a row, no residuals and no height rejects.
                bool complete = residual.Count == 0 && rows.Count == pieces.Count && heightRejects == 0;
                bool lengthRisk = materialWidth > 0 && estimatedLength > materialWidth * 1.15;
                // The structural allowance is max(2, blocks/4): 20 blocks allow 5, and 6 blocks
                // allow 2.
                string next = complete && structural <= Math.Max(2, blocks.Count / 4) ? "hard-replay-candidate" : "diagnostic-only-refine-order";
                string blockTrace = blocks.Count == 0 ? "-" : string.Join(" | ", blocks.Take(18).Select(b => b.Trace()));
                // Lists at most 12 residual names, then "+N" for the rest.
                string residualTrace = residual.Count == 0 ? "-" : string.Join(",", residual.Take(12).Select(r => r.Name)) + (residual.Count > 12 ? "+" + (residual.Count - 12).ToString(CultureInfo.InvariantCulture) : string.Empty);
                return "PATCH 648 BLOCK/CORRIDOR BUILDER SHADOW: attempted=si, mode=dynamic-block-plan-no-placement, " +
                       $"physical-check=not-placed, selector=not-connected, pieces={rows.Count}/{pieces.Count}, complete-estimate={(complete ? "si" : "no")}, " +
                       $"block-width={blockWidth:0.#} mm, width-median={medW:0.#}, width-p75={p75W:0.#}, height-p75={p75H:0.#}, " +
                       $"target-fillY={targetFillY * 100:0.#}%, target-density={targetDensity * 100:0.#}%, blocks={blocks.Count}, block-limit-current-width={expectedByCurrentWidthPreview}, " +
                       $"est-L={estimatedLength:0.#} mm, material-LB={areaLengthLowerBound:0.#} mm, length-risk={(lengthRisk ? "si" : "no")}, " +
                       $"fillY-avg={avgFillY * 100:0.#}%, fillY-min={minFillY * 100:0.#}%, density-avg={avgDensity * 100:0.#}%, density-min={minDensity * 100:0.#}%, " +
                       $"high-fill={highFill}, low-fill={lowFill}, low-density={lowDensity}, overfill-risk={overfill}, structural-risk={structural}, opened-low-fill={openedLowFill}, " +
                       $"large={largeCount}, medium={mediumCount}, small={smallCount}, top-anchors-est={topAnchors}, bottom-anchors-est={bottomAnchors}, internal={internals}, cross-block={crossBlock}, " +
                       $"opened={openedBlocks}, reused={reusedBlocks}, overflow-new={overflowNewBlocks}, height-rejects={heightRejects}, residuals={residual.Count}, residual-trace={residualTrace}, next={next}, " +
                       $"trace={blockTrace}.";
            }
            catch (Exception ex)
            {
                return "PATCH 648 BLOCK/CORRIDOR BUILDER SHADOW: attempted=si, status=ERROR, problem=" + ex.Message + ".";
            }
        }

        /// <summary>
        /// Linear-interpolated percentile, with the percentile clamped to 0..1; returns 0 for an
        /// empty list. For [10,20,30,40] at 0.75: rank 2.25, so 30×0.75 + 40×0.25 = 32.5.
        /// </summary>
        private static double Percentile648(List<double> values, double percentile)
        {
            if (values.Count == 0) return 0;
            values.Sort();
            double p = Math.Max(0, Math.Min(1, percentile));
            double rank = (values.Count - 1) * p;
            int lo = (int)Math.Floor(rank), hi = (int)Math.Ceiling(rank);
            if (lo == hi) return values[lo];
            double frac = rank - lo;
            return values[lo] * (1.0 - frac) + values[hi] * frac;
        }

        /// <summary>
        /// Length of the shared horizontal span, 0 when the spans are disjoint. Bounds 10..50
        /// against 30..80 give 20.
        /// </summary>
        private static double HorizontalOverlap(Rect bounds, double left, double right)
        {
            return Math.Max(0, Math.Min(bounds.Right, right) - Math.Max(bounds.Left, left));
        }

        /// <summary>
        /// Total length covered by the intervals, counting overlaps once. It sorts the caller's
        /// list by Left; intervals that touch (Left equal to the current right edge) merge. For
        /// example, (0,5), (3,8) and (10,12) give 8 + 2 = 10.
        /// </summary>
        private static double UnionLength(List<(double Left, double Right)> intervals)
        {
            if (intervals.Count == 0) return 0;
            intervals.Sort((a, b) => a.Left.CompareTo(b.Left));
            double total = 0;
            double curL = intervals[0].Left, curR = intervals[0].Right;
            for (int i = 1; i < intervals.Count; i++)
            {
                var it = intervals[i];
                if (it.Left <= curR) curR = Math.Max(curR, it.Right);
                else { total += Math.Max(0, curR - curL); curL = it.Left; curR = it.Right; }
            }
            total += Math.Max(0, curR - curL);
            return total;
        }

        /// <summary>
        /// Returns 0 for an empty list; for an even count it averages the two middle values, so
        /// [1,3,5,7] gives 4.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values.Count == 0) return 0;
            values.Sort();
            int mid = values.Count / 2;
            return values.Count % 2 == 1 ? values[mid] : (values[mid - 1] + values[mid]) * 0.5;
        }
    }
}
