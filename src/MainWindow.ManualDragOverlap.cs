/*
 * Decides whether manually dragged pieces collide visually with other pieces, and rebuilds the red
 * collision overlay after a free drag. UpdateVisualCollisionOverlayAfterFreeDrag859 takes the
 * dragged butterfly group and clears its marked pairs. It then keeps only nearby pieces by
 * comparing inflated bounding boxes, and asks TryGetManualDragVisualPairProblem873 for one reason
 * per pair, with the manual buffer check as a fallback. The pair test is a cascade: sampled
 * material containment, scanline material overlap, thin overlap, fill-geometry intersection,
 * strict contour crossings, silhouette containment, open-contour proximity and, last, a
 * bounding-box rule. The drag paths skip parking-shelf pieces and the two halves of a butterfly
 * pair.
 */
using Microsoft.VisualBasic;
using Microsoft.Win32;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Xml.Linq;
using PriveVia.Models;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true on the first problem found for any piece of the dragged group: outside the
    /// strict placement area, a hard pair problem with a nearby piece, or a manual buffer
    /// violation. Returns false when there is no document, no selection or an empty group.
    /// </summary>
    private bool MovingButterflyGroupHasManualVisualProblem858(IsoPiece selected)
    {
        if (_doc == null || selected == null) return false;

        // Nulls and duplicates are removed so that groupSet and the loop below see each piece
        // once.
        var group = GetButterflyMoveGroup(selected).Where(p => p != null).Distinct().ToList();
        if (group.Count == 0) return false;

        var groupSet = new HashSet<IsoPiece>(group);
        double tol = GetCollisionTolerance(0.05, 0.8);
        // The grid cell follows the tolerance but never drops below 0.5. For example, tol 0.8
        // gives 1.2, and tol 0.2 gives max(0.5, 0.3) = 0.5.
        double cellSize = Math.Max(0.5, tol * 1.5);
        var grid = new CollisionSpatialGrid(cellSize);
        // The grid holds only stationary pieces. Group members are left out so a moving piece is
        // never tested against itself, and shelf pieces do not count as obstacles.
        foreach (var piece in _doc.Pieces)
        {
            if (piece == null || groupSet.Contains(piece) || _parkingShelfPieces.Contains(piece)) continue;
            grid.Insert(piece, ComputePieceBoundsWorld(piece));
        }

        foreach (var movingPiece in group)
        {
            // Leaving the placement area is enough by itself, so it returns before any pair test
            // is made for this piece.
            if (PieceOutsidePlacementAreaManualStrict(movingPiece)) return true;

            var movingBounds = ComputePieceBoundsWorld(movingPiece);
            var candidates = grid.Query(movingBounds, cellSize);
            foreach (var otherPiece in candidates)
            {
                if (otherPiece == null || groupSet.Contains(otherPiece)) continue;
                // A butterfly partner is exempt even when it was returned as a candidate.
                if (AreSameButterflyPair(movingPiece, otherPiece)) continue;

                if (HasManualVisualHardPairProblem854(movingPiece, otherPiece))
                    return true;

                // The buffer is read for each candidate. A value of 0.001 or less turns the buffer
                // check off, so a zero or negative setting never reports a violation.
                double manualMin = GetManualPlacementBufferMm();
                if (manualMin > 0.001 && TryGetManualBufferViolation825(movingPiece, otherPiece, manualMin, out _))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Yes/no form of the visual pair test. The hard pair problem comes first, then four geometric
    /// checks share one tolerance, and the first hit returns true. Null pieces, the same piece
    /// twice, or a butterfly pair always give false.
    /// </summary>
    private bool HasManualDragVisualPairProblem860(IsoPiece? a, IsoPiece? b)
    {
        if (a == null || b == null || ReferenceEquals(a, b)) return false;
        if (AreSameButterflyPair(a, b)) return false;

        if (HasManualVisualHardPairProblem854(a, b))
            return true;

        double tol = GetCollisionTolerance(0.05, 0.8);
        if (HasManualVisualMaterialAreaOverlap858(a, b, tol))
            return true;

        if (HasStrictVisibleContourInteriorCross858(a, b, tol))
            return true;

        if (HasManualVisualOuterContainment870(a, b, tol))
            return true;

        if (HasManualDragOpenContourPair861(a, b, tol))
            return true;

        return false;
    }

    /// <summary>
    /// Runs the checks in a fixed order and reports the first that matches, in the reason string
    /// used by the overlay marking and the log. When nothing matches, it returns false and leaves
    /// reason empty. The checks run from the most specific containment test to the bounding-box
    /// fallback, so a pair that is both contained and overlapping is reported as "containment".
    /// </summary>
    private bool TryGetManualDragVisualPairProblem873(IsoPiece? a, IsoPiece? b, out string reason)
    {
        reason = string.Empty;
        if (a == null || b == null || ReferenceEquals(a, b) || AreSameButterflyPair(a, b)) return false;

        double tol = GetCollisionTolerance(0.05, 0.8);

        if (HasManualOverlayContainment874(a, b, tol, out _))
        {
            reason = "containment";
            return true;
        }

        if (HasManualOverlayContainmentLike875(a, b, tol, out _))
        {
            reason = "containment-like";
            return true;
        }

        if (HasManualOverlayMaterialOverlap873(a, b, tol))
        {
            reason = "material-overlap";
            return true;
        }

        if (HasManualOverlayThinOverlap874(a, b, tol))
        {
            reason = "thin-overlap";
            return true;
        }

        // Repeats the hard-pair and geometric tests of HasManualDragVisualPairProblem860, so a
        // pair passing the material-block checks can still be caught here.
        if (HasManualDragVisualPairProblem860(a, b))
        {
            reason = "visual";
            return true;
        }

        // Runs only when every more precise test above has found nothing.
        if (HasManualOverlayBBoxFallback873(a, b, tol))
        {
            reason = "bbox-fallback";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Strict containment test on material blocks. The smaller piece is chosen by block-bounds
    /// area. The bounds intersection must cover at least 78% of the smaller bounds, and at least
    /// 68% of the sampled material points of the small piece must lie in the large piece. Example:
    /// small bounds 10x4 = 40 with an 8x4 intersection gives 32/40 = 0.8, so the sampling step
    /// runs.
    /// </summary>
    private bool HasManualOverlayContainment874(IsoPiece a, IsoPiece b, double tol, out IsoPiece? containedPiece)
    {
        containedPiece = null;
        var aBlocks = GetCollisionOverlayMaterialBlocks872(a, tol);
        var bBlocks = GetCollisionOverlayMaterialBlocks872(b, tol);
        if (aBlocks.Count == 0 || bBlocks.Count == 0) return false;

        var aBounds = GetCollisionOverlayBlocksBounds872(aBlocks);
        var bBounds = GetCollisionOverlayBlocksBounds872(bBlocks);
        if (aBounds.IsEmpty || bBounds.IsEmpty) return false;

        // The 0.01 floor keeps degenerate bounds from giving zero or negative areas. On equal
        // areas, a is treated as the smaller piece.
        double aArea = Math.Max(0.01, aBounds.Width * aBounds.Height);
        double bArea = Math.Max(0.01, bBounds.Width * bBounds.Height);
        bool aSmaller = aArea <= bArea;
        var smallPiece = aSmaller ? a : b;
        var smallPieceBlocks = aSmaller ? aBlocks : bBlocks;
        var largePieceBlocks = aSmaller ? bBlocks : aBlocks;
        var smallBounds = aSmaller ? aBounds : bBounds;
        var largeBounds = aSmaller ? bBounds : aBounds;

        var inter = smallBounds;
        inter.Intersect(largeBounds);
        if (inter.IsEmpty) return false;

        double smallArea = Math.Max(0.01, smallBounds.Width * smallBounds.Height);
        double interCover = Math.Max(0.0, (inter.Width * inter.Height) / smallArea);
        if (interCover < 0.78) return false;

        double sampleCover = GetCollisionOverlaySmallInsideLargeSampleRatio874(smallBounds, smallPieceBlocks, largePieceBlocks);
        if (sampleCover >= 0.68)
        {
            containedPiece = smallPiece;
            return true;
        }

        return false;
    }


    /// <summary>
    /// Samples a 7x7 grid over the small bounds. Only points inside the small piece's own material
    /// count, and the result is the share of those that also lie in the large piece's material.
    /// Example: 30 points in the small piece, 21 of them in the large piece, gives 0.7. With no
    /// counted point it returns 0.
    /// </summary>
    private double GetCollisionOverlaySmallInsideLargeSampleRatio874(Rect smallBounds, List<List<Point>> smallBlocks, List<List<Point>> largeBlocks)
    {
        if (smallBounds.IsEmpty || smallBlocks == null || largeBlocks == null || smallBlocks.Count == 0 || largeBlocks.Count == 0) return 0.0;

        // The tolerances are set in screen terms and turned into world units through _scale. At
        // scale 2, dedupeTol is 0.175 and minSpan is 0.225. At high zoom the floors of 0.01 and
        // 0.08 take over.
        double scale = Math.Max(0.0001, _scale);
        double dedupeTol = Math.Max(0.01, 0.35 / scale);
        double minSpan = Math.Max(0.08, 0.45 / scale);
        int total = 0;
        int inside = 0;
        const int xSamples = 7;
        const int ySamples = 7;

        for (int yi = 0; yi < ySamples; yi++)
        {
            // The +0.5 puts each sample at the centre of its cell, so no point lies on the bounds'
            // edge.
            double y = smallBounds.Top + ((yi + 0.5) * smallBounds.Height / ySamples);
            for (int xi = 0; xi < xSamples; xi++)
            {
                double x = smallBounds.Left + ((xi + 0.5) * smallBounds.Width / xSamples);
                var pt = new Point(x, y);
                if (!IsPointInsideCollisionOverlayBlocks873(pt, smallBlocks, dedupeTol, minSpan)) continue;
                total++;
                if (IsPointInsideCollisionOverlayBlocks873(pt, largeBlocks, dedupeTol, minSpan)) inside++;
            }
        }

        if (total == 0) return 0.0;
        return inside / (double)total;
    }

    /// <summary>
    /// Looser containment test. The small piece's bounds may be at most 55% of the large bounds,
    /// and the intersection must cover 70% of them. It then takes either 42% sample cover or 90%
    /// bounds cover. Example: a 1x8 small piece has a ratio of 8 &gt; 5.5, so at 85% bounds cover
    /// it is rejected before sampling.
    /// </summary>
    private bool HasManualOverlayContainmentLike875(IsoPiece a, IsoPiece b, double tol, out IsoPiece? containedPiece)
    {
        containedPiece = null;
        var aBlocks = GetCollisionOverlayMaterialBlocks872(a, tol);
        var bBlocks = GetCollisionOverlayMaterialBlocks872(b, tol);
        if (aBlocks.Count == 0 || bBlocks.Count == 0) return false;

        var aBounds = GetCollisionOverlayBlocksBounds872(aBlocks);
        var bBounds = GetCollisionOverlayBlocksBounds872(bBlocks);
        if (aBounds.IsEmpty || bBounds.IsEmpty) return false;

        double aArea = Math.Max(0.01, aBounds.Width * aBounds.Height);
        double bArea = Math.Max(0.01, bBounds.Width * bBounds.Height);
        bool aSmaller = aArea <= bArea;
        var smallPiece = aSmaller ? a : b;
        var smallBlocks = aSmaller ? aBlocks : bBlocks;
        var largeBlocks = aSmaller ? bBlocks : aBlocks;
        var smallBounds = aSmaller ? aBounds : bBounds;
        var largeBounds = aSmaller ? bBounds : aBounds;

        double smallArea = Math.Max(0.01, smallBounds.Width * smallBounds.Height);
        double largeArea = Math.Max(0.01, largeBounds.Width * largeBounds.Height);
        if (smallArea > largeArea * 0.55) return false;

        var inter = smallBounds;
        inter.Intersect(largeBounds);
        if (inter.IsEmpty) return false;

        double interCover = Math.Max(0.0, (inter.Width * inter.Height) / smallArea);
        if (interCover < 0.70) return false;

        // The 0.001 floor on the short side keeps the aspect ratio finite for zero-width bounds.
        double w = Math.Max(0.001, Math.Min(smallBounds.Width, smallBounds.Height));
        double l = Math.Max(smallBounds.Width, smallBounds.Height);
        bool nearlyLinearRiverSlot = (l / w) > 5.5;
        if (nearlyLinearRiverSlot && interCover < 0.92) return false;

        double sampleCover = GetCollisionOverlaySmallInsideLargeSampleRatio874(smallBounds, smallBlocks, largeBlocks);
        if (sampleCover >= 0.42 || interCover >= 0.90)
        {
            containedPiece = smallPiece;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The bounds intersection must be at least minShort thick and 4 long. Only then is the pair
    /// confirmed by open-contour proximity or a strict contour crossing. With tol 0.8, minShort is
    /// max(0.18, 0.144) = 0.18.
    /// </summary>
    private bool HasManualOverlayThinOverlap874(IsoPiece a, IsoPiece b, double tol)
    {
        var aBounds = ComputePieceBoundsWorld(a);
        var bBounds = ComputePieceBoundsWorld(b);
        if (aBounds.IsEmpty || bBounds.IsEmpty) return false;
        var inter = aBounds;
        inter.Intersect(bBounds);
        if (inter.IsEmpty) return false;
        double shortSide = Math.Min(inter.Width, inter.Height);
        double longSide = Math.Max(inter.Width, inter.Height);
        double minShort = Math.Max(0.18, tol * 0.18);
        if (shortSide < minShort || longSide < 4.0) return false;
        return HasManualDragOpenContourPair861(a, b, tol) || HasStrictVisibleContourInteriorCross858(a, b, tol);
    }

    /// <summary>
    /// Scanline overlap test. It cuts horizontal rows through the intersection of the two pieces'
    /// material-block bounds. It returns true as soon as spans of both pieces overlap horizontally,
    /// inside the intersection, by at least minOverlapX.
    /// </summary>
    private bool HasManualOverlayMaterialOverlap873(IsoPiece a, IsoPiece b, double tol)
    {
        var aBlocks = GetCollisionOverlayMaterialBlocks872(a, tol);
        var bBlocks = GetCollisionOverlayMaterialBlocks872(b, tol);
        if (aBlocks.Count == 0 || bBlocks.Count == 0) return false;

        var aBounds = GetCollisionOverlayBlocksBounds872(aBlocks);
        var bBounds = GetCollisionOverlayBlocksBounds872(bBlocks);
        if (aBounds.IsEmpty || bBounds.IsEmpty) return false;

        var inter = aBounds;
        inter.Intersect(bBounds);
        if (inter.IsEmpty) return false;
        // Slivers thinner than 0.25 in either direction are ignored before any scanning.
        if (inter.Width < 0.25 || inter.Height < 0.25) return false;

        double scale = Math.Max(0.0001, _scale);
        double minSpan = Math.Max(0.08, 0.45 / scale);
        double mergeTol = Math.Max(0.01, 0.35 / scale);
        // The row count is clamped to 6..64. Example: an intersection 20 high at scale 1 uses a
        // step of max(0.35, 2.0) = 2, which gives 10 rows.
        int rows = Math.Max(6, Math.Min(64, (int)Math.Ceiling(inter.Height / Math.Max(0.35, 2.0 / scale))));
        // The required overlap is 1.5% of the intersection width, clamped to 0.18..1.50. A width
        // of 40 needs 0.6.
        double minOverlapX = Math.Max(0.18, Math.Min(1.50, inter.Width * 0.015));

        for (int i = 0; i < rows; i++)
        {
            double y = inter.Top + ((i + 0.5) * inter.Height / rows);
            var aSpans = GetCollisionHorizontalSpans872(aBlocks, y, mergeTol, minSpan);
            var bSpans = GetCollisionHorizontalSpans872(bBlocks, y, mergeTol, minSpan);
            if (aSpans.Count == 0 || bSpans.Count == 0) continue;

            foreach (var sa in aSpans)
            {
                foreach (var sb in bSpans)
                {
                    // Spans are clipped to the intersection, so material outside the shared bounds
                    // cannot make up the overlap.
                    double left = Math.Max(Math.Max(sa.Start, sb.Start), inter.Left);
                    double ox = Math.Min(Math.Min(sa.End, sb.End), inter.Right) - left;
                    if (ox >= minOverlapX) return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Containment test that uses a 5x5 sample grid over the smaller piece's bounds. Pieces whose
    /// block bounds have an area under 0.01 are ignored.
    /// </summary>
    private bool HasManualOverlayContainment873(IsoPiece a, IsoPiece b, double tol)
    {
        var aBlocks = GetCollisionOverlayMaterialBlocks872(a, tol);
        var bBlocks = GetCollisionOverlayMaterialBlocks872(b, tol);
        if (aBlocks.Count == 0 || bBlocks.Count == 0) return false;

        var aBounds = GetCollisionOverlayBlocksBounds872(aBlocks);
        var bBounds = GetCollisionOverlayBlocksBounds872(bBlocks);
        if (aBounds.IsEmpty || bBounds.IsEmpty) return false;

        double aArea = Math.Max(0.0, aBounds.Width * aBounds.Height);
        double bArea = Math.Max(0.0, bBounds.Width * bBounds.Height);
        if (aArea < 0.01 || bArea < 0.01) return false;

        if (aArea <= bArea)
            return IsCollisionOverlayBoundsMostlyInsideBlocks873(aBounds, aBlocks, bBlocks);

        return IsCollisionOverlayBoundsMostlyInsideBlocks873(bBounds, bBlocks, aBlocks);
    }

    /// <summary>
    /// Needs at least 3 sample points inside the small piece's material. Then at least max(3, 62%
    /// of them) must also lie in the large piece. Example: 10 counted points need ceil(6.2) = 7
    /// inside.
    /// </summary>
    private bool IsCollisionOverlayBoundsMostlyInsideBlocks873(Rect smallBounds, List<List<Point>> smallBlocks, List<List<Point>> largeBlocks)
    {
        if (smallBounds.IsEmpty || smallBlocks == null || largeBlocks == null || smallBlocks.Count == 0 || largeBlocks.Count == 0) return false;

        double scale = Math.Max(0.0001, _scale);
        double dedupeTol = Math.Max(0.01, 0.35 / scale);
        double minSpan = Math.Max(0.08, 0.45 / scale);
        int total = 0;
        int inside = 0;
        const int xSamples = 5;
        const int ySamples = 5;

        for (int yi = 0; yi < ySamples; yi++)
        {
            double y = smallBounds.Top + ((yi + 0.5) * smallBounds.Height / ySamples);
            for (int xi = 0; xi < xSamples; xi++)
            {
                double x = smallBounds.Left + ((xi + 0.5) * smallBounds.Width / xSamples);
                var pt = new Point(x, y);
                if (!IsPointInsideCollisionOverlayBlocks873(pt, smallBlocks, dedupeTol, minSpan)) continue;
                total++;
                if (IsPointInsideCollisionOverlayBlocks873(pt, largeBlocks, dedupeTol, minSpan)) inside++;
            }
        }

        if (total < 3) return false;
        int needed = Math.Max(3, (int)Math.Ceiling(total * 0.62));
        return inside >= needed;
    }

    /// <summary>
    /// A point is inside when its X falls within any span of the blocks at its own Y, widened by
    /// mergeTol on both sides. Gaps between spans therefore count as outside.
    /// </summary>
    private bool IsPointInsideCollisionOverlayBlocks873(Point pt, List<List<Point>> blocks, double mergeTol, double minSpan)
    {
        var spans = GetCollisionHorizontalSpans872(blocks, pt.Y, mergeTol, minSpan);
        foreach (var s in spans)
        {
            if (pt.X >= s.Start - mergeTol && pt.X <= s.End + mergeTol) return true;
        }
        return false;
    }

    /// <summary>
    /// Coarse last test on piece bounds. The intersection must be at least max(0.65, 0.65·tol)
    /// thick and have an area of at least 10. It then needs either open-contour proximity or an
    /// intersection of 18% of the smaller box. Example: a smaller box of 50 and a 4x3 intersection
    /// give 12/50 = 0.24, which is true.
    /// </summary>
    private bool HasManualOverlayBBoxFallback873(IsoPiece a, IsoPiece b, double tol)
    {
        var aBounds = ComputePieceBoundsWorld(a);
        var bBounds = ComputePieceBoundsWorld(b);
        if (aBounds.IsEmpty || bBounds.IsEmpty) return false;
        var inter = aBounds;
        inter.Intersect(bBounds);
        if (inter.IsEmpty) return false;
        double shortSide = Math.Min(inter.Width, inter.Height);
        double interArea = inter.Width * inter.Height;
        if (shortSide < Math.Max(0.65, tol * 0.65) || interArea < 10.0) return false;
        if (HasManualDragOpenContourPair861(a, b, tol)) return true;
        double aArea = Math.Max(0.0, aBounds.Width * aBounds.Height);
        double bArea = Math.Max(0.0, bBounds.Width * bBounds.Height);
        double smaller = Math.Max(0.01, Math.Min(aArea, bArea));
        return (interArea / smaller) >= 0.18;
    }

    private bool HasManualDragOpenContourPair861(IsoPiece? a, IsoPiece? b, double tol)
    {
        if (a == null || b == null || ReferenceEquals(a, b)) return false;

        var aBounds = ComputePieceBoundsWorld(a);
        var bBounds = ComputePieceBoundsWorld(b);
        if (aBounds.IsEmpty || bBounds.IsEmpty) return false;

        var inter = aBounds;
        inter.Intersect(bBounds);
        if (inter.IsEmpty) return false;

        // Non usare il bbox come ON: questo controllo serve solo a rendere rosso
        // un contatto REALE tra pezzi aperti, per esempio a forma di V.
        if (inter.Width < 0.75 || inter.Height < 0.75 || (inter.Width * inter.Height) < 12.0)
            return false;

        // Contact test for the boundary segments only, used once the bounds intersection is large
        // enough.
        var aSegments = GetContourBoundarySegmentsForCollision(a, tol);
        var bSegments = GetContourBoundarySegmentsForCollision(b, tol);
        if (aSegments.Count == 0 || bSegments.Count == 0) return false;

        // The contact distance is 2.25·tol clamped to 0.18..2.25, so tol 0.8 gives 1.8.
        double pairTol = Math.Max(0.18, Math.Min(2.25, tol * 2.25));
        var bGrid = new SegmentSpatialHashGrid(bSegments, 40.0);

        foreach (var sa in aSegments)
        {
            var candidates = bGrid.Query(sa, pairTol);
            foreach (var item in candidates)
            {
                var sb = item.Segment;
                // A cheap bounds comparison filters segment pairs before the distance is computed.
                if (!SegmentBoundsOverlap(sa.A, sa.B, sb.A, sb.B, pairTol))
                    continue;

                double d = SegmentToSegmentDistanceNoIntersect(sa.A, sa.B, sb.A, sb.B);
                if (d <= pairTol)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the marked collision pairs for the dragged group after a free drag, then refreshes
    /// HasCollision on every piece and writes diagnostic and performance logs. Pairs between
    /// stationary pieces are not recomputed here.
    /// </summary>
    private void UpdateVisualCollisionOverlayAfterFreeDrag859(IsoPiece selected)
    {
        if (_doc == null || selected == null) return;

        var group = GetButterflyMoveGroup(selected).Where(p => p != null).Distinct().ToList();
        if (group.Count == 0) return;

        // The using block limits the returned object to this pass and disposes of it on exit, even
        // if a check throws.
        using (UseCollisionBoundsOperationCache893())
        {
        var collisionDiagTotal = StartCollisionPerformanceDiagnostic897(out var collisionDiagWorld, out var collisionDiagDeep);
        int broadPhaseCandidatePairs = 0;
        int broadPhasePassedPairs = 0;
        var groupSet = new HashSet<IsoPiece>(group);

        ResetCollisionDiagnostics(true, true);

        // Only pairs involving the group are removed. The count is kept for the log, where a drag
        // that clears old pairs with no new ones is still reported.
        int cleared = RemoveCollisionVisualAuthorityPairsForPieces859(group);

        double tol = GetCollisionTolerance(0.5, 0.5);
        // The margin is at least 3. With tol 0.5 it is max(3, 1.5) = 3. Both boxes get the margin,
        // so pieces up to about twice the margin apart still reach the pair checks.
        double margin = Math.Max(3.0, tol * 3.0);
        double manualMin = GetManualPlacementBufferMm();
        int localPairs = 0;
        var localSamples = new List<string>();
        // Stationary bounds are computed and inflated once, not once for each moving piece.
        var farSnapshot = new List<(IsoPiece piece, Rect bounds)>();
        foreach (var other in _doc.Pieces)
        {
            if (other == null || groupSet.Contains(other) || _parkingShelfPieces.Contains(other)) continue;
            var bounds = ComputePieceBoundsWorld(other);
            if (bounds.IsEmpty) continue;
            bounds.Inflate(margin, margin);
            farSnapshot.Add((other, bounds));
        }

        foreach (var moving in group)
        {
            var movingBounds = ComputePieceBoundsWorld(moving);
            if (movingBounds.IsEmpty) continue;
            var movingQuery = movingBounds;
            movingQuery.Inflate(margin, margin);

            foreach (var item in farSnapshot)
            {
                var other = item.piece;
                if (AreSameButterflyPair(moving, other)) continue;
                // Every non-partner pair is counted as a candidate, and only pairs whose inflated
                // boxes touch are counted as passed. The two counters feed the performance log.
                broadPhaseCandidatePairs++;
                if (!movingQuery.IntersectsWith(item.bounds)) continue;
                broadPhasePassedPairs++;

                if (TryGetManualDragVisualPairProblem873(moving, other, out var reason))
                {
                    MarkCollisionVisualAuthorityPair873(moving, other, reason);
                    localPairs++;
                    // At most 18 samples go into the log line, whatever the number of marked
                    // pairs.
                    if (localSamples.Count < 18)
                        localSamples.Add($"{GetCollisionPairDiagnosticKey(moving, other)}:{reason}[red={GetCollisionRedLogMode880(reason)}]");
                    // Each pair is marked with a single reason, and the buffer is checked only
                    // when no visual problem was found.
                    continue;
                }

                if (manualMin > 0.001 && TryGetManualBufferViolation825(moving, other, manualMin, out _))
                {
                    MarkCollisionVisualAuthorityPair873(moving, other, "manual-buffer");
                    localPairs++;
                    if (localSamples.Count < 18) localSamples.Add($"{GetCollisionPairDiagnosticKey(moving, other)}:manual-buffer[red={GetCollisionRedLogMode880("manual-buffer")}]");
                }
            }
        }

        // Flags are recomputed for every piece from membership in
        // _collisionVisualAuthorityPieces855, so a piece whose pairs were cleared and not marked
        // again loses its red state.
        foreach (var piece in _doc.Pieces)
            piece.HasCollision = _collisionVisualAuthorityPieces855.Contains(piece);

        // Logs only when this drag marked or cleared something.
        if (localPairs > 0 || cleared > 0)
        {
            string localText = localSamples.Count == 0 ? "-" : string.Join(",", localSamples);
            string authorityText = BuildCollisionVisualAuthorityPairsLog880(14);
            Log($"PATCH 890 DRAG OVERLAY PAIRS: coppie-locali={localPairs}, fuori-materasso-persistenti={cleared}, pezzi-marcati={_collisionVisualAuthorityPieces855.Count}, locali={localText}, attive={authorityText}, overlay=real-segments-only+stroke-free-exact-scanline-red+all-outside-persistent.");
        }

        LogCollisionPerformance897("free-drag", collisionDiagTotal, collisionDiagWorld, collisionDiagDeep, broadPhaseCandidatePairs, broadPhasePassedPairs);
        }
    }

    /// <summary>
    /// Strict visual overlap: a quick test on boxes padded by tol/2, clamped to 0.05..0.35 (tol 0.8
    /// gives 0.35), then material overlap, interior contour crossing or silhouette containment.
    /// </summary>
    private bool HasAuthoritativeManualVisualOverlap856(IsoPiece? a, IsoPiece? b)
    {
        if (a == null || b == null || ReferenceEquals(a, b)) return false;
        if (AreSameButterflyPair(a, b)) return false;

        var aBounds = ComputePieceBoundsWorld(a);
        var bBounds = ComputePieceBoundsWorld(b);
        if (aBounds.IsEmpty || bBounds.IsEmpty) return false;

        double tol = GetCollisionTolerance(0.05, 0.8);
        double bboxPad = Math.Max(0.05, Math.Min(0.35, tol * 0.5));
        aBounds.Inflate(bboxPad, bboxPad);
        bBounds.Inflate(bboxPad, bboxPad);
        if (!aBounds.IntersectsWith(bBounds)) return false;

        // Overlay rosso deliberatamente severo: contenimento, sovrapposizione materiale,
        // o contorni visibili che si attraversano davvero. Nessuna misura/gap/alignment.
        if (HasManualVisualMaterialAreaOverlap858(a, b, tol))
            return true;

        if (HasStrictVisibleContourInteriorCross858(a, b, tol))
            return true;

        if (HasManualVisualOuterContainment870(a, b, tol))
            return true;

        return false;
    }

    /// <summary>
    /// Intersects the two fill geometries with the WPF Geometry.Combine at a flattening tolerance
    /// of 0.02. It rejects overlaps under max(1, 2·tol²) and thin slivers. Example, tol 0.8:
    /// minArea is 1.28 and thinLimit is 0.36. A 10-long, 0.3-thick overlap of area 3 is under
    /// max(3.84, 4.5) = 4.5, so it gives false.
    /// </summary>
    private bool HasManualVisualMaterialAreaOverlap858(IsoPiece a, IsoPiece b, double tol)
    {
        try
        {
            var aGeometry = BuildPieceFillGeometry(a);
            var bGeometry = BuildPieceFillGeometry(b);
            if (aGeometry == null || bGeometry == null || aGeometry.IsEmpty() || bGeometry.IsEmpty()) return false;

            var overlap = Geometry.Combine(aGeometry, bGeometry, GeometryCombineMode.Intersect, null, 0.02, ToleranceType.Absolute);
            if (overlap == null || overlap.IsEmpty()) return false;

            var overlapBounds = overlap.Bounds;
            if (overlapBounds.IsEmpty) return false;

            double overlapArea = Math.Abs(overlap.GetArea(0.02, ToleranceType.Absolute));
            if (overlapArea <= 0.0) return false;

            double shortSide = Math.Min(Math.Abs(overlapBounds.Width), Math.Abs(overlapBounds.Height));
            double longSide = Math.Max(Math.Abs(overlapBounds.Width), Math.Abs(overlapBounds.Height));
            double minArea = Math.Max(1.0, tol * tol * 2.0);
            if (overlapArea < minArea) return false;

            double thinLimit = Math.Max(0.12, Math.Min(0.45, tol * 0.45));
            if (shortSide <= thinLimit)
            {
                double thinMaxArea = Math.Max(minArea * 3.0, longSide * thinLimit * 1.25);
                if (overlapArea <= thinMaxArea) return false;
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks for real crossings between contour segments. It skips segments no longer than twice
    /// the vertex margin, pairs within 8° of parallel or anti-parallel, and hits near either end.
    /// Example, tol 0.8: the margin is 0.6, so segments up to 1.2 are skipped. A crossing at t =
    /// 0.05 on a 10-long segment is 0.5 from a vertex and is ignored.
    /// </summary>
    private bool HasStrictVisibleContourInteriorCross858(IsoPiece a, IsoPiece b, double tol)
    {
        var aSegments = GetContourBoundarySegmentsForCollision(a, tol);
        var bSegments = GetContourBoundarySegmentsForCollision(b, tol);
        if (aSegments.Count == 0 || bSegments.Count == 0) return false;

        double interiorTol = Math.Max(0.0005, Math.Min(0.01, tol * 0.02));
        double ignoreIntersectionFromVertexMm = Math.Max(0.35, Math.Min(1.25, tol * 0.75));
        var bGrid = new SegmentSpatialHashGrid(bSegments, 40.0);
        foreach (var sa in aSegments)
        {
            double aLen = Dist(sa.A, sa.B);
            if (aLen <= ignoreIntersectionFromVertexMm * 2.0) continue;

            // The query radius widens the parametric tolerance by 0.05 so the grid does not miss
            // nearby segments.
            var candidates = bGrid.Query(sa, interiorTol + 0.05);
            foreach (var item in candidates)
            {
                var sb = item.Segment;
                double bLen = Dist(sb.A, sb.B);
                if (bLen <= ignoreIntersectionFromVertexMm * 2.0) continue;

                double ang = SegmentAngleDifferenceDeg(sa.A, sa.B, sb.A, sb.B);
                if (ang < 8.0 || Math.Abs(180.0 - ang) < 8.0) continue;

                if (!TryGetSegmentIntersectionParameters(sa.A, sa.B, sb.A, sb.B, out double t, out double u)) continue;
                // A crossing must be strictly inside both segments in parameter terms. Touching at
                // an endpoint does not count.
                if (t <= interiorTol || t >= 1.0 - interiorTol || u <= interiorTol || u >= 1.0 - interiorTol) continue;

                double aNearVertexMm = Math.Min(t * aLen, (1.0 - t) * aLen);
                double bNearVertexMm = Math.Min(u * bLen, (1.0 - u) * bLen);
                if (aNearVertexMm <= ignoreIntersectionFromVertexMm || bNearVertexMm <= ignoreIntersectionFromVertexMm)
                    continue;

                if (StrictSegmentsInteriorCross(sa.A, sa.B, sb.A, sb.B, interiorTol))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The same crossing test without the angle and vertex-distance filters, so it also reports
    /// crossings near corners and between nearly parallel edges.
    /// </summary>
    private bool HasStrictVisibleContourInteriorCross856(IsoPiece a, IsoPiece b, double tol)
    {
        var aSegments = GetContourBoundarySegmentsForCollision(a, tol);
        var bSegments = GetContourBoundarySegmentsForCollision(b, tol);
        if (aSegments.Count == 0 || bSegments.Count == 0) return false;

        double interiorTol = Math.Max(0.0005, Math.Min(0.01, tol * 0.02));
        var bGrid = new SegmentSpatialHashGrid(bSegments, 40.0);
        foreach (var sa in aSegments)
        {
            var candidates = bGrid.Query(sa, interiorTol + 0.05);
            foreach (var item in candidates)
            {
                var sb = item.Segment;
                if (StrictSegmentsInteriorCross(sa.A, sa.B, sb.A, sb.B, interiorTol))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks in both directions, so either piece can be the one inside the other.
    /// </summary>
    private bool HasManualVisualOuterContainment866(IsoPiece? a, IsoPiece? b, double tol)
    {
        if (a == null || b == null || ReferenceEquals(a, b)) return false;
        if (AreSameButterflyPair(a, b)) return false;

        // Se un pezzo vive tutto dentro la silhouette esterna di un altro,
        // e' contenimento pericoloso anche se nessuna misura e' < buffer.
        return IsPieceInsideOuterSilhouette866(a, b, tol) || IsPieceInsideOuterSilhouette866(b, a, tol);
    }

    private bool HasManualVisualOuterContainment870(IsoPiece? a, IsoPiece? b, double tol)
    {
        if (a == null || b == null || ReferenceEquals(a, b)) return false;
        if (AreSameButterflyPair(a, b)) return false;

        // Se la parte praticamente piu' piccola sta quasi tutta dentro la
        // silhouette esterna dell'altra, e' contenimento pericoloso: deve diventare rosso.
        if (HasManualVisualOuterContainment866(a, b, tol)) return true;

        return IsPieceMostlyInsideOuterSilhouette870(a, b, tol) ||
               IsPieceMostlyInsideOuterSilhouette870(b, a, tol);
    }

    /// <summary>
    /// Tests whether inner lies mostly within outer's outer silhouette. It samples inner's block
    /// plus its centre and counts points inside the polygon and points deeper than the inside
    /// distance. Example with 20 samples: the main rule needs the centre deep inside, 10 points
    /// inside and 5 deep. The fallback needs 15 inside and 6 deep.
    /// </summary>
    private bool IsPieceMostlyInsideOuterSilhouette870(IsoPiece inner, IsoPiece outer, double tol)
    {
        var innerBlock = GetCollisionOuterSilhouetteBlock866(inner, tol);
        var outerBlock = GetCollisionOuterSilhouetteBlock866(outer, tol);
        if (innerBlock == null || outerBlock == null || innerBlock.Count < 3 || outerBlock.Count < 3)
            return false;

        var innerBounds = GetContourBlockBounds(innerBlock);
        var outerBounds = GetContourBlockBounds(outerBlock);
        if (innerBounds.IsEmpty || outerBounds.IsEmpty) return false;

        var outerLoose = outerBounds;
        // A loose box test rejects far-apart pieces early. With tol 0.8 the box grows by 1.6.
        double loose = Math.Max(0.25, Math.Min(2.5, tol * 2.0));
        outerLoose.Inflate(loose, loose);
        if (!outerLoose.IntersectsWith(innerBounds)) return false;

        var samples = BuildContainmentSamples866(innerBlock);
        if (samples.Count == 0) return false;

        var centerPoint = new Point(innerBounds.Left + innerBounds.Width * 0.5,
                                    innerBounds.Top + innerBounds.Height * 0.5);
        // The centre is added to the samples, so it also counts toward the totals and the
        // thresholds.
        samples.Add(centerPoint);

        // A point counts as deep when it is farther than 0.6·tol from the outer contour, clamped
        // to 0.04..1.0. tol 0.8 gives 0.48.
        double inside = Math.Max(0.04, Math.Min(1.0, tol * 0.6));
        int insideCount = 0;
        int insideInteriorCount = 0;
        foreach (var p in samples)
        {
            if (!IsPointInsidePolygon(p, outerBlock)) continue;
            insideCount++;
            if (DistancePointToContourBlock(p, outerBlock) > inside)
                insideInteriorCount++;
        }

        bool centerInside = IsPointInsidePolygon(centerPoint, outerBlock) &&
                            DistancePointToContourBlock(centerPoint, outerBlock) > inside;

        int neededInterior = Math.Max(4, (int)Math.Ceiling(samples.Count * 0.50));
        int neededInside = Math.Max(2, (int)Math.Ceiling(samples.Count * 0.22));
        if (centerInside && insideCount >= neededInterior && insideInteriorCount >= neededInside)
            return true;

        // Fallback per pezzi sottili: se quasi tutti i vertici sono dentro, conta comunque.
        int neededSolid = Math.Max(5, (int)Math.Ceiling(samples.Count * 0.72));
        int neededInteriorSolid = Math.Max(2, (int)Math.Ceiling(samples.Count * 0.28));
        return insideCount >= neededSolid && insideInteriorCount >= neededInteriorSolid;
    }
}
