/*
 * Builds six candidate piece orderings for pair-cluster packing from variant records, each paired
 * with a target block width and window size. The median and upper quartile of widths and heights
 * set the block width and split pieces into large and small groups, which feed an interleaved
 * order. A width-sorted list is cut into chunks to form a snake order. Plans are kept only if
 * their order covers every distinct piece, and only the first plan per name is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        private static List<PairCluster655Plan> BuildPairCluster655Plans(List<FastPhysical653Variant> records, double areaHeight)
        {
            if (records.Count == 0) return new List<PairCluster655Plan>();
            // For an even count this takes the upper-middle element; with 4 records it is index 2,
            // the third smallest.
            double medianWidth = records.OrderBy(r => r.Width).ElementAt(records.Count / 2).Width;
            double medianHeight = records.OrderBy(r => r.Height).ElementAt(records.Count / 2).Height;
            // Math.Round uses banker's rounding and Min keeps the index in range: 4 records give
            // index 3 (the widest), and 2 records give Round(1.5)=2, clamped to 1.
            double q3Width = records.OrderBy(r => r.Width).ElementAt(Math.Min(records.Count - 1, (int)Math.Round(records.Count * 0.75))).Width;
            // Distinct keeps a piece at its first variant's position in the given ordering.
            List<IsoPiece> DistinctOrder(IEnumerable<FastPhysical653Variant> ordered) => ordered.Select(r => r.Piece).Distinct().ToList();
            // The width is clamped to 620..980; q3Width 500 with areaHeight 1000 gives max(580,
            // 460)=580, raised to 620.
            double clusterWidth = Math.Max(620d, Math.Min(980d, Math.Max(q3Width + 80d, areaHeight * 0.46)));
            List<FastPhysical653Variant> large = records
                .Where(r => r.Width >= medianWidth || r.Height >= medianHeight)
                .OrderByDescending(r => r.Area)
                .ThenByDescending(r => r.Height)
                .ToList();
            List<FastPhysical653Variant> small = records
                .Where(r => !large.Any(l => l.Piece == r.Piece))
                .OrderBy(r => r.Height)
                .ThenBy(r => r.Width)
                .ToList();
            List<FastPhysical653Variant> helper = new();
            int li = 0, si = 0;
            // Takes one large, two small, then one large per pass; once a list runs out, the other
            // is appended two at a time.
            while (li < large.Count || si < small.Count)
            {
                if (li < large.Count) helper.Add(large[li++]);
                if (si < small.Count) helper.Add(small[si++]);
                if (si < small.Count) helper.Add(small[si++]);
                if (li < large.Count) helper.Add(large[li++]);
            }
            List<FastPhysical653Variant> snake = new();
            List<FastPhysical653Variant> widthOrdered = records.OrderByDescending(r => r.Width).ToList();
            for (int i = 0; i < widthOrdered.Count; i += 10)
            {
                var chunk = widthOrdered.Skip(i).Take(10).ToList();
                // Chunks alternate direction: the first is tallest-first, the next shortest-first.
                snake.AddRange(((i / 10) % 2 == 0) ? chunk.OrderByDescending(r => r.Height) : chunk.OrderBy(r => r.Height));
            }
            List<PairCluster655Plan> defs = new()
            {
                new PairCluster655Plan{Name="cluster-area-720",TargetBlockWidth=clusterWidth,WindowSize=30,Order=DistinctOrder(records.OrderByDescending(r=>r.Area).ThenByDescending(r=>r.Height))},
                new PairCluster655Plan{Name="cluster-fill-820",TargetBlockWidth=Math.Max(clusterWidth,820),WindowSize=34,Order=DistinctOrder(helper)},
                new PairCluster655Plan{Name="cluster-wide-900",TargetBlockWidth=Math.Max(clusterWidth,900),WindowSize=32,Order=DistinctOrder(records.OrderByDescending(r=>r.Width).ThenByDescending(r=>r.Area))},
                new PairCluster655Plan{Name="cluster-snake-780",TargetBlockWidth=Math.Max(700,clusterWidth),WindowSize=30,Order=DistinctOrder(snake)},
                new PairCluster655Plan{Name="cluster-tall-small-760",TargetBlockWidth=Math.Max(680,clusterWidth),WindowSize=36,Order=DistinctOrder(records.OrderByDescending(r=>r.Height).ThenBy(r=>r.Width))},
                new PairCluster655Plan{Name="cluster-small-fill-700",TargetBlockWidth=Math.Max(650,Math.Min(clusterWidth,760)),WindowSize=40,Order=DistinctOrder(records.OrderBy(r=>r.Height).ThenByDescending(r=>r.Area))}
            };
            // Orders are compared by distinct piece count, not record count.
            int expected = records.Select(r => r.Piece).Distinct().Count();
            return defs.Where(p => p.Order.Count == expected).GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }
    }
}
