/*
 * Helps the auto-nesting loop when a route has locked pieces. It decides when to stop trying
 * further alternatives and roll the document back to the best result, snapshots piece positions,
 * nudges unlocked pieces toward the origin, and tries to place the leftover pieces of a short but
 * incomplete alternative. Snapshot and restore work together with the parking shelf and the placed
 * and unplaced lists: repair captures the document and the shelf first, and puts both back
 * whenever it returns no better result. Log calls are queued on the dispatcher at background
 * priority so the calling path does not wait on them.
 */
using PriveVia.Models;
using PriveVia.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// The route counts as locked when any document piece is locked; a null document or any
    /// exception gives false.
    /// </summary>
    private bool IsLockedFinalRoute937()
    {
        try
        {
            return _doc?.Pieces?.Any(p => p != null && p.Locked) == true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The trace is written only on locked routes, and the empty catch keeps a logging failure away
    /// from the caller.
    /// </summary>
    private void LogLockedFinalTrace937(string message)
    {
        try
        {
            if (!IsLockedFinalRoute937()) return;
            Log("PATCH 937 LOCKED FINAL TRACE: " + message);
        }
        catch
        {
            // Trace diagnostica: non deve mai alterare il nesting o interrompere il path.
        }
    }

    /// <summary>
    /// Null options count as 120 s of thinking time. The proportional part is clamped to the range
    /// 4–6, so the sum stays at or below 24 and the outer Max returns 24. For example, 120 s gives
    /// 7.5, clamped to 6, plus 18, which is 24; 32 s gives 2, raised to 4, plus 18, which is 22,
    /// lifted to 24.
    /// </summary>
    private double GetLockedLargeSafeCloseReserveSeconds935(NestingOptions options)
    {
        double thinkingSeconds = options != null ? Math.Max(1.0, options.ThinkingTimeSeconds) : 120.0;
        double proportionalReserve = Math.Max(4.0, Math.Min(6.0, thinkingSeconds / 16.0));
        return Math.Max(24.0, proportionalReserve + 18.0);
    }

    private bool ShouldSafeCloseLockedLargePostBest935(bool lockedLargeFirstCompleteRoute920,
        NestingAlternativeResult best,
        NestingOptions options,
        int nextAttemptNumber)
    {
        if (!lockedLargeFirstCompleteRoute920 || best == null) return false;
        // This is negative once _autoNestEndTime has passed, which also triggers the close.
        double remainingSeconds = (_autoNestEndTime - DateTime.Now).TotalSeconds;
        double reserveSeconds = GetLockedLargeSafeCloseReserveSeconds935(options);
        if (remainingSeconds >= reserveSeconds) return false;

        // The flag makes the message appear once per run. Two other logged flags are set too, so
        // their messages are treated as already written.
        if (!_lockedLargeSafeCloseLogged935)
        {
            _lockedLargeSafeCloseLogged935 = true;
            _lockedLargeNoLateAttemptLogged933 = true;
            _lockedLargeFinalReserveLogged934 = true;
            // The length is copied into a local so the queued log lambda does not read best later.
            double bestLength = best.UsedLength;
            LogLockedCloseReason939("safe-close-before-alt", nextAttemptNumber, best, -1, remainingSeconds,
                $"reserve={reserveSeconds:F1}s");
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Log($"PATCH 935 LOCKED SAFE CLOSE: tempo residuo {remainingSeconds:F1}s < riserva {reserveSeconds:F1}s; salto ALT {nextAttemptNumber} prima di restore/repack/mode e applico la best valida L={bestLength:F0}.");
            }), DispatcherPriority.Background);
        }
        // Returns true on every call below the reserve, not only the first one.
        return true;
    }

    /// <summary>
    /// tracePhaseWatch932 is used without a null check, so callers must pass a stopwatch even when
    /// tracing is off. Restarting it limits the traced time to this restore.
    /// </summary>
    private void RestoreLockedPostBestTrialToBest936(NestingAlternativeResult best,
        int attemptLogNumber,
        bool tracePostBest932,
        Stopwatch tracePhaseWatch932,
        string reason)
    {
        if (best == null) return;
        tracePhaseWatch932.Restart();
        RestoreNestDocumentSnapshot(best.Snapshot);
        _parkingShelfPieces.Clear();
        // The shelf is rebuilt from the best result's unplaced pieces, with nulls and duplicates
        // dropped.
        foreach (IsoPiece p in best.UnplacedPieces.Where(p => p != null).Distinct())
            _parkingShelfPieces.Add(p);
        // Placed pieces are derived rather than restored: every piece that is neither shelved nor
        // outside the placement area.
        _autoNestPlacedPieces = _doc == null
            ? new List<IsoPiece>()
            : _doc.Pieces.Where(p => !_parkingShelfPieces.Contains(p) && !PieceOutsidePlacementArea(p)).ToList();
        _autoNestUnplacedPieces = _parkingShelfPieces.ToList();
        _autoNestStoppedBecauseNoMoves = false;
        _lockedSuppressTrialUiRefresh912 = false;
        if (tracePostBest932)
            LogLockedTimingTrace932($"ALT {attemptLogNumber} {reason}-restore-best END ms={tracePhaseWatch932.ElapsedMilliseconds}");
    }

    /// <summary>
    /// Holds one snapshot per piece, keyed by reference; it is empty when there is no document.
    /// </summary>
    private Dictionary<IsoPiece, PieceNestSnapshot> CaptureNestDocumentSnapshot()
    {
        Dictionary<IsoPiece, PieceNestSnapshot> snap = new();
        if (_doc == null) return snap;
        foreach (IsoPiece p in _doc.Pieces)
            snap[p] = CapturePieceNestSnapshot(p);
        return snap;
    }

    /// <summary>
    /// Each unlocked piece moves left, then down in Y, in steps of 0.5 up to 3.0. For example, d
    /// runs 0, 0.5 … 2.5, which is six steps. Any step that collides or leaves the area is undone
    /// and ends that direction.
    /// </summary>
    private void RunSafeMicroCompact(NestingOptions options)
    {
        if (_doc == null) return;
        double step = 0.5;
        double maxShift = 3.0; // piccolo, sicuro.

        // ToList fixes the rightmost-first order before the offsets start changing.
        foreach (IsoPiece p in _doc.Pieces.Where(p => !p.Locked).OrderByDescending(p => p.OffsetX).ToList())
        {
            double originalX = p.OffsetX;
            double originalY = p.OffsetY;

            for (double d = 0; d + step <= maxShift; d += step)
            {
                p.OffsetX -= step;
                UpdateAllCollisions();
                if (p.HasCollision || PieceOutsidePlacementArea(p))
                {
                    p.OffsetX += step;
                    break;
                }
            }

            for (double d = 0; d + step <= maxShift; d += step)
            {
                p.OffsetY -= step;
                UpdateAllCollisions();
                if (p.HasCollision || PieceOutsidePlacementArea(p))
                {
                    p.OffsetY += step;
                    break;
                }
            }

            // If the combined X and Y move still conflicts, the piece goes back to its starting
            // position.
            UpdateAllCollisions();
            if (p.HasCollision || PieceOutsidePlacementArea(p))
            {
                p.OffsetX = originalX;
                p.OffsetY = originalY;
            }
        }

        UpdateAllCollisions();
    }

    private NestingAlternativeResult? TryRepairPromisingIncompleteAlternative(NestingOptions options, NestingAlternativeResult candidate, NestingAlternativeResult best, int attemptLogNumber)
    {
        if (_doc == null || candidate == null || best == null) return null;
        if (candidate.CollisionCount > 0) return null;
        // Only candidates with no collisions and one to four unplaced pieces qualify. The
        // candidate must also beat best by at least 60: with best at 2000, 1930 qualifies and 1950
        // does not.
        if (candidate.UnplacedCount <= 0 || candidate.UnplacedCount > 4) return null;
        if (candidate.UsedLength >= best.UsedLength - 60.0) return null;

        Dictionary<IsoPiece, PieceNestSnapshot> originalSnap = CaptureNestDocumentSnapshot();
        List<IsoPiece> originalShelf = _parkingShelfPieces.ToList();
        try
        {
            double gap = Math.Max(0.0, options.BufferMm);
            // Aims placement at 0.5 short of best's length from the origin, with a floor of 1.
            double targetAlignedMaxX = _doc.PlacementArea.OriginX + Math.Max(1.0, best.UsedLength - 0.5);

            HashSet<IsoPiece> shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces);
            // Picks unlocked pieces that are shelved or outside the area, largest area first, then
            // longest side, capped at four.
            List<IsoPiece> repairPieces = _doc.Pieces
                .Where(p => p != null && !p.Locked && (shelfSet.Contains(p) || PieceOutsidePlacementArea(p)))
                .Distinct()
                .OrderByDescending(PieceArea)
                .ThenByDescending(LongSide)
                .Take(4)
                .ToList();
            if (repairPieces.Count == 0 || repairPieces.Count > 4) return null;
            foreach (IsoPiece p in repairPieces) _parkingShelfPieces.Remove(p);

            foreach (IsoPiece piece in repairPieces)
            {
                // Timeouts and failed placements throw, so every failure goes through the catch
                // into the restore below.
                if (ShouldAbortLockedLargePostBestTrial931() || IsAutoNestTimeExpired()) throw new OperationCanceledException();
                MovePieceLeftTopTo(piece, _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 1500.0, _doc.PlacementArea.OriginY + 1500.0);
                // Obstacles are the other pieces that are inside the area and not shelved.
                List<IsoPiece> roomPieces = _doc.Pieces
                    .Where(p => !ReferenceEquals(p, piece)
                                && (!repairPieces.Contains(p) || !PieceOutsidePlacementArea(p))
                                && !_parkingShelfPieces.Contains(p)
                                && !PieceOutsidePlacementArea(p))
                    .ToList();
                if (!TryPlacePieceInExistingHoles(piece, roomPieces, options, gap, targetAlignedMaxX, targetAlignedMaxX + 1000.0, _doc.PlacementArea.OriginX, true)
                    || PieceOutsidePlacementArea(piece)
                    || PieceHasAnyCollision(piece))
                {
                    throw new InvalidOperationException("repair failed");
                }
                _parkingShelfPieces.Remove(piece);
            }

            NestingAlternativeResult repaired = EvaluateCurrentNestingAlternative(candidate.AttemptIndex);
            // The result is accepted only if it is complete, collision-free and shorter than best
            // by more than 0.5.
            if (repaired.UnplacedCount == 0 && repaired.CollisionCount == 0 && repaired.UsedLength < best.UsedLength - 0.5)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ShouldSuppressLateLockedPostBestLog938("Nesting DEBUG alternativa")) return;
                    Log(string.Format(PriveVia.Services.LocalizationService.T("Nesting alternativa {0}: repair riuscito, lunghezza={1:F0} mm."), attemptLogNumber, repaired.UsedLength));
                }), DispatcherPriority.Background);
                // On success the document keeps the repaired layout and the shelf no longer holds
                // the repair pieces.
                return repaired;
            }
        }
        catch
        {
            // ignorato: riportiamo la prova candidata originale e passiamo alla prossima alternativa.
        }
        // Reached on exception, cancellation or no gain: positions and the shelf return to their
        // state before the repair.
        RestoreNestDocumentSnapshot(originalSnap);
        _parkingShelfPieces.Clear();
        foreach (IsoPiece p in originalShelf) _parkingShelfPieces.Add(p);
        return null;
    }
}
