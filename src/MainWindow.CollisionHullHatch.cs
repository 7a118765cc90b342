/*
 * Draws collision debug overlays onto CutCanvas for document pieces, all positioned through
 * WorldToScreen and sized by the current _scale, so they must be drawn again whenever the view
 * changes. Piece outlines come from GetContourBoundarySegmentsForCollision with the same tolerance
 * call everywhere, and feed the dashed boundary emphasis, the convex-hull fallback geometry and
 * the 45-degree scanline hatch. Closed material blocks are rebuilt by chaining contour blocks end
 * to end, then nested blocks are dropped before hatching. Hatch density is capped by a line budget
 * from the piece's on-screen size, and pair overlays are capped by a caller-supplied budget over
 * _collisionVisualAuthorityPairs859.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using PriveVia.Models;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Closed-fill pieces get a fainter, thinner, longer-dashed outline (alpha 185, base
        /// thickness 1.15, dash 9/5, opacity 0.72), so the fill stays readable. Pieces without a
        /// fill get a stronger outline (alpha 235, 2.15, dash 6/3, opacity 0.95). One brush and one
        /// dash collection are shared by every line drawn in a call.
        /// </summary>
        private void DrawCollisionPieceBoundaryEmphasis861(IsoPiece p, bool hasClosedFill)
        {
            if (p == null) return;

            // The other boundary and hatch methods here make the same tolerance call, so they all
            // work from the same segment set for a piece.
            double tol = GetCollisionTolerance(0.05, 0.5);
            List<Segment2D> boundary = GetContourBoundarySegmentsForCollision(p, tol);
            if (boundary.Count == 0) return;

            System.Windows.Media.SolidColorBrush yellowBrush =
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(hasClosedFill ? (byte)185 : (byte)235, 255, 215, 0));

            double thickness =
                GetCollisionDebugScreenThickness(hasClosedFill ? 1.15 : 2.15);

            System.Windows.Media.DoubleCollection dash =
                hasClosedFill
                    ? new System.Windows.Media.DoubleCollection { 9, 5 }
                    : new System.Windows.Media.DoubleCollection { 6, 3 };

            foreach (Segment2D seg in boundary)
            {
                System.Windows.Point a = WorldToScreen(seg.A);
                System.Windows.Point b = WorldToScreen(seg.B);
                // Segments that project to under 0.35 screen units are skipped, so a zoomed-out
                // piece does not add many almost invisible Line elements.
                if ((a - b).Length < 0.35) continue;

                System.Windows.Shapes.Line outerLine =
                    new System.Windows.Shapes.Line
                    {
                        X1 = a.X,
                        Y1 = a.Y,
                        X2 = b.X,
                        Y2 = b.Y,
                        Stroke = yellowBrush,
                        StrokeThickness = thickness,
                        StrokeDashArray = dash,
                        StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                        StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                        Opacity = hasClosedFill ? 0.72 : 0.95,
                        IsHitTestVisible = false
                    };

                // Each segment becomes its own Line child. This method only adds to the canvas and
                // never removes earlier children.
                CutCanvas.Children.Add(outerLine);
            }
        }
        /// <summary>
        /// The early return on an empty authority set comes before any per-piece work. Pieces on
        /// the parking shelf are left out, as are pieces the 855 filter rejects and pieces with
        /// empty render bounds.
        /// </summary>
        private void DrawCollisionAuthorityPiecePostOverlay862(Rect visibleWorld)
        {
            if (_doc == null || _collisionVisualAuthorityPieces855.Count == 0) return;

            foreach (IsoPiece piece in _doc.Pieces)
            {
                if (piece == null) continue;
                if (_parkingShelfPieces.Contains(piece)) continue;
                if (!ShouldDrawCollisionOverlayForPiece855(piece)) continue;

                Rect bounds = GetPieceRenderBounds(piece);
                if (bounds.IsEmpty) continue;

                // An empty visibleWorld turns culling off, so every remaining piece is drawn.
                // Otherwise only pieces whose render bounds touch the visible world rectangle are
                // drawn.
                if (!visibleWorld.IsEmpty && !visibleWorld.IntersectsWith(bounds))
                    continue;

                DrawCollisionPiecePostOverlay862(piece);
            }
        }

        private void DrawCollisionPiecePostOverlay862(IsoPiece p)
        {
            // Passes false as the flag, so the post overlay is always drawn in the no-fill style.
            if (p == null) return;

            DrawCollisionPieceBoundaryPostEmphasis862(p, false);
        }

        // ============================================================
        // 863: FALLBACK RECOVERED-HULL RED SHAPE
        // ============================================================

        private System.Windows.Media.Geometry BuildCollisionFallbackScreenHullGeometry863(IsoPiece p)
        {
            // Returns a closed screen-space polygon: the convex hull of the piece's boundary
            // segment endpoints. It returns Geometry.Empty whenever a step finds too few points,
            // too little area or an implausible hull, so callers can test for Empty instead of
            // null.
            if (p == null) return System.Windows.Media.Geometry.Empty;

            double tol = GetCollisionTolerance(0.05, 0.5);
            List<Segment2D> boundary = GetContourBoundarySegmentsForCollision(p, tol);
            if (boundary.Count == 0) return System.Windows.Media.Geometry.Empty;

            List<System.Windows.Point> worldPts =
                new List<System.Windows.Point>();

            // Both endpoints of every segment go in, and near-duplicates are merged, so shared
            // corners between adjacent segments count once.
            foreach (Segment2D seg in boundary)
            {
                AddCollisionFallbackHullPoint863(worldPts, seg.A);
                AddCollisionFallbackHullPoint863(worldPts, seg.B);
            }

            if (worldPts.Count < 3) return System.Windows.Media.Geometry.Empty;

            List<System.Windows.Point> hull =
                BuildCollisionConvexHull863(worldPts);

            if (hull.Count < 3) return System.Windows.Media.Geometry.Empty;

            // A hull area under 1 world unit squared means the points are nearly collinear, and
            // the result is rejected.
            double polygonArea =
                Math.Abs(GetCollisionPolygonArea863(hull));

            // The hull of points lying inside the world bounds cannot be larger than those bounds.
            // An area above 1.25 times the bounds area therefore means the boundary points reach
            // outside ComputePieceBoundsWorld. For example, bounds of 10x10 give 100, and a hull
            // of 130 exceeds the limit of 125.
            Rect worldBounds = ComputePieceBoundsWorld(p);

            if (polygonArea < 1.0 || worldBounds.IsEmpty)
                return System.Windows.Media.Geometry.Empty;

            // The floor of 1.0 keeps the ratio test meaningful when the bounds have zero width or
            // height.
            double boundsArea =
                Math.Max(1.0, worldBounds.Width * worldBounds.Height);

            if (polygonArea > boundsArea * 1.25)
                return System.Windows.Media.Geometry.Empty;

            List<System.Windows.Point> screenHull =
                hull.Select(WorldToScreen).ToList();

            if (screenHull.Count < 3)
                return System.Windows.Media.Geometry.Empty;

            // The geometry holds a single non-self-intersecting convex figure, so even-odd fills
            // it just as nonzero would.
            System.Windows.Media.StreamGeometry g =
                new System.Windows.Media.StreamGeometry
                {
                    FillRule = System.Windows.Media.FillRule.EvenOdd
                };

            using (System.Windows.Media.StreamGeometryContext ctx = g.Open())
            {
                // The figure is filled and closed, so PolyLineTo needs only the remaining hull
                // points. Closing back to the first point is implicit.
                ctx.BeginFigure(screenHull[0], isFilled: true, isClosed: true);
                ctx.PolyLineTo(screenHull.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
            }

            try
            {
                // Freezing makes the geometry read-only and cheaper to render. If freezing fails,
                // the unfrozen geometry is still returned.
                g.Freeze();
            }
            catch
            {
                // Best effort only.
            }

            return g;
        }

        private void AddCollisionFallbackHullPoint863(
            List<System.Windows.Point> points,
            System.Windows.Point p)
        {
            // Points with NaN or infinite coordinates are dropped. A point is also dropped when it
            // lies within 0.02 on both axes of a point already kept, which is a square test and
            // not a distance test. The scan is linear per call, so filling the list is quadratic
            // in the number of endpoints.
            if (points == null) return;

            if (double.IsNaN(p.X) || double.IsNaN(p.Y) ||
                double.IsInfinity(p.X) || double.IsInfinity(p.Y))
                return;

            foreach (System.Windows.Point existing in points)
            {
                if (Math.Abs(existing.X - p.X) <= 0.02 &&
                    Math.Abs(existing.Y - p.Y) <= 0.02)
                    return;
            }

            points.Add(p);
        }

        private List<System.Windows.Point> BuildCollisionConvexHull863(
            List<System.Windows.Point> points)
        {
            // Monotone-chain hull: points are sorted by X then Y, then a lower and an upper chain
            // are built. Each chain pops its last point while the turn to the new point is not
            // strictly counterclockwise, so collinear points are removed. Lists of three or fewer
            // points come back sorted, not in hull order.
            List<System.Windows.Point> pts =
                points
                    .OrderBy(pt => pt.X)
                    .ThenBy(pt => pt.Y)
                    .ToList();

            // Example: the square (0,0),(0,1),(1,0),(1,1) sorts to that order. The lower chain
            // ends as (0,0),(1,0),(1,1) and the upper chain as (1,1),(0,1),(0,0).
            if (pts.Count <= 3)
                return pts;

            List<System.Windows.Point> lower =
                new List<System.Windows.Point>();

            foreach (System.Windows.Point p in pts)
            {
                while (lower.Count >= 2 &&
                       CollisionHullCross863(
                           lower[lower.Count - 2],
                           lower[lower.Count - 1],
                           p) <= 0)
                {
                    lower.RemoveAt(lower.Count - 1);
                }

                lower.Add(p);
            }

            List<System.Windows.Point> upper =
                new List<System.Windows.Point>();

            for (int i = pts.Count - 1; i >= 0; i--)
            {
                System.Windows.Point p = pts[i];

                while (upper.Count >= 2 &&
                       CollisionHullCross863(
                           upper[upper.Count - 2],
                           upper[upper.Count - 1],
                           p) <= 0)
                {
                    upper.RemoveAt(upper.Count - 1);
                }

                upper.Add(p);
            }

            // The last point of each chain is the first point of the other, so each is removed
            // before joining. The square example gives (0,0),(1,0),(1,1),(0,1). If all points are
            // collinear, the result has 2 points, which the caller rejects.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);

            lower.AddRange(upper);

            return lower;
        }

        private double CollisionHullCross863(
            System.Windows.Point o,
            System.Windows.Point a,
            System.Windows.Point b)
        {
            // Z component of (a-o)x(b-o). It is positive when o->a->b turns counterclockwise in
            // y-up coordinates, zero when the three points are collinear, and negative otherwise.
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        private double GetCollisionPolygonArea863(List<System.Windows.Point> pts)
        {
            // Shoelace formula. The result is signed by winding direction, so callers take its
            // absolute value. For the unit square (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1
            // and 0, and the sum of 2 halves to 1.
            if (pts == null || pts.Count < 3)
                return 0.0;

            double sum = 0.0;

            for (int i = 0; i < pts.Count; i++)
            {
                System.Windows.Point p0 = pts[i];
                System.Windows.Point p1 = pts[(i + 1) % pts.Count];
                sum += (p0.X * p1.Y) - (p1.X * p0.Y);
            }

            return sum * 0.5;
        }

        // ============================================================
        // 867: HATCH LINE BUDGET
        // ============================================================

        private int GetCollisionHatchLineBudget867(Rect worldBounds, int minimum, int maximum)
        {
            // The budget scales with the on-screen size: 1.35 lines per unit of screen width plus
            // height, or 2.2 times the square root of the screen area, whichever is larger. It is
            // then clamped to [minimum, maximum], and minimum wins if the two cross. Example:
            // 200x100 screen units gives 405 and about 311, so the budget is 405, and with the 872
            // limits it is raised to 640.
            if (worldBounds.IsEmpty)
                return Math.Max(1, minimum);

            double screenWidth = Math.Abs(worldBounds.Width * _scale);
            double screenHeight = Math.Abs(worldBounds.Height * _scale);

            double perimeterLines = (screenWidth + screenHeight) * 1.35;
            double areaLines = Math.Sqrt(Math.Max(1.0, screenWidth * screenHeight)) * 2.2;

            int wanted = (int)Math.Ceiling(Math.Max(perimeterLines, areaLines));

            return Math.Max(minimum, Math.Min(maximum, wanted));
        }

        private double AdaptCollisionScanlineStep867(
            double stepWorld,
            double minV,
            double maxV,
            int maxLines)
        {
            // The step can only widen, never shrink. It is returned unchanged when it is tiny,
            // when a bound is infinite, or when the whole span fits in one step.
            if (stepWorld <= 0.0001 || double.IsInfinity(minV) || double.IsInfinity(maxV))
                return stepWorld;

            double span = Math.Abs(maxV - minV);
            if (span <= stepWorld)
                return stepWorld;

            // The row cap is 55% of the line budget, clamped to 45..260. Example: a budget of 2600
            // gives 1430, capped to 260. A span of 5000 with a step of 10 would need 500 rows, so
            // the step becomes 5000/260, about 19.2.
            double maxRows =
                Math.Max(45.0, Math.Min(260.0, Math.Max(1, maxLines) * 0.55));

            if (span / stepWorld <= maxRows)
                return stepWorld;

            return Math.Max(stepWorld, span / maxRows);
        }

        private bool ShouldSupplementCollisionOuterHatch867(
            IsoPiece p,
            System.Windows.Media.Geometry closedGeometry)
        {
            // Pieces under 1 world unit in either direction never get the supplement. A piece must
            // also reach 80 screen units or 180 world units on at least one axis.
            if (p == null) return false;

            Rect worldBounds = GetPieceRenderBounds(p);
            if (worldBounds.IsEmpty || worldBounds.Width < 1.0 || worldBounds.Height < 1.0)
                return false;

            System.Windows.Point topLeft =
                WorldToScreen(new System.Windows.Point(worldBounds.Left, worldBounds.Top));
            System.Windows.Point bottomRight =
                WorldToScreen(new System.Windows.Point(worldBounds.Right, worldBounds.Bottom));

            // The Rect constructor taking two points normalises their order, so a flipped screen Y
            // axis still yields positive width and height.
            Rect screenBounds = new Rect(topLeft, bottomRight);
            if (screenBounds.IsEmpty) return false;

            bool largeOnScreen = screenBounds.Width >= 80.0 || screenBounds.Height >= 80.0;
            bool largeInWorld = worldBounds.Width >= 180.0 || worldBounds.Height >= 180.0;

            if (!largeOnScreen && !largeInWorld)
                return false;

            // A missing or empty closed geometry covers nothing, so the outer hatch is always
            // supplemented in that case.
            if (closedGeometry == null ||
                ReferenceEquals(closedGeometry, System.Windows.Media.Geometry.Empty) ||
                closedGeometry.Bounds.IsEmpty)
                return true;

            // The geometry bounds are compared directly with screen bounds, so the geometry is
            // expected in screen coordinates, like the one from the hull builder. Example: against
            // a 100x100 screen box, a 90x60 geometry fails the height test (60 < 78), so the hatch
            // is supplemented. An 85x80 geometry passes both axes and its area of 6800 is at least
            // 5800, so no supplement is added.
            Rect closedBounds = closedGeometry.Bounds;

            double screenArea = Math.Max(1.0, screenBounds.Width * screenBounds.Height);
            double closedArea = Math.Max(0.0, closedBounds.Width * closedBounds.Height);

            if (closedBounds.Width < screenBounds.Width * 0.78)
                return true;

            if (closedBounds.Height < screenBounds.Height * 0.78)
                return true;

            return closedArea < screenArea * 0.58;
        }

        // ============================================================
        // 872: COMMON RED HATCH LAYER
        // ============================================================

        private int DrawCollisionUnifiedBoundaryHatch872(IsoPiece p)
        {
            // Hatches only the outermost reconstructed material blocks. The line budget comes from
            // the union of their bounds, clamped to 640..3200, and the count of lines drawn by the
            // block hatcher is returned. Zero is returned when nothing qualifies.
            if (p == null) return 0;

            double tol = GetCollisionTolerance(0.05, 0.5);

            List<List<System.Windows.Point>> blocks =
                GetCollisionOverlayMaterialBlocks872(p, tol);

            if (blocks.Count == 0)
                return 0;

            Rect worldBounds = System.Windows.Rect.Empty;

            foreach (List<System.Windows.Point> b in blocks)
            {
                Rect bb = GetContourBlockBounds(b);
                if (bb.IsEmpty) continue;

                // The union starts from the first non-empty block box and grows from there.
                if (worldBounds.IsEmpty)
                    worldBounds = bb;
                else
                    worldBounds.Union(bb);
            }

            if (worldBounds.IsEmpty || worldBounds.Width < 1.0 || worldBounds.Height < 1.0)
                return 0;

            int maxHatchLines =
                GetCollisionHatchLineBudget867(
                    worldBounds,
                    640,
                    3200);

            return DrawCollisionScanlineHatchForBlocks866(
                blocks,
                maxHatchLines);
        }

        private List<List<System.Windows.Point>> GetCollisionOverlayMaterialBlocks872(
            IsoPiece piece,
            double tol)
        {
            List<List<System.Windows.Point>> result =
                new List<List<System.Windows.Point>>();

            // Reconstructed blocks pass the same size floor as in reconstruction, at least 0.4 on
            // each axis and an area of 3. They are then sorted largest first, and good[0] relies
            // on that order.
            if (piece?.Contour == null || piece.Contour.Count < 3)
                return result;

            List<(
                List<System.Windows.Point> Block,
                Rect Bounds,
                double Area
            )> good =
                GetCollisionReconstructedClosedBlocks887(
                        piece,
                        tol)
                    .Select(b => (
                        Block: b,
                        Bounds: GetContourBlockBounds(b),
                        Area: Math.Abs(GetContourBlockArea(b))
                    ))
                    .Where(x =>
                        !x.Bounds.IsEmpty &&
                        x.Bounds.Width >= 0.4 &&
                        x.Bounds.Height >= 0.4 &&
                        x.Area >= 3.0)
                    .OrderByDescending(x => x.Area)
                    .ToList();

            if (good.Count == 0)
                return result;

            // Common rule:
            // If one material is materially contained inside another, render
            // only the outer material.
            for (int i = 0; i < good.Count; i++)
            {
                bool containedInsideAnother = false;

                for (int j = 0; j < good.Count; j++)
                {
                    if (i == j) continue;

                    // Only a block more than 5% larger can hide another one. An inner block of
                    // area 100 needs a container above 105, so two nearly equal blocks both stay
                    // even if one sits inside the other.
                    if (good[j].Area <= good[i].Area * 1.05)
                        continue; // only a larger/outer material counts

                    if (IsContourBlockMostlyInside(
                        good[i].Block,
                        good[j].Block))
                    {
                        containedInsideAnother = true;
                        break;
                    }
                }

                if (!containedInsideAnother)
                {
                    result.Add(good[i].Block);
                }
            }

            // If containment detection removed everything due to noisy contours,
            // fall back to the largest reconstructed material.
            if (result.Count == 0)
            {
                // Because of the descending sort, good[0] is the largest block.
                result.Add(good[0].Block);
            }

            return result;
        }

        // ============================================================
        // 887: RECONSTRUCTED CLOSED MATERIAL BLOCKS
        // ============================================================

        private List<List<System.Windows.Point>> GetCollisionReconstructedClosedBlocks887(
            IsoPiece piece,
            double tol)
        {
            List<List<System.Windows.Point>> result =
                new List<List<System.Windows.Point>>();

            if (piece?.Contour == null || piece.Contour.Count < 3)
                return result;

            // The three tolerances scale with tol but have floors. With tol 0.5 they are 0.01,
            // 0.225 and 1.0. With tol 0.05 they are 0.001, 0.08 and 0.3.
            double duplicateTol = Math.Max(0.001, tol * 0.02);
            double joinTol = Math.Max(0.08, tol * 0.45);
            double closeTol = Math.Max(0.3, tol * 2.0);

            // Each surviving block is a separate list, so the Reverse and AddRange calls below
            // change only these working lists.
            List<List<System.Windows.Point>> open =
                GetWorldContourBlocks(piece)
                    .Where(block => block != null && block.Count >= 2)
                    .Select(block => RemoveNearDuplicatePointsPreserveClosure887(block, duplicateTol))
                    .Where(block => block.Count >= 2)
                    .Select(block => block.ToList())
                    .ToList();

            // Greedy chaining: take the first open block, then keep attaching any block whose end
            // lies within joinTol of either end of the chain, until a full pass finds nothing. The
            // first match wins, so the result depends on the block order.
            while (open.Count > 0)
            {
                List<System.Windows.Point> chain = open[0];
                open.RemoveAt(0);

                bool joined;

                do
                {
                    joined = false;

                    for (int j = 0; j < open.Count; j++)
                    {
                        List<System.Windows.Point> next = open[j];

                        // Chain tail meets the next block's head: append it without the shared
                        // point.
                        if (Dist(chain[chain.Count - 1], next[0]) <= joinTol)
                        {
                            chain.AddRange(next.Skip(1));
                        }
                        else if (Dist(chain[chain.Count - 1], next[next.Count - 1]) <= joinTol)
                        {
                            // Chain tail meets the next block's tail: reverse the block so it
                            // continues the chain.
                            next.Reverse();
                            chain.AddRange(next.Skip(1));
                        }
                        else if (Dist(chain[0], next[next.Count - 1]) <= joinTol)
                        {
                            // Chain head meets the next block's tail: prepend the block, dropping
                            // the chain's duplicate first point.
                            List<System.Windows.Point> merged =
                                new List<System.Windows.Point>(next);
                            merged.AddRange(chain.Skip(1));
                            chain = merged;
                        }
                        else if (Dist(chain[0], next[0]) <= joinTol)
                        {
                            // Chain head meets the next block's head: reverse the block, then
                            // prepend it.
                            next.Reverse();
                            List<System.Windows.Point> merged =
                                new List<System.Windows.Point>(next);
                            merged.AddRange(chain.Skip(1));
                            chain = merged;
                        }
                        else
                        {
                            continue;
                        }

                        // The matched block is consumed, and the scan restarts because the chain's
                        // endpoints have moved.
                        open.RemoveAt(j);
                        joined = true;
                        break;
                    }
                }
                while (joined);

                chain = RemoveNearDuplicatePointsPreserveClosure887(chain, duplicateTol);

                // Chains that stay open, or that have fewer than 4 points, are dropped silently. A
                // closed triangle that repeats its start point has exactly 4 points.
                if (chain.Count < 4 || Dist(chain[0], chain[chain.Count - 1]) > closeTol)
                    continue;

                List<System.Windows.Point> closed =
                    RemoveNearDuplicatePoints(chain, duplicateTol);

                // Blocks under area 3 or under 0.4 on either axis are discarded, the same floor
                // the 872 filter applies.
                if (closed.Count < 3 || Math.Abs(GetContourBlockArea(closed)) < 3.0)
                    continue;

                Rect bounds = GetContourBlockBounds(closed);
                if (bounds.IsEmpty || bounds.Width < 0.4 || bounds.Height < 0.4)
                    continue;

                result.Add(closed);
            }

            return result;
        }

        private List<System.Windows.Point> RemoveNearDuplicatePointsPreserveClosure887(
            List<System.Windows.Point> points,
            double eps)
        {
            // Each point is compared only with the last kept point, so only consecutive
            // near-duplicates go. A repeated closing point therefore survives. Example with eps
            // 0.01: (0,0),(0.005,0),(1,0) becomes (0,0),(1,0). A null list gives an empty list.
            List<System.Windows.Point> result =
                new List<System.Windows.Point>();

            if (points == null)
                return result;

            foreach (System.Windows.Point pt in points)
            {
                if (result.Count == 0 || Dist(result[result.Count - 1], pt) > eps)
                    result.Add(pt);
            }

            return result;
        }

        // ============================================================
        // 868: BOUNDARY SCANLINE HATCH
        // ============================================================

        private bool ShouldUseCollisionBoundaryScanlineHatch868(IsoPiece p)
        {
            // Scanline hatching is allowed only when the piece spans at least 8 screen units on
            // both axes.
            if (p == null) return false;

            Rect worldBounds = GetPieceRenderBounds(p);
            if (worldBounds.IsEmpty || worldBounds.Width < 1.0 || worldBounds.Height < 1.0)
                return false;

            System.Windows.Point topLeft =
                WorldToScreen(new System.Windows.Point(worldBounds.Left, worldBounds.Top));
            System.Windows.Point bottomRight =
                WorldToScreen(new System.Windows.Point(worldBounds.Right, worldBounds.Bottom));

            double screenWidth = Math.Abs(bottomRight.X - topLeft.X);
            double screenHeight = Math.Abs(bottomRight.Y - topLeft.Y);

            return screenWidth >= 8.0 && screenHeight >= 8.0;
        }

        private int DrawCollisionBoundaryScanlineHatch868(IsoPiece p)
        {
            if (p == null) return 0;

            double tol = GetCollisionTolerance(0.05, 0.5);
            List<Segment2D> boundary = GetContourBoundarySegmentsForCollision(p, tol);
            if (boundary.Count == 0) return 0;

            // Segments are rotated by 45 degrees so that horizontal scanlines
            // produce diagonal hatch lines in world space.
            const double rotation = 0.7071067811865476;

            // Each point is rotated by 45 degrees to (u,v) = ((x+y)/sqrt2, (y-x)/sqrt2). A
            // scanline of constant v therefore runs along the world direction (1,1), and the
            // inverse at worldA and worldB maps it back.
            List<(System.Windows.Point A, System.Windows.Point B)> rotated =
                new List<(System.Windows.Point A, System.Windows.Point B)>();

            double minV = double.PositiveInfinity;
            double maxV = double.NegativeInfinity;

            foreach (Segment2D seg in boundary)
            {
                if (double.IsNaN(seg.A.X) || double.IsNaN(seg.A.Y) ||
                    double.IsNaN(seg.B.X) || double.IsNaN(seg.B.Y) ||
                    double.IsInfinity(seg.A.X) || double.IsInfinity(seg.A.Y) ||
                    double.IsInfinity(seg.B.X) || double.IsInfinity(seg.B.Y))
                    continue;

                // Non-finite segments and world segments shorter than 0.15 are ignored.
                if ((seg.A - seg.B).Length < 0.15) continue;

                System.Windows.Point ra =
                    new System.Windows.Point(
                        (seg.A.X + seg.A.Y) * rotation,
                        (-seg.A.X + seg.A.Y) * rotation);

                System.Windows.Point rb =
                    new System.Windows.Point(
                        (seg.B.X + seg.B.Y) * rotation,
                        (-seg.B.X + seg.B.Y) * rotation);

                // Segments that are horizontal in the rotated frame never cross a scanline
                // cleanly, and keeping them would divide by zero at t.
                if (Math.Abs(ra.Y - rb.Y) < 1e-6) continue;

                rotated.Add((ra, rb));
                minV = Math.Min(minV, Math.Min(ra.Y, rb.Y));
                maxV = Math.Max(maxV, Math.Max(ra.Y, rb.Y));
            }

            if (rotated.Count < 3 || double.IsInfinity(minV) || double.IsInfinity(maxV))
                return 0;

            Rect worldBounds = GetPieceRenderBounds(p);

            int maxHatchLines =
                GetCollisionHatchLineBudget867(
                    worldBounds,
                    520,
                    2600);

            // Rows are about 10 screen units apart, but never closer than 1 world unit. Example:
            // _scale 2 gives a world step of 5, while _scale 20 gives 0.5, raised to 1.
            double screenSpacing = 10.0;
            double step = Math.Max(1.0, screenSpacing / Math.Max(0.0001, _scale));
            step = AdaptCollisionScanlineStep867(step, minV, maxV, maxHatchLines);

            // Both limits are screen-derived with world floors. At _scale 2, minSpan is 0.9 and
            // mergeTol is 0.225.
            double minSpan = Math.Max(0.35, 1.8 / Math.Max(0.0001, _scale));
            double mergeTol = Math.Max(0.02, 0.45 / Math.Max(0.0001, _scale));

            System.Windows.Media.SolidColorBrush hatchBrush =
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(170, 255, 235, 0));

            double thickness = GetCollisionDebugScreenThickness(0.82);

            int drawn = 0;
            int rows = 0;

            // Rows run from one step below minV to one step above maxV. The row counter is a
            // second guard, stopping after the larger of 1400 and four times the budget.
            for (double v = minV - step; v <= maxV + step; v += step)
            {
                if (++rows > Math.Max(1400, maxHatchLines * 4))
                    break;

                List<double> hits = new List<double>();

                foreach ((System.Windows.Point A, System.Windows.Point B) seg in rotated)
                {
                    // The half-open test counts a vertex shared by two segments only once when the
                    // boundary passes through it.
                    bool crosses =
                        (seg.A.Y <= v && seg.B.Y > v) ||
                        (seg.B.Y <= v && seg.A.Y > v);

                    if (!crosses) continue;

                    double t = (v - seg.A.Y) / (seg.B.Y - seg.A.Y);
                    if (t < -1e-6 || t > 1.000001) continue;

                    hits.Add(seg.A.X + t * (seg.B.X - seg.A.X));
                }

                if (hits.Count < 2) continue;

                hits.Sort();

                List<double> merged = new List<double>();

                foreach (double x in hits)
                {
                    // Hits within mergeTol of the last kept hit are merged, so crossings at nearly
                    // the same point do not stack.
                    if (merged.Count == 0 || Math.Abs(x - merged[merged.Count - 1]) > mergeTol)
                        merged.Add(x);
                }

                if (merged.Count < 2) continue;

                // Only the outermost hits are used, so each row is a single line that also crosses
                // concave notches and holes.
                double left = merged[0];
                double right = merged[merged.Count - 1];

                if (Math.Abs(right - left) < minSpan) continue;

                System.Windows.Point worldA =
                    new System.Windows.Point((left - v) * rotation, (left + v) * rotation);
                System.Windows.Point worldB =
                    new System.Windows.Point((right - v) * rotation, (right + v) * rotation);

                System.Windows.Point a = WorldToScreen(worldA);
                System.Windows.Point b = WorldToScreen(worldB);

                // Lines shorter than 1.5 screen units are skipped and do not count toward the
                // budget.
                if ((a - b).Length < 1.5) continue;

                System.Windows.Shapes.Line hatchLine =
                    new System.Windows.Shapes.Line
                    {
                        X1 = a.X,
                        Y1 = a.Y,
                        X2 = b.X,
                        Y2 = b.Y,
                        Stroke = hatchBrush,
                        StrokeThickness = thickness,
                        StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                        StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                        Opacity = 0.78,
                        IsHitTestVisible = false
                    };

                CutCanvas.Children.Add(hatchLine);

                drawn++;
                // Drawing stops once the line budget is reached, and the number of lines drawn is
                // returned.
                if (drawn >= maxHatchLines)
                    return drawn;
            }

            return drawn;
        }

        // ============================================================
        // 880: BALANCED RED OVERLAY
        // ============================================================

        private void DrawCollisionBalancedRedOverlay880(int maxPairsTotal)
        {
            // The pairs are walked over a snapshot copy. Each processed pair costs the number of
            // shapes it drew, and at least 1, from the budget. No more than 280 pairs are
            // examined, and pairs skipped below still count toward that limit.
            if (_collisionVisualAuthorityPairs859 == null ||
                _collisionVisualAuthorityPairs859.Count == 0 ||
                maxPairsTotal <= 0)
                return;

            int budget = maxPairsTotal;
            int visited = 0;

            foreach (var pair in _collisionVisualAuthorityPairs859.ToList())
            {
                if (budget <= 0)
                    break;

                if (++visited > 280)
                    return;

                IsoPiece first = pair.Item1;
                IsoPiece second = pair.Item2;

                if (first == null || second == null) continue;
                if (AreSameButterflyPair(first, second)) continue;
                if (!ShouldDrawCollisionOverlayForPiece855(first) ||
                    !ShouldDrawCollisionOverlayForPiece855(second))
                    continue;

                string reason = GetCollisionVisualAuthorityPairReason873(first, second);
                string redMode = NormalizeCollisionRedMode874(reason);

                // A reason containing "containment-like" is never treated as containment.
                // Otherwise a red mode of "containment", or any reason containing "containment",
                // qualifies.
                bool containment =
                    reason.IndexOf("containment-like", StringComparison.OrdinalIgnoreCase) < 0 &&
                    (redMode == "containment" ||
                     reason.IndexOf("containment", StringComparison.OrdinalIgnoreCase) >= 0);

                // The exact material overlap is drawn first. The contained-piece fallback runs
                // only for containment pairs where that produced nothing.
                int drawn = DrawCollisionExactMaterialOverlap884(first, second);

                if (containment && drawn == 0)
                    drawn += DrawCollisionReliableContainedPieceRed875(first, second);

                budget -= Math.Max(1, drawn);
            }
        }

        private int DrawCollisionExactMaterialOverlap884(IsoPiece a, IsoPiece b)
        {
            if (a == null || b == null) return 0;

            // Passes a fixed 1800 as the third argument and returns its count unchanged. Null
            // pieces give 0.
            return DrawCollisionUnifiedPairOverlapFill872(
                a,
                b,
                1800);
        }
    }
}
