/*
 * Runs one simple auto-nest attempt. It gathers the fixed pieces already on the sheet, orders the
 * unlocked parking-shelf pieces, and places them one by one with a bottom-left search. It stops
 * when all fit, time runs out, a pass places nothing, or the nest grows too long. The placed and
 * unplaced lists are shared window fields that the loop changes in place, and the final counts go
 * to _lastAutoNestPlaced and _lastAutoNestUnplaced. Two helpers pick a rotating subset of unlocked
 * pieces from a serial number, and check that a set of placed pieces has no out-of-area piece or
 * invalid pair.
 */
using Microsoft.Win32;
using PriveVia.Models;
using PriveVia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using Path = System.Windows.Shapes.Path;
using WpfClipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns up to takeCount unlocked in-area pieces chosen by serial. The last digit picks one
    /// of eight orderings, with 8 and 9 shuffling through rnd. The tens part shifts the starting
    /// point, so consecutive windows slide through the list.
    /// </summary>
    private List<IsoPiece> BuildLockedRollingRepackSelection911(List<IsoPiece> all, int serial, int takeCount, Random rnd)
    {
        var unlocked = all?.Where(p => p != null && !p.Locked && !PieceOutsidePlacementArea(p)).Distinct().ToList() ?? new List<IsoPiece>();
        // An empty candidate set or a non-positive request gives an empty list; otherwise
        // takeCount is clamped to 1 through the candidate count.
        if (unlocked.Count == 0 || takeCount <= 0) return new List<IsoPiece>();
        takeCount = Math.Max(1, Math.Min(takeCount, unlocked.Count));
        int mode = Math.Abs(serial) % 10;
        List<IsoPiece> ordered;
        if (mode == 0) ordered = unlocked.OrderBy(p => p.Bounds.Left).ThenBy(p => p.Bounds.Top).ToList();
        else if (mode == 1) ordered = unlocked.OrderByDescending(p => p.Bounds.Right).ThenBy(p => p.Bounds.Top).ToList();
        else if (mode == 2) ordered = unlocked.OrderBy(p => p.Bounds.Top).ThenBy(p => p.Bounds.Left).ToList();
        else if (mode == 3) ordered = unlocked.OrderByDescending(p => p.Bounds.Bottom).ThenBy(p => p.Bounds.Left).ToList();
        else if (mode == 4) ordered = unlocked.OrderByDescending(PieceArea).ThenByDescending(LongSide).ToList();
        else if (mode == 5) ordered = unlocked.OrderBy(PieceArea).ThenByDescending(p => p.Bounds.Right).ToList();
        else if (mode == 6)
        {
            // Mode 6 favours pieces nearest the mean horizontal centre and takes larger pieces
            // first on ties; mode 7 does the same vertically.
            double cx = unlocked.Average(p => p.Bounds.Left + p.Bounds.Width * 0.5);
            ordered = unlocked.OrderBy(p => Math.Abs((p.Bounds.Left + p.Bounds.Width * 0.5) - cx)).ThenByDescending(PieceArea).ToList();
        }
        else if (mode == 7)
        {
            double cy = unlocked.Average(p => p.Bounds.Top + p.Bounds.Height * 0.5);
            ordered = unlocked.OrderBy(p => Math.Abs((p.Bounds.Top + p.Bounds.Height * 0.5) - cy)).ThenByDescending(p => p.Bounds.Right).ToList();
        }
        else ordered = unlocked.OrderBy(_ => rnd.Next()).ToList();
        if (ordered.Count == 0) return new List<IsoPiece>();
        // Example: serial 23, takeCount 4 and 10 pieces give mode 3 (bottom edge descending),
        // window 2 and spread 2. Start is (2*2 + 23%10) % 10 = 7, so indices 7, 8, 9 and 0 are
        // taken.
        int window = Math.Max(0, serial / 10);
        int spread = Math.Max(1, Math.Max(1, takeCount) / 2);
        int start = (window * spread + serial % Math.Max(1, ordered.Count)) % ordered.Count;
        var selected = new List<IsoPiece>();
        // Walks the ordering circularly from start, skipping pieces already chosen, until
        // takeCount is reached or every entry has been visited.
        for (int step = 0; step < ordered.Count && selected.Count < takeCount; step++)
        {
            var p = ordered[(start + step) % ordered.Count];
            if (p != null && !selected.Contains(p)) selected.Add(p);
        }
        if (serial % 3 == 0 && selected.Count < takeCount)
        {
            // On serials divisible by three, any shortfall is topped up with the pieces reaching
            // furthest right.
            foreach (var p in unlocked.OrderByDescending(p => p.Bounds.Right))
            {
                if (!selected.Contains(p)) selected.Add(p);
                if (selected.Count >= takeCount) break;
            }
        }
        return selected;
    }

    /// <summary>
    /// Returns true only when a document is loaded and every piece is non-null, inside the
    /// placement area and clear of every other piece under the buffer; an empty list passes. Each
    /// unordered pair is tested once, so the cost grows with the square of the count.
    /// </summary>
    private bool ValidatePreseedPlacedPieces(List<IsoPiece> pieces, double buffer)
    {
        if (_doc == null) return false;
        foreach (var piece in pieces)
        {
            if (piece == null) return false;
            if (PieceOutsidePlacementArea(piece)) return false;
        }

        for (int i = 0; i < pieces.Count; i++)
        {
            for (int j = i + 1; j < pieces.Count; j++)
            {
                if (IsInvalidNestingPlacement(pieces[i], pieces[j], buffer, false))
                    return false;
            }
        }

        return true;
    }
    /// <summary>
    /// Resets the stop flag and rebuilds the placed and unplaced lists. It then either hands off to
    /// the locked direct builder or runs placement passes. _autoNestStoppedBecauseNoMoves ends true
    /// when the run stopped for lack of moves or an over-long layout.
    /// </summary>
    private void RunSimpleAutoNestLoop(NestingOptions options)
    {
        if (_doc == null)
            return;

        _autoNestStoppedBecauseNoMoves = false;

        // With preseeding, the seeded pieces plus the currently locked ones form the starting
        // obstacles, without duplicates; otherwise only the document's locked in-area pieces do.
        if (_autoNestUsePreseedPlacedPieces)
        {
            var currentLockedPieces = _doc.Pieces
                .Where(p => p != null && p.Locked && !PieceOutsidePlacementArea(p))
                .ToList();
            _autoNestPlacedPieces = _autoNestPreseedPlacedPieces
                .Concat(currentLockedPieces)
                .Where(p => p != null && !PieceOutsidePlacementArea(p))
                .Distinct()
                .ToList();
        }
        else
        {
            _autoNestPlacedPieces = _doc.Pieces
                .Where(p => p.Locked && !PieceOutsidePlacementArea(p))
                .ToList();
        }

        // Only unlocked shelf pieces are candidates, in the order BuildAlternativeNestOrder gives.
        _autoNestUnplacedPieces = BuildAlternativeNestOrder(_parkingShelfPieces
            .Where(p => p != null && !p.Locked));

        double avgArea = _autoNestUnplacedPieces.Count == 0
            ? 0
            : _autoNestUnplacedPieces.Average(PieceArea);

        // Pieces of at least 42% of the mean area count as big; a mean of 100 puts the cut at 42.
        // Big pieces keep the alternative order, and small ones go smallest first.
        var veryBig = _autoNestUnplacedPieces
            .Where(p => PieceArea(p) >= avgArea * 0.42)
            .ToList();

        var small = _autoNestUnplacedPieces
            .Where(p => PieceArea(p) < avgArea * 0.42)
            .OrderBy(PieceArea)
            .ToList();

        // Below attempt mode 17 the big-then-small order replaces the alternative order; higher
        // modes keep that order unchanged.
        if (_nestingAttemptMode < 17)
        {
            _autoNestUnplacedPieces = veryBig
                .Concat(small)
                .ToList();
        }

        double buffer = Math.Max(0, options.BufferMm);

        // Added on top of the buffer; a buffer of 1.5 gives a minGap of 1.7 for each placement.
        const double minGapInNesting = 0.2;

        // Locked pieces among the starting obstacles switch on the occupied-gate counters, which
        // are reset here so the closing summary covers only this run.
        bool lockedLargeActive = _autoNestPlacedPieces.Any(p => p != null && p.Locked);
        if (lockedLargeActive)
        {
            _lockedOccupiedGateGenerated909 = 0;
            _lockedOccupiedGateInsidePruned909 = 0;
            _lockedOccupiedGateHardTested909 = 0;
            _lockedOccupiedGateChosen909 = 0;
            LogNestingDiagnostic("PATCH 909 OCCUPIED GATE: active=si, route=locked-internal, no-go=placed-pieces, pre-score=si, full-hard-scan=si, quick-finish-quality=si, append-fallback=disabled.");
        }

        if (ShouldAbortLockedLargePostBestTrial931()) { _autoNestStoppedBecauseNoMoves = true; return; }
        // The direct builder is tried only with locked pieces present, no preseed, and unlocked
        // pieces in the document. The method also returns here when the builder fails but nothing
        // is unplaced or time is up, which skips the pass loop.
        if (lockedLargeActive && !_autoNestUsePreseedPlacedPieces && _doc?.Pieces?.Count(p => p != null && !p.Locked) > 0
            && (TryRunLockedLargeDirectBuilder919(options, buffer) || (_autoNestUnplacedPieces.Count == 0 || IsAutoNestTimeExpired())))
        {
            _lastAutoNestPlaced = _autoNestPlacedPieces.Count(p => !p.Locked);
            _lastAutoNestUnplaced = _autoNestUnplacedPieces.Count;
            RequestAutoNestUiRefresh(true);
            return;
        }

        while (!IsAutoNestTimeExpired() && _autoNestUnplacedPieces.Count > 0 && !ShouldAbortLockedLargePostBestTrial931())
        {
            bool placedAnyThisCycle = false;

            // Iterates a copy because placed pieces are removed from the live list during the
            // pass.
            var unplacedSnapshot = _autoNestUnplacedPieces.ToList();

            foreach (var piece in unplacedSnapshot)
            {
                if (ShouldAbortLockedLargePostBestTrial931()) break;
                if (IsAutoNestTimeExpired())
                    break;

                double minGap = buffer + minGapInNesting;
                bool placed = TryPlacePieceBottomLeft(piece, _autoNestPlacedPieces, options, minGap);

                if (placed)
                {
                    // The new piece becomes an obstacle for the rest of this pass.
                    _autoNestPlacedPieces.Add(piece);
                    _autoNestUnplacedPieces.Remove(piece);
                    MarkPieceAsPlacedFromParkingShelf(piece);

                    placedAnyThisCycle = true;

                    // From five placed pieces on, the run aborts when the used length exceeds the
                    // original width times 1.35, or 1.8 from mode 32; a width of 1000 allows 1350
                    // or 1800. This exit skips the final refresh and count update.
                    if (_autoNestPlacedPieces.Count >= 5)
                    {
                        double currentUsedLength = GetCurrentNestUsedLength();
                        double baselineLength = Math.Max(1, _originalPlacementWidth);
                        double maxAllowedLength = _nestingAttemptMode >= 32
                            ? baselineLength * 1.8
                            : baselineLength * 1.35;

                        if (currentUsedLength > maxAllowedLength)
                        {
                            _autoNestStoppedBecauseNoMoves = true;

                            Application.Current.Dispatcher.BeginInvoke(
                                new Action(() =>
                                {
                                    Log(LocalizationService.T("Nesting abort: alternativa scartata perché troppo lunga troppo presto."));
                                }),
                                System.Windows.Threading.DispatcherPriority.Background);

                            _autoNestStoppedBecauseNoMoves = true;
                            return;
                        }
                    }

                    RequestAutoNestUiRefresh(false);
                }
            }

            // A full pass with no placement stops the run as out of moves.
            if (!placedAnyThisCycle)
            {
                _autoNestStoppedBecauseNoMoves = true;
                break;
            }
        }

        // Pieces remain here without the stop flag only when the time check or the abort check
        // ended the loop.
        if (!_autoNestStoppedBecauseNoMoves && _autoNestUnplacedPieces.Count > 0)
        {
            // In modes 32 and up, the time check may report expiry while more than 50 ms remain
            // before the trial's hard end. The attempt deadline then moves to now plus 1.25 s,
            // capped at that hard end. With 3 s left it becomes now + 1.25 s; with 0.5 s left it
            // becomes the hard end.
            if (_nestingAttemptMode >= 32 && IsAutoNestTimeExpired() && DateTime.Now < _autoNestEndTime.AddMilliseconds(-50.0))
            {
                const double repackExtensionSeconds = 1.25;
                var extendedAttemptEnd = DateTime.Now.AddSeconds(repackExtensionSeconds);
                var trialHardEnd = _autoNestEndTime;
                _autoNestAttemptEndTime = extendedAttemptEnd < trialHardEnd ? extendedAttemptEnd : trialHardEnd;
            }

            // The retry runs only if the time check no longer reports expiry.
            if (!IsAutoNestTimeExpired())
                RetryUnplacedPieces(options, buffer);
        }

        RequestAutoNestUiRefresh(true);

        if (lockedLargeActive && IsNestingDiagnosticLoggingEnabled831())
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Log($"PATCH 909 OCCUPIED GATE SUMMARY: generated={_lockedOccupiedGateGenerated909}, inside-pruned={_lockedOccupiedGateInsidePruned909}, hard-tested={_lockedOccupiedGateHardTested909}, chosen={_lockedOccupiedGateChosen909}.");
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        // Locked pieces are left out of the placed count.
        _lastAutoNestPlaced = _autoNestPlacedPieces.Count(p => !p.Locked);
        _lastAutoNestUnplaced = _autoNestUnplacedPieces.Count;
    }
}
