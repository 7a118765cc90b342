/*
 * Draws red overlay marks on CutCanvas where two pieces overlap, for the pairs held in
 * _collisionVisualAuthorityPairs859. Two loop routines (DrawCollisionReliableRedOverlay876 and
 * DrawCollisionReliableRedOverlay875) walk a copy of that pair list. For each pair they turn the
 * pair's reason string into a mode, test whether one piece sits inside the other, and then try
 * drawing strategies in a fixed order, moving on when one draws nothing. The strategies are the
 * inner piece's silhouette, a scanline mask sampled over both pieces' material blocks, and
 * rectangle bands cut from the intersection of the two bounding boxes. Every drawing helper
 * returns a count, and each loop subtracts it from one shared budget that limits total drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using PriveVia.Models;

namespace PriveVia;

public partial class MainWindow : Window
{

/// <summary>
/// Builds an even-odd PathGeometry from the piece's reconstructed closed blocks, so a block nested
/// inside another becomes a hole. Points closer than max(0.001, tol*0.02) are merged; for example,
/// tol 0.5 gives 0.01. Blocks left with fewer than 3 points, or with an absolute area under 3.0,
/// are skipped.
/// </summary>
private Geometry BuildCollisionReconstructedWorldGeometry885(IsoPiece? piece, double tol)
{
    // Fewer than three contour points cannot enclose an area, so the shared empty geometry is
    // returned.
    if (piece?.Contour == null || piece.Contour.Count < 3)
        return Geometry.Empty;

    PathGeometry pg = new PathGeometry
    {
        FillRule = FillRule.EvenOdd
    };
    var blocks = GetCollisionReconstructedClosedBlocks887(piece, tol);
    foreach (var blockRaw in blocks)
    {
        var block = RemoveNearDuplicatePoints(blockRaw, Math.Max(0.001, tol * 0.02));
        // The area is taken as an absolute value because its sign depends on winding direction,
        // and both clockwise and counter-clockwise blocks must pass.
        if (block.Count < 3 || Math.Abs(GetContourBlockArea(block)) < 3.0)
            continue;

        // IsClosed joins the last point back to block[0], so the loop below adds segments only
        // from index 1 onward.
        PathFigure fig = new PathFigure
        {
            StartPoint = block[0],
            IsClosed = true,
            IsFilled = true
        };
        for (int i = 1; i < block.Count; i++)
            fig.Segments.Add(new LineSegment(block[i], true));
        pg.Figures.Add(fig);
    }

    // Returns the Geometry.Empty singleton rather than an empty PathGeometry, because callers test
    // emptiness with ReferenceEquals.
    return pg.Figures.Count > 0 ? pg : Geometry.Empty;
}

/// <summary>
/// Intersects two screen-space outlines and adds the intersection as one red Path. It returns 1
/// when drawn and 0 when an input is missing, the intersection is smaller than 0.45 on either side,
/// or Geometry.Combine throws.
/// </summary>
private int DrawCollisionSolidPairOverlap881(IsoPiece? a, IsoPiece? b)
{
    if (a == null || b == null)
        return 0;

    // En largas se usa la huella/contorno de cada pieza directamente y se intersecan.
    bool preferDirectOutline = ShouldUseCollisionPairHullRed882(a, b);
    // Each piece's geometry comes from a chain of fallbacks: hull or silhouette first, then
    // silhouette, then the piece's closed geometry. When preferDirectOutline is false, the first
    // fallback repeats the silhouette call.
    Geometry ga = preferDirectOutline
        ? BuildCollisionFallbackScreenHullGeometry863(a)
        : BuildCollisionOuterSilhouetteScreenGeometry866(a);
    if (ReferenceEquals(ga, Geometry.Empty) || ga.Bounds.IsEmpty)
        ga = BuildCollisionOuterSilhouetteScreenGeometry866(a);
    if (ReferenceEquals(ga, Geometry.Empty) || ga.Bounds.IsEmpty)
        ga = BuildPieceScreenClosedGeometry839(a);

    Geometry gb = preferDirectOutline
        ? BuildCollisionFallbackScreenHullGeometry863(b)
        : BuildCollisionOuterSilhouetteScreenGeometry866(b);
    if (ReferenceEquals(gb, Geometry.Empty) || gb.Bounds.IsEmpty)
        gb = BuildCollisionOuterSilhouetteScreenGeometry866(b);
    if (ReferenceEquals(gb, Geometry.Empty) || gb.Bounds.IsEmpty)
        gb = BuildPieceScreenClosedGeometry839(b);

    // Both shapes must be non-empty. Otherwise Combine could not produce a meaningful
    // intersection.
    if (ReferenceEquals(ga, Geometry.Empty) || ReferenceEquals(gb, Geometry.Empty) || ga.Bounds.IsEmpty || gb.Bounds.IsEmpty)
        return 0;

    try
    {
        Geometry inter = Geometry.Combine(ga, gb, GeometryCombineMode.Intersect, Transform.Identity);
        // Curves are flattened into line segments at 0.25 absolute tolerance before the bounds are
        // measured, so the size test applies to the polygon that is drawn.
        inter = inter.GetFlattenedPathGeometry(0.25, ToleranceType.Absolute);
        var ib = inter.Bounds;
        // Rejects slivers: an intersection 0.3 wide is dropped even if it is long.
        if (ib.IsEmpty || ib.Width < 0.45 || ib.Height < 0.45)
            return 0;

        var overlap = new System.Windows.Shapes.Path
        {
            Data = inter,
            Fill = new SolidColorBrush(Color.FromArgb(205, 255, 0, 0)),
            Stroke = new SolidColorBrush(Color.FromArgb(250, 255, 35, 35)),
            StrokeThickness = GetCollisionDebugScreenThickness(1.0),
            Opacity = 0.96,
            IsHitTestVisible = false
        };
        // IsHitTestVisible is false, so the overlay does not take mouse input from the canvas
        // beneath.
        CutCanvas.Children.Add(overlap);
        return 1;
    }
    catch
    {
        return 0;
    }
}

/// <summary>
/// The hull outline is chosen only when both pieces are long and thin. One elongated piece is not
/// enough.
/// </summary>
private bool ShouldUseCollisionPairHullRed882(IsoPiece? a, IsoPiece? b)
{
    return IsCollisionLongThinPiece882(a) && IsCollisionLongThinPiece882(b);
}

/// <summary>
/// A piece counts as long and thin when its world bounding box has a side ratio of at least 2.15.
/// For example, 30x10 gives 3.0 and passes, while 20x10 gives 2.0 and fails. Boxes under 1.0 on
/// either side always fail.
/// </summary>
private bool IsCollisionLongThinPiece882(IsoPiece? piece)
{
    var bounds = ComputePieceBoundsWorld(piece);
    if (bounds.IsEmpty || bounds.Width < 1.0 || bounds.Height < 1.0)
        return false;

    double longSide = Math.Max(bounds.Width, bounds.Height);
    double shortSide = Math.Max(0.001, Math.Min(bounds.Width, bounds.Height));
    return longSide / shortSide >= 2.15;
}


/// <summary>
/// Fills the whole balanced overlap rectangle. With _scale 2 the minimum side is max(0.08, 0.7/2) =
/// 0.35; with _scale 10 it falls to the 0.08 floor.
/// </summary>
private int DrawCollisionFullPairFallback881(IsoPiece? a, IsoPiece? b, bool strong)
{
    var rr = GetCollisionBalancedPairOverlap880(a, b);
    if (rr.IsEmpty)
        return 0;

    double minSample = Math.Max(0.08, 0.7 / Math.Max(0.0001, _scale));
    if (rr.Width < minSample || rr.Height < minSample)
        return 0;

    // strong only raises fill and stroke opacity. The rectangle is the same either way.
    SolidColorBrush fill = new SolidColorBrush(Color.FromArgb(strong ? (byte)180 : (byte)160, 255, 0, 0));
    SolidColorBrush stroke = new SolidColorBrush(Color.FromArgb(strong ? (byte)250 : (byte)235, 255, 30, 30));
    return DrawCollisionRedWorldRun871(rr.Left, rr.Right, rr.Top, rr.Bottom, fill, stroke);
}

/// <summary>
/// Draws a centred band inside the balanced overlap rectangle instead of filling it. Wide or
/// long/thin overlaps get a horizontal strip, tall ones a vertical strip, and others a central
/// patch. The band never exceeds the overlap, because every side is capped at the matching overlap
/// side.
/// </summary>
private int DrawCollisionBalancedPairBand880(IsoPiece? a, IsoPiece? b, string mode, bool strong)
{
    if (a == null || b == null)
        return 0;

    // En largas/delgadas se usa una cinta alargada dentro del overlap;
    // en espesas se queda un parche central.
    var rr = GetCollisionBalancedPairOverlap880(a, b);
    if (rr.IsEmpty)
        return 0;

    double scale = Math.Max(0.0001, _scale);
    double minSample = Math.Max(0.08, 0.7 / scale);
    if (rr.Width < minSample || rr.Height < minSample)
        return 0;

    // When longOrThin is true, the first branch is taken even if the overlap is taller than it is
    // wide.
    bool longOrThin = mode == "thin-overlap" || IsCollisionPairOverlapLongOrThin874(a, b);
    double aspect = rr.Width / Math.Max(0.001, rr.Height);
    double tallAspect = rr.Height / Math.Max(0.001, rr.Width);

    // Target sizes are divided by _scale. For example, with _scale 2: wantedLong 66, wantedShort
    // 7, maxShortFat 11, maxShortThin 2.5.
    double wantedLong = Math.Max(16.0, 132.0 / scale);
    double wantedShort = Math.Max(1.25, 14.0 / scale);
    double maxShortFat = Math.Max(3.5, 22.0 / scale);
    double maxShortThin = Math.Max(0.85, 5.0 / scale);

    double cx = (rr.Left + rr.Right) * 0.5;
    double cy = (rr.Top + rr.Bottom) * 0.5;
    Rect band;

    if (longOrThin || aspect >= 2.0)
    {
        // Tracing an overlap of 100x10 at _scale 2: w = min(92, 66) = 66 and h = min(7.2, 7) = 7.
        // The floors min(100, 11) and min(10, 2.5) do not change them, so the band is 66x7 centred
        // on the overlap.
        double w = Math.Min(rr.Width * 0.92, wantedLong);
        double h = Math.Min(rr.Height * 0.72, wantedShort);
        // These Max steps set a minimum band size, but never larger than the overlap side itself.
        w = Math.Max(Math.Min(rr.Width, maxShortFat), w);
        h = Math.Max(Math.Min(rr.Height, maxShortThin), h);
        band = new Rect(cx - w * 0.5, cy - h * 0.5, w, h);
    }
    else if (tallAspect >= 2.0)
    {
        double w = Math.Min(rr.Width * 0.72, wantedShort);
        double h = Math.Min(rr.Height * 0.92, wantedLong);
        w = Math.Max(Math.Min(rr.Width, maxShortThin), w);
        h = Math.Max(Math.Min(rr.Height, maxShortFat), h);
        band = new Rect(cx - w * 0.5, cy - h * 0.5, w, h);
    }
    else
    {
        // For roughly square overlaps, a patch up to 72% of each side is used, limited to max(9,
        // 60/scale).
        double baseSide = Math.Max(9.0, 60.0 / scale);
        double w = Math.Min(rr.Width * 0.72, baseSide);
        double h = Math.Min(rr.Height * 0.72, baseSide);
        w = Math.Max(Math.Min(rr.Width, maxShortFat), w);
        h = Math.Max(Math.Min(rr.Height, maxShortFat), h);
        band = new Rect(cx - w * 0.5, cy - h * 0.5, w, h);
    }

    // The band can shrink below the sampling size for narrow overlaps. In that case nothing is
    // drawn and 0 is returned.
    if (band.IsEmpty || band.Width < minSample || band.Height < minSample)
        return 0;

    // Mode checks run in order, so "bbox-fallback" or "visual" gets 118 even when longOrThin is
    // true. strong then lifts any alpha below 136 up to 136.
    byte alpha = 148;
    if (mode == "bbox-fallback" || mode == "visual")
        alpha = 118;
    else if (mode == "thin-overlap" || longOrThin)
        alpha = 152;

    if (strong && alpha < 136)
        alpha = 136;

    SolidColorBrush fill = new SolidColorBrush(Color.FromArgb(alpha, 255, 0, 0));
    SolidColorBrush stroke = new SolidColorBrush(Color.FromArgb(strong ? (byte)242 : (byte)228, 255, 30, 30));
    return DrawCollisionRedWorldRun871(band.Left, band.Right, band.Top, band.Bottom, fill, stroke);
}

/// <summary>
/// Returns the compact pair overlap when there is one. Otherwise it returns the intersection of the
/// two world bounding boxes, which Rect.Intersect turns into Rect.Empty when the boxes do not meet.
/// </summary>
private Rect GetCollisionBalancedPairOverlap880(IsoPiece? a, IsoPiece? b)
{
    // Prioriza el overlap compacto del par A/B; si no hay, cae a la
    // interseccion de BBox.
    Rect hull = GetCollisionCompactPairOverlap878(a, b);
    if (!hull.IsEmpty)
        return hull;

    Rect ab = ComputePieceBoundsWorld(a);
    Rect bb = ComputePieceBoundsWorld(b);

    if (ab.IsEmpty || bb.IsEmpty)
        return Rect.Empty;

    hull = ab;
    hull.Intersect(bb);
    return hull;
}

/// <summary>
/// Draws red for each authority pair and stops after 240 pairs or once the budget is spent. Each
/// pair subtracts at least 1 from the budget even when it drew nothing, so a list of 500
/// non-drawing pairs with a budget of 100 stops after 100 pairs.
/// </summary>
private void DrawCollisionReliableRedOverlay876(int maxCellsTotal)
{
    // El refinamiento se dibuja sobre la mascara de material del par,
    // no sobre HULL/BBox completo.
    if (_collisionVisualAuthorityPairs859 == null || _collisionVisualAuthorityPairs859.Count == 0 || maxCellsTotal <= 0)
        return;

    int left = maxCellsTotal;
    int pairs = 0;
    // The loop walks a ToList copy, so changes to the field's collection during drawing do not
    // affect the enumeration.
    foreach (var pair in _collisionVisualAuthorityPairs859.ToList())
    {
        if (left <= 0)
            break;
        if (++pairs > 240)
            break;

        if (pair.Item1 == null || pair.Item2 == null)
            continue;
        // Pairs reported by AreSameButterflyPair, and pairs where either piece is excluded from
        // the overlay, are skipped without using any budget.
        if (AreSameButterflyPair(pair.Item1, pair.Item2))
            continue;
        if (!ShouldDrawCollisionOverlayForPiece855(pair.Item1)
            || !ShouldDrawCollisionOverlayForPiece855(pair.Item2))
            continue;

        string reason = GetCollisionVisualAuthorityPairReason873(pair.Item1, pair.Item2);
        string mode = NormalizeCollisionRedMode874(reason);
        bool hasContainment = mode == "containment"
                              || TryGetCollisionContainedPieceForRed875(pair.Item1, pair.Item2, out _);
        bool pairLongOrThin = IsCollisionPairOverlapLongOrThin874(pair.Item1, pair.Item2);

        int added = 0;
        // The per-pair cell budget is 180 for containment, 360 for long/thin or "thin-overlap",
        // and 260 otherwise, each capped by what is left overall.
        int primaryBudget = hasContainment
            ? Math.Min(180, left)
            : (pairLongOrThin || mode == "thin-overlap"
                ? Math.Min(360, left)
                : Math.Min(260, left));

        // For containment, the order is: inner piece silhouette, then scanline mask, then a strong
        // fallback band. Each later step runs only if everything before it drew nothing.
        if (hasContainment)
        {
            added += DrawCollisionReliableContainedPieceRed875(pair.Item1, pair.Item2);
            if (added == 0)
                added += DrawCollisionRefinedPairRedMask876(pair.Item1, pair.Item2, primaryBudget, mode, pairLongOrThin);
            if (added == 0)
                added += DrawCollisionRefinedFallbackRed876(pair.Item1, pair.Item2, "containment", true);
        }
        else
        {
            added += DrawCollisionRefinedPairRedMask876(pair.Item1, pair.Item2, primaryBudget, mode, pairLongOrThin);
            if (added == 0)
                added += DrawCollisionUnifiedPairOverlapFill872(pair.Item1, pair.Item2, Math.Min(120, primaryBudget));
            // Long/thin pairs also get a fallback band when the earlier steps drew fewer than 2
            // items, because a thin overlap may yield only one or two cells.
            if (added == 0 || (pairLongOrThin && added < 2))
                added += DrawCollisionRefinedFallbackRed876(pair.Item1, pair.Item2, pairLongOrThin ? "thin-overlap" : mode, pairLongOrThin || mode == "bbox-fallback");
        }

        left -= Math.Max(1, added);
    }
}

/// <summary>
/// Samples a grid over the two pieces' overlapping block bounds and draws red where a sample lies
/// inside material of both pieces. Inside samples on the same row are merged into one rectangle per
/// run. Drawing stops as soon as the count reaches maxCells.
/// </summary>
private int DrawCollisionRefinedPairRedMask876(IsoPiece? a, IsoPiece? b, int maxCells, string mode, bool longOrThin)
{
    if (a == null || b == null || maxCells <= 0)
        return 0;

    double tol = GetCollisionTolerance(0.05, 0.5);
    List<List<Point>> blocksA = GetCollisionOverlayMaterialBlocks872(a, tol);
    List<List<Point>> blocksB = GetCollisionOverlayMaterialBlocks872(b, tol);
    // If either piece has no material blocks there is nothing to intersect, so the method returns
    // 0 and the caller's fallbacks take over.
    if (blocksA.Count == 0 || blocksB.Count == 0)
        return 0;

    Rect ba = GetCollisionOverlayBlocksBounds872(blocksA);
    Rect bb = GetCollisionOverlayBlocksBounds872(blocksB);
    if (ba.IsEmpty || bb.IsEmpty)
        return 0;

    Rect overlap = ba;
    overlap.Intersect(bb);
    if (overlap.IsEmpty || overlap.Width < 0.03 || overlap.Height < 0.03)
        return 0;

    double scale = Math.Max(0.0001, _scale);
    double shortSide = Math.Max(0.03, Math.Min(overlap.Width, overlap.Height));
    double screenSample = 1.0 / scale;
    // The step is clamped to [0.28, 2.4]. For example, _scale 2 and an overlap of 20x4 (not
    // long/thin): max(0.475, 4/6) = 0.667. With "thin-overlap", the next line lowers it to
    // min(0.667, max(0.25, 0.4)) = 0.4.
    double step = Math.Max(0.28, Math.Min(2.4, Math.Max(screenSample * 0.95, shortSide / (longOrThin ? 9.0 : 6.0))));
    if (mode == "thin-overlap")
        step = Math.Min(step, Math.Max(0.25, shortSide / 10.0));

    // The padding is tol*0.18 clamped to [0.03, 0.35]. It widens the sampled area so material
    // right on the bounding edges is reached.
    double pad = Math.Max(0.03, Math.Min(0.35, tol * 0.18));
    overlap.Inflate(pad, pad);

    int estimated = EstimateCollisionSampleCells871(overlap, step);
    // The step grows by 14% until the estimated cell count fits maxCells. It stops at 12.0, after
    // which only the drawn >= maxCells checks limit the output.
    while (estimated > maxCells && step < 12.0)
    {
        step *= 1.14;
        estimated = EstimateCollisionSampleCells871(overlap, step);
    }

    // Cells are 0.96 of a step tall, leaving a thin gap between rows. Samples sit at cell centres.
    double half = step * 0.48;
    // The edge tolerance is a third of the step, clamped to [0.05, 0.55]. Samples that fall just
    // outside a block edge still count.
    double edgeTol = Math.Max(0.05, Math.Min(0.55, step * 0.34));
    SolidColorBrush fill = new SolidColorBrush(Color.FromArgb((byte)(longOrThin ? 142 : 132), 255, 0, 0));
    SolidColorBrush stroke = new SolidColorBrush(Color.FromArgb((byte)222, 255, 30, 30));

    int drawn = 0;
    int rowsChecked = 0;
    // The 0.0001 slack keeps a final row that lands on the bottom edge through rounding. The
    // 1800-row cap bounds the work even for a tiny step.
    for (double y = overlap.Top + half; y <= overlap.Bottom + 0.0001; y += step)
    {
        if (++rowsChecked > 1800)
            break;

        bool inRun = false;
        double runStart = overlap.Left;
        double runEnd = overlap.Left;

        for (double x = overlap.Left + half; x <= overlap.Right + 0.0001; x += step)
        {
            Point sample = new Point(x, y);
            bool insidePair = IsCollisionPointInsideMaterialBlocks876(blocksA, sample, edgeTol)
                              && IsCollisionPointInsideMaterialBlocks876(blocksB, sample, edgeTol);

            if (insidePair)
            {
                if (!inRun)
                {
                    inRun = true;
                    // Run ends are clamped to the overlap rectangle, so a cell never extends past
                    // the padded overlap.
                    runStart = Math.Max(overlap.Left, x - half);
                }
                runEnd = Math.Min(overlap.Right, x + half);
                continue;
            }

            if (inRun)
            {
                drawn += DrawCollisionRedWorldRun871(runStart, runEnd, y - half, y + half, fill, stroke);
                if (drawn >= maxCells)
                    return drawn;
                inRun = false;
            }
        }

        // A run still open at the end of a row is flushed here; otherwise runs touching the right
        // edge would be lost.
        if (inRun)
        {
            drawn += DrawCollisionRedWorldRun871(runStart, runEnd, y - half, y + half, fill, stroke);
            if (drawn >= maxCells)
                return drawn;
        }
    }

    return drawn;
}

/// <summary>
/// Returns true when the sample is inside, or within edgeTol of, any one block, so the blocks act
/// as a union. An inflated bounding box rejects distant blocks first, before the polygon and
/// distance tests run.
/// </summary>
private bool IsCollisionPointInsideMaterialBlocks876(List<List<Point>> blocks, Point sample, double edgeTol)
{
    if (blocks == null || blocks.Count == 0)
        return false;

    foreach (var block in blocks)
    {
        if (block == null || block.Count < 3)
            continue;
        var bb = GetContourBlockBounds(block);
        if (bb.IsEmpty)
            continue;

        var expanded = bb;
        expanded.Inflate(edgeTol, edgeTol);
        if (!expanded.Contains(sample))
            continue;

        if (IsPointInsidePolygon(sample, block))
            return true;
        if (edgeTol > 0.0001 && DistancePointToContourBlock(sample, block) <= edgeTol)
            return true;
    }

    return false;
}

/// <summary>
/// Draws one rectangle from the bounding-box intersection, trimmed so it does not cover the whole
/// overlap. Long/thin overlaps become a centred strip, other non-containment overlaps are inset by
/// 12% per side, and containment keeps the full box.
/// </summary>
private int DrawCollisionRefinedFallbackRed876(IsoPiece? a, IsoPiece? b, string mode, bool strong)
{
    var ba = ComputePieceBoundsWorld(a);
    var bb = ComputePieceBoundsWorld(b);
    if (ba.IsEmpty || bb.IsEmpty)
        return 0;

    Rect rr = ba;
    rr.Intersect(bb);
    if (rr.IsEmpty)
        return 0;

    double scale = Math.Max(0.0001, _scale);
    double minSample = Math.Max(0.08, 0.4 / scale);
    if (rr.Width < minSample || rr.Height < minSample)
        return 0;

    bool longOrThin = mode == "thin-overlap" || IsCollisionPairOverlapLongOrThin874(a, b);

    // Se recorta el BBox para que el parche no cubra todo el overlap.
    Rect bandRect = rr;
    if (longOrThin)
    {
        // Only the short side is cut to 42%, with minLong as its floor and the full side as its
        // ceiling. For example, a box of 40x5 at _scale 1 gives h = min(5, max(1.8, 2.1)) = 2.1.
        double minLong = Math.Max(0.75, 1.8 / scale);
        if (bandRect.Width >= bandRect.Height)
        {
            double h = Math.Min(bandRect.Height, Math.Max(minLong, bandRect.Height * 0.42));
            double cy = (bandRect.Top + bandRect.Bottom) * 0.5;
            bandRect = new Rect(bandRect.Left, cy - h * 0.5, bandRect.Width, h);
        }
        else
        {
            double w = Math.Min(bandRect.Width, Math.Max(minLong, bandRect.Width * 0.42));
            double cx = (bandRect.Left + bandRect.Right) * 0.5;
            bandRect = new Rect(cx - w * 0.5, bandRect.Top, w, bandRect.Height);
        }
    }
    else if (mode != "containment")
    {
        // Sides of 3.0 or less are not inset. The inset is skipped entirely if it would leave a
        // side below minSample.
        double insetX = bandRect.Width > 3.0 ? bandRect.Width * 0.12 : 0.0;
        double insetY = bandRect.Height > 3.0 ? bandRect.Height * 0.12 : 0.0;
        if (bandRect.Width - 2.0 * insetX >= minSample && bandRect.Height - 2.0 * insetY >= minSample)
            bandRect.Inflate(-insetX, -insetY);
    }

    double pad = Math.Max(0.02, Math.Min(0.22, GetCollisionTolerance(0.05, 0.5) * 0.12));
    bandRect.Inflate(pad, pad);

    // Alpha is 112 for containment, 118 for long/thin and 86 otherwise. strong lifts any of these
    // below 122 up to 122.
    byte alpha = mode == "containment" ? (byte)112 : (longOrThin ? (byte)118 : (byte)86);
    if (strong && alpha < 122)
        alpha = 122;

    SolidColorBrush fill = new SolidColorBrush(Color.FromArgb(alpha, 255, 0, 0));
    SolidColorBrush stroke = new SolidColorBrush(Color.FromArgb(strong ? (byte)235 : (byte)205, 255, 35, 35));
    return DrawCollisionRedWorldRun871(bandRect.Left, bandRect.Right, bandRect.Top, bandRect.Bottom, fill, stroke);
}

/// <summary>
/// An alternative loop to the 876 routine. It has a 220-pair cap, and containment pairs draw both
/// the silhouette and a bounding-box band. Other pairs get a unified fill and then, depending on
/// the mode, a bounding-box band. Budget accounting works the same way: at least 1 per pair.
/// </summary>
private void DrawCollisionReliableRedOverlay875(int maxRunsTotal)
{
    if (_collisionVisualAuthorityPairs859 == null || _collisionVisualAuthorityPairs859.Count == 0 || maxRunsTotal <= 0)
        return;

    int left = maxRunsTotal;
    int pairs = 0;
    foreach (var pair in _collisionVisualAuthorityPairs859.ToList())
    {
        if (left <= 0)
            break;
        if (++pairs > 220)
            break;

        if (pair.Item1 == null || pair.Item2 == null)
            continue;
        if (AreSameButterflyPair(pair.Item1, pair.Item2))
            continue;
        if (!ShouldDrawCollisionOverlayForPiece855(pair.Item1)
            || !ShouldDrawCollisionOverlayForPiece855(pair.Item2))
            continue;

        string reason = GetCollisionVisualAuthorityPairReason873(pair.Item1, pair.Item2);
        string mode = NormalizeCollisionRedMode874(reason);
        bool hasContainment = mode == "containment"
                              || TryGetCollisionContainedPieceForRed875(pair.Item1, pair.Item2, out _);

        int added = 0;
        bool longOrThin = IsCollisionPairOverlapLongOrThin874(pair.Item1, pair.Item2);

        if (hasContainment)
        {
            added += DrawCollisionReliableContainedPieceRed875(pair.Item1, pair.Item2);
            // Both results are added, so a containment pair always tries the band as well as the
            // silhouette.
            added += DrawCollisionReliableBBoxRed875(pair.Item1, pair.Item2, "containment", true);
        }
        else
        {
            int fillBudget = (mode == "thin-overlap" || longOrThin)
                ? Math.Min(220, left)
                : Math.Min(340, left);

            added += DrawCollisionUnifiedPairOverlapFill872(pair.Item1, pair.Item2, fillBudget);

            // Material, thin and long/thin pairs always get a band. Other modes get one only when
            // the fill drew fewer than 2 items or the mode is "bbox-fallback" or "visual".
            if (mode == "material-overlap" || mode == "thin-overlap" || longOrThin)
            {
                added += DrawCollisionReliableBBoxRed875(pair.Item1, pair.Item2, longOrThin ? "thin-overlap" : mode, longOrThin || mode == "thin-overlap");
            }
            else if (added < 2 || mode == "bbox-fallback" || mode == "visual")
            {
                added += DrawCollisionReliableBBoxRed875(pair.Item1, pair.Item2, mode, mode == "bbox-fallback");
            }
        }

        left -= Math.Max(1, added);
    }
}

/// <summary>
/// Decides whether one piece lies inside the other, using the block bounds. The smaller box is
/// taken as inner, with ties going to a. The inner box must be at most 55% of the outer box's area,
/// and at least 70% of it must fall inside the outer box. It then passes if the sampled inside
/// ratio is at least 0.42 or the box overlap is at least 0.90.
/// </summary>
private bool TryGetCollisionContainedPieceForRed875(IsoPiece? a, IsoPiece? b, out IsoPiece? containedPiece)
{
    containedPiece = null;
    if (a == null || b == null)
        return false;

    double tol = GetCollisionTolerance(0.05, 0.8);
    List<List<Point>> blocksA = GetCollisionOverlayMaterialBlocks872(a, tol);
    List<List<Point>> blocksB = GetCollisionOverlayMaterialBlocks872(b, tol);
    if (blocksA.Count == 0 || blocksB.Count == 0)
        return false;

    Rect ba = GetCollisionOverlayBlocksBounds872(blocksA);
    Rect bb = GetCollisionOverlayBlocksBounds872(blocksB);
    if (ba.IsEmpty || bb.IsEmpty)
        return false;

    // The 0.01 floors keep zero-width boxes from giving zero areas and a division by zero.
    double areaA = Math.Max(0.01, ba.Width * ba.Height);
    double areaB = Math.Max(0.01, bb.Width * bb.Height);
    bool aIsInner = areaA <= areaB;
    IsoPiece? inner = aIsInner ? a : b;
    List<List<Point>> innerBlocks = aIsInner ? blocksA : blocksB;
    List<List<Point>> outerBlocks = aIsInner ? blocksB : blocksA;
    Rect innerRect = aIsInner ? ba : bb;
    Rect outerRect = aIsInner ? bb : ba;

    double innerArea = Math.Max(0.01, innerRect.Width * innerRect.Height);
    double outerArea = Math.Max(0.01, outerRect.Width * outerRect.Height);
    if (innerArea > outerArea * 0.55)
        return false;

    Rect interRect = innerRect;
    interRect.Intersect(outerRect);
    if (interRect.IsEmpty)
        return false;

    // For example, an inner box of 10x10 and an outer box of 40x40 whose intersection is 10x8 give
    // 80/100 = 0.8. That passes the 0.70 test, but still needs the sample ratio to pass.
    double areaOverlapRatio = Math.Max(0.0, (interRect.Width * interRect.Height) / innerArea);
    if (areaOverlapRatio < 0.70)
        return false;

    double innerAspect = Math.Max(innerRect.Width, innerRect.Height) / Math.Max(0.001, Math.Min(innerRect.Width, innerRect.Height));
    // Elongated inner boxes (side ratio above 5.5) need 92% box overlap, since a thin bounding box
    // can overlap mostly empty space.
    if (innerAspect > 5.5 && areaOverlapRatio < 0.92)
        return false;

    double insideSampleRatio874 = GetCollisionOverlaySmallInsideLargeSampleRatio874(innerRect, innerBlocks, outerBlocks);
    if (insideSampleRatio874 >= 0.42 || areaOverlapRatio >= 0.90)
    {
        containedPiece = inner;
        return true;
    }

    return false;
}

/// <summary>
/// Uses the checked containment result when it holds. Otherwise it falls back to the unchecked 874
/// variant, which simply takes the smaller box. If no silhouette or closed geometry exists, it
/// draws a strong containment band instead.
/// </summary>
private int DrawCollisionReliableContainedPieceRed875(IsoPiece? a, IsoPiece? b)
{
    if (!TryGetCollisionContainedPieceForRed875(a, b, out IsoPiece? inner) || inner == null)
        return DrawCollisionContainedPieceRed874(a, b);

    Geometry gd = BuildCollisionOuterSilhouetteScreenGeometry866(inner);
    if (ReferenceEquals(gd, Geometry.Empty) || gd.Bounds.IsEmpty)
        gd = BuildPieceScreenClosedGeometry839(inner);
    if (!ReferenceEquals(gd, Geometry.Empty) && !gd.Bounds.IsEmpty)
    {
        System.Windows.Shapes.Path path = new System.Windows.Shapes.Path
        {
            Data = gd,
            Fill = new SolidColorBrush(Color.FromArgb(165, 255, 0, 0)),
            Stroke = new SolidColorBrush(Color.FromArgb(245, 255, 22, 22)),
            StrokeThickness = GetCollisionDebugScreenThickness(0.8),
            Opacity = 0.92,
            IsHitTestVisible = false
        };
        CutCanvas.Children.Add(path);
        return 1;
    }

    return DrawCollisionReliableBBoxRed875(a, b, "containment", true);
}

/// <summary>
/// Fills the bounding-box intersection padded by tol*0.4, clamped to [0.05, 0.9]. For long/thin
/// overlaps, each side is grown symmetrically to at least max(1.0, 2.2/scale).
/// </summary>
private int DrawCollisionReliableBBoxRed875(IsoPiece? a, IsoPiece? b, string mode, bool strong)
{
    Rect ab = ComputePieceBoundsWorld(a);
    Rect bb = ComputePieceBoundsWorld(b);
    if (ab.IsEmpty || bb.IsEmpty)
        return 0;

    Rect rr = ab;
    rr.Intersect(bb);
    if (rr.IsEmpty)
        return 0;

    double scale = Math.Max(0.0001, _scale);
    double minSample = Math.Max(0.08, 0.38 / scale);
    if (rr.Width < minSample || rr.Height < minSample)
        return 0;

    double pad = Math.Max(0.05, Math.Min(0.9, GetCollisionTolerance(0.05, 0.5) * 0.4));
    rr.Inflate(pad, pad);

    bool longOrThin = mode == "thin-overlap" || IsCollisionPairOverlapLongOrThin874(a, b);
    if (longOrThin)
    {
        double minLong = Math.Max(1.0, 2.2 / scale);
        if (rr.Width < minLong)
            rr.Inflate((minLong - rr.Width) * 0.5, 0.0);
        if (rr.Height < minLong)
            rr.Inflate(0.0, (minLong - rr.Height) * 0.5);
    }

    // The alpha table is: containment 118, long/thin 132, material-overlap 118, bbox-fallback 112,
    // and 96 otherwise. strong lifts any alpha below 140 up to 140.
    byte alpha = mode == "containment"
        ? (byte)118
        : (longOrThin
            ? (byte)132
            : (mode == "material-overlap" ? (byte)118 : (mode == "bbox-fallback" ? (byte)112 : (byte)96)));
    if (strong && alpha < 140)
        alpha = 140;

    SolidColorBrush fill = new SolidColorBrush(Color.FromArgb(alpha, 255, 0, 0));
    SolidColorBrush stroke = new SolidColorBrush(Color.FromArgb(strong ? (byte)245 : (byte)225, 255, 30, 30));
    return DrawCollisionRedWorldRun871(rr.Left, rr.Right, rr.Top, rr.Bottom, fill, stroke);
}


/// <summary>
/// Maps a free-text reason to a mode by case-insensitive substring, checking in order. A reason
/// containing both "containment" and "thin-overlap" becomes "containment". Null, blank or unmatched
/// reasons become "visual".
/// </summary>
private string NormalizeCollisionRedMode874(string? reason)
{
    if (string.IsNullOrWhiteSpace(reason))
        return "visual";

    if (reason.IndexOf("containment", StringComparison.OrdinalIgnoreCase) >= 0)
        return "containment";
    if (reason.IndexOf("material-overlap", StringComparison.OrdinalIgnoreCase) >= 0
        || reason.IndexOf("material-scanline", StringComparison.OrdinalIgnoreCase) >= 0)
        return "material-overlap";
    if (reason.IndexOf("thin-overlap", StringComparison.OrdinalIgnoreCase) >= 0)
        return "thin-overlap";
    if (reason.IndexOf("bbox-fallback", StringComparison.OrdinalIgnoreCase) >= 0)
        return "bbox-fallback";
    return "visual";
}

/// <summary>
/// Takes the piece with the smaller bounding-box area as inner, with ties going to a, without
/// checking that it actually lies inside the other. It fills that piece's silhouette, or its closed
/// geometry, and falls back to a strong bounding-box band when neither exists.
/// </summary>
private int DrawCollisionContainedPieceRed874(IsoPiece? a, IsoPiece? b)
{
    var ab = ComputePieceBoundsWorld(a);
    var bb = ComputePieceBoundsWorld(b);
    if (ab.IsEmpty || bb.IsEmpty)
        return 0;

    double areaA = ab.Width * ab.Height;
    double areaB = bb.Width * bb.Height;
    IsoPiece? inner = areaA <= areaB ? a : b;
    Geometry gd = BuildCollisionOuterSilhouetteScreenGeometry866(inner);
    if (ReferenceEquals(gd, Geometry.Empty) || gd.Bounds.IsEmpty)
        gd = BuildPieceScreenClosedGeometry839(inner);

    if (ReferenceEquals(gd, Geometry.Empty) || gd.Bounds.IsEmpty)
        return DrawCollisionPairOverlapBBoxFallback874(a, b, "containment", true);

    var path = new System.Windows.Shapes.Path
    {
        Data = gd,
        Fill = new SolidColorBrush(Color.FromArgb(150, 255, 0, 0)),
        Stroke = new SolidColorBrush(Color.FromArgb(235, 255, 25, 25)),
        StrokeThickness = GetCollisionDebugScreenThickness(0.7),
        Opacity = 0.9,
        IsHitTestVisible = false
    };
    CutCanvas.Children.Add(path);
    return 1;
}

/// <summary>
/// An overlap counts as long or thin when its box side ratio is at least 5, or its long side is at
/// least 45 whatever the ratio. For example, 50x20 passes on length alone. Boxes that only touch
/// give a zero short side, which the 0.001 floor turns into a very large ratio, so they also pass.
/// </summary>
private bool IsCollisionPairOverlapLongOrThin874(IsoPiece? a, IsoPiece? b)
{
    var ab = ComputePieceBoundsWorld(a);
    var bb = ComputePieceBoundsWorld(b);
    if (ab.IsEmpty || bb.IsEmpty)
        return false;

    var rr = ab;
    rr.Intersect(bb);
    if (rr.IsEmpty)
        return false;

    double shortSide = Math.Max(0.001, Math.Min(rr.Width, rr.Height));
    double longSide = Math.Max(rr.Width, rr.Height);
    return longSide / shortSide >= 5.0 || longSide >= 45.0;
}
}
