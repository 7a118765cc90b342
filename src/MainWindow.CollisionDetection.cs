/*
 * Decides whether pairs of placed pieces collide, sit closer than a safety buffer, or one lies
 * inside another, and reports the results. The manual check walks the document's pieces through a
 * spatial grid and asks each nearby pair for a hard problem first and a buffer violation second.
 * Hard problems are an OR of several tests: segment crossing with a chain of contact exemptions,
 * filled-area intersection, and sampled containment. Diagnostics write to a bounded, lock-guarded
 * debug overlay list and to a text log capped per pair and in total. A shared bounds cache is
 * opened for the manual run and released when it ends.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Xml.Linq;
using PriveVia.Models;
using PriveVia.Services;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataFormats = System.Windows.DataFormats;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using PixelFormat = System.Windows.Media.PixelFormat;
using Point = System.Windows.Point;
using SdPath = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        #region Collision detection

        /// <summary>
        /// Tests containment with tolerances rather than exact geometry. Both pieces are reduced to
        /// one outer silhouette, and the inner bounds must fit the outer bounds plus slack. Then a
        /// sampled majority of the inner outline must fall inside the outer polygon. Any missing,
        /// degenerate or empty outline gives false.
        /// </summary>
        private bool IsPieceInsideOuterSilhouette866(IsoPiece inner, IsoPiece outer, double tol)
        {
            List<Point>? innerBlock = GetCollisionOuterSilhouetteBlock866(inner, tol);
            List<Point>? outerBlock = GetCollisionOuterSilhouetteBlock866(outer, tol);

            if (innerBlock == null || outerBlock == null || innerBlock.Count < 3 || outerBlock.Count < 3)
                return false;

            Rect innerBounds = GetContourBlockBounds(innerBlock);
            Rect outerBounds = GetContourBlockBounds(outerBlock);

            if (innerBounds.IsEmpty || outerBounds.IsEmpty)
                return false;

            // Slack is tol * 0.75 clamped to [0.05, 1.0]; with tol = 0.5 each side grows by 0.375.
            double bboxSlack = Math.Max(0.05, Math.Min(1.0, tol * 0.75));
            Rect outerBoundsSlack = outerBounds;
            outerBoundsSlack.Inflate(bboxSlack, bboxSlack);

            // All four corners are checked, so the inner box must fit wholly within the enlarged
            // outer box before any per-point work is done.
            if (!outerBoundsSlack.Contains(innerBounds.TopLeft) ||
                !outerBoundsSlack.Contains(innerBounds.TopRight) ||
                !outerBoundsSlack.Contains(innerBounds.BottomLeft) ||
                !outerBoundsSlack.Contains(innerBounds.BottomRight))
                return false;

            List<Point> innerSamples = BuildContainmentSamples866(innerBlock);
            if (innerSamples.Count == 0)
                return false;

            // The guard uses the same 0.75 factor but a wider upper clamp of 1.25.
            double boundaryGuard = Math.Max(0.05, Math.Min(1.25, tol * 0.75));
            int insideOrBoundaryCount = 0;
            int deepOutsideCount = 0;

            // Points outside the outer polygon add to neither counter. deepOutsideCount only grows
            // for points that are inside and farther than the guard from the outer contour.
            foreach (Point p in innerSamples)
            {
                if (!IsPointInsidePolygon(p, outerBlock))
                    continue;

                insideOrBoundaryCount++;

                double distToOuterBoundary = DistancePointToContourBlock(p, outerBlock);
                if (distToOuterBoundary > boundaryGuard)
                    deepOutsideCount++;
            }

            // With 51 samples the limits are ceil(35.7) = 36 inside points and ceil(17.85) = 18
            // points past the guard. The floors of 4 and 2 only matter for very small sample sets.
            int minInsideSamples = Math.Max(4, (int)Math.Ceiling(innerSamples.Count * 0.70));
            int maxDeepOutsideSamples = Math.Max(2, (int)Math.Ceiling(innerSamples.Count * 0.35));

            // Both thresholds must be met; maxDeepOutsideSamples is used here as a minimum count.
            return insideOrBoundaryCount >= minInsideSamples &&
                   deepOutsideCount >= maxDeepOutsideSamples;
        }

        /// <summary>
        /// Returns each sampled vertex, the midpoint of the edge that follows it, and finally the
        /// plain average of all vertices. Fewer than three points or null gives an empty list.
        /// </summary>
        private List<Point> BuildContainmentSamples866(List<Point> block)
        {
            List<Point> samples = new List<Point>();
            if (block == null || block.Count < 3)
                return samples;

            int n = block.Count;
            // The stride keeps the sample count near 48 for large outlines. With n = 100, step = 4
            // gives 25 vertices, 25 midpoints and the average, 51 points in all. With n = 10, step
            // = 1 gives 21 points.
            int step = Math.Max(1, n / 24);

            for (int i = 0; i < n; i += step)
            {
                Point a = block[i];
                // The modulo wraps the last vertex back to the first, so the closing edge is also
                // sampled.
                Point b = block[(i + 1) % n];

                samples.Add(a);
                samples.Add(new Point((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5));
            }

            double cx = 0.0;
            double cy = 0.0;
            foreach (Point p in block)
            {
                cx += p.X;
                cy += p.Y;
            }

            samples.Add(new Point(cx / block.Count, cy / block.Count));
            return samples;
        }

        /// <summary>
        /// Picks the block that stands for a piece's outer outline. It cleans the world-space
        /// blocks, drops tiny or degenerate ones, and sorts the rest by absolute area, largest
        /// first. Returns null when the piece has no usable contour.
        /// </summary>
        private List<Point>? GetCollisionOuterSilhouetteBlock866(IsoPiece? piece, double tol)
        {
            if (piece?.Contour == null || piece.Contour.Count < 3)
                return null;

            // Near-duplicate removal uses tol * 0.02 with a floor of 0.001, so 0.01 at tol = 0.5.
            // Blocks under three points after cleaning are dropped.
            var blocks = GetWorldContourBlocks(piece)
                .Where(b => b != null && b.Count >= 3)
                .Select(b => RemoveNearDuplicatePoints(b, Math.Max(0.001, tol * 0.02)))
                .Where(b => b.Count >= 3)
                .Select(b => new
                {
                    Block = b,
                    Bounds = GetContourBlockBounds(b),
                    Area = Math.Abs(GetContourBlockArea(b))
                })
                .Where(x => !x.Bounds.IsEmpty &&
                            x.Bounds.Width >= 1.0 &&
                            x.Bounds.Height >= 1.0 &&
                            x.Area >= 5.0)
                .OrderByDescending(x => x.Area)
                .ToList();

            if (blocks.Count == 0)
                return null;

            // The first block, by area, whose area fills between 3% and 105% of its bounding box
            // wins. A 10x10 square has ratio 1.0 and is accepted. A block of area 200 spread over
            // a 100x100 box has ratio 0.02 and is passed over.
            foreach (var candidate in blocks)
            {
                double bboxArea = Math.Max(1.0, candidate.Bounds.Width * candidate.Bounds.Height);
                double fillRatio = candidate.Area / bboxArea;

                if (fillRatio >= 0.03 && fillRatio <= 1.05)
                    return candidate.Block;
            }

            // If no block meets the fill-ratio rule, the largest-area block is used anyway.
            return blocks[0].Block;
        }

        /// <summary>
        /// Null arguments, the same piece twice, or a butterfly pair are never a problem. Otherwise
        /// the first test that reports a problem ends the evaluation. Split-composite and full
        /// containment are each checked in both directions, because they are not symmetric.
        /// </summary>
        private bool HasManualHardPairProblem825(IsoPiece a, IsoPiece b)
        {
            if (a == null || b == null || ReferenceEquals(a, b))
                return false;

            if (AreSameButterflyPair(a, b))
                return false;

            return PiecesOverlap(a, b) ||
                   HasFinalHardAreaOverlap(a, b, 0.01) ||
                   HasSignedPenetrationOverlap(a, b, 0.01) ||
                   HasManualStrictEdgePenetrationOverlap(a, b) ||
                   HasManualNearParallelHardOverlap843(a, b) ||
                   HasManualSegmentInsideFillPenetration842(a, b) ||
                   HasManualVisibleContourCrossing851(a, b) ||
                   PieceInsideSplitComposite(a, b) ||
                   PieceInsideSplitComposite(b, a) ||
                   IsPieceFullyInsideOther(a, b) ||
                   IsPieceFullyInsideOther(b, a);
        }

        /// <summary>
        /// Reports whether two pieces are closer than bufferMm. distanceMm is set to
        /// double.MaxValue first, so every early return leaves it at that value.
        /// </summary>
        private bool TryGetManualBufferViolation825(
            IsoPiece a,
            IsoPiece b,
            double bufferMm,
            out double distanceMm)
        {
            distanceMm = double.MaxValue;

            if (a == null || b == null || ReferenceEquals(a, b))
                return false;

            if (AreSameButterflyPair(a, b))
                return false;

            // Negative buffers become zero, and a buffer of 0.001 or less turns the check off
            // entirely.
            bufferMm = Math.Max(0.0, bufferMm);
            if (bufferMm <= 0.001)
                return false;

            NestingDistanceInfo info = GetMinimumNestingProfileDistanceInfo(a, b);
            distanceMm = info.Distance;

            // An infinite or MaxValue distance means no usable profile distance was found, which
            // counts as no violation.
            if (double.IsInfinity(distanceMm) || distanceMm == double.MaxValue)
                return false;

            // The 0.0001 margin absorbs rounding. With a buffer of 2, a distance of 1.5 returns
            // true here, while 1.9999 falls through to the second check.
            if (distanceMm < bufferMm - 0.0001)
                return true;

            // When the profile distance does not show a violation, the nesting-buffer proximity
            // test makes the final decision.
            return PiecesTooCloseForNestingBuffer(a, b, bufferMm, false);
        }

        /// <summary>
        /// Manual collision check. It clears all collision state, scans the pieces that are not on
        /// the parking shelf, marks hard collisions, counts buffer warnings without marking them,
        /// logs summaries and redraws.
        /// </summary>
        private void CheckCollisions_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null) return;

            // The using declaration keeps the bounds cache active for the whole method and
            // disposes it on exit.
            using var collisionBoundsScope = UseCollisionBoundsOperationCache893();
            Stopwatch? collisionDiagSw; long collisionStartMs, collisionGcBefore;
            collisionDiagSw = StartCollisionPerformanceDiagnostic897(out collisionStartMs, out collisionGcBefore);
            int collisionPairsScanned = 0;
            int collisionPairsCandidate = 0;

            ResetCollisionStateForRefresh("manual-check-825", true);
            ClearCollisionVisualAuthority855();

            // Flags are cleared before scanning, because the loop below only ever sets them to
            // true.
            foreach (var piece in _doc.Pieces)
                piece.HasCollision = false;

            int realCollisionCount = 0;
            int safetyBufferCount = 0;
            int detailCount = 0;

            double tol = GetCollisionTolerance(0.5, 0.5);
            double manualBufferMm = GetManualSafetyDiagnosticBufferMm825();

            // The grid cell is at least as large as the buffer, so pieces within buffer distance
            // should fall into neighbouring cells.
            double gridCellMm = Math.Max(tol, manualBufferMm);
            var grid = new CollisionSpatialGrid(gridCellMm);

            // Each piece queries the grid before it is inserted itself. So it is compared only
            // with pieces already inserted, and each pair is examined from one side only.
            foreach (IsoPiece piece in _doc.Pieces.Where(p => !_parkingShelfPieces.Contains(p)))
            {
                Rect bounds = ComputePieceBoundsWorld(piece);

                foreach (IsoPiece other in grid.Query(bounds, gridCellMm))
                {
                    if (AreSameButterflyPair(piece, other))
                        continue;

                    // Both counters always rise together here; each is passed to the performance
                    // log.
                    collisionPairsScanned++;
                    collisionPairsCandidate++;

                    // A hard problem marks both pieces, records the pair for the visual overlay,
                    // and skips the buffer test. Each pair is therefore counted in at most one
                    // category.
                    if (HasManualVisualHardPairProblem854(piece, other))
                    {
                        piece.HasCollision = true;
                        other.HasCollision = true;
                        MarkCollisionVisualAuthorityPair873(piece, other, "manual-check");
                        realCollisionCount++;

                        // The debug cap limits log lines only; counting continues past it.
                        if (detailCount < MaxCollisionDebugOverlayItems)
                        {
                            Log("Collisione: " + piece.Name + " <-> " + other.Name);
                            detailCount++;
                        }

                        continue;
                    }

                    double actualDistance;
                    // Buffer violations are counted and logged, but HasCollision is not set for
                    // them.
                    if (TryGetManualBufferViolation825(
                        piece,
                        other,
                        manualBufferMm,
                        out actualDistance))
                    {
                        safetyBufferCount++;
                        if (detailCount < MaxCollisionDebugOverlayItems)
                        {
                            Log($"Distanza sicurezza: {piece.Name} <-> {other.Name}, d={actualDistance:0.###} mm < buffer={manualBufferMm:0.###} mm");
                            detailCount++;
                        }
                    }
                }

                grid.Insert(piece, bounds);
            }

            int restoredVisualAuthority866a = RestoreOutsidePlacementVisualAuthority890();

            // Pieces kept in the visual authority set, including restored outside-placement ones,
            // are marked even if this scan did not flag them.
            foreach (IsoPiece piece in _doc.Pieces)
                piece.HasCollision = piece.HasCollision || _collisionVisualAuthorityPieces855.Contains(piece);

            // If more pairs were found than were logged, a note says how many details were cut.
            int shownDetails = realCollisionCount + safetyBufferCount;
            if (shownDetails > detailCount)
                Log($"PATCH 825 MANUAL SAFETY CHECK: dettagli limitati a {detailCount}/{shownDetails} coppie.");

            Log($"PATCH 854 MANUAL SAFETY CHECK: collisioni-reali={realCollisionCount}, distanza-sicurezza={safetyBufferCount}, buffer-manuale={manualBufferMm:0.###} mm, overlay=hard-only, buffer-nesting-ignorato=si.");
            Log($"PATCH 890 COLLISION OVERLAY: pezzi-marcati={_collisionVisualAuthorityPieces855.Count}, coppie-marcate={_collisionVisualAuthorityPairs859.Count}, fuori-materasso-persistenti={restoredVisualAuthority866a}, coppie={BuildCollisionVisualAuthorityPairsLog880(14)}, sorgente=area-materiale+cross-interno+contenimento-campionato+real-segments-only+stroke-free-exact-scanline-red+all-outside-persistent, fori-interni-non-spazio-libero=si, seam-contatti-ignorati=si, stale-single-cleared=si.");

            if (realCollisionCount == 0 && safetyBufferCount == 0)
                Log("Nessuna collisione reale o violazione distanza sicurezza trovata.");
            else if (realCollisionCount == 0)
                Log($"Nessuna collisione reale trovata. Avvisi distanza sicurezza: {safetyBufferCount} (non marcati come sovrapposizione).");
            else
                Log($"Collisioni reali trovate: {realCollisionCount}. Avvisi distanza sicurezza: {safetyBufferCount}.");

            LogCollisionPerformance897("manual-check", collisionDiagSw, collisionStartMs, collisionGcBefore, collisionPairsScanned, collisionPairsCandidate);
            Redraw();
        }

        /// <summary>
        /// Builds a readable reason for a reported collision. It first checks raw bounds with no
        /// inflation, then reports the first crossing pair of real segments with their lengths and
        /// midpoints, then interior samples in each direction. Any exception is turned into an
        /// error text instead of being thrown.
        /// </summary>
        private string GetCollisionReasonForDebug(IsoPiece a, IsoPiece b)
        {
            try
            {
                // Without settings the tolerance falls back to 0.5 mm.
                double tol = _settings?.CollisionToleranceMm ?? 0.5;
                Rect aBounds = ComputePieceBoundsWorld(a);
                Rect bBounds = ComputePieceBoundsWorld(b);

                if (!aBounds.IntersectsWith(bBounds))
                    return "bounds non intersecati";

                var aSegs = GetPieceSegments(a);
                var bSegs = GetPieceSegments(b);

                // The scan is a full nested loop, and it stops at the first crossing pair found.
                for (int i = 0; i < aSegs.Count; i++)
                {
                    Segment2D sa = aSegs[i];

                    for (int j = 0; j < bSegs.Count; j++)
                    {
                        Segment2D sb = bSegs[j];

                        if (SegmentsReallyCross(sa.A, sa.B, sb.A, sb.B, tol))
                        {
                            double aLen = Dist(sa.A, sa.B);
                            double bLen = Dist(sb.A, sb.B);
                            Point aMid = new Point((sa.A.X + sa.B.X) / 2.0, (sa.A.Y + sa.B.Y) / 2.0);
                            Point bMid = new Point((sb.A.X + sb.B.X) / 2.0, (sb.A.Y + sb.B.Y) / 2.0);

                            return $"segmenti reali A[{i}] B[{j}] lenA={aLen:0.###} lenB={bLen:0.###} " +
                                   $"A=({sa.A.X:0.###},{sa.A.Y:0.###})->({sa.B.X:0.###},{sa.B.Y:0.###}) midA=({aMid.X:0.###},{aMid.Y:0.###}) " +
                                   $"B=({sb.A.X:0.###},{sb.A.Y:0.###})->({sb.B.X:0.###},{sb.B.Y:0.###}) midB=({bMid.X:0.###},{bMid.Y:0.###})";
                        }
                    }
                }

                if (HasHardInteriorSample(a, b, tol))
                    return "punti di " + a.Name + " dentro " + b.Name;

                if (HasHardInteriorSample(b, a, tol))
                    return "punti di " + b.Name + " dentro " + a.Name;

                return "motivo non riprodotto nella diagnostica";
            }
            catch (Exception ex)
            {
                return "errore diagnostica: " + ex.Message;
            }
        }
        /// <summary>
        /// Builds one frozen filled geometry from a piece's closed contour blocks, each larger than
        /// 5 square units. The EvenOdd fill rule lets a nested block cut a hole in the block around
        /// it. When nothing usable remains, Geometry.Empty is returned rather than null.
        /// </summary>
        private Geometry? BuildPieceFillGeometry(IsoPiece? piece)
        {
            if (piece == null)
                return Geometry.Empty;

            double tol = GetCollisionTolerance(0.05, 0.8);

            var blocks = GetClosedCollisionContourBlocks849(piece, tol)
                .Where(b => b != null && b.Count >= 3 && GetContourBlockArea(b) > 5.0)
                .OrderByDescending(GetContourBlockArea)
                .ToList();

            if (blocks.Count == 0)
                return Geometry.Empty;

            PathGeometry geometry = new PathGeometry();
            geometry.FillRule = FillRule.EvenOdd;

            foreach (var raw in blocks)
            {
                // Blocks are cleaned again here; any block that falls under three points is
                // dropped on its own.
                var b = RemoveNearDuplicatePoints(raw, Math.Max(0.001, tol * 0.02));
                if (b.Count < 3)
                    continue;

                var fig = new PathFigure
                {
                    StartPoint = b[0],
                    IsClosed = true,
                    IsFilled = true
                };

                // Points after the first become line segments; IsClosed joins the last point back
                // to StartPoint.
                for (int i = 1; i < b.Count; i++)
                    fig.Segments.Add(new LineSegment(b[i], isStroked: true));

                geometry.Figures.Add(fig);
            }

            if (geometry.Figures.Count == 0)
                return Geometry.Empty;

            // Freezing makes the geometry read-only, which allows it to be shared and used across
            // threads.
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Flattens the geometry and applies the shoelace formula to each figure, adding up the
        /// absolute figure areas. Only PolyLineSegment and LineSegment points are collected, and
        /// figures with fewer than three points add nothing.
        /// </summary>
        private double ComputeGeometryArea(Geometry? geometry)
        {
            if (geometry == null || geometry.IsEmpty())
                return 0.0;

            PathGeometry flat = geometry.GetFlattenedPathGeometry();
            double sum = 0.0;

            foreach (PathFigure fig in flat.Figures)
            {
                var pts = new List<Point> { fig.StartPoint };

                foreach (PathSegment seg in fig.Segments)
                {
                    if (seg is PolyLineSegment poly)
                        pts.AddRange(poly.Points);
                    else if (seg is LineSegment line)
                        pts.Add(line.Point);
                }

                if (pts.Count < 3)
                    continue;

                double poly2 = 0.0;
                for (int i = 0; i < pts.Count; i++)
                {
                    Point p1 = pts[i];
                    Point p2 = pts[(i + 1) % pts.Count];
                    // Cross products summed over the closed ring give twice the signed area. A
                    // unit square (0,0),(1,0),(1,1),(0,1) sums to 2, which gives area 1.
                    poly2 += p1.X * p2.Y - p2.X * p1.Y;
                }

                sum += Math.Abs(poly2) / 2.0;
            }

            return sum;
        }

        /// <summary>
        /// A hard overlap means the filled shapes of two pieces share more than areaEpsilonMm2 of
        /// area. Disjoint bounds exit before any geometry is built.
        /// </summary>
        private bool HasFinalHardAreaOverlap(IsoPiece a, IsoPiece b, double areaEpsilonMm2 = 0.01)
        {
            if (a == null || b == null) return false;
            if (ReferenceEquals(a, b)) return false;
            if (AreSameButterflyPair(a, b)) return false;

            Rect aBounds = ComputePieceBoundsWorld(a);
            Rect bBounds = ComputePieceBoundsWorld(b);
            if (aBounds.IsEmpty || bBounds.IsEmpty || !aBounds.IntersectsWith(bBounds))
                return false;

            Geometry? ga = BuildPieceFillGeometry(a);
            Geometry? gb = BuildPieceFillGeometry(b);

            if (ga == null || gb == null || ga.IsEmpty() || gb.IsEmpty())
                return false;

            // WPF computes the intersection, and its area is measured by ComputeGeometryArea.
            Geometry gi = Geometry.Combine(ga, gb, GeometryCombineMode.Intersect, null);
            double area = ComputeGeometryArea(gi);

            return area > areaEpsilonMm2;
        }

        /// <summary>
        /// Accepts a placement unless the moving piece shares real area with another document
        /// piece. It stops and logs at the first overlap. With no document or no piece it returns
        /// true.
        /// </summary>
        private bool ValidateFinalPlacementHard(IsoPiece movingPiece)
        {
            if (_doc == null || movingPiece == null)
                return true;

            foreach (IsoPiece other in _doc.Pieces)
            {
                if (ReferenceEquals(other, movingPiece))
                    continue;

                if (HasFinalHardAreaOverlap(movingPiece, other))
                {
                    Log("HARD COLLISION AREA: " + movingPiece.Name + " <-> " + other.Name);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Segment-level overlap test. For each edge of a, only nearby edges of b are fetched from
        /// a hash grid. A pair that strictly crosses is then run through a chain of exemptions for
        /// endpoint touches, flush contact, near-parallel contact and edge grazing. A crossing that
        /// survives them all is a real collision and returns true.
        /// </summary>
        private bool PiecesOverlap(IsoPiece a, IsoPiece b)
        {
            double tol = GetCollisionTolerance(0.05, 0.5);

            Rect aBounds = ComputePieceBoundsWorld(a);
            Rect bBounds = ComputePieceBoundsWorld(b);

            if (aBounds.IsEmpty || bBounds.IsEmpty)
                return false;

            Rect aBoundsTouch = aBounds;
            Rect bBoundsTouch = bBounds;

            // Bounds are padded by tol clamped to [0.05, 1.0], so pieces that only touch still get
            // segment checks.
            double bboxInflate = Math.Min(1.0, Math.Max(0.05, tol));
            aBoundsTouch.Inflate(bboxInflate, bboxInflate);
            bBoundsTouch.Inflate(bboxInflate, bboxInflate);

            if (!aBoundsTouch.IntersectsWith(bBoundsTouch))
                return false;

            var aSegments = GetContourBoundarySegmentsForCollision(a, tol);
            var bSegments = GetContourBoundarySegmentsForCollision(b, tol);

            double strictCrossTol = GetStrictInteriorCrossTolerance(tol);
            // The cell side works out to tol * 50 clamped to [30, 80]. At tol = 0.5 it is 30; at
            // tol = 2 it is 80.
            double gridCellSide = Math.Max(25.0, Math.Min(80.0, Math.Max(30.0, tol * 50.0)));
            SegmentSpatialHashGrid bGrid = new SegmentSpatialHashGrid(bSegments, gridCellSide);

            for (int i = 0; i < aSegments.Count; i++)
            {
                Segment2D sa = aSegments[i];

                // The search radius covers both the crossing tolerance and the bounds padding.
                foreach (SegmentGridItem item in bGrid.Query(sa, strictCrossTol + bboxInflate))
                {
                    int j = item.Index;
                    Segment2D sb = item.Segment;

                    double dEndA = Distance(sa.A, sb.A);
                    double dEndB = Distance(sa.A, sb.B);
                    double dEndC = Distance(sa.B, sb.A);
                    double dEndD = Distance(sa.B, sb.B);
                    // This is the smallest of the four endpoint-to-endpoint distances; several
                    // exemptions use it to tell touching corners from crossings.
                    double minEndpointDist = Math.Min(Math.Min(dEndA, dEndB), Math.Min(dEndC, dEndD));

                    if (StrictSegmentsInteriorCross(sa.A, sa.B, sb.A, sb.B, strictCrossTol))
                    {
                        double aLen = Dist(sa.A, sa.B);
                        double bLen = Dist(sb.A, sb.B);
                        double manualContactTol = GetManualEndpointContactTolerance(tol);
                        // At tol = 0.5 this is 0.2: tol * 0.4 clamped to [0.18, 0.35].
                        double manualNearContactTol = Math.Max(0.18, Math.Min(0.35, tol * 0.40));

                        bool hasIntersection = TryGetSegmentIntersectionParameters(
                            sa.A,
                            sa.B,
                            sb.A,
                            sb.B,
                            out double ta,
                            out double tb);

                        double sharedEndpointDistA = double.PositiveInfinity;
                        double sharedEndpointDistB = double.PositiveInfinity;

                        if (hasIntersection)
                        {
                            // This is the distance along each segment from the intersection to its
                            // nearer end. With ta = 0.1 on a segment of length 10 it is min(1, 9)
                            // = 1.
                            sharedEndpointDistA = Math.Min(Math.Abs(ta) * aLen, Math.Abs(1.0 - ta) * aLen);
                            sharedEndpointDistB = Math.Min(Math.Abs(tb) * bLen, Math.Abs(1.0 - tb) * bLen);
                        }

                        // If the crossing lies within contact tolerance of an end of either
                        // segment and the endpoints nearly meet, it is a corner touch and is
                        // skipped.
                        if (hasIntersection &&
                            (sharedEndpointDistA <= manualContactTol ||
                             sharedEndpointDistB <= manualContactTol) &&
                            minEndpointDist <= GetEndpointTouchGuard(tol, manualContactTol, 0.75))
                        {
                            CollisionDiagLog("ENDPOINT-SKIP", a, i, sa.A, sa.B, b, j, sb.A, sb.B, tol, strictCrossTol);
                            continue;
                        }

                        double bestSegDist = SegmentToSegmentDistanceNoIntersect(sa.A, sa.B, sb.A, sb.B);
                        // At tol = 0.5, industrialContactTol is 0.11 and sharedEndpointContactTol
                        // is 0.35, the lower clamp.
                        double industrialContactTol = Math.Max(0.08, Math.Min(0.18, tol * 0.22));
                        double sharedEndpointContactTol = Math.Max(0.35, Math.Min(0.55, tol * 0.60));

                        // The segments nearly touch, the crossing is close to an end, but the
                        // endpoints themselves are apart. This is treated as an industrial
                        // contact.
                        if (hasIntersection &&
                            bestSegDist <= industrialContactTol &&
                            minEndpointDist > GetEndpointTouchGuard(tol, manualContactTol, 0.75) &&
                            (sharedEndpointDistA <= sharedEndpointContactTol ||
                             sharedEndpointDistB <= sharedEndpointContactTol))
                        {
                            CollisionDiagLog("INDUSTRIAL-TOUCH-SKIP", a, i, sa.A, sa.B, b, j, sb.A, sb.B, tol, strictCrossTol);
                            continue;
                        }

                        // Despite its name, this value is the angle between the segments in
                        // degrees; at 5 degrees or less with a tiny gap, they count as parallel
                        // contact.
                        double signedParallelDistance = SegmentAngleDifferenceDeg(sa.A, sa.B, sb.A, sb.B);

                        if (signedParallelDistance <= 5.0 &&
                            bestSegDist <= strictCrossTol &&
                            minEndpointDist > GetEndpointTouchGuard(tol, manualContactTol, 0.75))
                        {
                            CollisionDiagLog("PARALLEL-CONTACT-SKIP", a, i, sa.A, sa.B, b, j, sb.A, sb.B, tol, strictCrossTol);
                            continue;
                        }

                        // At tol = 0.5 this is 0.3. Within this band, a near-touching pair is
                        // either skipped or, when the midpoints sit apart, treated as edge
                        // penetration.
                        double edgeSkipTolerance = Math.Max(0.3, tol * 0.5);

                        if (bestSegDist < edgeSkipTolerance)
                        {
                            if (bestSegDist <= industrialContactTol)
                            {
                                CollisionDiagLog("INDUSTRIAL-EDGE-SKIP", a, i, sa.A, sa.B, b, j, sb.A, sb.B, tol, strictCrossTol);
                                continue;
                            }

                            Point aMid = new Point((sa.A.X + sa.B.X) * 0.5, (sa.A.Y + sa.B.Y) * 0.5);
                            Point bMid = new Point((sb.A.X + sb.B.X) * 0.5, (sb.A.Y + sb.B.Y) * 0.5);
                            double midpointDist = Distance(aMid, bMid);

                            // Midpoints farther apart than half the band mean the edges overlap
                            // only partly. Closer midpoints fall through to the near-contact check
                            // below.
                            if (midpointDist > edgeSkipTolerance * 0.5)
                            {
                                CollisionDiagLog("EDGE-PENETRATION", a, i, sa.A, sa.B, b, j, sb.A, sb.B, tol, strictCrossTol);

                                // Endpoint-protected penetration always counts as a collision,
                                // even when the industrial skip is enabled.
                                if (HasManualEndpointProtectedPenetration(sa.A, sa.B, sb.A, sb.B, aLen, bLen, tol, strictCrossTol))
                                {
                                    CollisionDiagLog("ENDPOINT-PENETRATION", a, i, sa.A, sa.B, b, j, sb.A, sb.B, tol, strictCrossTol);
                                    return true;
                                }

                                if (IsIndustrialTouchSkipEnabled() && edgeSkipTolerance <= GetEffectiveIndustrialEdgeSkipToleranceMm())
                                    continue;

                                return true;
                            }
                        }

                        // True when the gap is within manualNearContactTol and the crossing lies
                        // within twice the contact tolerance of an end of either segment. It is
                        // also true when no intersection parameters were found.
                        bool hasSharedEndpoint =
                            !(hasIntersection &&
                              sharedEndpointDistA > manualContactTol * 2.0 &&
                              sharedEndpointDistB > manualContactTol * 2.0) &&
                            bestSegDist <= manualNearContactTol;

                        if (hasSharedEndpoint)
                        {
                            CollisionDiagLog("NEAR-CONTACT-SKIP", a, i, sa.A, sa.B, b, j, sb.A, sb.B, tol, strictCrossTol);
                            continue;
                        }

                        // Every exemption has been passed, so the crossing is a real collision.
                        CollisionDiagLog("REAL-COLLISION", a, i, sa.A, sa.B, b, j, sb.A, sb.B, tol, strictCrossTol);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Records one segment pair with its closest points for the debug overlay, only while the
        /// overlay is enabled. The list is lock-guarded and trimmed from the front, so it keeps the
        /// newest MaxCollisionDebugOverlayItems entries. Any exception is swallowed.
        /// </summary>
        private void AddCollisionDebugInfo(string tag,
                                            IsoPiece? a,
                                            Point a1,
                                            Point a2,
                                            IsoPiece? b,
                                            Point b1,
                                            Point b2)
        {
            if (!IsCollisionDebugOverlayEnabled831())
                return;

            try
            {
                Point pa = ClosestPointOnSegmentToSegment(a1, a2, b1, b2, out Point pb);
                double dist = Distance(pa, pb);

                lock (_collisionDebugLock)
                {
                    _collisionDebugInfos.Add(new CollisionDebugInfo
                    {
                        SegA = new Segment2D { A = a1, B = a2 },
                        SegB = new Segment2D { A = b1, B = b2 },
                        ClosestA = pa,
                        ClosestB = pb,
                        Distance = dist,
                        Tag = tag,
                        PieceA = a?.Name ?? "A",
                        PieceB = b?.Name ?? "B"
                    });

                    while (_collisionDebugInfos.Count > MaxCollisionDebugOverlayItems)
                        _collisionDebugInfos.RemoveAt(0);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Approximates the closest points between two segments. It projects each of the four
        /// endpoints onto the other segment and keeps the shortest pair. With a = (0,0)-(10,0) and
        /// b = (5,3)-(5,8), the best is b1 projected to (5,0), a distance of 3.
        /// </summary>
        private Point ClosestPointOnSegmentToSegment(Point a1, Point a2, Point b1, Point b2, out Point closestB)
        {
            var options = new[]
            {
                ClosestPairFromPoint(a1, b1, b2),
                ClosestPairFromPoint(a2, b1, b2),
                ClosestPairFromPointOnOther(b1, a1, a2),
                ClosestPairFromPointOnOther(b2, a1, a2)
            };

            var best = options.OrderBy(x => x.Distance).First();
            closestB = best.B;
            return best.A;
        }

        /// <summary>
        /// The point is returned as A and its projection as B.
        /// </summary>
        private (Point A, Point B, double Distance) ClosestPairFromPoint(Point p, Point s1, Point s2)
        {
            Point projected = ProjectPointOnSegment(p, s1, s2);
            return (p, projected, Distance(p, projected));
        }

        /// <summary>
        /// The projection is returned as A and the point as B, so the pair stays oriented from a to
        /// b.
        /// </summary>
        private (Point A, Point B, double Distance) ClosestPairFromPointOnOther(Point p, Point s1, Point s2)
        {
            Point projected = ProjectPointOnSegment(p, s1, s2);
            return (projected, p, Distance(p, projected));
        }

        /// <summary>
        /// Clamps the projection parameter to [0, 1], so the result stays on the segment. With a =
        /// (0,0), b = (10,0) and p = (15,4), t = 1.5 is clamped to 1, which gives (10,0).
        /// </summary>
        private Point ProjectPointOnSegment(Point p, Point a, Point b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;

            // A segment of near-zero length returns its start, which avoids dividing by zero.
            if (len2 <= 1e-8)
                return a;

            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            t = Math.Max(0.0, Math.Min(1.0, t));

            return new Point(a.X + dx * t, a.Y + dy * t);
        }

        /// <summary>
        /// Sends every tagged decision to the overlay unless probe diagnostics are suppressed. It
        /// writes a text line only when text diagnostics are enabled, with at most 8 lines per pair
        /// key and DebugCollisionMaxLogsTotal in all. Failures are swallowed.
        /// </summary>
        private void CollisionDiagLog(string tag,
            IsoPiece a, int ia, Point a1, Point a2,
            IsoPiece b, int ib, Point b1, Point b2,
            double tol, double segTol)
        {
            if (!IsCollisionProbeDiagnosticsSuppressed850())
                AddCollisionDebugInfo(tag, a, a1, a2, b, b1, b2);

            if (IsCollisionProbeDiagnosticsSuppressed850())
                return;

            if (!IsCollisionTextDiagnosticsEnabled())
                return;

            try
            {
                string pairKey = GetCollisionPairDiagnosticKey(a, b);

                // For a new key TryGetValue sets count to 0, so the first write below stores 1.
                if (_collisionDiagCounts.TryGetValue(pairKey, out int count) && count >= 8)
                    return;

                if (_collisionDiagTotal >= DebugCollisionMaxLogsTotal)
                    return;

                _collisionDiagCounts[pairKey] = count + 1;
                _collisionDiagTotal++;

                double lenA = Distance(a1, a2);
                double lenB = Distance(b1, b2);

                double minEndDist = Math.Min(
                    Math.Min(Distance(a1, b1), Distance(a1, b2)),
                    Math.Min(Distance(a2, b1), Distance(a2, b2)));

                double minSegDist = SegmentToSegmentDistanceNoIntersect(a1, a2, b1, b2);
                double angle = SegmentAngleDifferenceDeg(a1, a2, b1, b2);
                bool collinear = AreSegmentsCollinear(a1, a2, b1, b2, Math.Max(0.0001, Math.Min(0.01, segTol * 0.02)));

                string ta = "n/a";
                string tb = "n/a";
                string endA = "n/a";
                string endB = "n/a";

                // The end distances are computed the same way as in PiecesOverlap, so logged
                // values match the skip decisions.
                if (TryGetSegmentIntersectionParameters(a1, a2, b1, b2, out double tA, out double tB))
                {
                    ta = tA.ToString("0.####");
                    tb = tB.ToString("0.####");

                    double distA = Math.Min(Math.Abs(tA) * lenA, Math.Abs(1.0 - tA) * lenA);
                    double distB = Math.Min(Math.Abs(tB) * lenB, Math.Abs(1.0 - tB) * lenB);

                    endA = distA.ToString("0.###");
                    endB = distB.ToString("0.###");
                }

                string line =
                    $"COLL-DIAG {tag} {a?.Name ?? "?"}[{ia}] <-> {b?.Name ?? "?"}[{ib}]" +
                    $"tol={tol:0.###} segTol={segTol:0.###} " +
                    $"lenA={lenA:0.###} lenB={lenB:0.###} " +
                    $"minEnd={minEndDist:0.###} minSeg={minSegDist:0.###} angle={angle:0.#} collinear={collinear} " +
                    $"ta={ta} tb={tb} distEndA={endA} distEndB={endB} " +
                    $"A={CollisionDiagPoint(a1)}->{CollisionDiagPoint(a2)} " +
                    $"B={CollisionDiagPoint(b1)}->{CollisionDiagPoint(b2)}";

                CollisionDiagSafeLog(line);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Formats a point with up to three decimals for the diagnostic lines.
        /// </summary>
        private string CollisionDiagPoint(Point p)
        {
            return $"({p.X:0.###},{p.Y:0.###})";
        }

        #endregion
    }
}
