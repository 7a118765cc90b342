/*
 * Draws collision overlays on CutCanvas, both for single pieces and for the pieces in
 * _collisionVisualAuthorityPairs859. A single piece gets its closed contour blocks turned into one
 * even-odd screen geometry, filled with a tiled yellow hatch and outlined in dashed gold. A pair
 * gets red fill over its overlap, using one of two approaches: a scanline intersection of material
 * blocks, or grid sampling of outer silhouettes. Both approaches reduce to world-space rectangles
 * drawn by DrawCollisionRedWorldRun871, with caps on pairs and rectangles. Contact markers add red
 * segments and dots where boundary segments of two pieces touch within a tolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using PriveVia.Models;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one screen-space geometry from all closed contour blocks of a piece, for the
        /// yellow hatch fill. The group and each figure use EvenOdd, so a closed block lying inside
        /// another closed block becomes a hole instead of being filled twice. Returns
        /// Geometry.Empty for a null piece or when no block survives filtering.
        /// </summary>
        private Geometry BuildPieceScreenClosedGeometry839(IsoPiece p)
        {
            if (p == null) return Geometry.Empty;

            double tol = GetCollisionTolerance(0.05, 0.50);
            // Blocks need at least three points and must pass IsLikelyClosedCollisionBlock with
            // the same tolerance, so open chains are dropped before anything is drawn.
            var blocks = GetCollisionContourBlocks(p, tol)
                .Where(b => b != null && b.Count >= 3 && IsLikelyClosedCollisionBlock(b, tol))
                .ToList();

            if (blocks.Count == 0) return Geometry.Empty;

            var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
            foreach (var block in blocks)
            {
                // Points closer than 2% of the tolerance are removed, with the threshold floored
                // at 0.001 world units; for example, tol 0.5 gives a threshold of 0.01. A block
                // can fall below three points here and is then skipped.
                var cleanWorld = RemoveNearDuplicatePoints(block, Math.Max(0.001, tol * 0.02));
                if (cleanWorld.Count < 3) continue;

                var screen = cleanWorld.Select(WorldToScreen).ToList();
                // When the last screen point lies within 0.01 of the first, it is dropped, because
                // isClosed: true already joins the last vertex back to the first.
                if (screen.Count > 1 && (screen[0] - screen[screen.Count - 1]).Length < 0.01)
                    screen.RemoveAt(screen.Count - 1);
                if (screen.Count < 3) continue;

                var sg = new StreamGeometry { FillRule = FillRule.EvenOdd };
                using (var ctx = sg.Open())
                {
                    ctx.BeginFigure(screen[0], isFilled: true, isClosed: true);
                    ctx.PolyLineTo(screen.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
                }
                // Freezing makes the geometry read-only for rendering; if Freeze throws, the
                // unfrozen geometry is still added.
                try { sg.Freeze(); } catch { }
                group.Children.Add(sg);
            }

            // Every block may have been skipped after cleaning, so the empty result is returned
            // instead of a group with no children.
            if (group.Children.Count == 0) return Geometry.Empty;
            try { group.Freeze(); } catch { }
            return group;
        }

        /// <summary>
        /// Creates a 12-unit tile made of a translucent yellow square under two semi-opaque yellow
        /// diagonals. Absolute Viewport and Viewbox units with Stretch.None keep the tile at 12
        /// screen units whatever the size of the filled path. The Viewbox crops the diagonals,
        /// which start 2 units outside the tile, so the strokes run fully to the tile edges. Each
        /// call creates a new brush.
        /// </summary>
        private Brush CreateCollisionHatchBrush839()
        {
            double cell = 12;
            var fill = new SolidColorBrush(Color.FromArgb(42, 255, 235, 0));
            var stroke = new Pen(new SolidColorBrush(Color.FromArgb(145, 255, 235, 0)), 1);
            var drawing = new DrawingGroup();

            drawing.Children.Add(new GeometryDrawing(fill, null, new RectangleGeometry(new Rect(0, 0, cell, cell))));
            drawing.Children.Add(new GeometryDrawing(null, stroke, new LineGeometry(new Point(-2, cell), new Point(cell, -2))));
            drawing.Children.Add(new GeometryDrawing(null, stroke, new LineGeometry(new Point(cell / 3.0, cell + 2), new Point(cell + 2, cell / 3.0))));

            var brush = new DrawingBrush(drawing)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, cell, cell),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, cell, cell),
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None
            };
            try { brush.Freeze(); } catch { }
            return brush;
        }

        /// <summary>
        /// Builds a single closed screen figure from the piece's outer silhouette block. It rejects
        /// outlines whose bounds are under 1 world unit in either dimension, whose area is below 8,
        /// or whose area-to-bounding-box ratio falls outside 0.03 to 1.08. For example, a block of
        /// area 50 in 10 by 10 bounds has ratio 0.5 and passes, while a sliver of area 2 fails the
        /// area test.
        /// </summary>
        private Geometry BuildCollisionOuterSilhouetteScreenGeometry866(IsoPiece p)
        {
            if (p == null) return Geometry.Empty;

            double tol = GetCollisionTolerance(0.05, 0.50);
            var blockWorld = GetCollisionOuterSilhouetteBlock866(p, tol);
            if (blockWorld == null || blockWorld.Count < 3) return Geometry.Empty;

            var cleanWorld = RemoveNearDuplicatePoints(blockWorld, Math.Max(0.001, tol * 0.02));
            if (cleanWorld.Count < 3) return Geometry.Empty;
            var bounds = GetContourBlockBounds(cleanWorld);
            if (bounds.IsEmpty || bounds.Width < 1 || bounds.Height < 1) return Geometry.Empty;
            double area = Math.Abs(GetContourBlockArea(cleanWorld));
            // The bounding-box area is floored at 1 so the ratio never divides by zero.
            double fill = area / Math.Max(1.0, bounds.Width * bounds.Height);
            if (area < 8 || fill < 0.03 || fill > 1.08) return Geometry.Empty;

            var screen = cleanWorld.Select(WorldToScreen).ToList();
            if (screen.Count < 3) return Geometry.Empty;

            // Nonzero filling means loops where the outline crosses itself are still filled rather
            // than left as holes.
            var sg = new StreamGeometry { FillRule = FillRule.Nonzero };
            using (var ctx = sg.Open())
            {
                ctx.BeginFigure(screen[0], isFilled: true, isClosed: true);
                ctx.PolyLineTo(screen.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
            }

            try { sg.Freeze(); } catch { }
            return sg;
        }
        /// <summary>
        /// Runs the scanline red fill for each authority pair. It skips pairs with a missing piece,
        /// pairs AreSameButterflyPair matches, and pairs where either piece fails
        /// ShouldDrawCollisionOverlayForPiece855. It iterates over a copy of the list, so changes
        /// to the field during drawing do not disturb the loop; maxRowsPerPair caps rectangles per
        /// pair, not in total.
        /// </summary>
        private void DrawCollisionUnifiedPairOverlapFill872(int maxRowsPerPair)
        {
            if (_collisionVisualAuthorityPairs859 == null ||
                _collisionVisualAuthorityPairs859.Count == 0 ||
                maxRowsPerPair <= 0)
                return;

            int pairCount = 0;
            foreach (var pair in _collisionVisualAuthorityPairs859.ToList())
            {
                // Every pair examined counts, skipped ones included, so the 160 limit bounds the
                // work rather than the number of pairs drawn.
                if (++pairCount > 160)
                    return;

                if (pair.A == null || pair.B == null)
                    continue;

                if (AreSameButterflyPair(pair.A, pair.B))
                    continue;

                if (!ShouldDrawCollisionOverlayForPiece855(pair.A) ||
                    !ShouldDrawCollisionOverlayForPiece855(pair.B))
                    continue;

                DrawCollisionUnifiedPairOverlapFill872(pair.A, pair.B, maxRowsPerPair);
            }
        }

        /// <summary>
        /// Fills where the material blocks of both pieces overlap, by scanning horizontal rows. Row
        /// spacing is derived from _scale and then widened until the estimated row count fits
        /// maxRows. On each row, the spans inside A and inside B are intersected pairwise, clipped
        /// to the overlap box, and drawn as thin red rectangles. Returns how many rectangles were
        /// added to CutCanvas.
        /// </summary>
        private int DrawCollisionUnifiedPairOverlapFill872(IsoPiece a, IsoPiece b, int maxRows)
        {
            if (a == null || b == null || maxRows <= 0)
                return 0;

            double tol = GetCollisionTolerance(0.05, 0.50);

            var aBlocks = GetCollisionOverlayMaterialBlocks872(a, tol);
            var bBlocks = GetCollisionOverlayMaterialBlocks872(b, tol);

            // الاصطدام الأحمر هنا يرسم تقاطع مواد القطعتين نفسها: materialA ∧ materialB.
            // إذا لم توجد مواد لأي من القطعتين، لا يوجد رسم.
            if (aBlocks.Count == 0 || bBlocks.Count == 0)
                return 0;

            var aBounds = GetCollisionOverlayBlocksBounds872(aBlocks);
            var bBounds = GetCollisionOverlayBlocksBounds872(bBlocks);
            if (aBounds.IsEmpty || bBounds.IsEmpty)
                return 0;

            // Comparing bounding boxes first gives a cheap rejection: pieces whose boxes share
            // less than 0.03 in either direction draw nothing.
            var overlap = aBounds;
            overlap.Intersect(bBounds);
            if (overlap.IsEmpty || overlap.Width < 0.03 || overlap.Height < 0.03)
                return 0;

            // The box grows by 35% of the tolerance, clamped to 0.05..0.55, so edges that only
            // touch within tolerance still get rows; for example, tol 0.4 adds 0.14 on each side.
            double expand = Math.Max(0.05, Math.Min(0.55, tol * 0.35));
            overlap.Inflate(expand, expand);

            // World steps shrink as _scale grows. With _scale 2, fillStep is max(0.20, 0.225) =
            // 0.225 and minWorld starts at max(0.225, 0.55) = 0.55. An overlap whose smaller side
            // is 1 then lowers minWorld to max(0.225, 0.25) = 0.25.
            double safeScale = Math.Max(0.0001, _scale);
            double fillStep = Math.Max(0.20, 0.45 / safeScale);
            double minWorld = Math.Max(fillStep, 1.1 / safeScale);
            double smallest = Math.Min(overlap.Width, overlap.Height);
            if (smallest > 0.02)
                minWorld = Math.Min(minWorld, Math.Max(fillStep, smallest / 4.0));

            int estRows = Math.Max(1, (int)Math.Ceiling(overlap.Height / minWorld));
            // Each pass widens the row pitch by 18% until the rows fit or the pitch reaches 40.
            // For example, with height 10, pitch 0.25 and maxRows 20, the estimate goes 40, 34,
            // 29, 25, 21 and finally 18 at a pitch of about 0.572.
            while (estRows > maxRows && minWorld < 40.0)
            {
                minWorld *= 1.18;
                estRows = Math.Max(1, (int)Math.Ceiling(overlap.Height / minWorld));
            }

            // Each rectangle reaches 0.58 pitch above and below its row, making bands 1.16 pitches
            // tall, so consecutive rows overlap by 0.16 pitch and leave no gaps.
            double sampleStep = minWorld * 0.58;
            double mergeTol = Math.Max(0.01, 0.35 / safeScale);
            double minSpan = Math.Max(0.08, 0.45 / safeScale);

            var fill = new SolidColorBrush(Color.FromArgb(210, 255, 0, 0));
            Brush stroke = null;

            int drawn = 0;
            int loops = 0;
            // This bounds the row loop separately from maxRows, because rows without spans draw
            // nothing and do not count toward drawn.
            int maxLoops = Math.Max(1600, maxRows * 3);

            for (double y = overlap.Top + sampleStep; y <= overlap.Bottom + 0.0001; y += minWorld)
            {
                if (++loops > maxLoops)
                    break;

                var aSpans = GetCollisionHorizontalSpans872(aBlocks, y, mergeTol, minSpan);
                if (aSpans.Count == 0)
                    continue;

                var bSpans = GetCollisionHorizontalSpans872(bBlocks, y, mergeTol, minSpan);
                if (bSpans.Count == 0)
                    continue;

                foreach (var sa in aSpans)
                {
                    foreach (var sb in bSpans)
                    {
                        // The common part of two spans is the larger start and the smaller end,
                        // then clipped to the inflated box; for example, A (1, 5) and B (3, 8)
                        // give (3, 5).
                        double x1 = Math.Max(Math.Max(sa.Item1, sb.Item1), overlap.Left);
                        double x2 = Math.Min(Math.Min(sa.Item2, sb.Item2), overlap.Right);

                        if (x2 - x1 < minSpan)
                            continue;

                        drawn += DrawCollisionRedWorldRun871(
                            x1,
                            x2,
                            y - sampleStep,
                            y + sampleStep,
                            fill,
                            stroke);

                        if (drawn >= maxRows)
                            return drawn;
                    }
                }
            }

            return drawn;
        }

        /// <summary>
        /// Unions the bounds of all non-empty blocks and returns Rect.Empty when none has bounds,
        /// which makes the caller stop.
        /// </summary>
        private Rect GetCollisionOverlayBlocksBounds872(List<List<Point>> blocks)
        {
            Rect result = Rect.Empty;
            if (blocks == null)
                return result;

            foreach (var block in blocks)
            {
                var bounds = GetContourBlockBounds(block);
                if (bounds.IsEmpty)
                    continue;

                if (result.IsEmpty)
                    result = bounds;
                else
                    result.Union(bounds);
            }

            return result;
        }

        /// <summary>
        /// Returns the x intervals where the horizontal line at y lies inside any block. Edge
        /// crossings are paired even-odd within each block, and intervals from all blocks are then
        /// merged when they touch or overlap within mergeTol. Intervals shorter than minSpan are
        /// dropped.
        /// </summary>
        private List<(double Start, double End)> GetCollisionHorizontalSpans872(
            List<List<Point>> blocks,
            double y,
            double mergeTol,
            double minSpan)
        {
            var result = new List<(double, double)>();
            if (blocks == null || blocks.Count == 0)
                return result;

            foreach (var block in blocks)
            {
                if (block == null || block.Count < 3)
                    continue;

                var xs = new List<double>();
                // j trails i by one and starts at the last vertex, so the closing edge from the
                // last point back to the first is tested as well.
                for (int i = 0, j = block.Count - 1; i < block.Count; j = i++)
                {
                    var p1 = block[j];
                    var p2 = block[i];

                    if (double.IsNaN(p1.X) || double.IsNaN(p1.Y) ||
                        double.IsNaN(p2.X) || double.IsNaN(p2.Y) ||
                        double.IsInfinity(p1.X) || double.IsInfinity(p1.Y) ||
                        double.IsInfinity(p2.X) || double.IsInfinity(p2.Y))
                        continue;

                    // The half-open test counts an edge only when y lies in [lower Y, upper Y), so
                    // a vertex where the outline passes through the line is counted once, and
                    // horizontal edges never count.
                    bool cross =
                        (p1.Y <= y && p2.Y > y) ||
                        (p2.Y <= y && p1.Y > y);

                    if (!cross)
                        continue;

                    double dy = p2.Y - p1.Y;
                    if (Math.Abs(dy) < 0.000001)
                        continue;

                    double t = (y - p1.Y) / dy;
                    if (t < -0.000001 || t > 1.000001)
                        continue;

                    xs.Add(p1.X + t * (p2.X - p1.X));
                }

                // A block crossed fewer than twice yields no interval; with an odd count, the
                // pairing loop below leaves the last crossing unpaired.
                if (xs.Count < 2)
                    continue;

                xs.Sort();
                // Crossings within mergeTol of the previously kept one are dropped, collapsing
                // repeated hits from neighbouring edges into one.
                var compact = new List<double>();
                foreach (var x in xs)
                {
                    if (compact.Count == 0 || Math.Abs(x - compact[compact.Count - 1]) > mergeTol)
                        compact.Add(x);
                }

                // Sorted crossings are paired 0-1, 2-3 and so on. A square from x 0 to 4 yields
                // (0, 4), and a ring yields one interval on each side of its hole.
                for (int i = 0; i + 1 < compact.Count; i += 2)
                {
                    double x1 = compact[i];
                    double x2 = compact[i + 1];
                    if (x2 - x1 >= minSpan)
                        result.Add((x1, x2));
                }
            }

            if (result.Count <= 1)
                return result;

            // Spans from separate blocks are sorted by start and joined when a start lies within
            // mergeTol of the running end. With mergeTol 0.35, (0, 4) and (4.2, 6) become (0, 6),
            // while (4.5, 6) stays separate.
            result.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            var merged = new List<(double, double)>();
            foreach (var span in result)
            {
                if (merged.Count == 0 || span.Item1 > merged[merged.Count - 1].Item2 + mergeTol)
                {
                    merged.Add(span);
                }
                else
                {
                    var prev = merged[merged.Count - 1];
                    merged[merged.Count - 1] = (prev.Item1, Math.Max(prev.Item2, span.Item2));
                }
            }

            return merged;
        }

        /// <summary>
        /// Grid-sampling counterpart of the scanline pass, working on the outer silhouettes of both
        /// pieces; it uses the same pair filters but stops after 140 pairs.
        /// </summary>
        private void DrawCollisionSampledPairOverlapFill871(int maxCellsPerPair)
        {
            if (_collisionVisualAuthorityPairs859 == null ||
                _collisionVisualAuthorityPairs859.Count == 0 ||
                maxCellsPerPair <= 0)
                return;

            int pairCount = 0;
            foreach (var pair in _collisionVisualAuthorityPairs859.ToList())
            {
                if (++pairCount > 140)
                    return;

                if (pair.A == null || pair.B == null)
                    continue;

                if (AreSameButterflyPair(pair.A, pair.B))
                    continue;

                if (!ShouldDrawCollisionOverlayForPiece855(pair.A) ||
                    !ShouldDrawCollisionOverlayForPiece855(pair.B))
                    continue;

                DrawCollisionSampledPairOverlapFill871(pair.A, pair.B, maxCellsPerPair);
            }
        }

        /// <summary>
        /// Tests the centre of each grid cell in the overlap box against both silhouettes and joins
        /// consecutive hits in a row into one red rectangle. A centre outside the outlines still
        /// counts when it lies within the snap distance of both contours, which keeps touching
        /// edges visible. Returns the rectangle count and stops once maxCells is reached.
        /// </summary>
        private int DrawCollisionSampledPairOverlapFill871(IsoPiece a, IsoPiece b, int maxCells)
        {
            if (a == null || b == null || maxCells <= 0)
                return 0;

            double tol = GetCollisionTolerance(0.05, 0.50);
            var aBlock = GetCollisionOuterSilhouetteBlock866(a, tol);
            var bBlock = GetCollisionOuterSilhouetteBlock866(b, tol);

            if (aBlock == null || bBlock == null || aBlock.Count < 3 || bBlock.Count < 3)
                return 0;

            var aBounds = GetContourBlockBounds(aBlock);
            var bBounds = GetContourBlockBounds(bBlock);
            if (aBounds.IsEmpty || bBounds.IsEmpty)
                return 0;

            var overlap = aBounds;
            overlap.Intersect(bBounds);

            if (overlap.IsEmpty || overlap.Width < 0.05 || overlap.Height < 0.05)
                return 0;

            double expand = Math.Max(0.08, Math.Min(0.80, tol * 0.45));
            overlap.Inflate(expand, expand);

            double safeScale = Math.Max(0.0001, _scale);
            // With _scale 2, the base step is max(0.35, 1.75) = 1.75. An overlap whose smaller
            // side is 3 lowers it to max(0.35, 1.0) = 1.0, giving at least three cells across. The
            // step then widens by 18% while the cell estimate exceeds maxCells, up to a step of
            // 80.
            double minWorldStep = Math.Max(0.35, 3.5 / safeScale);
            double smallest = Math.Min(overlap.Width, overlap.Height);

            if (smallest > 0.10)
                minWorldStep = Math.Min(minWorldStep, Math.Max(0.35, smallest / 3.0));

            int estimatedCells = EstimateCollisionSampleCells871(overlap, minWorldStep);
            while (estimatedCells > maxCells && minWorldStep < 80.0)
            {
                minWorldStep *= 1.18;
                estimatedCells = EstimateCollisionSampleCells871(overlap, minWorldStep);
            }

            // Cell centres sit half a step in from the box edges, so each cell covers its centre
            // plus or minus half.
            double half = minWorldStep * 0.5;
            var fillAuthority = new SolidColorBrush(Color.FromArgb(150, 255, 0, 0));
            var fillConfirmed = new SolidColorBrush(Color.FromArgb(210, 255, 30, 30));

            int drawn = 0;

            for (double y = overlap.Top + half; y <= overlap.Bottom + 0.0001; y += minWorldStep)
            {
                bool runOpen = false;
                double runX1 = overlap.Left;
                double runX2 = overlap.Left;

                for (double x = overlap.Left + half; x <= overlap.Right + 0.0001; x += minWorldStep)
                {
                    var pt = new Point(x, y);
                    bool inside = IsPointInsidePolygon(pt, aBlock) && IsPointInsidePolygon(pt, bBlock);

                    if (!inside)
                    {
                        // The snap distance is 35% of the step, clamped to 0.10..1.15; for
                        // example, a step of 1.0 gives 0.35.
                        double snap = Math.Max(0.10, Math.Min(1.15, minWorldStep * 0.35));
                        bool aNear = DistancePointToContourBlock(pt, aBlock) <= snap;
                        bool bNear = DistancePointToContourBlock(pt, bBlock) <= snap;
                        if (aNear && bNear)
                            inside = true;
                    }

                    if (inside)
                    {
                        // A run starts at the left edge of its first inside cell, and its right
                        // edge advances with each further inside cell; both edges are clamped to
                        // the overlap box.
                        if (!runOpen)
                        {
                            runOpen = true;
                            runX1 = Math.Max(overlap.Left, x - half);
                        }

                        runX2 = Math.Min(overlap.Right, x + half);
                    }
                    else if (runOpen)
                    {
                        // An outside cell ends the open run and draws it as one rectangle.
                        drawn += DrawCollisionRedWorldRun871(
                            runX1,
                            runX2,
                            y - half,
                            y + half,
                            fillAuthority,
                            fillConfirmed);

                        if (drawn >= maxCells)
                            return drawn;

                        runOpen = false;
                    }
                }

                // A run still open at the end of a row reaches the right side of the box and is
                // drawn here.
                if (runOpen)
                {
                    drawn += DrawCollisionRedWorldRun871(
                        runX1,
                        runX2,
                        y - half,
                        y + half,
                        fillAuthority,
                        fillConfirmed);

                    if (drawn >= maxCells)
                        return drawn;
                }
            }

            return drawn;
        }

        /// <summary>
        /// Counts cells as the ceiling of width and height over the step, each at least 1; for
        /// example, a 3.5 by 2 box with step 1 gives 4 × 2 = 8.
        /// </summary>
        private int EstimateCollisionSampleCells871(Rect overlap, double stepWorld)
        {
            if (overlap.IsEmpty || stepWorld <= 0.0001)
                return 0;

            int w = Math.Max(1, (int)Math.Ceiling(overlap.Width / stepWorld));
            int h = Math.Max(1, (int)Math.Ceiling(overlap.Height / stepWorld));
            return w * h;
        }

        /// <summary>
        /// Converts a world rectangle to a screen Rectangle on CutCanvas using two opposite
        /// corners. Taking the minimum and absolute values keeps the rectangle valid whichever way
        /// the screen axes run. Returns 1 when a rectangle is added and 0 when the input is
        /// inverted or thinner than 0.45 screen units, so callers can count it.
        /// </summary>
        private int DrawCollisionRedWorldRun871(double x1, double x2, double y1, double y2, Brush fill, Brush stroke)
        {
            if (x2 <= x1 || y2 <= y1)
                return 0;

            var a = WorldToScreen(new Point(x1, y1));
            var b = WorldToScreen(new Point(x2, y2));

            double left = Math.Min(a.X, b.X);
            double top = Math.Min(a.Y, b.Y);
            double width = Math.Abs(b.X - a.X);
            double height = Math.Abs(b.Y - a.Y);

            if (width < 0.45 || height < 0.45)
                return 0;

            var rect = new Rectangle
            {
                Width = width,
                Height = height,
                Fill = fill,
                Stroke = stroke,
                StrokeThickness = stroke == null ? 0 : GetCollisionDebugScreenThickness(0.25),
                Opacity = 0.82,
                IsHitTestVisible = false
            };

            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);
            CutCanvas.Children.Add(rect);
            return 1;
        }
        /// <summary>
        /// Draws red contact markers for authority pairs, using the same null, butterfly and
        /// per-piece filters as the fill passes. It has no fixed pair limit and stops only when the
        /// marker budget is spent.
        /// </summary>
        private void DrawCollisionAuthorityPairContactMarkers861(double contactTol, int maxMarkers)
        {
            if (_collisionVisualAuthorityPairs859 == null ||
                _collisionVisualAuthorityPairs859.Count == 0 ||
                maxMarkers <= 0)
                return;

            // drawn holds the remaining budget shared by all pairs. Each call receives what is
            // left, and its result is subtracted, so maxMarkers caps the total; the contact
            // tolerance passed on is at least 0.45.
            int drawn = maxMarkers;

            foreach (var pair in _collisionVisualAuthorityPairs859.ToList())
            {
                if (drawn <= 0)
                    return;

                if (pair.A == null || pair.B == null)
                    continue;

                if (AreSameButterflyPair(pair.A, pair.B))
                    continue;

                if (!ShouldDrawCollisionOverlayForPiece855(pair.A) ||
                    !ShouldDrawCollisionOverlayForPiece855(pair.B))
                    continue;

                string pairReason = GetCollisionVisualAuthorityPairReason873(pair.A, pair.B);
                string pairKind = NormalizeCollisionRedMode874(pairReason);

                // تداخل المواد والاحتواء لا يرسمان علامات اتصال حمراء.
                if (pairKind == "material-overlap" || pairKind == "containment")
                    continue;

                drawn -= DrawCollisionContactMarkers839(pair.A, pair.B, Math.Max(contactTol, 0.45), drawn);
            }
        }
        /// <summary>
        /// Compares every boundary segment of A with every segment of B, so the cost grows with the
        /// product of the segment counts. Two segments count as a contact when they intersect or,
        /// failing that, when their distance is within contactTol. Each contact draws one marker,
        /// and the loops stop once maxMarkers markers are drawn.
        /// </summary>
        private int DrawCollisionContactMarkers839(IsoPiece a, IsoPiece b, double contactTol, int maxMarkers)
        {
            if (a == null || b == null || maxMarkers <= 0) return 0;

            var aSegs = GetContourBoundarySegmentsForCollision(a, contactTol);
            var bSegs = GetContourBoundarySegmentsForCollision(b, contactTol);
            if (aSegs.Count == 0 || bSegs.Count == 0) return 0;

            int drawn = 0;
            foreach (var sa in aSegs)
            {
                foreach (var sb in bSegs)
                {
                    bool hasExactIntersection = BasicSegmentsIntersect(sa.A, sa.B, sb.A, sb.B);
                    double d = hasExactIntersection ? 0.0 : SegmentToSegmentDistanceNoIntersect(sa.A, sa.B, sb.A, sb.B);
                    if (!hasExactIntersection && d > contactTol) continue;

                    DrawCollisionContactSegment839(sa, sb);
                    drawn++;
                    if (drawn >= maxMarkers) return drawn;
                }
            }
            return drawn;
        }

        /// <summary>
        /// Draws both contacting segments as red lines and places a white-edged red dot midway
        /// between the closest points of the two segments. The dot is positioned by offsetting its
        /// centre by the radius.
        /// </summary>
        private void DrawCollisionContactSegment839(Segment2D sa, Segment2D sb)
        {
            var p1 = WorldToScreen(sa.A);
            var p2 = WorldToScreen(sa.B);
            var p3 = WorldToScreen(sb.A);
            var p4 = WorldToScreen(sb.B);

            var pa = ClosestPointOnSegmentToSegment(sa.A, sa.B, sb.A, sb.B, out var pb);
            var q1 = WorldToScreen(pa);
            var q2 = WorldToScreen(pb);
            var mid = new Point((q1.X + q2.X) / 2.0, (q1.Y + q2.Y) / 2.0);

            var red = new SolidColorBrush(Color.FromArgb(235, 255, 0, 0));
            double thickness = GetCollisionDebugScreenThickness(1.35);

            CutCanvas.Children.Add(new Line { X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y, Stroke = red, StrokeThickness = thickness, Opacity = 0.90, IsHitTestVisible = false });
            CutCanvas.Children.Add(new Line { X1 = p3.X, Y1 = p3.Y, X2 = p4.X, Y2 = p4.Y, Stroke = red, StrokeThickness = thickness, Opacity = 0.90, IsHitTestVisible = false });

            double r = GetCollisionDebugScreenRadius(3.2);
            var dot = new Ellipse { Width = r * 2, Height = r * 2, Fill = new SolidColorBrush(Color.FromArgb(230, 255, 0, 0)), Stroke = Brushes.White, StrokeThickness = 0.65, Opacity = 0.95, IsHitTestVisible = false };
            Canvas.SetLeft(dot, mid.X - r);
            Canvas.SetTop(dot, mid.Y - r);
            CutCanvas.Children.Add(dot);
        }

        private void DrawCollisionBox(IsoPiece p, Rect b)
        {
            // التداخل الأصفر يُرسم بهندسة القطعة نفسها: كل boundary مغلق -> fill واحد موحد،
            // فيبقى داخل outline القطعة الحقيقي.
            DrawCollisionPieceFill839(p);
        }

        /// <summary>
        /// Adds the hatched, gold-dashed fill when the piece has closed geometry, then always calls
        /// DrawCollisionPieceBoundaryEmphasis861 and tells it whether the fill was drawn. The
        /// ReferenceEquals and Bounds checks together treat an empty result from
        /// BuildPieceScreenClosedGeometry839 as nothing to draw.
        /// </summary>
        private void DrawCollisionPieceFill839(IsoPiece p)
        {
            bool drewAny = false;
            var fullPieceGeometry = BuildPieceScreenClosedGeometry839(p);
            if (!ReferenceEquals(fullPieceGeometry, Geometry.Empty) && !fullPieceGeometry.Bounds.IsEmpty)
            {
                var fillPath = new Path
                {
                    Data = fullPieceGeometry,
                    Fill = CreateCollisionHatchBrush839(),
                    Stroke = Brushes.Gold,
                    StrokeThickness = GetCollisionDebugScreenThickness(0.85),
                    StrokeDashArray = new DoubleCollection { 7, 4 },
                    Opacity = 0.95,
                    IsHitTestVisible = false
                };
                CutCanvas.Children.Add(fillPath);
                drewAny = true;
            }

            DrawCollisionPieceBoundaryEmphasis861(p, drewAny);
        }
    }
}
