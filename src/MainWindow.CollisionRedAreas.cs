/*
 * Paints red collision overlays on CutCanvas from world rectangles, piece geometries and the
 * shared list of collision pairs. DrawCollisionOverlapAreas839 first marks material lying outside
 * the placement area. It then either hands a non-empty authority pair list to the balanced overlay
 * and contact markers, or intersects piece geometries pairwise when that list is empty. The other
 * pair painters (classified modes, stable bands, final fallback) each walk the same pair list,
 * classify each pair by its normalised reason, and charge what they draw against a budget. They
 * share the bounds helpers at the end, which prefer material-block bounds and fall back to piece
 * box bounds, and they divide minimum sizes by _scale so markers stay visible at any zoom.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the number of runs drawn for the inflated box intersection of the two pieces.
        /// Returns 0 when either box is empty, when they do not intersect, or when the intersection
        /// is thinner than minWorld.
        /// </summary>
        private int DrawCollisionPairOverlapBBoxFallback874(IsoPiece a, IsoPiece b, string mode, bool strong)
        {
            // Fallback intentionally conservative: used only when geometry/mask analysis
            // cannot produce a crisp area.
            var ra = ComputePieceBoundsWorld(a);
            var rb = ComputePieceBoundsWorld(b);
            if (ra.IsEmpty || rb.IsEmpty) return 0;
            var inter = ra;
            inter.Intersect(rb);
            if (inter.IsEmpty) return 0;

            double scale = Math.Max(0.0001, _scale);
            // The minimum is about 0.45 screen units at the current zoom, floored at 0.1 world; at
            // scale 1 an intersection narrower than 0.45 is skipped.
            double minWorld = Math.Max(0.1, 0.45 / scale);
            if (inter.Width < minWorld || inter.Height < minWorld) return 0;

            // Inflation is 30 percent of the collision tolerance, clamped to 0.04..0.65, so the
            // box slightly covers the contact edge.
            double tol = Math.Max(0.04, Math.Min(0.65, GetCollisionTolerance(0.05, 0.5) * 0.3));
            inter.Inflate(tol, tol);

            // Thin overlaps are widened evenly on both sides up to minThin on each axis. Example
            // at scale 1: minThin is 1.6, so a 0.6 wide box grows by 0.5 on each side to 1.6.
            if (mode == "thin-overlap")
            {
                double minThin = Math.Max(0.7, 1.6 / scale);
                if (inter.Width < minThin) inter.Inflate((minThin - inter.Width) * 0.5, 0);
                if (inter.Height < minThin) inter.Inflate(0, (minThin - inter.Height) * 0.5);
            }

            // Mode overrides the strong setting: material-overlap uses 96 and containment 74,
            // whatever strong is.
            byte fillA = strong ? (byte)122 : (byte)88;
            if (mode == "material-overlap") fillA = 96;
            if (mode == "containment") fillA = 74;

            var fill = new SolidColorBrush(Color.FromArgb(fillA, 255, 0, 0));
            var border = new SolidColorBrush(Color.FromArgb(strong ? (byte)230 : (byte)205, 255, 35, 35));
            return DrawCollisionRedWorldRun871(inter.Left, inter.Right, inter.Top, inter.Bottom, fill, border);
        }

/// <summary>
/// Entry point for the overlap layer. An empty visibleWorld turns off viewport culling here and in
/// the outside-placement overlay.
/// </summary>
private void DrawCollisionOverlapAreas839(Rect visibleWorld)
        {
            if (_doc == null) return;

            // This runs before the piece count check, so a single piece outside the placement area
            // is still marked.
            DrawCollisionOutsidePlacementOverlay889(visibleWorld, 3200);

            if (_doc.Pieces.Count < 2) return;

            var candidates = new List<(IsoPiece Piece, Rect Bounds, Geometry Geom)>();
            foreach (var p in _doc.Pieces)
            {
                // Candidates exclude parking-shelf pieces, filtered pieces, pieces with empty
                // render bounds and pieces outside the visible world area.
                if (p == null || !ShouldDrawCollisionOverlayForPiece855(p) || _parkingShelfPieces.Contains(p)) continue;
                var gb = GetPieceRenderBounds(p);
                if (gb.IsEmpty) continue;
                if (!visibleWorld.IsEmpty && !visibleWorld.IntersectsWith(gb)) continue;
                var g = BuildPieceScreenClosedGeometry839(p);
                // When the closed geometry is empty, the outer silhouette is tried; pieces with
                // neither are dropped.
                if (ReferenceEquals(g, Geometry.Empty) || g.Bounds.IsEmpty)
                    g = BuildCollisionOuterSilhouetteScreenGeometry866(p);
                if (ReferenceEquals(g, Geometry.Empty)) continue;
                if (g.Bounds.IsEmpty) continue;
                candidates.Add((p, gb, g));
            }

            // The world tolerance for contact markers is 0.75 of the configured tolerance, or of
            // 0.5 when settings are missing, so 0.375 by default and never below 0.04.
            double tolWorld = Math.Max(0.04, (_settings?.CollisionToleranceMm ?? 0.5) * 0.75);
            // When the pair list has entries it takes over, and the pairwise geometry pass below
            // is skipped entirely.
            if (_collisionVisualAuthorityPairs859 != null && _collisionVisualAuthorityPairs859.Count > 0)
            {
                DrawCollisionBalancedRedOverlay880(2600);
                DrawCollisionAuthorityPairContactMarkers861(tolWorld, 180);
                return;
            }

            if (candidates.Count < 2)
            {
                DrawCollisionAuthorityPairContactMarkers861(tolWorld, 160);
                return;
            }

            var overlapBrush = new SolidColorBrush(Color.FromArgb(165, 255, 0, 0));
            var overlapBorder = new SolidColorBrush(Color.FromArgb(230, 255, 40, 40));
            double border = GetCollisionDebugScreenThickness(1.1);
            int maxTotalRuns = 120;

            // Each unordered pair is checked once. The cheap bounds intersection rejects most
            // pairs before the costlier CombinedGeometry is built.
            for (int i = 0; i < candidates.Count; i++)
            {
                for (int j = i + 1; j < candidates.Count; j++)
                {
                    if (AreSameButterflyPair(candidates[i].Piece, candidates[j].Piece)) continue;
                    Rect quickIntersection = candidates[i].Bounds;
                    quickIntersection.Intersect(candidates[j].Bounds);
                    if (quickIntersection.IsEmpty) continue;

                    var combined = new CombinedGeometry(GeometryCombineMode.Intersect, candidates[i].Geom, candidates[j].Geom);
                    Rect area = combined.Bounds;
                    // Only intersections at least 0.35 wide and high, in the geometries' own
                    // units, are filled, which drops sliver contacts.
                    if (!area.IsEmpty && area.Width >= 0.35 && area.Height >= 0.35)
                    {
                        // Actual footprint/material overlap, drawn locally over the area.
                        var shape = new System.Windows.Shapes.Path { Data = combined };
                        shape.Fill = overlapBrush;
                        shape.Stroke = overlapBorder;
                        shape.StrokeThickness = border;
                        shape.Opacity = 0.90;
                        shape.IsHitTestVisible = false;
                        CutCanvas.Children.Add(shape);
                    }

                    // Contact markers share a budget of 120 runs across all pairs: the marker call
                    // receives what is left, and its return value is subtracted.
                    if (maxTotalRuns > 0)
                        maxTotalRuns -= DrawCollisionContactMarkers839(candidates[i].Piece, candidates[j].Piece, tolWorld, maxTotalRuns);
                }
            }

            // These two calls run after the pairwise pass even when no pair overlapped.
            DrawCollisionAuthorityPairContactMarkers861(tolWorld, 120);
            DrawCollisionBoundaryPairOverlapHatch869(900);
        }
/// <summary>
/// Walks the pair list once. For containment pairs it draws the smaller piece's silhouette, and for
/// every overlapping pair it draws the inflated box intersection.
/// </summary>
private void DrawCollisionAuthorityPairFallbackRed873(int maxPairs)
        {
            // Final red safety net: draw only the intersection area in crisp red;
            // a contained piece additionally gets its silhouette filled.
            if (_collisionVisualAuthorityPairs859 == null || _collisionVisualAuthorityPairs859.Count == 0 || maxPairs <= 0)
                return;

            var fill = new SolidColorBrush(Color.FromArgb(105, 255, 0, 0));
            var border = new SolidColorBrush(Color.FromArgb(210, 255, 35, 35));
            var contained = new SolidColorBrush(Color.FromArgb(125, 255, 0, 0));
            var containedBorder = new SolidColorBrush(Color.FromArgb(230, 255, 25, 25));

            int drawn = 0;
            foreach (var pair in _collisionVisualAuthorityPairs859.ToList())
            {
                // The cap is compared with the count of drawn items, so one pair can use up
                // several units.
                if (drawn >= maxPairs) break;
                var a = pair.A;
                var b = pair.B;
                if (a == null || b == null || AreSameButterflyPair(a, b)) continue;
                if (!ShouldDrawCollisionOverlayForPiece855(a) || !ShouldDrawCollisionOverlayForPiece855(b)) continue;

                var ra = ComputePieceBoundsWorld(a);
                var rb = ComputePieceBoundsWorld(b);
                if (ra.IsEmpty || rb.IsEmpty) continue;
                string reason = GetCollisionVisualAuthorityPairReason873(a, b);

                // Containment is found by a case-insensitive substring search in the reason, not
                // by the normalised mode.
                if (!string.IsNullOrWhiteSpace(reason) && reason.IndexOf("containment", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The piece with the smaller box area is treated as the contained one; when
                    // the areas are equal, a is chosen.
                    var containedPiece = (ra.Width * ra.Height <= rb.Width * rb.Height) ? a : b;
                    var containedGeom = BuildPieceScreenClosedGeometry839(containedPiece);
                    if (ReferenceEquals(containedGeom, Geometry.Empty) || containedGeom.Bounds.IsEmpty)
                        containedGeom = BuildCollisionOuterSilhouetteScreenGeometry866(containedPiece);
                    if (!ReferenceEquals(containedGeom, Geometry.Empty) && !containedGeom.Bounds.IsEmpty)
                    {
                        var shape = new System.Windows.Shapes.Path
                        {
                            Data = containedGeom,
                            Fill = contained,
                            Stroke = containedBorder,
                            StrokeThickness = GetCollisionDebugScreenThickness(0.65),
                            Opacity = 0.86,
                            IsHitTestVisible = false
                        };
                        CutCanvas.Children.Add(shape);
                        drawn++;
                    }
                }

                var inter = ra;
                inter.Intersect(rb);
                // A containment pair whose boxes do not intersect keeps the silhouette already
                // drawn above.
                if (inter.IsEmpty) continue;

                // The minimum is about 0.35 screen units, floored at 0.08 world. Inflation is 25
                // percent of the tolerance, clamped to 0.03..0.45.
                double minWorld = Math.Max(0.08, 0.35 / Math.Max(0.0001, _scale));
                if (inter.Width < minWorld || inter.Height < minWorld) continue;

                double tol = Math.Max(0.03, Math.Min(0.45, GetCollisionTolerance(0.05, 0.5) * 0.25));
                inter.Inflate(tol, tol);
                drawn += DrawCollisionRedWorldRun871(inter.Left, inter.Right, inter.Top, inter.Bottom, fill, border);
            }
        }

/// <summary>
/// Fills in red, row by row, every part of a piece's material that lies outside the placement
/// rectangle, up to maxRunsTotal runs over all pieces.
/// </summary>
private void DrawCollisionOutsidePlacementOverlay889(Rect visibleWorld, int maxRunsTotal)
        {
            // Red fill only for real material area outside the working plane.
            if (_doc == null || maxRunsTotal <= 0 || _collisionVisualAuthorityPieces855.Count == 0) return;
            var plane = GetPlacementAreaRect();
            if (plane.IsEmpty) return;

            double tol = GetCollisionTolerance(0.05, 0.5);
            double scale = Math.Max(0.0001, _scale);
            // Row height is about 1.1 screen units with a 0.2 world minimum, so rows are 1.1 high
            // at scale 1. Each row reaches 8 percent into the next so adjacent runs leave no seam.
            double rowH = Math.Max(0.2, 1.1 / scale);
            double rowGap = rowH * 0.08;
            double minSpan = Math.Max(0.01, 0.35 / scale);
            double gapW = Math.Max(0.03, 0.35 / scale);
            var brush = new SolidColorBrush(Color.FromArgb(210, 255, 0, 0));
            int drawn = 0;

            foreach (var p in _doc.Pieces)
            {
                if (drawn >= maxRunsTotal) break;
                if (p == null || _parkingShelfPieces.Contains(p) || !ShouldDrawCollisionOverlayForPiece855(p)) continue;
                // Only pieces that the strict placement check reports as outside are scanned.
                if (!PieceOutsidePlacementAreaManualStrict(p)) continue;

                var blocks = GetCollisionOverlayMaterialBlocks872(p, tol);
                if (blocks.Count == 0) continue;
                var ob = GetCollisionOverlayBlocksBounds872(blocks);
                if (ob.IsEmpty) continue;
                if (!visibleWorld.IsEmpty && !visibleWorld.IntersectsWith(ob)) continue;

                int guard = 0;
                // Each row is cut into three bands against the plane: the part above plane.Top,
                // the part below plane.Bottom, and the middle part, where only the span pieces
                // left of plane.Left or right of plane.Right are painted. The guard below limits
                // the scan to 4000 rows per piece.
                for (double y = ob.Top; y < ob.Bottom - 1e-6 && drawn < maxRunsTotal; y += rowH)
                {
                    if (++guard > 4000) break;
                    double y1 = Math.Min(ob.Bottom, y + rowH + rowGap);
                    // Spans are sampled once per row at its midline, clamped just inside the
                    // bottom edge of the material bounds.
                    double mid = Math.Min(ob.Bottom - 1e-6, y + rowH * 0.5);
                    var spans = GetCollisionHorizontalSpans872(blocks, mid, minSpan, gapW);
                    if (spans.Count == 0) continue;

                    // Top/bottom outside bands.
                    double topH = Math.Min(y1, plane.Top);
                    if (topH > y + 1e-6)
                    {
                        foreach (var s in spans)
                            drawn += DrawCollisionRedWorldRun871(s.Start, s.End, y, topH, brush, null);
                    }
                    double botTop = Math.Max(y, plane.Bottom);
                    if (y1 > botTop + 1e-6)
                    {
                        foreach (var s in spans)
                            drawn += DrawCollisionRedWorldRun871(s.Start, s.End, botTop, y1, brush, null);
                    }

                    // Central band: portions left/right of the workbench X-range.
                    double mb = Math.Max(y, plane.Top);
                    double me = Math.Min(y1, plane.Bottom);
                    if (me <= mb + 1e-6) continue;
                    foreach (var s in spans)
                    {
                        // Example with plane X from 0 to 100 and a span from 90 to 110: leftEnd is
                        // 0, which is not past 90, so nothing is drawn on the left; rightStart is
                        // 100, so a run from 100 to 110 is drawn.
                        double leftEnd = Math.Min(s.End, plane.Left);
                        if (leftEnd > s.Start + 1e-6)
                            drawn += DrawCollisionRedWorldRun871(s.Start, leftEnd, mb, me, brush, null);
                        double rightStart = Math.Max(s.Start, plane.Right);
                        if (s.End > rightStart + 1e-6)
                            drawn += DrawCollisionRedWorldRun871(rightStart, s.End, mb, me, brush, null);
                    }
                }
            }
        }

/// <summary>
/// Draws each pair according to its normalised mode and charges the runs drawn against
/// maxRunsTotal; the guard stops the loop after 180 pairs.
/// </summary>
private void DrawCollisionClassifiedRedModes874(int maxRunsTotal)
        {
            if (_collisionVisualAuthorityPairs859 == null || _collisionVisualAuthorityPairs859.Count == 0 || maxRunsTotal <= 0) return;
            int budget = maxRunsTotal;
            int guard = 0;
            foreach (var pair in _collisionVisualAuthorityPairs859.ToList())
            {
                if (budget <= 0) break;
                if (++guard > 180) break;
                var a = pair.A;
                var b = pair.B;
                if (a == null || b == null || AreSameButterflyPair(a, b)) continue;
                if (!ShouldDrawCollisionOverlayForPiece855(a) || !ShouldDrawCollisionOverlayForPiece855(b)) continue;

                string reason = GetCollisionVisualAuthorityPairReason873(a, b);
                string mode = NormalizeCollisionRedMode874(reason);
                // This counts the runs drawn for the current pair.
                int before = 0;

                // Containment draws the contained piece in red plus a weak box fill.
                if (mode == "containment")
                {
                    before += DrawCollisionContainedPieceRed874(a, b);
                    before += DrawCollisionPairOverlapBBoxFallback874(a, b, mode, false);
                }
                else if (mode == "material-overlap")
                {
                    // Material overlaps get the unified fill, limited to 260 runs or the remaining
                    // budget. The box fallback is added when fewer than 3 runs came out or the
                    // overlap is long or thin.
                    before += DrawCollisionUnifiedPairOverlapFill872(a, b, Math.Min(260, budget));
                    if (before < 3 || IsCollisionPairOverlapLongOrThin874(a, b))
                        before += DrawCollisionPairOverlapBBoxFallback874(a, b, mode, false);
                }
                else if (mode == "thin-overlap")
                {
                    // Thin overlaps always get the strong box fallback on top of the unified fill.
                    before += DrawCollisionUnifiedPairOverlapFill872(a, b, Math.Min(180, budget));
                    before += DrawCollisionPairOverlapBBoxFallback874(a, b, mode, true);
                }
                else
                {
                    before += DrawCollisionUnifiedPairOverlapFill872(a, b, Math.Min(160, budget));
                    // Any other mode adds the box fallback only below 2 runs, and it is strong
                    // only for bbox-fallback.
                    if (before < 2)
                        before += DrawCollisionPairOverlapBBoxFallback874(a, b, mode, mode == "bbox-fallback");
                }

                // Each pair costs at least one unit, even when nothing was drawn.
                budget -= Math.Max(1, before);
            }
        }

/// <summary>
/// Follows the same walk as the classified policy, with a guard of 260 pairs and stable bands.
/// Contained pairs use the reliable contained-piece painter and fall back to a strong containment
/// band; other pairs use a band and fall back to the refined painter.
/// </summary>
private void DrawCollisionStableRedVisualPolicy877(int maxPairsTotal)
        {
            if (_collisionVisualAuthorityPairs859 == null || _collisionVisualAuthorityPairs859.Count == 0 || maxPairsTotal <= 0) return;
            int budget = maxPairsTotal;
            int guard = 0;
            foreach (var pair in _collisionVisualAuthorityPairs859.ToList())
            {
                if (budget <= 0) break;
                if (++guard > 260) break;
                var a = pair.A;
                var b = pair.B;
                if (a == null || b == null || AreSameButterflyPair(a, b)) continue;
                if (!ShouldDrawCollisionOverlayForPiece855(a) || !ShouldDrawCollisionOverlayForPiece855(b)) continue;

                string reason = GetCollisionVisualAuthorityPairReason873(a, b);
                string mode = NormalizeCollisionRedMode874(reason);
                bool contained = mode == "containment" || TryGetCollisionContainedPieceForRed875(a, b, out _);
                int drawn = 0;

                if (contained)
                {
                    drawn += DrawCollisionReliableContainedPieceRed875(a, b);
                    if (drawn == 0)
                        drawn += DrawCollisionStableBandRed877(a, b, "containment", true);
                }
                else
                {
                    // The band is strong for the bbox-fallback and thin-overlap modes.
                    drawn += DrawCollisionStableBandRed877(a, b, mode, mode == "bbox-fallback" || mode == "thin-overlap");
                    if (drawn == 0)
                        drawn += DrawCollisionRefinedFallbackRed876(a, b, mode, true);
                }

                budget -= Math.Max(1, drawn);
            }
        }

/// <summary>
/// Returns the runs drawn for a band cut from the stable overlap bounds: long overlaps shrink to a
/// centred band along their length, and near-square ones are inset. Returns 0 when there is no
/// overlap or it is thinner than minWorld.
/// </summary>
private int DrawCollisionStableBandRed877(IsoPiece a, IsoPiece b, string mode, bool strong)
        {
            var overlap = GetCollisionStablePairOverlapBounds877(a, b);
            if (overlap.IsEmpty) return 0;

            double scale = Math.Max(0.0001, _scale);
            double minWorld = Math.Max(0.06, 0.45 / scale);
            if (overlap.Width < minWorld || overlap.Height < minWorld) return 0;

            bool thin = mode == "thin-overlap" || IsCollisionPairOverlapLongOrThin874(a, b);
            var band = overlap;
            // Inflation is 18 percent of the tolerance, clamped to 0.03..0.35.
            double tol = Math.Max(0.03, Math.Min(0.35, GetCollisionTolerance(0.05, 0.5) * 0.18));
            band.Inflate(tol, tol);

            double aspectX = band.Width / Math.Max(0.001, band.Height);
            double aspectY = band.Height / Math.Max(0.001, band.Width);
            // The band thickness floor is about 2.4 screen units, never below 0.85 world.
            double minBand = Math.Max(0.85, 2.4 / scale);

            if (thin || aspectX >= 2.2)
            {
                // Long horizontal overlap: keep a centred band instead of the full stripe.
                double bandH = band.Height <= minBand * 1.35 ? band.Height : Math.Max(minBand, Math.Min(band.Height * 0.48, 7.5));
                double centerY = (band.Top + band.Bottom) * 0.5;
                band = new Rect(band.Left, centerY - bandH * 0.5, band.Width, bandH);
            }
            else if (aspectY >= 2.2)
            {
                double bandW = band.Width <= minBand * 1.35 ? band.Width : Math.Max(minBand, Math.Min(band.Width * 0.48, 7.5));
                double centerX = (band.Left + band.Right) * 0.5;
                band = new Rect(centerX - bandW * 0.5, band.Top, bandW, band.Height);
            }
            else
            {
                // Near-square overlaps lose 12 percent per side on each axis longer than 2.5 times
                // minBand, but only if both sides stay at least minWorld.
                double insetX = band.Width > minBand * 2.5 ? band.Width * 0.12 : 0;
                double insetY = band.Height > minBand * 2.5 ? band.Height * 0.12 : 0;
                if (band.Width - 2 * insetX >= minWorld && band.Height - 2 * insetY >= minWorld)
                    band.Inflate(-insetX, -insetY);
            }

            // Alpha is 138 for containment, 130 for thin and 116 otherwise; bbox-fallback is
            // raised to at least 124 and strong to at least 138.
            byte fillA = mode == "containment" ? (byte)138 : (thin || mode == "thin-overlap") ? (byte)130 : (byte)116;
            if (mode == "bbox-fallback" && fillA < 124) fillA = 124;
            if (strong && fillA < 138) fillA = 138;

            var fill = new SolidColorBrush(Color.FromArgb(fillA, 255, 0, 0));
            var border = new SolidColorBrush(Color.FromArgb(strong ? (byte)245 : (byte)228, 255, 28, 28));
            return DrawCollisionRedWorldRun871(band.Left, band.Right, band.Top, band.Bottom, fill, border);
        }

/// <summary>
/// Intersects the two pieces' stable material bounds. Each side falls back to its own box bounds
/// separately, so the result may mix a material rectangle with a box. Returns Rect.Empty when
/// either is unavailable or they do not meet.
/// </summary>
private Rect GetCollisionStablePairOverlapBounds877(IsoPiece a, IsoPiece b)
        {
            if (a == null || b == null) return Rect.Empty;
            double tol = GetCollisionTolerance(0.05, 0.5);
            var ra = GetCollisionStableMaterialBounds877(a, tol);
            var rb = GetCollisionStableMaterialBounds877(b, tol);
            if (ra.IsEmpty) ra = ComputePieceBoundsWorld(a);
            if (rb.IsEmpty) rb = ComputePieceBoundsWorld(b);
            if (ra.IsEmpty || rb.IsEmpty) return Rect.Empty;
            var inter = ra;
            inter.Intersect(rb);
            return inter;
        }

/// <summary>
/// Returns the bounds of the piece's material blocks. If those are empty, it returns the bounds of
/// the outer silhouette when that has at least three points, and otherwise Rect.Empty.
/// </summary>
private Rect GetCollisionStableMaterialBounds877(IsoPiece p, double tol)
        {
            if (p == null) return Rect.Empty;
            var blocks = GetCollisionOverlayMaterialBlocks872(p, tol);
            var bounds = GetCollisionOverlayBlocksBounds872(blocks);
            if (!bounds.IsEmpty) return bounds;
            var outer = GetCollisionOuterSilhouetteBlock866(p, tol);
            if (outer != null && outer.Count >= 3) return GetContourBlockBounds(outer);
            return Rect.Empty;
        }
    }
}
