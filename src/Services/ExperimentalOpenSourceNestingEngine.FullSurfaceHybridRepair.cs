/*
 * Builds a diagnostic text report that estimates how the pieces could fill a mattress. It picks
 * one prepared variant per piece and splits the resulting records into large, medium and small
 * bands. The bands are interleaved into several candidate orders, and each order is tried against
 * a few target lengths through EvaluateSurfaceShadowColumns. The best result is printed with the
 * flag applied=no. A separate helper collects zero-rotation reference records, with each piece's
 * variant bounds shifted by the piece offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// Bad input gives a report with attempted=no instead of an exception. Otherwise the report
    /// describes the best candidate found across every order and target pair.
    /// </summary>
    private static string BuildFullSurfaceHybridRepair614Summary(
        IReadOnlyList<IsoPiece> pieces,
        IReadOnlyList<PreparedPolygon> variants,
        double mattressHeight,
        double gapMm)
    {
        if (pieces == null || pieces.Count == 0 || variants == null || variants.Count == 0 || mattressHeight <= 1)
            return "PATCH 614 HYBRID SURFACE REPAIR SHADOW: attempted=no, motivo=dati geometrici insufficienti.";

        // A negative gap is treated as zero so it cannot shrink the spacing passed to the
        // evaluator.
        double safeGap = Math.Max(0, gapMm);
        // Variants are grouped by piece reference, so a piece with no valid variant is absent from
        // the map and is counted as missing below.
        var variantMap = variants
            .Where(v => v != null && v.IsValid && v.Piece != null)
            .GroupBy(v => v.Piece)
            .ToDictionary(g => g.Key, g => g.ToList());

        var records = new List<SurfaceBlockShadowRecord>();
        int missingVariants = 0;

        foreach (IsoPiece piece in pieces)
        {
            if (piece == null || !variantMap.TryGetValue(piece, out var vs) || vs.Count == 0)
            {
                missingVariants++;
                continue;
            }

            // The variant closest to zero rotation wins, with 0 and 360 tying and 190 ranking as
            // 170. Ties go to the larger area, then the narrower box. KernelBounds is used unless
            // it is empty or degenerate, in which case Bounds is used instead.
            var best = vs
                .Select(v => new
                {
                    Variant = v,
                    Bounds = v.KernelBounds.IsEmpty || v.KernelBounds.Width <= 0 || v.KernelBounds.Height <= 0
                        ? v.Bounds
                        : v.KernelBounds,
                    Area = Math.Abs(v.SignedArea)
                })
                .Where(x => !x.Bounds.IsEmpty && x.Bounds.Width > 0 && x.Bounds.Height > 0)
                .OrderBy(x => Math.Abs(NormalizeAngleForShadow(x.Variant.RotationDeg)))
                .ThenByDescending(x => x.Area)
                .ThenBy(x => x.Bounds.Width)
                .FirstOrDefault();

            if (best == null)
            {
                missingVariants++;
                continue;
            }

            Rect bounds = best.Bounds;
            // A near-zero polygon area falls back to 55% of the box, with a minimum of 1. For
            // example, a 100 x 40 box gives 2200.
            double area = best.Area > 0.001 ? best.Area : Math.Max(1, bounds.Width * bounds.Height * 0.55);

            // Width and height are clamped to at least 1, so the later medians and ratios never
            // see zero.
            records.Add(new SurfaceBlockShadowRecord
            {
                Piece = piece,
                Bounds = bounds,
                RotationDeg = best.Variant.RotationDeg,
                Area = area,
                Width = Math.Max(1, bounds.Width),
                Height = Math.Max(1, bounds.Height)
            });
        }

        if (records.Count == 0)
            return $"PATCH 614 HYBRID SURFACE REPAIR SHADOW: attempted=no, motivo=nessun record valido, variants-missing={missingVariants}.";

        // This is the length needed if all the area packed with no waste. For example, a total
        // area of 2,000,000 at height 1500 gives about 1333.3.
        double areaNoPack = records.Sum(r => Math.Max(1, r.Area)) / Math.Max(1, mattressHeight);
        double medianArea = Median(records.Select(r => r.Area).ToList());
        double medianHeight = Median(records.Select(r => r.Height).ToList());
        double medianWidth = Median(records.Select(r => r.Width).ToList());

        // This is 44% of the mattress height, clamped to the range 500 to 690. Height 1500 gives
        // 660, and height 1000 gives 500 because 440 is raised to the minimum.
        double nominalPanelWidth = Math.Max(500, Math.Min(690, mattressHeight * 0.44));

        // A record is large if its longest side is at least 90% of the panel width or its area is
        // at least 115% of the median. Sorting by name last keeps equal records in a fixed order.
        var large = records
            .Where(r => Math.Max(r.Width, r.Height) >= nominalPanelWidth * 0.90 || r.Area >= medianArea * 1.15)
            .OrderByDescending(r => Math.Max(r.Width, r.Height))
            .ThenByDescending(r => r.Area)
            .ThenBy(r => r.Piece.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // From the records that are not large, a record is small only if it passes both the area
        // test and the height test. A record that fails either test falls into medium.
        var small = records
            .Except(large)
            .Where(r => r.Area <= medianArea * 0.82 && r.Height <= nominalPanelWidth * 0.72)
            .OrderByDescending(r => r.Height)
            .ThenByDescending(r => r.Area)
            .ThenBy(r => r.Piece.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var medium = records
            .Except(large)
            .Except(small)
            .OrderByDescending(r => r.Area)
            .ThenByDescending(r => r.Height)
            .ThenBy(r => r.Piece.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // LMS-221 repeats 2 large, 2 medium, 1 small. LMS-212 repeats 2 large, 1 medium, 2 small.
        // The two MIX orders split one sorted list into thirds and interleave them.
        var orders = new List<(string Name, List<SurfaceBlockShadowRecord> Order)>
        {
            ("LMS-221", BuildTargetWidths(large, medium, small, 2, 2, 1)),
            ("LMS-212", BuildTargetWidths(large, medium, small, 2, 1, 2)),
            ("AREA-MIX", BuildTargetWidths(records.OrderByDescending(r => r.Area).ThenByDescending(r => r.Height).ToList())),
            ("WIDE-MIX", BuildTargetWidths(records.OrderByDescending(r => r.Width).ThenByDescending(r => r.Height).ToList()))
        };

        var targets = new List<double>();
        // With panel width 660 and areaNoPack 1333.3, factor 3.45 gives max(7920, 4600) = 7920.
        // The cap is max(7066, 21120), so it does not apply. Every factor here gives 7920, so only
        // one target survives the check below.
        foreach (double factor in new[] { 3.45, 3.85, 4.25, 4.70, 5.10 })
        {
            double target = Math.Max(nominalPanelWidth * 12.0, areaNoPack * factor);
            target = Math.Min(target, Math.Max(areaNoPack * 5.30, nominalPanelWidth * 32.0));

            // Targets within 35% of a panel width of an earlier target are dropped as duplicates.
            if (!targets.Any(x => Math.Abs(x - target) <= nominalPanelWidth * 0.35))
                targets.Add(target);
        }

        int tested = 0;
        // Starting at -1 makes the first evaluated candidate become the best.
        int plannedCount = -1;
        double bestMetric = double.PositiveInfinity;
        int bestSurfaceCount = 0;
        int bestRepairCount = 0;
        int bestPanels = 0;
        string bestOrder = "-";
        string bestMissing = "-";
        string bestTrace = "-";
        string candidates = "-";

        foreach (var spec in orders)
        {
            foreach (double target in targets)
            {
                var result = PackTargetWidthForShadow(spec.Name, spec.Order, target, nominalPanelWidth, safeGap);
                tested++;

                int planned = result.surfaceCount + result.repairCount;
                string candidate =
                    $"{spec.Name}@T{target:0.#}:{planned}/{records.Count}," +
                    $"surface={result.surfaceCount},repair={result.repairCount},L={result.metric:0.#}";

                // The length test runs before appending, so the list stops growing once it reaches
                // 900 characters but may end up slightly longer.
                if (candidates == "-")
                    candidates = candidate;
                else if (candidates.Length < 900)
                    candidates += " | " + candidate;

                bool better = false;

                // More planned pieces always wins. At equal counts, the smaller metric wins. An
                // exact tie keeps the earlier order and target.
                if (planned > plannedCount)
                    better = true;
                else if (planned == plannedCount && result.metric < bestMetric)
                    better = true;

                if (better)
                {
                    plannedCount = planned;
                    bestMetric = result.metric;
                    bestSurfaceCount = result.surfaceCount;
                    bestRepairCount = result.repairCount;
                    bestPanels = result.panelCount;
                    bestOrder = result.order;
                    bestMissing = result.missing;
                    bestTrace = result.trace;
                }
            }
        }

        bool complete = plannedCount == records.Count;
        // Delta is measured against the fixed baseline that is also printed as baseline610. A
        // negative value means the best plan is shorter.
        double delta = bestMetric - 14611.3;

        // Superficie = pezzi appoggiati ai bordi alto/basso dei pannelli, riparazione = pezzi interni.
        (int surfaceCount, int repairCount, double metric, int panelCount, string order, string missing, string trace) PackTargetWidthForShadow(
            string name, List<SurfaceBlockShadowRecord> order, double target, double panelWidth, double gap)
        {
            var eval = EvaluateSurfaceShadowColumns(records, order, mattressHeight, gap, target, panelWidth);
            return (eval.BCount + eval.TCount, eval.ICount, eval.Length, eval.PanelCount, name, eval.MissingAnchors, eval.Trace);
        }
        // Replay is suggested only for a complete plan whose metric is at least 1 below the
        // baseline.
        string next =
            complete && bestMetric < 14610.3
                ? "PATCH615-hard-replay-shadow-guarded"
                : complete
                    ? "close-hybrid-surface-repair-too-long"
                    : "close-hybrid-surface-repair-incomplete";

        return "PATCH 614 HYBRID SURFACE REPAIR SHADOW" +
               $": attempted=si, mode=diagnostic-hybrid-repair, applied=no, promotion=disabled-diagnostic, " +
               $"baseline610={14611.3:0.###}, order={bestOrder}, planned={plannedCount}/{records.Count}, " +
               $"complete={(complete ? "si" : "no")}, surface={bestSurfaceCount}, repair={bestRepairCount}, panels={bestPanels}, " +
               $"L={bestMetric:0.###}, delta={delta:+0.###;-0.###;0}, tests={tested}, variants-missing={missingVariants}, " +
               $"hard-replay=not-executed, next={next}, candidates={candidates}, missing={bestMissing}, trace={bestTrace}.";
    }

    // Mescola le tre fasce in gruppi: nLarge grandi, nMedium medi, nSmall piccoli, finche' restano pezzi.
    private static List<SurfaceBlockShadowRecord> BuildTargetWidths(
        List<SurfaceBlockShadowRecord> large,
        List<SurfaceBlockShadowRecord> medium,
        List<SurfaceBlockShadowRecord> small,
        int nLarge,
        int nMedium,
        int nSmall)
    {
        // Each round takes up to the requested count from each band until every band is used up.
        // For example, L1 L2 L3, M1 and S1 S2 with counts 2, 2, 1 give L1 L2 M1 S1 L3 S2.
        var result = new List<SurfaceBlockShadowRecord>();
        int l = 0, m = 0, s = 0;
        while (l < large.Count || m < medium.Count || s < small.Count)
        {
            for (int k = 0; k < nLarge && l < large.Count; k++) result.Add(large[l++]);
            for (int k = 0; k < nMedium && m < medium.Count; k++) result.Add(medium[m++]);
            for (int k = 0; k < nSmall && s < small.Count; k++) result.Add(small[s++]);
        }
        return result;
    }

    // Un ordine unico viene diviso in terzi (testa, centro, coda) e mescolato uno a uno.
    private static List<SurfaceBlockShadowRecord> BuildTargetWidths(List<SurfaceBlockShadowRecord> order)
    {
        // The third is rounded up, so 7 records split into 3, 3 and 1 before the 1:1:1 interleave.
        int third = (order.Count + 2) / 3;
        return BuildTargetWidths(order.Take(third).ToList(), order.Skip(third).Take(third).ToList(), order.Skip(third * 2).ToList(), 1, 1, 1);
    }

    private static double NormalizeAngleForShadow(double angle)
    {
        // The angle is reduced to its distance from zero in the range 0 to 180. For example, -30
        // becomes 330 and then 30.
        double a = angle % 360d;
        if (a < 0) a += 360d;
        if (a > 180d) a = 360d - a;
        return a;
    }

    private static List<CreaReferencePieceRecord> BuildCurrentLayoutZeroRotationReferenceRecords(
        IReadOnlyList<IsoPiece> pieces,
        IReadOnlyList<PreparedPolygon> variants)
    {
        var result = new List<CreaReferencePieceRecord>();
        if (pieces == null || variants == null) return result;

        // Only variants whose normalized rotation is zero within 1e-6 are kept, and the first such
        // variant per piece is used.
        var map = variants
            .Where(v => v != null && v.IsValid && v.Piece != null && Math.Abs(NormalizeRotation(v.RotationDeg)) < 0.000001)
            .GroupBy(v => v.Piece)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (IsoPiece piece in pieces.Where(p => p != null))
        {
            if (!map.TryGetValue(piece, out PreparedPolygon? variant)) continue;

            // Bounds are taken from KernelBounds first, then CollisionBounds, then Bounds.
            Rect local = variant.KernelBounds.IsEmpty
                ? (variant.CollisionBounds.IsEmpty ? variant.Bounds : variant.CollisionBounds)
                : variant.KernelBounds;
            if (local.IsEmpty) continue;

            // Local bounds are moved into layout coordinates by the piece offsets.
            var bounds = new Rect(
                local.Left + piece.OffsetX,
                local.Top + piece.OffsetY,
                Math.Max(0, local.Width),
                Math.Max(0, local.Height));
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) continue;

            // Width is the shorter side, with a minimum of 1, and height is the longer side, so
            // SlenderRatio is at least 1. For example, a 200 x 50 box gives a ratio of 4.
            double width = Math.Max(1, Math.Min(bounds.Width, bounds.Height));
            double height = Math.Max(bounds.Width, bounds.Height);

            // Area here is that of the bounding rectangle, not of the polygon.
            result.Add(new CreaReferencePieceRecord
            {
                Piece = piece,
                Bounds = bounds,
                Area = bounds.Width * bounds.Height,
                SlenderRatio = height / width
            });
        }

        return result;
    }
}
