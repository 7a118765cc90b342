/*
 * Prepares a local repack of the current layout. It picks a small subset of unlocked pieces whose
 * size and selection rule rotate with the attempt number, parks them on a shelf outside the
 * placement area, and compacts the remaining pieces when no locked piece sits inside the area. It
 * then stores the pieces left in place in _autoNestPreseedPlacedPieces and sets
 * _autoNestUsePreseedPlacedPieces. When a valid locked piece exists, it uses a locked-aware
 * window, lets BuildLockedRollingRepackSelection911 choose the pieces and skips compaction.
 * Snapshots of every movable piece are taken before anything moves, so the layout can be rolled
 * back if compaction throws or the preseed fails ValidatePreseedPlacedPieces.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using PriveVia.Models;
using Microsoft.Win32;
using WpfPoint = System.Windows.Point;
using WpfVector = System.Windows.Vector;
using WpfSize = System.Windows.Size;
using WpfRect = System.Windows.Rect;
using WpfLine = System.Windows.Shapes.Line;
using WpfPath = System.Windows.Shapes.Path;
using WpfColor = System.Windows.Media.Color;
using WpfPixelFormat = System.Windows.Media.PixelFormat;
using WpfGeometry = System.Windows.Media.Geometry;
using WpfWindow = System.Windows.Window;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfPointCollection = System.Windows.Media.PointCollection;
using WpfPixelFormats = System.Windows.Media.PixelFormats;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingImage = System.Drawing.Image;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;
using WpfFontStyles = System.Windows.FontStyles;
using WpfFontWeights = System.Windows.FontWeights;
using WpfFontStyle = System.Windows.FontStyle;
using WpfFontWeight = System.Windows.FontWeight;
using IOPath = System.IO.Path;

namespace PriveVia;

public partial class MainWindow : Window
{
        private void PrepareLocalRepackFromBest(
        NestingAlternativeResult best,
        int attempt,
        NestingOptions options)
    {
        // Returns without touching any state, including the parking shelf and the preseed fields.
        if (_doc == null || best == null)
            return;

        // Scegliamo un piccolo bacino di PEZZI NON BLOCCATI per ripulire
        // i vuoti rimasti attorno ai locked.
        var currentMovable = _doc.Pieces
            .Where(p => p != null && !p.Locked)
            .ToList();

        if (currentMovable.Count == 0)
            return;

        // A locked piece counts as an anchor only while it lies inside the placement area. This
        // one flag switches the window sizes, the selection rule and whether compaction runs.
        bool hasCurrentValidLockedAnchor = _doc.Pieces.Any(p =>
            p != null && p.Locked && !PieceOutsidePlacementArea(p));

        // With no valid locked anchor, up to three movable pieces are held back as anchors: the
        // largest by area, with ties broken by the longer side. The selection filters below keep
        // them out of the chosen set. With valid locked pieces the set is empty.
        var protectedAnchors = hasCurrentValidLockedAnchor
            ? new HashSet<IsoPiece>()
            : currentMovable
                .OrderByDescending(PieceArea)
                .ThenByDescending(p => LongSide(p))
                .Take(Math.Min(3, currentMovable.Count))
                .ToHashSet();

        // Attempts are treated as 1-based, and values below 1 map to index 0. The seed depends
        // only on _deterministicNestSeed and the attempt, so repeating an attempt gives the same
        // random order in the fallback mode.
        int attemptIndex = Math.Max(0, attempt - 1);
        var rnd = new Random(_deterministicNestSeed + attemptIndex * 7919 + 84031);

        // Default window: at least 3 pieces, at most 6 or half the movable pieces. For example,
        // with 10 movable pieces min=3 and max=5, so attempts 1,2,3,4 give rollingCount 3,4,5,3.
        int minCount = Math.Min(3, currentMovable.Count);
        int maxCount = Math.Min(6, Math.Max(minCount, currentMovable.Count / 2));
        int rollingCount = Math.Min(currentMovable.Count, minCount + (attemptIndex % Math.Max(1, maxCount - minCount + 1)));

        if (hasCurrentValidLockedAnchor)
        {
            // PATCH 910 + 940 LOCKED LARGE: se ci sono locked, repack rapido
            // e locked esclusi dal no-go. Finestra rolling: 6..20 pezzi su
            // <40 pezzi, 6..14 su >=40 pezzi.
            int lockedMinCount910 = Math.Min(currentMovable.Count, Math.Max(6, Math.Min(12, (int)Math.Ceiling(currentMovable.Count * 0.25))));
            // The locked window starts at a quarter of the movable pieces, clamped to 6..12. Its
            // top is 58% of the pieces, capped at 20 and never below the start, and both ends are
            // capped by the count. For example, 20 movable pieces give 6..12.
            int lockedMaxCount910 = Math.Min(currentMovable.Count, Math.Max(lockedMinCount910, Math.Min(20, (int)Math.Ceiling(currentMovable.Count * 0.58))));

            if (currentMovable.Count >= 40)
            {
                // On large layouts the window narrows. For example, 50 movable pieces give
                // ceil(7)=7 at the start and ceil(11)=11 at the top, so the window is 7..11.
                lockedMinCount910 = Math.Min(currentMovable.Count, Math.Max(6, Math.Min(10, (int)Math.Ceiling(currentMovable.Count * 0.14))));
                lockedMaxCount910 = Math.Min(
                    currentMovable.Count,
                    Math.Max(
                        lockedMinCount910,
                        Math.Min(14, (int)Math.Ceiling(currentMovable.Count * 0.22))));

                // PATCH 940: oltre il plateau il worker diventa conservativo:
                // solo rolling repack stretto, 4..8 pezzi.
                if (_lockedLargePlateauRecoveryGeneration940 > 0 ||
                    _lockedLargeInvalidPostBestStreak940 >= 4)
                {
                    // Conservative window once plateau recovery is active or the invalid streak
                    // reaches 4. For example, 50 pieces give max(4, ceil(3.5)=4)=4 and min(8,
                    // 6)=6, so the window is 4..6.
                    lockedMinCount910 = Math.Min(currentMovable.Count, Math.Max(4, Math.Min(6, (int)Math.Ceiling(currentMovable.Count * 0.07))));
                    lockedMaxCount910 = Math.Min(
                        currentMovable.Count,
                        Math.Max(
                            lockedMinCount910,
                            Math.Min(8, (int)Math.Ceiling(currentMovable.Count * 0.12))));

                    // The flag keeps this message to one per run of the flag. The log call is
                    // queued on the application dispatcher at Background priority rather than made
                    // inline.
                    if (!_lockedLargePlateauRecoveryWindowLogged940)
                    {
                        _lockedLargePlateauRecoveryWindowLogged940 = true;
                        Application.Current.Dispatcher.BeginInvoke(() =>
                        {
                            Log($"PATCH 940 LOCKED RECOVERY WINDOW: local-repack conservativo attivo, finestra={lockedMinCount910}-{lockedMaxCount910} pezzi; continuo finche resta tempo utile.");
                        }, DispatcherPriority.Background);
                    }
                }
            }

            // Cycles through every size from the locked minimum to the maximum as the attempt
            // grows, wrapping after the last size.
            rollingCount = Math.Min(
                currentMovable.Count,
                lockedMinCount910 + (attemptIndex % Math.Max(1, lockedMaxCount910 - lockedMinCount910 + 1)));
        }

        // Safe because the method returned earlier when there were no movable pieces.
        double rightEdge = currentMovable.Max(p => p.Bounds.Right);

        // Take only a small right-fringe band first. This turns the run from a full layout rewrite
        // into a compact local repack where blocked pieces stay as anchors/blockers.
        double bandWidth = 180.0 + (attemptIndex % 4) * 70.0;
        // The band width cycles 180, 250, 320, 390 over consecutive attempts. Pieces come ordered
        // from the rightmost, and ties go to the higher one.
        var rightBand = currentMovable
            .Where(p => p.Bounds.Right >= rightEdge - bandWidth)
            .OrderByDescending(p => p.Bounds.Right)
            .ThenBy(p => p.Bounds.Top)
            .ToList();

        // Fallback when the band catches fewer than two pieces: take the rightmost max(2,
        // rollingCount) pieces instead.
        if (rightBand.Count < Math.Min(2, currentMovable.Count))
        {
            rightBand = currentMovable
                .OrderByDescending(p => p.Bounds.Right)
                .Take(Math.Max(2, rollingCount))
                .ToList();
        }

        // Without locked anchors, six selection rules rotate with the attempt. Modes 0–4 are
        // handled explicitly, and mode 5 falls through to the seeded random pool.
        int rollingMode = attemptIndex % 6;
        double avgArea = currentMovable.Count > 0 ? currentMovable.Average(PieceArea) : 0.0;

        // The lambda lets each mode return early. Its result is filtered and topped up below.
        List<IsoPiece> selected = ((Func<List<IsoPiece>>)(() => {
            if (hasCurrentValidLockedAnchor)
            {
                var lockedPhasePool = BuildLockedRollingRepackSelection911(currentMovable, attemptIndex, rollingCount, rnd);
                rollingMode = 900 + (attemptIndex % 10);
                return lockedPhasePool;
            }

            // Mode 0 looks for smaller-than-average pieces (at most 90% of mean area) in a right
            // zone at least 420 wide. It takes 4 to 6 of them. If fewer than 4 qualify, it takes
            // the rightmost non-anchors instead, preferring smaller ones on ties.
            if (rollingMode == 0)
            {
                var interiorPool = currentMovable
                    .Where(p => !protectedAnchors.Contains(p))
                    .Where(p => p.Bounds.Right >= rightEdge - Math.Max(420.0, bandWidth * 2.2))
                    .Where(p => PieceArea(p) <= avgArea * 0.90)
                    .OrderByDescending(p => p.Bounds.Right)
                    .ThenBy(p => p.Bounds.Top)
                    .Take(Math.Max(4, Math.Min(6, rollingCount)))
                    .ToList();

                if (interiorPool.Count < 4)
                {
                    interiorPool = currentMovable
                        .Where(p => !protectedAnchors.Contains(p))
                        .OrderByDescending(p => p.Bounds.Right)
                        .ThenBy(p => PieceArea(p))
                        .Take(Math.Max(4, Math.Min(6, rollingCount)))
                        .ToList();
                }

                return interiorPool;
            }

            if (rollingMode == 1)
            {
                // Mode 1 takes the rightmost non-anchor pieces.
                return currentMovable
                    .Where(p => !protectedAnchors.Contains(p))
                    .OrderByDescending(p => p.Bounds.Right)
                    .Take(rollingCount)
                    .ToList();
            }

            if (rollingMode == 2)
            {
                // Mode 2 takes half the window (at least 2) from the right band and fills the rest
                // with the smallest remaining pieces. Neither part excludes anchors here; the
                // filter after the lambda removes them.
                var right = rightBand.Take(Math.Max(2, rollingCount / 2)).ToList();
                var rest = currentMovable
                    .Where(p => !right.Contains(p))
                    .OrderBy(PieceArea)
                    .ThenByDescending(p => p.Bounds.Right)
                    .Take(Math.Max(0, rollingCount - right.Count))
                    .ToList();
                return right.Concat(rest).Distinct().ToList();
            }

            if (rollingMode == 3)
            {
                // Same column/band around the rightmost piece, to rebalance locally.
                var seed = currentMovable.OrderByDescending(p => p.Bounds.Right).First();
                var seedRect = seed.Bounds;
                double centerY = seedRect.Top + seedRect.Height / 2.0;
                return currentMovable
                    .Where(p => !protectedAnchors.Contains(p))
                    .OrderBy(p => Math.Abs(p.Bounds.Top + p.Bounds.Height / 2.0 - centerY))
                    .ThenByDescending(p => p.Bounds.Right)
                    .Take(rollingCount)
                    .ToList();
            }

            if (rollingMode == 4)
            {
                // Mode 4 takes half the window from the right band and fills the rest with the
                // largest remaining pieces by area, then by longest side.
                var right = rightBand.Take(Math.Max(2, rollingCount / 2)).ToList();
                var tallSmall = currentMovable
                    .Where(p => !right.Contains(p))
                    .OrderByDescending(PieceArea)
                    .ThenByDescending(p => Math.Max(p.Bounds.Width, p.Bounds.Height))
                    .Take(Math.Max(0, rollingCount - right.Count))
                    .ToList();
                return right.Concat(tallSmall).Distinct().ToList();
            }

            // Mode 5 shuffles, with the seeded generator, the non-anchor pieces in a right zone at
            // least 500 wide. If that yields fewer than minCount pieces, it takes the rightmost
            // non-anchors instead.
            var localPool = currentMovable
                .Where(p => !protectedAnchors.Contains(p))
                .Where(p => p.Bounds.Right >= rightEdge - Math.Max(500.0, bandWidth * 2.5))
                .OrderBy(_ => rnd.Next())
                .Take(rollingCount)
                .ToList();

            if (localPool.Count < minCount)
            {
                localPool = currentMovable
                    .Where(p => !protectedAnchors.Contains(p))
                    .OrderByDescending(p => p.Bounds.Right)
                    .Take(rollingCount)
                    .ToList();
            }

            return localPool;
        }))();

        // Removes anchors that modes 2 and 4 or the locked selector may have included.
        selected = selected
            .Where(p => !protectedAnchors.Contains(p))
            .ToList();

        if (selected.Count == 0)
            return;

        // Tops up a short selection with pieces taken in right-edge order from all movable pieces.
        // Distinct keeps pieces already chosen from counting twice.
        if (selected.Count < rollingCount)
        {
            selected = selected
                .Concat(currentMovable.OrderByDescending(p => p.Bounds.Right))
                .Distinct()
                .Take(rollingCount)
                .ToList();
        }

        // Shelf/parking: selected pieces leave the placement area only as pool shelf,
        // not as a real cut zone and not as locked anchors.
        _parkingShelfPieces.Clear();
        // The shelf set is rebuilt on each call, so it holds only this attempt's selection.
        foreach (var p in selected)
            _parkingShelfPieces.Add(p);

        // A null options object or a negative buffer both become 0.
        double bufferMm = Math.Max(0.0, options?.BufferMm ?? 0.0);
        // Captured before any move, so a rollback restores the positions each piece had at entry,
        // including the selected pieces.
        var oldSnapshots = currentMovable.ToDictionary(p => p, p => CapturePieceNestSnapshot(p));
        bool hasLockedValidAnchorForShelf920 =
            _doc.Pieces.Any(p => p != null && p.Locked && !PieceOutsidePlacementArea(p));

        // Parked pieces are stacked 60 apart, starting 1500 right of and 1500 below the placement
        // origin. For example, the third piece goes to safeY + 120.
        double safeX = _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 1500;
        double safeY = _doc.PlacementArea.OriginY + 1500;
        int shelfSlot = 0;
        foreach (var p in selected)
        {
            MovePieceLeftTopTo(p, safeX, safeY + shelfSlot * 60.0);
            shelfSlot++;
        }

        try
        {
            if (hasLockedValidAnchorForShelf920)
            {
                if (!_lockedLocalRepackNoCompactLogged910)
                {
                    _lockedLocalRepackNoCompactLogged910 = true;
                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        Log("PATCH 911 LOCKED LOCAL REPACK: compact/shake fissi saltato; locked inclusi nel no-go; finestra rolling su pezzi non bloccati.");
                    }, DispatcherPriority.Background);
                }
            }
            else
            {
                // Compaction runs in a fixed order: vertical, horizontal, micro, then horizontal
                // again. Only the pieces still in the area take part, because the selected ones
                // are already parked.
                CompactLayoutVertically(bufferMm);
                CompactLayout(bufferMm);
                // PATCH 920: solo layout senza locked valido puo' usare shake.
                // Con locked validi il worker resta conservativo e incrementale.
                MicroCompactLayout(bufferMm);
                CompactLayout(bufferMm);
            }
        }
        catch
        {
            // Se qualcosa va storto, restore dei transform.
            foreach (var kv in oldSnapshots)
                RestorePieceNestSnapshot(kv.Key, kv.Value);
        }

        // Only locked pieces inside the area are kept as fixed placements.
        var preservedLocked = _doc.Pieces
            .Where(p => p != null && p.Locked && !PieceOutsidePlacementArea(p))
            .ToList();
        // Checked after compaction, so any piece compaction left outside the area is dropped from
        // the preseed.
        var preservedMovable = currentMovable
            .Where(p => !selected.Contains(p) && !PieceOutsidePlacementArea(p))
            .ToList();

        _autoNestPreseedPlacedPieces = preservedMovable.Concat(preservedLocked).Distinct().ToList();
        // If the kept placement fails validation with the buffer, the compacted result is
        // discarded. The method restores the entry layout, re-parks the same selected pieces and
        // rebuilds the preseed from the restored positions.
        if (!ValidatePreseedPlacedPieces(_autoNestPreseedPlacedPieces, bufferMm))
        {
            // Preseed non valido: ripristina il layout di partenza, riparcheggia
            // i pezzi selezionati e procede con i soli placed fissati.
            foreach (var kv in oldSnapshots)
                RestorePieceNestSnapshot(kv.Key, kv.Value);

            shelfSlot = 0;
            foreach (var p in selected)
            {
                MovePieceLeftTopTo(p, safeX, safeY + shelfSlot * 60.0);
                shelfSlot++;
            }
            preservedMovable = currentMovable
                .Where(p => !selected.Contains(p) && !PieceOutsidePlacementArea(p))
                .ToList();
            _autoNestPreseedPlacedPieces = preservedMovable.Concat(preservedLocked).Distinct().ToList();
        }

        // Set on both paths, whether or not the compacted preseed passed validation.
        _autoNestUsePreseedPlacedPieces = true;
    }
}
