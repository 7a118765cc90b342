/*
 * Provides three fallback routines for auto-nesting when locked pieces are present. Each one tries
 * to reach a complete layout, in which the evaluator reports no unplaced pieces and no collisions.
 * Each routine first captures the piece snapshots, the parking shelf, the placed and unplaced
 * lists and, in two of them, the area width. It then rearranges pieces and calls
 * EvaluateCurrentNestingAlternative(0), returning true only on a complete result and otherwise
 * restoring everything it captured. One routine restores a saved seed layout, one appends the free
 * pieces in a single row right of the locked pieces, and one stacks leftover unplaced pieces in
 * columns right of the already placed ones. Log messages are posted to the dispatcher at
 * Background priority, several of them only once per flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PriveVia.Models;

namespace PriveVia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Stacks the leftover unplaced, unlocked pieces top to bottom in columns to the right of
        /// everything already placed, widening the placement area as needed. It returns true only
        /// when every leftover fits with no collision; previousFail only seeds the diagnostic text
        /// reported on failure.
        /// </summary>
        private bool TryCompleteLockedLargeResidualColumns927(
            NestingOptions options,
            double buffer,
            List<IsoPiece> lockedPieces,
            List<IsoPiece> allFreePieces,
            Dictionary<IsoPiece, PieceNestSnapshot> originalFreeSnapshots,
            string previousFail)
        {
            if (_doc == null || lockedPieces == null || allFreePieces == null)
            {
                return false;
            }

            // The whole-document snapshot, list copies and width are restored at the bottom on
            // every path that does not return true, including exceptions.
            Dictionary<IsoPiece, PieceNestSnapshot> snapshot = CaptureNestDocumentSnapshot();
            var oldParking = _parkingShelfPieces.ToList();
            var oldPlaced = _autoNestPlacedPieces.ToList();
            var oldUnplaced = _autoNestUnplacedPieces.ToList();
            double oldWidth = _doc.PlacementArea.WidthMm;

            try
            {
                // Obstacle set for the columns: placed pieces inside the area, plus in-area locked
                // pieces not already listed; pieces added later join it so following leftovers
                // avoid them.
                List<IsoPiece> placed = _autoNestPlacedPieces
                    .Where(p => p != null && !PieceOutsidePlacementArea(p))
                    .Distinct()
                    .ToList();
                foreach (IsoPiece p in lockedPieces.Where(p => p != null && !PieceOutsidePlacementArea(p)))
                {
                    if (!placed.Contains(p)) placed.Add(p);
                }

                // Locked pieces are never moved here; with no leftovers nothing has been changed
                // yet, so returning false without rollback is fine.
                List<IsoPiece> residui = _autoNestUnplacedPieces
                    .Where(p => p != null && !p.Locked)
                    .Distinct()
                    .ToList();
                if (residui.Count == 0) return false;

                // Longest side first, then larger area, then name, so tall pieces open columns and
                // ties resolve the same way every run.
                residui = residui
                    .OrderByDescending(p => Math.Max(p.Bounds.Width, p.Bounds.Height))
                    .ThenByDescending(PieceArea)
                    .ThenBy(p => p.Name)
                    .ToList();

                // Working margin is the buffer clamped at zero plus 0.6, e.g. buffer 2 gives 2.6;
                // maxBottom is the lowest bottom edge a piece may reach.
                double buffer2 = Math.Max(0.0, buffer) + 0.6;
                double originX = _doc.PlacementArea.OriginX;
                double originY = _doc.PlacementArea.OriginY;
                double fixedHeight = Math.Max(1.0, _doc.PlacementArea.HeightMm);
                double maxBottom = originY + fixedHeight - buffer2;

                // Columns start right of the rightmost placed edge (or originX when nothing is
                // placed), separated by at least 35 or by buffer2 plus DuplicatePieceOffsetMm if
                // that is larger.
                double placedRight = placed
                    .Where(p => p != null && !PieceOutsidePlacementArea(p))
                    .Select(p => p.Bounds.Right)
                    .DefaultIfEmpty(originX)
                    .Max() + Math.Max(35.0, buffer2 + DuplicatePieceOffsetMm);
                double baseX = Math.Max(originX + buffer2, placedRight);

                // Column cursor: curX is the current column's left edge, curY the next free top in
                // it, colMaxW its widest piece. With buffer2 2.6, colGap is max(35, 18.6) = 35 and
                // itemGap is max(20, 10.6) = 20.
                double curX = baseX;
                double curY = originY + buffer2;
                double colMaxW = 0.0;
                double colGap = Math.Max(35.0, buffer2 + 16.0);
                double itemGap = Math.Max(20.0, buffer2 + 8.0);

                int placedCount = 0;
                string lastFail = previousFail ?? "-";
                // An empty angle list falls back to 0 so each piece still gets one orientation to
                // try.
                List<double> angles = GetAllowedNestAngles(options).ToList();
                if (angles.Count == 0) angles.Add(0.0);

                foreach (IsoPiece piece in residui.ToList())
                {
                    if (piece == null) continue;
                    if (_autoNestStopRequested)
                    {
                        lastFail = "stop";
                        break;
                    }

                    // Starting pose is taken from originalFreeSnapshots first, then from the seed
                    // snapshots, else from the piece as it is now; every attempt restores it so
                    // rotations never accumulate.
                    PieceNestSnapshot snap0;
                    if (originalFreeSnapshots != null && originalFreeSnapshots.TryGetValue(piece, out snap0))
                    {
                        // keep
                    }
                    else if (_lockedOriginalSeedSnapshots922 != null && _lockedOriginalSeedSnapshots922.TryGetValue(piece, out snap0))
                    {
                        // keep
                    }
                    else
                    {
                        snap0 = CapturePieceNestSnapshot(piece);
                    }

                    bool okPiece = false;
                    double usedAngle = 0.0;

                    foreach (double angle in angles)
                    {
                        RestorePieceNestSnapshot(piece, snap0);
                        RotatePieceForNesting(piece, angle);
                        // These bounds are measured at the piece's starting position and are used
                        // only for its rotated size, not for its location.
                        Rect b = piece.Bounds;
                        if (b.IsEmpty) continue;

                        // Rejects this angle when the rotated height exceeds the usable column
                        // height with a 0.25 tolerance; e.g. height 1000 and buffer2 2.6 allow up
                        // to 995.05.
                        if (b.Height > fixedHeight - buffer2 * 2.0 + 0.25)
                        {
                            lastFail = piece.Name + ":too-high-column(" + b.Height.ToString("0.#") + ">" + fixedHeight.ToString("0.#") + ")";
                            continue;
                        }

                        // Attempts work on local copies of the cursor, so a failed angle leaves
                        // curX, curY and colMaxW untouched for the next angle.
                        double localX = curX;
                        double localY = curY;
                        double localColMaxW = colMaxW;

                        // When the piece does not fit below curY in the current column, a new
                        // column opens right of it at curX + max(colMaxW, 1) + colGap, starting at
                        // the top.
                        if (localY + b.Height > maxBottom + 0.01)
                        {
                            localX = curX + Math.Max(colMaxW, 1.0) + colGap;
                            localY = originY + buffer2;
                            localColMaxW = 0.0;
                        }

                        // Up to 18 positions per angle, each one a fresh column further right; a
                        // stop request ends the search.
                        for (int tries = 0; tries < 18 && !_autoNestStopRequested; tries++)
                        {
                            RestorePieceNestSnapshot(piece, snap0);
                            RotatePieceForNesting(piece, angle);
                            MovePieceLeftTopTo(piece, localX, localY);

                            // If the moved piece still leaves the vertical band, jump right by at
                            // least 60 or by its width plus colGap.
                            if (piece.Bounds.Top < originY + buffer2 - 0.01 || piece.Bounds.Bottom > maxBottom + 0.01)
                            {
                                localX = localX + Math.Max(b.Width + colGap, 60.0);
                                localY = originY + buffer2;
                                localColMaxW = 0.0;
                                continue;
                            }

                            bool collisionAfter = false;
                            // Only neighbours whose bounds meet the piece's bounds inflated by
                            // buffer2 go to the precise test, which uses the option buffer clamped
                            // at zero.
                            foreach (IsoPiece other in placed)
                            {
                                if (other == null || ReferenceEquals(other, piece)) continue;
                                Rect pb = piece.Bounds;
                                pb.Inflate(buffer2, buffer2);
                                if (!pb.IntersectsWith(other.Bounds)) continue;
                                if (IsInvalidNestingPlacement(piece, other, Math.Max(0.0, options.BufferMm), false))
                                {
                                    collisionAfter = true;
                                    break;
                                }
                            }

                            // Success commits the cursor: same column, next top just below this
                            // piece plus itemGap, and the column width widened to this piece if
                            // needed.
                            if (!collisionAfter)
                            {
                                okPiece = true;
                                usedAngle = angle;
                                curX = localX;
                                curY = piece.Bounds.Bottom + itemGap;
                                colMaxW = Math.Max(localColMaxW, piece.Bounds.Width);
                                break;
                            }

                            // On a collision the search restarts at the top of a new column, at
                            // least 60 to the right.
                            localX = localX + Math.Max(Math.Max(localColMaxW, b.Width) + colGap, 60.0);
                            localY = originY + buffer2;
                            localColMaxW = 0.0;
                        }

                        if (okPiece) break;
                    }

                    // A leftover that fits nowhere ends the whole pass; it and the later ones stay
                    // unplaced, so the final check fails and everything is rolled back.
                    if (!okPiece)
                    {
                        RestorePieceNestSnapshot(piece, snap0);
                        lastFail = piece.Name + ":no-column-position";
                        break;
                    }

                    // Area width only grows, keeping a right margin of max(80, 2 * buffer2); e.g.
                    // right edge 2400 at origin 0 with buffer2 2.6 needs width 2480.
                    double finalWidth = piece.Bounds.Right - originX + Math.Max(80.0, buffer2 * 2.0);
                    if (finalWidth > _doc.PlacementArea.WidthMm + 0.01)
                    {
                        _doc.PlacementArea.WidthMm = finalWidth;
                    }

                    // The published placed list is replaced by a copy after each success, and the
                    // piece leaves both the unplaced list and the parking shelf.
                    if (!placed.Contains(piece)) placed.Add(piece);
                    _autoNestPlacedPieces = placed.ToList();
                    _autoNestUnplacedPieces.Remove(piece);
                    _parkingShelfPieces.Remove(piece);
                    MarkPieceAsPlacedFromParkingShelf(piece);
                    placedCount++;
                    lastFail = piece.Name + ":ok-column(angle=" + usedAngle.ToString("0.#") + ")";
                }

                _autoNestPlacedPieces = placed.ToList();
                // Success needs both an empty unplaced list and an evaluation reporting zero
                // unplaced and zero collisions.
                NestingAlternativeResult result = EvaluateCurrentNestingAlternative(0);
                if (_autoNestUnplacedPieces.Count == 0 && result.UnplacedCount == 0 && result.CollisionCount == 0)
                {
                    // Values are copied to locals before the dispatched lambda so the message
                    // shows this call's figures.
                    int placedForLog = placedCount;
                    double lengthForLog = result.UsedLength;
                    if (!_lockedLargeColumnCompleteLogged927)
                    {
                        _lockedLargeColumnCompleteLogged927 = true;
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => Log("PATCH 927 LOCKED COLUMN COMPLETE: residui completati in colonne libere, piazzati-residui=" + placedForLog + ", L=" + lengthForLog.ToString("F0") + ", collisioni=0, fuori=0.")), DispatcherPriority.Background);
                    }
                    return true;
                }

                // Failure is logged once per flag, then control falls through to the rollback
                // below.
                if (!_lockedLargeColumnCompleteFailedLogged927)
                {
                    _lockedLargeColumnCompleteFailedLogged927 = true;
                    int residuiCount = _autoNestUnplacedPieces.Count;
                    int coll = result.CollisionCount;
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => Log("PATCH 927 LOCKED COLUMN COMPLETE: fallito, residui=" + residuiCount + ", collisioni=" + coll + ", ultimo=" + lastFail + "; rollback diagnostico.")), DispatcherPriority.Background);
                }
            }
            catch (Exception ex)
            {
                // An exception is reported by type name only and also ends in the rollback.
                if (!_lockedLargeColumnCompleteFailedLogged927)
                {
                    _lockedLargeColumnCompleteFailedLogged927 = true;
                    string msg = ex.GetType().Name;
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => Log("PATCH 927 LOCKED COLUMN COMPLETE: eccezione=" + msg + "; rollback diagnostico.")), DispatcherPriority.Background);
                }
            }

            // Rollback restores piece poses and width, refills the same parking shelf list with
            // its old contents, and swaps the placed and unplaced lists for the saved copies.
            RestoreNestDocumentSnapshot(snapshot);
            _doc.PlacementArea.WidthMm = oldWidth;
            _parkingShelfPieces.Clear();
            foreach (IsoPiece p in oldParking) _parkingShelfPieces.Add(p);
            _autoNestPlacedPieces = oldPlaced;
            _autoNestUnplacedPieces = oldUnplaced;
            return false;
        }

        /// <summary>
        /// Rebuilds the layout from scratch: only in-area locked pieces count as placed, every free
        /// piece is parked and unplaced, then each is appended left to right in one row after the
        /// locked pieces. Returns true only when all free pieces end up placed with no collisions;
        /// otherwise restores the prior state.
        /// </summary>
        private bool TryRunLockedLargeAppendCompleteFallback923(
            NestingOptions options,
            double buffer,
            List<IsoPiece> lockedPieces,
            List<IsoPiece> allFreePieces)
        {
            // An empty free list returns false, since there is nothing to append.
            if (_doc == null || lockedPieces == null || allFreePieces == null || allFreePieces.Count == 0)
            {
                return false;
            }

            Dictionary<IsoPiece, PieceNestSnapshot> snapshot = CaptureNestDocumentSnapshot();
            var oldParking = _parkingShelfPieces.ToList();
            var oldPlaced = _autoNestPlacedPieces.ToList();
            var oldUnplaced = _autoNestUnplacedPieces.ToList();
            double oldWidth = _doc.PlacementArea.WidthMm;

            try
            {
                double buffer2 = Math.Max(0.0, buffer) + 0.6;
                double originX = _doc.PlacementArea.OriginX;
                double originY = _doc.PlacementArea.OriginY;
                double fixedHeight = Math.Max(1.0, _doc.PlacementArea.HeightMm);
                double appendTop = originY + buffer2;
                // The row starts right of the rightmost in-area locked piece (originX if none)
                // plus buffer2 and 80, never left of originX + buffer2.
                double rightBase = lockedPieces.Where(p => p != null && !PieceOutsidePlacementArea(p)).Select(p => p.Bounds.Right).DefaultIfEmpty(originX).Max();
                double appendX = Math.Max(originX + buffer2, rightBase + buffer2 + 80.0);

                // Solo i locked dentro l'area vengono considerati base sicura.
                _autoNestPlacedPieces = lockedPieces
                    .Where(p => p != null && !PieceOutsidePlacementArea(p))
                    .Distinct()
                    .ToList();

                // Every free piece starts unplaced in BuildLockedLargeDirectOrder919 order, and
                // the shelf is rebuilt to hold exactly those pieces.
                _autoNestUnplacedPieces = BuildLockedLargeDirectOrder919(allFreePieces)
                    .Where(p => p != null)
                    .Distinct()
                    .ToList();
                _parkingShelfPieces.Clear();
                foreach (IsoPiece p in _autoNestUnplacedPieces) if (p != null && !_parkingShelfPieces.Contains(p)) _parkingShelfPieces.Add(p);

                List<double> angles = GetAllowedNestAngles(options).ToList();
                if (angles.Count == 0) angles.Add(0.0);

                int placedCount = 0;
                string lastFail = "-";

                // Loops over a copy because successful pieces are removed from
                // _autoNestUnplacedPieces inside the loop.
                foreach (IsoPiece piece in _autoNestUnplacedPieces.ToList())
                {
                    if (piece == null) continue;
                    if (_autoNestStopRequested)
                    {
                        lastFail = "stop";
                        break;
                    }

                    // The seed snapshot is the preferred starting pose; without one the piece's
                    // current pose is used.
                    PieceNestSnapshot snap0;
                    if (_lockedOriginalSeedSnapshots922 != null && _lockedOriginalSeedSnapshots922.TryGetValue(piece, out snap0))
                    {
                        // layout iniziale preferito
                    }
                    else
                    {
                        snap0 = CapturePieceNestSnapshot(piece);
                    }

                    bool ok = false;
                    double okAngle = 0.0;
                    foreach (double angle in angles)
                    {
                        RestorePieceNestSnapshot(piece, snap0);
                        RotatePieceForNesting(piece, angle);
                        Rect b = piece.Bounds;
                        if (b.IsEmpty) continue;

                        if (b.Height > fixedHeight - buffer2 * 2.0 + 0.25)
                        {
                            lastFail = piece.Name + ":too-high(" + b.Height.ToString("0.#") + ">" + fixedHeight.ToString("0.#") + ")";
                            continue;
                        }

                        double xTry = appendX;
                        // Max(appendTop, Min(appendTop, x)) equals appendTop for any x, so every
                        // attempt top-aligns the piece at originY + buffer2.
                        double yTry = Math.Max(appendTop, Math.Min(appendTop, originY + fixedHeight - b.Height - buffer2));
                        // Up to 24 steps right per angle, each of max(25, 8% of width + buffer2 +
                        // 10); e.g. width 500 with buffer2 2.6 steps 52.6.
                        for (int tries = 0; tries < 24 && !_autoNestStopRequested; tries++)
                        {
                            RestorePieceNestSnapshot(piece, snap0);
                            RotatePieceForNesting(piece, angle);
                            MovePieceLeftTopTo(piece, xTry, yTry);

                            if (PieceOutsidePlacementHeight923(piece, buffer2))
                            {
                                xTry += Math.Max(25.0, b.Width * 0.08 + buffer2 + 10.0);
                                continue;
                            }

                            bool collision = false;
                            // Each candidate is tested against every placed piece, with no
                            // bounding-box prefilter.
                            foreach (IsoPiece other in _autoNestPlacedPieces)
                            {
                                if (other == null || ReferenceEquals(other, piece)) continue;
                                if (!IsInvalidNestingPlacement(piece, other, Math.Max(0.0, options.BufferMm), false)) continue;
                                collision = true;
                                break;
                            }

                            if (!collision)
                            {
                                ok = true;
                                okAngle = angle;
                                break;
                            }

                            xTry += Math.Max(25.0, b.Width * 0.08 + buffer2 + 10.0);
                        }

                        if (ok) break;
                    }

                    // The first piece that fits at no angle ends the pass, leaving it and the rest
                    // unplaced so the final check fails.
                    if (!ok)
                    {
                        RestorePieceNestSnapshot(piece, snap0);
                        lastFail = string.IsNullOrWhiteSpace(lastFail) ? piece.Name + ":no-append-position" : lastFail;
                        break;
                    }

                    // Width only grows, keeping a right margin of max(80, 2 * buffer2).
                    double finalWidth = piece.Bounds.Right - originX + Math.Max(80.0, buffer2 * 2.0);
                    if (finalWidth > _doc.PlacementArea.WidthMm + 0.01)
                    {
                        _doc.PlacementArea.WidthMm = finalWidth;
                    }

                    // The next piece starts right of this one by max(25, buffer2 + 12), so the row
                    // keeps moving right.
                    _autoNestPlacedPieces.Add(piece);
                    _autoNestUnplacedPieces.Remove(piece);
                    _parkingShelfPieces.Remove(piece);
                    MarkPieceAsPlacedFromParkingShelf(piece);
                    placedCount++;
                    appendX = piece.Bounds.Right + Math.Max(25.0, buffer2 + 12.0);
                    lastFail = piece.Name + ":ok(angle=" + okAngle.ToString("0.#") + ")";
                }

                // Complete means no unplaced pieces in the list or in the evaluation, and zero
                // collisions.
                NestingAlternativeResult result = EvaluateCurrentNestingAlternative(0);
                if (_autoNestUnplacedPieces.Count == 0 && result.UnplacedCount == 0 && result.CollisionCount == 0)
                {
                    int placedForLog = placedCount;
                    int totalForLog = allFreePieces.Count;
                    double lengthForLog = result.UsedLength;
                    if (!_lockedLargeAppendCompleteLogged923)
                    {
                        _lockedLargeAppendCompleteLogged923 = true;
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => Log("PATCH 923 LOCKED APPEND-COMPLETE FALLBACK: soluzione completa hard-valid generata in fila sicura, piazzati=" + placedForLog + "/" + totalForLog + ", L=" + lengthForLog.ToString("F0") + ". Qualita bassa, ma nessun pezzo resta in appoggio.")), DispatcherPriority.Background);
                    }
                    return true;
                }

                // Unlike the success message, this failure message is not gated by a flag and is
                // posted on every failed call.
                int unplacedForLog = result.UnplacedCount;
                int collForLog = result.CollisionCount;
                int placedPartialForLog = placedCount;
                string failForLog = lastFail;
                Application.Current.Dispatcher.BeginInvoke(new Action(() => Log("PATCH 923 LOCKED APPEND-COMPLETE FALLBACK: fallito, piazzati=" + placedPartialForLog + "/" + allFreePieces.Count + ", fuori=" + unplacedForLog + ", collisioni=" + collForLog + ", ultimo=" + failForLog + "; passo ai builder qualitativi.")), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                string msg = ex.GetType().Name;
                Application.Current.Dispatcher.BeginInvoke(new Action(() => Log("PATCH 923 LOCKED APPEND-COMPLETE FALLBACK: eccezione=" + msg + "; passo ai builder qualitativi.")), DispatcherPriority.Background);
            }

            // Rollback mirrors the column routine: poses, width, shelf contents and both lists go
            // back to their captured state.
            RestoreNestDocumentSnapshot(snapshot);
            _doc.PlacementArea.WidthMm = oldWidth;
            _parkingShelfPieces.Clear();
            foreach (IsoPiece p in oldParking) _parkingShelfPieces.Add(p);
            _autoNestPlacedPieces = oldPlaced;
            _autoNestUnplacedPieces = oldUnplaced;
            return false;
        }

        /// <summary>
        /// True when the piece's bounds rise above the area's top or drop below its bottom, each
        /// inset by the buffer clamped at zero, with 0.01 tolerance. A missing document or piece
        /// counts as outside. With origin 0, height 1000 and buffer 3, the bounds must stay within
        /// 3 to 1000 - 3 = 997.
        /// </summary>
        private bool PieceOutsidePlacementHeight923(IsoPiece piece, double buffer)
        {
            if (_doc == null || piece == null) return true;
            Rect b = piece.Bounds;
            return b.Top < _doc.PlacementArea.OriginY + Math.Max(0.0, buffer) - 0.01
                || b.Bottom > _doc.PlacementArea.OriginY + _doc.PlacementArea.HeightMm - Math.Max(0.0, buffer) + 0.01;
        }

        /// <summary>
        /// Puts pieces back into a saved seed layout, counts locked and free pieces as placed with
        /// the shelf and unplaced list emptied, and keeps it only if evaluation finds nothing
        /// unplaced and no collisions. total, directPlaced, directResidui and directFail feed only
        /// the log text; width is neither changed nor restored.
        /// </summary>
        private bool TryRestoreLockedLargeOriginalSeed920(
            List<IsoPiece> lockedPieces,
            List<IsoPiece> allFreePieces,
            Dictionary<IsoPiece, PieceNestSnapshot> originalFreeSnapshots,
            int total,
            int directPlaced,
            int directResidui,
            string directFail)
        {
            if (_doc == null || allFreePieces == null || originalFreeSnapshots == null)
            {
                return false;
            }

            Dictionary<IsoPiece, PieceNestSnapshot> snapshot = CaptureNestDocumentSnapshot();
            var oldParking = _parkingShelfPieces.ToList();
            var oldPlaced = _autoNestPlacedPieces.ToList();
            var oldUnplaced = _autoNestUnplacedPieces.ToList();

            try
            {
                // Preferisce il layout iniziale COMPLETO acquisito prima dell'appoggio.
                var seed = _lockedOriginalSeedSnapshots922 != null && _lockedOriginalSeedSnapshots922.Count > 0
                    ? _lockedOriginalSeedSnapshots922
                    : originalFreeSnapshots;

                // Only pieces still in the document are restored; pieces absent from the seed keep
                // their current pose.
                foreach (KeyValuePair<IsoPiece, PieceNestSnapshot> kv in seed)
                {
                    if (kv.Key == null) continue;
                    if (_doc.Pieces == null) continue;
                    if (!_doc.Pieces.Contains(kv.Key)) continue;
                    RestorePieceNestSnapshot(kv.Key, kv.Value);
                }

                _parkingShelfPieces.Clear();
                _autoNestUnplacedPieces.Clear();
                // Every locked and free piece is declared placed, so the evaluator alone decides
                // whether any is outside or colliding.
                _autoNestPlacedPieces = (lockedPieces ?? new List<IsoPiece>())
                    .Concat(allFreePieces.Where(p => p != null))
                    .Where(p => p != null)
                    .Distinct()
                    .ToList();

                NestingAlternativeResult seedResult = EvaluateCurrentNestingAlternative(0);
                if (seedResult.UnplacedCount == 0 && seedResult.CollisionCount == 0)
                {
                    int totalForLog = total;
                    int directPlacedForLog = directPlaced;
                    int directResiduiForLog = directResidui;
                    string failForLog = directFail;
                    double lengthForLog = seedResult.UsedLength;
                    // ReferenceEquals shows which snapshot source was used; the one-time flag for
                    // the extra line is checked and set inside the dispatched action.
                    bool usedOriginalSeedForLog922 = ReferenceEquals(seed, _lockedOriginalSeedSnapshots922);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Log("PATCH 920 LOCKED FIRST COMPLETE SAFETY-SEED: builder diretto parziale " + directPlacedForLog + "/" + totalForLog + ", residui=" + directResiduiForLog + ", ultimo=" + failForLog + "; ripristino layout completo hard-valid L=" + lengthForLog.ToString("F0") + " e continuo solo se resta tempo normale.");
                        if (usedOriginalSeedForLog922 && !_lockedOriginalSeedLogged922)
                        {
                            _lockedOriginalSeedLogged922 = true;
                            Log("PATCH 922 LOCKED ORIGINAL-SEED: layout iniziale completo acquisito prima dell'appoggio, L=" + lengthForLog.ToString("F0") + "; builder diretto saltabile.");
                        }
                    }), DispatcherPriority.Background);
                    return true;
                }

                // Failure is logged once per flag before falling through to the rollback.
                if (!_lockedOriginalSeedFailedLogged922)
                {
                    _lockedOriginalSeedFailedLogged922 = true;
                    int outsideForLog = seedResult.UnplacedCount;
                    int collForLog = seedResult.CollisionCount;
                    double lenForLog = seedResult.UsedLength;
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => Log("PATCH 922 LOCKED ORIGINAL-SEED: layout iniziale non acquisibile, collisioni=" + collForLog + ", fuori/appoggio=" + outsideForLog + ", L=" + lenForLog.ToString("F0") + "; passo al builder.")), DispatcherPriority.Background);
                }
            }
            catch (Exception ex)
            {
                if (!_lockedOriginalSeedFailedLogged922)
                {
                    _lockedOriginalSeedFailedLogged922 = true;
                    string msg = ex.GetType().Name;
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => Log("PATCH 922 LOCKED ORIGINAL-SEED: eccezione seed=" + msg + "; passo al builder.")), DispatcherPriority.Background);
                }
            }

            // Rollback restores poses, the shelf contents and both lists; there is no width to
            // restore because this method never changes it.
            RestoreNestDocumentSnapshot(snapshot);
            _parkingShelfPieces.Clear();
            foreach (IsoPiece p in oldParking)
            {
                _parkingShelfPieces.Add(p);
            }
            _autoNestPlacedPieces = oldPlaced;
            _autoNestUnplacedPieces = oldUnplaced;
            return false;
        }

        /// <summary>
        /// Orders pieces by PieceArea + 1300 * LongSide + 700 * ShortSide, descending, so side
        /// lengths dominate area. With area 5000, long side 100 and short side 50, the key is 5000
        /// + 130000 + 35000 = 170000. Ties fall to longer side, then name; null input gives an
        /// empty list.
        /// </summary>
        private List<IsoPiece> BuildLockedLargeDirectOrder919(IEnumerable<IsoPiece> pieces)
        {
            if (pieces == null) return new List<IsoPiece>();
            return pieces
                .Where(p => p != null)
                .Distinct()
                // Pezzi grandi/lunghi per primi.
                .OrderByDescending(p => PieceArea(p) + LongSide(p) * 1300.0 + ShortSide(p) * 700.0)
                .ThenByDescending(LongSide)
                .ThenBy(p => p.Name)
                .ToList();
        }
    }
}
