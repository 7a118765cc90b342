/*
 * Paints a compact red marker for each colliding pair of pieces on CutCanvas, instead of a long
 * stripe over the whole overlap. DrawCollisionSoberPairBadgePolicy878 walks the shared collision
 * pair list under a budget. It sends contained pairs to the contained-piece painter plus a larger
 * dot, and other pairs to DrawCollisionCompactPairRed878. That method sizes a red rectangle inside
 * the overlap from GetCollisionCompactPairOverlap878 and adds a fixed-size screen dot from
 * DrawCollisionPairBadgeScreen878; when the overlap is missing or too small it draws the dot
 * alone. Drawing counts are returned so the caller can charge them against its budget.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using PriveVia.Models;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace PriveVia
{
    public partial class MainWindow
    {
        // Universal collision colour restraint.
        // INCREMENT 878 VISUAL POLICY: compact, fully red, precise badge per colliding pair.
        // Keeps the INCREMENT 877 stability improvements and avoids painting a long stripe.

        private void DrawCollisionSoberPairBadgePolicy878(int maxPairsTotal)
        {
            // Nothing is drawn without pairs or with a non-positive budget.
            if (_collisionVisualAuthorityPairs859 == null || _collisionVisualAuthorityPairs859.Count == 0 || maxPairsTotal <= 0) return;
            int budget = maxPairsTotal;
            int guard = 0;
            // The loop iterates a ToList copy of the pair collection, so it does not enumerate the
            // shared collection directly while drawing. Besides the budget, the guard stops the
            // loop after 280 pairs, whatever was drawn.
            foreach (var pair in _collisionVisualAuthorityPairs859.ToList())
            {
                if (budget <= 0) break;
                if (++guard > 280) break;
                var a = pair.A;
                var b = pair.B;
                // Butterfly partners and pairs with a missing piece are never marked, and both
                // pieces must also pass the per-piece overlay filter.
                if (a == null || b == null || AreSameButterflyPair(a, b)) continue;
                if (!ShouldDrawCollisionOverlayForPiece855(a) || !ShouldDrawCollisionOverlayForPiece855(b)) continue;

                string reason = GetCollisionVisualAuthorityPairReason873(a, b);
                string mode = NormalizeCollisionRedMode874(reason);
                // A pair counts as contained either when its reason normalises to "containment" or
                // when the containment test finds a contained piece, even if the reason says
                // otherwise.
                bool contained = mode == "containment" || TryGetCollisionContainedPieceForRed875(a, b, out _);
                int drawn = 0;

                if (contained)
                {
                    drawn += DrawCollisionReliableContainedPieceRed875(a, b);
                    drawn += DrawCollisionPairBadgeScreen878(a, b, "contained");
                }
                else
                {
                    drawn += DrawCollisionCompactPairRed878(a, b, mode);
                    // A second badge is attempted only when the compact painter drew nothing at
                    // all.
                    if (drawn == 0)
                        drawn += DrawCollisionPairBadgeScreen878(a, b, mode);
                }

                // Each visited pair costs at least one unit, so pairs that drew nothing still use
                // up the budget and the loop cannot stall on them.
                budget -= Math.Max(1, drawn);
            }
        }

        /// <summary>
        /// Returns how many items were drawn: the world rectangle's count plus one dot, or only the
        /// dot's count when it falls back.
        /// </summary>
        private int DrawCollisionCompactPairRed878(IsoPiece a, IsoPiece b, string mode)
        {
            if (a == null || b == null) return 0;
            var overlap = GetCollisionCompactPairOverlap878(a, b);
            if (overlap.IsEmpty) return DrawCollisionPairBadgeScreen878(a, b, mode);

            double scale = Math.Max(0.0001, _scale);
            // The minimum world size is about 1.25 screen units at the current zoom, never below
            // 0.1. _scale is floored so the division never uses zero.
            double minWorld = Math.Max(0.1, 1.25 / scale);
            if (overlap.Width < minWorld || overlap.Height < minWorld) return DrawCollisionPairBadgeScreen878(a, b, mode);

            bool thin = mode == "thin-overlap" || IsCollisionPairOverlapLongOrThin874(a, b);
            double aspectX = overlap.Width / Math.Max(0.001, overlap.Height);
            double aspectY = overlap.Height / Math.Max(0.001, overlap.Width);
            // Size limits are screen units divided by scale, each with a world floor. Example at
            // scale 2: maxLong 46, maxShort 5, minLong 9, minShort 2, minWorld 0.625.
            double maxLong = Math.Max(16, 92 / scale);
            double maxShort = Math.Max(1.2, 10 / scale);
            double minLong = Math.Max(4, 18 / scale);
            double minShort = Math.Max(0.9, 4 / scale);
            double cx = (overlap.Left + overlap.Right) * 0.5;
            double cy = (overlap.Top + overlap.Bottom) * 0.5;
            Rect badge;

            // Every branch keeps the badge centred on the overlap and no larger than it. Each side
            // is a fraction of the overlap capped by the maximum, and its lower bound is the
            // smaller of the overlap and the minimum. Example at scale 2 with a 30 by 4 overlap:
            // aspectX is 7.5, w = max(9, min(21.6, 46)) = 21.6, h = max(2, min(2.32, 5)) = 2.32.
            if (thin || aspectX >= 2.25)
            {
                double w = Math.Min(overlap.Width * 0.72, maxLong);
                double h = Math.Min(overlap.Height * 0.58, maxShort);
                w = Math.Max(Math.Min(overlap.Width, minLong), w);
                h = Math.Max(Math.Min(overlap.Height, minShort), h);
                badge = new Rect(cx - w * 0.5, cy - h * 0.5, w, h);
            }
            else if (aspectY >= 2.25)
            {
                double w = Math.Min(overlap.Width * 0.58, maxShort);
                double h = Math.Min(overlap.Height * 0.72, maxLong);
                w = Math.Max(Math.Min(overlap.Width, minShort), w);
                h = Math.Max(Math.Min(overlap.Height, minLong), h);
                badge = new Rect(cx - w * 0.5, cy - h * 0.5, w, h);
            }
            else
            {
                // A roughly square overlap takes 58 percent on both sides, capped at 44 screen
                // units (at least 8 world) and floored by minLong or the overlap itself.
                double w = Math.Min(overlap.Width * 0.58, Math.Max(8, 44 / scale));
                double h = Math.Min(overlap.Height * 0.58, Math.Max(8, 44 / scale));
                w = Math.Max(Math.Min(overlap.Width, minLong), w);
                h = Math.Max(Math.Min(overlap.Height, minLong), h);
                badge = new Rect(cx - w * 0.5, cy - h * 0.5, w, h);
            }

            if (badge.IsEmpty || badge.Width < minWorld || badge.Height < minWorld)
                return DrawCollisionPairBadgeScreen878(a, b, mode);

            // Alpha is 118 for bbox-fallback and visual modes and 136 otherwise, raised to 142 for
            // thin overlaps.
            byte fillA = (mode == "bbox-fallback" || mode == "visual") ? (byte)118 : (byte)136;
            if (thin || mode == "thin-overlap") fillA = 142;

            var fill = new SolidColorBrush(Color.FromArgb(fillA, 255, 0, 0));
            var border = new SolidColorBrush(Color.FromArgb(238, 255, 28, 28));
            return DrawCollisionRedWorldRun871(badge.Left, badge.Right, badge.Top, badge.Bottom, fill, border)
                 + DrawCollisionPairBadgeScreen878(a, b, mode);
        }

        /// <summary>
        /// Returns the intersection of the two pieces' world bounds, narrowed to the intersection
        /// of their material bounds when that narrowing is not empty. Returns Rect.Empty when
        /// either bounds is empty or they do not intersect.
        /// </summary>
        private Rect GetCollisionCompactPairOverlap878(IsoPiece a, IsoPiece b)
        {
            if (a == null || b == null) return Rect.Empty;
            var ra = ComputePieceBoundsWorld(a);
            var rb = ComputePieceBoundsWorld(b);
            if (ra.IsEmpty || rb.IsEmpty) return Rect.Empty;
            // Rect is a value type and Intersect changes it in place, so working on a copy leaves
            // ra unchanged.
            var inter = ra;
            inter.Intersect(rb);
            if (inter.IsEmpty) return Rect.Empty;

            double tol = GetCollisionTolerance(0.05, 0.5);
            var ma = GetCollisionStableMaterialBounds877(a, tol);
            var mb = GetCollisionStableMaterialBounds877(b, tol);
            if (!ma.IsEmpty && !mb.IsEmpty)
            {
                var material = ma;
                material.Intersect(mb);
                if (!material.IsEmpty)
                {
                    material.Intersect(inter);
                    // The material rectangle replaces the box intersection only when it still
                    // overlaps it; otherwise the coarser box intersection is kept.
                    if (!material.IsEmpty) inter = material;
                }
            }
            return inter;
        }

        /// <summary>
        /// Places a dot that keeps its size at any zoom, at the overlap centre, or midway between
        /// the two pieces' box centres when they do not overlap. Returns 1 when a dot is added and
        /// 0 when either piece has no bounds.
        /// </summary>
        private int DrawCollisionPairBadgeScreen878(IsoPiece a, IsoPiece b, string mode)
        {
            Point world;
            var overlap = GetCollisionCompactPairOverlap878(a, b);
            if (!overlap.IsEmpty)
            {
                world = new Point((overlap.Left + overlap.Right) * 0.5, (overlap.Top + overlap.Bottom) * 0.5);
            }
            else
            {
                var ra = ComputePieceBoundsWorld(a);
                var rb = ComputePieceBoundsWorld(b);
                if (ra.IsEmpty || rb.IsEmpty) return 0;
                var ca = new Point((ra.Left + ra.Right) * 0.5, (ra.Top + ra.Bottom) * 0.5);
                var cb = new Point((rb.Left + rb.Right) * 0.5, (rb.Top + rb.Bottom) * 0.5);
                world = new Point((ca.X + cb.X) * 0.5, (ca.Y + cb.Y) * 0.5);
            }
            var pt = WorldToScreen(world);
            bool contained = mode == "contained" || mode == "containment";
            // Sizes are in screen units because the dot is placed after WorldToScreen; contained
            // pairs get 17 and others 13.
            double size = contained ? 17.0 : 13.0;
            var badge = new Ellipse
            {
                Width = size,
                Height = size,
                Fill = new SolidColorBrush(Color.FromArgb(172, 255, 0, 0)),
                Stroke = new SolidColorBrush(Color.FromArgb(245, 255, 240, 240)),
                StrokeThickness = GetCollisionDebugScreenThickness(0.75),
                Opacity = 0.90,
                IsHitTestVisible = false
            };
            // Canvas.SetLeft and SetTop set the top-left corner, so half the size is subtracted to
            // centre the dot on the point.
            Canvas.SetLeft(badge, pt.X - size * 0.5);
            Canvas.SetTop(badge, pt.Y - size * 0.5);
            CutCanvas.Children.Add(badge);
            return 1;
        }
    }
}
