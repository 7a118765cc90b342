/*
 * Tries to complete a nesting layout after a first pass has left a few pieces unplaced. Each
 * leftover piece is taken off the parking shelf, parked outside the placement area, and then
 * searched for a hard-valid spot over the whole area, in up to three passes that each use a
 * different order. TryFinishLockedLargeTail917 runs the passes and the time budget,
 * BuildLockedLargeTailOrder917 gives the first order, and TryPlaceLockedLargeTailPiece917 builds
 * candidate points, tries every allowed angle at each one and keeps the lowest score. The document
 * layout and _parkingShelfPieces are shared state: on success the new layout stays and the shelf
 * is emptied, otherwise both are put back from the snapshot and shelf passed in.
 * BuildLockedQuickFinishOrders908 and PermuteLockedQuickFinish908 separately produce de-duplicated
 * trial orders for a set of pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PriveVia.Models;
using PriveVia.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using WpfPoint = System.Windows.Point;
using WpfShapes = System.Windows.Shapes;
using WpfColor = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfSolidColorBrush = System.Windows.Media.SolidColorBrush;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;


namespace PriveVia;

public partial class MainWindow : Window
{
    // 917/918: recovery molto focalizzato dopo che il primo inserimento favorisce i pezzi grandi
    // e lascia pochi residui. Prima di effettuare un nuovo restart, prova a chiudere i residui
    // grandi con piazzamento libero full-area + retry pass. Se riesce, miglior soluzione completa.
    private bool TryFinishLockedLargeTail917(NestingOptions options, int attemptLogNumber, Dictionary<IsoPiece, PieceNestSnapshot> startSnapshot, List<IsoPiece> startShelf, List<IsoPiece> toRepair)
    {
        // Returns false here without touching the layout, the shelf or any deadline.
        if (_doc == null || toRepair == null || toRepair.Count == 0) return false;

        // Kept so the finally block can put the attempt deadline back on every exit, success
        // included.
        DateTime originalAttemptEnd = _autoNestAttemptEndTime;

        try
        {
            // Extra budget SOLO per chiudere il tail.
            double extraSeconds917 = Math.Max(90.0, Math.Min(360.0, toRepair.Count * 4.0));
            // The tail budget is 4 s per piece, clamped to 90..360 s: 10 pieces give 90 s, 50 give
            // 200 s, 100 give 360 s.
            DateTime tailDeadline917 = DateTime.Now.AddSeconds(extraSeconds917);

            // When the overtime flag is set, the attempt end is pushed a day ahead, so the time
            // checks below effectively never fire and only a stop request ends the work; the tail
            // deadline is then unused.
            if (_lockedFirstCompleteOvertimeActive920)
            {
                _autoNestAttemptEndTime = DateTime.Now.AddDays(1);
            }
            else
            {
                // Otherwise the tail deadline never passes the global end, and it can only
                // lengthen the attempt end, never shorten it.
                if (tailDeadline917 > _autoNestEndTime) tailDeadline917 = _autoNestEndTime;
                if (tailDeadline917 > _autoNestAttemptEndTime) _autoNestAttemptEndTime = tailDeadline917;
            }

            // Each of these two messages is logged once per flag. Logging is posted to the UI
            // dispatcher at background priority, and the values are copied into locals first so
            // the message shows the counts as they are at this moment.
            if (!_lockedLargeTailCompletionLogged917)
            {
                _lockedLargeTailCompletionLogged917 = true;
                int countForLog = toRepair.Count;
                double budgetForLog = Math.Max(0.0, (_autoNestAttemptEndTime - DateTime.Now).TotalSeconds);
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    Log($"PATCH 917 LOCKED LARGE TAIL: attivo, pezzi-da-chiudere={countForLog}, budget-tail={budgetForLog:0}s; obiettivo=prima soluzione completa hard-valid.")
                ), System.Windows.Threading.DispatcherPriority.Background);
            }

            if (!_lockedLargeTailFullScanLogged918)
            {
                _lockedLargeTailFullScanLogged918 = true;
                int countForLog = toRepair.Count;
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    Log($"PATCH 918 LOCKED LARGE TAIL: full-area scan+retry attivo, pezzi-da-chiudere={countForLog}; non mi fermo al primo no-candidate.")
                ), System.Windows.Threading.DispatcherPriority.Background);
            }

            List<IsoPiece> pending917 = BuildLockedLargeTailOrder917(toRepair);
            int placed917 = 0;
            int pass917 = 0;
            string lastReason917 = "-";
            // Negative BufferMm counts as 0, plus 0.20 mm: BufferMm 5 gives 5.2. This wider gap is
            // used for candidate points and the spatial grid, while the hard collision tests use
            // plain BufferMm.
            double buffer917 = Math.Max(0.0, options.BufferMm) + 0.20;

            // Retry pass intelligente: SOLO sui residui. Se una passata non riduce i residui,
            // smette; l'overtime principale deciderà se vale la pena cambiare ordine/inserimento.
            while (pending917.Count > 0 && pass917 < 3)
            {
                // Outside overtime, either deadline ends the loop. Each break records why in
                // lastReason917 for the failure log.
                if (!_lockedFirstCompleteOvertimeActive920)
                {
                    if (DateTime.Now >= _autoNestEndTime || DateTime.Now >= _autoNestAttemptEndTime) { lastReason917 = "timeout-tail"; break; }
                }
                if (_autoNestStopRequested) { lastReason917 = "stop-tail"; break; }

                pass917++;
                IEnumerable<IsoPiece> passOrder917;
                // Pass 1 keeps the area-descending order from BuildLockedLargeTailOrder917. Pass 2
                // tries the smallest area first, then the shortest side. Pass 3 tries the longest
                // side first. Name is the last tie-break in each, so the orders are repeatable.
                if (pass917 == 1)
                    passOrder917 = pending917;
                else if (pass917 == 2)
                    passOrder917 = pending917.OrderBy(p => PieceArea(p)).ThenBy(p => ShortSide(p)).ThenBy(p => p.Name).ToList();
                else
                    passOrder917 = pending917.OrderByDescending(p => LongSide(p)).ThenByDescending(p => PieceArea(p)).ThenBy(p => p.Name).ToList();

                List<IsoPiece> stillPending917 = new List<IsoPiece>();
                int passPlaced917 = 0;

                foreach (IsoPiece piece in passOrder917)
                {
                    // A timeout or stop inside a pass does not break the loop; the remaining
                    // pieces are queued as still pending, so the residual count stays correct.
                    if (piece == null) continue;
                    if (!_lockedFirstCompleteOvertimeActive920)
                    {
                        if (DateTime.Now >= _autoNestEndTime || DateTime.Now >= _autoNestAttemptEndTime)
                        {
                            lastReason917 = "timeout-tail";
                            stillPending917.Add(piece);
                            continue;
                        }
                    }
                    if (_autoNestStopRequested)
                    {
                        lastReason917 = "stop-tail";
                        stillPending917.Add(piece);
                        continue;
                    }

                    // Assicura che il pezzo non sia nel parcheggio.
                    if (_parkingShelfPieces.Contains(piece)) _parkingShelfPieces.Remove(piece);

                    // Parcheggio temporaneo fuori area.
                    MovePieceLeftTopTo(piece,
                        _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 1600,
                        _doc.PlacementArea.OriginY + 1600);

                    // The piece was just moved 1600 mm right of the area and 1600 mm below its
                    // top. TryPlaceLockedLargeTailPiece917 snapshots it there, so on failure it
                    // stays out of the area and is shelved. The fixed pieces are every other piece
                    // that is inside the area and not on the shelf.
                    List<IsoPiece> fixedPieces917 = _doc.Pieces.Where(p => p != null && !ReferenceEquals(p, piece) && !_parkingShelfPieces.Contains(p) && !PieceOutsidePlacementArea(p)).ToList();
                    // This is the used right edge: the rightmost edge among the fixed pieces, or
                    // the area origin when there are none.
                    double currentRight917 = fixedPieces917.Count == 0 ? _doc.PlacementArea.OriginX : fixedPieces917.Max(p => p.Bounds.Right);
                    // PATCH 918: durante il tail non blocco troppo la lunghezza usata.
                    // Preferiamo una chiusura completa hard-valid anche leggermente più lunga,
                    // così i restart non riportano di nuovo lo stesso '2' residuo.
                    double softUsedLengthLimit917 = Math.Max(_doc.PlacementArea.WidthMm, (currentRight917 - _doc.PlacementArea.OriginX) + LongSide(piece) + 900.0);

                    // For the soft length limit above, take area width 3000, used length 2500 and
                    // long side 800: max(3000, 2500+800+900) = 4200. The limit never falls below
                    // the area width.
                    string reason917 = "";
                    if (TryPlaceLockedLargeTailPiece917(piece, fixedPieces917, options, buffer917, softUsedLengthLimit917, out reason917))
                    {
                        // A reported success that still leaves the piece outside the area is
                        // handled like a failure.
                        if (PieceOutsidePlacementArea(piece))
                        {
                            lastReason917 = piece.Name + ":" + reason917;
                            if (!_parkingShelfPieces.Contains(piece)) _parkingShelfPieces.Add(piece);
                            stillPending917.Add(piece);
                        }
                        else
                        {
                            placed917++;
                            passPlaced917++;
                        }
                    }
                    else
                    {
                        lastReason917 = piece.Name + ":" + reason917;
                        if (!_parkingShelfPieces.Contains(piece)) _parkingShelfPieces.Add(piece);
                        stillPending917.Add(piece);
                    }
                }

                // Copied into locals because the log lambda runs later. A pass is logged only if
                // it placed something or left residuals.
                int remainingForLog = stillPending917.Count;
                int passForLog = pass917;
                int progressForLog = passPlaced917;
                if (remainingForLog > 0 || progressForLog > 0)
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        Log($"PATCH 918 LOCKED LARGE TAIL PASS: pass={passForLog}, piazzati={progressForLog}, residui={remainingForLog}.")
                    ), System.Windows.Threading.DispatcherPriority.Background);
                }

                // All residuals are placed, so the loop ends before any further pass.
                if (stillPending917.Count == 0)
                {
                    pending917.Clear();
                    break;
                }

                // A pass that placed nothing ends the loop early rather than running the remaining
                // passes.
                if (passPlaced917 == 0)
                {
                    // Non continuo a spaccare la CPU con passate inutili: lascio decidere
                    // all'overtime con i prossimi ordini/step.
                    pending917 = stillPending917;
                    if (lastReason917 == "-") lastReason917 = "no-progress-tail-pass";
                    break;
                }

                pending917 = stillPending917;
            }

            // Success is judged on the whole document, not on placed917: there must be no unplaced
            // pieces and no collisions.
            NestingAlternativeResult result917 = EvaluateCurrentNestingAlternative(attemptLogNumber - 1);
            if (result917.UnplacedCount == 0 && result917.CollisionCount == 0)
            {
                // On success the new layout is kept and the shelf is emptied; startSnapshot is not
                // applied.
                _parkingShelfPieces.Clear();
                double length917 = result917.UsedLength;
                int placedForLog = placed917;
                int passesForLog = pass917;
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log($"PATCH 917 LOCKED LARGE TAIL: riuscito, piazzati-tail={placedForLog}, lunghezza={length917:F0}, collisioni=0, fuori=0.");
                    Log($"PATCH 918 LOCKED LARGE TAIL: chiusura completa in {passesForLog} passate, niente restart.");
                    Log($"PATCH 915 LOCKED FIRST COMPLETE: piazzato chiuso senza restart, pezzi-riparati={toRepair.Count}, ordini-provati=1.");
                }), System.Windows.Threading.DispatcherPriority.Background);
                return true;
            }

            // After this failure log, control falls through to the rollback below the try block.
            int outsideForLog = result917.UnplacedCount;
            int collisionsForLog = result917.CollisionCount;
            int placedLog = placed917;
            string failLog = lastReason917;
            int pendingLog = pending917.Count;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                Log($"PATCH 917 LOCKED LARGE TAIL: fallito, piazzati-tail={placedLog}/{toRepair.Count}, residui-tail={pendingLog}, fuori={outsideForLog}, collisioni={collisionsForLog}, ultimo={failLog}; rollback.")
            ), System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged; the rollback below still runs.
            string error917 = ex.GetType().Name;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                Log("PATCH 917 LOCKED LARGE TAIL: errore=" + error917 + "; rollback.")
            ), System.Windows.Threading.DispatcherPriority.Background);
        }
        finally
        {
            _autoNestAttemptEndTime = originalAttemptEnd;
        }

        // Rollback: the layout is restored from startSnapshot and the shelf is refilled with the
        // startShelf pieces in their original order.
        RestoreNestDocumentSnapshot(startSnapshot);
        _parkingShelfPieces.Clear();
        foreach (IsoPiece p in startShelf) _parkingShelfPieces.Add(p);
        return false;
    }

    /// <summary>
    /// Drops nulls and duplicates. Sorts by area descending, then long side, then short side, then
    /// name, so equal-sized pieces get a fixed order.
    /// </summary>
    private List<IsoPiece> BuildLockedLargeTailOrder917(List<IsoPiece> pieces)
    {
        if (pieces == null) return new List<IsoPiece>();
        return pieces
            .Where(p => p != null)
            .Distinct()
            .OrderByDescending(p => PieceArea(p))
            .ThenByDescending(p => LongSide(p))
            .ThenByDescending(p => ShortSide(p))
            .ThenBy(p => p.Name)
            .ToList();
    }

    private bool TryPlaceLockedLargeTailPiece917(IsoPiece piece, List<IsoPiece> fixedPieces, NestingOptions options, double buffer, double softUsedLengthLimit, out string failReason)
    {
        // This default reason is also the one returned when the document or piece is null.
        failReason = "no-candidate";
        if (_doc == null || piece == null) return false;

        // Snapshot of the parked state. Every trial restores it before rotating, so rotations
        // never pile up, and every failure exit puts the piece back here.
        PieceNestSnapshot pieceSnap917 = CapturePieceNestSnapshot(piece);
        // The search origin is inset by BufferMm, while the area right and bottom are the raw
        // edges.
        double originX = _doc.PlacementArea.OriginX + Math.Max(0.0, options.BufferMm);
        double originY = _doc.PlacementArea.OriginY + Math.Max(0.0, options.BufferMm);
        double areaRight = _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm;
        double areaBottom = _doc.PlacementArea.OriginY + _doc.PlacementArea.HeightMm;
        double currentRight = fixedPieces.Count == 0 ? originX : fixedPieces.Max(p => p.Bounds.Right);
        List<double> angles = GetAllowedNestAngles(options).ToList();

        // Candidati locali + candidati piccoli su tutta l'area. Il pezzo mancante è sempre fuori dalla foglia,
        // quindi queste sono solo posizioni temporanee di rifinitura/recovery.
        List<WpfPoint> candidates = new List<WpfPoint>
        {
            new WpfPoint(originX, originY),
            new WpfPoint(currentRight + buffer, originY)
        };

        // This is the width at entry, before any rotation. It is used only to sort candidates by
        // how far they push the used length.
        double pieceW0 = Math.Max(1.0, piece.Bounds.Width);

        // Adds eight contact points per fixed piece: to its right at top and below, under it,
        // inside its right edge, to its left, to its right bottom-aligned, above it, and at its
        // lower-right inside corner, clamped to the origin where Math.Max is applied.
        foreach (IsoPiece fixedPiece in fixedPieces.Where(p => p != null && !p.Bounds.IsEmpty))
        {
            Rect B = fixedPiece.Bounds;
            candidates.Add(new WpfPoint(B.Right + buffer, B.Top));
            candidates.Add(new WpfPoint(B.Right + buffer, B.Bottom + buffer));
            candidates.Add(new WpfPoint(B.Left, B.Bottom + buffer));
            candidates.Add(new WpfPoint(B.Right - Math.Max(1.0, piece.Bounds.Width), B.Top));
            candidates.Add(new WpfPoint(B.Left - Math.Max(1.0, piece.Bounds.Width) - buffer, B.Top));
            candidates.Add(new WpfPoint(B.Right + buffer, Math.Max(originY, B.Bottom - Math.Max(1.0, piece.Bounds.Height))));
            candidates.Add(new WpfPoint(B.Left, Math.Max(originY, B.Top - Math.Max(1.0, piece.Bounds.Height) - buffer)));
            candidates.Add(new WpfPoint(Math.Max(originX, B.Right - Math.Max(1.0, piece.Bounds.Width)), Math.Max(originY, B.Bottom - Math.Max(1.0, piece.Bounds.Height))));
        }
        candidates.AddRange(BuildSkylineCandidatePoints(fixedPieces, buffer));

        // Scan steps grow with the short side: short side 100 gives 70 mm columns and 55 mm rows;
        // short side 10 is raised to 18, giving 12.6 → 28 mm columns and 9.9 → 18 mm rows.
        double localScanStep917 = Math.Max(28.0, Math.Min(95.0, Math.Max(ShortSide(piece), 18.0) * 0.70));
        double localRowStep917 = Math.Max(18.0, Math.Min(58.0, Math.Max(ShortSide(piece), 18.0) * 0.55));
        // The scan's right limit is the soft length limit, measured from the inset origin and
        // capped 1 mm inside the area's right edge.
        double xLimit917 = Math.Min(areaRight - 1.0, originX + Math.Max(0.0, softUsedLengthLimit));
        double xMax917 = Math.Max(originX, xLimit917 - Math.Max(1.0, piece.Bounds.Width));
        double yMax917 = Math.Max(originY, areaBottom - Math.Max(1.0, piece.Bounds.Height));

        // Each row gets three points: the area's left side, just right of the used length, and
        // just left of it.
        for (double sy = originY; sy <= yMax917 + 0.1; sy += localRowStep917)
        {
            candidates.Add(new WpfPoint(originX, sy));
            candidates.Add(new WpfPoint(currentRight + buffer, sy));
            candidates.Add(new WpfPoint(Math.Max(originX, currentRight - Math.Max(1.0, piece.Bounds.Width) - buffer), sy));
        }
        // Full grid over the allowed area. For example, 70 × 55 mm steps over about 3000 × 1500 mm
        // give roughly 43 × 28 ≈ 1200 points.
        for (double sy = originY; sy <= yMax917 + 0.1; sy += localRowStep917)
        {
            for (double sx = originX; sx <= xMax917 + 0.1; sx += localScanStep917)
                candidates.Add(new WpfPoint(sx, sy));
        }

        // Only locked pieces feed the internal-obstacle pruning and are tested one by one;
        // unlocked neighbours are reached through the spatial grid.
        List<IsoPiece> lockedObstacles917 = fixedPieces.Where(p => p != null && p.Locked).ToList();
        List<Rect> internalObstacleCache917 = BuildInternalNestingObstacleRects901(lockedObstacles917, buffer);
        NestingSpatialGrid grid917 = new NestingSpatialGrid(fixedPieces, buffer);
        bool found917 = false;
        double best917 = double.MaxValue;
        double bestX917 = originX;
        double bestY917 = originY;
        double bestAngle917 = 0.0;
        int internalCandidateCount917 = 0;
        int internalPrunedCount917 = 0;
        int internalCollisionPruned917 = 0;
        // Candidate points are capped at 12000 with 24 or more fixed pieces, and at 5000
        // otherwise. Each kept point is tried with every angle.
        int maxCandidatesPerAngle917 = fixedPieces.Count >= 24 ? 12000 : 5000;

        // Rounding to 0.01 mm lets Distinct merge near-equal points. Points left of or above the
        // inset origin are dropped. Sorting puts points that do not extend the used length first,
        // then top to bottom and left to right, and Take keeps the earliest.
        foreach (WpfPoint cPoint in candidates
            .Select(p => new WpfPoint(Math.Round(p.X, 2), Math.Round(p.Y, 2)))
            .Distinct()
            .Where(p => p.X >= originX && p.Y >= originY)
            .OrderBy(p => Math.Max(currentRight, p.X + pieceW0))
            .ThenBy(p => p.Y)
            .ThenBy(p => p.X)
            .Take(maxCandidatesPerAngle917))
        {
            foreach (double angle in angles)
            {
                // Under overtime only the attempt end applies, and it is a day away.
                if ((!_lockedFirstCompleteOvertimeActive920 && DateTime.Now >= _autoNestEndTime) || DateTime.Now >= _autoNestAttemptEndTime)
                {
                    RestorePieceNestSnapshot(piece, pieceSnap917);
                    failReason = $"timeout-tail-piece(tested={internalCandidateCount917})";
                    return false;
                }

                // Restoring before rotating makes each angle start from the same parked pose.
                RestorePieceNestSnapshot(piece, pieceSnap917);
                RotatePieceForNesting(piece, angle);
                MovePieceLeftTopTo(piece, cPoint.X, cPoint.Y);

                // Bounds are checked against the raw area edges, not the inset origin.
                if (piece.Bounds.Left < _doc.PlacementArea.OriginX || piece.Bounds.Top < _doc.PlacementArea.OriginY ||
                    piece.Bounds.Right > areaRight || piece.Bounds.Bottom > areaBottom)
                    continue;

                double lengthFromCandidate917 = Math.Max(currentRight, piece.Bounds.Right) - _doc.PlacementArea.OriginX;
                if (lengthFromCandidate917 > softUsedLengthLimit + 1.0)
                    continue;

                // Placements blocked by the locked-obstacle cache or lying inside a locked solid
                // are counted as pruned and reported separately in the failure reason.
                if (IsInternalNestingCandidateDeepBlocked901(piece.Bounds, internalObstacleCache917) || IsInternalNestingCandidateInsideLockedSolid910(piece, lockedObstacles917, buffer))
                {
                    internalPrunedCount917++;
                    continue;
                }

                internalCandidateCount917++;

                // The tested set keeps a piece that is both locked and returned by the grid from
                // being checked twice.
                bool collision917 = false;
                HashSet<IsoPiece> tested917 = new HashSet<IsoPiece>();
                foreach (IsoPiece other in lockedObstacles917)
                {
                    if (other == null || ReferenceEquals(other, piece) || !tested917.Add(other)) continue;
                    if (IsInvalidNestingPlacement(piece, other, Math.Max(0.0, options.BufferMm), false)) { collision917 = true; break; }
                }
                if (!collision917)
                {
                    foreach (IsoPiece other in grid917.Query(piece.Bounds, buffer))
                    {
                        if (other == null || ReferenceEquals(other, piece) || !tested917.Add(other)) continue;
                        if (IsInvalidNestingPlacement(piece, other, Math.Max(0.0, options.BufferMm), false)) { collision917 = true; break; }
                    }
                }
                if (collision917)
                {
                    internalCollisionPruned917++;
                    continue;
                }

                // Weights: 85000 per mm of used length, 1200 per mm down and 15 per mm right, so 1
                // mm more length outweighs about 70 mm lower down. The lowest score wins, and
                // because the comparison is strict < an equal score keeps the earlier candidate.
                double score917 = CalculateNestingPlacementScore(piece, fixedPieces, currentRight, originX, originY, areaRight, areaBottom, angle, Math.Max(0.0, options.BufferMm));
                score917 += lengthFromCandidate917 * 85000.0;
                score917 += (piece.Bounds.Top - originY) * 1200.0;
                score917 += (piece.Bounds.Left - originX) * 15.0;
                if (score917 < best917)
                {
                    best917 = score917;
                    bestX917 = cPoint.X;
                    bestY917 = cPoint.Y;
                    bestAngle917 = angle;
                    found917 = true;
                }
            }
        }

        // The failure reason carries the pruned, collision and tested counts so the tail log can
        // show why no spot was found.
        if (!found917)
        {
            RestorePieceNestSnapshot(piece, pieceSnap917);
            if (internalPrunedCount917 > 0 || internalCollisionPruned917 > 0)
                failReason = $"no-tail-candidate(pruned={internalPrunedCount917},collision={internalCollisionPruned917},tested={internalCandidateCount917})";
            else
                failReason = $"no-tail-candidate(tested={internalCandidateCount917})";
            return false;
        }

        // Re-applies the best pose, then checks it against every fixed piece, not just the locked
        // ones and the grid neighbours tested during the search.
        RestorePieceNestSnapshot(piece, pieceSnap917);
        RotatePieceForNesting(piece, bestAngle917);
        MovePieceLeftTopTo(piece, bestX917, bestY917);
        foreach (IsoPiece other in fixedPieces)
        {
            if (other != null && !ReferenceEquals(other, piece) && IsInvalidNestingPlacement(piece, other, Math.Max(0.0, options.BufferMm), false))
            {
                RestorePieceNestSnapshot(piece, pieceSnap917);
                failReason = "final-hard-collision";
                return false;
            }
        }
        failReason = "ok";
        return true;
    }


    /// <summary>
    /// Builds distinct trial orders, each containing every piece exactly once.
    /// </summary>
    private List<List<IsoPiece>> BuildLockedQuickFinishOrders908(List<IsoPiece> pieces)
    {
        List<List<IsoPiece>> result = new List<List<IsoPiece>>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddOrder(IEnumerable<IsoPiece> order)
        {
            List<IsoPiece> clean = order.Where(p => p != null).Distinct().ToList();
            // If filtering shrinks the list, through nulls or pieces that Distinct treats as
            // equal, the order is dropped, so such input gives an empty result.
            if (clean.Count != pieces.Count) return;
            // The key is the names joined with '|', compared ignoring case, so orders whose name
            // sequences match count as one.
            string key = string.Join("|", clean.Select(p => p.Name ?? ""));
            if (seen.Add(key)) result.Add(clean);
        }

        // Ordini sensati: grandi -> lunghi -> area; sinistra/alto; alto/sinistra; lati.
        AddOrder(pieces.OrderByDescending(PieceArea).ThenByDescending(LongSide));
        AddOrder(pieces.OrderByDescending(LongSide).ThenByDescending(PieceArea));
        AddOrder(pieces.OrderByDescending(ShortSide).ThenByDescending(PieceArea));
        AddOrder(pieces.OrderBy(p => p.Bounds.Left).ThenBy(p => p.Bounds.Top));
        AddOrder(pieces.OrderBy(p => p.Bounds.Top).ThenBy(p => p.Bounds.Left));
        AddOrder(pieces.OrderBy(p => p.Name));

        // Se i pezzi sono pochi, prova alcune permutazioni limitate. Se sono tanti, non va in CPU bomb.
        if (pieces.Count <= 4)
        {
            // Runs only for 4 or fewer pieces, which means at most 24 permutations. The loop stops
            // once the result holds 24 orders, the heuristic orders above included.
            foreach (List<IsoPiece> perm in PermuteLockedQuickFinish908(pieces))
            {
                AddOrder(perm);
                if (result.Count >= 24) break;
            }
        }

        return result;
    }

    private IEnumerable<List<IsoPiece>> PermuteLockedQuickFinish908(List<IsoPiece> pieces)
    {
        // The base case yields a fresh empty list, and each level prepends its head to it, so
        // every yielded permutation is its own list.
        if (pieces.Count == 0)
        {
            yield return new List<IsoPiece>();
            yield break;
        }

        // Permutations are produced lazily, ordered by head index, so the first one keeps the
        // input order and the caller can stop early without generating the rest.
        for (int i = 0; i < pieces.Count; i++)
        {
            IsoPiece head = pieces[i];
            List<IsoPiece> rest = pieces.Where((_, idx) => idx != i).ToList();
            foreach (var tail in PermuteLockedQuickFinish908(rest))
            {
                tail.Insert(0, head);
                yield return tail;
            }
        }
    }
}
