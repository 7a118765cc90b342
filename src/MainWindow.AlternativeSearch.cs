/*
 * Searches for the best nesting layout within a time limit. It runs repeated alternative attempts
 * from the same starting snapshot, evaluates each one, and keeps the lowest-scoring result that
 * has no unplaced pieces and no collisions. Each attempt restores the start snapshot, may rebuild
 * from the current best through a local repack, picks a placement mode, sets a per-attempt
 * deadline, runs the simple auto-nest loop, and then evaluates, optionally repairs and compares.
 * When locked pieces sit inside the placement area, a separate route adds time guards, rolls back
 * to the best after each trial and applies plateau limits. The reset block must run before any
 * attempt because many private fields are shared with the other partial MainWindow methods. At the
 * end the best snapshot is applied; otherwise a stored historical best, or the start layout with
 * non-locked pieces parked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PriveVia.Models;
using PriveVia.Services;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
/// <summary>
/// Works in place on _doc: the document ends up holding the chosen layout, and the parking shelf
/// and the _autoNest placed and unplaced lists are rebuilt to match it. startSnapshots is the
/// layout every attempt restarts from. _autoNestEndTime and _autoNestStopRequested are read but not
/// set here, so the caller's deadline and stop flag decide when the loop ends. Log output is queued
/// to the UI dispatcher rather than written directly.
/// </summary>
private void RunTimedAlternativeNestingSearch(NestingOptions options, Dictionary<IsoPiece, PieceNestSnapshot> startSnapshots)
{
    // Without a document there is nothing to nest, and later code dereferences _doc.Pieces
    // directly, so the method returns before touching any state.
    if (_doc == null) return;

    // Holds the best fully valid alternative so far, meaning zero unplaced and zero collisions. It
    // stays null until one is found. Many branches below switch between a build-from-scratch phase
    // (null) and a post-best refinement phase (non-null).
    NestingAlternativeResult? best = null;
    int attempt = 0;
    // Decided once before the loop: true when any piece is locked and lies inside the placement
    // area. Locks are not re-read during the search, so every later locked-route branch uses this
    // initial answer.
    bool lockedInternalRoute906 = _doc.Pieces.Any(p => p != null && p.Locked && !PieceOutsidePlacementArea(p));
    // The first counter counts consecutive early-skipped post-best variants on the first-complete
    // route and drives the invalid-plateau rule. The next counts locked post-best trials whose
    // best length did not shrink by more than 0.75 mm and drives the nonproductive-plateau stop.
    int postLockedNoGainStreak908 = 0;
    int postLockedUnplacedPlateau908 = 0;

    // Resets the once-per-run log flags and the locked-route state fields shared with the helper
    // methods. Without this, a second search would skip its log lines and could start with
    // hard-abort, overtime or timing-trace state left from the previous run.
    _lockedLargeInvalidPostBestStreak940 = 0;
    _lockedLocalRepackNoCompactLogged910 = false;
    _lockedSkipHeavyRepairLogged912 = false;
    _lockedSuppressTrialUiRefresh912 = false;
    _lockedPostBestTimeboxLogged914 = false;
    _lockedPostBestPhaseStart914 = DateTime.MinValue;
    _lockedLargeFirstCompletionLogged915 = false;
    _lockedScalableFirstCompletionLogged916 = false;
    _lockedLargeTailCompletionLogged917 = false;
    _lockedLargeTailFullScanLogged918 = false;
    _lockedLargeDirectBuilderLogged919 = false;
    _lockedFirstCompleteOvertimeActive920 = false;
    _lockedFirstCompleteOvertimeLogged920 = false;
    _lockedFirstCompleteNoRestartLogged920 = false;
    _lockedSafetySeedFirstLogged921 = false;
    _lockedOriginalSeedLogged922 = false;
    _lockedOriginalSeedFailedLogged922 = false;
    _lockedLargeAppendCompleteLogged923 = false;
    _lockedLargeQualityContinuationLogged924 = false;
    _lockedLargeAppendSuppressedLogged924 = false;
    _lockedLargeFreeSpaceContinuationLogged925 = false;
    _lockedLargeFreeSpaceNoSlotLogged925 = false;
    _lockedLargeWatchdogLogged926 = false;
    _lockedLargePassStallLogged926 = false;
    _lockedLargeColumnCompleteLogged927 = false;
    _lockedLargeColumnCompleteFailedLogged927 = false;
    _lockedLargeFastColumnFlushLogged928 = false;
    _lockedLargeFastColumnFlushFailedLogged928 = false;
    _lockedLargeApplyFirstCompleteLogged929 = false;
    _lockedLargeStopBestLogged929 = false;
    _lockedLargeContinueUntilTimeLogged930 = false;
    _lockedLargeTimeExpiredBestLogged930 = false;
    _lockedLargeNoLateAttemptLogged933 = false;
    _lockedLargeFinalReserveLogged934 = false;
    _lockedLargeSafeCloseLogged935 = false;
    _lockedLargeInvalidPlateauLogged936 = false;
    _lockedLargePlateauRecoveryGeneration940 = 0;
    _lockedLargeInvalidPostBestStreak940 = 0;
    _lockedLargePlateauRecoveryWindowLogged940 = false;
    _lockedLargePlateauRecoveryLogged940 = false;
    _lockedLargePostBestHardAbortActive931 = false;
    _lockedLargePostBestHardAbortLogged931 = false;
    // Stays at double.MaxValue until a valid best on the first-complete route stores its length
    // here.
    _lockedLargeBestLengthForHardAbort931 = double.MaxValue;
    _lockedTimingTraceActive932 = false;
    _lockedTimingTraceAttempt932 = 0;
    // Keeps a separate dictionary of the start snapshots for the locked-route helpers.
    // ToDictionary builds a new dictionary holding the same keys and snapshot objects, so later
    // changes to the caller's dictionary do not affect it. A null argument yields an empty
    // dictionary.
    _lockedOriginalSeedSnapshots922 = startSnapshots != null
        ? startSnapshots.ToDictionary(kv => kv.Key, kv => kv.Value)
        : new Dictionary<IsoPiece, PieceNestSnapshot>();

    // Start-of-run messages are queued at Background priority on the UI dispatcher. The long list
    // of route rules is logged only when the start layout has a locked piece inside the area.
    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
    {
        Log(string.Format(LocalizationService.T("Nesting rotazioni abilitate: {0}"), string.Join(", ", GetAllowedNestAngles(options).Select(a => a.ToString("0") + "°"))));
        Log(LocalizationService.T("Nesting score: lookahead gap/contact attivo."));
        if (lockedInternalRoute906)
        {
            Log("PATCH 911 LOCKED ROLLING ROUTE: locked inclusi nel preseed/no-go; repack rolling su tutti i non bloccati, non solo colonna destra.");
            Log("PATCH 912 LOCKED STABLE TRIALS: redraw tentativi post-best silenziato; repair grid pesante disattivato; rollback immediato alla best valida.");
            Log("PATCH 913 LOCKED PRODUCTIVE REPACK: finestra piu ampia, gate finale hard e stop plateau anti-loop.");
                Log("PATCH 914 LOCKED TIMEBOX: timeout per-alternativa reale, post-best breve e micro-compact finale saltato sui bloccati.");
                Log("PATCH 915 LOCKED FIRST COMPLETE: nessun limite 24/25 pezzi; completamento iniziale scalabile su tutti i pezzi rimasti.");
                Log("PATCH 916 LOCKED LARGE ROUTE: primo completamento fino a tutti i pezzi rimasti; no-go bbox attenuato sui non bloccati, hard-kernel obbligatorio.");
                Log("PATCH 917 LOCKED LARGE TAIL: completamento iniziale con budget dedicato; un solo ordine produttivo, niente permutations/timeout gia scaduto.");
                Log("PATCH 918 LOCKED LARGE TAIL FULL-SCAN: non mi fermo al primo pezzo difficile; scansione full-area timeboxed e retry residui.");
                Log("PATCH 919 LOCKED LARGE DIRECT BUILDER: sui piazzati grandi costruisco subito tutti i non bloccati; niente parziale piccolo + tail enorme.");
                Log("PATCH 920 LOCKED FIRST COMPLETE OVERTIME: prima chiudo una soluzione completa; niente restart finche non esiste una best valida.");
                Log("PATCH 921 LOCKED SAFETY-SEED FIRST: sui piazzati grandi provo subito il layout completo hard-valid prima dei builder lenti.");
                Log("PATCH 922 LOCKED ORIGINAL-SEED: safety-seed catturato prima dell'appoggio; niente builder lento se il layout iniziale e hard-valid.");
                Log("PATCH 924 LOCKED QUALITY CONTINUATION: niente fila unica automatica; continuo il builder qualità allungando solo quanto serve.");
                Log("PATCH 925 LOCKED FREE-SPACE CONTINUATION: i residui vengono provati solo negli intervalli liberi, non sopra il piazzato esistente.");
                Log("PATCH 926 LOCKED WATCHDOG: stop anti-blocco su passate/residui; timeout pezzo ridotto dopo primo blocco qualità.");
                Log("PATCH 927 LOCKED COLUMN COMPLETE: se il builder qualità si ferma, completo i residui in colonne libere, non sopra il piazzato e non in fila unica.");
                Log("PATCH 928 LOCKED FAST COLUMN FLUSH: dopo il primo blocco qualità chiudo subito i residui in colonne bbox-safe; niente ritorno a sinistra e niente freeze.");
                Log("PATCH 930 LOCKED CONTINUE-UNTIL-TIME: dopo la prima best completa continuo a cercare fino al tempo; a tempo/Stop applico la migliore valida.");
                Log("PATCH 931 LOCKED TIME-END ABORT: a tempo scaduto/Stop abortisco subito la variante post-best e applico la best valida; non influisce su Norvirix/DeepNest.");
                Log("PATCH 932 LOCKED TIMING TRACE: diagnostica leggera delle fasi post-best; nessun cambio logica e nessun impatto su Norvirix/DeepNest.");
                Log("PATCH 933 LOCKED GLOBAL TIME: la route locked-large usa il tempo globale scelto; disattivo la timebox post-best 914 e non avvio tentativi finali senza tempo utile.");
                Log("PATCH 934 LOCKED FINAL RESERVE: negli ultimi secondi non avvio nuove varianti post-best; chiudo sulla best valida.");
                Log("PATCH 935 LOCKED SAFE CLOSE: guardia anticipata prima di restore/repack/mode; evita ALT post-best avviate troppo tardi.");
                Log("PATCH 936 LOCKED POST-BEST TRANSACTIONAL CLOSE: rollback immediato delle ALT scartate e stop plateau su varianti incomplete.");
                Log("PATCH 937 LOCKED FINAL REFINE TRACE: skip refine zero-buffer finale con bloccati e trace fasi finalizzazione UI.");
                Log("PATCH 938 LOCKED LOG ORDER: soppressione log ALT post-best tardivi durante la finalizzazione locked.");
                Log("PATCH 939 LOCKED CLOSE REASON: motivo chiusura locked loggato in modo sincrono e non sopprimibile.");
                Log("PATCH 940 LOCKED INVALID PLATEAU RECOVERY: con tempo residuo utile il plateau incompleto cambia strategia invece di chiudere.");
                Log("PATCH 941 LOCKED SMALL RESIDUAL COMPLETION: sulle varianti locked quasi complete provo un finish leggero timeboxed dei pochi residui prima di scartare.");
                Log("PATCH 942 LOCKED RESIDUAL RELAXED FINISH: se il finish strict fallisce per pruned-inside provo un secondo pass rilassato ma hard-valid.");
                Log("PATCH 943 LOCKED UNIVERSAL FIRST COMPLETE: ogni piazzato locked deve prima generare una best completa hard-valid, non solo i large >=40.");
            }
        }), DispatcherPriority.Background);
    // True when the locked route applies and at least one non-locked piece exists to place. On
    // this route the search must first produce one complete hard-valid layout before normal time
    // rules apply. With nothing to place it stays false.
    bool lockedLargeFirstComplete920 = lockedInternalRoute906 && (_doc?.Pieces?.Count(p => p != null && !p.Locked) ?? 0) > 0;

    // Runs while global time remains. On the first-complete route it also runs past the deadline
    // until the first valid best exists; a stop request ends it in either case. Example: deadline
    // passed, route active, best still null, no stop, so the loop keeps going.
    while ((DateTime.Now < _autoNestEndTime || (lockedLargeFirstComplete920 && best == null)) && !_autoNestStopRequested)
    {
        bool resultIsValid;

        // Once a best exists on the first-complete route, a time-end or stop condition reported by
        // the 931 helper closes on that best before any new variant starts. The close reason
        // records whether stop or time caused it.
        if (lockedLargeFirstComplete920 && best != null && ShouldAbortLockedLargePostBestTrial931())
        {
            LogLockedCloseReason939(
                _autoNestStopRequested ? "stop-before-alt" : "time-end-before-alt",
                attempt + 1,
                best,
                postLockedNoGainStreak908,
                null);
            break;
        }

        // Logged only once per run. The best length is copied into a block-local first so the
        // queued message shows the length at this moment; the lambda itself runs later on the
        // dispatcher.
        if (lockedLargeFirstComplete920 && best != null && !_lockedLargeContinueUntilTimeLogged930)
        {
            double bestLength930 = best.UsedLength;
            _lockedLargeContinueUntilTimeLogged930 = true;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Log($"PATCH 930 LOCKED CONTINUE-UNTIL-TIME: best valida disponibile L={bestLength930:F0}; continuo a cercare finche resta tempo, poi applico la migliore valida.");
            }), DispatcherPriority.Background);
        }

        if (lockedLargeFirstComplete920 && best != null)
        {
            TimeSpan remainingForEnd930 = _autoNestEndTime - DateTime.Now;
            double remainingSecondsForEnd930 = remainingForEnd930.TotalSeconds;
            // With a best in hand and 0.75 s or less left, no new variant is started. The time-end
            // message is guarded by its own flag, and the loop then breaks on the current best;
            // for example, 0.6 s left means break and keep the best.
            if (remainingSecondsForEnd930 <= 0.75)
            {
                if (!_lockedLargeTimeExpiredBestLogged930)
                {
                    double bestLength930 = best.UsedLength;
                    _lockedLargeTimeExpiredBestLogged930 = true;
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Log($"PATCH 930 LOCKED TIME-END: tempo finito; uso la migliore soluzione valida L={bestLength930:F0}.");
                    }), DispatcherPriority.Background);
                }
                LogLockedCloseReason939("time-end-before-alt", attempt + 1, best, postLockedNoGainStreak908, remainingSecondsForEnd930);
                break;
            }
        }

        int currentAttemptNumber = attempt + 1;
        // Extra early-close guard from the 935 helper, evaluated with the upcoming attempt number.
        // When it says close, the loop ends without further logging here and the best is applied
        // after the loop.
        if (ShouldSafeCloseLockedLargePostBest935(lockedLargeFirstComplete920, best, options, currentAttemptNumber))
        {
            break;
        }

        int attemptLogNumber = currentAttemptNumber;
        // Timing trace and trial UI suppression apply only to post-best attempts on the
        // first-complete route. This stopwatch measures the whole attempt for the END and abort
        // trace lines; the stage stopwatch is restarted before each phase.
        bool traceThisAttempt932 = lockedLargeFirstComplete920 && best != null;
        Stopwatch? altTimingWatch932 = null;
        if (traceThisAttempt932)
        {
            _lockedSuppressTrialUiRefresh912 = true;
            altTimingWatch932 = Stopwatch.StartNew();
            TimeSpan remainingBeforeAlt932 = _autoNestEndTime - DateTime.Now;
            LogLockedTimingTrace932($"ALT {attemptLogNumber} START post-best, bestL={best.UsedLength:F0}, timeLeft={remainingBeforeAlt932.TotalSeconds:F1}s");
        }

        Stopwatch altStageWatch932 = Stopwatch.StartNew();
        // Every attempt begins from the caller's start layout and a freshly reset parking shelf,
        // so no placement from the previous attempt leaks into this one.
        RestoreNestDocumentSnapshot(startSnapshots);
        if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} restore-start-snapshot END ms={altStageWatch932.ElapsedMilliseconds}");
        altStageWatch932.Restart();
        ResetParkingShelfForNestingAttempt();
        if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} reset-parking END ms={altStageWatch932.ElapsedMilliseconds}, shelf={_parkingShelfPieces.Count}");
        // Overtime is active only while the first-complete route still has no best. It is cleared
        // again when a first valid best is accepted, and after the loop.
        _lockedFirstCompleteOvertimeActive920 = lockedLargeFirstComplete920 && best == null;
        if (_lockedFirstCompleteOvertimeActive920 && !_lockedUniversalFirstCompleteLogged943)
        {
            _lockedUniversalFirstCompleteLogged943 = true;
            int nonLocked943 = _doc?.Pieces?.Count(p => p != null && !p.Locked) ?? 0;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Log($"PATCH 943 LOCKED UNIVERSAL FIRST COMPLETE: attivo, non-bloccati={nonLocked943}; prima chiudo una best hard-valid anche sui piazzati medi/piccoli.");
            }), DispatcherPriority.Background);
        }
        // Logs once when the normal deadline has passed while the search is still waiting for its
        // first complete layout.
        if (_lockedFirstCompleteOvertimeActive920 && DateTime.Now >= _autoNestEndTime && !_lockedFirstCompleteOvertimeLogged920)
        {
            _lockedFirstCompleteOvertimeLogged920 = true;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Log("PATCH 920 LOCKED FIRST COMPLETE OVERTIME: tempo normale scaduto, continuo fino alla prima soluzione completa hard-valid.");
            }), DispatcherPriority.Background);
        }

        // With a best, the document is switched from the start layout to the best layout, and
        // PrepareLocalRepackFromBest sets up this attempt from it. The trace line reports the
        // resulting shelf and preseed sizes.
        if (best != null)
        {
            altStageWatch932.Restart();
            RestoreNestDocumentSnapshot(best.Snapshot);
            if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} restore-best-before-repack END ms={altStageWatch932.ElapsedMilliseconds}");
            altStageWatch932.Restart();
            PrepareLocalRepackFromBest(best, attempt, options);
            if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} local-repack END ms={altStageWatch932.ElapsedMilliseconds}, shelf={_parkingShelfPieces.Count}, preseed={_autoNestPreseedPlacedPieces.Count}");
        }
        else
        {
            // No best yet: the preseed flag is turned off and the list emptied, so nothing from an
            // earlier repack carries into a from-scratch attempt.
            _autoNestUsePreseedPlacedPieces = false;
            _autoNestPreseedPlacedPieces.Clear();
        }

        // Captures the best as it was before the attempt, for later checks on whether this attempt
        // improved the length and whether the post-best counters apply. double.MaxValue marks that
        // no best existed.
        bool bestBeforeAttemptValid = best != null;
        double bestLengthBeforeAttempt = best?.UsedLength ?? double.MaxValue;

        if (lockedLargeFirstComplete920 && best != null && !_lockedLargeUseGlobalTimeLogged933)
        {
            _lockedLargeUseGlobalTimeLogged933 = true;
            double bestLength933 = best.UsedLength;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Log($"PATCH 933 LOCKED GLOBAL TIME: best valida L={bestLength933:F0}; bypass timebox post-best 914, continuo fino al tempo globale.");
            }), DispatcherPriority.Background);
        }

        // Post-best timebox for the locked route when the first-complete flag is off; given how
        // that flag is computed, this means no non-locked piece was counted. The phase start is
        // stamped on the first post-best attempt, and the loop closes on the best once the budget
        // has elapsed.
        if (lockedInternalRoute906 && best != null && !lockedLargeFirstComplete920)
        {
            if (_lockedPostBestPhaseStart914 == DateTime.MinValue)
            {
                _lockedPostBestPhaseStart914 = DateTime.Now;
            }

            // The budget is 12 s with at most 30 non-locked pieces. Otherwise it is 22% of
            // thinking time clamped to 18–45 s; for example, 120 s thinking time gives 26.4 s.
            double postBestBudget914 = _doc.Pieces.Count(p => p != null && !p.Locked) <= 30
                ? 12.0
                : Math.Max(18.0, Math.Min(45.0, options.ThinkingTimeSeconds * 0.22));
            TimeSpan elapsedPostBest914 = DateTime.Now - _lockedPostBestPhaseStart914;
            if (elapsedPostBest914.TotalSeconds >= postBestBudget914)
            {
                double bestLength914 = best.UsedLength;
                if (!_lockedPostBestTimeboxLogged914)
                {
                    _lockedPostBestTimeboxLogged914 = true;
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Log($"PATCH 914 LOCKED POST-BEST TIMEBOX: budget varianti esaurito; uso la best valida L={bestLength914:F0}.");
                    }), DispatcherPriority.Background);
                }
                LogLockedCloseReason939("post-best-timebox", attempt + 1, best, postLockedNoGainStreak908, null, $"timebox914={postBestBudget914:F1}s");
                break;
            }
        }

        // Trial UI refresh is suppressed on the locked route whenever a best existed before this
        // attempt. The flag is cleared again on an abort and after the loop.
        _lockedSuppressTrialUiRefresh912 = lockedInternalRoute906 && bestBeforeAttemptValid;

        // Before a best exists, attempts cycle through modes 0–15 by attempt number. Afterwards
        // the modes come from the post-best cycle, and modes of 32 and above also skip the guided
        // optimization further down.
        if (best == null)
        {
            _nestingAttemptMode = attempt % 16;
        }
        else
        {
            int postBestAttemptIndex = Math.Max(0, attempt - 1);
            // Sixteen post-best modes, starting with 32 and 42. The index is attempt minus 1:
            // attempt 4 uses index 3, giving mode 34, and attempt 17 wraps to index 0, giving 32.
            int[] postBestModeCycle =
            {
                32, 42,
                33, 34, 35, 36, 37, 38, 39, 40, 41, 43, 44, 45, 46, 47
            };
            _nestingAttemptMode = postBestModeCycle[postBestAttemptIndex % postBestModeCycle.Length];
        }

        _nestingAttemptSerial = attempt;
        int attemptLogNumberForFlow = attempt + 1;
        int attemptModeForThisPass = _nestingAttemptMode;
        if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} mode={attemptModeForThisPass}, serial={_nestingAttemptSerial}, shelf-before-loop={_parkingShelfPieces.Count}");
        int pieceCountForGuard = _doc?.Pieces?.Count ?? 0;
        // Unplaced thresholds for accepting repairs: 18% of all pieces rounded up and clamped to
        // 3–8, and 12% rounded up and clamped to 3–6. Example: 20 pieces give 4 and 3. From 22
        // pieces on they are raised to at least 8 and 4, so 30 pieces give 8 and 4.
        int maxAcceptedUnplacedForFullResult = Math.Max(3, Math.Min(8, (int)Math.Ceiling(pieceCountForGuard * 0.18)));
        int maxAcceptedUnplacedForRepair = Math.Max(3, Math.Min(6, (int)Math.Ceiling(pieceCountForGuard * 0.12)));
        if (pieceCountForGuard >= 22)
        {
            maxAcceptedUnplacedForFullResult = Math.Max(maxAcceptedUnplacedForFullResult, 8);
            maxAcceptedUnplacedForRepair = Math.Max(maxAcceptedUnplacedForRepair, 4);
        }
        // Before the first locked best, partial results get a much wider allowance. With 32 or
        // more non-locked pieces it is all of them; otherwise it is 65% rounded up with a floor of
        // 8, capped at the count. Example: 20 non-locked pieces give 13, so both thresholds become
        // 13, with the repair threshold capped at 16.
        if (lockedInternalRoute906 && best == null)
        {
            int nonLockedPieceCountForGuard907 = _doc?.Pieces?.Count(p => p != null && !p.Locked) ?? 0;
            int initialPartialAllowance906 = nonLockedPieceCountForGuard907 >= 32
                ? nonLockedPieceCountForGuard907
                : Math.Min(nonLockedPieceCountForGuard907, Math.Max(8, (int)Math.Ceiling(nonLockedPieceCountForGuard907 * 0.65)));
            maxAcceptedUnplacedForFullResult = Math.Max(maxAcceptedUnplacedForFullResult, initialPartialAllowance906);
            maxAcceptedUnplacedForRepair = Math.Max(maxAcceptedUnplacedForRepair, Math.Min(16, initialPartialAllowance906));
        }

        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
                            Log($"Nesting DEBUG alternativa {attemptLogNumber}: mode={attemptModeForThisPass}");
        }), DispatcherPriority.Background);

        _autoNestStoppedBecauseNoMoves = false;
        // Per-attempt time limit in seconds, depending on piece count and on whether a best
        // exists. Without a best, the locked route with 40 or more pieces gets 42% of thinking
        // time clamped to 90–210 s, and 22 or more pieces get 82% clamped to 42–52 s.
        double maxAttemptSeconds;
        if (best == null)
        {
            int pieceCountForTimeout = _doc?.Pieces?.Count ?? 0;
            if (lockedInternalRoute906 && pieceCountForTimeout >= 40)
            {
                maxAttemptSeconds = Math.Max(90.0, Math.Min(options.ThinkingTimeSeconds * 0.42, 210.0));
            }
            else
            {
            // From 18 to 21 pieces the limit is 70% of thinking time clamped to 28–45 s; below
            // that it is 45% clamped to 18–28 s. Example with 60 s thinking time: 25 pieces give
            // 49.2 s, and 10 pieces give 27 s.
            maxAttemptSeconds = pieceCountForTimeout >= 22
                ? Math.Max(42.0, Math.Min(options.ThinkingTimeSeconds * 0.82, 52.0))
                : (pieceCountForTimeout >= 18 ? Math.Max(28.0, Math.Min(options.ThinkingTimeSeconds * 0.7, 45.0)) : Math.Max(18.0, Math.Min(28.0, options.ThinkingTimeSeconds * 0.45)));
            }
        }
        else
        {
            // Post-best variants are short: thinking time divided by 16, clamped to 4–6 s. For
            // example, 80 s gives 5 s.
            maxAttemptSeconds = Math.Max(4.0, Math.Min(6.0, options.ThinkingTimeSeconds / 16.0));
        }
        TimeSpan remainingGlobal = _autoNestEndTime - DateTime.Now;
        double remainingGlobalSeconds = remainingGlobal.TotalSeconds;
        // Least time worth starting an attempt. Before a best it is up to 12 s. Afterwards it is
        // up to 3 s, but no more than 75% of the per-attempt limit; a 5 s limit gives 3 s.
        double minUsefulAttemptSeconds = best == null
            ? Math.Min(12.0, maxAttemptSeconds)
            : Math.Min(3.0, maxAttemptSeconds * 0.75);

        if (lockedLargeFirstComplete920 && best != null)
        {
            // On the first-complete route after a best, starting a variant needs the largest of
            // three amounts: limit plus 1.25 s (at least 4.5), limit plus 8 s (at least 14), and
            // the 935 safe-close reserve. Example: a 5 s limit gives 6.25 and 14, so at least 14 s
            // must remain.
            double largePostBestMinUseful934 = Math.Max(4.5, maxAttemptSeconds + 1.25);
            double largeFinalReserve934 = Math.Max(14.0, maxAttemptSeconds + 8.0);
            double largeSafeCloseReserve935 = GetLockedLargeSafeCloseReserveSeconds935(options);
            double largePostBestStartReserve935 = Math.Max(largePostBestMinUseful934, Math.Max(largeFinalReserve934, largeSafeCloseReserve935));

            // Both paths break. The inner check only avoids repeating the log and close reason
            // once the late-attempt flag is set, and this close sets all three once-only flags
            // together.
            if (remainingGlobalSeconds < largePostBestStartReserve935)
            {
                if (_lockedLargeNoLateAttemptLogged933)
                {
                    break;
                }

                _lockedLargeNoLateAttemptLogged933 = true;
                _lockedLargeFinalReserveLogged934 = true;
                _lockedLargeSafeCloseLogged935 = true;
                double bestLength933 = best.UsedLength;
                double reserve934 = largePostBestStartReserve935;
                LogLockedCloseReason939(
                    "safe-close-before-loop",
                    attemptLogNumber,
                    best,
                    postLockedNoGainStreak908,
                    remainingGlobalSeconds,
                    $"reserve={reserve934:F1}s");
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log($"PATCH 935 LOCKED SAFE CLOSE: tempo residuo {remainingGlobalSeconds:F1}s < riserva {reserve934:F1}s; guardia secondaria prima del simple-loop, applico la best valida L={bestLength933:F0}.");
                }), DispatcherPriority.Background);
                break;
            }
        }

        // This check never stops the first attempt; it applies once a best exists or at least one
        // attempt has run. The first-complete route without a best is exempt and keeps building.
        if (remainingGlobalSeconds < minUsefulAttemptSeconds && (best != null || attempt > 0))
        {
            if (!(lockedLargeFirstComplete920 && best == null))
            {
            LogLockedCloseReason939("insufficient-time-for-alt", attemptLogNumber, best, postLockedNoGainStreak908, remainingGlobalSeconds, $"minUseful={minUsefulAttemptSeconds:F1}s");
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log($"Nesting: tempo residuo insufficiente per una nuova alternativa completa ({remainingGlobalSeconds:F1}s), uso la best corrente.");
                }), DispatcherPriority.Background);
            break;
            }
        }

        if (lockedLargeFirstComplete920 && best == null)
        {
            // Suspends the per-attempt deadline by setting it one day ahead so the build can run
            // to completion, while the loop condition still checks the stop flag. Otherwise the
            // attempt ends after its limit or at the global deadline, whichever comes sooner.
            _autoNestAttemptEndTime = DateTime.Now.AddDays(1);
            if (!_lockedFirstCompleteNoRestartLogged920)
            {
                _lockedFirstCompleteNoRestartLogged920 = true;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log("PATCH 920 LOCKED FIRST COMPLETE: limite per-alternativa sospeso; costruisco fino a completamento, Stop resta valido.");
                }), DispatcherPriority.Background);
            }
        }
        else
        {
            _autoNestAttemptEndTime = DateTime.Now.AddSeconds(maxAttemptSeconds);
            if (_autoNestAttemptEndTime > _autoNestEndTime)
            {
                _autoNestAttemptEndTime = _autoNestEndTime;
            }
        }
        altStageWatch932.Restart();
        // Places pieces for this attempt using _nestingAttemptMode, _nestingAttemptSerial and
        // _autoNestAttemptEndTime as set above. _autoNestStoppedBecauseNoMoves was cleared before
        // the call and is checked right after it.
        RunSimpleAutoNestLoop(options);
        if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} simple-loop END ms={altStageWatch932.ElapsedMilliseconds}, stopped={_autoNestStoppedBecauseNoMoves}, shelf={_parkingShelfPieces.Count}");
        // If time ran out or stop was requested during a post-best variant, the partial variant is
        // dropped. The best snapshot is restored, the shelf is rebuilt from its unplaced pieces
        // without nulls or duplicates, and UI suppression is lifted before closing.
        if (lockedLargeFirstComplete920 && best != null && ShouldAbortLockedLargePostBestTrial931())
        {
            altStageWatch932.Restart();
            RestoreNestDocumentSnapshot(best.Snapshot);
            _parkingShelfPieces.Clear();
            foreach (IsoPiece job in best.UnplacedPieces.Where(p => p != null).Distinct())
            {
                _parkingShelfPieces.Add(job);
            }

            _lockedSuppressTrialUiRefresh912 = false;
            if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} abort-restore-best END ms={altStageWatch932.ElapsedMilliseconds}, totalMs={altTimingWatch932?.ElapsedMilliseconds ?? 0}");
            LogLockedCloseReason939(
                _autoNestStopRequested ? "stop-during-alt" : "time-end-during-alt",
                attemptLogNumber,
                best,
                postLockedNoGainStreak908);
            break;
        }
        NestingAlternativeResult? attemptResult;
        // A no-moves stop normally discards the attempt. On the locked route it is evaluated
        // first, and it goes on to normal evaluation when at least one non-locked piece was
        // placed. That count is placed pieces minus locked pieces inside the area: 14 placed with
        // 10 locked gives 4, so the flag is cleared.
        if (_autoNestStoppedBecauseNoMoves)
        {
            if (lockedInternalRoute906)
            {
                _lockedTimingTraceActive932 = traceThisAttempt932;
                _lockedTimingTraceAttempt932 = attemptLogNumber;
                altStageWatch932.Restart();
                attemptResult = EvaluateCurrentNestingAlternative(attempt);
                _lockedTimingTraceActive932 = false;
                if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} partial-evaluate906 END ms={altStageWatch932.ElapsedMilliseconds}, placed={attemptResult.PlacedCount}, fuori={attemptResult.UnplacedCount}, coll={attemptResult.CollisionCount}");
                int lockedCount908 = _doc.Pieces.Count(p => p != null && p.Locked && !PieceOutsidePlacementArea(p));
                int placedNonLocked908 = Math.Max(0, attemptResult.PlacedCount - lockedCount908);
                if (placedNonLocked908 > 0)
                {
                    LogLockedPostBestBackground938(string.Format("PATCH 906 LOCKED PARTIAL EVAL: alternativa={0}, piazzati={1}, fuori={2}, collisioni={3}; valuto/repair invece di scartare subito.",
                        attemptLogNumber,
                        placedNonLocked908,
                        attemptResult.UnplacedCount,
                        attemptResult.CollisionCount));
                    _autoNestStoppedBecauseNoMoves = false;
                }
            }
            if (_autoNestStoppedBecauseNoMoves)
            {
                attempt++;
                continue;
            }
        }

        // The trace flag and attempt number are set only for the duration of each evaluation and
        // cleared right after it, so only this attempt's evaluations run with them on.
        _lockedTimingTraceActive932 = traceThisAttempt932;
        _lockedTimingTraceAttempt932 = attemptLogNumber;
        altStageWatch932.Restart();
        NestingAlternativeResult baseResult = EvaluateCurrentNestingAlternative(attempt);
        _lockedTimingTraceActive932 = false;
        if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} base-evaluate END ms={altStageWatch932.ElapsedMilliseconds}, placed={baseResult.PlacedCount}, fuori={baseResult.UnplacedCount}, coll={baseResult.CollisionCount}, L={baseResult.UsedLength:F0}");
        // After a best exists, an incomplete or colliding base is handled in one of two ways. On
        // the locked route it is left as is, with heavy repair skipped and logged once. Otherwise
        // it goes to the promising-incomplete repair, and a non-null result replaces the base.
        if (best != null && (baseResult.UnplacedCount > 0 || baseResult.CollisionCount > 0))
        {
            if (lockedInternalRoute906)
            {
                if (!_lockedSkipHeavyRepairLogged912)
                {
                    _lockedSkipHeavyRepairLogged912 = true;
                    LogLockedPostBestBackground938("PATCH 912 LOCKED TRIAL: repair pesante disattivato nelle varianti post-best; accetto solo alternative complete hard-valid.");
                }
            }
            else
            {
                NestingAlternativeResult? repairedBase = TryRepairPromisingIncompleteAlternative(options, baseResult, best, attemptLogNumber);
                if (repairedBase != null)
                {
                    baseResult = repairedBase;
                }
            }
        }

        // Initial repair runs only while no best exists, when the base has no collisions and
        // between 1 and the full-result threshold of unplaced pieces. The locked route uses its
        // own partial finisher; otherwise the short repair may extend the length. The base is
        // re-evaluated only if a repair reports a change.
        if (best == null && baseResult.UnplacedCount > 0 &&
            baseResult.UnplacedCount <= maxAcceptedUnplacedForFullResult &&
            baseResult.CollisionCount == 0)
        {
            LogLockedPostBestBackground938($"Nesting repair iniziale: provo alternativa {attemptLogNumber}, lunghezza={baseResult.UsedLength:F0}, fuori={baseResult.UnplacedCount}, soglia={maxAcceptedUnplacedForFullResult}.");
            // For 22 or more pieces the extension is 20% of the placement width, clamped to
            // 600–1200 mm. A width of 5000 gives 1000, so the target is base length plus 1000;
            // smaller jobs allow only 25 more.
            double repairExtensionPerAttempt = pieceCountForGuard >= 22
                ? Math.Max(600.0, Math.Min(1200.0, _doc.PlacementArea.WidthMm * 0.20))
                : 25.0;
            bool repairChanged = lockedInternalRoute906
                ? TryFinishLockedPartialAlternative908(options, attemptLogNumber)
                : TryRepairShortIncompleteAlternative(options, baseResult.UsedLength + repairExtensionPerAttempt);
            if (repairChanged)
            {
                baseResult = EvaluateCurrentNestingAlternative(attempt);
                LogLockedPostBestBackground938($"Nesting repair iniziale: risultato, lunghezza={baseResult.UsedLength:F0}, fuori={baseResult.UnplacedCount}, collisioni={baseResult.CollisionCount}.");
            }
        }

        // A base counts only with zero unplaced and zero collisions. It replaces best when there
        // is none or when its Score is lower, so lower Score wins and ties keep the older best.
        bool baseIsValid = baseResult.UnplacedCount == 0 && baseResult.CollisionCount == 0;
        if (baseIsValid)
        {
            if (best == null || baseResult.Score < best.Score)
            {
                bool firstCompleteAccepted920 = _lockedFirstCompleteOvertimeActive920 && best == null;
                best = baseResult;
                postLockedNoGainStreak908 = 0;
                _lockedLargeInvalidPostBestStreak940 = 0;
                // Accepting a best resets both no-gain counters and, on the first-complete route,
                // arms the hard-abort check with this length. Overtime ends here, so later
                // iterations follow the normal deadline.
                if (lockedLargeFirstComplete920)
                {
                    _lockedLargePostBestHardAbortActive931 = true;
                    _lockedLargeBestLengthForHardAbort931 = baseResult.UsedLength;
                }
                _lockedFirstCompleteOvertimeActive920 = false;
                if (firstCompleteAccepted920)
                {
                    double completedLength920 = baseResult.UsedLength;
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Log($"PATCH 920 LOCKED FIRST COMPLETE: prima soluzione completa raggiunta, L={completedLength920:F0}; da ora solo varianti se resta tempo normale.");
                    }), DispatcherPriority.Background);
                }
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _nestingProgressWindow?.UpdateAttemptStats(attemptLogNumber, baseResult.ConsumptionPercent);
                    Log(string.Format(LocalizationService.T("Nesting alternativa {0}: base valida salvata, lunghezza={1:F0} mm, consumo={2:F1}%, collisioni={3}, fuori={4}"), attemptLogNumber, baseResult.UsedLength, baseResult.ConsumptionPercent, baseResult.CollisionCount, baseResult.UnplacedCount));
                }), DispatcherPriority.Background);
            }
        }
        else
        {
            // The invalid-base log is queued and may be dropped by the 938 check. On the locked
            // route it also lists up to eight distinct unplaced piece names, followed by ",..."
            // when more unplaced entries exist.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ShouldSuppressLateLockedPostBestLog938("Nesting DEBUG alternativa")) return;
                Log(string.Format(LocalizationService.T("Nesting DEBUG alternativa {0}: base non valida, collisioni={1}, fuori={2}, lunghezza={3:F0}, score penalizzato."), attemptLogNumber, baseResult.CollisionCount, baseResult.UnplacedCount, baseResult.UsedLength));
                if (lockedInternalRoute906)
                {
                    List<string> placedHere = baseResult.UnplacedPieces.Where(p => p != null).Select(p => p.Name).Distinct().Take(8).ToList();
                    if (placedHere.Count > 0)
                    {
                        Log($"PATCH 906 LOCKED REJECT DIAG: alternativa={attemptLogNumberForFlow}, pezzi-in-appoggio={string.Join(",", placedHere)}" + (baseResult.UnplacedPieces.Count > placedHere.Count ? ",..." : string.Empty) + ".");
                    }
                }
            }), DispatcherPriority.Background);
        }

        // Guided post-nest optimization runs only for pre-best modes (below 32), only when no best
        // existed before or after the base check, and never on the locked route.
        if (attemptModeForThisPass < 32 && !bestBeforeAttemptValid && best == null && !lockedInternalRoute906)
        {
            RunGuidedPostNestOptimization(options);
        }
        _lockedTimingTraceActive932 = traceThisAttempt932;
        _lockedTimingTraceAttempt932 = attemptLogNumber;
        altStageWatch932.Restart();
        // Evaluated again so the result reflects the document after the base repair and optional
        // optimization. This result, not the base, drives the skip, repair and acceptance checks
        // below.
        NestingAlternativeResult result = EvaluateCurrentNestingAlternative(attempt);
        _lockedTimingTraceActive932 = false;
        if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} final-evaluate END ms={altStageWatch932.ElapsedMilliseconds}, placed={result.PlacedCount}, fuori={result.UnplacedCount}, coll={result.CollisionCount}, L={result.UsedLength:F0}");

        // Early skip: a collision-free variant with more unplaced pieces than the full-result
        // threshold, and not at least 80 mm shorter than the best, is dropped without repair.
        // Example: best 3000, threshold 8, result 2950 with 9 out is skipped; at 2900 it is not
        // skipped here.
        if (best != null && result.UnplacedCount > maxAcceptedUnplacedForFullResult &&
            result.CollisionCount == 0 && result.UsedLength >= best.UsedLength - 80.0)
        {
            LogLockedPostBestBackground938($"Nesting alternativa {attemptLogNumber} saltata presto: fuori={result.UnplacedCount}, lunghezza={result.UsedLength:F0}, best={best.UsedLength:F0}.");
            if (lockedInternalRoute906)
            {
                RestoreLockedPostBestTrialToBest936(best, attemptLogNumber, traceThisAttempt932, altStageWatch932, "early-skip");
            }
            if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} EARLY-SKIP totalMs={altTimingWatch932?.ElapsedMilliseconds ?? 0}");
            // On the first-complete route, consecutive early skips after a best count toward a
            // limit of seven.
            if (lockedLargeFirstComplete920 && bestBeforeAttemptValid)
            {
                postLockedNoGainStreak908++;
                _lockedLargeInvalidPostBestStreak940 = postLockedNoGainStreak908;
                int earlySkipStopLimit940 = 7;
                if (postLockedNoGainStreak908 >= earlySkipStopLimit940)
                {
                    TimeSpan remainingForPlateau940 = _autoNestEndTime - DateTime.Now;
                    double remainingSecondsForPlateau940 = remainingForPlateau940.TotalSeconds;
                    // Remaining time is forced to a finite, non-negative number so the comparison
                    // with the reserve and the logged value are always defined.
                    if (double.IsNaN(remainingSecondsForPlateau940) || double.IsInfinity(remainingSecondsForPlateau940)) remainingSecondsForPlateau940 = 0.0;
                    if (remainingSecondsForPlateau940 < 0.0) remainingSecondsForPlateau940 = 0.0;
                    double recoveryReserve940 = GetLockedLargeSafeCloseReserveSeconds935(options);
                    int invalidStreakAtPlateau940 = postLockedNoGainStreak908;

                    // With more time left than the safe-close reserve, the plateau changes
                    // strategy instead of closing. The recovery generation advances, which later
                    // raises the residual completion limit, and the streak counters and plateau
                    // log flag are reset.
                    if (remainingSecondsForPlateau940 > recoveryReserve940)
                    {
                        _lockedLargePlateauRecoveryGeneration940++;
                        postLockedNoGainStreak908 = 0;
                        _lockedLargeInvalidPostBestStreak940 = 0;
                        _lockedLargeInvalidPlateauLogged936 = false;
                        LogLockedPlateauRecovery940(
                            attemptLogNumber,
                            best,
                            invalidStreakAtPlateau940,
                            remainingSecondsForPlateau940,
                            recoveryReserve940,
                            earlySkipStopLimit940,
                            result.UnplacedCount);
                        attempt++;
                        continue;
                    }

                    // Without enough reserve, the invalid-plateau close is logged once, attempt is
                    // still incremented, and the loop ends on the best.
                    if (!_lockedLargeInvalidPlateauLogged936)
                    {
                        _lockedLargeInvalidPlateauLogged936 = true;
                        double bestLength936 = best.UsedLength;
                        LogLockedCloseReason939(
                            "invalid-plateau",
                            attemptLogNumber,
                            best,
                            invalidStreakAtPlateau940,
                            remainingSecondsForPlateau940,
                            $"limit={earlySkipStopLimit940}, fuori={result.UnplacedCount}, reserve={recoveryReserve940:F1}s");
                        LogLockedPostBestBackground938($"PATCH 936 LOCKED INVALID PLATEAU: {invalidStreakAtPlateau940} varianti post-best incomplete consecutive con tempo residuo {remainingSecondsForPlateau940:F1}s <= riserva {recoveryReserve940:F1}s; chiudo sulla best valida L={bestLength936:F0}.");
                    }
                    attempt++;
                    break;
                }
            }
            attempt++;
        }
        else
        {
        // Repair window after a best: no collisions and 1 to full-threshold unplaced. The result
        // must also be more than 6 mm shorter than the best, or within the repair threshold and at
        // most 1 mm longer. Example with best 3000 and thresholds 8 and 4: 5 out at 2990
        // qualifies, but 5 out at 3000 does not.
        if (best != null && result.UnplacedCount > 0 && result.UnplacedCount <= maxAcceptedUnplacedForFullResult &&
            result.CollisionCount == 0 && (result.UsedLength < best.UsedLength - 6.0 ||
                                           (result.UnplacedCount <= maxAcceptedUnplacedForRepair &&
                                            result.UsedLength <= best.UsedLength + 1.0)))
        {
            if (lockedInternalRoute906)
            {
                // The locked route tries a light residual finish capped at six pieces, or eight
                // after a plateau recovery, and never above the full-result threshold. A null
                // result leaves the variant incomplete, and it is rolled back below.
                int completionLimit941 = _lockedLargePlateauRecoveryGeneration940 > 0
                    ? Math.Min(8, maxAcceptedUnplacedForFullResult)
                    : Math.Min(6, maxAcceptedUnplacedForFullResult);
                NestingAlternativeResult? residualCompleted941 = TryCompleteLockedSmallResidual941(
                    options,
                    result,
                    best,
                    attemptLogNumber,
                    completionLimit941);
                if (residualCompleted941 != null)
                {
                    result = residualCompleted941;
                }
                else
                {
                    LogLockedPostBestBackground938($"PATCH 912 LOCKED TRIAL: repair grid saltato per alternativa {attemptLogNumber}, fuori={result.UnplacedCount}; rollback alla best valida.");
                }
            }
            else
            {
            LogLockedPostBestBackground938($"Nesting repair: provo alternativa {attemptLogNumber}, lunghezza={result.UsedLength:F0}, fuori={result.UnplacedCount}.");
            // The short repair gets the best's length as its target. Re-evaluation happens only
            // when it reports a change.
            if (TryRepairShortIncompleteAlternative(options, best.UsedLength))
            {
                result = EvaluateCurrentNestingAlternative(attempt);
                double repairedLength938 = result.UsedLength;
                int repairedUnplaced938 = result.UnplacedCount;
                int repairedCollisions938 = result.CollisionCount;
                LogLockedPostBestBackground938($"Nesting repair: risultato dopo repair, lunghezza={repairedLength938:F0}, fuori={repairedUnplaced938}, collisioni={repairedCollisions938}.");
            }
            }
        }

        // Progress fields are updated for every attempt that was not early-skipped, valid or not.
        _autoNestProgressAttempt = attemptLogNumber;
        _autoNestProgressConsumption = result.ConsumptionPercent;

        // Same acceptance rule as the base: complete, collision-free, and a strictly lower Score
        // than the best.
        resultIsValid = result.UnplacedCount == 0 && result.CollisionCount == 0;
        if (resultIsValid && (best == null || result.Score < best.Score))
        {
            best = result;
            postLockedNoGainStreak908 = 0;
            _lockedLargeInvalidPostBestStreak940 = 0;
            if (lockedLargeFirstComplete920)
            {
                _lockedLargePostBestHardAbortActive931 = true;
                _lockedLargeBestLengthForHardAbort931 = result.UsedLength;
            }
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _nestingProgressWindow?.UpdateAttemptStats(attemptLogNumber, result.ConsumptionPercent);
                Log(string.Format(LocalizationService.T("Nesting alternativa {0}: migliore soluzione valida, lunghezza={1:F0} mm, consumo={2:F1}%, collisioni={3}, fuori={4}"), attemptLogNumber, result.UsedLength, result.ConsumptionPercent, result.CollisionCount, result.UnplacedCount));
            }), DispatcherPriority.Background);
        }
        else
        {
            // The rejection message is queued and may be dropped by the 938 check. It also
            // refreshes the attempt stats with the best's consumption, or 0 without a best. A
            // valid but not better result only updates the stats.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ShouldSuppressLateLockedPostBestLog938("Nesting alternativa")) return;
                _nestingProgressWindow?.UpdateAttemptStats(attemptLogNumber, best?.ConsumptionPercent ?? 0);
                if (!resultIsValid)
                {
                    Log(string.Format(LocalizationService.T("Nesting alternativa {0} scartata: collisioni={1}, fuori={2}."), attemptLogNumber, result.CollisionCount, result.UnplacedCount));
                    if (lockedInternalRoute906)
                    {
                        List<string> placedHere = result.UnplacedPieces.Where(p => p != null).Select(p => p.Name).Distinct().Take(8).ToList();
                        if (placedHere.Count > 0)
                        {
                            Log($"PATCH 906 LOCKED REJECT DIAG: alternativa={attemptLogNumberForFlow}, pezzi-in-appoggio={string.Join(",", placedHere)}" + (result.UnplacedPieces.Count > placedHere.Count ? ",..." : string.Empty) + ".");
                        }
                    }
                }
            }), DispatcherPriority.Background);
        }

        // On the locked route every trial is rolled back to the best layout after evaluation, so
        // the document does not stay on a discarded variant between attempts.
        if (lockedInternalRoute906 && best != null)
        {
            RestoreLockedPostBestTrialToBest936(best, attemptLogNumber, traceThisAttempt932, altStageWatch932, "post-attempt");
            if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} post-attempt totalMs={altTimingWatch932?.ElapsedMilliseconds ?? 0}");
            if (bestBeforeAttemptValid)
            {
                // Improvement must exceed 0.75 mm to reset the plateau counter; a best going from
                // 3000 to 2999.5 still counts as no gain.
                if (best.UsedLength < bestLengthBeforeAttempt - 0.75)
                {
                    postLockedUnplacedPlateau908 = 0;
                }
                else
                {
                    postLockedUnplacedPlateau908++;
                }

                int largeFlowPieceCount913 = _doc.Pieces.Count(p => p != null && !p.Locked);
                // The plateau limit is 18 for up to 30 non-locked pieces. Otherwise it is half the
                // count clamped to 24–60, so 80 non-locked pieces allow 40 trials without gain
                // before the loop ends.
                int postLockedPlateauLimit913 = largeFlowPieceCount913 <= 30
                    ? 18
                    : Math.Max(24, Math.Min(60, largeFlowPieceCount913 / 2));
                if (postLockedUnplacedPlateau908 >= postLockedPlateauLimit913)
                {
                    int plateauCount = postLockedUnplacedPlateau908;
                    double bestLengthAtPlateau = best.UsedLength;
                    LogLockedCloseReason939(
                        "nonproductive-plateau",
                        attemptLogNumber,
                        best,
                        postLockedNoGainStreak908,
                        null,
                        $"plateau913={plateauCount}, limit={postLockedPlateauLimit913}");
                    LogLockedPostBestBackground938($"PATCH 913 LOCKED PLATEAU: {plateauCount} varianti post-best senza miglioramento reale; uso la best valida L={bestLengthAtPlateau:F0} e interrompo il loop locale.");
                    break;
                }
            }
        }

        if (traceThisAttempt932) LogLockedTimingTrace932($"ALT {attemptLogNumber} END totalMs={altTimingWatch932?.ElapsedMilliseconds ?? 0}");
        attempt++;
        // With thinking time of 2 s or less, only one attempt reaches this point before the loop
        // ends. A stop request likewise ends the loop after the current attempt finishes.
        if (options.ThinkingTimeSeconds <= 2.0 || _autoNestStopRequested) break;
        }
    }

    // The locked-route stop message is written once, with the best length copied before queueing.
    if (lockedInternalRoute906 && best != null && _autoNestStopRequested && !_lockedLargeStopBestLogged929)
    {
        double bestLength929 = best.UsedLength;
        _lockedLargeStopBestLogged929 = true;
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            Log($"PATCH 930 LOCKED STOP: stop richiesto; uso la migliore soluzione valida disponibile L={bestLength929:F0}.");
        }), DispatcherPriority.Background);
    }

    // Records why the first-complete route ended if no close reason was logged yet: stop, time
    // end, or another loop exit.
    if (lockedLargeFirstComplete920 && best != null && !_lockedCloseReasonLogged939)
    {
        string loopExitReason939 = _autoNestStopRequested
            ? "stop-loop-exit"
            : (DateTime.Now >= _autoNestEndTime ? "time-end-loop-exit" : "loop-exit");
        LogLockedCloseReason939(loopExitReason939, attempt + 1, best, postLockedNoGainStreak908, null);
    }

    // Trial UI suppression and overtime are switched off so they do not stay active after the
    // search.
    _lockedSuppressTrialUiRefresh912 = false;
    _lockedFirstCompleteOvertimeActive920 = false;

    // Applies the best: restores its snapshot, copies its counts and rebuilds the shelf from its
    // distinct non-null unplaced pieces. The placed list is every document piece that is neither
    // shelved nor outside the area. The UI redraw and final log are queued, then the method
    // returns.
    if (best != null)
    {
        Stopwatch restoreFinalBestWatch932 = Stopwatch.StartNew();
        RestoreNestDocumentSnapshot(best.Snapshot);
        if (lockedLargeFirstComplete920) LogLockedTimingTrace932($"FINAL restore-best END ms={restoreFinalBestWatch932.ElapsedMilliseconds}, bestL={best.UsedLength:F0}");
        _lastAutoNestPlaced = best.PlacedCount;
        _lastAutoNestUnplaced = best.UnplacedCount;
        _parkingShelfPieces.Clear();
        foreach (IsoPiece job in best.UnplacedPieces.Where(p => p != null).Distinct())
        {
            _parkingShelfPieces.Add(job);
        }
        _autoNestPlacedPieces = _doc.Pieces.Where(p => !_parkingShelfPieces.Contains(p) && !PieceOutsidePlacementArea(p)).ToList();
        _autoNestUnplacedPieces = _parkingShelfPieces.ToList();
        _autoNestStoppedBecauseNoMoves = false;
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            RedrawParkingShelf();
            // attempt here is the loop counter after the search, while the log line reports the
            // best's own attempt index plus one.
            _nestingProgressWindow?.UpdateAttemptStats(attempt, best.ConsumptionPercent);
            Log(string.Format(LocalizationService.T("Nesting: scelta migliore finale alternativa {0}, lunghezza={1:F0} mm, consumo={2:F1}%, collisioni={3}, fuori={4}"), best.AttemptIndex + 1, best.UsedLength, best.ConsumptionPercent, best.CollisionCount, best.UnplacedCount));
        }), DispatcherPriority.Background);
        return;
    }


    // No valid alternative was found. A stored historical best is reused only when it was taken
    // with the same number of pieces as now, and it is then treated as fully placed with nothing
    // unplaced.
    bool restoredHistoricalBest = false;
    if (_autoNestBestSnapshot != null && _autoNestBestPieceCount == _doc.Pieces.Count)
    {
        RestoreNestDocumentSnapshot(_autoNestBestSnapshot);
        _parkingShelfPieces.Clear();
        _autoNestPlacedPieces = _doc.Pieces.Where(p => !PieceOutsidePlacementArea(p)).ToList();
        _autoNestUnplacedPieces.Clear();
        _lastAutoNestPlaced = _autoNestPlacedPieces.Count;
        _lastAutoNestUnplaced = 0;
        restoredHistoricalBest = true;
    }
    else
    {
        RestoreNestDocumentSnapshot(startSnapshots);
        _parkingShelfPieces.Clear();
        // Otherwise the start layout is restored and every non-locked piece goes to the shelf with
        // its collision flag cleared. Only locked pieces inside the area count as placed, so no
        // partial layout from the search is applied.
        foreach (var job in _doc.Pieces.Where(p => !p.Locked).ToList())
        {
            job.HasCollision = false;
            if (!_parkingShelfPieces.Contains(job)) _parkingShelfPieces.Add(job);
        }
        _autoNestPlacedPieces = _doc.Pieces.Where(p => p.Locked && !PieceOutsidePlacementArea(p)).ToList();
        _autoNestUnplacedPieces = _parkingShelfPieces.ToList();
        _lastAutoNestPlaced = _autoNestPlacedPieces.Count;
        _lastAutoNestUnplaced = _autoNestUnplacedPieces.Count;
    }
    _autoNestStoppedBecauseNoMoves = false;
    // The shelf panel is hidden when the shelf is empty, and the log states which fallback was
    // used.
    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
    {
        RedrawParkingShelf();
        ParkingShelfPanel.Visibility = _parkingShelfPieces.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (restoredHistoricalBest)
        {
            Log(LocalizationService.T("Nesting: nessuna alternativa valida trovata, ripristinato ultimo piazzato valido storico."));
        }
        else
        {
            Log(LocalizationService.T("Nesting: nessuna alternativa valida trovata, pezzi mantenuti in appoggio per evitare collisioni finali."));
        }
    }), DispatcherPriority.Background);
}
    }
}
