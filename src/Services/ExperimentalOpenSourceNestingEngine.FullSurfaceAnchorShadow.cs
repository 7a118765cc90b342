/*
 * Estimates, without placing anything, how tightly a set of pieces could fill a roll of fixed
 * height, and returns the result as a one-line text summary. The summary builder picks one
 * bounding box per piece, sorts the pieces into large blocks followed by residual blocks, and
 * derives several candidate lengths from an area lower bound. For each candidate,
 * EvaluateSurfaceShadowColumns stacks the boxes into vertical panels of fixed width. The candidate
 * that places the most pieces, then has the shortest length, becomes the reported result.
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
/// <summary>
/// Counts how many adjacent panels a box must cover. With a column width of 600, a width of 600.2
/// is still 1 panel because of the 0.25 tolerance, 1000 is 2, and 1500 is ceil(2.5) = 3. A null
/// record or a column width of 1 or less counts as 1.
/// </summary>
private static int RequiredSpanForShadow(
    SurfaceBlockShadowRecord record,
    double columnWidth)
{
    if (record == null || columnWidth <= 1.0)
        return 1;

    double width = Math.Max(1.0, record.Width);

    if (width <= columnWidth + 0.250001)
        return 1;

    if (width <= columnWidth * 2.0 + 0.250001)
        return 2;

    return (int)Math.Ceiling(width / Math.Max(1.0, columnWidth));
}

// Classe del bounding box per scegliere la variante: prima quelle in piedi (piu' alte che larghe),
// poi quasi quadrate, infine quelle coricate.
private static int OpenSourceMip28BBoxClass(Rect bounds)
{
    // The 1e-9 floor keeps a zero height from dividing by zero. A box 300 wide and 400 tall has a
    // ratio of 0.75, so it is class 0.
    double ratio = bounds.Width / Math.Max(1e-9, bounds.Height);
    return ratio <= 0.9 ? 0 : ratio <= 1.1 ? 1 : 2;
}

// Riempie pannelli larghi quanto il pannello nominale fino alla lunghezza obiettivo: in ogni pannello
// il primo pezzo va sul bordo basso (B), il secondo sul bordo alto (T), gli altri all'interno (I).
private static (int Placed, double Length, double Density, int PanelCount, int TCount, int BCount, int ICount, int Span2Count, string Trace, string MissingAnchors) EvaluateSurfaceShadowColumns(
    List<SurfaceBlockShadowRecord> records,
    List<SurfaceBlockShadowRecord> order,
    double mattressHeight,
    double safeGap,
    double target,
    double panelWidth = 0.0)
{
    // With the default width, a mattress height of 1400 gives 616 mm, clamped to the range
    // 520–700.
    if (panelWidth <= 1.0) panelWidth = Math.Max(520.0, Math.Min(700.0, mattressHeight * 0.44));
    // This caps how many panels may be opened. A target of 5000 with 616 mm panels gives ceil(8.1)
    // = 9.
    int panelLimit = Math.Max(1, (int)Math.Ceiling(target / panelWidth));
    var used = new List<double>();
    var counts = new List<int>();
    var placedPieces = new HashSet<IsoPiece>();
    int placed = 0, tCount = 0, bCount = 0, iCount = 0, span2 = 0;
    double placedArea = 0.0;
    // Uses first fit in the given order. Each record takes the leftmost run of span panels whose
    // highest stack still leaves room for its height. A record that fits nowhere is skipped and
    // later reported as missing.
    foreach (SurfaceBlockShadowRecord record in order)
    {
        int span = RequiredSpanForShadow(record, panelWidth);
        int start = -1;
        for (int i = 0; i + span <= panelLimit && start < 0; i++)
        {
            double top = 0.0;
            for (int k = i; k < i + span; k++) top = Math.Max(top, k < used.Count ? used[k] : 0.0);
            if (top + record.Height <= mattressHeight + 0.250001) start = i;
        }
        if (start < 0) continue;
        // Panels are created lazily, so used.Count counts only panels actually reached, not
        // panelLimit.
        while (used.Count < start + span) { used.Add(0.0); counts.Add(0); }
        double level = 0.0;
        for (int k = start; k < start + span; k++) level = Math.Max(level, used[k]);
        // The anchor class depends only on how many pieces the first panel of the run already
        // holds.
        int already = counts[start];
        if (already == 0) bCount++;
        else if (already == 1) tCount++;
        else iCount++;
        if (span >= 2) span2++;
        // Every panel in the run is raised to the same top, the tallest one plus this height plus
        // the gap. The space below in the shorter panels is left unused. The gap is added after
        // each piece, but the fit check does not require a trailing gap.
        for (int k = start; k < start + span; k++) { used[k] = level + record.Height + safeGap; counts[k]++; }
        placed++;
        placedPieces.Add(record.Piece);
        placedArea += Math.Max(1.0, record.Area);
    }
    // The length is measured in whole panels. Density compares placed area with that full
    // rectangle.
    double length = used.Count * panelWidth;
    double density = length > 0.0 ? placedArea / (length * Math.Max(1.0, mattressHeight)) : 0.0;
    // The trace lists at most the first 8 panels, and each fill percentage is capped at 100.
    string trace = used.Count == 0 ? "-" : string.Join(">", used.Take(8).Select((u, i) => $"P{i + 1}:n={counts[i]},fillY={Math.Min(100.0, u / Math.Max(1.0, mattressHeight) * 100.0):0.#}%"));
    var missing = records.Where(r => !placedPieces.Contains(r.Piece)).Select(r => r.Piece.Name ?? "?").ToList();
    string missingText = missing.Count == 0 ? "-" : string.Join(",", missing.Take(8)) + (missing.Count > 8 ? "+" + (missing.Count - 8) : string.Empty);
    return (placed, length, density, used.Count, tCount, bCount, iCount, span2, trace, missingText);
}

private static string BuildFullSurfaceAnchorShadow612Summary(
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<PreparedPolygon> variants,
            double mattressHeight,
            double gapMm)
{
    // Without pieces, variants or a usable height, the method returns a short message, and no
    // evaluation runs.
    if (pieces == null || pieces.Count == 0 ||
        variants == null || variants.Count == 0 ||
        mattressHeight <= 1.0)
    {
        return
            "PATCH 612 FULL SURFACE ANCHOR SHADOW BUILDER: " +
            "attempted=no, motivo=dati geometrici insufficienti.";
    }

    double safeGap = Math.Max(0, gapMm);

    Dictionary<IsoPiece, List<PreparedPolygon>> byPiece =
        variants
            .Where(v => v != null && v.IsValid && v.Piece != null)
            .GroupBy(v => v.Piece)
            .ToDictionary(
                g => g.Key,
                g => g.ToList());

    List<SurfaceBlockShadowRecord> records =
        new List<SurfaceBlockShadowRecord>();

    int missingVariants = 0;

    foreach (IsoPiece item in pieces)
    {
        if (item == null ||
            !byPiece.TryGetValue(item, out List<PreparedPolygon> pv) ||
            pv.Count == 0)
        {
            missingVariants++;
            continue;
        }

        // Picks one variant per piece. KernelBounds is used unless it is empty or degenerate, in
        // which case Bounds is used. The ordering prefers upright boxes, then larger exact area,
        // then a smaller normalized rotation, then a narrower box.
        var geometric = pv
            .Select(v => new
            {
                Variant = v,
                Bounds = v.KernelBounds.IsEmpty || v.KernelBounds.Width <= 0 || v.KernelBounds.Height <= 0
                    ? v.Bounds
                    : v.KernelBounds,
                ExactArea = Math.Abs(v.SignedArea)
            })
            .Where(x => !x.Bounds.IsEmpty &&
                        x.Bounds.Width > 0 &&
                        x.Bounds.Height > 0)
            .OrderBy(x => OpenSourceMip28BBoxClass(x.Bounds))
            .ThenByDescending(x => x.ExactArea)
            .ThenBy(x => Math.Abs(NormalizeAngleForShadow(x.Variant.RotationDeg)))
            .ThenBy(x => x.Bounds.Width)
            .FirstOrDefault();

        if (geometric == null)
        {
            missingVariants++;
            continue;
        }

        Rect b = geometric.Bounds;

        // When the exact area is 0.001 or less, the method estimates it as 55% of the box.
        double area =
            geometric.ExactArea > 0.001
                ? geometric.ExactArea
                : Math.Max(1.0, b.Width * b.Height * 0.55);

        records.Add(new SurfaceBlockShadowRecord
        {
            Piece = item,
            Bounds = b,
            RotationDeg = geometric.Variant.RotationDeg,
            Area = area,
            Width = Math.Max(1.0, b.Width),
            Height = Math.Max(1.0, b.Height)
        });
    }

    if (records.Count == 0)
    {
        return
            "PATCH 612 FULL SURFACE ANCHOR SHADOW BUILDER" +
            $": attempted=no, motivo=nessun record valido, variants-missing={missingVariants}.";
    }

    double materialArea = records.Sum(r => Math.Max(1.0, r.Area));
    // This is the length the material would need if it packed with no waste. For example,
    // 10,000,000 mm² at a height of 1400 gives about 7142.9 mm.
    double areaLowerBound = materialArea / Math.Max(1.0, mattressHeight);

    double medianArea = Median(records.Select(r => r.Area).ToList());
    double medianHeight = Median(records.Select(r => r.Height).ToList());
    double medianWidth = Median(records.Select(r => r.Width).ToList());

    double panelWidth =
        Math.Max(520.0, Math.Min(700.0, mattressHeight * 0.44));

    List<double> columnTargets = new List<double>();

    // Each target is at least 8 panels long and at most max(4.25 × bound, 24 panels). With a bound
    // of 7142.9 and 616 mm panels, factor 2.20 gives 15714 and factor 2.40 gives 17143, and both
    // are kept. With a bound of 1000, every factor falls below 4928, so all collapse to one
    // target.
    foreach (double factor in new[] { 2.20, 2.40, 2.65, 2.90, 3.20, 3.55 })
    {
        double target = Math.Max(
            panelWidth * 8.0,
            areaLowerBound * factor);

        target = Math.Min(
            target,
            Math.Max(
                areaLowerBound * 4.25,
                panelWidth * 24.0));

        // A target is dropped when it lies within max(120, 5.5% of itself) of one already kept.
        if (!columnTargets.Any(x =>
                Math.Abs(x - target) <= Math.Max(120.0, target * 0.055)))
        {
            columnTargets.Add(target);
        }
    }

    // Large blocks are those at least about median height that also reach about median area or
    // median width. They are placed first, largest side first. The remaining blocks follow,
    // tallest first.
    var richBlocks = records
        .Where(r => r.Height >= medianHeight * 0.98 &&
                    (r.Area >= medianArea * 0.98 ||
                     r.Width >= medianWidth))
        .OrderByDescending(r => Math.Max(r.Width, r.Height))
        .ThenByDescending(r => r.Area)
        .ThenBy(r => r.Piece.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();

    var residualBlocks = records
        .Except(richBlocks)
        .OrderByDescending(r => r.Height)
        .ThenByDescending(r => r.Area)
        .ThenBy(r => r.Piece.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();

    List<SurfaceBlockShadowRecord> order =
        richBlocks.Concat(residualBlocks).ToList();

    int reservedSmallCount = residualBlocks.Count;

    // largeCount uses the same test as richBlocks. reservedSmallCount is the size of the
    // complement.
    int largeCount = records.Count(r =>
        r.Height >= medianHeight * 0.98 &&
        (r.Area >= medianArea * 0.98 ||
         r.Width >= medianWidth));

    int wideCount = records.Count(r =>
        r.Width >= panelWidth * 1.05);

    int bestPlaced = -1;
    double bestLength = double.PositiveInfinity;
    double bestDensity = 0;
    int bestPanelCount = 0;
    int bestTCount = 0;
    int bestBCount = 0;
    int bestICount = 0;
    int bestSpan2 = 0;
    string bestTrace = "-";

    string fewShadowMissing = "-";
    string candidateLines = "-";

    foreach (double target in columnTargets)
    {
        var eval = EvaluateSurfaceShadowColumns(
            records,
            order,
            mattressHeight,
            safeGap,
            target);

        bool complete = eval.Placed == records.Count;

        string line =
            $"T{target:0.#}:{eval.Placed}/{records.Count}," +
            $"L={eval.Length:0.#}," +
            $"dens={eval.Density * 100.0:0.#}%," +
            $"panels={eval.PanelCount}," +
            $"anchors={eval.BCount}/{eval.TCount}/{eval.ICount}";

        candidateLines =
            candidateLines == "-"
                ? line
                : candidateLines + " | " + line;

        bool better = false;

        // The first target always wins because bestPlaced starts at -1. After that, more placed
        // pieces always win. At an equal count, a complete layout needs any shorter length. An
        // incomplete one must be under 92% of the best length: against 6000, a length of 5600
        // loses because it is not under 5520.
        if (eval.Placed > bestPlaced)
        {
            better = true;
        }
        else if (eval.Placed == bestPlaced &&
                 complete &&
                 eval.Length < bestLength)
        {
            better = true;
        }
        else if (eval.Placed == bestPlaced &&
                 !complete &&
                 eval.Length < bestLength * 0.92)
        {
            better = true;
        }

        if (better)
        {
            bestPlaced = eval.Placed;
            bestLength = eval.Length;
            bestDensity = eval.Density;
            bestPanelCount = eval.PanelCount;
            bestTCount = eval.TCount;
            bestBCount = eval.BCount;
            bestICount = eval.ICount;
            bestSpan2 = eval.Span2Count;
            bestTrace = eval.Trace;
            fewShadowMissing = eval.MissingAnchors;
        }
    }

    bool complete612 = bestPlaced == records.Count;

    // Chooses the next-step label. The first label needs a complete plan shorter than 13000 mm.
    // The second needs at most 6 unplaced pieces. Anything else gets the third.
    string nextPatch =
        complete612 &&
        bestLength < 13000.0
            ? "PATCH613-hard-replay-shadow-on-full-surface"
            : bestPlaced >= Math.Max(1, records.Count - 6)
                ? "PATCH613-repair-or-relax-surface-shadow"
                : "no-hard-replay-yet-full-surface-not-ready";

    // Only the text is returned. The chosen layout is not kept or applied anywhere in this method.
    return
        "PATCH 612 FULL SURFACE ANCHOR SHADOW BUILDER" +
        ": attempted=si" +
        ", mode=diagnostic-full-surface-anchor" +
        ", applied=no" +
        ", promotion=disabled-diagnostic" +
        $", planned={bestPlaced}/{records.Count}" +
        $", requested={pieces.Count}" +
        $", variants-missing={missingVariants}" +
        $", complete={(complete612 ? "si" : "no")}" +
        $", area-lb={areaLowerBound:0.###} mm" +
        $", panels={bestPanelCount}" +
        $", est-L={bestLength:0.###} mm" +
        $", density={bestDensity * 100.0:0.#}%" +
        $", anchors=B/T/I={bestBCount}/{bestTCount}/{bestICount}" +
        $", span2={bestSpan2}" +
        $", reserved-small={reservedSmallCount}" +
        $", large={largeCount}" +
        $", wide={wideCount}" +
        ", hard-replay=not-executed" +
        $", next={nextPatch}" +
        $", candidates={candidateLines}" +
        $", missing={fewShadowMissing}" +
        $", trace={bestTrace}.";
}
    }
}
