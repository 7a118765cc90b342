/*
 * Scores pieces by the size and shape of their bounding box, builds repeatable hashes for nesting
 * seeds, runs a fixed sequence of compaction and refill passes after nesting, and tries to
 * complete a layout that already has locked pieces. The completion step gathers unlocked pieces
 * that are still parked or outside the area. It places them in several orders, each starting from
 * the same captured snapshot and shelf list, and keeps the shortest result with nothing unplaced
 * and no collisions. For up to 8 leftovers blocked by specific reasons, a relaxed retry follows.
 * Any failure restores the starting snapshot and shelf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PriveVia.Models;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Negative widths or heights are clamped to zero, so degenerate bounds give an area of 0
    /// rather than a negative value.
    /// </summary>
    private static double PieceArea(IsoPiece p) => Math.Max(0, p.Bounds.Width) * Math.Max(0, p.Bounds.Height);
    private static double LongSide(IsoPiece p) => Math.Max(Math.Max(0, p.Bounds.Width), Math.Max(0, p.Bounds.Height));
    private static double ShortSide(IsoPiece p) => Math.Min(Math.Max(0, p.Bounds.Width), Math.Max(0, p.Bounds.Height));
    /// <summary>
    /// Each side is floored at 1 so the ratio never divides by zero: 300x50 gives 6, 0x0 gives 1,
    /// and 0.5x200 gives 200.
    /// </summary>
    private static double AspectRatioScore(IsoPiece p)
    {
        double longSide = Math.Max(1.0, LongSide(p));
        double shortSide = Math.Max(1.0, ShortSide(p));
        return longSide / shortSide;
    }
    /// <summary>
    /// Pieces among the four largest by area get 10,000,000 added, so they outrank any other piece
    /// whose area is below that. A top piece of area 5000 scores 10,005,000. The full list is
    /// re-sorted on every call.
    /// </summary>
    private static double AnchorPriority(IsoPiece p, List<IsoPiece> all)
    {
        double area = PieceArea(p);
        double biggest = all.OrderByDescending(PieceArea).Take(4).Contains(p) ? 10_000_000.0 : 0;
        return biggest + area;
    }

    /// <summary>
    /// Area is floored at 1, complexity is scaled by KeyboardSlideMaxMm, and 500 is subtracted per
    /// unit of aspect ratio. A 100x50 piece with complexity 20 scores 5000 + 20*KeyboardSlideMaxMm
    /// - 1000, and long thin pieces can go negative.
    /// </summary>
    private static double FillPriority(IsoPiece p)
    {
        double area = Math.Max(1.0, PieceArea(p));
        double complexity = EstimatePieceComplexity(p);
        return area + complexity * KeyboardSlideMaxMm - (AspectRatioScore(p) * 500.0);
    }
    /// <summary>
    /// The factor is 1 - min(4, ratio)*0.06 + min(0.25, complexity/800), clamped to [0.05, 1], then
    /// multiplied by area. For a 200x100 piece with complexity 40: penalty 0.12, bonus 0.05, factor
    /// 0.93, result 18600.
    /// </summary>
    private static double ShapeEfficiency(IsoPiece p)
    {
        double area = Math.Max(1.0, PieceArea(p));
        double complexity = Math.Max(1.0, EstimatePieceComplexity(p));
        double lengthPenalty = Math.Min(4.0, AspectRatioScore(p)) * 0.06;
        return Math.Max(0.05, Math.Min(1.0, 1.0 - lengthPenalty + Math.Min(0.25, complexity / 800.0))) * area;
    }
    /// <summary>
    /// Null is hashed as the empty string and returns 17. Overflow wraps because of unchecked.
    /// Characters are hashed case-sensitively, so "A" gives 17*31+65 = 592 and "a" differs.
    /// </summary>
    private static int StablePieceHash(string text)
    {
        // Hash stabile, indipendente dalla GC/runtime. Non e' crittografico, serve solo per seed deterministici.
        unchecked
        {
            int h = 17;
            string s = text ?? string.Empty;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                h = (h * 31) + c;
            }
            return h;
        }
    }
    /// <summary>
    /// Returns 0 when there is no document. Otherwise it folds in the area size rounded to whole
    /// mm, then for each piece its name hash, rounded bounds and its contour, notch and hole
    /// counts. Pieces are sorted case-insensitively by name first, so the seed does not depend on
    /// list order. Any change to those counts or rounded sizes changes the seed.
    /// </summary>
    private int BuildDeterministicNestSeed()
    {
        if (_doc == null) return 0;
        unchecked
        {
            int h = 17;
            h = (h * 31) + (int)Math.Round(_doc.PlacementArea.WidthMm);
            h = (h * 31) + (int)Math.Round(_doc.PlacementArea.HeightMm);
            foreach (var p in _doc.Pieces.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                h = (h * 31) + StablePieceHash(p.Name);
                h = (h * 31) + (int)Math.Round(p.Bounds.Width);
                h = (h * 31) + (int)Math.Round(p.Bounds.Height);
                h = (h * 31) + p.Contour.Count;
                h = (h * 31) + p.Notches.Count;
                h = (h * 31) + p.Holes.Count;
            }
            return h;
        }
    }

    /// <summary>
    /// Counts contour points whose X and Y are both not NaN, plus 4 per notch and 6 per hole. For
    /// example, 12 points, 1 notch and 2 holes give 12+4+12 = 28. A null piece gives 0.
    /// </summary>
    private static double EstimatePieceComplexity(IsoPiece piece)
    {
        if (piece == null) return 0;
        return piece.Contour.Count(p => !double.IsNaN(p.X) && !double.IsNaN(p.Y))
               + (piece.Notches.Count * 4)
               + (piece.Holes.Count * 6);
    }

    /// <summary>
    /// The gap is clamped to non-negative. After the fixed compact, small-piece, fill and reinsert
    /// sequence, up to two extra rounds repeat the work. They stop early on abort or timeout, or
    /// when used length does not shrink by more than 0.5 mm. Collisions are refreshed only outside
    /// auto-nesting.
    /// </summary>
    private void RunGuidedPostNestOptimization(NestingOptions options)
    {
        double targetGap = Math.Max(0, options.BufferMm);

        CompactLayoutVertically(targetGap);
        CompactLayout(targetGap);
        MicroCompactLayout(targetGap);

        OptimizeSmallPiecesPass(options);
        FillRemainingHolesPass(options);
        CompactLayout(targetGap);
        ReinsertRightmostSmallBlockPass(options, 5);
        CompactLayout(targetGap);
        MicroCompactLayout(targetGap);

        // Non ti chiede di premere 3 tre volte:
        // se dopo compact/fill riga 1 accorcia, lei stessa fa un secondo/terzo tentativo automatico.
        for (int pass = 0; pass < 2; pass++)
        {
            if (ShouldAbortLockedLargePostBestTrial931() || IsAutoNestTimeExpired()) break;
            double lenBefore = GetCurrentNestUsedLength();
            CompactLayoutVertically(targetGap);
            CompactLayout(targetGap);
            FillRemainingHolesPass(options);
            ReinsertRightmostPiecesPass(options, 6);
            ReinsertRightmostSmallBlockPass(options, 5);
            CompactLayout(targetGap);
            MicroCompactLayout(targetGap);

            double lenAfter = GetCurrentNestUsedLength();
            // With lenBefore 3000 and lenAfter 2999.6, 2999.6 >= 2999.5, so the loop stops because
            // the gain was under 0.5 mm.
            if (lenAfter >= lenBefore - 0.5) break;
        }

        if (!_isAutoNesting)
        {
            UpdateAllCollisions();
        }
    }
    /// <summary>
    /// Returns true only when every repair piece is placed and the evaluation reports zero unplaced
    /// and zero collisions. On any false return after the early skip, the document and shelf are
    /// put back to their starting state. From 16 pieces up, the work goes to
    /// TryFinishLockedLargeTail917. Smaller sets try several placement orders here.
    /// </summary>
    private bool TryFinishLockedPartialAlternative908(NestingOptions options, int attemptLogNumber)
    {
        if (_doc == null) return false;

        // Both copies are taken before anything moves. Each variant and every rollback path starts
        // from them, so a false result leaves the caller's layout and shelf as they were.
        var startSnapshot = CaptureNestDocumentSnapshot();
        var startShelf = _parkingShelfPieces.ToList();

        // Candidates are unlocked shelf pieces without duplicates, plus unlocked document pieces
        // lying outside the placement area that are not already listed.
        var toRepair = _parkingShelfPieces
            .Where(p => p != null && !p.Locked)
            .Distinct()
            .ToList();

        foreach (var p in _doc.Pieces)
        {
            if (p == null || p.Locked) continue;
            if (PieceOutsidePlacementArea(p) && !toRepair.Contains(p)) toRepair.Add(p);
        }

        // PATCH 915: il completamento Locked Large Patterns NON deve diventare
        // "poco piazzato -> buttiamo via e ricominciamo". Per 20+ pezzi usiamo una soglia scalabile.
        int unplacedBeforeForRetryPolicy = _doc.Pieces.Count(p => p != null && !p.Locked);
        // With fewer than 20 unlocked pieces the limit is 4; with 32 or more it is all of them. In
        // between it is ceil(0.65n) floored at 8 and capped at n. For example, n=25 gives
        // ceil(16.25) = 17.
        int lockedFinishMaxRetryPieces = unplacedBeforeForRetryPolicy < 20
            ? 4
            : unplacedBeforeForRetryPolicy >= 32
                ? unplacedBeforeForRetryPolicy
                : Math.Min(unplacedBeforeForRetryPolicy, Math.Max(8, (int)Math.Ceiling(unplacedBeforeForRetryPolicy * 0.65)));
        // Skips without moving anything when there is nothing to repair or too many pieces. The
        // log is queued on the UI dispatcher at Background priority and is not awaited, so the
        // count and threshold are copied to locals first.
        if (toRepair.Count == 0 || toRepair.Count > lockedFinishMaxRetryPieces)
        {
            int countForLog = toRepair.Count;
            int thresholdForLog = lockedFinishMaxRetryPieces;
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Log($"PATCH 915 LOCKED FIRST COMPLETE: skipped, pezzi={countForLog}, soglia-scalabile={thresholdForLog}; serve nuova alternativa base.")), DispatcherPriority.Background);
            return false;
        }

        // Each one-time flag is set before logging, so the message is queued only once while the
        // flag stays true.
        if (toRepair.Count > 4 && !_lockedLargeFirstCompletionLogged915)
        {
            _lockedLargeFirstCompletionLogged915 = true;
            int countForLog = toRepair.Count;
            int thresholdForLog = lockedFinishMaxRetryPieces;
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Log($"PATCH 915 LOCKED FIRST COMPLETE: completamento scalabile attivo, pezzi-da-chiudere={countForLog}, soglia={thresholdForLog}; non riparto finche posso chiudere il piazzato.")), DispatcherPriority.Background);
        }

        if (toRepair.Count >= 24 && !_lockedScalableFirstCompletionLogged916)
        {
            _lockedScalableFirstCompletionLogged916 = true;
            int countForLog = toRepair.Count;
            int thresholdForLog = lockedFinishMaxRetryPieces;
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Log($"PATCH 916 LOCKED LARGE FIRST COMPLETE: chiudo tutti i pezzi rimasti, pezzi-da-chiudere={countForLog}, soglia={thresholdForLog}; niente restart anticipato.")), DispatcherPriority.Background);
        }

        string namesForLog = string.Join(",", toRepair.Select(p => p.Name));
        Application.Current.Dispatcher.BeginInvoke(new Action(() => Log("PATCH 908 LOCKED QUICK FINISH QUALITY: provo pezzi=" + namesForLog + ", mode=multi-order+no-inside-waste.")), DispatcherPriority.Background);

        // PATCH 917: per 16+ pezzi non eseguo tante prove grafiche una dopo l'altra.
        if (toRepair.Count >= 16)
        {
            // The large-tail routine receives the start snapshot and shelf. If it fails, the
            // rollback is repeated here before returning false.
            if (TryFinishLockedLargeTail917(options, attemptLogNumber, startSnapshot, startShelf, toRepair))
            {
                return true;
            }

            RestoreNestDocumentSnapshot(startSnapshot);
            _parkingShelfPieces.Clear();
            foreach (var p in startShelf) _parkingShelfPieces.Add(p);
            return false;
        }

        Dictionary<IsoPiece, PieceNestSnapshot>? best = null;
        double bestLength = double.MaxValue;
        int bestVariant = -1;
        int variantsTried = 0;
        int variantsComplete = 0;
        string lastFail = "-";

        try
        {
            // The spacing passed to placement is the option buffer, clamped to zero, plus a 0.2 mm
            // margin. The relaxed routine does not add this margin.
            double buffer = Math.Max(0, options.BufferMm) + 0.2;
            double currentLength = GetCurrentNestUsedLength();

        // Significa: proviamo i pezzi mancanti in più ORDINI grafici diversi,
        // e teniamo il migliore che resta chiuso: 0 collisioni + 0 fuori.
        int finishOrderLimit = toRepair.Count <= 3
            ? 12
            : toRepair.Count <= 8
                ? 10
                : toRepair.Count <= 16
                    ? 5
                    : toRepair.Count <= 28
                        ? 3
                        : 2;
        // Fewer pieces allow more orders: up to 12 for 3 or fewer, and 10 for 4 to 8.
        var orders = BuildLockedQuickFinishOrders908(toRepair)
            .Take(finishOrderLimit)
            .ToList();

        // Every order starts over from the start snapshot and shelf, so one variant's placements
        // never leak into the next.
        for (int ov = 0; ov < orders.Count; ov++)
        {
            if (ShouldAbortLockedLargePostBestTrial931() || IsAutoNestTimeExpired()) break;
            RestoreNestDocumentSnapshot(startSnapshot);
            _parkingShelfPieces.Clear();
            foreach (var p in startShelf) _parkingShelfPieces.Add(p);

            bool finishOk = true;
            variantsTried++;
            foreach (var piece in orders[ov])
            {
                if (piece == null) continue;
                if (ShouldAbortLockedLargePostBestTrial931() || IsAutoNestTimeExpired()) { finishOk = false; lastFail = "timeout"; break; }

                // The piece leaves the shelf and is moved to 1200 mm beyond the right edge and
                // below the origin before a position is searched.
                _parkingShelfPieces.Remove(piece);
                MovePieceLeftTopTo(piece, _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 1200, _doc.PlacementArea.OriginY + 1200);

                // Obstacles are pieces already in the area that are not on the shelf, so pieces
                // later in this order are not yet counted.
                var allOthers = _doc.Pieces
                    .Where(p => p != null && p != piece)
                    .Where(p => !_parkingShelfPieces.Contains(p))
                    .Where(p => !PieceOutsidePlacementArea(p))
                    .ToList();

                // With 6 pieces and a 3000 mm width, extraRight = max(450, min(2100, 570)) = 570.
                // Before any best exists, the limit is currentLength + 570. Once a best exists, it
                // becomes min(best - 0.5, currentLength + 570), but never less than currentLength
                // + 180. For 4 or fewer pieces extraRight is 180, so the first limit is
                // currentLength + 420.
                double extraRight = (toRepair.Count <= 4 ? 180.0 : Math.Max(450.0, Math.Min(_doc.PlacementArea.WidthMm * 0.70, toRepair.Count * 95.0)));
                double localied = bestLength < double.MaxValue ? Math.Min(bestLength - 0.5, currentLength + extraRight) : currentLength + Math.Max(420.0, extraRight);
                double limit = Math.Max(currentLength + 180.0, localied);

                // Passes false as the last argument, while the relaxed routine passes true. A
                // failed or out-of-area placement returns the piece to the shelf, records
                // "name:reason" and drops this order.
                if (!TryPlaceLockedFinishPiece908(piece, allOthers, options, buffer, limit, out string whyFail, false) || PieceOutsidePlacementArea(piece))
                {
                    finishOk = false;
                    lastFail = piece.Name + ":" + whyFail;
                    _parkingShelfPieces.Add(piece); // rimette nello shelf, poi rollback completo se necessario
                    break;
                }
            }

            if (!finishOk) continue;

            // A variant counts as complete only with zero unplaced and zero collisions. It
            // replaces the best only if it is more than 0.1 mm shorter, so on ties the earlier
            // order wins.
            var evaluated = EvaluateCurrentNestingAlternative(attemptLogNumber - 1);
            if (evaluated.UnplacedCount == 0 && evaluated.CollisionCount == 0)
            {
                variantsComplete++;
                if (evaluated.UsedLength < bestLength - 0.1)
                {
                    bestLength = evaluated.UsedLength;
                    best = CaptureNestDocumentSnapshot();
                    bestVariant = ov + 1;
                }
            }
            else
            {
                lastFail = $"validazione:collisioni={evaluated.CollisionCount},fuori={evaluated.UnplacedCount}";
            }
        }

        // The shortest complete variant is restored, and the shelf is emptied because all repair
        // pieces are now placed.
        if (best != null)
        {
            RestoreNestDocumentSnapshot(best);
            _parkingShelfPieces.Clear();
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Log($"PATCH 908 LOCKED QUICK FINISH QUALITY: riuscito, variante={bestVariant}, provate={variantsTried}, complete={variantsComplete}, lunghezza={bestLength:F0}, collisioni=0, fuori=0.")), DispatcherPriority.Background);
            if (toRepair.Count > 4)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => Log($"PATCH 915 LOCKED FIRST COMPLETE: piazzato chiuso senza restart, pezzi-riparati={toRepair.Count}, ordini-provati={variantsTried}.")), DispatcherPriority.Background);
            }
            return true;
        }

        // PATCH 942 (Locked Large residual relaxed finish):
        // se dopo la prova deterministica restano pochi pezzi (fino a 8) e le prove
        // si fermano per pruned-inside / no-free-candidate, NON conviene restartare subito
        // o lasciare il vecchio inside-waste ossessivo. Qui faccio una sola passata finale:
        // riempimento/sfridi esterni con vincoli un po' più ampi, ma validazione hard obbligatoria.
        // Se anche questa fallisce, rollback completo come prima.
        if (toRepair.Count <= 8 && !string.IsNullOrWhiteSpace(lastFail))
        {
            // The relaxed pass runs only when the last failure text contains one of these two
            // markers. A validation or timeout failure leads straight to rollback.
            bool residualBlocked = lastFail.Contains("pruned-inside") || lastFail.Contains("no-free-candidate");
            if (residualBlocked)
            {
                if (TryFinishLockedResidualRelaxed942(
                        options,
                        attemptLogNumber,
                        startSnapshot,
                        startShelf,
                        toRepair,
                        currentLength,
                        variantsTried,
                        variantsComplete,
                        lastFail))
                {
                    return true;
                }
            }
        }

        // Falls through to the shared rollback below.
        Application.Current.Dispatcher.BeginInvoke(new Action(() => Log($"PATCH 908 LOCKED QUICK FINISH QUALITY: fallito, provate={variantsTried}, complete={variantsComplete}, ultimo={lastFail}; rollback.")), DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // Any exception is only logged by type name, then the shared rollback runs.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Log("PATCH 908 LOCKED QUICK FINISH QUALITY: errore=" + ex.GetType().Name + "; rollback.")), DispatcherPriority.Background);
        }

        // Shared rollback for the failure and exception paths.
        RestoreNestDocumentSnapshot(startSnapshot);
        _parkingShelfPieces.Clear();
        foreach (var p in startShelf) _parkingShelfPieces.Add(p);
        return false;
    }

    /// <summary>
    /// Runs only for 1 to 8 pieces and with enough time left. It tries at most 8 or 5 orders with
    /// the unpadded buffer and a fixed length limit. It keeps the shortest fully valid result, or
    /// restores the start snapshot and shelf.
    /// </summary>
    private bool TryFinishLockedResidualRelaxed942(
        NestingOptions options,
        int attemptLogNumber,
        Dictionary<IsoPiece, PieceNestSnapshot> startSnapshot,
        List<IsoPiece> startShelf,
        List<IsoPiece> toRepair,
        double startLength,
        int strictVariantsTried,
        int strictVariantsComplete,
        string strictLastFail)
    {
        if (_doc == null) return false;
        if (toRepair == null || toRepair.Count == 0 || toRepair.Count > 8) return false;

        // Requires more than the reserve plus 3 seconds left. A NaN or infinite value also returns
        // false without changing anything.
        double secondsLeft = (_autoNestEndTime - DateTime.Now).TotalSeconds;

        double safeClose = GetLockedLargeSafeCloseReserveSeconds935(options);
        if (double.IsNaN(secondsLeft) || double.IsInfinity(secondsLeft) || secondsLeft <= safeClose + 3.0) return false;

        // The activation message is logged once. The attempt message below is logged on every
        // call.
        if (!_lockedResidualRelaxedFinishLogged942)
        {
            _lockedResidualRelaxedFinishLogged942 = true;
            LogLockedPostBestBackground938("PATCH 942 LOCKED RELAXED FINISH: attivo dopo strict=" + strictLastFail + "; niente inside-waste sui normali, hard validation obbligatoria.");
        }

        LogLockedPostBestBackground938("PATCH 942 LOCKED RELAXED FINISH: provo alternativa=" + attemptLogNumber +
                                       ", residui=" + toRepair.Count +
                                       ", timeLeft=" + secondsLeft.ToString("F1") +
                                       "s, strictProvate=" + strictVariantsTried +
                                       ", strictComplete=" + strictVariantsComplete +
                                       ".");

        Dictionary<IsoPiece, PieceNestSnapshot>? best = null;
        double bestLength = double.MaxValue;
        int bestVariant = -1;
        int variantsTried = 0;
        int variantsComplete = 0;
        string lastFail = "-";

        // Molto poche varianti: questa è il recupero finale 942, non deve restartare tutto per minuti.
        var orders = BuildLockedQuickFinishOrders908(toRepair)
            .Take(toRepair.Count <= 4 ? 8 : 5)
            .ToList();

        // Unlike the strict pass, no 0.2 mm margin is added. The limit stays fixed at startLength
        // plus 520 or 760 mm and is not tightened by earlier results.
        double buffer = Math.Max(0, options.BufferMm);
        double extraRight = toRepair.Count <= 4 ? 520.0 : 760.0;
        double limit = startLength + extraRight;

        try
        {
            // Each order resets to the start snapshot and shelf, as in the strict pass.
            for (int ov = 0; ov < orders.Count; ov++)
            {
                if (ShouldAbortLockedLargePostBestTrial931() || IsAutoNestTimeExpired())
                {
                    lastFail = "timeout";
                    break;
                }

                RestoreNestDocumentSnapshot(startSnapshot);
                _parkingShelfPieces.Clear();
                foreach (var p in startShelf) _parkingShelfPieces.Add(p);

                bool finishOk = true;
                variantsTried++;

                foreach (var piece in orders[ov])
                {
                    if (piece == null) continue;
                    if (ShouldAbortLockedLargePostBestTrial931() || IsAutoNestTimeExpired())
                    {
                        finishOk = false;
                        lastFail = "timeout";
                        break;
                    }

                    _parkingShelfPieces.Remove(piece);
                    MovePieceLeftTopTo(piece, _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + 1200, _doc.PlacementArea.OriginY + 1200);

                    var allOthers = _doc.Pieces
                        .Where(p => p != null && p != piece)
                        .Where(p => !_parkingShelfPieces.Contains(p))
                        .Where(p => !PieceOutsidePlacementArea(p))
                        .ToList();

                    // Same placement call as the strict pass, but with true as the last argument
                    // and the wider fixed limit.
                    if (!TryPlaceLockedFinishPiece908(piece, allOthers, options, buffer, limit, out string whyFail, true) ||
                        PieceOutsidePlacementArea(piece))
                    {
                        finishOk = false;
                        lastFail = piece.Name + ":" + whyFail;
                        _parkingShelfPieces.Add(piece);
                        break;
                    }
                }

                if (!finishOk) continue;

                var evaluated = EvaluateCurrentNestingAlternative(attemptLogNumber - 1);
                if (evaluated.UnplacedCount == 0 && evaluated.CollisionCount == 0)
                {
                    variantsComplete++;
                    if (evaluated.UsedLength < bestLength - 0.1)
                    {
                        bestLength = evaluated.UsedLength;
                        best = CaptureNestDocumentSnapshot();
                        bestVariant = ov + 1;
                    }
                }
                else
                {
                    lastFail = $"validazione:collisioni={evaluated.CollisionCount},fuori={evaluated.UnplacedCount}";
                }
            }

            // On success the shelf is emptied and the success flag is set before logging.
            if (best != null)
            {
                RestoreNestDocumentSnapshot(best);
                _parkingShelfPieces.Clear();
                _lockedResidualRelaxedFinishSuccessLogged942 = true;
                LogLockedPostBestBackground938("PATCH 942 LOCKED RELAXED FINISH: riuscito alternativa=" + attemptLogNumber +
                                               ", variante=" + bestVariant +
                                               ", provate=" + variantsTried +
                                               ", complete=" + variantsComplete +
                                               ", L=" + bestLength.ToString("F0") +
                                               ", collisioni=0, fuori=0.");
                return true;
            }

            LogLockedPostBestBackground938("PATCH 942 LOCKED RELAXED FINISH: fallito alternativa=" + attemptLogNumber +
                                           ", provate=" + variantsTried +
                                           ", complete=" + variantsComplete +
                                           ", ultimo=" + lastFail +
                                           "; rollback.");
        }
        catch (Exception ex)
        {
            LogLockedPostBestBackground938("PATCH 942 LOCKED RELAXED FINISH: errore=" + ex.GetType().Name + "; rollback.");
        }

        // Reached after a failed loop or an exception, and restores the state the caller passed
        // in.
        RestoreNestDocumentSnapshot(startSnapshot);
        _parkingShelfPieces.Clear();
        foreach (var p in startShelf) _parkingShelfPieces.Add(p);
        return false;
    }
}
