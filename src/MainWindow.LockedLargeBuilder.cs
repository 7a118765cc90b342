/*
 * Builds a first complete nesting layout when some pieces are locked. Locked pieces inside the
 * placement area stay fixed, every unlocked piece is parked to the right of the area, and up to
 * eight timed passes, each with its own ordering, try to place them with
 * TryPlaceLockedLargeDirectPiece919. When residual pieces remain, later steps run in order: a fast
 * right-hand column flush (only after a productive first pass in overtime mode), a column
 * completion and an append fallback (overtime only), then an original-seed restore, and the first
 * that succeeds returns true. The lists _autoNestPlacedPieces, _autoNestUnplacedPieces and
 * _parkingShelfPieces carry progress between these steps, and one-shot bool fields limit each
 * diagnostic log to a single entry.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text.Encodings;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true when some step produced a result the caller can keep. Returns false with the
    /// partial state left in the shared lists, so the classic loop can continue on the residual
    /// pieces.
    /// </summary>
    private bool TryRunLockedLargeDirectBuilder919(NestingOptions options, double buffer)
    {
        if (_doc is null) return false;

        // Locked pieces lying outside the placement area are left out here, so they never become
        // obstacles for the direct builder and are not added to the placed list.
        var locked = _doc.Pieces
            .Where(p => p is not null && p.Locked && !PieceOutsidePlacementArea(p))
            .Distinct()
            .ToList();
        // With no locked piece inside the area, or no unlocked piece, there is nothing for this
        // builder to do and the caller's normal path runs instead.
        if (locked.Count == 0) return false;

        var free = _doc.Pieces
            .Where(p => p is not null && !p.Locked)
            .Distinct()
            .ToList();
        if (free.Count == 0) return false;

        // This group of startup log lines is written once per lifetime of the flag, not once per
        // call.
        if (!_lockedLargeDirectBuilderLogged919)
        {
            _lockedLargeDirectBuilderLogged919 = true;
            // Counts are copied into locals because the queued lambda runs later on the
            // dispatcher, after the lists may have changed.
            int freeCount = free.Count;
            int lockedCount = locked.Count;
            Application.Current.Dispatcher.BeginInvoke(() =>
                Log($"PATCH 919 LOCKED LARGE DIRECT BUILDER: attivo, non-bloccati={freeCount}, bloccati={lockedCount}; costruzione diretta completa prima del tail."), DispatcherPriority.Background);
            Application.Current.Dispatcher.BeginInvoke(() =>
                Log($"PATCH 943 LOCKED UNIVERSAL FIRST COMPLETE: direct builder abilitato anche sotto soglia large, non-bloccati={freeCount}."), DispatcherPriority.Background);
            Application.Current.Dispatcher.BeginInvoke(() =>
                Log("PATCH 920 LOCKED DIRECT BUILDER: niente timeout prima della prima soluzione completa; i residui non causano restart."), DispatcherPriority.Background);
            Application.Current.Dispatcher.BeginInvoke(() =>
                Log("PATCH 924 LOCKED QUALITY CONTINUATION: se un pezzo difficile blocca la scansione, continuo su residui e posso allungare il piazzato senza fila unica."), DispatcherPriority.Background);
            Application.Current.Dispatcher.BeginInvoke(() =>
                Log("PATCH 925 LOCKED FREE-SPACE CONTINUATION: candidati generati da righe/intervalli liberi; sopra gli occupati vengono pre-scartati."), DispatcherPriority.Background);
            Application.Current.Dispatcher.BeginInvoke(() =>
                Log("PATCH 926 LOCKED WATCHDOG: builder grande limitato per passata; se una passata non piazza, non resta bloccato sui residui."), DispatcherPriority.Background);
            Application.Current.Dispatcher.BeginInvoke(() =>
                Log("PATCH 927 LOCKED COLUMN COMPLETE: completamento residui in colonne libere a destra della best parziale; niente ritorno a sinistra e niente loop."), DispatcherPriority.Background);
            Application.Current.Dispatcher.BeginInvoke(() =>
                Log("PATCH 928 LOCKED FAST COLUMN FLUSH: se il primo pass qualità lascia residui, li chiudo subito in colonne a destra invece di continuare la ricerca sopra l'occupato."), DispatcherPriority.Background);
        }

        // Snapshots of every free piece taken before anything moves. The seed restore and the
        // column flush use them to reset a piece to its starting pose before trying each rotation.
        var originalFreeSnapshots = free.ToDictionary(p => p, p => CapturePieceNestSnapshot(p));
        int total;
        int placed;
        string lastFail;
        DateTime start;
        DateTime budgetDeadline;
        int localNoProgressPasses;
        // In overtime mode the original seed is tried first. If it already gives a complete
        // layout, that layout is taken at once and the quality builder is skipped entirely.
        if (_lockedFirstCompleteOvertimeActive920 && !_autoNestStopRequested)
        {
            int safetyTotal = free.Count;
            if (TryRestoreLockedLargeOriginalSeed920(locked, free, originalFreeSnapshots, safetyTotal, 0, safetyTotal, "safety-seed-first"))
            {
                if (!_lockedSafetySeedFirstLogged921)
                {
                    _lockedSafetySeedFirstLogged921 = true;
                    Application.Current.Dispatcher.BeginInvoke(() =>
                        Log("PATCH 921 LOCKED SAFETY-SEED FIRST: layout completo hard-valid acquisito subito; builder diretto usato solo per migliorare se resta tempo."), DispatcherPriority.Background);
                }
                return true;
            }
        }

        if (_lockedFirstCompleteOvertimeActive920 && !_lockedLargeAppendSuppressedLogged924)
        {
            _lockedLargeAppendSuppressedLogged924 = true;
            Application.Current.Dispatcher.BeginInvoke(() =>
                Log("PATCH 924 LOCKED APPEND FALLBACK: disattivato come prima best; proseguo con builder qualità progressivo."), DispatcherPriority.Background);
        }

        // Only the locked pieces count as placed at the start, so every free piece must be placed
        // again from scratch.
        _autoNestPlacedPieces = locked.ToList();
        _autoNestUnplacedPieces = BuildLockedLargeDirectOrder919(free);
        _parkingShelfPieces.Clear();

        foreach (IsoPiece piece in _autoNestUnplacedPieces)
        {
            if (piece is null) continue;
            if (!_parkingShelfPieces.Contains(piece)) _parkingShelfPieces.Add(piece);
            // Every unplaced piece is parked at the same point, 1800 past the right edge and 1800
            // below the origin. For example, origin (0,0) and width 3000 park each piece's
            // left-top at (4800,1800).
            MovePieceLeftTopTo(piece, _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 1800, _doc.PlacementArea.OriginY + 1800);
        }

        total = _autoNestUnplacedPieces.Count;
        placed = 0;
        lastFail = "-";
        start = DateTime.Now;
        // The time budget covers all passes together: 150 seconds in overtime mode, 18 seconds
        // otherwise.
        budgetDeadline = start.AddSeconds(_lockedFirstCompleteOvertimeActive920 ? 150.0 : 18.0);
        localNoProgressPasses = 0;

        // At most eight passes. A pass that only widens the working area through the continue
        // below still uses up one of them.
        for (int pass = 0; _autoNestUnplacedPieces.Count > 0 && pass < 8 && !_autoNestStopRequested; pass++)
        {
            // When the deadline is already past at the start of a pass, the loop exits. Only the
            // first such timeout across calls is logged.
            if (DateTime.Now >= budgetDeadline)
            {
                lastFail = $"builder-watchdog926(residui={_autoNestUnplacedPieces.Count})";
                if (_lockedLargeWatchdogLogged926) break;
                _lockedLargeWatchdogLogged926 = true;
                int residuiForLog926 = _autoNestUnplacedPieces.Count;
                Application.Current.Dispatcher.BeginInvoke(() =>
                    Log($"PATCH 926 LOCKED WATCHDOG: budget builder esaurito, residui={residuiForLog926}; esco senza bloccare la UI."), DispatcherPriority.Background);
                break;
            }

            List<IsoPiece> ordered;
            // Orderings per pass: pass 0 keeps the order from BuildLockedLargeDirectOrder919, pass
            // 1 goes smallest area first, pass 2 longest side first, and every later pass goes by
            // current top, then left position, then largest area.
            if (pass == 0)
                ordered = _autoNestUnplacedPieces.ToList();
            else if (pass == 1)
                ordered = _autoNestUnplacedPieces
                    .OrderBy(p => PieceArea(p))
                    .ThenBy(p => ShortSide(p))
                    .ThenBy(p => p.Name)
                    .ToList();
            else if (pass == 2)
                ordered = _autoNestUnplacedPieces
                    .OrderByDescending(LongSide)
                    .ThenByDescending(PieceArea)
                    .ThenBy(p => p.Name)
                    .ToList();
            else
                ordered = _autoNestUnplacedPieces
                    .OrderBy(p => p.Bounds.Top)
                    .ThenBy(p => p.Bounds.Left)
                    .ThenByDescending(PieceArea)
                    .ToList();

            int passPlaced = 0;
            // The loop runs over a copy because successful placements remove pieces from
            // _autoNestUnplacedPieces during the iteration.
            foreach (IsoPiece one in ordered.ToList())
            {
                if (one is null) break;
                if (_autoNestStopRequested) break;
                // The deadline is checked before each piece as well, so a single long pass cannot
                // overrun the budget by more than one placement attempt.
                if (DateTime.Now >= budgetDeadline)
                {
                    lastFail = $"builder-watchdog926(residui={_autoNestUnplacedPieces.Count})";
                    break;
                }
                // Skips pieces that are no longer in the unplaced list when their turn comes.
                if (!_autoNestUnplacedPieces.Contains(one)) continue;

                // The piece leaves the shelf while it is being tried and is put back on the shelf
                // only if the attempt fails.
                if (_parkingShelfPieces.Contains(one)) _parkingShelfPieces.Remove(one);
                EnsureLockedLargeDirectWorkingWidth924(one, Math.Max(0, buffer) + 0.2);
                // A placement counts only if the placer reports success and the piece also ends up
                // inside the placement area. The working buffer is the requested buffer, floored
                // at zero, plus 0.2.
                if (TryPlaceLockedLargeDirectPiece919(one, _autoNestPlacedPieces, options, Math.Max(0, buffer) + 0.2, out string why)
                    && !PieceOutsidePlacementArea(one))
                {
                    _autoNestPlacedPieces.Add(one);
                    _autoNestUnplacedPieces.Remove(one);
                    MarkPieceAsPlacedFromParkingShelf(one);
                    passPlaced++;
                    placed++;
                }
                else
                {
                    // lastFail keeps only the most recent failure, as name:reason, for the final
                    // diagnostic logs.
                    lastFail = one.Name + ":" + why;
                    if (!_parkingShelfPieces.Contains(one)) _parkingShelfPieces.Add(one);
                }
            }

            int passForLog = pass + 1;
            int placedForLog = passPlaced;
            int residuiForLog = _autoNestUnplacedPieces.Count;
            Application.Current.Dispatcher.BeginInvoke(() =>
                Log($"PATCH 919 LOCKED LARGE DIRECT BUILDER PASS: pass={passForLog}, piazzati={placedForLog}, residui={residuiForLog}."), DispatcherPriority.Background);

            // Stops as soon as every free piece is placed, without waiting for the pass limit.
            if (_autoNestUnplacedPieces.Count == 0) break;
            // After a first pass in overtime that placed some pieces, the remaining pieces go
            // straight into right-hand columns. The flush rolls itself back if it fails, so the
            // passes then go on from the same state.
            if (_lockedFirstCompleteOvertimeActive920 && pass == 0 && passPlaced > 0 && _autoNestUnplacedPieces.Count > 0)
            {
                if (TryCompleteLockedLargeResidualColumns928Fast(options, buffer, locked, free, originalFreeSnapshots, lastFail))
                {
                    return true;
                }
            }
            // Progress rule: on the first of any run of empty passes in overtime, the working
            // width is widened and the next pass is tried. A second empty pass in a row stops the
            // builder. For example, pass 2 places nothing so the counter is 1 and the width
            // expands, then pass 3 places nothing so the counter is 2 and the loop breaks.
            if (passPlaced == 0)
            {
                localNoProgressPasses++;
                if (_lockedFirstCompleteOvertimeActive920 && pass + 1 < 8 && _autoNestUnplacedPieces.Count > 0 && localNoProgressPasses <= 1)
                {
                    ExpandLockedLargeDirectWorkingWidth924(_autoNestUnplacedPieces, Math.Max(0, buffer) + 0.2);
                    continue;
                }
                if (!_lockedFirstCompleteOvertimeActive920 || _lockedLargePassStallLogged926) break;
                _lockedLargePassStallLogged926 = true;
                int residuiForLog926 = _autoNestUnplacedPieces.Count;
                Application.Current.Dispatcher.BeginInvoke(() =>
                    Log($"PATCH 926 LOCKED WATCHDOG: passata senza piazzamenti, residui={residuiForLog926}; fermo builder qualità e torno alla best/diagnostica."), DispatcherPriority.Background);
                break;
            }
            // A pass that places anything resets the stall counter, so a later empty pass can
            // widen the area once more.
            localNoProgressPasses = 0;
        }

        // Final values are copied before logging for the same deferred-lambda reason as above.
        bool complete = _autoNestUnplacedPieces.Count == 0;
        int finalPlaced = placed;
        int finalResidui = _autoNestUnplacedPieces.Count;
        string failForLog = lastFail;
        if (complete)
        {
            Application.Current.Dispatcher.BeginInvoke(() =>
                Log($"PATCH 919 LOCKED LARGE DIRECT BUILDER: completo, piazzati={finalPlaced}/{total}, collisioni=0 attese da validazione finale."), DispatcherPriority.Background);
            return true;
        }

        // The column completion runs only when something was placed, in overtime mode, and some
        // pieces remain.
        if (_lockedFirstCompleteOvertimeActive920 && finalResidui > 0 && finalPlaced > 0)
        {
            if (TryCompleteLockedLargeResidualColumns927(options, buffer, locked, free, originalFreeSnapshots, failForLog))
            {
                return true;
            }
        }
        // The append fallback runs in overtime even when nothing was placed. It gets the locked
        // and free lists but not the snapshots.
        if (_lockedFirstCompleteOvertimeActive920 && finalResidui > 0)
        {
            if (!_lockedUniversalAppendFallbackLogged943)
            {
                _lockedUniversalAppendFallbackLogged943 = true;
                int residui943 = finalResidui;
                int placed943 = finalPlaced;
                Application.Current.Dispatcher.BeginInvoke(() =>
                    Log($"PATCH 943 LOCKED UNIVERSAL FIRST COMPLETE: builder/colonne ancora parziali ({placed943}/{total}, residui={residui943}); provo append fallback solo per ottenere la prima best completa hard-valid."), DispatcherPriority.Background);
            }
            if (TryRunLockedLargeAppendCompleteFallback923(options, buffer, locked, free))
            {
                return true;
            }
        }
        // Last resort before giving up: try the original seed layout, passing the counts and last
        // failure for its diagnostics.
        if (TryRestoreLockedLargeOriginalSeed920(locked, free, originalFreeSnapshots, total, finalPlaced, finalResidui, failForLog))
        {
            return true;
        }

        Application.Current.Dispatcher.BeginInvoke(() =>
            Log($"PATCH 919 LOCKED LARGE DIRECT BUILDER: parziale, piazzati={finalPlaced}/{total}, residui={finalResidui}, ultimo={failForLog}; continuo col loop classico sui residui."), DispatcherPriority.Background);
        return false;
    }

    /// <summary>
    /// Puts the residual pieces into vertical columns to the right of everything already placed,
    /// working only with bounding boxes. Columns open left to right and the placement area grows to
    /// fit them. On any failure or exception, the document, area width and all three lists are put
    /// back as they were before the call.
    /// </summary>
    private bool TryCompleteLockedLargeResidualColumns928Fast(NestingOptions options, double buffer, List<IsoPiece> lockedPieces, List<IsoPiece> allFreePieces, Dictionary<IsoPiece, PieceNestSnapshot>? originalFreeSnapshots, string previousFail)
    {
        if (_doc is null || lockedPieces is null || allFreePieces is null) return false;

        // Everything needed for a rollback is captured before any piece moves, including the area
        // width, which this method may enlarge.
        var docBefore = CaptureNestDocumentSnapshot();
        var oldShelf = _parkingShelfPieces.ToList();
        var oldPlaced = _autoNestPlacedPieces.ToList();
        var oldUnplaced = _autoNestUnplacedPieces.ToList();
        double oldMaxWidth = _doc.PlacementArea.WidthMm;

        try
        {
            // The obstacle set is the current placed pieces inside the area plus the locked ones
            // inside the area, with no duplicates.
            var placed = _autoNestPlacedPieces
                .Where(p => p is not null && !PieceOutsidePlacementArea(p))
                .Distinct()
                .ToList();

            foreach (IsoPiece p in lockedPieces.Where(p => p is not null && !PieceOutsidePlacementArea(p)))
                if (!placed.Contains(p)) placed.Add(p);

            var residuals = _autoNestUnplacedPieces
                .Where(p => p is not null && !p.Locked)
                .Distinct()
                .ToList();
            if (residuals.Count == 0) return false;
            int residualStartCount = residuals.Count;
            if (!_lockedLargeFastColumnFlushLogged928)
            {
                _lockedLargeFastColumnFlushLogged928 = true;
                Application.Current.Dispatcher.BeginInvoke(() =>
                    Log($"PATCH 928 LOCKED FAST COLUMN FLUSH: primo pass qualità completato; chiudo subito residui={residualStartCount} in colonne bbox-safe a destra, senza free-space loop."), DispatcherPriority.Background);
            }

            // Worked spacing for a buffer of 2: gap is 2.8, the first column starts 28 past the
            // rightmost placed edge (max of 28 and 20.8), columns are 28 apart and rows 14 apart.
            // With a height of 1000 at origin Y 0, yMax is 997.2 and usableH is 994.4.
            double gap = Math.Max(0, buffer) + 0.8;
            double baseX = _doc.PlacementArea.OriginX;
            double baseY = _doc.PlacementArea.OriginY;
            double areaH = Math.Max(1, _doc.PlacementArea.HeightMm);
            double yMax = baseY + areaH - gap;
            double usableH = Math.Max(1, areaH - gap * 2.0);
            // With no placed piece that has bounds, DefaultIfEmpty makes the first column start at
            // the area origin X plus the offset.
            double occupiedRight = placed.Where(p => p is not null && !p.Bounds.IsEmpty).Select(p => p.Bounds.Right).DefaultIfEmpty(baseX).Max() + Math.Max(28, gap + 18);
            double startX = Math.Max(baseX + gap, occupiedRight);
            double x = startX;
            double y = baseY + gap;
            double colMaxWidth = 0;
            double colGap = Math.Max(28, gap + 14);
            double rowGap = Math.Max(14, gap + 6);
            int moved = 0;
            string lastFail = previousFail ?? "-";

            var angles = GetAllowedNestAngles(options).ToList();
            // With no allowed angles from the options, the piece is tried only at 0 degrees.
            if (angles.Count == 0) angles.Add(0);

            // Longest side first, so the tallest pieces fill columns early and the smaller ones
            // stack below them.
            residuals = residuals
                .OrderByDescending(p => Math.Max(p.Bounds.Width, p.Bounds.Height))
                .ThenByDescending(PieceArea)
                .ThenBy(p => p.Name)
                .ToList();

            foreach (IsoPiece piece in residuals.ToList())
            {
                if (piece is null) continue;
                if (_autoNestStopRequested) { lastFail = "stop"; break; }

                // Reset pose, in order of preference: the snapshot from the direct builder, then
                // the stored seed snapshot, and otherwise the piece's current pose.
                PieceNestSnapshot originalSnapshot = originalFreeSnapshots is not null && originalFreeSnapshots.TryGetValue(piece, out var orig)
                    ? orig
                    : (_lockedOriginalSeedSnapshots922 is not null && _lockedOriginalSeedSnapshots922.TryGetValue(piece, out var seed)
                        ? seed
                        : CapturePieceNestSnapshot(piece));

                bool has = false;
                double bestAngle = 0;
                Rect bestBounds = Rect.Empty;
                double bestScore = double.MaxValue;

                foreach (double angle in angles)
                {
                    // Each angle starts again from the same reset pose, so rotations do not add up
                    // across tries.
                    RestorePieceNestSnapshot(piece, originalSnapshot);
                    RotatePieceForNesting(piece, angle);
                    Rect b = piece.Bounds;
                    if (b.IsEmpty) continue;
                    // Any orientation taller than the usable column height is rejected.
                    if (b.Height > usableH + 0.25) continue;
                    // The lowest score wins, which favours narrow orientations and, on near ties,
                    // taller ones. For example, a 200x100 box scores 195, while the same piece
                    // turned to 100x200 scores 90 and is chosen.
                    double score = b.Width * 1.0 - b.Height * 0.05;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestAngle = angle;
                        bestBounds = b;
                        has = true;
                    }
                }

                // If no angle fits the column height, the flush stops. The remaining pieces stay
                // unplaced, so the final check fails and everything is rolled back.
                if (!has)
                {
                    RestorePieceNestSnapshot(piece, originalSnapshot);
                    lastFail = piece.Name + ":too-high-fast-column";
                    break;
                }

                // When the piece would pass below yMax, a new column opens to the right, moved by
                // the wider of the current column and this piece.
                if (y + bestBounds.Height > yMax + 0.01)
                {
                    x += Math.Max(colMaxWidth, bestBounds.Width) + colGap;
                    y = baseY + gap;
                    colMaxWidth = 0;
                }

                RestorePieceNestSnapshot(piece, originalSnapshot);
                RotatePieceForNesting(piece, bestAngle);
                MovePieceLeftTopTo(piece, x, y);

                // Se per sicurezza la bbox non rientra, apri una nuova colonna a destra. Mai tornare a sinistra.
                if (piece.Bounds.Bottom > yMax + 0.01 || piece.Bounds.Top < baseY + gap - 0.01)
                {
                    x += Math.Max(colMaxWidth, piece.Bounds.Width) + colGap;
                    y = baseY + gap;
                    colMaxWidth = 0;
                    MovePieceLeftTopTo(piece, x, y);
                }

                // Required width is the piece's right edge measured from the origin, plus the
                // larger of 80 and twice the gap. The area only ever grows here.
                double neededWidth = piece.Bounds.Right - baseX + Math.Max(80, gap * 2.0);
                if (neededWidth > _doc.PlacementArea.WidthMm + 0.01)
                    _doc.PlacementArea.WidthMm = neededWidth;

                if (!placed.Contains(piece)) placed.Add(piece);
                // The shared placed list is refreshed after every piece, so it always matches what
                // has been moved.
                _autoNestPlacedPieces = placed.ToList();
                _autoNestUnplacedPieces.Remove(piece);
                _parkingShelfPieces.Remove(piece);
                MarkPieceAsPlacedFromParkingShelf(piece);

                // The next piece in this column starts one row gap below this one, and the column
                // width tracks its widest member for the next column shift.
                y = piece.Bounds.Bottom + rowGap;
                colMaxWidth = Math.Max(colMaxWidth, piece.Bounds.Width);
                moved++;
                lastFail = $"{piece.Name}:ok-fast-column(angle={bestAngle:0.#})";
            }

            _autoNestPlacedPieces = placed.ToList();
            // Success needs all three checks: no residual left in the list, and an evaluation
            // reporting zero unplaced and zero collisions. Returning here skips the rollback, so
            // the widened area is kept.
            var eval = EvaluateCurrentNestingAlternative(0);
            if (_autoNestUnplacedPieces.Count == 0 && eval.UnplacedCount == 0 && eval.CollisionCount == 0)
            {
                int placedForLog = moved;
                double lengthForLog = eval.UsedLength;
                Application.Current.Dispatcher.BeginInvoke(() =>
                    Log($"PATCH 928 LOCKED FAST COLUMN FLUSH: residui completati, piazzati-residui={placedForLog}, L={lengthForLog:F0}, collisioni=0, fuori=0."), DispatcherPriority.Background);
                return true;
            }

            // Failure is logged once across calls, and control then falls through to the rollback
            // below.
            if (!_lockedLargeFastColumnFlushFailedLogged928)
            {
                _lockedLargeFastColumnFlushFailedLogged928 = true;
                int residui = _autoNestUnplacedPieces.Count;
                int coll = eval.CollisionCount;
                Application.Current.Dispatcher.BeginInvoke(() =>
                    Log($"PATCH 928 LOCKED FAST COLUMN FLUSH: fallito, residui={residui}, collisioni={coll}, ultimo={lastFail}; rollback e diagnostica."), DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the state is still rolled back after the
            // catch.
            if (!_lockedLargeFastColumnFlushFailedLogged928)
            {
                _lockedLargeFastColumnFlushFailedLogged928 = true;
                string msg = ex.GetType().Name;
                Application.Current.Dispatcher.BeginInvoke(() =>
                    Log("PATCH 928 LOCKED FAST COLUMN FLUSH: eccezione=" + msg + "; rollback e diagnostica."), DispatcherPriority.Background);
            }
        }

        // Rollback: the document snapshot is restored first, then the saved width is set back
        // explicitly, then the shelf is rebuilt in its old order.
        RestoreNestDocumentSnapshot(docBefore);
        _doc.PlacementArea.WidthMm = oldMaxWidth;
        _parkingShelfPieces.Clear();
        foreach (IsoPiece old in oldShelf) _parkingShelfPieces.Add(old);
        // The lists are reassigned to the copies taken at entry, not to the originals that this
        // method changed.
        _autoNestPlacedPieces = oldPlaced;
        _autoNestUnplacedPieces = oldUnplaced;
        return false;
    }
}
