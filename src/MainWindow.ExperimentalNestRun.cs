/*
 * Runs the advanced nesting command. After guard checks and an options dialog, it sends the run in
 * one of two directions. Layouts with locked constraints, or with fewer pieces than a settings
 * threshold, go to RunAutoNest. All others run ExperimentalOpenSourceNestingEngine on a background
 * task, and its placements are applied to the document. Before the engine runs, the method saves
 * undo state, shifts every document and shelf piece so the placement area origin is zero, and
 * snapshots all pieces so a stopped, failed, rejected or throwing run can be rolled back.
 * DeepNest-marked results go through post-document validation with optional local repair and end
 * as a clean import or one of three advisory imports that keep problems visible; other results
 * must pass a strict boundary finalizer and a collision/outside check or are rolled back. The
 * _isAutoNesting and _autoNestStopRequested fields are shared with the progress window's stop
 * event and the engine's stop callback.
 */
using PriveVia.Models;
using PriveVia.Services;
using media = System.Windows.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PriveVia;

public partial class MainWindow
{
    /// <summary>
    /// Handler for the advanced nesting command. Every exit before the try block returns without
    /// moving any piece. Once inside the try, each path either applies a result or calls
    /// RestoreExperimentalParkingShelfAfterRollback. The finally block clears both nesting flags
    /// and closes the progress window on every exit from the try.
    /// </summary>
    private async Task RunExperimentalNestPatch508AsyncExperimental(object sender, RoutedEventArgs e)
    {
        // With no document loaded there is nothing to nest, so the command does nothing.
        if (_doc == null)
            return;

        // MelteLor20 patch 876: durante l'auto-nesting non deve partire l'ottimizzatore
        // sperimentale manuale, anche se l'utente riesce a premere di nuovo il pulsante.
        if (TryBlockAutomaticNestingForButterfly900("ExperimentalNest_Click"))
            return;
        // _isAutoNesting is set inside the try below and cleared in finally, so a second click
        // during an active run only logs a wait message.
        if (_isAutoNesting)
        {
            // The message goes through LocalizationService.T, so the Italian text acts as the
            // lookup key for the localized log line.
            Log(LocalizationService.T("Nesting avanzato: attendere la fine del nesting automatico."));
            return;
        }

        // The dialog is owned by this window; its Options are read only after it closes with a
        // true result.
        var optionsWindow = new NestingOptionsWindow
        {
            Owner = this
        };

        // ShowDialog returns a nullable bool, so both false and null count as cancel and leave the
        // document untouched.
        if (optionsWindow.ShowDialog() != true)
            return;

        // Settings are reloaded after the dialog closes, so the routing threshold and all Nfp and
        // DeepNest limits below come from this fresh copy rather than an earlier value held in
        // _settings.
        _settings = AppSettings.Load();
        // firstPass is the only source of buffer, thinking time and rotation mode for the rest of
        // the run, and it is what RunAutoNest receives on the early routes.
        var firstPass = optionsWindow.Options;
        // Any count above zero sends the whole run to RunAutoNest. That route skips the
        // experimental engine, the undo save, the origin shift and the snapshots done further
        // down.
        int lockedAutomaticNestingConstraints = CountLockedAutomaticNestingConstraints900();
        if (lockedAutomaticNestingConstraints > 0)
        {
            // Half-nested preservation: the external DeepNest route must not receive
            // locked pieces separated from their real local cluster. Force the native
            // MelteLor continuation/local route before collecting any candidate.
            Log(
                $"PATCH 900 LOCKED ROUTE: locked-count={lockedAutomaticNestingConstraints}; " +
                "Macnesting/DeepNest esterno saltato, motore=RunAutoNest interno MelteLor.");
            // Returns as soon as RunAutoNest completes; nothing below runs for this route.
            await RunAutoNest(firstPass);
            return;
        }

        // A threshold of zero or less turns off the small-layout route: Math.Max clamps negatives
        // to 0, and the test below also requires a positive threshold.
        int activeAutomaticNestingPieceCount = Math.Max(0, _settings.NfpLargeLayoutPieceThreshold);
        // Shelf pieces are counted together with document pieces, and Distinct keeps a piece
        // present in both lists from being counted twice. For example, 30 document pieces plus 5
        // shelf pieces with 2 shared give 33.
        int totalAutomaticNestingPieceCount = _doc.Pieces.Concat(_parkingShelfPieces).Distinct().Count();
        // Only strictly fewer pieces than the threshold take this route. With a threshold of 40, a
        // 39-piece layout goes to RunAutoNest, while a 40-piece layout continues to the
        // experimental engine.
        if (activeAutomaticNestingPieceCount > 0 && totalAutomaticNestingPieceCount < activeAutomaticNestingPieceCount)
        {
            // PATCH 484: layout piccoli = qualità prima velocità.
            // Il Core V2 dinamico è molto veloce, ma a volte finisce presto in una
            // configurazione corretta ma meno densa. Con pochi pezzi il costo è
            // accettabile e vogliamo che il tempo scelto venga speso cercando una
            // soluzione migliore, non solo completando rapidamente.
            Log(
                $"PATCH 484 SMALL QUALITY ROUTE: pezzi={totalAutomaticNestingPieceCount}, " +
                $"soglia={activeAutomaticNestingPieceCount}, motore=RunTimedAlternativeNestingSearch, " +
                "CoreV2=no, deterministic-tail=no.");
            // Same early return as the locked route: no undo state is saved and no piece is
            // shifted by this method.
            await RunAutoNest(firstPass);
            return;
        }

        // Reaching this point means the threshold is disabled or the piece count is at least the
        // threshold.
        Log(
            $"PATCH 484 LARGE ROUTE: pezzi={totalAutomaticNestingPieceCount}, " +
            $"soglia={activeAutomaticNestingPieceCount}, motore=ExperimentalOpenSourceNestingEngine.");

        // Counts document pieces whose Locked flag is set, skipping null entries; shelf pieces are
        // not part of this count.
        int lockedConstraintCount824 = _doc.Pieces.Count(p => p != null && p.Locked);
        int specialConstraintCount824 = CountSpecialNestingConstraints824();
        // Either kind of constraint forces the internal route. The flag switches off both DeepNest
        // import options in the engine options and is passed to the engine together with both
        // counts.
        bool forceInternalRoute824 = lockedConstraintCount824 > 0 || specialConstraintCount824 > 0;
        if (forceInternalRoute824)
        {
            // The route choice is only logged here; its effect reaches the engine through the
            // options built below.
            Log(
                "PATCH 824 NESTING ROUTE: " +
                $"deepnest-skipped=si, " +
                $"reason=locked-constraints, " +
                $"locked-count={lockedConstraintCount824}, " +
                $"special-count={specialConstraintCount824}, " +
                "engine=MelteLor-internal.");
        }

        // Undo state is saved before the origin shift, which is the first change this method makes
        // to piece positions.
        SaveUndoState();

        // Motore, validatore, callback live e ripristino lavorano sul materasso [0,W] x [0,H]:
        // il documento passa nello stesso riferimento (Undo riporta l'origine precedente).
        double originX = _doc.PlacementArea.OriginX;
        double originY = _doc.PlacementArea.OriginY;
        // Concat plus Distinct moves a piece that sits in both the document and the shelf only
        // once; moving it twice would double its shift.
        foreach (var piece in _doc.Pieces.Concat(_parkingShelfPieces).Distinct())
            piece.Move(-originX, -originY);
        // The origin is zeroed only after all pieces have moved. The snapshots below are taken
        // afterwards, so they record zero-origin coordinates.
        _doc.PlacementArea.OriginX = 0;
        _doc.PlacementArea.OriginY = 0;

        // These copies are taken before PrepareParkingShelfForNesting and the engine run can
        // change the live collections. They are passed to every rollback call together with the
        // snapshot.
        var originalPieces = new HashSet<IsoPiece>(_doc.Pieces);
        var originalParkedPieces = _parkingShelfPieces.ToList();
        // Width used on rollback: the placement area width when positive, otherwise the document
        // width clamped at zero. For example, an area width of 0 with a document width of 3000
        // gives 3000.
        var documentAreaWidthMm = _doc.PlacementArea?.WidthMm > 0
            ? _doc.PlacementArea.WidthMm
            : Math.Max(0, _doc.Width);
        // Parked pieces missing from the document snapshot get their own entry, so a rollback also
        // has their state. ContainsKey keeps a piece that was already captured from being
        // overwritten.
        var documentSnapshot = CaptureNestDocumentSnapshot();
        foreach (var piece in originalParkedPieces)
            if (!documentSnapshot.ContainsKey(piece))
                documentSnapshot[piece] = CapturePieceNestSnapshot(piece);

        // The deadline is at least one second after the start, so a ThinkingTimeSeconds of 0.3
        // gives a one-second window. The same deadline later sets how much time the zero-buffer
        // refine receives.
        var nestStartedAt = DateTime.Now;
        var stopAt = nestStartedAt.AddSeconds(Math.Max(1.0, firstPass.ThinkingTimeSeconds));
        // Declared outside the try so catch and finally can reach it; it stays null if an
        // exception occurs before the window is created.
        NestingProgressWindow? progressWindow = null;

        try
        {
            // Both flags are cleared again in finally. The stop flag starts false so a stop
            // request left over from an earlier run cannot end this one at once.
            _isAutoNesting = true;
            _autoNestStopRequested = false;
            progressWindow = new NestingProgressWindow(nestStartedAt, stopAt)
            {
                Owner = this
            };
            // The stop button only sets the shared flag. The engine polls it through
            // ShouldStopRequested, and this method checks it again after the engine returns.
            progressWindow.StopRequested += (_, _) => _autoNestStopRequested = true;
            // Close diagnostics from the progress window are logged, with a default localized text
            // when the message is blank.
            progressWindow.CloseDiagnostic1083 += (_, message) =>
                Log(LocalizationService.T(string.IsNullOrWhiteSpace(message)
                    ? "Finestra risultati chiusa."
                    : message));
            progressWindow.Show();
            // Starts the statistics at zero attempts and zero length, so the window shows a
            // defined state before the engine reports anything.
            progressWindow.UpdateAttemptStats(0, 0.0);

            // Called after the snapshots are taken, so the snapshots hold the shelf state from
            // before this preparation.
            PrepareParkingShelfForNesting();

            // The buffer is clamped at zero before it sets the search width. The same clamped
            // value feeds the margin, the minimum distance and the kernel validator, so a negative
            // buffer from the dialog behaves as zero everywhere.
            double expandableSearchWidthMm = ComputeExperimentalExpandableSearchWidth(Math.Max(0, firstPass.BufferMm));
            // Most limits are copied directly from settings; only buffer, thinking time and
            // rotation mode come from the dialog. Each DeepNest import switch is on only when the
            // forced internal route is off and its setting is on. A null results folder or file
            // filter becomes an empty string.
            var engineOptions = new ExperimentalNestingOptions
            {
                MarginMm = Math.Max(0.0, firstPass.BufferMm),
                MinimumRealDistanceMm = Math.Max(0.0, firstPass.BufferMm),
                MaxSeconds = Math.Max(1.0, firstPass.ThinkingTimeSeconds),
                ExpandableAreaWidthMm = expandableSearchWidthMm,
                RotationModeDegrees = firstPass.RotationModeDegrees,
                MaximumAppliedPieces = _settings.NfpMaximumAppliedPieces,
                LargeLayoutPieceThreshold = _settings.NfpLargeLayoutPieceThreshold,
                AllowCompletionOvertime = _settings.NfpAllowCompletionOvertime,
                CompletionOvertimeMaximumSeconds = _settings.NfpCompletionOvertimeMaximumSeconds,
                ShouldStopRequested = () => _autoNestStopRequested,
                OvertimeStarted = secondsLeft =>
                {
                    // Switches the progress window into overtime display with the number of
                    // seconds the engine reports as left.
                    progressWindow?.BeginOvertime(secondsLeft);
                },
                DiagnosticMessage = IsNestingDiagnosticLoggingEnabled831()
                    ? message => LogNestingDiagnostic(message)
                    : null!,
                CoreV2ControlledPlacementPieceLimit = _settings.NfpMaximumAppliedPieces,
                CoreV2ControlledPlacementMaximumSeconds = _settings.NfpControlledPlacementMaximumSeconds,
                PostCompactMaximumPasses = _settings.NfpPostCompactMaximumPasses,
                PostCompactMaximumTests = _settings.NfpPostCompactMaximumTests,
                LaneMaximumPasses = _settings.NfpLaneMaximumPasses,
                LaneMaximumTests = _settings.NfpLaneMaximumTests,
                FuseLaneIntoRotation = _settings.NfpFuseLaneIntoRotation,
                RotationMaximumPasses = _settings.NfpRotationMaximumPasses,
                RotationMaximumTests = _settings.NfpRotationMaximumTests,
                RotationCurrentOnlyFirstPass = _settings.NfpRotationCurrentOnlyFirstPass,
                RotationFocusedPolishEnabled = _settings.NfpRotationFocusedPolishEnabled,
                RotationFocusedPolishStartPass = _settings.NfpRotationFocusedPolishStartPass,
                RotationFocusedPolishMaximumPieces = _settings.NfpRotationFocusedPolishMaximumPieces,
                RotationFocusedPolishMaximumTests = _settings.NfpRotationFocusedPolishMaximumTests,
                ClusterMaximumTests = _settings.NfpClusterMaximumTests,
                ClusterMaximumMilliseconds = _settings.NfpClusterMaximumMilliseconds,
                ClusterMaximumRounds = _settings.NfpClusterMaximumRounds,
                ClusterStageFirstPieceRotation = _settings.NfpClusterStageFirstPieceRotation,
                ClusterInitialMaximumSeeds = _settings.NfpClusterInitialMaximumSeeds,
                ClusterInitialMaximumPartnersPerSeed = _settings.NfpClusterInitialMaximumPartnersPerSeed,
                ClusterInitialPairTestBudget = _settings.NfpClusterInitialPairTestBudget,
                ClusterInitialFirstStageBudget = _settings.NfpClusterInitialFirstStageBudget,
                ClusterInitialSecondStageBudget = _settings.NfpClusterInitialSecondStageBudget,
                ClusterInitialFirstBeam = _settings.NfpClusterInitialFirstBeam,
                ClusterInitialSecondBeam = _settings.NfpClusterInitialSecondBeam,
                ClusterInitialRankedCandidates = _settings.NfpClusterInitialRankedCandidates,
                ExperimentalNestingLabEnabled = _settings.ExperimentalNestingLabEnabled,
                KernelCandidateValidator = CreateExperimentalKernelCandidateValidator(Math.Max(0.0, firstPass.BufferMm), expandableSearchWidthMm),
                KernelPlacementBoundsProvider = CreateExperimentalKernelPlacementBoundsProvider(),
                LivePlacementApplied = CreateExperimentalLivePlacementCallback(progressWindow, liveRightMarginMm: 150),
                DeepNestExternalImportEnabled = !forceInternalRoute824 && _settings.DeepNestExternalImportEnabled,
                DeepNestDisableInternalWhenExternalCandidate = !forceInternalRoute824 && _settings.DeepNestDisableInternalWhenExternalCandidate,
                DeepNestExternalResultsFolder = _settings.DeepNestExternalResultsFolder ?? string.Empty,
                DeepNestExternalResultFileFilter = _settings.DeepNestExternalResultFileFilter ?? string.Empty,
                DeepNestBorderToleranceMm = Math.Max(0.0, _settings.DeepNestBorderToleranceMm),
                ForceMelteLorInternalRoute824 = forceInternalRoute824,
                LockedConstraintCount824 = lockedConstraintCount824,
                SpecialConstraintCount824 = specialConstraintCount824
            };

            // A new engine instance is created for each run, so no engine state carries over
            // between clicks.
            var engine = new ExperimentalOpenSourceNestingEngine();
            // The engine runs on a thread-pool task so the window stays responsive. The await
            // resumes on the UI thread, where the document and controls are changed afterwards.
            ExperimentalNestingResult nestResult = await Task.Run(() => engine.Nest(_doc, engineOptions));

            // A result counts as DeepNest when it succeeded with at least one placement and either
            // its strategy name contains DeepNest in any letter case or it carries a non-blank
            // external source file path.
            if (nestResult != null && nestResult.Success && nestResult.Placements.Count > 0 &&
                ((nestResult.StrategyName ?? string.Empty).IndexOf("DeepNest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 !string.IsNullOrWhiteSpace(nestResult.DeepNestExternalSourceFilePath)))
            {
                // The selected length is stored, clamped at zero, and handed to the progress
                // window with the source file.
                nestResult.DeepNestSelectedLengthMm1045 = Math.Max(0.0, nestResult.UsedLengthMm);
                progressWindow.BeginDeepNestFinalValidation1045(
                    nestResult.DeepNestExternalSourceFilePath,
                    nestResult.DeepNestSelectedLengthMm1045);
                // The displayed-best fields are read back from the window only after it has
                // received the selected file and length; null strings become empty and a negative
                // length becomes 0.
                nestResult.DeepNestDisplayedBestLengthMm1045 = Math.Max(0.0, progressWindow.DeepNestDisplayedBestLengthMm1045);
                nestResult.DeepNestDisplayedBestFilePath1045 = progressWindow.DeepNestDisplayedBestFilePath1045 ?? string.Empty;
                nestResult.DeepNestDisplayedBestMode1045 = progressWindow.DeepNestDisplayedMode1045 ?? string.Empty;

                // Checks whether the file the window shows as best is the same file the engine
                // selected, for the trace line below.
                bool sameDeepNestTraceFile =
                    AreSameDeepNestTraceFile1045(
                        nestResult.DeepNestDisplayedBestFilePath1045,
                        nestResult.DeepNestExternalSourceFilePath);
                // A positive delta means the selected layout is longer than the best the window
                // displayed. For example, selected 2400 mm against displayed 2350 mm gives 50.
                // When no displayed best exists (length 0), the delta is reported as 0.
                double deltaSelectedVsBest =
                    nestResult.DeepNestDisplayedBestLengthMm1045 > 0.0
                        ? nestResult.DeepNestSelectedLengthMm1045 - nestResult.DeepNestDisplayedBestLengthMm1045
                        : 0.0;

                // Trace only; nothing in this block changes which result is applied.
                Log(
                    "PATCH 1045 DEEPNEST BEST TRACE: " +
                    "stage=selected, displayed-mode=" + FormatDeepNestTraceValue1045(nestResult.DeepNestDisplayedBestMode1045) +
                    ", displayed-file=" + FormatDeepNestTraceFile1045(nestResult.DeepNestDisplayedBestFilePath1045) +
                    ", displayed-L=" + FormatDeepNestTraceLength1045(nestResult.DeepNestDisplayedBestLengthMm1045) +
                    ", selected-file=" + FormatDeepNestTraceFile1045(nestResult.DeepNestExternalSourceFilePath) +
                    ", selected-L=" + FormatDeepNestTraceLength1045(nestResult.DeepNestSelectedLengthMm1045) +
                    ", " +
                    $"same-file={(sameDeepNestTraceFile ? "si" : "no")}, delta-selected={deltaSelectedVsBest:0.###} mm.");
            }

            // Reports the placement count, or 0 for a null result or a null placement list.
            progressWindow.UpdatePlacedPiecesStats(nestResult?.Placements?.Count ?? 0);
            // A stop with a usable result does not return here. It logs and falls through to the
            // same application and validation as a normal finish. Only a stop without a usable
            // result rolls back in this block.
            if (_autoNestStopRequested)
            {
                if (nestResult != null && nestResult.Success && nestResult.Placements.Count > 0)
                {
                    // Patch 520: anche in stop, non buttare via una soluzione valida
                    // solo perché il motore ce l'ha consegnata durante la chiusura.
                    Log(
                        "PATCH 881 STOP: stop richiesto; applico la migliore soluzione valida disponibile " +
                        $"({nestResult.Placements.Count} pezzi, strategy={nestResult.StrategyName}).");
                }
                else
                {
                    // Patch 520: se non c'è una soluzione completa valida, ripristina il piazzato precedente.
                    RestoreExperimentalParkingShelfAfterRollback(documentSnapshot, originalPieces, originalParkedPieces, documentAreaWidthMm);
                    // Collisions are recomputed and the canvas redrawn after the rollback, so the
                    // display matches the restored pieces.
                    UpdateAllCollisions();
                    Redraw();
                    // The return below leaves through finally, which clears both flags and closes
                    // the progress window.
                    Log("PATCH 881 STOP: stop richiesto; nessuna soluzione completa valida disponibile, ripristino piazzato precedente.");
                    // MelteLor1048: una ricerca interrotta non è una soluzione pronta.
                    // Niente banner verde di completamento, niente ricalcolo, niente successo falso.
                    progressWindow?.CompleteNestingWithoutApplication1048(
                        "Operazione interrotta: nessuna soluzione completa disponibile.",
                        0,
                        0);
                    // The window is marked as finished without an applied layout before returning,
                    // with zero collision and outside counts.
                    return;
                }
            }

            // A null result, a failed result or one with no placements is never applied. Stopped
            // runs without a usable result have already returned, so this branch covers runs that
            // ended without a stop request.
            if (nestResult == null || !nestResult.Success || nestResult.Placements.Count == 0)
            {
                // PATCH 1048: una ricerca esterna non conclusa non deve risultare
                // come stato "completato" ma restare interruzione/errore, senza
                // applicare alcun risultato non pronto.
                if (nestResult != null)
                {
                    // The pending workflow status is written only when the engine returned a
                    // result object.
                    TryWriteDeepNestExternalPendingWorkflowStatus681(nestResult);
                }

                // Rollback uses the same snapshot, original piece set, parked list and width
                // captured before the run.
                RestoreExperimentalParkingShelfAfterRollback(documentSnapshot, originalPieces, originalParkedPieces, documentAreaWidthMm);
                // Logs the engine message when it has text, otherwise a localized line saying that
                // no valid candidate was generated.
                Log(nestResult != null && nestResult.Message.Length > 0
                    ? nestResult.Message
                    : LocalizationService.T("Nesting avanzato: nessun candidato valido generato."));
                // A message that contains both the internal-route marker and the internal-engine
                // marker is the outcome of a forced internal route. For it, the DeepNest workflow
                // summary is not logged, even if DeepNest appears somewhere in the text.
                bool isOfficialLockedFallbackDiagnostic822 =
                    nestResult != null &&
                    (nestResult.Message ?? string.Empty).IndexOf("PATCH 824 NESTING ROUTE", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (nestResult.Message ?? string.Empty).IndexOf("engine=MelteLor-internal", StringComparison.OrdinalIgnoreCase) >= 0;

                // Otherwise the summary is logged when either the strategy name or the message
                // mentions DeepNest in any letter case.
                if (nestResult != null && !isOfficialLockedFallbackDiagnostic822 &&
                    ((nestResult.StrategyName ?? string.Empty).IndexOf("DeepNest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     (nestResult.Message ?? string.Empty).IndexOf("DeepNest", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    LogDeepNestWorkflowSummary682("pending-or-no-valid-candidate");
                }
                // Only a redraw follows this rollback; the progress window then reports that
                // nothing was applied.
                Redraw();
                progressWindow?.CompleteNestingWithoutApplication1048(
                    "Nessuna soluzione valida applicabile: piazzato precedente ripristinato.",
                    0,
                    0);
                return;
            }

            // Pieces are reset to the captured state before placements are applied. Each placement
            // therefore starts from the pre-run position rather than from any position set after
            // the snapshot was taken.
            RestoreNestDocumentSnapshot(documentSnapshot);

            foreach (var placement in nestResult.Placements)
            {
                // Each entry passes its key and value to
                // ApplyExperimentalPlacementWithEngineTransform. Pieces with no entry are not
                // touched by this loop and keep their restored state.
                ApplyExperimentalPlacementWithEngineTransform(placement.Key, placement.Value);
            }

            // The shelf list is emptied once placements are applied. Rollback calls further down
            // still receive the parked list copied before the run.
            _parkingShelfPieces.Clear();

            // The area width follows the engine's used length only when that length is positive.
            // The text box shows it with up to two decimals in invariant culture, so 2345.678
            // appears as 2345.68 regardless of the user's locale.
            if (nestResult.UsedLengthMm > 0)
            {
                _doc.PlacementArea.WidthMm = nestResult.UsedLengthMm;
                PlacementWidthBox.Text = _doc.PlacementArea.WidthMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            }

            // DeepNest results, whether external imports or internal previews, take this branch,
            // and every path inside it returns. The strict finalizer and final validation further
            // down therefore apply only to other strategies.
            if (IsDeepNestExternalPostDocumentImportStrategy679(nestResult.StrategyName) ||
                IsDeepNestInternalPostDocumentPreviewStrategy691(nestResult.StrategyName))
            {
                // Three classifications from the strategy name drive the outcome below: internal
                // preview, unsafe visual import, and external post-document gate.
                bool deepNestInternalPostDocumentPreview691 = IsDeepNestInternalPostDocumentPreviewStrategy691(nestResult.StrategyName);
                bool deepNestExternalUnsafeVisualImport744 = IsDeepNestExternalUnsafeVisualImportStrategy744(nestResult.StrategyName);

                bool deepNestExternalPostDocumentGate779 =
                    IsDeepNestExternalPostDocumentGateStrategy778(nestResult.StrategyName);
                // The tolerance comes from settings clamped at zero; 2.0 mm is used only when
                // _settings is null.
                double deepNestBorderToleranceMm =
                    Math.Max(0.0, _settings?.DeepNestBorderToleranceMm ?? 2.0);

                // These defaults describe a passing strict check; they change only if the
                // finalizer below fails.
                bool deepNestBorderTolerantStrictBypassed679 = false;
                string deepNestStrictBoundaryStatus679 = "OK";
                string deepNestStrictBoundaryReason679 = string.Empty;

                // Unlike the non-DeepNest path, a strict finalizer failure does not reject the
                // result here. It is recorded as bypassed, and the decision is left to the
                // post-document validation. That validation receives the bypass flag for external
                // results only.
                if (!TryFinalizeExperimentalAppliedBoundaryStrict(
                        out int deepNestRigidPiecesMoved679,
                        out double deepNestRigidDx679,
                        out double deepNestRigidDy679,
                        out deepNestStrictBoundaryReason679))
                {
                    deepNestBorderTolerantStrictBypassed679 = true;
                    deepNestStrictBoundaryStatus679 = "bypassed";
                    LogNestingDiagnostic(
                        "PATCH 679 DEEPNEST BORDER-TOLERANT IMPORT: " +
                        "strict-boundary=bypassed, " +
                        "motivo=" + deepNestStrictBoundaryReason679 + ", " +
                        "next=post-document-validation.");
                }
                else
                {
                    // On success, the rigid shift applied by the finalizer is logged with its
                    // piece count and offsets.
                    LogNestingDiagnostic(
                        "PATCH 679 DEEPNEST BORDER-TOLERANT IMPORT: " +
                        "strict-boundary=OK, " +
                        $"rigid-shift={deepNestRigidPiecesMoved679} pezzi, " +
                        $"dx={deepNestRigidDx679:0.###}, dy={deepNestRigidDy679:0.###} mm, " +
                        "next=post-document-validation.");
                }

                // PATCH 772: validazione finale sul DOCUMENTO effettivo, non sugli offset
                // usati dal motore esterno.
                var deepNestPostDocumentValidation =
                    ValidateDeepNestExternalPostDocument681(
                        deepNestBorderToleranceMm,
                        deepNestBorderTolerantStrictBypassed679 &&
                            !deepNestInternalPostDocumentPreview691,
                        out string deepNestPostDocumentAreaDiagnostic);

                // The area diagnostic is logged unless it is blank or the dash placeholder.
                if (!string.IsNullOrWhiteSpace(deepNestPostDocumentAreaDiagnostic) &&
                    !string.Equals(deepNestPostDocumentAreaDiagnostic, "-", StringComparison.Ordinal))
                {
                    LogNestingDiagnostic(

                        "PATCH 772 DEEPNEST POST-DOCUMENT AREA: " + deepNestPostDocumentAreaDiagnostic);
                }

                // PATCH 780/781/782/795/798/799: tentativo conservativo finale, minimi
                // micro-spostamenti rigidi locali dei pezzi problematici soltanto sul
                // DOCUMENTO applicato.
                bool deepNestPost779Repaired = false;
                // These flags only choose the label of the final success log. They stay false
                // unless the repair below succeeds for an external gate result.
                bool deepNestPost781Repaired = false;
                bool deepNestPost782Repaired = false;
                bool deepNestPost795Repaired = false;

                // Repair candidates are read from markers in the engine message. The
                // locked-obstacle candidate takes priority. The free-buffer candidate needs
                // lockedHit=0 and a buffer error. The free-overlap candidate needs lockedHit=0 and
                // a hard overlap and is checked only when neither other candidate holds, so at
                // most one of the three is true.
                bool deepNestPostDocumentRepairCandidate795 =
                    !string.IsNullOrWhiteSpace(nestResult.Message) &&
                    (nestResult.Message.IndexOf("locked-rescue-794=si", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     nestResult.Message.IndexOf("locked-obstacle-hit=si", StringComparison.OrdinalIgnoreCase) >= 0);

                // PATCH 798: errore di buffer libero e nessun locked hit.
                bool deepNestFreeBufferRepairCandidate798 =
                    !deepNestPostDocumentRepairCandidate795 &&
                    !string.IsNullOrWhiteSpace(nestResult.Message) &&
                    nestResult.Message.IndexOf("lockedHit=0", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    nestResult.Message.IndexOf("NESTING-BUFFER-TOO-CLOSE", StringComparison.OrdinalIgnoreCase) >= 0;

                // PATCH 799: errore reale di overlap libero, quindi non buffer.
                bool deepNestFreeOverlapRepairCandidate799 =
                    !deepNestPostDocumentRepairCandidate795 &&
                    !deepNestFreeBufferRepairCandidate798 &&
                    !string.IsNullOrWhiteSpace(nestResult.Message) &&
                    nestResult.Message.IndexOf("lockedHit=0", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    nestResult.Message.IndexOf("FINAL-HARD-AREA-OVERLAP", StringComparison.OrdinalIgnoreCase) >= 0;

                // The collision limit for repair depends on the candidate. Locked-obstacle clamps
                // the placement count to 6..18, free-buffer to 8..16, free-overlap to 10..18, and
                // no candidate gives a fixed 6. For 25 placements that gives 18, 16, 18 or 6; for
                // 3 placements, 6, 8, 10 or 6.
                int deepNestPostDocumentRepairLimit795 =
                    deepNestPostDocumentRepairCandidate795
                        ? Math.Max(
                            6,
                            Math.Min(
                                18,
                                Math.Max(
                                    6,
                                    nestResult.Placements.Count)))
                        : deepNestFreeBufferRepairCandidate798
                            ? Math.Max(
                                8,
                                Math.Min(
                                    16,
                                    Math.Max(
                                        8,
                                        nestResult.Placements.Count)))
                            : deepNestFreeOverlapRepairCandidate799
                                ? Math.Max(
                                    10,
                                    Math.Min(
                                        18,
                                        Math.Max(
                                            10,
                                            nestResult.Placements.Count)))
                                : 6;

                // Repair is tried only under all of these conditions: validation failed; the
                // result is not an unsafe visual import; it is an internal preview or passes the
                // external gate; it has between one collision and the limit; and no piece is
                // outside. Any outside piece skips repair entirely.
                if (!deepNestPostDocumentValidation.IsOk &&
                    !deepNestExternalUnsafeVisualImport744 &&
                    (deepNestInternalPostDocumentPreview691 || deepNestExternalPostDocumentGate779) &&
                    deepNestPostDocumentValidation.CollisionCount > 0 &&
                    deepNestPostDocumentValidation.CollisionCount <= deepNestPostDocumentRepairLimit795 &&
                    deepNestPostDocumentValidation.OutsideCount == 0)
                {
                    // Label used when the repair fails, or when it succeeds without a more
                    // specific label. Internal previews always use the internal repair label.
                    string deepNestPostRepairDefaultPatch =
                        deepNestInternalPostDocumentPreview691
                            ? "PATCH 694B DEEPNEST INTERNAL POST-DOCUMENT REPAIR"
                            : deepNestPostDocumentRepairCandidate795
                                ? "PATCH 795 DEEPNEST LOCKED-OBSTACLE POST-DOCUMENT RESCUE"
                                : deepNestFreeBufferRepairCandidate798
                                    ? "PATCH 798 DEEPNEST FREE-BUFFER POST-DOCUMENT RESCUE"
                                    : deepNestFreeOverlapRepairCandidate799
                                        ? "PATCH 799 DEEPNEST FREE-OVERLAP POST-DOCUMENT RESCUE"
                                        : "PATCH 780 DEEPNEST EXTERNAL POST-DOCUMENT RESCUE";

                    // Eligibility is logged for whichever candidate is set; with none set, nothing
                    // is logged here.
                    if (deepNestPostDocumentRepairCandidate795)
                    {
                        LogNestingDiagnostic(
                                "PATCH 795 DEEPNEST LOCKED-OBSTACLE RESCUE ELIGIBLE: " +
                            "collisioni=" + deepNestPostDocumentValidation.CollisionCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                            "limite=" + deepNestPostDocumentRepairLimit795.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                            "fuori=" + deepNestPostDocumentValidation.OutsideCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                            "locked-non-mossi=si.");
                    }
                    else if (deepNestFreeBufferRepairCandidate798)
                    {
                        LogNestingDiagnostic(
                                "PATCH 798 DEEPNEST FREE-BUFFER RESCUE ELIGIBLE: " +
                            "collisioni=" + deepNestPostDocumentValidation.CollisionCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                            "limite=" + deepNestPostDocumentRepairLimit795.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                            "fuori=" + deepNestPostDocumentValidation.OutsideCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                            "lockedHit=0, right-fallback=disabled.");
                    }
                    else if (deepNestFreeOverlapRepairCandidate799)
                    {
                        LogNestingDiagnostic(
                                "PATCH 799 DEEPNEST FREE-OVERLAP RESCUE ELIGIBLE: " +
                            "collisioni=" + deepNestPostDocumentValidation.CollisionCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                            "limite=" + deepNestPostDocumentRepairLimit795.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                            "fuori=" + deepNestPostDocumentValidation.OutsideCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " +
                            "lockedHit=0, hard-overlap=si, right-fallback=disabled.");
                    }

                    // Tells the repair whether the result matched any of the three message-based
                    // candidates.
                    bool deepNestPostDocumentRepairCandidate794 =
                        deepNestPostDocumentRepairCandidate795 ||
                        deepNestFreeBufferRepairCandidate798 ||
                        deepNestFreeOverlapRepairCandidate799;

                    // The candidates are mutually exclusive, so the order of this chain does not
                    // change the reason. The reason is empty when no candidate matched.
                    string deepNestPost779RepairReason =
                        deepNestFreeBufferRepairCandidate798
                            ? "free-buffer-local-only-798"
                            : deepNestFreeOverlapRepairCandidate799
                                ? "free-overlap-local-only-799"
                            : deepNestPostDocumentRepairCandidate795
                                ? "locked-local-only-796"
                                : string.Empty;

                    // On success, the repaired validation replaces the earlier one, so the IsOk
                    // check after this block sees the repaired state. On failure, the original
                    // validation is kept and the code continues to the outcome checks below.
                    if (TryRepairDeepNestInternalPostDocument694(
                            deepNestPostDocumentValidation,
                            deepNestBorderToleranceMm,
                            out var deepNestPostDocumentValidationAfterRepair,
                            out string deepNestInternalPostRepairMessage691,
                            out double deepNestRepairedLengthMm694,
                            deepNestPostDocumentRepairCandidate794,
                            deepNestPost779RepairReason))
                    {
                        deepNestPostDocumentValidation = deepNestPostDocumentValidationAfterRepair;

                        // A repair can report a new length. A value of 0 or less leaves the result
                        // length, area width and text box unchanged.
                        if (deepNestRepairedLengthMm694 > 0.0)
                        {
                            nestResult.UsedLengthMm = deepNestRepairedLengthMm694;
                            _doc.PlacementArea.WidthMm = deepNestRepairedLengthMm694;
                            PlacementWidthBox.Text =
                                _doc.PlacementArea.WidthMm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                        }

                        // Diagnostica esplicita: se il repair contiene local-micro-nudge-781,
                        // allora e' 781, non tutti i repair DeepNest.
                        deepNestPost779Repaired = !deepNestInternalPostDocumentPreview691 && deepNestExternalPostDocumentGate779;
                        // These flags are set only for external gate results, not internal
                        // previews, and serve only to pick the log label.
                        deepNestPost795Repaired = deepNestPost779Repaired && deepNestPostDocumentRepairCandidate795;
                        bool deepNestPost798Repaired = deepNestPost779Repaired && deepNestFreeBufferRepairCandidate798;
                        bool deepNestPost799Repaired = deepNestPost779Repaired && deepNestFreeOverlapRepairCandidate799;
                        // Whether the repair was a local nudge or a partial multi-pair repair is
                        // read from markers in the repair message, not from a return value.
                        deepNestPost781Repaired =
                            deepNestPost779Repaired &&
                            deepNestInternalPostRepairMessage691.IndexOf("local-micro-nudge-781", StringComparison.OrdinalIgnoreCase) >= 0;
                        deepNestPost782Repaired =
                            deepNestPost779Repaired &&
                            deepNestInternalPostRepairMessage691.IndexOf("partial-782", StringComparison.OrdinalIgnoreCase) >= 0;

                        // Label order: free-overlap, then free-buffer, then multi-pair, then
                        // local, then the default label chosen before the repair.
                        string deepNestPostRepairPatch =
                            deepNestPost799Repaired
                                ? "PATCH 799 DEEPNEST FREE-OVERLAP POST-DOCUMENT RESCUE"
                                : deepNestPost798Repaired
                                    ? "PATCH 798 DEEPNEST FREE-BUFFER POST-DOCUMENT RESCUE"
                                    : deepNestPost782Repaired
                                        ? "PATCH 782 DEEPNEST EXTERNAL POST-DOCUMENT MULTI-PAIR RESCUE"
                                        : deepNestPost781Repaired
                                            ? "PATCH 781 DEEPNEST EXTERNAL POST-DOCUMENT LOCAL RESCUE"
                                            : deepNestPostRepairDefaultPatch;

                        LogNestingDiagnostic(
                            deepNestPostRepairPatch + ": " +
                            "repaired=si, " +
                            deepNestInternalPostRepairMessage691 + ", " +
                            "next=post-document-validation-ok.");
                    }
                    else
                    {
                        LogNestingDiagnostic(
                            deepNestPostRepairDefaultPatch + ": " +
                            "repaired=no, " +
                            deepNestInternalPostRepairMessage691 + ", " +
                            "next=rollback.");
                    }
                }

                // Validation that still fails after the optional repair leads to one of three
                // advisory outcomes. Each keeps the applied layout on the document and returns,
                // and none calls the rollback helper.
                if (!deepNestPostDocumentValidation.IsOk)
                {
                    // Checked first, so an unsafe visual strategy takes this path even if it would
                    // also meet the plain advisory conditions below.
                    if (deepNestExternalUnsafeVisualImport744)
                    {
                        // PATCH 744 - RESCUE NON SICURA.
                        // Questo bypass e' volutamente solo una vista diagnostica.
                        // NON deve passare come importazione normale.
                        UpdateAllCollisions();
                        // Collisions are recomputed first, so the problem overlay is drawn over
                        // current collision state.
                        RestoreDeepNestPostDocumentProblemOverlay825(
                            deepNestPostDocumentValidation,
                            "patch744-unsafe-visual");
                        RedrawParkingShelf();
                        // The shelf is redrawn and its panel hidden, then the canvas is redrawn
                        // and the view zoomed to the placed result.
                        ParkingShelfPanel.Visibility = Visibility.Collapsed;
                        Redraw();
                        ZoomToCurrentPlacementResult();

                        if (!string.IsNullOrWhiteSpace(nestResult.Message))
                            Log(nestResult.Message);

                        // At most 12 collision pairs and 12 outside pieces are logged on this
                        // path.
                        foreach (string pair744 in deepNestPostDocumentValidation.CollisionPairs.Take(12))
                            Log("PATCH 744 DEEPNEST UNSAFE VISUAL COLLISION: " + pair744);

                        foreach (string outside744 in deepNestPostDocumentValidation.OutsidePieces.Take(12))
                            Log("PATCH 744 DEEPNEST UNSAFE VISUAL OUTSIDE: " + outside744);

                        string deepNestInternalSourceForLog823 =
                            MainWindow.FormatDeepNestExternalSourceForLog679(nestResult.StrategyName);

                        Log(
                            "PATCH 744 DEEPNEST UNSAFE VISUAL IMPORT: " +
                            $"applied=si, " +
                            $"source={deepNestInternalSourceForLog823}, " +
                            $"placements={nestResult.Placements.Count}, L={nestResult.UsedLengthMm:0.#} mm, " +
                            $"collisioniDocumento={deepNestPostDocumentValidation.CollisionCount}, " +
                            $"fuoriDocumento={deepNestPostDocumentValidation.OutsideCount}, " +
                            $"border-tolerance={deepNestBorderToleranceMm:0.###} mm, strict-boundary={deepNestStrictBoundaryStatus679}. " +
                            "CONTROLLI DISATTIVATI TEMPORANEAMENTE: layout lasciato sul canvas solo per diagnosi visuale, non esportare come produzione.");

                        // The workflow status records the unsafe outcome together with the
                        // strict-boundary status and reason, so the status matches what the log
                        // reports.
                        WriteDeepNestExternalWorkflowStatus680(
                            nestResult,
                            deepNestPostDocumentValidation,
                            "unsafe-visual-import-applied-with-problems",
                            "unsafe-debug-bypass",
                            deepNestBorderToleranceMm,
                            deepNestStrictBoundaryStatus679,
                            deepNestStrictBoundaryReason679);
                        LogDeepNestWorkflowSummary682("unsafe-visual-import-applied-with-problems");

                        // The banner shows the remaining collision and outside counts, whereas a
                        // clean import clears it.
                        ShowNestingAdvisoryBanner1050(
                            deepNestPostDocumentValidation.CollisionCount,
                            deepNestPostDocumentValidation.OutsideCount);

                        progressWindow?.CompleteDeepNestApplication1046(
                            nestResult.UsedLengthMm,
                            deepNestPostDocumentValidation.CollisionCount,
                            deepNestPostDocumentValidation.OutsideCount,
                            "unsafe-debug-bypass");

                        // Common-line cuts are cleared and the drag state reset while keeping the
                        // collision overlay. This path also clears the advisory overlay.
                        ClearCommonLineCuts();
                        ResetManualDragStateKeepingCollisionOverlay825(clearAdvisoryOverlay829: true);
                        return;
                    }

                    // The plain advisory path needs several things: an external gate result that
                    // is not an internal preview; no outside pieces; and a non-blank message
                    // containing lockedHit=0 plus one of three error markers.
                    if (!deepNestInternalPostDocumentPreview691 &&
                        deepNestExternalPostDocumentGate779 &&
                        deepNestPostDocumentValidation.OutsideCount == 0 &&
                        !string.IsNullOrWhiteSpace(nestResult.Message) &&
                        (nestResult.Message.IndexOf("lockedHit=0", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         (nestResult.Message.IndexOf("FINAL-HARD-AREA-OVERLAP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          nestResult.Message.IndexOf("NESTING-BUFFER-TOO-CLOSE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          nestResult.Message.IndexOf("trueZero=False", StringComparison.OrdinalIgnoreCase) >= 0)))
                    {
                        // PATCH 804 FULL ENVELOPE:
                        // non importare il risultato normalizzato DeepNest come un rettangolo
                        // piccolo dentro l'area: allunga l'area reale usando il
                        // reale occupato prima di redraw e banner.
                        string patch803AdvisoryAreaDiagnostic =
                            NormalizeDeepNestAdvisoryPlacementArea803(nestResult);

                        // Collision state is refreshed before the overlay is restored, in the same
                        // order as the other advisory paths.
                        UpdateAllCollisions();
                        RestoreDeepNestPostDocumentProblemOverlay825(
                            deepNestPostDocumentValidation,
                            "patch800-advisory");

                        RedrawParkingShelf();
                        ParkingShelfPanel.Visibility = Visibility.Collapsed;
                        Redraw();
                        ZoomToCurrentPlacementResult();

                        if (!string.IsNullOrWhiteSpace(nestResult.Message))
                            Log(nestResult.Message);

                        if (!string.IsNullOrWhiteSpace(patch803AdvisoryAreaDiagnostic) &&
                            patch803AdvisoryAreaDiagnostic != "-")
                        {
                            LogNestingDiagnostic("PATCH 803 DEEPNEST ADVISORY REAL ENVELOPE: " +
                                patch803AdvisoryAreaDiagnostic);
                        }

                        // Up to 16 collision pairs and 12 outside pieces are logged on this path.
                        foreach (string pair825 in deepNestPostDocumentValidation.CollisionPairs.Take(16))
                            Log("PATCH 825 DEEPNEST ADVISORY SAFETY PAIR: " + pair825);

                        foreach (string outside825 in deepNestPostDocumentValidation.OutsidePieces.Take(12))
                            Log("PATCH 800 DEEPNEST ADVISORY OUTSIDE: " + outside825);

                        string deepNestAdvisorySource825 =
                            MainWindow.FormatDeepNestExternalSourceForLog679(nestResult.StrategyName);

                        Log(
                            "PATCH 800 DEEPNEST ADVISORY IMPORT: " +
                            $"applied=si, " +
                            $"source={deepNestAdvisorySource825}, " +
                            $"placements={nestResult.Placements.Count}, L={nestResult.UsedLengthMm:0.#} mm, " +
                            $"collisioniDocumento={deepNestPostDocumentValidation.CollisionCount}, " +
                            $"fuoriDocumento={deepNestPostDocumentValidation.OutsideCount}, " +
                            $"validation=advisory-safety-problems-visible, lockedHit=0, " +
                            $"border-tolerance={deepNestBorderToleranceMm:0.###} mm, strict-boundary={deepNestStrictBoundaryStatus679}, " +
                            $"source-file={MainWindow.FormatDeepNestExternalSourceFileForLog681(nestResult.DeepNestExternalSourceFilePath)}. " +
                            "LAYOUT IMPORTATO SU RICHIESTA PER VERIFICA VISIVA: controllare prima di usare come produzione/esportazione.");

                        // Records the advisory outcome and the strict-boundary status in the
                        // workflow status before the summary is logged.
                        WriteDeepNestExternalWorkflowStatus680(
                            nestResult,
                            deepNestPostDocumentValidation,
                            "imported-advisory-safety-problems-visible",
                            "advisory-safety-problems-visible",
                            deepNestBorderToleranceMm,
                            deepNestStrictBoundaryStatus679,
                            deepNestStrictBoundaryReason679);
                        LogDeepNestWorkflowSummary682("imported-advisory-safety-problems-visible");

                        Log(string.Format(
                            LocalizationService.T("Nesting avanzato applicato: lunghezza={0:F1} mm, collisioni={1}, fuori={2} (advisory)."),
                            nestResult.UsedLengthMm,
                            deepNestPostDocumentValidation.CollisionCount,
                            deepNestPostDocumentValidation.OutsideCount));

                        // The banner stays visible with the counts, so the user sees that the
                        // applied layout still has problems.
                        ShowNestingAdvisoryBanner1050(
                            deepNestPostDocumentValidation.CollisionCount,
                            deepNestPostDocumentValidation.OutsideCount);

                        progressWindow?.CompleteDeepNestApplication1046(
                            nestResult.UsedLengthMm,
                            deepNestPostDocumentValidation.CollisionCount,
                            deepNestPostDocumentValidation.OutsideCount,
                            "advisory-safety-problems-visible");

                        // This path keeps the advisory overlay by passing false. It also returns
                        // without clearing common-line cuts.
                        ResetManualDragStateKeepingCollisionOverlay825(clearAdvisoryOverlay829: false);
                        return;
                    }

                    // PATCH 814 - FORCED ADVISORY WITH PAIRS/BANNER VISIBLI:
                    // il layout applicato resta sul documento e collisioni/fuori area
                    // restano visibili, senza ripristinare il piazzato precedente.
                    string patch803ForcedAdvisoryAreaDiagnostic =
                        NormalizeDeepNestAdvisoryPlacementArea803(nestResult);

                    // Every remaining failure ends here as a forced advisory import. That includes
                    // internal previews, results with pieces outside, and messages without the
                    // advisory markers.
                    UpdateAllCollisions();
                    RestoreDeepNestPostDocumentProblemOverlay825(
                        deepNestPostDocumentValidation,
                        "patch814-forced-advisory");

                    RedrawParkingShelf();
                    ParkingShelfPanel.Visibility = Visibility.Collapsed;
                    Redraw();
                    ZoomToCurrentPlacementResult();

                    if (!string.IsNullOrWhiteSpace(nestResult.Message))
                        Log(nestResult.Message);

                    if (!string.IsNullOrWhiteSpace(patch803ForcedAdvisoryAreaDiagnostic) &&
                        patch803ForcedAdvisoryAreaDiagnostic != "-")
                    {
                        LogNestingDiagnostic("PATCH 814 DEEPNEST FORCED ADVISORY REAL ENVELOPE: " +
                            patch803ForcedAdvisoryAreaDiagnostic);
                    }

                    // Up to 24 collision pairs and 24 outside pieces are logged, more than on the
                    // other advisory paths.
                    foreach (string pair814 in deepNestPostDocumentValidation.CollisionPairs.Take(24))
                        Log("PATCH 814 DEEPNEST FORCED ADVISORY COLLISION: " + pair814);

                    foreach (string outside814 in deepNestPostDocumentValidation.OutsidePieces.Take(24))
                        Log("PATCH 814 DEEPNEST FORCED ADVISORY OUTSIDE: " + outside814);

                    // Internal previews use the internal source formatter; all other results use
                    // the external one.
                    string deepNestForcedSource814 =
                        deepNestInternalPostDocumentPreview691
                            ? MainWindow.FormatDeepNestInternalSourceForLog691(nestResult.StrategyName)
                            : MainWindow.FormatDeepNestExternalSourceForLog679(nestResult.StrategyName);

                    // Names the gate that let the result through: internal preview, external
                    // post-document gate, or the generic external import.
                    string deepNestForcedPatchLabel814 =
                        deepNestInternalPostDocumentPreview691
                            ? "691 DEEPNEST INTERNAL"
                            : deepNestExternalPostDocumentGate779
                                ? "779 DEEPNEST POST-DOCUMENT GATE"
                                : "681 DEEPNEST";

                    Log(
                        "PATCH 814 DEEPNEST FORCED ADVISORY IMPORT: " +
                        $"applied=si, " +
                        $"source={deepNestForcedSource814}, " +
                        $"source-gate=PATCH {deepNestForcedPatchLabel814}, " +
                        $"placements={nestResult.Placements.Count}, L={nestResult.UsedLengthMm:0.#} mm, " +
                        $"collisioniDocumento={deepNestPostDocumentValidation.CollisionCount}, " +
                        $"fuoriDocumento={deepNestPostDocumentValidation.OutsideCount}, " +
                        $"validation=advisory-forced-with-errors, " +
                        $"border-tolerance={deepNestBorderToleranceMm:0.###} mm, strict-boundary={deepNestStrictBoundaryStatus679}, " +
                        $"source-file={MainWindow.FormatDeepNestExternalSourceFileForLog681(nestResult.DeepNestExternalSourceFilePath)}. " +
                        "LAYOUT IMPORTATO ANCHE CON ERRORI: non e' stato ripristinato il piazzato precedente; controllare prima di usare come produzione/esportazione.");

                    // The forced outcome is recorded in the workflow status with the same
                    // tolerance and strict-boundary details as the log line above.
                    WriteDeepNestExternalWorkflowStatus680(
                        nestResult,
                        deepNestPostDocumentValidation,
                        "imported-advisory-post-document-errors",
                        "advisory-forced-with-errors",
                        deepNestBorderToleranceMm,
                        deepNestStrictBoundaryStatus679,
                        deepNestStrictBoundaryReason679);
                    LogDeepNestWorkflowSummary682("imported-advisory-post-document-errors");

                    Log(string.Format(
                        LocalizationService.T("Nesting avanzato applicato: lunghezza={0:F1} mm, collisioni={1}, fuori={2} (advisory forzato)."),
                        nestResult.UsedLengthMm,
                        deepNestPostDocumentValidation.CollisionCount,
                        deepNestPostDocumentValidation.OutsideCount));

                    ShowNestingAdvisoryBanner1050(
                        deepNestPostDocumentValidation.CollisionCount,
                        deepNestPostDocumentValidation.OutsideCount);

                    progressWindow?.CompleteDeepNestApplication1046(
                        nestResult.UsedLengthMm,
                        deepNestPostDocumentValidation.CollisionCount,
                        deepNestPostDocumentValidation.OutsideCount,
                        "advisory-forced-with-errors");

                    // Like the unsafe path, this clears common-line cuts and also the advisory
                    // overlay before returning.
                    ClearCommonLineCuts();
                    ResetManualDragStateKeepingCollisionOverlay825(clearAdvisoryOverlay829: true);
                    return;
                }

                // Reached only when validation passed. The placement area is normalized to the
                // used length only for external results where three things hold: the strict
                // finalizer was bypassed, the area diagnostic is non-blank, and it mentions a zero
                // origin after the bypass.
                if (!deepNestInternalPostDocumentPreview691 &&
                    deepNestBorderTolerantStrictBypassed679 &&
                    !string.IsNullOrWhiteSpace(deepNestPostDocumentAreaDiagnostic) &&

                    deepNestPostDocumentAreaDiagnostic.IndexOf("zero-origin-after-strict-bypass", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string patch773AreaNormalize =
                        NormalizeDeepNestPostDocumentPlacementArea773(nestResult.UsedLengthMm);

                    if (!string.IsNullOrWhiteSpace(patch773AreaNormalize) &&
                        patch773AreaNormalize != "-")
                    {
                        // Logged only when normalization returns something other than blank or the
                        // dash placeholder.
                        LogNestingDiagnostic("PATCH 773 DEEPNEST POST-DOCUMENT AREA NORMALIZE: " +
                            patch773AreaNormalize);
                    }
                }

                // MelteLor20 patch 881:
                // La validazione finale conferma il layout: mostra i pezzi nel documento,
                // poi zoom sul risultato piazzato.
                RedrawParkingShelf();
                // The shelf panel is hidden after its redraw, and the canvas is redrawn before
                // zooming, so the zoom uses the final document.
                ParkingShelfPanel.Visibility = Visibility.Collapsed;
                Redraw();
                ZoomToCurrentPlacementResult();

                if (!string.IsNullOrWhiteSpace(nestResult.Message))
                    Log(nestResult.Message);

                // Internal previews are described with the internal formatter, and external
                // imports with the external one.
                string deepNestExternalSourceForLog681 =
                    deepNestInternalPostDocumentPreview691
                        ? MainWindow.FormatDeepNestInternalSourceForLog691(nestResult.StrategyName)
                        : MainWindow.FormatDeepNestExternalSourceForLog679(nestResult.StrategyName);

                // A passing validation after a failed strict finalizer is flagged in the log as a
                // suspected false positive of that finalizer.
                string deepNestStrictBypassSuspicionDiagnostic = deepNestBorderTolerantStrictBypassed679
                    ? ", strict-finalizer-false-positive=suspected"
                    : string.Empty;

                // Label order for the success log: internal preview first, then the repair kinds,
                // then the plain gate, then the generic external import.
                string deepNestPostDocumentPatchForLog780 =
                    deepNestInternalPostDocumentPreview691
                        ? "691 DEEPNEST INTERNAL PREVIEW"
                        : deepNestPost795Repaired
                            ? "795 DEEPNEST LOCKED-OBSTACLE RESCUE IMPORT"
                            : deepNestPost782Repaired
                                ? "782 DEEPNEST POST-DOCUMENT MULTI-PAIR RESCUE IMPORT"
                                : deepNestPost781Repaired
                                    ? "781 DEEPNEST POST-DOCUMENT LOCAL RESCUE IMPORT"
                                    : deepNestPost779Repaired
                                        ? "780 DEEPNEST POST-DOCUMENT RESCUE IMPORT"
                                        : deepNestExternalPostDocumentGate779
                                            ? "779 DEEPNEST POST-DOCUMENT GATE IMPORT"
                                            : "681 DEEPNEST EXTERNAL IMPORT";

                Log(
                    $"PATCH {deepNestPostDocumentPatchForLog780}: " +
                    $"applied=si, source={deepNestExternalSourceForLog681}, " +
                    $"placements={nestResult.Placements.Count}, L={nestResult.UsedLengthMm:0.#} mm, " +
                    $"collisioni={deepNestPostDocumentValidation.CollisionCount}, fuori={deepNestPostDocumentValidation.OutsideCount}, " +
                    $"validation=post-document-OK, border-tolerance={deepNestBorderToleranceMm:0.###} mm, " +
                    $"strict-boundary={deepNestStrictBoundaryStatus679}, " +
                    $"source-file={MainWindow.FormatDeepNestExternalSourceFileForLog681(nestResult.DeepNestExternalSourceFilePath)}{deepNestStrictBypassSuspicionDiagnostic}.");

                // Workflow status is written before the source file cleanup, so the status
                // reflects the import even if cleanup fails to run.
                WriteDeepNestExternalWorkflowStatus680(
                    nestResult,
                    deepNestPostDocumentValidation,
                    "imported-post-document-ok",
                    "post-document-OK",
                    deepNestBorderToleranceMm,
                    deepNestStrictBoundaryStatus679,
                    deepNestStrictBoundaryReason679);

                // PATCH 671: per import DeepNest esterno, quando la validazione finale
                // è OK, ripulisce il file sorgente per evitare reimport accidentale.
                if (!deepNestInternalPostDocumentPreview691)
                    TryCleanupDeepNestExternalSourceFile671(nestResult);

                // The summary tag tells internal previews apart from external imports.
                LogDeepNestWorkflowSummary682(
                    deepNestInternalPostDocumentPreview691
                        ? "internal-imported-post-document-ok"
                        : "imported-post-document-ok");

                Log(string.Format(
                    LocalizationService.T("Nesting avanzato applicato: lunghezza={0:F1} mm, collisioni=0, fuori=0."),
                    nestResult.UsedLengthMm));

                // A clean import removes any advisory banner left from an earlier run.
                ClearNestingAdvisoryBanner1050();

                progressWindow?.CompleteDeepNestApplication1046(
                    nestResult.UsedLengthMm,
                    deepNestPostDocumentValidation.CollisionCount,
                    deepNestPostDocumentValidation.OutsideCount,
                    "post-document-OK");
                // Common-line cuts and manual collision state are reset only after the layout has
                // been accepted.
                ClearCommonLineCuts();
                ResetManualCollisionStateAfterAutomaticNesting();
                return;
            }

            // PATCH 504: finalizer obbligatorio sul DOCUMENTO, con rollback
            // se il controllo dei limiti fallisce.
            if (!TryFinalizeExperimentalAppliedBoundaryStrict(out int rigidPiecesMoved504, out double rigidDx504, out double rigidDy504, out string finalizeReason504))
            {
                // Non-DeepNest results are rejected when the strict finalizer fails. The layout is
                // rolled back, collisions are recomputed, and the rejection reason is logged.
                RestoreExperimentalParkingShelfAfterRollback(documentSnapshot, originalPieces, originalParkedPieces, documentAreaWidthMm);
                UpdateAllCollisions();
                Redraw();
                if (!string.IsNullOrWhiteSpace(nestResult.Message))
                    Log(nestResult.Message);
                LogNestingDiagnostic("PATCH 504 APPLY FINALIZE: reject, motivo=" + finalizeReason504 + ". Ripristinato piazzato precedente.");
                progressWindow?.CompleteNestingWithoutApplication1048(
                    "Soluzione scartata dal controllo dei limiti: piazzato precedente ripristinato.",
                    0,
                    0);
                return;
            }
            // On success, the rigid shift the finalizer applied is logged with its piece count and
            // offsets.
            LogNestingDiagnostic("PATCH 504 APPLY FINALIZE: strict-boundary=OK, " +
                "rigid-shift=" + rigidPiecesMoved504 + " pezzi, " +
                $"dx={rigidDx504:0.###}, dy={rigidDy504:0.###} mm.");

            // Collision state is refreshed before the final validation reads it.
            UpdateAllCollisions();

            // A buffer at or below 0.0001 mm, including any negative value after clamping, selects
            // zero-buffer validation. So 0.00005 counts as zero, while 0.001 does not.
            bool requestedZeroBufferValidation =
                Math.Max(0.0, firstPass.BufferMm) <= 0.0001;

            // Validation uses the strict placement boundary, and its results also drive the
            // rejection test below.
            var finalValidation = UpdateFinalNestingProblemFlags(
                requestedZeroBufferValidation,
                strictPlacementBoundary: true);

            // Any collision pair or outside piece rejects the whole result. One pair with no
            // outside pieces gives a sum of 1, and the layout is rolled back.
            if (finalValidation.CollisionPairs.Count + finalValidation.OutsidePieces.Count > 0)
            {
                RestoreExperimentalParkingShelfAfterRollback(documentSnapshot, originalPieces, originalParkedPieces, documentAreaWidthMm);
                UpdateAllCollisions();
                Redraw();

                if (!string.IsNullOrWhiteSpace(nestResult.Message))
                    Log(nestResult.Message);
                // Up to 12 collision traces are logged to explain the rejection.
                foreach (string envelopeMessage in finalValidation.CollisionTraces.Take(12))
                    Log(envelopeMessage);

                Log(string.Format(
                    LocalizationService.T("Nesting avanzato scartato: collisioni={0}, fuori={1}. Ripristinato piazzato precedente."),
                    finalValidation.CollisionPairs.Count,
                    finalValidation.OutsidePieces.Count));
                // The counts are passed on so the window can show why the result was discarded.
                progressWindow?.CompleteNestingWithoutApplication1048(
                    "Soluzione scartata dalla validazione finale: piazzato precedente ripristinato.",
                    finalValidation.CollisionPairs.Count,
                    finalValidation.OutsidePieces.Count);
                return;
            }

            // MelteLor20 patch 881:
            // La UI deve restare coerente con il documento finale. Se il nesting ha
            // fermato PlacementArea.WidthMm sul bounds reale occupato, il canvas e
            // la barra rigida devono usare quella larghezza, non l'expandable width.
            RedrawParkingShelf();
            // The shelf panel is hidden and the canvas redrawn before zooming, so the view fits
            // the accepted layout.
            ParkingShelfPanel.Visibility = Visibility.Collapsed;
            Redraw();
            ZoomToCurrentPlacementResult();
            Log(nestResult.Message);
            Log(string.Format(LocalizationService.T("Nesting avanzato applicato: lunghezza={0:F1} mm, collisioni=0, fuori=0."), nestResult.UsedLengthMm));

            // When the engine reports integrated polygon compaction, the extra zero-buffer refine
            // is skipped. Otherwise the refine receives the time left before stopAt, which is
            // small or negative if the engine used up the window.
            if (nestResult.HasIntegratedPolygonCompaction)
            {
                LogNestingDiagnostic("Nesting zero-buffer refine: saltato, compattazione e normalizzazione già eseguite dal motore NFP.");
            }
            else
            {
                RunZeroBufferFinalNestingRefine(
                    true,
                    stopAt - DateTime.Now);
            }

            // Gap diagnostics are logged after any refine, so they describe the final positions.
            LogFinalNestingGapDiagnostics("experimental-final");

            ClearNestingAdvisoryBanner1050();
            ClearCommonLineCuts();

            // Manual collision state is reset last, after banner and common-line cuts are cleared.
            ResetManualCollisionStateAfterAutomaticNesting();
        }
        catch (Exception ex)
        {
            // Rollback runs first and outside the inner try. The UI refresh after it is wrapped so
            // a second failure there cannot escape the catch block.
            RestoreExperimentalParkingShelfAfterRollback(documentSnapshot, originalPieces, originalParkedPieces, documentAreaWidthMm);
            try
            {
                UpdateAllCollisions();
                Redraw();
            }
            catch
            {
                // best effort UI restore
            }
            // Only the exception message is logged; the progress window then reports that nothing
            // was applied.
            Log("Nesting avanzato warning: " + ex.Message);
            progressWindow?.CompleteNestingWithoutApplication1048(
                "Nesting non applicato per un errore: piazzato precedente ripristinato.",
                0,
                0);
        }
        finally
        {
            // Runs on every exit from the try, including the early returns, so the re-entry guard
            // and stop flag are cleared after each run.
            _isAutoNesting = false;
            _autoNestStopRequested = false;
            if (progressWindow != null)
            {
                try
                {
                    // Closing may throw when the user has already closed the window; that
                    // exception is swallowed so finally completes.
                    progressWindow.FinishAndClose();
                }
                catch
                {
                    // La finestra è già stata chiusa tramite pulsante.
                }
            }
        }
    }
}
