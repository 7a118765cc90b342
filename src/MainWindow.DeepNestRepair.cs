/*
 * Resolves piece collisions left in the current document after a DeepNest placement, logging what
 * happened in short summary strings. The repair routine revalidates the document, counts how often
 * each document piece appears in collision pairs, picks the unlocked piece with the most hits, and
 * hands it to the mover, for up to six passes. The mover tries small local nudges first and then,
 * unless the locked-obstacle guard is on, columns to the right of everything placed. While it
 * tests it widens the placement area and keeps the best collision-reducing spot. Piece offsets,
 * the placement width and the width text box are shared mutable state, and the paths that give up
 * restore the saved offsets and width. Small helpers build log labels from a strategy name's
 * trailing digits and split "A<->B" collision pairs.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using PriveVia.Models;
using PriveVia.Services;
using MediaColor = System.Windows.Media.Color;
using MediaFontFamily = System.Windows.Media.FontFamily;
using MediaPoint = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the external log label from the trailing digits of the trimmed strategy name. For
    /// example "Strategy 12" reverses to "21 ygetartS", TakeWhile keeps "21", and reversing back
    /// gives "deepnest-external-12". A name such as "12a" ends in a letter, so it has no suffix and
    /// gets the plain label.
    /// </summary>
    private static string FormatDeepNestExternalSourceForLog679(string? strategyName)
    {
        if (string.IsNullOrWhiteSpace(strategyName))
            return "deepnest-external";

        var trimmed = strategyName.Trim();
        var suffix = new string(trimmed.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        if (suffix.Length <= 0)
            return "deepnest-external";

        return "deepnest-external-" + suffix;
    }

    /// <summary>
    /// Same trailing-digit rule as the external label, with the internal prefix; null, blank or
    /// digit-free names give plain "deepnest-internal".
    /// </summary>
    private static string FormatDeepNestInternalSourceForLog691(string? strategyName)
    {
        if (string.IsNullOrWhiteSpace(strategyName))
            return "deepnest-internal";

        var trimmed = strategyName.Trim();
        var suffix = new string(trimmed.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
        if (suffix.Length <= 0)
            return "deepnest-internal";

        return "deepnest-internal-" + suffix;
    }

    /// <summary>
    /// Reduces a path to its file name for logging; null or blank gives "-", and if GetFileName
    /// throws, the trimmed path is logged as it stands.
    /// </summary>
    private static string FormatDeepNestExternalSourceFileForLog681(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "-";

        try
        {
            return System.IO.Path.GetFileName(path.Trim());
        }
        catch
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// Returns true only when the final validation is OK and, with the quality guard on, the
    /// resulting length stays within the rescue maximum. Every false result after moves have
    /// started puts back the original offsets and width. repairedValidation always reflects the
    /// document state left behind.
    /// </summary>
    private bool TryRepairDeepNestInternalPostDocument694(
        DeepNestPostDocumentValidationResult681 initialValidation,
        double borderToleranceMm,
        out DeepNestPostDocumentValidationResult681 repairedValidation,
        out string summary,
        out double repairedLengthMm,
        bool lockedObstacleQualityGuard796 = false,
        string localOnlyModeLabel798 = "")
    {
        // The out values are assigned up front so every early return leaves them defined; the
        // length starts at the current area width, or 0 with no document.
        repairedValidation = initialValidation;
        summary = "reason=non-eseguito";
        repairedLengthMm = _doc?.PlacementArea?.WidthMm ?? 0d;

        if (_doc == null || initialValidation == null || initialValidation.CollisionCount <= 0)
        {
            summary = "reason=nessuna-collisione-da-riparare";
            return false;
        }

        // Pieces held in the parking shelf list are kept out of the repair set, so they are never
        // moved or counted.
        var shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces ?? new List<IsoPiece>());
        var documentPieces = _doc.Pieces
            .Where(p => p != null && !shelfSet.Contains(p))
            .ToList();
        if (documentPieces.Count == 0)
        {
            summary = "reason=nessun-pezzo-documento";
            return false;
        }

        // Collision pairs carry names, so pieces are looked up case-insensitively. When names
        // repeat, only the first piece is used, and unnamed pieces can never collect hits.
        var byName = documentPieces
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // This first count only gates the repair: if no pair maps to a known document piece there
        // is nothing movable to aim at. Each pass recounts from fresh validation.
        var hitCounts = new Dictionary<IsoPiece, int>();
        foreach (var pair in initialValidation.CollisionPairs)
        {
            if (!TryParseDeepNestCollisionPair694(pair, out var aName, out var bName))
                continue;

            if (byName.TryGetValue(aName, out var pieceA))
                hitCounts[pieceA] = hitCounts.TryGetValue(pieceA, out var currentA) ? currentA + 1 : 1;
            if (byName.TryGetValue(bName, out var pieceB))
                hitCounts[pieceB] = hitCounts.TryGetValue(pieceB, out var currentB) ? currentB + 1 : 1;
        }

        if (hitCounts.Count == 0)
        {
            summary = "reason=coppie-non-risolte";
            return false;
        }

        // Snapshot of every document piece's offsets, used by all three rollback paths below.
        var originalOffsets = documentPieces.ToDictionary(
            p => p,
            p => Tuple.Create(p.OffsetX, p.OffsetY));
        var originalWidthMm = _doc.PlacementArea.WidthMm;
        var localOnlyModeText = localOnlyModeLabel798 ?? string.Empty;
        var freeBufferLocalOnlyMode798 = string.Equals(
            localOnlyModeText,
            "free-buffer-local-only-798",
            StringComparison.OrdinalIgnoreCase);
        var freeOverlapLocalOnlyMode799 = string.Equals(
            localOnlyModeText,
            "free-overlap-local-only-799",
            StringComparison.OrdinalIgnoreCase);
        // Caps the repaired length when the guard is on. With an original width of 1000 mm the
        // default mode gives max(40, min(200, 120)) = 120, so the cap is 1120. Free-buffer gives
        // 80, so 1080. Free-overlap gives 140, so 1140. Without the guard the cap is infinite and
        // the checks never trip.
        const double LockedRescueWidthQualityMarginMm796 = 40d;
        var lockedRescueMaxWidthMm796 = lockedObstacleQualityGuard796
            ? originalWidthMm + (
                freeBufferLocalOnlyMode798
                    ? Math.Max(25d, Math.Min(120d, originalWidthMm * 0.08))
                    : freeOverlapLocalOnlyMode799
                        ? Math.Max(60d, Math.Min(260d, originalWidthMm * 0.14))
                        : Math.Max(LockedRescueWidthQualityMarginMm796, Math.Min(200d, originalWidthMm * 0.12)))
            : double.PositiveInfinity;
        var lockedRescueQualityReason796 = freeBufferLocalOnlyMode798
            ? "free-buffer-quality-guard-798"
            : freeOverlapLocalOnlyMode799
                ? "free-overlap-quality-guard-799"
                : "locked-rescue-quality-guard-796";
        var moveLog = string.Empty;
        var attempts = 0;

        try
        {
            // Each pass moves at most one piece, so at most six moves are made. The pass number
            // reported on success equals the number of completed moves.
            for (var pass = 0; pass < 6; pass++)
            {
                var currentValidation = ValidateDeepNestExternalPostDocument681(borderToleranceMm);
                if (currentValidation.IsOk)
                {
                    repairedValidation = currentValidation;
                    // Length is the rightmost edge of any document piece plus a 0.1 mm margin, the
                    // same margin the mover uses when widening.
                    repairedLengthMm = ComputePlacedDocumentRight694(documentPieces) + 0.1;
                    // Exceeding the cap breaks instead of returning, so the code after the loop
                    // revalidates, sees the same overlong length and rolls everything back.
                    if (lockedObstacleQualityGuard796 && repairedLengthMm > lockedRescueMaxWidthMm796)
                    {
                        summary =
                            "reason=" + lockedRescueQualityReason796 +
                            ", L=" + repairedLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + "mm" +
                            ", maxL=" + lockedRescueMaxWidthMm796.ToString("0.###", CultureInfo.InvariantCulture) + "mm" +
                            ", moves=" + moveLog.Trim().Trim(',');
                        break;
                    }
                    summary = "passes=" + pass.ToString(CultureInfo.InvariantCulture) +
                              ", moves=" + moveLog.Trim().Trim(',') +
                              ", L=" + repairedLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + "mm";
                    return true;
                }

                // Counts are rebuilt each pass because the previous move changes which pairs
                // collide.
                var currentHitCounts = BuildCollisionHitCounts694(currentValidation, byName);

                // Locked pieces are never candidates; if every colliding piece is locked the loop
                // stops and the rollback below decides the result.
                var sortableCurrent = currentHitCounts
                    .Where(kv => kv.Key != null && !kv.Key.Locked)
                    .ToList();
                if (sortableCurrent.Count == 0)
                {
                    summary = "reason=solo-pezzi-bloccati-coinvolti; locked-non-mossi-792; remaining-collisions=" + currentValidation.CollisionCount.ToString(CultureInfo.InvariantCulture);
                    break;
                }

                // Picks the piece with the most collisions, breaking ties by larger bounding area.
                // If A and B both have 3 hits and B's box is 400×300 against A's 200×100, B moves.
                var moving = sortableCurrent
                    .OrderByDescending(kv => kv.Value)
                    .ThenByDescending(kv =>
                    {
                        var bounds = ComputePieceBoundsWorld(kv.Key);
                        return bounds.Width * bounds.Height;
                    })
                    .Select(kv => kv.Key)
                    .First();

                // The mover may return true after only reducing collisions, so the loop keeps
                // going and the next pass revalidates. A false return means no better spot was
                // found, so trying again is pointless.
                if (!TryMoveDeepNestPieceToBestPostDocumentPosition694(
                        moving,
                        documentPieces,
                        borderToleranceMm,
                        currentValidation,
                        out var sameItemMove,
                        lockedObstacleQualityGuard796,
                        lockedRescueMaxWidthMm796,
                        localOnlyModeText))
                {
                    break;
                }

                attempts++;
                // Move summaries pile up comma-separated; the Trim(',') calls remove the trailing
                // comma when they are reported.
                moveLog += sameItemMove + ",";
            }

            // This final check covers every exit from the loop: six passes used up, only locked
            // pieces left, the mover giving up, or the guard break.
            repairedValidation = ValidateDeepNestExternalPostDocument681(borderToleranceMm);
            if (repairedValidation.IsOk)
            {
                repairedLengthMm = ComputePlacedDocumentRight694(documentPieces) + 0.1;
                if (lockedObstacleQualityGuard796 && repairedLengthMm > lockedRescueMaxWidthMm796)
                {
                    foreach (var kv in originalOffsets)
                    {
                        kv.Key.OffsetX = kv.Value.Item1;
                        kv.Key.OffsetY = kv.Value.Item2;
                    }

                    _doc.PlacementArea.WidthMm = originalWidthMm;
                    PlacementWidthBox.Text = originalWidthMm.ToString("0.##", CultureInfo.InvariantCulture);
                    summary =
                        "attempts=" + attempts.ToString(CultureInfo.InvariantCulture) +
                        ", reason=" + lockedRescueQualityReason796 +
                        ", L=" + repairedLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + "mm" +
                        ", maxL=" + lockedRescueMaxWidthMm796.ToString("0.###", CultureInfo.InvariantCulture) + "mm" +
                        ", rollback=si";
                    return false;
                }
                summary = "attempts=" + attempts.ToString(CultureInfo.InvariantCulture) +
                          ", moves=" + moveLog.Trim().Trim(',') +
                          ", L=" + repairedLengthMm.ToString("0.###", CultureInfo.InvariantCulture) + "mm";
                return true;
            }

            // Still colliding or out of bounds, so all offsets, the area width and the width box
            // go back to their starting values.
            foreach (var kv in originalOffsets)
            {
                kv.Key.OffsetX = kv.Value.Item1;
                kv.Key.OffsetY = kv.Value.Item2;
            }

            _doc.PlacementArea.WidthMm = originalWidthMm;
            PlacementWidthBox.Text = originalWidthMm.ToString("0.##", CultureInfo.InvariantCulture);
            summary = "attempts=" + attempts.ToString(CultureInfo.InvariantCulture) +
                      ", remaining-collisions=" + repairedValidation.CollisionCount.ToString(CultureInfo.InvariantCulture) +
                      ", remaining-outside=" + repairedValidation.OutsideCount.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        catch (Exception ex)
        {
            // On any exception the same rollback runs, and validation is redone so the out result
            // describes the restored layout, not the half-moved one.
            foreach (var kv in originalOffsets)
            {
                kv.Key.OffsetX = kv.Value.Item1;
                kv.Key.OffsetY = kv.Value.Item2;
            }
            _doc.PlacementArea.WidthMm = originalWidthMm;
            PlacementWidthBox.Text = originalWidthMm.ToString("0.##", CultureInfo.InvariantCulture);
            repairedValidation = ValidateDeepNestExternalPostDocument681(borderToleranceMm);
            summary = "exception=" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Each parsed pair adds one hit to each named piece. "A&lt;-&gt;B" and "A&lt;-&gt;C" give A=2,
    /// B=1, C=1. Pairs that don't parse or name unknown pieces are skipped, and a pair naming the
    /// same piece twice counts it twice.
    /// </summary>
    private Dictionary<IsoPiece, int> BuildCollisionHitCounts694(
        DeepNestPostDocumentValidationResult681 validation,
        Dictionary<string, IsoPiece> byName)
    {
        var hitCounts = new Dictionary<IsoPiece, int>();
        foreach (var pair in validation.CollisionPairs)
        {
            if (!TryParseDeepNestCollisionPair694(pair, out var aName, out var bName))
                continue;

            if (byName.TryGetValue(aName, out var pieceA))
                hitCounts[pieceA] = hitCounts.TryGetValue(pieceA, out var currentA) ? currentA + 1 : 1;
            if (byName.TryGetValue(bName, out var pieceB))
                hitCounts[pieceB] = hitCounts.TryGetValue(pieceB, out var currentB) ? currentB + 1 : 1;
        }
        return hitCounts;
    }

    /// <summary>
    /// Returns true when the piece reaches a fully valid spot, or when a spot with no outside
    /// pieces and fewer collisions than the baseline was applied. It returns false with the piece,
    /// width and text box restored. The right-column fallback is only reached with the guard off.
    /// </summary>
    private bool TryMoveDeepNestPieceToBestPostDocumentPosition694(
        IsoPiece moving,
        List<IsoPiece> placed,
        double borderToleranceMm,
        DeepNestPostDocumentValidationResult681 baselineValidation,
        out string summary,
        bool lockedObstacleQualityGuard796 = false,
        double maxRescueWidth796 = double.PositiveInfinity,
        string localOnlyModeLabel798 = "")
    {
        summary = "move=none";
        // These early exits happen before anything is changed, so no restore is needed.
        if (_doc == null || moving == null || placed == null || placed.Count == 0)
            return false;

        if (moving.Locked)
        {
            summary = "piece=" + (moving.Name ?? "-") +
                      ", reason=locked-piece-not-movable-792";
            return false;
        }

        var originalOffsetX = moving.OffsetX;
        var originalOffsetY = moving.OffsetY;
        var originalMovingBounds = ComputePieceBoundsWorld(moving);
        if (originalMovingBounds.IsEmpty)
            return false;

        // Right edge of everything placed, including the moving piece itself. It is 0 when no
        // piece has bounds, and it is the base of the right-fallback columns.
        var placedRight = placed
            .Where(p => p != null)
            .Select(ComputePieceBoundsWorld)
            .Where(r => !r.IsEmpty)
            .Select(r => r.Right)
            .DefaultIfEmpty(0d)
            .Max();

        // Falls back to the document's placement size when no area rectangle is available, using
        // the larger of area width and document width.
        var availableArea = GetPlacementAreaRect();
        var areaLeft = availableArea.IsEmpty ? 0d : availableArea.Left;
        var areaTop = availableArea.IsEmpty ? 0d : availableArea.Top;
        var areaWidth = !availableArea.IsEmpty
            ? availableArea.Width
            : Math.Max(_doc.PlacementArea?.WidthMm ?? 0d, _doc.Width);
        var areaHeight = !availableArea.IsEmpty
            ? availableArea.Height
            : (_doc.PlacementArea?.HeightMm ?? _doc.Height);

        var movingWidth = Math.Max(0d, originalMovingBounds.Width);
        var movingHeight = Math.Max(0d, originalMovingBounds.Height);
        // Lowest top that keeps the piece inside the area; a piece taller than the area is pinned
        // to the area top.
        var maxTop = Math.Max(areaTop, areaTop + areaHeight - movingHeight);
        // Gap between the placed content and the first right column: tolerance plus 0.1, never
        // below 0.1.
        var gap = Math.Max(0.1, borderToleranceMm + 0.1);

        // Candidate tops for the right fallback: area top, current top, lowest fit, and top- and
        // bottom-alignment with every other piece. Near-duplicates within 0.0001 are dropped, and
        // the sorted set yields the highest positions first.
        var yCandidates = new SortedSet<double>();
        void AddYCandidate(double y)
        {
            if (double.IsNaN(y) || double.IsInfinity(y))
                return;
            if (yCandidates.Any(existing => Math.Abs(existing - y) < 0.0001))
                return;
            yCandidates.Add(y);
        }

        AddYCandidate(areaTop);
        AddYCandidate(originalMovingBounds.Top);
        AddYCandidate(maxTop);
        foreach (var other in placed.Where(p => p != null && p != moving))
        {
            var bounds = ComputePieceBoundsWorld(other);
            if (bounds.IsEmpty)
                continue;
            AddYCandidate(bounds.Top);
            AddYCandidate(bounds.Bottom - movingHeight);
        }

        var originalWidthMm = _doc.PlacementArea.WidthMm;
        var testedStart = 0;
        var testedRight = 0;
        // With no baseline validation the count is int.MaxValue, so any spot with nothing outside
        // counts as an improvement.
        var baselineCollisionCount782 = baselineValidation?.CollisionCount ?? int.MaxValue;
        var hasBestPartial782 = false;
        var bestOffsetX782 = originalOffsetX;
        var bestOffsetY782 = originalOffsetY;
        var bestWidth782 = _doc.PlacementArea.WidthMm;
        var bestCollisionCount782 = baselineCollisionCount782;
        var bestPartialSummary782 = string.Empty;
        var solvedSummary782 = string.Empty;

        // PATCH 796: esito della posizione di prova del pezzo mosso. Piazzato valido (e, con la
        // guardia dei bloccati, entro la lunghezza massima di recupero): risolto. Altrimenti, senza
        // pezzi fuori e con meno collisioni della migliore finora, resta come migliore parziale.
        bool TrySolveLockedFreeBufferCandidate796(
            DeepNestPostDocumentValidationResult681 validation,
            Rect candidateBounds,
            string modeLabel,
            int testedLocal,
            int testedRightCount)
        {
            // The width read here is the one the caller just set for this candidate. A candidate
            // over the rescue cap is rejected outright and can't become the best partial either.
            var widthMm = _doc!.PlacementArea.WidthMm;
            if (validation == null || (lockedObstacleQualityGuard796 && widthMm > maxRescueWidth796))
                return false;

            var text = "piece=" + (moving.Name ?? "-") +
                       ", mode=" + modeLabel +
                       ", x=" + candidateBounds.Left.ToString("0.###", CultureInfo.InvariantCulture) +
                       ", y=" + candidateBounds.Top.ToString("0.###", CultureInfo.InvariantCulture) +
                       ", L=" + widthMm.ToString("0.###", CultureInfo.InvariantCulture) +
                       ", tested-local=" + testedLocal.ToString(CultureInfo.InvariantCulture) +
                       ", tested-right=" + testedRightCount.ToString(CultureInfo.InvariantCulture);
            if (validation.IsOk)
            {
                solvedSummary782 = text;
                return true;
            }

            // Only a strictly lower collision count replaces the best, so on ties the earlier,
            // smaller nudge wins. The offsets recorded are the trial offsets the caller applied.
            if (validation.OutsideCount == 0 && validation.CollisionCount < bestCollisionCount782)
            {
                hasBestPartial782 = true;
                bestOffsetX782 = moving.OffsetX;
                bestOffsetY782 = moving.OffsetY;
                bestWidth782 = widthMm;
                bestCollisionCount782 = validation.CollisionCount;
                bestPartialSummary782 = text +
                                        ", partial-collisions=" + validation.CollisionCount.ToString(CultureInfo.InvariantCulture) +
                                        ", baseline-collisions=" + baselineCollisionCount782.ToString(CultureInfo.InvariantCulture);
            }

            return false;
        }

        try
        {
            var localDeltas781 = new List<Tuple<double, double>>();
            void AddLocalDelta781(double deltaX, double deltaY)
            {
                // Zero moves and deltas already listed within 0.0001 are skipped, so each
                // candidate is tested once.
                if (Math.Abs(deltaX) < 0.0001 && Math.Abs(deltaY) < 0.0001)
                    return;
                if (localDeltas781.Any(d =>
                        Math.Abs(d.Item1 - deltaX) < 0.0001 &&
                        Math.Abs(d.Item2 - deltaY) < 0.0001))
                {
                    return;
                }
                localDeltas781.Add(Tuple.Create(deltaX, deltaY));
            }

            var freeBufferLocalOnlyMode798 = string.Equals(
                localOnlyModeLabel798,
                "free-buffer-local-only-798",
                StringComparison.OrdinalIgnoreCase);
            var freeOverlapLocalOnlyMode799 = string.Equals(
                localOnlyModeLabel798,
                "free-overlap-local-only-799",
                StringComparison.OrdinalIgnoreCase);

            // Step ladders in millimetres, from fine to coarse: 13 steps by default, 16 for
            // free-buffer and 19 for free-overlap, which reaches furthest.
            var localSteps781 = freeOverlapLocalOnlyMode799
                ? new[] { 0.05d, 0.10d, 0.20d, 0.35d, 0.50d, 0.75d, 1.0d, 1.5d, 2.0d, 3.0d, 5.0d, 8.0d, 13.0d, 18.0d, 25.0d, 35.0d, 50.0d, 70.0d, 90.0d }
                : freeBufferLocalOnlyMode798
                    ? new[] { 0.05d, 0.10d, 0.20d, 0.35d, 0.50d, 0.75d, 1.0d, 1.5d, 2.0d, 3.0d, 5.0d, 8.0d, 13.0d, 18.0d, 25.0d, 35.0d }
                    : new[] { 0.05d, 0.10d, 0.20d, 0.35d, 0.50d, 0.75d, 1.0d, 1.5d, 2.0d, 3.0d, 5.0d, 8.0d, 13.0d };
            // Axis moves come first for every step, then diagonals for only the first nine steps
            // (0.05 to 2.0 mm). By default that is 13×4 + 9×4 = 88, exactly the default limit.
            // Free-buffer has 64 axis + 36 diagonal moves, so Take(88) drops the last 12
            // diagonals. Free-overlap has 112, all within its limit of 160.
            foreach (var step in localSteps781)
            {
                AddLocalDelta781(step, 0d);
                AddLocalDelta781(-step, 0d);
                AddLocalDelta781(0d, step);
                AddLocalDelta781(0d, -step);
            }
            foreach (var step in localSteps781.Take(9))
            {
                AddLocalDelta781(step, step);
                AddLocalDelta781(step, -step);
                AddLocalDelta781(-step, step);
                AddLocalDelta781(-step, -step);
            }

            // Lets local nudges pass the right edge slightly. With a 1000 mm area and a 200 mm
            // piece the extra window is max(3, min(80, 8)) = 8, so the left edge may reach
            // areaLeft + 808.
            var localTargetWidth782 = Math.Max(areaWidth, originalWidthMm);
            var extraHorizontalWindow = Math.Max(3d, Math.Min(80d, Math.Max(1d, movingWidth) * 0.04));
            var localMaxRight782 = areaLeft + Math.Max(0d, localTargetWidth782 - movingWidth) + extraHorizontalWindow;
            var localCandidateLimit782 = freeOverlapLocalOnlyMode799 ? 160 : 88;

            foreach (var delta in localDeltas781.Take(localCandidateLimit782))
            {
                var candidateX = originalMovingBounds.Left + delta.Item1;
                var candidateY = originalMovingBounds.Top + delta.Item2;
                // Clamping can pull a nudge back onto the original spot; those cases are caught
                // next and not counted.
                candidateX = Math.Max(areaLeft, Math.Min(localMaxRight782, candidateX));
                candidateY = Math.Max(areaTop, Math.Min(maxTop, candidateY));

                if (Math.Abs(candidateX - originalMovingBounds.Left) < 0.0001 &&
                    Math.Abs(candidateY - originalMovingBounds.Top) < 0.0001)
                {
                    continue;
                }

                testedStart++;
                // Moves the offset by the same amount the bounds should shift, so the piece's
                // left/top land on the candidate point.
                moving.OffsetX = originalOffsetX + (candidateX - originalMovingBounds.Left);
                moving.OffsetY = originalOffsetY + (candidateY - originalMovingBounds.Top);

                var candidateBounds781 = ComputePieceBoundsWorld(moving);
                // The area only grows, to the candidate's right edge plus 0.1, so validation does
                // not flag a piece pushed past the old edge as outside.
                var desiredWidth = Math.Max(originalWidthMm, candidateBounds781.Right + 0.1);

                _doc.PlacementArea.WidthMm = desiredWidth;
                // The width box is refreshed on every trial so the UI matches the width being
                // validated.
                PlacementWidthBox.Text = desiredWidth.ToString("0.##", CultureInfo.InvariantCulture);

                var validationLocal = ValidateDeepNestExternalPostDocument681(borderToleranceMm);
                if (TrySolveLockedFreeBufferCandidate796(
                        validationLocal,
                        candidateBounds781,
                        "local-micro-nudge-781",
                        testedStart,
                        testedRight))
                {
                    summary = solvedSummary782;
                    return true;
                }
            }

            // If any local nudge reduced collisions, it is applied and the right fallback is
            // skipped; the caller's next pass tries again from there.
            if (hasBestPartial782)
            {
                moving.OffsetX = bestOffsetX782;
                moving.OffsetY = bestOffsetY782;
                _doc.PlacementArea.WidthMm = bestWidth782;
                PlacementWidthBox.Text = bestWidth782.ToString("0.##", CultureInfo.InvariantCulture);
                summary = bestPartialSummary782;
                return true;
            }

            // Nothing local helped, so the original spot and width are restored before the guard
            // exit or the right search.
            moving.OffsetX = originalOffsetX;
            moving.OffsetY = originalOffsetY;
            _doc.PlacementArea.WidthMm = originalWidthMm;
            PlacementWidthBox.Text = originalWidthMm.ToString("0.##", CultureInfo.InvariantCulture);
            // With the guard on, moving a piece out to the right is not allowed, so the method
            // reports failure with the layout unchanged.
            if (lockedObstacleQualityGuard796)
            {
                var lockedModeTextForSummary798 = string.IsNullOrWhiteSpace(localOnlyModeLabel798)
                    ? "locked-local-only-796"
                    : localOnlyModeLabel798;
                summary = "piece=" + (moving.Name ?? "-") +
                          ", mode=" + lockedModeTextForSummary798 +
                          ", right-fallback=disabled" +
                          ", baseline-collisions=" + baselineCollisionCount782.ToString(CultureInfo.InvariantCulture) +
                          ", best-collisions=" + bestCollisionCount782.ToString(CultureInfo.InvariantCulture) +
                          ", tested-local=" + testedStart.ToString(CultureInfo.InvariantCulture) +
                          ", maxL=" + maxRescueWidth796.ToString("0.###", CultureInfo.InvariantCulture);
                return false;
            }

            // Eight columns to the right of all placed content, spaced max(25, 5% of width) apart.
            // With placedRight 1200, tolerance 0.5 and a 300 mm wide piece, the lefts are 1200.6,
            // 1225.6 and so on up to 1375.6. Each column tries up to 96 tops.
            for (var rightPass = 0; rightPass < 8; rightPass++)
            {
                var targetLeft = placedRight + gap + (rightPass * Math.Max(25d, originalMovingBounds.Width * 0.05));

                foreach (var targetTop in yCandidates.Take(96))
                {
                    testedRight++;
                    moving.OffsetX = originalOffsetX + (targetLeft - originalMovingBounds.Left);
                    moving.OffsetY = originalOffsetY + (targetTop - originalMovingBounds.Top);

                    var candidateBounds694 = ComputePieceBoundsWorld(moving);
                    var desiredWidth = Math.Max(originalWidthMm, candidateBounds694.Right + 0.1);

                    _doc.PlacementArea.WidthMm = desiredWidth;
                    PlacementWidthBox.Text = desiredWidth.ToString("0.##", CultureInfo.InvariantCulture);

                    var validation = ValidateDeepNestExternalPostDocument681(borderToleranceMm);
                    if (TrySolveLockedFreeBufferCandidate796(
                            validation,
                            candidateBounds694,
                            "right-fallback-stable-694B-after-local-781",
                            testedStart,
                            testedRight))
                    {
                        summary = solvedSummary782;
                        return true;
                    }
                }
            }

            // A partial here can only come from the right columns, since a local partial would
            // already have returned above.
            if (hasBestPartial782)
            {
                moving.OffsetX = bestOffsetX782;
                moving.OffsetY = bestOffsetY782;
                _doc.PlacementArea.WidthMm = bestWidth782;
                PlacementWidthBox.Text = bestWidth782.ToString("0.##", CultureInfo.InvariantCulture);
                summary = bestPartialSummary782;
                return true;
            }

            // No column reduced collisions, so the original spot and width are restored and
            // failure is reported with the counts tested.
            moving.OffsetX = originalOffsetX;
            moving.OffsetY = originalOffsetY;
            _doc.PlacementArea.WidthMm = originalWidthMm;
            PlacementWidthBox.Text = originalWidthMm.ToString("0.##", CultureInfo.InvariantCulture);
            summary = "piece=" + (moving.Name ?? "-") +
                      ", mode=right-fallback-stable-694B-after-local-781" +
                      ", no-safe-position" +
                      ", baseline-collisions=" + baselineCollisionCount782.ToString(CultureInfo.InvariantCulture) +
                      ", best-collisions=" + bestCollisionCount782.ToString(CultureInfo.InvariantCulture) +
                      ", tested-local=" + testedStart.ToString(CultureInfo.InvariantCulture) +
                      ", tested-right=" + testedRight.ToString(CultureInfo.InvariantCulture);
            return false;
        }
        catch
        {
            // Restores this piece and the width before rethrowing, so the caller's catch sees the
            // original state for this piece.
            moving.OffsetX = originalOffsetX;
            moving.OffsetY = originalOffsetY;
            _doc.PlacementArea.WidthMm = originalWidthMm;
            PlacementWidthBox.Text = originalWidthMm.ToString("0.##", CultureInfo.InvariantCulture);
            throw;
        }
    }

    /// <summary>
    /// Expects exactly one "&lt;-&gt;" separator with non-empty trimmed names on both sides. " P1
    /// &lt;-&gt; P2 " gives "P1" and "P2"; "A&lt;-&gt;B&lt;-&gt;C" splits into three parts and
    /// fails.
    /// </summary>
    private static bool TryParseDeepNestCollisionPair694(string? pair, out string aName, out string bName)
    {
        aName = string.Empty;
        bName = string.Empty;

        if (string.IsNullOrWhiteSpace(pair))
            return false;

        var parts = pair.Split(new[] { "<->" }, StringSplitOptions.None);
        if (parts.Length != 2)
            return false;

        aName = parts[0].Trim();
        bName = parts[1].Trim();
        return aName.Length > 0 && bName.Length > 0;
    }

    /// <summary>
    /// Rightmost edge among pieces with non-empty bounds. It starts at 0, so a null sequence, no
    /// bounds, or edges left of 0 all give 0.
    /// </summary>
    private double ComputePlacedDocumentRight694(IEnumerable<IsoPiece> pieces)
    {
        var right = 0d;
        foreach (var p in pieces ?? Enumerable.Empty<IsoPiece>())
        {
            var bounds = ComputePieceBoundsWorld(p);
            if (!bounds.IsEmpty)
                right = Math.Max(right, bounds.Right);
        }
        return right;
    }
}
