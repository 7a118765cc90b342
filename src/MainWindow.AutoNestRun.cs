/*
 * Runs one automatic nesting session and owns the snapshot, timing and logging state that the
 * background search reads and writes. RunAutoNest resets per-run flags and restores the stored
 * base layout. It then makes the placement area five times wider and shows a progress window that
 * a timer polls. The search itself runs on a worker thread through
 * RunTimedAlternativeNestingSearch. When the worker returns, finalization runs on the UI thread:
 * it keeps or restores the best stored layout, checks collisions and out-of-area pieces, redraws,
 * and reports the counts. The worker-side helpers decide when time has run out, abort post-best
 * variants, queue logs on the dispatcher, and try a short completion pass on nearly complete
 * candidates, rolling back on failure.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow : Window
    {


        /// <summary>
        /// Uses the Content of a selected ComboBoxItem as the text, and falls back to the combo's
        /// Text when nothing is selected, when the selection is not a ComboBoxItem, or when its
        /// Content is null.
        /// </summary>
        private string GetComboText(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem item)
            {
                return item.Content?.ToString() ?? combo.Text;
            }
            return combo.Text;
        }




        /// <summary>
        /// Turns a setting string into a Brush through _renderBrushConverter and caches each
        /// successful conversion under its trimmed text.
        /// </summary>
        private Brush BrushFromSetting(string? value, Brush fallback)
        {
            // Null, empty and whitespace-only values return the fallback without touching the
            // cache.
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            string cleanValue = value.Trim();
            // The key is the trimmed text, so " Red" and "Red" share one cache entry.
            if (_renderBrushCache.TryGetValue(cleanValue, out Brush? cachedBrush))
            {
                return cachedBrush;
            }

            try
            {
                // A converter result that is not a Brush returns the fallback and is not cached,
                // so the same string is converted again on every call.
                if (_renderBrushConverter.ConvertFromString(cleanValue) is not Brush brush)
                {
                    return fallback;
                }

                // A frozen brush is immutable, so the single cached instance can be shared by
                // every caller that asks for the same value.
                if (brush.CanFreeze)
                {
                    brush.Freeze();
                }

                _renderBrushCache[cleanValue] = brush;
                return brush;
            }
            catch
            {
                // A value the converter cannot parse lands here; it is not cached either, so each
                // later call parses it again.
                return fallback;
            }
        }

        private void MergeIso_Click(object sender, RoutedEventArgs e)
        {
            // Stessa unione di MergeFile_Click (anteprima, opzioni, unione ISO/GBR).
            MergeFile_Click(sender, e);
        }

        /// <summary>
        /// The message is dropped unless IsNestingDiagnosticLoggingEnabled831 returns true.
        /// </summary>
        private void LogNestingDiagnostic(string message)
        {
            if (IsNestingDiagnosticLoggingEnabled831())
            {
                Log(message);
            }
        }

        /// <summary>
        /// Awaits the worker search and then runs every finalization step on the UI thread, so
        /// document, shelf and canvas changes after the search happen on the dispatcher thread.
        /// </summary>
        private async Task RunAutoNest(NestingOptions options)
        {
            // _isAutoNesting is the reentrancy guard; it is set only further down, so a second
            // request while a run is active returns here with nothing changed.
            if (_doc == null || _isAutoNesting)
            {
                return;
            }

            // When this veto returns true the method exits before any state has been reset or
            // saved.
            if (TryBlockAutomaticNestingForButterfly900("RunAutoNest"))
            {
                return;
            }

            _finalMicroCompactDone = false;

            // Undo state is saved before the base layout is restored, so undo returns to the
            // layout the user had before this run.
            SaveUndoState(keepAutoNestBase: true);
            // Every run starts from the same base layout: the snapshot is recaptured only when
            // missing or stale, and restoring it also puts every unlocked piece on the parking
            // shelf.
            EnsureAutoNestBaseSnapshot();
            RestoreAutoNestBaseSnapshot();
            ClearCommonLineCuts();
            _deterministicNestSeed = BuildDeterministicNestSeed();
            _nestingDebugPoints.Clear();
            // The list is cleared under _collisionDebugLock, the lock this code takes around that
            // list.
            lock (_collisionDebugLock)
            {
                _collisionDebugInfos.Clear();
            }
            _collisionDiagCounts.Clear();
            _collisionDiagTotal = 0;

            // Log-once flags, recovery counters and refresh queues are reset here so nothing from
            // a previous run leaks into this one.
            _isAutoNesting = true;
            _autoNestStopRequested = false;
            _lastAutoNestUiRefresh = DateTime.MinValue;
            _lockedSuppressLatePostBestLogs938 = false;
            _lockedCloseReasonLogged939 = false;
            _lockedLargePlateauRecoveryGeneration940 = 0;
            _lockedLargeInvalidPostBestStreak940 = 0;
            _lockedLargePlateauRecoveryWindowLogged940 = false;
            _lockedLargePlateauRecoveryLogged940 = false;
            _lockedSmallResidualCompletionLogged941 = false;
            _lockedSmallResidualCompletionSuccessLogged941 = false;
            _lockedResidualRelaxedFinishLogged942 = false;
            _lockedResidualRelaxedFinishSuccessLogged942 = false;
            _lastAutoNestUiRefresh = DateTime.MinValue;
            _lastAutoNestProgressRefresh = DateTime.MinValue;
            _autoNestUiRefreshQueued = false;
            _autoNestProgressRefreshQueued = false;
            _autoNestUiCallbacksEnabled = true;
            _autoNestProgressAttempt = 0;
            _autoNestProgressConsumption = 0;

            DateTime nestingStartTime = DateTime.Now;
            // The end time is the start plus ThinkingTimeSeconds; with 60 s, a run started at
            // 10:00:00 ends at 10:01:00, and IsAutoNestTimeExpired compares against this value.
            _autoNestEndTime = nestingStartTime.AddSeconds(options.ThinkingTimeSeconds);
            NestingProgressWindow? progressWindow = null;
            DispatcherTimer? progressTimer = null;
            _nestingProgressWindow = null;
            // The original size is stored before the width is multiplied, so a 1500 mm wide area
            // becomes 7500 mm for the search.
            _originalPlacementWidth = _doc.PlacementArea.WidthMm;
            _originalPlacementHeight = _doc.PlacementArea.HeightMm;
            PrepareParkingShelfForNesting();
            _doc.PlacementArea.WidthMm = _originalPlacementWidth * 5.0;
            RedrawParkingShelf();
            Redraw();

            // The start snapshot is taken after the base restore and the widening, and is handed
            // to the worker as its starting point.
            Dictionary<IsoPiece, PieceNestSnapshot> startSnapshots = CaptureNestDocumentSnapshot();

            // Awaiting the delay yields to the dispatcher, so the queued redraws can run before
            // the progress window opens.
            await Task.Delay(300);

            try
            {
                progressWindow = new NestingProgressWindow(nestingStartTime, _autoNestEndTime)
                {
                    Owner = this
                };
                _nestingProgressWindow = progressWindow;
                // Stop only sets the flag; the worker sees it through IsAutoNestTimeExpired and
                // the other checks, and finishes the current evaluation first.
                progressWindow.StopRequested += (_, _) =>
                {
                    _autoNestStopRequested = true;
                    Log(LocalizationService.T("Nesting: stop richiesto, termino l'elaborazione corrente."));
                };
                progressWindow.CloseDiagnostic1083 += (_, message) =>
                {
                    Log(message);
                };
                progressWindow.Show();
                // At Background priority every 200 ms, the timer refreshes stats only while a run
                // is active and the window is visible.
                progressTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(200)
                };
                progressTimer.Tick += (_, _) =>
                {
                    try
                    {
                        NestingProgressWindow? currentWindow = _nestingProgressWindow;
                        if (!_isAutoNesting || currentWindow == null || !currentWindow.IsVisible)
                        {
                            return;
                        }

                        UpdateAutoNestProgressWindowStats();
                    }
                    catch
                    {
                        // La progress window puo' essere gia' chiusa: non deve disturbare il nesting.
                    }
                };
                progressTimer.Start();

                try
                {
                    // Worker exceptions are logged and not rethrown, so the finally block and all
                    // of the finalization below still run.
                    await Task.Run(() =>
                    {
                        RunTimedAlternativeNestingSearch(options, startSnapshots);
                    });
                }
                catch (Exception ex)
                {
                    Log("Nesting worker warning: " + ex);
                }
            }
            finally
            {
                // Disabilitiamo i callback verso la UI e fermiamo il timer PRIMA di chiudere
                // la window, così nessun callback residuo può toccare controlli già rilasciati.
                _autoNestUiCallbacksEnabled = false;
                _autoNestUiRefreshQueued = false;
                if (progressTimer != null)
                {
                    try { progressTimer.Stop(); } catch { }
                    progressTimer = null;
                }
                _nestingProgressWindow = null;
                if (progressWindow != null)
                {
                    try { progressWindow.FinishAndClose(); } catch { }
                    progressWindow = null;
                }
            }

            int finalCollisionPairCount = 0;
            int finalOutsideCount = 0;
            bool stoppedByUser = _autoNestStopRequested;
            var nestingStopwatch = Stopwatch.StartNew();
            // From here on, queued Background logs whose text matches
            // ShouldSuppressLateLockedPostBestLog938 are dropped when they run, so worker trace
            // lines never appear after the closing lines.
            if (IsLockedFinalRoute937())
            {
                _lockedSuppressLatePostBestLogs938 = true;
                Log("PATCH 938 LOCKED LOG ORDER: finalizzazione iniziata; i log post-best Background ancora in coda vengono soppressi per non apparire dopo la chiusura.");
            }
            LogLockedFinalTrace937("worker terminato; inizio finalizzazione UI.");

            try
            {
                Stopwatch stepStopwatch = Stopwatch.StartNew();
                LogLockedFinalTrace937("FinalizeAutoNest START");
                // Each finalization step has its own try block, so a failure in one still lets the
                // later steps run; validation below checks whatever layout the first two steps
                // leave.
                FinalizeAutoNest();
                LogLockedFinalTrace937($"FinalizeAutoNest END ms={stepStopwatch.ElapsedMilliseconds}");
            }
            catch (Exception ex)
            {
                Log("Nesting finalize warning: " + ex.Message);
            }

            bool restoredBestResult = false;
            try
            {
                Stopwatch stepStopwatch = Stopwatch.StartNew();
                LogLockedFinalTrace937("KeepBestNestingResultOrRestoreCurrent START");
                // The result is true only when a worse layout was replaced by the stored best, and
                // it selects the extra line in the final message.
                restoredBestResult = KeepBestNestingResultOrRestoreCurrent();
                LogLockedFinalTrace937($"KeepBestNestingResultOrRestoreCurrent END ms={stepStopwatch.ElapsedMilliseconds}, restored={restoredBestResult}");
            }
            catch (Exception ex)
            {
                Log("Nesting best-result warning: " + ex.Message);
            }

            var finalValidation = new FinalNestingValidationResult();
            try
            {
                Stopwatch stepStopwatch = Stopwatch.StartNew();
                LogLockedFinalTrace937("UpdateFinalNestingProblemFlags START");
                // Collisions and outside pieces are counted on the final layout; these counts
                // decide between zoom and plain redraw, and they are shown in the message.
                finalValidation = UpdateFinalNestingProblemFlags(false, false);
                finalCollisionPairCount = finalValidation.CollisionPairs.Count;
                finalOutsideCount = finalValidation.OutsidePieces.Count;
                LogLockedFinalTrace937($"UpdateFinalNestingProblemFlags END ms={stepStopwatch.ElapsedMilliseconds}, collisioni={finalCollisionPairCount}, fuori={finalOutsideCount}");
                if (finalCollisionPairCount > 0)
                {
                    Log(LocalizationService.T("Collisioni reali dopo nesting:") + " " + string.Join("; ", finalValidation.CollisionPairs));
                }
                if (finalOutsideCount > 0)
                {
                    Log(LocalizationService.T("Pezzi fuori materasso dopo nesting:") + " " + string.Join(", ", finalValidation.OutsidePieces.Select(p => p.Name)));
                }
                if (finalCollisionPairCount > 0 || finalOutsideCount > 0)
                {
                    // Among all problem pieces, the one first by name is selected and centred, so
                    // the user lands on a problem piece.
                    _selectedPiece = finalValidation.CollisionPieces.Concat(finalValidation.OutsidePieces).OrderBy(p => p.Name).FirstOrDefault();
                    if (_selectedPiece != null)
                    {
                        Log(string.Format(LocalizationService.T("Pezzo selezionato: {0}"), _selectedPiece.Name));
                        CenterViewOnPiece(_selectedPiece);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Nesting final validation warning: " + ex.Message);
            }

            _isAutoNesting = false;
            _autoNestStopRequested = false;
            _autoNestUiCallbacksEnabled = false;
            _autoNestUiRefreshQueued = false;
            _autoNestProgressRefreshQueued = false;

            try
            {
                Stopwatch stepStopwatch = Stopwatch.StartNew();
                LogLockedFinalTrace937("parking-shelf final redraw START");
                RedrawParkingShelf();
                // The shelf panel is hidden when no piece is left on it.
                ParkingShelfPanel.Visibility = _parkingShelfPieces.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                LogLockedFinalTrace937($"parking-shelf final redraw END ms={stepStopwatch.ElapsedMilliseconds}");
            }
            catch (Exception ex)
            {
                Log("Nesting parking shelf warning: " + ex.Message);
            }

            try
            {
                Stopwatch stepStopwatch = Stopwatch.StartNew();
                LogLockedFinalTrace937("redraw/zoom final START");
                // The micro-compact check and the zoom run only for a result with no collisions
                // and no outside pieces.
                if (finalCollisionPairCount == 0 && finalOutsideCount == 0)
                {
                    try
                    {
                        // Only locked pieces that lie inside the placement area count here.
                        var lockedPiecesList = _doc.Pieces.Where(p => p != null && p.Locked && !PieceOutsidePlacementArea(p)).ToList();
                        bool hasNewLockedPiecesAdditions = lockedPiecesList.Count > 0;
                        if (hasNewLockedPiecesAdditions)
                        {
                            if (_finalMicroCompactDone)
                            {
                                // PATCH 920F: micro-compact già applicato a quest'area -> salta.
                            }
                            else
                            {
                                _finalMicroCompactDone = true;
                                // PATCH 914: con pezzi bloccati il micro-compact finale viene saltato:
                                // la soluzione gia validata resta.
                                Log("PATCH 914 LOCKED FINAL: micro-compact finale saltato; mantengo la best hard-valid con pezzi bloccati.");
                            }
                        }
                        // PATCH 920F: senza pezzi bloccati, micro-compact eseguito solo se non gia' fatto.
                        if (!hasNewLockedPiecesAdditions && !_finalMicroCompactDone)
                        {
                            // The done flag is set before the check, so later code in this run
                            // skips it; RunAutoNest clears it at the start of each run.
                            _finalMicroCompactDone = true;
                            Dictionary<IsoPiece, PieceNestSnapshot> beforeFinalMicroCompact = CaptureNestDocumentSnapshot();
                            bool microCompactHasOverlap = false;
                            // Every pair of pieces is tested with the hard-validation buffer,
                            // skipping butterfly pairs; the inner break and the flag in the outer
                            // condition stop at the first overlap.
                            for (int i = 0; i < _doc.Pieces.Count && !microCompactHasOverlap; i++)
                            {
                                for (int j = i + 1; j < _doc.Pieces.Count; j++)
                                {
                                    IsoPiece pa = _doc.Pieces[i];
                                    IsoPiece pb = _doc.Pieces[j];
                                    if (AreSameButterflyPair(pa, pb)) continue;
                                    if (PiecesOverlapWithBuffer(pa, pb, GetFinalHardValidationBufferMm()))
                                    {
                                        microCompactHasOverlap = true;
                                        Log($"Nesting micro-compact INVALIDATO: collisione {pa.Name}/{pb.Name}.");
                                        break;
                                    }
                                }
                            }
                            // On overlap, the layout captured just before the check is restored
                            // and the canvas is forced to redraw.
                            if (microCompactHasOverlap)
                            {
                                Log("Nesting micro-compact INVALIDATO.");
                                try
                                {
                                    RestoreNestDocumentSnapshot(beforeFinalMicroCompact);
                                    InvalidateVisual();
                                    CutCanvas?.InvalidateVisual();
                                    Redraw();
                                    UpdateLayout();
                                }
                                catch
                                {
                                    // ignora
                                }
                            }
                            else
                            {
                                Log("Nesting micro-compact finale saltato: soluzione best già valida.");
                            }
                        }
                    }
                    catch
                    {
                        // Final micro-compact is best-effort: never compact over an invalid result.
                    }

                    try
                    {
                        InvalidateVisual();
                        CutCanvas?.InvalidateVisual();
                        Redraw();
                        UpdateLayout();
                    }
                    catch
                    {
                        // Keep the final render resilient: a visual refresh problem must not hide the nesting result.
                    }
                    // Zooming happens only on a clean result; with problems, Redraw keeps the view
                    // centred on the selected problem piece.
                    ZoomToCurrentPlacementResult();
                }
                else
                {
                    Redraw();
                }
                LogLockedFinalTrace937($"redraw/zoom final END ms={stepStopwatch.ElapsedMilliseconds}");
            }
            catch (Exception ex)
            {
                Log("Nesting zoom/redraw warning: " + ex.Message);
                try { Redraw(); } catch { }
            }

            LogLockedFinalTrace937($"finalizzazione UI completata ms={nestingStopwatch.ElapsedMilliseconds}");

            // User stop wins over every other text; for example, a stop with zero pieces left
            // still shows the stop text, then all-placed, then no-more-moves, and time-out is the
            // default.
            string stopText = stoppedByUser
                ? LocalizationService.T("Stop richiesto: terminata l'elaborazione corrente.")
                : _lastAutoNestUnplaced == 0
                    ? LocalizationService.T("Tutti i pezzi sono stati piazzati correttamente.")
                    : _autoNestStoppedBecauseNoMoves
                        ? LocalizationService.T("Terminato prima: nessun altro piazzamento trovato.")
                        : LocalizationService.T("Tempo massimo raggiunto.");
            try
            {
                MessageBox.Show(
                    LocalizationService.T("Nesting completato.") + "\n\n" +
                    stopText + "\n\n" +
                    (restoredBestResult ? LocalizationService.T("Il nuovo risultato era peggiore: è stato ripristinato il miglior piazzato precedente.") + "\n\n" : "") +
                    string.Format(LocalizationService.T("Pezzi piazzati: {0}"), _lastAutoNestPlaced) + "\n" +
                    string.Format(LocalizationService.T("Pezzi rimasti in appoggio: {0}"), _lastAutoNestUnplaced) + "\n" +
                    string.Format(LocalizationService.T("Collisioni reali: {0}"), finalCollisionPairCount) + "\n" +
                    string.Format(LocalizationService.T("Pezzi fuori materasso: {0}"), finalOutsideCount),
                    LocalizationService.T("Nesting"));
            }
            catch
            {
                // Final UI message is best-effort only.
            }
        }

        /// <summary>
        /// A null snapshot is ignored; only pieces that are keys in the snapshot are restored, and
        /// pieces not in it keep their current placement.
        /// </summary>
        private void RestoreNestDocumentSnapshot(Dictionary<IsoPiece, PieceNestSnapshot> snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            foreach (var pair in snapshot)
            {
                RestorePieceNestSnapshot(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Returns true only when it replaced the current layout with the stored best; storing a
        /// new best or keeping the current layout returns false.
        /// </summary>
        private bool KeepBestNestingResultOrRestoreCurrent()
        {
            if (_doc == null)
            {
                return false;
            }

            int currentPieces = _doc.Pieces.Count;
            double currentUsedLength = GetCurrentNestUsedLength();

            FinalNestingValidationResult finalValidation = UpdateFinalNestingProblemFlags(false, false);
            // Shelf pieces count as problems, so any unplaced piece blocks both storing and
            // restoring; for example, 1 collision plus 2 shelf pieces gives 3 and the current
            // layout is kept.
            int currentProblemCount = finalValidation.OutsidePieces.Count + finalValidation.CollisionPairs.Count + _parkingShelfPieces.Count;
            if (currentProblemCount > 0)
            {
                Log(string.Format(LocalizationService.T("Nesting: miglior storico non aggiornato perché ci sono problemi finali: {0}."), currentProblemCount));
                return false;
            }

            // A new best is stored when none exists, when the piece count changed, or when the
            // layout is shorter by more than 0.5 mm; with a best of 1200.0, a length of 1199.4 is
            // stored and 1199.6 is not.
            bool shouldStoreBest = _autoNestBestSnapshot == null
                || _autoNestBestPieceCount != currentPieces
                || currentUsedLength < _autoNestBestUsedLength - 0.5;

            if (shouldStoreBest)
            {
                _autoNestBestSnapshot = CaptureNestDocumentSnapshot();
                _autoNestBestUsedLength = currentUsedLength;
                _autoNestBestPieceCount = currentPieces;
                Log(string.Format(LocalizationService.T("Nesting: snapshot migliore corrente, lunghezza={0:F1} mm."), currentUsedLength));
                return false;
            }

            // Restore happens only when the layout is longer by more than 0.5 mm; within ±0.5 mm
            // the current layout stays and the best is left unchanged.
            if (currentUsedLength > _autoNestBestUsedLength + 0.5)
            {
                RestoreNestDocumentSnapshot(_autoNestBestSnapshot);
                Log(string.Format(LocalizationService.T("Nesting: risultato peggiore scartato. Ripristinato miglior piazzato, lunghezza={0:F1} mm."), _autoNestBestUsedLength));
                return true;
            }

            return false;
        }



        /// <summary>
        /// Captures the base layout and area size that every run restores, and clears the best
        /// result whenever the base is recaptured.
        /// </summary>
        private void EnsureAutoNestBaseSnapshot()
        {
            if (_doc == null)
            {
                return;
            }

            // The snapshot is reused while the piece count matches and every piece is a key;
            // adding or replacing pieces forces a new capture.
            if (_autoNestBaseSnapshot != null && _autoNestBasePieceCount == _doc.Pieces.Count && _doc.Pieces.All(_autoNestBaseSnapshot.ContainsKey))
            {
                return;
            }

            _autoNestBaseSnapshot = CaptureNestDocumentSnapshot();
            _autoNestBasePlacementWidth = _doc.PlacementArea.WidthMm;
            _autoNestBasePlacementHeight = _doc.PlacementArea.HeightMm;
            _autoNestBasePieceCount = _doc.Pieces.Count;
            // The stored best belongs to the old piece set, so it is discarded with the old base.
            _autoNestBestSnapshot = null;
            _autoNestBestUsedLength = double.MaxValue;
            _autoNestBestPieceCount = 0;
        }

        private void RestoreAutoNestBaseSnapshot()
        {
            if (_doc == null || _autoNestBaseSnapshot == null)
            {
                return;
            }

            RestoreNestDocumentSnapshot(_autoNestBaseSnapshot);

            // A stored size that is not positive leaves the current area size unchanged.
            if (_autoNestBasePlacementWidth > 0)
            {
                _doc.PlacementArea.WidthMm = _autoNestBasePlacementWidth;
            }

            if (_autoNestBasePlacementHeight > 0)
            {
                _doc.PlacementArea.HeightMm = _autoNestBasePlacementHeight;
            }

            // The shelf is rebuilt from scratch with every unlocked piece, in document order;
            // locked pieces stay where the snapshot put them.
            _parkingShelfPieces.Clear();
            foreach (var piece in _doc.Pieces.Where(p => !p.Locked))
            {
                _parkingShelfPieces.Add(piece);
            }
        }

        /// <summary>
        /// Polled by the worker to decide whether to stop.
        /// </summary>
        private bool IsAutoNestTimeExpired()
        {
            DateTime now = DateTime.Now;

            // PATCH 931: nel ramo post-best locked, stop o fine tempo chiudono subito la variante corrente.
            if (_lockedLargePostBestHardAbortActive931 && (_autoNestStopRequested || now >= _autoNestEndTime))
            {
                return true;
            }

            // While first-complete overtime is active, and no stop is requested, both end times
            // are ignored.
            if (_lockedFirstCompleteOvertimeActive920 && !_autoNestStopRequested)
            {
                return false;
            }

            // Otherwise the run or the current attempt expires at whichever end time comes first;
            // outside the hard-abort branch, a stop request alone does not make this return true.
            return now >= _autoNestEndTime || now >= _autoNestAttemptEndTime;
        }

        // PATCH 931: vero quando il ramo post-best è attivo e stop/tempo è arrivato:
        // la variante corrente va scartata.
        private bool ShouldAbortLockedLargePostBestTrial931()
        {
            // Only the post-best hard-abort branch can abort, and only once stop or the overall
            // end time has been reached.
            if (!_lockedLargePostBestHardAbortActive931) return false;
            bool stop = _autoNestStopRequested;
            bool time = DateTime.Now >= _autoNestEndTime;
            if (!stop && !time) return false;
            // The log is written once per run; its values are copied into locals, so the queued
            // action reports them as they were at the moment of abort.
            if (!_lockedLargePostBestHardAbortLogged931)
            {
                _lockedLargePostBestHardAbortLogged931 = true;
                double bestForLog = _lockedLargeBestLengthForHardAbort931;
                string reasonForLog = stop ? "stop richiesto" : "tempo finito";
                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    // A best length below half of double.MaxValue counts as a real length;
                    // otherwise the message omits the number.
                    if (bestForLog < double.MaxValue / 2) Log($"PATCH 931 LOCKED TIME-END: {reasonForLog} durante variante post-best; variante corrente abortita, rollback alla best L={bestForLog:F0}.");
                    else Log($"PATCH 931 LOCKED TIME-END: {reasonForLog} durante variante post-best; variante corrente abortita, rollback alla best valida.");
                }), DispatcherPriority.Background);
            }
            // This flag makes the final message report an early finish, unless a user stop or all
            // pieces placed take precedence.
            _autoNestStoppedBecauseNoMoves = true;
            return true;
        }

        // PATCH 932: log deferito tramite Application.Current.Dispatcher.BeginInvoke,
        // in modo che il messaggio risulti visibile nel Log anche quando la chiamata
        // arriva dal thread del worker.
        private void LogLockedTimingTrace932(string message)
        {
            try
            {
                // The suppression check runs when the queued action runs, not when it is queued,
                // so a message queued before finalization began is still dropped if it runs after.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // PATCH 938 guard: se la finalizzazione locked e' iniziata, evita log tardivi post-best.
                    if (ShouldSuppressLateLockedPostBestLog938(message)) return;
                    Log("PATCH 932 LOCKED TIMING: " + message);
                }), DispatcherPriority.Background);
            }
            catch
            {
                // Trace-only: mai bloccare il nesting.
            }
        }




        /// <summary>
        /// Returns false until finalization sets the flag; after that, the message is dropped when
        /// its leading-trimmed text starts with one of the listed prefixes, compared
        /// case-insensitively.
        /// </summary>
        private bool ShouldSuppressLateLockedPostBestLog938(string message)
        {
            if (!_lockedSuppressLatePostBestLogs938) return false;
            if (string.IsNullOrWhiteSpace(message)) return false;
            string m = message.TrimStart();
            if (m.StartsWith("ALT ", StringComparison.OrdinalIgnoreCase)) return true;
            if (m.StartsWith("Nesting DEBUG alternativa", StringComparison.OrdinalIgnoreCase)) return true;
            if (m.StartsWith("Nesting alternativa", StringComparison.OrdinalIgnoreCase)) return true;
            if (m.StartsWith("PATCH 906 LOCKED REJECT DIAG", StringComparison.OrdinalIgnoreCase)) return true;
            if (m.StartsWith("PATCH 906 LOCKED PARTIAL EVAL", StringComparison.OrdinalIgnoreCase)) return true;
            if (m.StartsWith("PATCH 912 LOCKED TRIAL", StringComparison.OrdinalIgnoreCase)) return true;
            if (m.StartsWith("PATCH 913 LOCKED PLATEAU", StringComparison.OrdinalIgnoreCase)) return true;
            if (m.StartsWith("PATCH 936 LOCKED INVALID PLATEAU", StringComparison.OrdinalIgnoreCase)) return true;
            if (m.StartsWith("Nesting repair", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Same deferred, suppressible path as LogLockedTimingTrace932, but writes the message
        /// without a prefix.
        /// </summary>
        private void LogLockedPostBestBackground938(string message)
        {
            try
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ShouldSuppressLateLockedPostBestLog938(message)) return;
                    Log(message);
                }), DispatcherPriority.Background);
            }
            catch
            {
                // Trace-only.
            }
        }

        // PATCH 939: motivo reale della chiusura dei tentativi molto grandi.
        // Serve per distinguere timeout reale, tetto tentativi post-best o altri motivi.
        private void LogLockedCloseReason939(string reason, int attemptNumber, NestingAlternativeResult best, int invalidStreak = -1, double? timeLeftSeconds = null, string? detail = null)
        {
            try
            {
                // Only the locked final route logs, and only the first reason per run; RunAutoNest
                // clears the flag.
                if (!IsLockedFinalRoute937()) return;
                if (_lockedCloseReasonLogged939) return;
                _lockedCloseReasonLogged939 = true;

                // Without a given value, the remaining time is computed from the run end time, and
                // NaN, infinity or negative values become 0.
                double left = timeLeftSeconds ?? (_autoNestEndTime - DateTime.Now).TotalSeconds;
                if (double.IsNaN(left) || double.IsInfinity(left)) left = 0d;
                if (left < 0d) left = 0d;
                // Invariant culture keeps the number format the same in every locale.
                string bestText = best != null ? best.UsedLength.ToString("F0", CultureInfo.InvariantCulture) : "n/a";
                string streakText = invalidStreak >= 0 ? invalidStreak.ToString(CultureInfo.InvariantCulture) : "n/a";
                string extra = string.IsNullOrWhiteSpace(detail) ? string.Empty : ", " + detail.Trim();

                string msg = $"PATCH 939 LOCKED CLOSE REASON: reason={reason}, alt={attemptNumber}, invalidStreak={streakText}, timeLeft={left:F1}s, bestL={bestText}{extra}";
                Dispatcher? dispatcher = Application.Current?.Dispatcher;
                // From the worker, Invoke at Send priority waits until Log has run, so this line
                // is written before the worker goes on and is never subject to the late-log
                // suppression.
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(() => Log(msg), DispatcherPriority.Send);
                }
                else
                {
                    Log(msg);
                }
            }
            catch
            {
                // Trace-only: mai bloccare il nesting.
            }
        }

        // PATCH 940: log dedicato PLATEAU RECOVERY. Non abilita nulla: serve solo a capire
        // se il ramo è legato al tetto noBetterLimit e quanto tempo reale resta.
        private void LogLockedPlateauRecovery940(int attemptNumber, NestingAlternativeResult best, int invalidStreak, double timeLeftSeconds, double reserveSeconds, int limit, int fuori)
        {
            try
            {
                if (!IsLockedFinalRoute937()) return;

                string bestText = best != null ? best.UsedLength.ToString("F0", CultureInfo.InvariantCulture) : "n/a";
                // Unlike the close reason, this logs on every call; only the first line carries
                // the FIRST label.
                string label = _lockedLargePlateauRecoveryLogged940 ? "PATCH 940 LOCKED PLATEAU RECOVERY" : "PATCH 940 LOCKED PLATEAU RECOVERY FIRST";
                _lockedLargePlateauRecoveryLogged940 = true;
                string msg = $"{label}: invalidStreak={invalidStreak}, limit={limit}, alt={attemptNumber}, fuori={fuori}, timeLeft={timeLeftSeconds:F1}s >= reserve={reserveSeconds:F1}s; continuo con strategia conservativa, bestL={bestText}.";

                Dispatcher? dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    dispatcher.Invoke(() => Log(msg), DispatcherPriority.Send);
                }
                else
                {
                    Log(msg);
                }
            }
            catch
            {
                // Trace-only.
            }
        }



        // PATCH 941: completamento leggero post molto-falliti.
        // Obiettivo: prendere la soluzione trovata dal ramo post-best con pochi residui
        // ed eliminarli con un finish breve e senza repair grid pesante.
        private NestingAlternativeResult? TryCompleteLockedSmallResidual941(NestingOptions options, NestingAlternativeResult candidate, NestingAlternativeResult best, int attemptLogNumber, int maxResidualCount)
        {
            // Returns a fully placed, collision-free result, or null with the document and the
            // parking shelf rolled back.
            if (_doc == null || candidate == null || best == null) return null;
            if (!IsLockedFinalRoute937()) return null;
            if (candidate.CollisionCount != 0) return null;
            // Only candidates with no collisions and between 1 and maxResidualCount unplaced
            // pieces qualify.
            if (candidate.UnplacedCount <= 0 || candidate.UnplacedCount > maxResidualCount) return null;

            double timeLeft = (_autoNestEndTime - DateTime.Now).TotalSeconds;
            if (double.IsNaN(timeLeft) || double.IsInfinity(timeLeft)) timeLeft = 0d;
            if (timeLeft < 0d) timeLeft = 0d;

            double reserve = GetLockedLargeSafeCloseReserveSeconds935(options);
            // More than the close reserve plus 3 s must remain; with a 5 s reserve, at least 8 s
            // are needed.
            if (timeLeft <= reserve + 3.0) return null;

            // The attempt is worth it when the candidate is over 4 mm shorter than the best, or
            // when it is not over 1 mm longer and has at most 4 residues or plateau recovery is
            // running; with a best of 2000, a candidate at 1995 with 6 residues qualifies.
            bool worthBudget = candidate.UsedLength < best.UsedLength - 4.0
                               || (candidate.UnplacedCount <= 4 && candidate.UsedLength <= best.UsedLength + 1.0)
                               || (_lockedLargePlateauRecoveryGeneration940 > 0 && candidate.UsedLength <= best.UsedLength + 1.0);
            if (!worthBudget) return null;

            // The layout, the shelf contents and the attempt end time are saved before any change,
            // so the finally block can undo all three.
            var backup = CaptureNestDocumentSnapshot();
            var parkingBackup = _parkingShelfPieces.ToList();
            DateTime oldAttemptEnd = _autoNestAttemptEndTime;
            bool accepted = false;
            // The budget is 2.0 s for up to 4 residues and 3.5 s above that; during plateau
            // recovery it gains 0.75 s, capped at 4.5, so 3.5 becomes 4.25.
            double budget = candidate.UnplacedCount <= 4 ? 2.0 : 3.5;
            if (_lockedLargePlateauRecoveryGeneration940 > 0) budget = Math.Min(4.5, budget + 0.75);

            try
            {
                if (!_lockedSmallResidualCompletionLogged941)
                {
                    _lockedSmallResidualCompletionLogged941 = true;
                    LogLockedPostBestBackground938($"PATCH 941 LOCKED SMALL RESIDUAL: attivo, maxResidui={maxResidualCount}, budget={budget:F1}s; finish leggero senza repair grid pesante.");
                }

                LogLockedPostBestBackground938($"PATCH 941 LOCKED SMALL RESIDUAL: provo alternativa={attemptLogNumber}, residui={candidate.UnplacedCount}, L={candidate.UsedLength:F0}, best={best.UsedLength:F0}, timeLeft={timeLeft:F1}s.");

                DateTime untilLocal = DateTime.Now.AddSeconds(budget);
                // The attempt end time is only ever shortened here, never extended, and
                // IsAutoNestTimeExpired enforces it during the finish.
                if (untilLocal < _autoNestAttemptEndTime)
                {
                    _autoNestAttemptEndTime = untilLocal;
                }

                // A failed finish returns null, and the finally block then rolls back.
                if (!TryFinishLockedPartialAlternative908(options, attemptLogNumber)) return null;

                NestingAlternativeResult repaired = EvaluateCurrentNestingAlternative(attemptLogNumber - 1);
                // Only a complete result with zero collisions is accepted; accepted stays false on
                // every other path, including exceptions, which triggers the rollback.
                if (repaired.UnplacedCount == 0 && repaired.CollisionCount == 0)
                {
                    accepted = true;
                    if (!_lockedSmallResidualCompletionSuccessLogged941)
                    {
                        _lockedSmallResidualCompletionSuccessLogged941 = true;
                    }
                    LogLockedPostBestBackground938($"PATCH 941 LOCKED SMALL RESIDUAL: riuscito alternativa={attemptLogNumber}, L={repaired.UsedLength:F0}, best={best.UsedLength:F0}, collisioni=0, fuori=0.");
                    return repaired;
                }

                LogLockedPostBestBackground938($"PATCH 941 LOCKED SMALL RESIDUAL: non completo alternativa={attemptLogNumber}, collisioni={repaired.CollisionCount}, fuori={repaired.UnplacedCount}; rollback.");
                return null;
            }
            catch (Exception ex)
            {
                LogLockedPostBestBackground938("PATCH 941 LOCKED SMALL RESIDUAL: errore " + ex.GetType().Name + "; rollback.");
                return null;
            }
            finally
            {
                // The caller's attempt end time comes back on every exit path, including success.
                _autoNestAttemptEndTime = oldAttemptEnd;
                if (!accepted)
                {
                    RestoreNestDocumentSnapshot(backup);
                    _parkingShelfPieces.Clear();
                    foreach (var p in parkingBackup) _parkingShelfPieces.Add(p);
                }
            }
        }

    }
}
