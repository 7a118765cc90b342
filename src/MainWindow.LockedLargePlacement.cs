/*
 * Finds a position for one piece inside the document's placement area, for the locked "large"
 * nesting mode. For each allowed angle it builds candidate top-left points: free gaps in
 * horizontal bands (overtime only), points aligned to the edges of placed pieces, skyline points
 * and a coarse grid. It drops points that roughly overlap placed pieces, then tests each one for
 * bounds, locked solids and collisions under a wall-clock watchdog. While the overtime flag is
 * set, the width helpers only ever grow PlacementArea.WidthMm from the rightmost placed edge.
 * Separate helpers retry unplaced pieces bottom-left and judge deep rectangle overlaps.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using PriveVia.Models;
using PriveVia.Services;
using System.Collections.Generic;
using System.Text.Json;
using Point = System.Windows.Point;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Makes sure there is room to the right of the rightmost placed piece for this piece, acting
    /// only while the overtime flag is set and never shrinking the width. Example: origin 0,
    /// rightmost edge 1000, piece width 100, buffer 5: extra is max(420, 240+40) = 420, so required
    /// is 1420, and a WidthMm of 1200 becomes 1420.
    /// </summary>
    private void EnsureLockedLargeDirectWorkingWidth924(IsoPiece piece, double buffer)
    {
        if (_doc == null || piece == null || !_lockedFirstCompleteOvertimeActive920) return;
        try
        {
            double placedMaxX = _doc.PlacementArea.OriginX;
            if (_autoNestPlacedPieces != null && _autoNestPlacedPieces.Count > 0)
            {
                // DefaultIfEmpty keeps Max from throwing when every entry is null or has empty
                // bounds; the origin fallback reduces the required width to extraWidth alone.
                placedMaxX = _autoNestPlacedPieces
                    .Where(p => p != null && !p.Bounds.IsEmpty)
                    .Select(p => p.Bounds.Right)
                    .DefaultIfEmpty(_doc.PlacementArea.OriginX)
                    .Max();
            }
            double pieceWidth = Math.Max(1.0, piece.Bounds.Width);
            double extraWidth = Math.Max(420.0, pieceWidth * 2.4 + Math.Max(0.0, buffer) * 8.0);
            double requiredWidth = placedMaxX - _doc.PlacementArea.OriginX + extraWidth;
            // The 0.01 mm tolerance avoids rewriting the width for rounding-level differences.
            if (requiredWidth > _doc.PlacementArea.WidthMm + 0.01)
            {
                _doc.PlacementArea.WidthMm = requiredWidth;
                // While this flag stays set, the message is sent only for the first widening.
                if (!_lockedLargeQualityContinuationLogged924)
                {
                    _lockedLargeQualityContinuationLogged924 = true;
                    // Copied to a local so the queued message shows the width at this moment, not
                    // a later value.
                    double widthForLog = _doc.PlacementArea.WidthMm;
                    // Log is queued on the application dispatcher at Background priority instead
                    // of being called inline.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => Log($"PATCH 924 LOCKED QUALITY CONTINUATION: estendo larghezza di lavoro a {widthForLog:F0} mm per completare senza fallback in fila.")), DispatcherPriority.Background);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Widens the area for a whole set of residual pieces, with a larger margin and no log message:
    /// max(900, 3 × widest residual + 12 × buffer). An empty or all-empty set counts as width 300,
    /// giving at least 900. Example: widest 400, buffer 2 gives 1224 mm past the rightmost placed
    /// edge.
    /// </summary>
    private void ExpandLockedLargeDirectWorkingWidth924(IEnumerable<IsoPiece> residualPieces, double buffer)
    {
        if (_doc == null || residualPieces == null || !_lockedFirstCompleteOvertimeActive920) return;
        try
        {
            double placedMaxX = _doc.PlacementArea.OriginX;
            if (_autoNestPlacedPieces != null && _autoNestPlacedPieces.Count > 0)
            {
                placedMaxX = _autoNestPlacedPieces
                    .Where(p => p != null && !p.Bounds.IsEmpty)
                    .Select(p => p.Bounds.Right)
                    .DefaultIfEmpty(_doc.PlacementArea.OriginX)
                    .Max();
            }
            double maxResidualWidth = residualPieces
                .Where(p => p != null && !p.Bounds.IsEmpty)
                .Select(p => Math.Max(1.0, p.Bounds.Width))
                .DefaultIfEmpty(300.0)
                .Max();
            double extraWidth = Math.Max(900.0, maxResidualWidth * 3.0 + Math.Max(0.0, buffer) * 12.0);
            double requiredWidth = placedMaxX - _doc.PlacementArea.OriginX + extraWidth;
            if (requiredWidth > _doc.PlacementArea.WidthMm + 0.01)
            {
                _doc.PlacementArea.WidthMm = requiredWidth;
            }
        }
        catch { }
    }

    /// <summary>
    /// On success the piece is left rotated and moved to the found spot, and failReason is "ok";
    /// adding it to placedPieces is the caller's job. On every failure after the snapshot, the
    /// snapshot is restored and failReason says why. placedPieces must not be null, because its
    /// Count is read directly.
    /// </summary>
    private bool TryPlaceLockedLargeDirectPiece919(IsoPiece piece, List<IsoPiece> placedPieces, NestingOptions options, double buffer, out string failReason)
    {
        // Default reason, kept by the early return when there is no document or piece.
        failReason = "no-candidate";
        if (_doc == null || piece == null) return false;

        var snapshot = CapturePieceNestSnapshot(piece);
        // The lower limits include the buffer, but the far limits do not, and the later bounds
        // checks test against the bare origin.
        double minX = _doc.PlacementArea.OriginX + Math.Max(0.0, buffer);
        double minY = _doc.PlacementArea.OriginY + Math.Max(0.0, buffer);
        double maxX = _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm;
        double maxY = _doc.PlacementArea.OriginY + _doc.PlacementArea.HeightMm;
        // The rightmost placed edge, or minX when nothing is placed; the candidate builders use it
        // to favour points near the current right edge.
        double currentRight = placedPieces.Count == 0 ? minX : placedPieces.Max(p => p.Bounds.Right);
        var angles = GetAllowedNestAngles(options).ToList();
        // Collected once, for the check that rejects positions inside locked solids.
        List<IsoPiece> lockedPieces = placedPieces.Where(p => p != null && p.Locked).ToList();
        int tested = 0;
        int collisions = 0;
        int lockedBlocked = 0;

        // PATCH 926: watchdog duro. Se un pezzo non viene inserito entro pochi
        // decimi di secondo, non deve trattenere la prima SOLIDA nell'area di lavoro.
        double watchdogSeconds = _lockedFirstCompleteOvertimeActive920 ? (placedPieces != null && placedPieces.Count >= 24 ? 0.75 : 1.35) : 0.8;
        // One deadline covers all angles together, not each angle separately.
        DateTime watchdogDeadline = DateTime.Now.AddSeconds(watchdogSeconds);

        foreach (double angle in angles)
        {
            // PATCH 923: durante l'overtime, il limite globale non deve uccidere il round.
            // Resta attivo solo il watchdog locale sul pezzo corrente.
            if (!_lockedFirstCompleteOvertimeActive920 && IsAutoNestTimeExpired())
                break;
            // Restoring first makes each rotation start from the original pose, so angles do not
            // add up.
            RestorePieceNestSnapshot(piece, snapshot);
            RotatePieceForNesting(piece, angle);

            // Measured after rotation, so candidate spacing and fit depend on the angle.
            double pieceWidth = Math.Max(1.0, piece.Bounds.Width);
            double pieceHeight = Math.Max(1.0, piece.Bounds.Height);
            var freeCandidates925 = _lockedFirstCompleteOvertimeActive920
                ? BuildLockedLargeFreeSpaceCandidates925(placedPieces, minX, minY, maxX, maxY, currentRight, buffer, pieceWidth, pieceHeight)
                : new List<Point>();
            // Free-space points, when there are any, are put ahead of the direct points that pass
            // the rough occupancy test. The merged list is de-duplicated and capped at 2200 in
            // overtime (9500 otherwise); the direct-only list is capped at 1400 (5500).
            var candidatesRaw = BuildLockedLargeDirectCandidates919(piece, placedPieces, minX, minY, maxX, maxY, currentRight, buffer, pieceWidth, pieceHeight);

            // PATCH 925 LOCKED FREE-SPACE CONTINUATION COMPLETA:
            // fino a SOLIDA 0 non basta cercare vicino a origine/bounding box o ai pezzi impilati.
            // Per completare SOLIDA 0 bisogna riempire anche intercapedini libere più profonde/laterali
            // e poi far scattare il step successivo solo quando davvero non esiste più uno slot.
            var candidates = freeCandidates925.Count > 0
                ? freeCandidates925.Concat(candidatesRaw.Where(p => !IsLockedLargeDirectCandidateRoughOccupied925(p, pieceWidth, pieceHeight, placedPieces, buffer))).Distinct().Take(_lockedFirstCompleteOvertimeActive920 ? 2200 : 9500).ToList()
                : candidatesRaw.Where(p => !IsLockedLargeDirectCandidateRoughOccupied925(p, pieceWidth, pieceHeight, placedPieces, buffer)).Take(_lockedFirstCompleteOvertimeActive920 ? 1400 : 5500).ToList();

            // Logged only once while its flag stays set, and only in overtime.
            if (_lockedFirstCompleteOvertimeActive920 && !_lockedLargeFreeSpaceContinuationLogged925)
            {
                _lockedLargeFreeSpaceContinuationLogged925 = true;
                Application.Current.Dispatcher.BeginInvoke(new Action(() => Log($"PATCH 925 LOCKED FREE-SPACE CONTINUATION: free-candidates={freeCandidates925.Count}, fallback-filtrato={candidates.Count}; provo solo slot non occupati.")), DispatcherPriority.Background);
            }

            // In overtime an empty list ends the whole attempt at once, without trying the
            // remaining angles.
            if (candidates.Count == 0 && _lockedFirstCompleteOvertimeActive920)
            {
                if (!_lockedLargeFreeSpaceNoSlotLogged925)
                {
                    _lockedLargeFreeSpaceNoSlotLogged925 = true;
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { Log("PATCH 925 LOCKED FREE-SPACE CONTINUATION: nessuno slot libero nella finestra corrente; allargo e passo al residuo successivo."); Log("PATCH 926 LOCKED WATCHDOG: nessuno slot libero, ritorno rapido senza ciclo infinito sul pezzo."); }), DispatcherPriority.Background);
                }
                failReason = "no-free-space-slot925";
                RestorePieceNestSnapshot(piece, snapshot);
                return false;
            }

            foreach (var p in candidates)
            {
                // PATCH 922: se non trova spazio entro il watchdog, deve uscire rapidamente
                // senza ripartire su altri pezzi residui.
                if (System.DateTime.Now >= watchdogDeadline)
                {
                    // The watchdog ends the attempt, giving up even on candidates and angles that
                    // were never tried.
                    failReason = $"timeout-direct-piece921(tested={tested})";
                    RestorePieceNestSnapshot(piece, snapshot);
                    return false;
                }

                // PATCH 936 MULTICORE: se un pezzo specifico non entra nel tempo globale,
                // deve uscire e passare avanti/fallback.
                if (!_lockedFirstCompleteOvertimeActive920 && IsAutoNestTimeExpired())
                {
                    failReason = $"timeout-direct(tested={tested})";
                    RestorePieceNestSnapshot(piece, snapshot);
                    return false;
                }
                // The stop request is checked before every candidate, so a stop takes effect
                // within one placement test.
                if (_autoNestStopRequested)
                {
                    failReason = $"stop-direct(tested={tested})";
                    RestorePieceNestSnapshot(piece, snapshot);
                    return false;
                }

                // Ulteriore protezione: non provare candidate che toccherebbero anche solo area pezzo + buffer.
                if (_lockedFirstCompleteOvertimeActive920 && IsLockedLargeDirectCandidateRoughOccupied925(p, pieceWidth, pieceHeight, placedPieces, buffer))
                {
                    // Free-space points join the list unfiltered, so in overtime this is their
                    // first rough occupancy test.
                    continue;
                }

                // Each candidate restarts from the snapshot and the same angle, so the move is to
                // an absolute position.
                RestorePieceNestSnapshot(piece, snapshot);
                RotatePieceForNesting(piece, angle);
                // The candidate point is the top-left corner of the rotated bounds.
                MovePieceLeftTopTo(piece, p.X, p.Y);

                // These checks use the real rotated bounds, which can differ from the width and
                // height used to make the candidate.
                if (piece.Bounds.Left < _doc.PlacementArea.OriginX) continue;
                if (piece.Bounds.Top < _doc.PlacementArea.OriginY) continue;
                if (piece.Bounds.Right > maxX) continue;
                if (piece.Bounds.Bottom > maxY) continue;

                // Positions inside a locked solid are counted separately and do not count as
                // tested.
                bool insideSolid910 = IsInternalNestingCandidateInsideLockedSolid910(piece, lockedPieces, buffer);
                if (insideSolid910)
                {
                    lockedBlocked++;
                    continue;
                }
                // Counts only candidates that passed the bounds and locked-solid checks.
                tested++;

                bool hasCollision = false;
                // PATCH 926: niente chiamate DispatcherObject durante prova/movimento.
                // Solo matematica pura sui rettangoli.
                var candidateSafeRect926 = piece.Bounds;
                // The candidate bounds, grown by the buffer on every side, act as a cheap filter:
                // a placed piece whose bounds do not touch them skips IsInvalidNestingPlacement.
                // The detailed test uses options.BufferMm, not the buffer argument.
                candidateSafeRect926.Inflate(buffer, buffer);
                foreach (var other in placedPieces)
                {
                    if (other == null || other == piece) continue;
                    var otherRectRough926 = other.Bounds;
                    if (!candidateSafeRect926.IntersectsWith(otherRectRough926)) continue;
                    if (!IsInvalidNestingPlacement(piece, other, Math.Max(0.0, options.BufferMm), false)) continue;
                    hasCollision = true; break;
                }

                if (hasCollision) { collisions++; continue; }

                // The second pass tests every placed piece without the rectangle filter, so a
                // piece skipped by the first pass still gets the full check.
                foreach (var placed in placedPieces)
                {
                    if (placed == null || placed == piece) continue;
                    if (!IsInvalidNestingPlacement(piece, placed, Math.Max(0.0, options.BufferMm), false)) continue;
                    hasCollision = true; break;
                }

                if (hasCollision) { collisions++; continue; }

                // The snapshot is deliberately not restored here, so the piece stays at the
                // accepted position.
                failReason = "ok";
                return true;
            }
        }

        // Reached when all angles are used up or the global time check broke the angle loop.
        RestorePieceNestSnapshot(piece, snapshot);
        failReason = $"no-direct-candidate(tested={tested},collision={collisions},locked={lockedBlocked})";
        return false;
    }

    /// <summary>
    /// Scans horizontal bands one piece-height tall. In each band it collects placed rectangles,
    /// grown by sep, that cross the band, walks the gaps between them from left to right, and emits
    /// points in gaps wide enough for the piece. With nothing placed, it returns only the origin,
    /// and only if the piece fits.
    /// </summary>
    private List<Point> BuildLockedLargeFreeSpaceCandidates925(List<IsoPiece> placedPieces, double originX, double originY, double maxX, double maxY, double currentRight, double buffer, double pieceWidth, double pieceHeight)
    {
        var result = new List<Point>();
        if (placedPieces == null || placedPieces.Count == 0)
        {
            if (originX <= maxX - pieceWidth + 0.1 && originY <= maxY - pieceHeight + 0.1)
                result.Add(new Point(Math.Round(originX, 2), Math.Round(originY, 2)));
            return result;
        }

        // The extra 0.2 mm keeps points from landing exactly on a neighbour's grown edge.
        double sep = Math.Max(0.0, buffer) + 0.2;
        double minX = originX;
        double maxLeftX = maxX - pieceWidth;
        double maxTopY = maxY - pieceHeight;
        // A piece larger than the area in either direction gets no candidates.
        if (maxLeftX < minX || maxTopY < originY) return result;

        // Band starts are aligned with the tops and bottoms of placed pieces, above and below
        // them.
        var ys = new List<double> { originY };
        foreach (var other in placedPieces)
        {
            if (other == null || other.Bounds.IsEmpty) continue;
            var o = other.Bounds;
            ys.Add(o.Top);
            ys.Add(o.Bottom + sep);
            ys.Add(o.Bottom - pieceHeight);
            ys.Add(o.Top - pieceHeight - sep);
        }

        // Anche scansione regolare: serve perché il contorno esterno delle L/T non coincide
        // con l'intero rettangolo bounding box e lascia intercapedini interne non visibili come punti.
        double stepY = Math.Max(28.0, Math.Min(72.0, Math.Max(DuplicatePieceOffsetMm, pieceHeight) * 0.42));
        // Regular rows every stepY, clamped to 28–72 mm. Example: if pieceHeight is 100 and is the
        // larger of the two values, the step is 42 mm.
        for (double y = originY; y <= maxTopY + 0.1; y += stepY) ys.Add(y);

        // Values are clamped into range and sorted, and only the first 140 distinct rows are kept,
        // so lower rows can be dropped.
        var bandYs = ys.Where(y => y >= originY - 0.1 && y <= maxTopY + 0.1)
            .Select(y => Math.Max(originY, Math.Min(maxTopY, y)))
            .Distinct()
            .OrderBy(y => y)
            .Take(140)
            .ToList();

        foreach (double y in bandYs)
        {
            double bandBottom = y + pieceHeight;
            var blockers = new List<Rect>();
            foreach (var other in placedPieces)
            {
                if (other == null || other.Bounds.IsEmpty) continue;
                var r = other.Bounds;
                r.Inflate(sep, sep);
                // A rectangle entirely above or entirely below the band does not block it;
                // touching at an edge counts as clear.
                if (bandBottom <= r.Top || y >= r.Bottom) continue;
                blockers.Add(r);
            }

            var intervals = blockers.Select(r => new { L = r.Left, R = r.Right })
                .Where(v => v.R > minX && v.L < maxX)
                .OrderBy(v => v.L)
                .ToList();

            // Sweep example: area 0–1000 with blockers 100–300 and 250–500. The gaps are 0–100,
            // then 300–250, which has negative width and is skipped, then 500–1000 after the last
            // blocker.
            double freeL = minX;
            foreach (var inv in intervals)
            {
                double freeR = Math.Min(inv.L, maxX);
                AddLockedLargeFreeIntervalCandidates925(result, freeL, freeR, y, pieceWidth, minX, maxLeftX, currentRight);
                // Taking the maximum lets overlapping blockers merge, so freeL never moves left.
                freeL = Math.Max(freeL, inv.R);
            }
            // The last gap runs from the right edge of the final blocker to the area's far edge.
            AddLockedLargeFreeIntervalCandidates925(result, freeL, maxX, y, pieceWidth, minX, maxLeftX, currentRight);
        }

        // Sorted top-to-bottom, then left-to-right, and capped at 4200 points.
        return result
            .Distinct()
            .OrderBy(p => p.Y).ThenBy(p => p.X).ThenBy(p => Math.Abs(p.X - currentRight))
            .Take(4200)
            .ToList();
    }

    /// <summary>
    /// For one gap, adds the left-aligned point, the right-aligned point if it is more than 12 mm
    /// away, and a point that puts the piece's right edge at currentRight, clamped into the gap.
    /// Example: gap 100–600, width 200, currentRight 450 gives x = 100, 400 and 250.
    /// </summary>
    private void AddLockedLargeFreeIntervalCandidates925(List<Point> result, double freeL, double freeR, double y, double pieceWidth, double minX, double maxLeftX, double currentRight)
    {
        if (result == null) return;
        // Gaps narrower than the piece, allowing a 0.01 mm tolerance, add nothing.
        if (freeR - freeL < pieceWidth - 0.01) return;

        double xLeft = Math.Max(minX, Math.Min(maxLeftX, freeL));
        double xRight = Math.Max(minX, Math.Min(maxLeftX, freeR - pieceWidth));
        result.Add(new Point(Math.Round(xLeft, 2), Math.Round(y, 2)));
        if (Math.Abs(xRight - xLeft) > 12.0)
            result.Add(new Point(Math.Round(xRight, 2), Math.Round(y, 2)));

        double xContinuation = Math.Max(xLeft, Math.Min(xRight, currentRight - pieceWidth));
        // The continuation point is added only when it is more than 12 mm from both other points.
        if (xContinuation >= xLeft - 0.001 && xContinuation <= xRight + 0.001 && Math.Abs(xContinuation - xLeft) > 12.0 && Math.Abs(xContinuation - xRight) > 12.0)
            result.Add(new Point(Math.Round(xContinuation, 2), Math.Round(y, 2)));
    }

    /// <summary>
    /// Treats a point as occupied when the piece rectangle placed there overlaps any placed piece's
    /// bounds by more than 1.5% of its area, with both rectangles grown by buffer + 0.05. Example:
    /// a 100 × 100 piece with buffer 0 is about 10020 mm² when grown, so any overlap above about
    /// 150 mm² counts.
    /// </summary>
    private bool IsLockedLargeDirectCandidateRoughOccupied925(Point candidate, double pieceWidth, double pieceHeight, List<IsoPiece> placedPieces, double buffer)
    {
        if (placedPieces == null || placedPieces.Count == 0) return false;

        // The size is clamped to at least 1 so that a degenerate piece still has a testable area.
        var candidateRect = new Rect(candidate.X, candidate.Y, Math.Max(1, pieceWidth), Math.Max(1, pieceHeight));
        double pad = Math.Max(0, buffer) + 0.05;
        candidateRect.Inflate(pad, pad);

        foreach (var other in placedPieces)
        {
            if (other == null || other.Bounds.IsEmpty) continue;
            var otherRect = other.Bounds;
            otherRect.Inflate(pad, pad);

            if (!candidateRect.IntersectsWith(otherRect)) continue;

            var overlap = Rect.Intersect(candidateRect, otherRect);
            if (overlap.IsEmpty || overlap.Width <= 0 || overlap.Height <= 0) continue;

            double overlapRatio = overlap.Width * overlap.Height / Math.Max(1.0, candidateRect.Width * candidateRect.Height);

            // PATCH 925: anche sovrapposizioni minime contano come occupate,
            // così non appoggiamo/incolliamo nuovi pezzi sopra pezzi MARCIATI/SOLIDI esistenti.
            if (overlapRatio > 0.015) return true;
        }
        return false;
    }

    /// <summary>
    /// Combines three sources of points: edge-aligned points per scan row, skyline points and a
    /// coarse grid. The result is de-duplicated, sorted top-to-bottom then left-to-right, and
    /// capped at 7000, so points in lower rows are lost first.
    /// </summary>
    private List<Point> BuildLockedLargeDirectCandidates919(IsoPiece piece, List<IsoPiece> placedPieces, double originX, double originY, double maxX, double maxY, double currentRight, double buffer, double pieceWidth, double pieceHeight)
    {
        var candidates = new List<Point>();
        var ys = new List<double> { originY };
        foreach (var other in placedPieces)
        {
            if (other == null || other.Bounds.IsEmpty) continue;
            var r = other.Bounds;
            ys.Add(r.Top);
            // Rows just below each placed piece and just above it, separated by buffer, plus rows
            // that align the piece's top or bottom with the neighbour's.
            ys.Add(r.Bottom + buffer);
            ys.Add(r.Bottom - pieceHeight);
            ys.Add(r.Top - pieceHeight - buffer);
        }
        // Example: pieceHeight 100 gives a 45 mm step, inside the 26–82 mm clamp.
        double stepY = Math.Max(26.0, Math.Min(82.0, Math.Max(18.0, pieceHeight) * 0.45));
        for (double y = originY; y <= maxY - pieceHeight + 0.1; y += stepY) ys.Add(y);

        // Only the lower limit is clamped here, and at most 90 rows are kept.
        var scanYs = ys.Where(y => y >= originY - 0.1 && y <= maxY - pieceHeight + 0.1)
                       .Select(y => Math.Max(originY, y))
                       .Distinct()
                       .OrderBy(y => y)
                       .Take(90)
                       .ToList();

        foreach (double y in scanYs)
        {
            // Base x values: the origin, just right of currentRight, and the point that puts the
            // piece's right edge just left of currentRight.
            var xs = new List<double> { originX, currentRight + buffer, Math.Max(originX, currentRight - pieceWidth - buffer) };
            foreach (var other in placedPieces)
            {
                if (other == null || other.Bounds.IsEmpty) continue;
                var r = other.Bounds;
                // A piece that does not cross this row, including the buffer, adds only its left
                // edge as an x value.
                bool overlapsYBand = y < r.Bottom + buffer && y + pieceHeight + buffer > r.Top;
                if (!overlapsYBand)
                {
                    xs.Add(r.Left);
                    continue;
                }
                // Beside the neighbour, to its right and to its left, plus right-edge alignment
                // and a half-width overlap that the occupancy filter and collision tests judge
                // later.
                xs.Add(r.Right + buffer);
                xs.Add(r.Left - pieceWidth - buffer);
                xs.Add(r.Right - pieceWidth);
                xs.Add(Math.Max(originX, r.Right - pieceWidth * 0.5));
            }

            foreach (double x in xs)
            {
                // Only the x value is range-checked, because the rows are already limited.
                if (x < originX || x > maxX - pieceWidth + 0.1) continue;
                candidates.Add(new Point(Math.Round(x, 2), y));
            }
        }

        // Skyline points are filtered into range, then clamped and rounded to 0.01 mm.
        var skyline = BuildSkylineCandidatePoints(placedPieces, buffer)
            .Where(p => p.X >= originX - 0.1 && p.Y >= originY - 0.1 && p.X <= maxX - pieceWidth + 0.1 && p.Y <= maxY - pieceHeight + 0.1)
            .Select(p => new Point(Math.Max(originX, Math.Min(maxX - pieceWidth, Math.Round(p.X, 2))), Math.Max(originY, Math.Min(maxY - pieceHeight, Math.Round(p.Y, 2)))));
        candidates.AddRange(skyline);

        // Scansione a tappeto finale ma limitata: serve per non bloccarsi se la bounding box è grande.
        // PATCH 925: step più piccolo per trovare intercapedini interne delle forme rette/L/T.
        double stepX = Math.Max(42.0, Math.Min(150.0, Math.Max(18.0, pieceWidth) * 0.42));
        // Example: width 200 gives a 84 mm x step (clamped to 42–150), and height 100 gives a 55
        // mm y step (clamped to 32–95).
        double stepYGrid = Math.Max(32.0, Math.Min(95.0, Math.Max(18.0, pieceHeight) * 0.55));
        for (double y = originY; y <= maxY - pieceHeight + 0.1; y += stepYGrid)
        {
            for (double x = originX; x <= maxX - pieceWidth + 0.1; x += stepX)
                candidates.Add(new Point(Math.Round(x, 2), Math.Round(y, 2)));
        }

        return candidates
            .Distinct()
            .OrderBy(p => p.Y).ThenBy(p => p.X).ThenBy(p => Math.Abs(p.X - currentRight))
            .Take(7000)
            .ToList();
    }

    /// <summary>
    /// Retries every unplaced piece with bottom-left placement and moves each success to the placed
    /// list. In mode 32 or above, pieces go largest first by area plus weighted long and short
    /// sides; otherwise they go smallest first by bounding-box area. Both lists must be non-null.
    /// </summary>
    private void RetryUnplacedPieces(NestingOptions options, double buffer)
    {
        if (_doc == null)
            return;

        var candidates = _nestingAttemptMode >= 32
            ? _autoNestUnplacedPieces!.OrderByDescending(p => PieceArea(p) + LongSide(p) * 1200.0 + ShortSide(p) * 700.0)
            : _autoNestUnplacedPieces!.OrderBy(p => p.Bounds.Width * p.Bounds.Height);

        // ToList copies the order first, because the loop removes items from the list it came
        // from.
        foreach (var piece in candidates.ToList())
        {
            // When either check stops the loop, the remaining pieces stay unplaced.
            if (ShouldAbortLockedLargePostBestTrial931())
                break;
            if (IsAutoNestTimeExpired())
                break;

            if (TryPlacePieceBottomLeft(piece, _autoNestPlacedPieces!, options, buffer))
            {
                _autoNestPlacedPieces!.Add(piece);
                _autoNestUnplacedPieces!.Remove(piece);
                MarkPieceAsPlacedFromParkingShelf(piece);
            }
        }
    }
    // PATCH 901: ricerca posizione meno profonda contro avvitamenti interni.
    private List<Rect> BuildInternalNestingObstacleRects901(IEnumerable<IsoPiece> placedPieces, double buffer)
    {
        // Each placed piece's bounds, grown by buffer + 0.2; null input or skipped pieces simply
        // leave the list shorter.
        var rects = new List<Rect>();
        if (placedPieces == null) return rects;

        double pad = Math.Max(0.0, buffer) + 0.2;
        foreach (var p in placedPieces)
        {
            if (p == null || p.Bounds.IsEmpty) continue;
            var r = p.Bounds;
            r.Inflate(pad, pad);
            rects.Add(r);
        }
        return rects;
    }

    /// <summary>
    /// Judges a candidate as blocked by any single obstacle it overlaps too deeply. Example: a 100
    /// × 100 candidate with an obstacle covering its left 60 mm has an overlap ratio of 0.6, above
    /// 0.58, so it is blocked; at 30 mm the ratio is 0.3, which is not blocked unless the centre
    /// falls inside the obstacle.
    /// </summary>
    private bool IsInternalNestingCandidateDeepBlocked901(Rect candidateBounds, List<Rect> obstacleRects)
    {
        if (candidateBounds.IsEmpty || obstacleRects == null || obstacleRects.Count == 0) return false;

        // The area is clamped to at least 1 so the ratio never divides by zero.
        double candidateArea = Math.Max(1.0, candidateBounds.Width * candidateBounds.Height);
        var center = new Point(candidateBounds.Left + candidateBounds.Width * 0.5, candidateBounds.Top + candidateBounds.Height * 0.5);

        foreach (var obstacle in obstacleRects)
        {
            if (obstacle.IsEmpty || !candidateBounds.IntersectsWith(obstacle)) continue;

            var overlap = Rect.Intersect(candidateBounds, obstacle);
            if (overlap.IsEmpty || overlap.Width <= 0 || overlap.Height <= 0) continue;

            double ratio = (overlap.Width * overlap.Height) / candidateArea;

            // Centro del candidato dentro ostacolo = pezzo infilato/avvitato molto dentro.
            if (obstacle.Contains(center) && ratio > 0.12) return true;

            // Un nuovo pezzo non deve vivere quasi interamente dentro il rettangolo
            // occupato/riservato di un altro pezzo, anche se i bounding rect non sono identici.
            if (ratio > 0.58) return true;

            // Sovrapposizioni laterali profonde tra rettangoli: il classico incastro ottico.
            bool sameLeftRight = candidateBounds.Left >= obstacle.Left && candidateBounds.Right <= obstacle.Right;
            // Span containment: the candidate's horizontal extent (or, on this line, its vertical
            // extent) lies fully within the obstacle's.
            bool sameTopBottom = candidateBounds.Top >= obstacle.Top && candidateBounds.Bottom <= obstacle.Bottom;
            // Combined with containment, blocks the candidate when more than 55% of its height (or
            // width, on the next line) is overlapped.
            if (sameLeftRight && overlap.Height > candidateBounds.Height * 0.55) return true;
            if (sameTopBottom && overlap.Width > candidateBounds.Width * 0.55) return true;
        }

        return false;
    }
}
