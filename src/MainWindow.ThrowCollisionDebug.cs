/*
 * Handles collisions for manual piece moves in the main window, and draws a debug view of them. A
 * throw moves a piece, together with its butterfly group, in fixed steps along a direction. It
 * stops at the first step where CanManualMoveCurrentPosition fails, then backs off, validates the
 * final position, refreshes collisions, notifies placement listeners and logs the result. If the
 * whole distance is covered without a block, ResolvePreciseThrowContact bisects toward the contact
 * instead. Other helpers measure the smallest clearance of the moving group to the placement-area
 * edges and to nearby pieces, inspect contour blocks by area, and read optional settings by
 * reflection. The debug overlay copies the shared _collisionDebugInfos under _collisionDebugLock,
 * or probes the selected piece's nearest pairs when that list is empty.
 */
using PriveVia.Models;
using PriveVia.Services;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using RectangleGeometry = System.Windows.Media.RectangleGeometry;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the smallest clearance between the selected piece's move group and either a
    /// placement-area edge or a fixed piece, with a label for what it was measured against. It
    /// starts at double.MaxValue and "none", so a null document or selection returns those values
    /// unchanged.
    /// </summary>
    private (double gap, string target) GetManualContactGapInfo(IsoPiece selected)
    {
        double best = double.MaxValue;
        string source = "none";
        if (_doc == null || selected == null) return (best, source);
        var tolerance = GetCollisionTolerance(0.05, 0.5);
        // Null entries from GetButterflyMoveGroup are dropped. If nothing is left, the selected
        // piece alone forms the group, so the loops below always have at least one piece.
        var movingGroup = GetButterflyMoveGroup(selected).Where(p => p != null).ToList();
        if (movingGroup.Count == 0) movingGroup.Add(selected);
        var movingSet = new HashSet<IsoPiece>(movingGroup);
        // When a candidate set is active, only those pieces count as obstacles; otherwise every
        // document piece does. Members of the moving group are excluded later through movingSet.
        var fixedPieces = _manualMoveCandidateSet852 == null
            ? (IEnumerable<IsoPiece>)_doc!.Pieces
            : _manualMoveCandidateSet852;
        var area = GetPlacementAreaRect();
        foreach (var piece in movingGroup)
        {
            var bounds = ComputePieceBoundsWorld(piece);
            if (!area.IsEmpty && !bounds.IsEmpty)
            {
                // Each difference is positive while the box lies inside the area and negative once
                // the box crosses that edge. For example, bounds.Left 12 against area.Left 10
                // gives 2 with the left-edge label, while bounds.Left 8 gives -2, which beats any
                // piece gap.
                foreach (var pair in new[]
                {
                    (bounds.Left - area.Left, "bordo-sinistro"),
                    (area.Right - bounds.Right, "bordo-destro"),
                    (bounds.Top - area.Top, "bordo-alto"),
                    (area.Bottom - bounds.Bottom, "bordo-basso")
                })
                {
                    var d = pair.Item1;
                    if (d < best) { best = d; source = pair.Item2; }
                }
            }
        }
        foreach (var piece in movingGroup)
        {
            var segs = GetContourBoundarySegmentsForCollision(piece, tolerance);
            if (segs.Count == 0) continue;
            foreach (var other in fixedPieces)
            {
                if (other == null || movingSet.Contains(other) || AreSameButterflyPair(piece, other)) continue;
                var box = ComputePieceBoundsWorld(piece);
                var boxOther = ComputePieceBoundsWorld(other);
                if (box.IsEmpty || boxOther.IsEmpty) continue;
                // A cheap box test runs before the segment loops. The box is inflated on each side
                // by DuplicatePieceOffsetMm, or by tolerance times that offset if larger. With an
                // offset of 5 and a tolerance of 0.5, each side grows by 5.
                var expanded = box; expanded.Inflate(Math.Max(DuplicatePieceOffsetMm, tolerance * DuplicatePieceOffsetMm), Math.Max(DuplicatePieceOffsetMm, tolerance * DuplicatePieceOffsetMm));
                if (!expanded.IntersectsWith(boxOther)) continue;
                var otherSegs = GetContourBoundarySegmentsForCollision(other, tolerance);
                if (otherSegs.Count == 0) continue;
                // Every segment pair is compared, so the cost is the product of the two segment
                // counts for each nearby piece.
                foreach (var a in segs)
                    foreach (var b in otherSegs)
                    {
                        double d;
                        // A strict interior crossing counts as zero gap. Its tolerance is 2% of
                        // the collision tolerance with a floor of 0.001, so a tolerance of 0.5
                        // gives 0.01.
                        if (StrictSegmentsInteriorCross(a.A, a.B, b.A, b.B, Math.Max(0.001, tolerance * 0.02))) d = 0.0;
                        else d = SegmentToSegmentDistanceNoIntersect(a.A, a.B, b.A, b.B);
                        if (d < best) { best = d; source = other.Name; }
                    }
            }
        }
        return (best, source);
    }

    /// <summary>
    /// Pulls the candidate offsets back along the throw direction from a blocked spot, moving the
    /// piece at each step. It stops at the first position that passes CanManualMoveCurrentPosition
    /// and returns the result through the ref arguments.
    /// </summary>
    private void ApplyStrictThrowKeyboardBackoff850(IsoPiece piece, double originalX, double originalY, double dirX, double dirY, ref double candidateX, ref double candidateY)
    {
        if (piece == null) return;
        double dirLen = Math.Sqrt(dirX * dirX + dirY * dirY);
        // A near-zero direction has no axis to back along, so the candidate is left as it is.
        if (dirLen <= 0.0001) return;
        double ux = dirX / dirLen;
        double uy = dirY / dirLen;
        // Arretra il pezzo lungo la direzione di lancio, a piccoli passi,
        // fermandosi al primo passo in cui la posizione è libera.
        double span = Math.Sqrt((candidateX - originalX) * (candidateX - originalX) + (candidateY - originalY) * (candidateY - originalY));
        if (span <= 0.0001) return;
        double margin = GetCollisionTolerance(0.05, 0.8);
        // The first retreat is margin × 1.5, clamped to 0.35–2 and capped by the distance already
        // travelled. A margin of 0.5 gives 0.75; a margin of 0.1 gives 0.35.
        double first = Math.Min(Math.Max(0.35, Math.Min(2.0, margin * 1.5)), span);
        candidateX -= ux * first;
        candidateY -= uy * first;
        RestoreButterflyMove(piece, candidateX, candidateY);
        double backed = first;
        // The total retreat is capped by span, so it never passes the original position. With a
        // margin of 0.5, maxBackoff is max(3, 4) = 4 and step is 0.25, which allows about 13
        // further steps after the first.
        double maxBackoff = Math.Min(span, Math.Max(3.0, margin * 8.0));
        double step = Math.Max(0.1, Math.Min(0.5, margin * 0.5));
        while (backed < maxBackoff && !CanManualMoveCurrentPosition(piece))
        {
            // The last step is shortened so that backed never exceeds maxBackoff.
            double s = Math.Min(step, maxBackoff - backed);
            candidateX -= ux * s;
            candidateY -= uy * s;
            backed += s;
            RestoreButterflyMove(piece, candidateX, candidateY);
        }
        // Ultima rete di sicurezza: se il ritiro non trova una posizione libera,
        // riportiamo il pezzo alla posizione iniziale.
        if (!CanManualMoveCurrentPosition(piece))
        {
            candidateX = originalX;
            candidateY = originalY;
            RestoreButterflyMove(piece, candidateX, candidateY);
        }
    }

    /// <summary>
    /// Throws the piece along dirX/dirY until it is blocked or reaches the configured maximum
    /// distance, then commits the result and logs it. Every exit path leaves the piece at a
    /// position that was checked, or at its starting offsets.
    /// </summary>
    private void ThrowPieceUntilCollision(IsoPiece piece, double dirX, double dirY)
    {
        if (piece == null || _doc == null) return;
        // The setting is in centimetres and the loop works in millimetres, so 50 cm becomes 500
        // mm. The floor is 1 mm.
        double throwMaxDistanceMm = Math.Max(1.0, _settings.MouseThrowMaxDistanceCm * 10.0);
        double step = Math.Max(0.1, _settings?.KeyboardMoveStepMm ?? 1.0);
        // The throw step is the keyboard step clamped to 1.5–4 mm: a step of 1 becomes 1.5, and 10
        // becomes 4. At 4 mm, a 500 mm throw takes 125 steps.
        double throwStep = Math.Max(1.5, step);
        throwStep = Math.Min(throwStep, 4.0);
        double originalX = piece.OffsetX;
        double originalY = piece.OffsetY;
        // The scope object is held for the whole throw, so the early returns inside still dispose
        // it.
        var candidates = BuildManualMovementCandidates852(piece, dirX, dirY, throwMaxDistanceMm);
        using (UseManualMoveCandidateScope852(candidates))
        {
        // If the group starts flagged or blocked, the throw is refused. Collisions are still
        // refreshed and the view redrawn, and a zero gap is logged.
        bool movingButterflyHasCollisionBefore = MovingButterflyGroupHasCollisionFlag850(piece) || !CanManualMoveCurrentPosition(piece);

        if (movingButterflyHasCollisionBefore)
        {
            UpdateCollisionsAfterManualMove(piece);
            OnPiecePlacementChanged();
            Redraw();
            LogManualContactGap(piece, "throw-preexisting-blocked", dirX, dirY, 0.0, true);
            Log($"PATCH 850 LANCIO: movimento annullato; piece={piece.Name}; reason=posizione-iniziale-in-collisione; usare drag manuale per liberare il pezzo.");
            return;
        }

        double lastFreeX = originalX;
        double lastFreeY = originalY;
        double traveled = 0.0;
        // This using statement binds to the while loop only, so diagnostics are suppressed during
        // stepping but not during the precise-contact search below.
        using (SuppressCollisionProbeDiagnostics850())
        while (traveled < throwMaxDistanceMm)
        {
            double move = Math.Min(throwStep, throwMaxDistanceMm - traveled);
            // The direction is multiplied by move directly, so the world displacement of a step
            // equals move only when the direction has unit length.
            MovePieceWithButterflyPair(piece, dirX * move, dirY * move);
            traveled += move;
            if (!CanManualMoveCurrentPosition(piece))
            {
                // v1.0.85: ripristino duro PRIMA del secondo check.
                RestoreButterflyMove(piece, lastFreeX, lastFreeY);
                // The back-off starts from the restored last free position and writes the adjusted
                // offsets back into lastFreeX and lastFreeY.
                ApplyStrictThrowKeyboardBackoff850(piece, originalX, originalY, dirX, dirY, ref lastFreeX, ref lastFreeY);
                // Se la posizione finale non risulta valida dopo il refresh
                // delle collisioni, usciamo senza proseguire.
                if (!ValidateManualFinalAfterCollisionRefresh845(piece, originalX, originalY, "throw-contact")) return;
                // Collisions are refreshed and listeners notified only once the final position has
                // passed validation.
                UpdateCollisionsAfterManualMove(piece);
                OnPiecePlacementChanged();
                // The logged value is the straight-line displacement from the start: a move of (3,
                // 4) logs 5.
                double gap = Math.Sqrt((piece.OffsetX-originalX)*(piece.OffsetX-originalX)+(piece.OffsetY-originalY)*(piece.OffsetY-originalY));
                LogManualContactGap(piece, "throw-contact", dirX, dirY, gap, movingButterflyHasCollisionBefore);
                Log($"Pezzo {piece.Name} lanciato fino al contatto/buffer.");
                return;
            }
            // The last free position is updated only after a step passes the check, so a restore
            // always targets a verified spot.
            lastFreeX = piece.OffsetX;
            lastFreeY = piece.OffsetY;
        }

        // This is reached only after the full distance is covered without a block. At that point
        // the last free offsets equal the current offsets, so the span passed in has zero length.
        ResolvePreciseThrowContact(piece, lastFreeX, lastFreeY, piece.OffsetX, piece.OffsetY);
        // v1.0.86: stesso ordine — check della posizione FINALE prima di
        // proseguire con UpdateCollisionsAfterManualMove + OnPiecePlacementChanged.
        if (!ValidateManualFinalAfterCollisionRefresh845(piece, originalX, originalY, "throw")) return;
        UpdateCollisionsAfterManualMove(piece);
        OnPiecePlacementChanged();
        {
            double gap = Math.Sqrt((piece.OffsetX-originalX)*(piece.OffsetX-originalX)+(piece.OffsetY-originalY)*(piece.OffsetY-originalY));
            LogManualContactGap(piece, "throw", dirX, dirY, gap, movingButterflyHasCollisionBefore);
        }
        Log($"Pezzo {piece.Name} lanciato.");
        }
    }
    /// <summary>
    /// Returns 0 for a null piece or an empty contour; otherwise counts the world blocks that have
    /// at least three points.
    /// </summary>
    private int GetValidContourBlockCount(IsoPiece piece)
    {
        if (piece?.Contour == null || piece.Contour.Count == 0)
            return 0;

        return GetWorldContourBlocks(piece)
            .Count(b => b != null && b.Count >= 3);
    }
    /// <summary>
    /// Uses the shoelace formula, taking the absolute value so winding order does not matter. For
    /// the square (0,0),(2,0),(2,2),(0,2), the sum is 8, giving an area of 4.
    /// </summary>
    private double GetContourBlockArea(List<Point> block)
    {
        if (block == null || block.Count < 3) return 0;
        double a = 0;
        for (int i = 0; i < block.Count; i++)
        {
            var p1 = block[i];
            var p2 = block[(i + 1) % block.Count];
            a += (p1.X * p2.Y - p2.X * p1.Y);
        }
        return Math.Abs(a) * 0.5;
    }

    /// <summary>
    /// Returns null when no block has three points. On equal areas the earlier block wins, because
    /// OrderByDescending is a stable sort.
    /// </summary>
    private List<Point> GetLargestWorldContourBlock(IsoPiece piece)
    {
        var blocks = GetWorldContourBlocks(piece)
            .Where(b => b != null && b.Count >= 3)
            .ToList();

        if (blocks.Count == 0) return null;

        return blocks
            .OrderByDescending(b => GetContourBlockArea(b))
            .FirstOrDefault();
    }

    /// <summary>
    /// Counts the blocks from GetMaterialContourBlocks rather than the filtered world blocks used
    /// by the neighbouring helpers, and checks only that there are at least two.
    /// </summary>
    private bool HasMultipleLargeBlocks(IsoPiece piece)
    {
        var blocks = GetMaterialContourBlocks(piece);
        return blocks.Count >= 2;
    }

    /// <summary>
    /// Logs point count, area and bounding box for each usable world block, then the largest block,
    /// then a composite marker when the material blocks number two or more.
    /// </summary>
    private void DebugContourBlocks(IsoPiece piece)
    {
        var blocks = GetWorldContourBlocks(piece)
            .Where(b => b != null && b.Count >= 3)
            .ToList();

        Log($"[{piece.Name}] blocks={blocks.Count}");

        for (int i = 0; i < blocks.Count; i++)
        {
            double area = GetContourBlockArea(blocks[i]);
            var bb = GetContourBlockBounds(blocks[i]);

            Log($"  block[{i}] pts={blocks[i].Count} area={area:0.00} " +
                            $"bbox=({bb.Left:0.0},{bb.Top:0.0})-({bb.Right:0.0},{bb.Bottom:0.0}) " +
                            $"w={bb.Width:0.0} h={bb.Height:0.0}");
        }

        var outer = GetLargestWorldContourBlock(piece);
        if (outer != null)
        {
            double outerArea = GetContourBlockArea(outer);
            Log($"  OUTER area={outerArea:0.00} pts={outer.Count}");
        }

        if (HasMultipleLargeBlocks(piece))
        {
            Log($"  SPLIT-COMPOSITE detected");
        }
    }
    /// <summary>
    /// Bisects the fraction t between the free "from" offsets and the "to" offsets. low always
    /// marks the last free fraction and high the last blocked one; the search ends once the
    /// interval in millimetres reaches the target precision, or after 32 rounds. For a 4 mm span at
    /// 0.002 mm, 11 halvings are enough.
    /// </summary>
    private void ResolvePreciseThrowContact(
        IsoPiece piece,
        double fromX,
        double fromY,
        double toX,
        double toY)
    {
        double low = 0.0;
        double high = 1.0;

        double bestX = fromX;
        double bestY = fromY;

        double dirX = toX - fromX;
        double dirY = toY - fromY;
        double totalLen = Math.Sqrt(dirX * dirX + dirY * dirY);

        // The precision always falls between 0.001 and 0.002. The default setting of 0.02 yields
        // 0.002.
        double desiredPrecision = Math.Min(
            Math.Max(0.001, _settings?.CollisionBinarySearchMinStepMm ?? 0.02),
            0.002);

        for (int i = 0; i < 32; i++)
        {
            if (totalLen > 0.0001 && (high - low) * totalLen <= desiredPrecision)
                break;

            double mid = (low + high) * 0.5;

            double candidateX = fromX + (toX - fromX) * mid;
            double candidateY = fromY + (toY - fromY) * mid;

            // The piece is moved to the candidate before the check, and bestX/bestY start at the
            // "from" offsets, which the caller assumes are free.
            RestoreButterflyMove(piece, candidateX, candidateY);

            if (!CanManualMoveToPosition(piece, candidateX, candidateY))
            {
                high = mid;
            }
            else
            {
                low = mid;
                bestX = candidateX;
                bestY = candidateY;
            }
        }

        // The safety step is clamped to 0.001–0.01, so a setting of 0.02 gives 0.01.
        double safetyStep = Math.Max(
            0.001,
            Math.Min(0.01, _settings?.CollisionBinarySearchMinStepMm ?? 0.002));

        ApplyManualFinalSafetyBackoff(piece, ref bestX, ref bestY, toX, toY, safetyStep);

        RestoreButterflyMove(piece, bestX, bestY);

        // If the chosen spot still fails the check, the piece falls back to the start of the span.
        if (!CanManualMoveCurrentPosition(piece))
        {
            RestoreButterflyMove(piece, fromX, fromY);
        }
    }



    /// <summary>
    /// Returns the largest of three values: the segment tolerance (default 0.28), 0.30, and a
    /// safety gap from either optional property. A setting of 0.28 with a gap of 0.5 gives 0.5.
    /// Non-double values or absent properties are ignored, so the floor is 0.30.
    /// </summary>
    private double GetEffectiveIndustrialEdgeSkipToleranceMm()
    {
        double baseTol = _settings?.CollisionSegmentToleranceMm ?? 0.28;
        double safetyGap = 0.0;
        if (_settings != null)
        {
            var type = _settings.GetType();
            var p1 = type.GetProperty("AutomaticSafetyGapMm");
            if (p1 != null && p1.GetValue(_settings) is double d1) safetyGap = Math.Max(safetyGap, d1);
            var p2 = type.GetProperty("AutoSafetyGapMm");
            if (p2 != null && p2.GetValue(_settings) is double d2) safetyGap = Math.Max(safetyGap, d2);
        }
        return Math.Max(baseTol, Math.Max(0.30, safetyGap));
    }

    /// <summary>
    /// The first property found holding a bool decides the result. When settings are null, or
    /// neither property exists, the method returns true.
    /// </summary>
    private bool IsIndustrialTouchSkipEnabled()
    {
        if (_settings == null) return true;
        var type = _settings.GetType();
        var prop = type.GetProperty("EnableIndustrialTouchSkip");
        if (prop != null && prop.GetValue(_settings) is bool b1) return b1;
        var prop2 = type.GetProperty("IndustrialTouchEnabled");
        if (prop2 != null && prop2.GetValue(_settings) is bool b2) return b2;
        return true;
    }
    private void DrawCollisionDebugOverlay()
    {
        if (!IsCollisionDebugOverlayEnabled831()) return;

        // Disegna sempre i segmenti usati dal collision engine per il pezzo
        // selezionato, anche quando non c'è overlap.
        DrawSelectedCollisionGeometryDebug();

        List<CollisionDebugInfo> infos;
        // The list is copied under the lock, so drawing iterates a snapshot while other code may
        // replace or fill the shared list.
        lock (_collisionDebugLock)
        {
            infos = _collisionDebugInfos.ToList();
        }

        // Se l'ultimo check è libero, infos sarà vuoto: calcola le coppie più
        // vicine del pezzo selezionato e le mostra in overlay.
        if (infos.Count == 0)
            infos = BuildSelectedPieceCollisionProbeInfos();

        foreach (var info in infos)
        {
            var a1 = WorldToScreen(info.SegA.Value.A);
            var a2 = WorldToScreen(info.SegA.Value.B);
            var b1 = WorldToScreen(info.SegB.Value.A);
            var b2 = WorldToScreen(info.SegB.Value.B);
            var pa = WorldToScreen(info.ClosestA);
            var pb = WorldToScreen(info.ClosestB);

            var colorA = Brushes.Red;
            var colorB = Brushes.Orange;
            var colorJoin = Brushes.Yellow;
            var colorPoint = Brushes.Lime;

            // A tag containing "SKIP", matched case-insensitively, switches every colour to the
            // blue palette.
            if (info.Tag.Contains("SKIP", StringComparison.OrdinalIgnoreCase))
            {
                colorA = Brushes.DeepSkyBlue;
                colorB = Brushes.DodgerBlue;
                colorJoin = Brushes.LightCyan;
                colorPoint = Brushes.LightGreen;
            }

            // Sizes shrink with zoom through the clamped helpers below.
            double dbgStrokePx = GetCollisionDebugScreenThickness(1.0);
            double joinStrokePx = GetCollisionDebugScreenThickness(0.7);
            double pointRadiusPx = GetCollisionDebugScreenRadius(3.0);

            var lineA = new Line
            {
                X1 = a1.X,
                Y1 = a1.Y,
                X2 = a2.X,
                Y2 = a2.Y,
                Stroke = colorA,
                StrokeThickness = dbgStrokePx,
                Opacity = 0.85,
                IsHitTestVisible = false
            };
            CutCanvas.Children.Add(lineA);

            var lineB = new Line
            {
                X1 = b1.X,
                Y1 = b1.Y,
                X2 = b2.X,
                Y2 = b2.Y,
                Stroke = colorB,
                StrokeThickness = dbgStrokePx,
                Opacity = 0.85,
                IsHitTestVisible = false
            };
            CutCanvas.Children.Add(lineB);

            // Linea di congiunzione tra i punti piu' vicini.
            var join = new Line
            {
                X1 = pa.X,
                Y1 = pa.Y,
                X2 = pb.X,
                Y2 = pb.Y,
                Stroke = Brushes.Violet,
                StrokeThickness = joinStrokePx,
                StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 3 },
                Opacity = 0.9,
                IsHitTestVisible = false
            };
            CutCanvas.Children.Add(join);

            DrawDebugDot(pa, colorJoin, pointRadiusPx);
            DrawDebugDot(pb, colorPoint, pointRadiusPx);

            // Each label is placed 6 px right of and below the midpoint between the two closest
            // points.
            if (IsCollisionDebugTextEnabled831())
            {
            var label = new TextBlock
            {
                Text = $"{info.Tag}  {info.PieceA}<->{info.PieceB}  d={info.Distance:0.###}mm",
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(170, 20, 20, 20)),
                FontSize = 11,
                Padding = new Thickness(4, 2, 4, 2),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(label, (pa.X + pb.X) / 2 + 6);
            Canvas.SetTop(label, (pa.Y + pb.Y) / 2 + 6);
            CutCanvas.Children.Add(label);
            }
        }
    }
    /// <summary>
    /// Outlines the selected piece's box and collision segments in blue, and neighbours whose boxes
    /// meet a gate 25 units wider on each side in gold. It also finds the nearest neighbour by
    /// segment distance. Any exception is swallowed, so a failure here leaves the rest of the
    /// redraw running.
    /// </summary>
    private void DrawSelectedCollisionGeometryDebug()
    {
        if (_doc == null || _selectedPiece == null) return;
        try
        {
            var p = _selectedPiece;
            // The tolerance has a floor of 0.05 and defaults to 0.5 when no settings exist.
            double tol = Math.Max(0.05, _settings?.CollisionToleranceMm ?? 0.5);
            var segA = GetContourBoundarySegmentsForCollision(p, tol);
            var boxA = ComputePieceBoundsWorld(p);

            var selectedBounds = boxA;
            DrawDebugBounds(selectedBounds, Brushes.DeepSkyBlue, GetCollisionDebugScreenThickness(0.9), new DoubleCollection { 8, 4 });
            DrawDebugSegments(segA, Brushes.DeepSkyBlue, GetCollisionDebugScreenThickness(0.9), 0.95);

            double minD = double.PositiveInfinity;
            string minPair = "";
            int candidates = 0;
            var boxGate = boxA;
            if (!boxGate.IsEmpty) boxGate.Inflate(25, 25);

            foreach (var other in _doc.Pieces)
            {
                if (other == p) continue;
                if (AreSameButterflyPair(p, other)) continue;
                var boxB = ComputePieceBoundsWorld(other);
                // An empty box on either side bypasses the gate, so that piece is still drawn and
                // counted as a candidate.
                if (!boxGate.IsEmpty && !boxB.IsEmpty && !boxGate.IntersectsWith(boxB)) continue;

                candidates++;
                var segB = GetContourBoundarySegmentsForCollision(other, tol);
                var otherBounds = boxB;
                DrawDebugBounds(otherBounds, Brushes.Gold, GetCollisionDebugScreenThickness(0.7), new DoubleCollection { 4, 5 });
                DrawDebugSegments(segB, Brushes.Gold, GetCollisionDebugScreenThickness(0.65), 0.55);

                double d = MinSegmentDistance(segA, segB);
                if (d < minD)
                {
                    minD = d;
                    minPair = other.Name ?? "?";
                }
            }

            if (IsCollisionDebugTextEnabled831())
            {
            // minD stays infinite when no neighbour passed the gate, and is then shown as "n/d".
            string info = double.IsInfinity(minD) ? "n/d" : minD.ToString("0.###", CultureInfo.InvariantCulture) + " mm";
            var label = new TextBlock
            {
                Text = $"Collision DBG: {p.Name} seg={segA.Count} vicini={candidates} min={minPair} d={info}",
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(190, 0, 70, 95)),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(6, 3, 6, 3),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(label, 12);
            Canvas.SetTop(label, 12);
            CutCanvas.Children.Add(label);
            }
        }
        catch { }
    }
    /// <summary>
    /// For each neighbour, keeps the segment pair with the closest points, tags it, sorts all
    /// results by distance and keeps at most MaxCollisionDebugOverlayItems. If an exception occurs,
    /// the pairs gathered so far are returned unsorted.
    /// </summary>
    private List<CollisionDebugInfo> BuildSelectedPieceCollisionProbeInfos()
    {
        var result = new List<CollisionDebugInfo>();
        try
        {
            if (_doc == null || _selectedPiece == null) return result;
            double tol = Math.Max(0.05, _settings?.CollisionToleranceMm ?? 0.5);
            var p = _selectedPiece;
            var segA = GetContourBoundarySegmentsForCollision(p, tol);
            if (segA.Count == 0) return result;

            var boxA = ComputePieceBoundsWorld(p);
            foreach (var other in _doc.Pieces)
            {
                if (other == p) continue;
                if (AreSameButterflyPair(p, other)) continue;

                var boxB = ComputePieceBoundsWorld(other);
                var boxGate = boxA;
                // The gate grows by max(25, 8 × tol): a tolerance of 0.5 gives 25, and a tolerance
                // of 5 gives 40.
                if (!boxGate.IsEmpty) boxGate.Inflate(Math.Max(25, tol * 8), Math.Max(25, tol * 8));
                if (!boxGate.IsEmpty && !boxB.IsEmpty && !boxGate.IntersectsWith(boxB)) continue;

                var segB = GetContourBoundarySegmentsForCollision(other, tol);
                if (segB.Count == 0) continue;

                CollisionDebugInfo best = null;
                foreach (var sa in segA)
                    foreach (var sb in segB)
                    {
                        var ca = ClosestPointOnSegmentToSegment(sa.A, sa.B, sb.A, sb.B, out var cb);
                        double d = Distance(ca, cb);
                        if (best == null || d < best.Distance)
                        {
                            best = new CollisionDebugInfo
                            {
                                SegA = new Segment2D { A = sa.A, B = sa.B },
                                SegB = new Segment2D { A = sb.A, B = sb.B },
                                ClosestA = ca,
                                ClosestB = cb,
                                Distance = d,
                                Tag = d <= Math.Max(0.05, tol * 0.15) ? "PROBE-TOUCH/OVERLAP" : "PROBE-NEAREST",
                                PieceA = _selectedPiece.Name,
                                PieceB = other.Name ?? "?"
                            };
                        }
                    }

                if (best != null) result.Add(best);
            }
            return result.OrderBy(x => x.Distance).Take(MaxCollisionDebugOverlayItems).ToList();
        }
        catch
        {
            return result;
        }
    }

    /// <summary>
    /// Divides by the square root of the zoom, floored at 0.25, then clamps to 0.65–1.25. At scale
    /// 4, a preferred 1.0 gives 0.5, which is raised to 0.65; at scale 0.25 it gives 2, which is
    /// cut to 1.25.
    /// </summary>
    private double GetCollisionDebugScreenThickness(double preferredPx = 1.0)
    {
        return Math.Clamp(preferredPx / Math.Sqrt(Math.Max(0.25, _scale)), 0.65, 1.25);
    }

    /// <summary>
    /// Uses the same zoom scaling but clamps to 2–3.5 px; at scale 1, a preferred 3 stays 3.
    /// </summary>
    private double GetCollisionDebugScreenRadius(double preferredPx = 3.0)
    {
        return Math.Clamp(preferredPx / Math.Sqrt(Math.Max(0.25, _scale)), 2.0, 3.5);
    }

    /// <summary>
    /// Adds one line per segment to CutCanvas. The lines are not hit-test visible, so they do not
    /// capture mouse input meant for the pieces.
    /// </summary>
    private void DrawDebugSegments(IEnumerable<Segment2D> segments, Brush stroke, double thickness, double opacity)
    {
        if (segments == null) return;
        foreach (var s in segments)
        {
            var p1 = WorldToScreen(s.A);
            var p2 = WorldToScreen(s.B);
            var line = new Line
            {
                X1 = p1.X,
                Y1 = p1.Y,
                X2 = p2.X,
                Y2 = p2.Y,
                Stroke = stroke,
                StrokeThickness = thickness,
                Opacity = opacity,
                IsHitTestVisible = false
            };
            CutCanvas.Children.Add(line);
        }
    }

    private void DrawDebugBounds(Rect bounds, Brush stroke, double thickness, DoubleCollection dash)
    {
        if (bounds.IsEmpty) return;
        // Both corners are converted to screen space, then min and Abs normalise the rectangle in
        // case the screen transform flips an axis.
        var p1 = WorldToScreen(new Point(bounds.Left, bounds.Top));
        var p2 = WorldToScreen(new Point(bounds.Right, bounds.Bottom));
        double x = Math.Min(p1.X, p2.X);
        double y = Math.Min(p1.Y, p2.Y);
        double w = Math.Abs(p2.X - p1.X);
        double h = Math.Abs(p2.Y - p1.Y);
        var rect = new Rectangle
        {
            Width = w,
            Height = h,
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeDashArray = dash,
            Fill = Brushes.Transparent,
            Opacity = 0.85,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        CutCanvas.Children.Add(rect);
    }
}
