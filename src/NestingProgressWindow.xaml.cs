/*
 * Shows a countdown and progress panel for a nesting phase, and follows a separate nesting run by
 * polling JSON status files and SVG previews in a benchmarks folder, which this class only reads.
 * A 250 ms dispatcher timer drives UpdateCountdown, which refreshes the remaining time and then
 * polls the live-status file and the preview files. Each accepted status must carry the run id
 * from the active-run file, and the first id that matches is kept for the window's lifetime.
 * Callers on any thread push state through the public methods, which marshal to the UI thread, set
 * flags and redraw through RenderProgressMetrics1040. A close by the user becomes a stop request;
 * only FinishAndClose lets the window close, retrying and finally hiding it if the close does not
 * complete.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;

namespace PriveVia
{
    public partial class NestingProgressWindow : Window
    {
        /// <summary>
        /// Start of the current phase. BeginOvertime moves it to the moment overtime begins, so
        /// elapsed time and the progress bar restart from zero there.
        /// </summary>
        private DateTime _phaseStartTime;
        /// <summary>
        /// Fixed start of the whole run. Unlike _phaseStartTime it is not moved by overtime, so
        /// every file freshness check stays anchored to the start value given to the constructor.
        /// </summary>
        private readonly DateTime _runStartTime1043;
        /// <summary>
        /// End of the current phase. It is DateTime.MaxValue during unlimited overtime, but
        /// UpdateCountdown returns before subtracting from it in that case.
        /// </summary>
        private DateTime _phaseEndTime;
        /// <summary>
        /// Set once by BeginOvertime; any later call is ignored while this is true.
        /// </summary>
        private bool _overtimeActive = false;
        /// <summary>
        /// True when overtime was started with a limit of zero or less. The countdown then shows
        /// elapsed time and an indeterminate bar.
        /// </summary>
        private bool _overtimeUnlimited = false;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Set by RequestStop and never cleared. It blocks overtime from starting and freezes the
        /// countdown text, which also ends the timer-driven file polling.
        /// </summary>
        private bool _stopRequested = false;
        /// <summary>
        /// Gate checked by OnClosing. Until FinishAndClose sets it, every close attempt is
        /// cancelled and turned into a stop request.
        /// </summary>
        private bool _allowClose = false;
        /// <summary>
        /// One-shot timer for a delayed close attempt. It is recreated for each attempt and
        /// released by StopFinishCloseTimer1083.
        /// </summary>
        private DispatcherTimer _finishCloseTimer1083;
        /// <summary>
        /// Lets the body of FinishAndClose run only once, even if it is called again.
        /// </summary>
        private bool _finishCloseRequested1083;
        /// <summary>
        /// Counts TryFinishClose1083 calls. After the third attempt leaves the window open, the
        /// window is hidden instead.
        /// </summary>
        private int _finishCloseAttempt1083;
        /// <summary>
        /// Set only in OnClosed, so it is the one sign that Close really completed. A cancelled
        /// Close leaves it false, which leads to a retry.
        /// </summary>
        private bool _closedConfirmed1084;

        /// <summary>
        /// Raised at most once, on the UI thread, by RequestStop, whether the stop came from the
        /// button or from an attempt to close the window.
        /// </summary>
        public event EventHandler StopRequested;
        /// <summary>
        /// Carries a text message for each step of the close sequence. EmitCloseDiagnostic1083
        /// swallows any exception thrown by a subscriber.
        /// </summary>
        public event EventHandler<string> CloseDiagnostic1083;

        /// <summary>
        /// startTime begins both the phase and the run. endTime sets the phase length used by the
        /// countdown and the progress bar.
        /// </summary>
        public NestingProgressWindow(DateTime startTime, DateTime endTime)
        {
            InitializeComponent();
            _phaseStartTime = startTime;
            _runStartTime1043 = startTime;
            _phaseEndTime = endTime;
            // The status files are looked for under Documents, then under local application data,
            // then in the application folder, moving on whenever a folder path comes back empty.
            // If the files are written to another folder, File.Exists is false and the panel stays
            // in its general view.
            var baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(baseFolder))
            {
                baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            if (string.IsNullOrWhiteSpace(baseFolder))
            {
                baseFolder = AppContext.BaseDirectory;
            }
            var benchmarkFolder = System.IO.Path.Combine(baseFolder, "PriveVia", "NestingBenchmarks");
            // Active-run file. Its runId decides which status files belong to this window's run;
            // see StatusBelongsToActiveRun1043.
            _deepNestActiveRun1043Path = System.IO.Path.Combine(benchmarkFolder, "DeepNest_ACTIVE_RUN_PATCH1043.json");
            _deepNestLiveStatus785Path = System.IO.Path.Combine(benchmarkFolder, "DeepNest_QUALITY_LIVE_STATUS_PATCH785.json");
            _deepNestPreviewStatus884Path = System.IO.Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_STATUS.json");
            _deepNestPreviewSeedSvg892Path = System.IO.Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_SEED.svg");
            _deepNestPreviewSeedStatus892Path = System.IO.Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_SEED_STATUS_PATCH892.json");
            // Localization runs after InitializeComponent, so the named elements already exist
            // when it is applied.
            PriveVia.Services.LocalizationService.ApplyToWindow(this);

            // The timer is only created here. OnSourceInitialized starts it once the window has a
            // handle, and OnClosed or FinishAndClose stop it.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            // The handler runs on this window's dispatcher thread, so UpdateCountdown can set
            // controls directly.
            _timer.Tick += (_, _) => UpdateCountdown();
        }


        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Starting the timer here and then calling UpdateCountdown and a forced preview
            // refresh fills the panel at once, instead of after the first 250 ms tick.
            _timer.Start();
            UpdateCountdown();
            TryUpdateDeepNestCandidatePreview885(true);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Any close not allowed by FinishAndClose, such as the title-bar button, is cancelled
            // and becomes a stop request. The window only closes after FinishAndClose is called.
            if (!_allowClose)
            {
                e.Cancel = true;
                RequestStop();
                return;
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // The flag is set first, so a pending retry in TryFinishClose1083 sees the window as
            // closed. Both timers are stopped so no later tick touches a closed window.
            _closedConfirmed1084 = true;
            _timer.Stop();
            StopFinishCloseTimer1083();
            EmitCloseDiagnostic1083("PATCH 1083 NESTING WINDOW CLOSE: closed=si.");
            base.OnClosed(e);
        }

        public void FinishAndClose()
        {
            // Off the UI thread the call is re-posted at Send, the highest dispatcher priority,
            // and returns before the window has closed.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(FinishAndClose), DispatcherPriority.Send);
                return;
            }
            // Only the first call goes on. The flag is set before anything else, so any later call
            // returns at once.
            if (_finishCloseRequested1083)
            {
                return;
            }
            _finishCloseRequested1083 = true;
            // Close must be allowed before any attempt runs, otherwise OnClosing would cancel it.
            _allowClose = true;
            _timer.Stop();
            // Terminal means one of the two completion methods has run. In that case the first
            // attempt waits 500 ms, leaving the final status text on screen; in other cases the
            // close is tried at once.
            bool terminal = _deepNestApplicationCompleted1046 || _nestingNoSolutionApplied1048;
            EmitCloseDiagnostic1083("PATCH 1083 NESTING WINDOW CLOSE: requested=si, terminal=" + (terminal ? "si" : "no") + ".");
            if (terminal)
            {
                ScheduleFinishCloseAttempt1083(TimeSpan.FromMilliseconds(500));
                return;
            }
            TryFinishClose1083();
        }

        /// <summary>
        /// Replaces any pending attempt timer, so at most one delayed attempt exists. The timer
        /// runs at Send priority on this window's dispatcher.
        /// </summary>
        private void ScheduleFinishCloseAttempt1083(TimeSpan delay)
        {
            StopFinishCloseTimer1083();
            _finishCloseTimer1083 = new DispatcherTimer(DispatcherPriority.Send, Dispatcher)
            {
                Interval = delay
            };
            _finishCloseTimer1083.Tick += FinishCloseTimer1083_Tick;
            _finishCloseTimer1083.Start();
        }

        /// <summary>
        /// The timer is stopped and unhooked before the attempt runs, so each scheduled attempt
        /// fires only once.
        /// </summary>
        private void FinishCloseTimer1083_Tick(object sender, EventArgs e)
        {
            StopFinishCloseTimer1083();
            TryFinishClose1083();
        }

        /// <summary>
        /// Makes up to three close attempts 500 ms apart, then falls back to hiding. Trace: attempt
        /// 1 leaves the window open, so retry 2 is scheduled; attempt 2 does the same and schedules
        /// retry 3; attempt 3 still leaves it open, so Hide is called and nothing more is
        /// scheduled.
        /// </summary>
        private void TryFinishClose1083()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(TryFinishClose1083), DispatcherPriority.Send);
                return;
            }

            // The counter rises before the closed check, so a call that arrives after the window
            // has closed still uses up an attempt number in its message.
            _finishCloseAttempt1083++;
            try
            {
                if (_closedConfirmed1084)
                {
                    EmitCloseDiagnostic1083($"PATCH 1084 NESTING WINDOW CLOSE: already-closed=si, attempt={_finishCloseAttempt1083}.");
                    return;
                }
                // Success is judged only by _closedConfirmed1084, which OnClosed sets. An
                // exception is reported as a diagnostic, and the retry logic below still runs.
                Close();
            }
            catch (Exception ex)
            {
                EmitCloseDiagnostic1083($"PATCH 1083 NESTING WINDOW CLOSE: attempt={_finishCloseAttempt1083}, error={ex.Message}.");
            }

            if (_closedConfirmed1084)
            {
                return;
            }
            if (_finishCloseAttempt1083 < 3)
            {
                EmitCloseDiagnostic1083($"PATCH 1083 NESTING WINDOW CLOSE: retry={_finishCloseAttempt1083 + 1}.");
                ScheduleFinishCloseAttempt1083(TimeSpan.FromMilliseconds(500));
                return;
            }
            // Hiding is the last resort: the window object stays alive, and no further retries are
            // scheduled.
            try
            {
                Hide();
                EmitCloseDiagnostic1083("PATCH 1084 NESTING WINDOW CLOSE: fallback-hide=si.");
            }
            catch (Exception ex)
            {
                EmitCloseDiagnostic1083("PATCH 1083 NESTING WINDOW CLOSE: fallback-hide-error=" + ex.Message + ".");
            }
        }

        /// <summary>
        /// Does nothing when no timer exists. Unhooking the Tick handler and dropping the reference
        /// means a stopped timer can no longer call back into this window.
        /// </summary>
        private void StopFinishCloseTimer1083()
        {
            if (_finishCloseTimer1083 == null)
            {
                return;
            }
            _finishCloseTimer1083.Stop();
            _finishCloseTimer1083.Tick -= FinishCloseTimer1083_Tick;
            _finishCloseTimer1083 = null;
        }

        /// <summary>
        /// Subscriber exceptions are swallowed, so a failing diagnostic handler cannot interrupt
        /// the close sequence.
        /// </summary>
        private void EmitCloseDiagnostic1083(string message)
        {
            try
            {
                CloseDiagnostic1083?.Invoke(this, message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Switches the countdown to an overtime phase. A positive maximumSeconds sets a new end
        /// time; for example, 90 gives an end 90 s from now and a bar that restarts at 0%. Zero or
        /// less means unlimited, shown as elapsed time with an indeterminate bar. Off the UI thread
        /// the call is queued with BeginInvoke and returns at once.
        /// </summary>
        public void BeginOvertime(int maximumSeconds)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => BeginOvertime(maximumSeconds)));
                return;
            }
            // Ignored after a stop request or while overtime is already running, so a second call
            // cannot extend or reset the limit.
            if (_stopRequested || _overtimeActive)
            {
                return;
            }

            _overtimeActive = true;
            _overtimeUnlimited = maximumSeconds <= 0;
            _phaseStartTime = DateTime.Now;
            _phaseEndTime = _overtimeUnlimited
                ? DateTime.MaxValue
                : _phaseStartTime.AddSeconds(Math.Max(1, maximumSeconds));

            // The bold orange status text and bar mark overtime. Later updates from the
            // live-status poll or the timeout text in UpdateCountdown can replace this text.
            StatusText.Text = PriveVia.Services.LocalizationService.T("OVERTIME: completamento del piazzato...");
            StatusText.FontWeight = FontWeights.Bold;
            StatusText.Foreground = Brushes.DarkOrange;
            TimeProgress.Foreground = Brushes.DarkOrange;
            TimeProgress.IsIndeterminate = _overtimeUnlimited;
            TimeProgress.Value = 0;
            UpdateCountdown();
        }

        /// <summary>
        /// Shared by UpdateAttemptStats and UpdatePlacedPiecesStats; whichever ran last decides the
        /// progress text shown while no nester status has been accepted.
        /// </summary>
        private string _generalProgressText1040 = "In avvio";
        private string _generalBestMetricText1040 = "--";

        /// <summary>
        /// Only stores text and redraws. There is no dispatcher check here, so it has to be called
        /// on the UI thread.
        /// </summary>
        public void UpdateAttemptStats(int attempt, double bestConsumptionPercent)
        {
            // Example: attempt 12 and 87.345 give "Tentativo 12" and 87.3% from the "0.0" format.
            // The percentage is formatted in the current culture, while the attempt number uses
            // the invariant culture.
            _generalProgressText1040 = attempt > 0
                ? "Tentativo " + attempt.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "In avvio";
            _generalBestMetricText1040 = bestConsumptionPercent > 0.0
                ? bestConsumptionPercent.ToString("0.0") + "%"
                : "--";
            RenderProgressMetrics1040();
        }

        /// <summary>
        /// Replaces the attempt text with a piece count, and a negative count shows as 0. The
        /// best-metric text is left as it was.
        /// </summary>
        public void UpdatePlacedPiecesStats(int placedPieces)
        {
            _generalProgressText1040 = "Pezzi " + Math.Max(0, placedPieces).ToString(System.Globalization.CultureInfo.InvariantCulture);
            RenderProgressMetrics1040();
        }

        /// <summary>
        /// Enters the final-validation state. From here both file polls return early, so the
        /// displayed candidate stays fixed. Dispatcher.Invoke is used, so a caller on a worker
        /// thread waits until the UI has been updated.
        /// </summary>
        public void BeginDeepNestFinalValidation1045(string selectedSourceFile, double selectedLengthMm)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke((Action)(() => BeginDeepNestFinalValidation1045(selectedSourceFile, selectedLengthMm)));
                return;
            }

            _deepNestFinalValidation1045 = true;
            _deepNestApplicationCompleted1046 = false;
            StatusText.Text = PriveVia.Services.LocalizationService.T("Validazione finale della BEST selezionata...");
            StatusText.FontWeight = FontWeights.Bold;
            // A length already on screen is preferred over the caller's value, so the figure does
            // not jump. selectedLengthMm is used only when nothing was displayed; for example, a
            // displayed 0 and a selected 1500 give "L=1500 mm".
            var displayedLength = _deepNestDisplayedLengthMm1045 > 0.0 ? _deepNestDisplayedLengthMm1045 : selectedLengthMm;
            if (displayedLength > 0.0)
            {
                _bestDeepNestCompleteEstimatedLengthMm1040 = displayedLength;
            }
            RenderProgressMetrics1040();
            var sourceName = string.IsNullOrWhiteSpace(selectedSourceFile) ? "-" : System.IO.Path.GetFileName(selectedSourceFile);
            var lengthText = displayedLength > 0.0 ? displayedLength.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " mm" : "-";
            // Appends to the existing preview line rather than replacing it, so each call adds
            // another segment.
            PreviewStatusText.Text += " | selezionata=" + sourceName + " L=" + lengthText;
        }

        /// <summary>
        /// Marks the run as applied, which FinishAndClose treats as terminal. The counts are
        /// clamped to zero or more: with both at zero the status reports a clean result, otherwise
        /// it warns to check collisions and limits. An appliedLengthMm of zero or less keeps the
        /// previous length.
        /// </summary>
        public void CompleteDeepNestApplication1046(double appliedLengthMm, int collisionCount, int outsideCount, string validation)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke((Action)(() => CompleteDeepNestApplication1046(appliedLengthMm, collisionCount, outsideCount, validation)));
                return;
            }

            // Also sets final validation, so file polling stops even if
            // BeginDeepNestFinalValidation1045 was never called.
            _deepNestFinalValidation1045 = true;
            _deepNestApplicationCompleted1046 = true;
            _deepNestAppliedCollisions1046 = Math.Max(0, collisionCount);
            _deepNestAppliedOutside1046 = Math.Max(0, outsideCount);
            if (appliedLengthMm > 0.0)
            {
                _bestDeepNestCompleteEstimatedLengthMm1040 = appliedLengthMm;
            }
            var validationText = string.IsNullOrWhiteSpace(validation) ? "-" : validation.Trim();
            PreviewStatusText.Text += " | esito=" + validationText;
            bool clean = _deepNestAppliedCollisions1046 == 0 && _deepNestAppliedOutside1046 == 0;
            StatusText.Text = clean
                ? PriveVia.Services.LocalizationService.T("Soluzione applicata e validata.")
                : PriveVia.Services.LocalizationService.T("Soluzione applicata con segnalazioni: verificare collisioni e limiti.");
            StatusText.FontWeight = FontWeights.Bold;
            RenderProgressMetrics1040();
        }

        /// <summary>
        /// Records that no solution was applied. This state takes priority over every other view in
        /// RenderProgressMetrics1040 and makes FinishAndClose delay its first close attempt. An
        /// empty reason falls back to a default text; otherwise the trimmed reason is shown as it
        /// is.
        /// </summary>
        public void CompleteNestingWithoutApplication1048(string reason, int collisionCount = 0, int outsideCount = 0)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke((Action)(() => CompleteNestingWithoutApplication1048(reason, collisionCount, outsideCount)));
                return;
            }

            _deepNestFinalValidation1045 = true;
            _nestingNoSolutionApplied1048 = true;
            _nestingRejectedCollisions1048 = Math.Max(0, collisionCount);
            _nestingRejectedOutside1048 = Math.Max(0, outsideCount);
            StatusText.Text = string.IsNullOrWhiteSpace(reason)
                ? PriveVia.Services.LocalizationService.T("Nessuna soluzione valida applicabile: piazzato precedente ripristinato.")
                : reason.Trim();
            StatusText.FontWeight = FontWeights.Bold;
            RenderProgressMetrics1040();
        }

        /// <summary>
        /// Behaves exactly like UpdateAttemptStats.
        /// </summary>
        public void UpdateStats(int attempt, double bestConsumptionPercent)
        {
            UpdateAttemptStats(attempt, bestConsumptionPercent);
        }

        /// <summary>
        /// Fills the two metric boxes from fields alone, so it can be called after any change of
        /// state. Order of priority: the rejected outcome first, then the general attempt view
        /// while no nester status has been accepted, then the candidate counts with the best or
        /// applied length.
        /// </summary>
        private void RenderProgressMetrics1040()
        {
            if (_nestingNoSolutionApplied1048)
            {
                SolutionsLabel.Text = "Esito";
                SolutionsText.Text = "Piazzato precedente ripristinato";
                SolutionsText.FontSize = 14.0;
                BestMetricLabel.Text = "Nessuna soluzione applicata";
                BestConsumptionText.FontSize = 16.0;
                // The counts appear only when at least one is positive; for example, 2 and 0 give
                // "collisioni=2, fuori=0", while both at zero show "--".
                BestConsumptionText.Text = _nestingRejectedCollisions1048 > 0 || _nestingRejectedOutside1048 > 0
                    ? "collisioni=" + _nestingRejectedCollisions1048.ToString(System.Globalization.CultureInfo.InvariantCulture)
                      + ", fuori=" + _nestingRejectedOutside1048.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "--";
                return;
            }

            // Before any status has been accepted, the general attempt view is shown.
            if (!_deepNestProgressActive1040)
            {
                SolutionsLabel.Text = "Avanzamento";
                SolutionsText.Text = _generalProgressText1040;
                SolutionsText.FontSize = 16.0;
                BestMetricLabel.Text = "Miglior consumo";
                BestConsumptionText.Text = _generalBestMetricText1040;
                return;
            }

            SolutionsLabel.Text = "Candidati DeepNest";
            SolutionsText.FontSize = 14.0;
            // Analyzed counts come from the live-status file and complete counts from the
            // preview-status file. Examples: 5 and 5 give "5 completi unici"; 8 and 3 give both
            // numbers on two lines; 8 and 0 give "8 analizzati"; 0 and 0 give "In attesa".
            if (_deepNestAnalyzedCandidates1040 > 0 && _deepNestAnalyzedCandidates1040 == _deepNestCompleteCandidates1040)
            {
                SolutionsText.Text = _deepNestCompleteCandidates1040.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                     + " completi unici";
            }
            else if (_deepNestAnalyzedCandidates1040 > 0 && _deepNestCompleteCandidates1040 > 0)
            {
                SolutionsText.Text = _deepNestAnalyzedCandidates1040.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                     + " analizzati\n" + _deepNestCompleteCandidates1040.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                     + " completi unici";
            }
            else if (_deepNestAnalyzedCandidates1040 > 0)
            {
                SolutionsText.Text = _deepNestAnalyzedCandidates1040.ToString(System.Globalization.CultureInfo.InvariantCulture) + " analizzati";
            }
            else if (_deepNestCompleteCandidates1040 > 0)
            {
                SolutionsText.Text = _deepNestCompleteCandidates1040.ToString(System.Globalization.CultureInfo.InvariantCulture) + " completi unici";
            }
            else
            {
                SolutionsText.Text = "In attesa";
            }

            // After application the box shows the applied length and the clamped counts; for
            // example, 1234.56 with 0 and 1 gives "L=1234.6 mm" and then "collisioni=0, fuori=1".
            if (_deepNestApplicationCompleted1046)
            {
                BestMetricLabel.Text = "Soluzione applicata";
                BestConsumptionText.FontSize = 16.0;
                var applied = _bestDeepNestCompleteEstimatedLengthMm1040 > 0.0
                    ? "L=" + _bestDeepNestCompleteEstimatedLengthMm1040.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " mm"
                    : "L=--";
                BestConsumptionText.Text = applied + "\ncollisioni=" + _deepNestAppliedCollisions1046.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                           + ", fuori=" + _deepNestAppliedOutside1046.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                // The label follows the displayed mode unless validation has started. Any mode
                // other than FASTFIRST, CURRENT or SEED, including an empty one, reads as BEST.
                BestMetricLabel.Text = _deepNestFinalValidation1045
                    ? "Validazione finale"
                    : (string.Equals(_deepNestDisplayedMode1045, "FASTFIRST", StringComparison.OrdinalIgnoreCase)
                        ? "FASTFIRST visualizzata"
                        : (string.Equals(_deepNestDisplayedMode1045, "CURRENT", StringComparison.OrdinalIgnoreCase)
                            ? "Candidato visualizzato"
                            : (string.Equals(_deepNestDisplayedMode1045, "SEED", StringComparison.OrdinalIgnoreCase)
                                ? "Soluzione iniziale"
                                : "BEST visualizzata")));
                BestConsumptionText.FontSize = 20.0;
                // The "~" marks an estimate until final validation begins. A SEED preview stores 0
                // as the metric length, so it shows "--" here.
                BestConsumptionText.Text = _bestDeepNestCompleteEstimatedLengthMm1040 > 0.0
                    ? (_deepNestFinalValidation1045 ? "L=" : "~ L=") + _bestDeepNestCompleteEstimatedLengthMm1040.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " mm"
                    : "--";
            }
        }

        /// <summary>
        /// Run id taken from the first status that matched the active-run file; it stays empty
        /// until then.
        /// </summary>
        private string _deepNestRunId1043 = string.Empty;
        private readonly string _deepNestActiveRun1043Path;
        private readonly string _deepNestLiveStatus785Path;
        /// <summary>
        /// Write time of the last live-status file that was used. A file that is not newer than
        /// this is skipped.
        /// </summary>
        private DateTime _lastDeepNestLiveStatus785Write = DateTime.MinValue;
        private readonly string _deepNestPreviewStatus884Path;
        /// <summary>
        /// These three fields and the preview key record what last reached the preview browser;
        /// they stop an unchanged SVG from being reloaded on every tick.
        /// </summary>
        private string _lastDeepNestPreviewSvgPath885 = string.Empty;
        private DateTime _lastDeepNestPreviewStatusWrite885 = DateTime.MinValue;
        private DateTime _lastDeepNestPreviewSvgWrite885 = DateTime.MinValue;
        private string _lastDeepNestPreviewKey887 = string.Empty;
        private readonly string _deepNestPreviewSeedSvg892Path;
        private readonly string _deepNestPreviewSeedStatus892Path;
        /// <summary>
        /// Turns true on the first accepted live or preview status and is never cleared, so the
        /// general view cannot come back afterwards.
        /// </summary>
        private bool _deepNestProgressActive1040;
        /// <summary>
        /// Both counters only grow through Math.Max, except when the live status reports "starting"
        /// with no solutions.
        /// </summary>
        private int _deepNestAnalyzedCandidates1040;
        private int _deepNestCompleteCandidates1040;
        /// <summary>
        /// Length shown in the best-metric box; 0 means there is nothing to show.
        /// </summary>
        private double _bestDeepNestCompleteEstimatedLengthMm1040;
        /// <summary>
        /// Exposes the last displayed candidate, so a caller can read the same file and length that
        /// were on screen.
        /// </summary>
        public double DeepNestDisplayedBestLengthMm1045 => _deepNestDisplayedLengthMm1045;
        public string DeepNestDisplayedBestFilePath1045 => _deepNestDisplayedSvgPath1045;
        public string DeepNestDisplayedMode1045 => _deepNestDisplayedMode1045;
        private bool _deepNestFinalValidation1045;
        private double _deepNestDisplayedLengthMm1045;
        private string _deepNestDisplayedMode1045 = string.Empty;
        private string _deepNestDisplayedSvgPath1045 = string.Empty;
        private bool _deepNestApplicationCompleted1046;
        private int _deepNestAppliedCollisions1046;
        private int _deepNestAppliedOutside1046;
        /// <summary>
        /// Last best preview that was ready, fresh and had a positive length. Once it is set, it is
        /// shown whenever the current best is not ready.
        /// </summary>
        private string _deepNestLastVerifiedBestSvg1047 = string.Empty;
        private double _deepNestLastVerifiedBestLength1047;
        private bool _nestingNoSolutionApplied1048;
        private int _nestingRejectedCollisions1048;
        private int _nestingRejectedOutside1048;

        /// <summary>
        /// Polls the live-status file for the active run. A file is used only if it was written no
        /// earlier than 5 s before the run started, is newer than the last file used, and carries
        /// the active run id. Example: for a run started at 10:00:00, a file written at 09:59:57 is
        /// accepted, while one written at 09:59:50 is ignored as left over.
        /// </summary>
        private void TryUpdateDeepNestLiveQuality785()
        {
            try
            {
                // Skipped once final validation starts, so late status files cannot change the
                // figures.
                if (_deepNestFinalValidation1045)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(_deepNestLiveStatus785Path) || !System.IO.File.Exists(_deepNestLiveStatus785Path))
                {
                    return;
                }
                var lastWrite = System.IO.File.GetLastWriteTime(_deepNestLiveStatus785Path);
                if (lastWrite < _runStartTime1043.AddSeconds(-5.0))
                {
                    return;
                }
                if (lastWrite <= _lastDeepNestLiveStatus785Write)
                {
                    return;
                }
                var statusJson = System.IO.File.ReadAllText(_deepNestLiveStatus785Path);
                if (!StatusBelongsToActiveRun1043(statusJson))
                {
                    return;
                }

                int solutions = ReadJsonInt785(statusJson, "solutions");
                double bestLength = ReadJsonDouble785(statusJson, "bestLengthMm");
                double bestFitness = ReadJsonDouble785(statusJson, "bestFitness");
                string state = ReadJsonString785(statusJson, "state");
                // The marker moves only after the run check passes, so a file from another run is
                // read again on every tick until it changes.
                _lastDeepNestLiveStatus785Write = lastWrite;
                _deepNestProgressActive1040 = true;
                if (solutions > 0)
                {
                    _deepNestAnalyzedCandidates1040 = Math.Max(_deepNestAnalyzedCandidates1040, solutions);
                }
                // A "starting" state with no solutions clears the counters and the best length, so
                // figures from an earlier attempt in the same run are not carried over.
                if (string.Equals(state, "starting", StringComparison.OrdinalIgnoreCase) && solutions <= 0)
                {
                    _deepNestAnalyzedCandidates1040 = 0;
                    _deepNestCompleteCandidates1040 = 0;
                    _bestDeepNestCompleteEstimatedLengthMm1040 = 0.0;
                }
                RenderProgressMetrics1040();
                if (!string.IsNullOrWhiteSpace(state))
                {
                    // Replaces the status line with the reported state. The timeout message in
                    // UpdateCountdown runs after this call and can overwrite it again.
                    StatusText.Text = "Macnesting: " + state;
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Regex reader for a "name": number pair, taking the first match anywhere in the text,
        /// nested objects included. The capture stops at the first non-digit, so 12.5 reads as 12.
        /// No match, or a value outside the int range, gives 0.
        /// </summary>
        private static int ReadJsonInt785(string json, string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(json ?? string.Empty, "\\\"" + System.Text.RegularExpressions.Regex.Escape(name) + "\\\"\\s*:\\s*(-?\\d+)");
            int value;
            return m.Success && int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Accepts either a dot or a comma before the decimal part, so 3,5 and 3.5 both give 3.5.
        /// Exponents are not matched, so 1e3 reads as 1. Returns 0.0 when the name is absent.
        /// </summary>
        private static double ReadJsonDouble785(string json, string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(json ?? string.Empty, "\\\"" + System.Text.RegularExpressions.Regex.Escape(name) + "\\\"\\s*:\\s*(-?\\d+(?:[\\.,]\\d+)?)");
            if (!m.Success)
            {
                return 0.0;
            }
            double value;
            return double.TryParse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : 0.0;
        }

        /// <summary>
        /// Captures up to the next double quote with no unescaping, so a value that contains an
        /// escaped quote is cut short. An absent name gives an empty string.
        /// </summary>
        private static string ReadJsonString785(string json, string name)
        {
            var m = System.Text.RegularExpressions.Regex.Match(json ?? string.Empty, "\\\"" + System.Text.RegularExpressions.Regex.Escape(name) + "\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"");
            return m.Success ? m.Groups[1].Value : string.Empty;
        }



        /// <summary>
        /// Returns true only when the active-run file exists, was written at or after the run start
        /// (with no 5 s allowance here), and has the same non-empty runId as statusJson under
        /// ordinal comparison. The first id that passes is kept; if the active-run file later names
        /// another run, every status is rejected for the rest of this window's life. Any exception
        /// counts as not belonging.
        /// </summary>
        private bool StatusBelongsToActiveRun1043(string statusJson)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_deepNestActiveRun1043Path) || !System.IO.File.Exists(_deepNestActiveRun1043Path))
                {
                    return false;
                }
                if (System.IO.File.GetLastWriteTime(_deepNestActiveRun1043Path) < _runStartTime1043)
                {
                    return false;
                }
                var activeRunId = ReadJsonString785(System.IO.File.ReadAllText(_deepNestActiveRun1043Path, System.Text.Encoding.UTF8), "runId");
                var statusRunId = ReadJsonString785(statusJson, "runId");
                if (string.IsNullOrWhiteSpace(activeRunId) || string.IsNullOrWhiteSpace(statusRunId) || !string.Equals(activeRunId, statusRunId, StringComparison.Ordinal))
                {
                    return false;
                }
                if (string.IsNullOrWhiteSpace(_deepNestRunId1043))
                {
                    _deepNestRunId1043 = activeRunId;
                }
                return string.Equals(_deepNestRunId1043, activeRunId, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Chooses which candidate SVG to show and loads it into the preview browser. It reads the
        /// run preview status and the seed status, keeps only those written no earlier than 5 s
        /// before the run start and tagged with the active run, merges in the seed fields, then
        /// picks BEST, then CURRENT, then SEED. force makes the browser reload even when nothing
        /// has changed.
        /// </summary>
        private void TryUpdateDeepNestCandidatePreview885(bool force)
        {
            try
            {
                if (_deepNestFinalValidation1045)
                {
                    return;
                }
                bool hasStatus = !string.IsNullOrWhiteSpace(_deepNestPreviewStatus884Path) && System.IO.File.Exists(_deepNestPreviewStatus884Path);
                bool hasSeed = !string.IsNullOrWhiteSpace(_deepNestPreviewSeedStatus892Path) && System.IO.File.Exists(_deepNestPreviewSeedStatus892Path);
                if (!hasStatus && !hasSeed)
                {
                    return;
                }
                // A missing file gets MinValue, so it compares as never written and still gives a
                // stable part of the preview key.
                var statusWrite = hasStatus ? System.IO.File.GetLastWriteTime(_deepNestPreviewStatus884Path) : DateTime.MinValue;
                var seedStatusWrite = hasSeed ? System.IO.File.GetLastWriteTime(_deepNestPreviewSeedStatus892Path) : DateTime.MinValue;
                var freshnessLimit = _runStartTime1043.AddSeconds(-5.0);
                bool runStatusFresh = hasStatus && statusWrite >= freshnessLimit;
                bool seedStatusFresh = hasSeed && seedStatusWrite >= freshnessLimit;
                if (!runStatusFresh && !seedStatusFresh)
                {
                    return;
                }

                // When only the seed status passes, statusJson stays empty and every read below
                // falls back to 0, false or empty, so only the seed can be shown.
                var statusJson = runStatusFresh ? System.IO.File.ReadAllText(_deepNestPreviewStatus884Path, System.Text.Encoding.UTF8) : string.Empty;
                if (runStatusFresh && !StatusBelongsToActiveRun1043(statusJson))
                {
                    runStatusFresh = false;
                    statusJson = string.Empty;
                }
                var seedJson = seedStatusFresh ? System.IO.File.ReadAllText(_deepNestPreviewSeedStatus892Path, System.Text.Encoding.UTF8) : string.Empty;
                if (seedStatusFresh && !StatusBelongsToActiveRun1043(seedJson))
                {
                    seedStatusFresh = false;
                    seedJson = string.Empty;
                }
                if (!runStatusFresh && !seedStatusFresh)
                {
                    return;
                }
                var state = ReadJsonString885(statusJson, "state");
                int solutions = ReadJsonInt885(statusJson, "solutions");
                var currentSvg = ReadJsonString885(statusJson, "currentSvg");
                var currentLabel = ReadJsonString885(statusJson, "currentLabel");
                var bestSvg = ReadJsonString885(statusJson, "bestSvg");
                DateTime currentFileWrite;
                DateTime bestFileWrite;
                // A preview counts only when its ready flag is set and its SVG exists, is not
                // empty and is fresh for this run.
                bool currentFreshReady = TryGetFreshPreviewSvg893(currentSvg, ReadJsonBool885(statusJson, "currentReady"), freshnessLimit, out currentFileWrite);
                bool bestFreshReady = TryGetFreshPreviewSvg893(bestSvg, ReadJsonBool885(statusJson, "bestReady"), freshnessLimit, out bestFileWrite);
                double currentLength = ReadJsonDouble885(statusJson, "currentLengthMm");
                double bestLength = ReadJsonDouble885(statusJson, "bestLengthMm");
                // In the "seed" state the current SVG is treated as the initial solution and
                // labelled SEED rather than CURRENT.
                bool seedSummaryUsesCurrent = currentFreshReady && string.Equals(state, "seed", StringComparison.OrdinalIgnoreCase);

                _deepNestProgressActive1040 = true;
                // The preview status's "solutions" value feeds the complete-candidate count, which
                // is kept apart from the analyzed count taken from the live status.
                if (solutions > 0)
                {
                    _deepNestCompleteCandidates1040 = Math.Max(_deepNestCompleteCandidates1040, solutions);
                }
                var seedSvg = ReadJsonString885(statusJson, "seedSvg");
                var seedLengthDouble = ReadJsonDouble885(statusJson, "seedLengthMm");
                bool seedReady = ReadJsonBool885(statusJson, "seedReady");
                // Seed values from the run status win. The seed status only fills an empty path or
                // a length of zero or less, and its ready flag is OR-ed in.
                if (seedStatusFresh)
                {
                    var seedSvg2 = ReadJsonString885(seedJson, "seedSvg");
                    var seedLength2 = ReadJsonDouble885(seedJson, "seedLengthMm");
                    bool seedReady2 = ReadJsonBool885(seedJson, "seedReady");
                    if (string.IsNullOrWhiteSpace(seedSvg)) seedSvg = seedSvg2;
                    if (seedLengthDouble <= 0.0) seedLengthDouble = seedLength2;
                    seedReady = seedReady || seedReady2;
                }
                // When neither file gives a path, the fixed seed SVG path set in the constructor
                // is tried.
                if (string.IsNullOrWhiteSpace(seedSvg))
                {
                    seedSvg = _deepNestPreviewSeedSvg892Path;
                }
                // Seed readiness is checked again against the file itself, so a ready flag without
                // a fresh, non-empty file counts as not ready.
                seedReady = TryGetFreshPreviewSvg893(seedSvg, seedReady, freshnessLimit, out bestFileWrite);
                // Remembers the last best that was fully usable, so a later tick where the best is
                // not ready does not fall back to CURRENT or SEED.
                if (bestFreshReady && !string.IsNullOrWhiteSpace(bestSvg) && bestLength > 0.0)
                {
                    _deepNestLastVerifiedBestSvg1047 = bestSvg;
                    _deepNestLastVerifiedBestLength1047 = bestLength;
                }
                // Once a best has been seen, a tick where the best is not ready puts the
                // remembered best into the metrics only. It returns before the browser code, so
                // the browser keeps its last page.
                if (!bestFreshReady && !string.IsNullOrWhiteSpace(_deepNestLastVerifiedBestSvg1047))
                {
                    _deepNestDisplayedMode1045 = "BEST";
                    _deepNestDisplayedSvgPath1045 = _deepNestLastVerifiedBestSvg1047;
                    _deepNestDisplayedLengthMm1045 = _deepNestLastVerifiedBestLength1047;
                    _bestDeepNestCompleteEstimatedLengthMm1040 = _deepNestLastVerifiedBestLength1047;
                    RenderProgressMetrics1040();
                    return;
                }
                bool seedSummaryFallback = seedSummaryUsesCurrent && currentFreshReady;
                // FASTFIRST is chosen when the state is "fastfirst" or the current label contains
                // FASTFIRST, and in either case only for a ready current preview.
                bool fastFirstMetadata885 = currentFreshReady
                    && (string.Equals(state, "fastfirst", StringComparison.OrdinalIgnoreCase)
                        || currentLabel.IndexOf("FASTFIRST", StringComparison.OrdinalIgnoreCase) >= 0);
                // Example: with the best not ready, the current ready and the state "seed", the
                // current SVG is shown in SEED mode with the current length. When nothing is ready
                // the path is empty, which shows the placeholder below.
                var displaySvg = bestFreshReady ? bestSvg : (currentFreshReady ? currentSvg : (seedReady ? seedSvg : string.Empty));
                var displayMode = bestFreshReady ? "BEST" : (currentFreshReady ? (seedSummaryFallback ? "SEED" : (fastFirstMetadata885 ? "FASTFIRST" : "CURRENT")) : (seedReady ? "SEED" : string.Empty));
                var displayLength = bestFreshReady ? bestLength : (currentFreshReady ? currentLength : seedLengthDouble);
                _deepNestDisplayedMode1045 = displayMode;
                _deepNestDisplayedSvgPath1045 = displaySvg;
                _deepNestDisplayedLengthMm1045 = displayLength;
                // A SEED length is kept in _deepNestDisplayedLengthMm1045 but not in the metric
                // box, which then shows "--".
                _bestDeepNestCompleteEstimatedLengthMm1040 = displayLength > 0.0 && !string.Equals(displayMode, "SEED", StringComparison.OrdinalIgnoreCase) ? displayLength : 0.0;
                RenderProgressMetrics1040();

                // Placeholder case: the metrics are already updated, and only the browser area
                // waits.
                if (string.IsNullOrWhiteSpace(displaySvg) || !System.IO.File.Exists(displaySvg))
                {
                    PreviewPlaceholderText.Visibility = Visibility.Visible;
                    PreviewStatusText.Text = string.IsNullOrWhiteSpace(state)
                        ? PriveVia.Services.LocalizationService.T("Anteprima candidati Macnesting: in attesa...")
                        : "Anteprima candidati Macnesting: " + state;
                    return;
                }

                var svgWrite = System.IO.File.GetLastWriteTime(displaySvg);
                // The key covers everything the preview and its status line depend on, including
                // the three write times in ticks, so any change among them forces a reload.
                var previewKey = displaySvg + "|" + displayMode + "|" + state + "|" + solutions.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + displayLength.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "|" + svgWrite.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + statusWrite.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + seedStatusWrite.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The reload is skipped only when not forced and all of these hold: the status and
                // the SVG are no newer, the path is the same ignoring case, and the key is
                // identical.
                if (!force
                    && statusWrite <= _lastDeepNestPreviewStatusWrite885
                    && svgWrite <= _lastDeepNestPreviewSvgWrite885
                    && string.Equals(displaySvg, _lastDeepNestPreviewSvgPath885, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(previewKey, _lastDeepNestPreviewKey887, StringComparison.Ordinal))
                {
                    return;
                }

                var html885 = BuildSvgPreviewHtml885(displaySvg, displayMode);
                // The tracking fields below are updated only after navigation succeeds, so a
                // failure leads to another try on the next tick.
                CandidatePreviewBrowser.NavigateToString(html885);
                PreviewPlaceholderText.Visibility = Visibility.Collapsed;
                _lastDeepNestPreviewStatusWrite885 = statusWrite;
                _lastDeepNestPreviewSvgWrite885 = svgWrite;
                _lastDeepNestPreviewSvgPath885 = displaySvg;
                _lastDeepNestPreviewKey887 = previewKey;

                var lengthText = displayLength > 0.0 ? " L=" + displayLength.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " mm" : string.Empty;
                var stateText = string.IsNullOrWhiteSpace(state) ? string.Empty : " stato=" + state;
                // SEED previews are labelled as initial and not importable; every other mode is
                // labelled as complete but not yet validated on the document.
                var modeDetail = string.Equals(displayMode, "SEED", StringComparison.OrdinalIgnoreCase)
                    ? " (iniziale, non importabile)"
                    : " (completa, non ancora validata sul documento)";
                PreviewStatusText.Text = "Anteprima " + displayMode + modeDetail + ": candidati completi unici=" + solutions.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                         + lengthText + stateText;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true only for a set ready flag plus an existing, non-empty file written at or
        /// after freshnessLimit. writeTime stays MinValue unless the file exists and is not empty,
        /// and any file error gives false.
        /// </summary>
        private static bool TryGetFreshPreviewSvg893(string path, bool readyFlag, DateTime freshnessLimit, out DateTime writeTime)
        {
            writeTime = DateTime.MinValue;
            try
            {
                if (!readyFlag || string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                {
                    return false;
                }
                var info = new System.IO.FileInfo(path);
                if (info.Length <= 0L)
                {
                    return false;
                }
                writeTime = info.LastWriteTime;
                return writeTime >= freshnessLimit;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps an SVG file in a minimal HTML page for the browser control. A leading BOM and
        /// whitespace, an XML declaration and a DOCTYPE are removed so the markup can sit inline in
        /// the body, and the drawing is flipped vertically first.
        /// </summary>
        private static string BuildSvgPreviewHtml885(string svgPath, string selectedMode)
        {
            var svg = System.IO.File.ReadAllText(svgPath, System.Text.Encoding.UTF8).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            svg = System.Text.RegularExpressions.Regex.Replace(svg, "^\\s*<\\?xml[^>]*>\\s*", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            svg = System.Text.RegularExpressions.Regex.Replace(svg, "^\\s*<!DOCTYPE[^>]*>\\s*", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            svg = TryFlipDeepNestPreviewYAxis886(svg);
            // The comment that holds the current tick count makes each generated page text
            // different, even for the same SVG.
            var cacheBuster = DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var isFastFirstPreview = string.Equals(selectedMode, "FASTFIRST", StringComparison.OrdinalIgnoreCase);
            var bodyClass = isFastFirstPreview ? " class=\"meltelor-fastfirst-preview\"" : string.Empty;
            // For FASTFIRST, the body class switches on rules that paint elements whose data-role
            // is fastfirst-outer-fill solid black and draw piece-contour paths as thin, unfilled
            // dark outlines. Other modes keep the SVG's own styling.
            var fastFirstCss = isFastFirstPreview
                ? ".meltelor-fastfirst-preview polygon[data-role='fastfirst-outer-fill']{fill:#000!important;fill-opacity:1!important;stroke:none!important;}"
                  + ".meltelor-fastfirst-preview path[data-role='piece-contour']{fill:none!important;fill-opacity:0!important;stroke:#111!important;stroke-opacity:1!important;stroke-width:.85!important;}"
                  + ".meltelor-fastfirst-preview svg{shape-rendering:geometricPrecision;}"
                : string.Empty;
            // The style block centres the drawing with 8 px of padding and caps it at the size of
            // the pane.
            return "<!doctype html><!-- MelteLor PATCH 898 preview-cache-buster " + cacheBuster + " -->"
                 + "<html><head>"
                 + "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" />"
                 + "<meta charset=\"utf-8\" />"
                 + "<style>html,body{margin:0;padding:0;width:100%;height:100%;overflow:auto;background:#fff;}"
                 + ".wrap{box-sizing:border-box;width:100%;height:100%;padding:8px;display:flex;align-items:center;justify-content:center;}"
                 + "svg{max-width:100%;max-height:100%;height:auto;display:block;}" + fastFirstCss + "</style>"
                 + "</head><body" + bodyClass + "><div class=\"wrap\">" + svg + "</div></body></html>";
        }


        /// <summary>
        /// Mirrors the drawing top to bottom by wrapping everything between the first svg open tag
        /// and the last closing tag in a group with translate(0, 2·minY + height) scale(1,-1),
        /// which swaps minY and minY+height. Example: viewBox "0 0 500 300" gives translate(0,300),
        /// so y=0 becomes 300; "0 10 500 100" gives 120, so y=10 becomes 110. Any failure returns
        /// the input unchanged.
        /// </summary>
        private static string TryFlipDeepNestPreviewYAxis886(string svg)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(svg))
                {
                    return svg;
                }

                var svgOpenMatch = System.Text.RegularExpressions.Regex.Match(svg, "<svg\\b[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
                // RightToLeft finds the last closing tag, so nested svg elements stay inside the
                // wrapped group.
                var svgCloseMatch = System.Text.RegularExpressions.Regex.Match(svg, "</svg\\s*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.RightToLeft);
                // Unmatched tags, or a closing tag that does not come after the open tag, leave
                // the SVG untouched.
                if (!svgOpenMatch.Success || !svgCloseMatch.Success || svgCloseMatch.Index <= svgOpenMatch.Index + svgOpenMatch.Length)
                {
                    return svg;
                }

                var openTag = svgOpenMatch.Value;
                double minY = 0.0;
                double height = 0.0;
                var viewBoxMatch = System.Text.RegularExpressions.Regex.Match(openTag, "viewBox\\s*=\\s*[\"']\\s*([-+]?\\d+(?:[\\.,]\\d+)?(?:[eE][-+]?\\d+)?)\\s+([-+]?\\d+(?:[\\.,]\\d+)?(?:[eE][-+]?\\d+)?)\\s+([-+]?\\d+(?:[\\.,]\\d+)?(?:[eE][-+]?\\d+)?)\\s+([-+]?\\d+(?:[\\.,]\\d+)?(?:[eE][-+]?\\d+)?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (viewBoxMatch.Success)
                {
                    // Groups 2 and 4 are the viewBox min-y and height. A missing or malformed
                    // viewBox leaves both at 0.
                    minY = ParseSvgDouble886(viewBoxMatch.Groups[2].Value, 0.0);
                    height = ParseSvgDouble886(viewBoxMatch.Groups[4].Value, 0.0);
                }
                // Without a usable viewBox the height attribute is used, with min-y at 0. Only the
                // leading number is read, so "210mm" gives 210.
                if (height <= 0.0)
                {
                    var heightMatch = System.Text.RegularExpressions.Regex.Match(openTag, "\\bheight\\s*=\\s*[\"']\\s*([-+]?\\d+(?:[\\.,]\\d+)?(?:[eE][-+]?\\d+)?)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (heightMatch.Success)
                    {
                        height = ParseSvgDouble886(heightMatch.Groups[1].Value, 0.0);
                    }
                }
                // With no positive height the size of the flip is unknown, so the SVG is returned
                // as it is.
                if (height <= 0.0)
                {
                    return svg;
                }

                var translateY = minY + minY + height;
                var flipOpen = string.Format(System.Globalization.CultureInfo.InvariantCulture, "<g id=\"meltelor-preview-yflip-886\" transform=\"translate(0,{0:0.###}) scale(1,-1)\">", translateY);
                var insideStart = svgOpenMatch.Index + svgOpenMatch.Length;
                var prefix = svg.Substring(0, insideStart);
                var inside = svg.Substring(insideStart, svgCloseMatch.Index - insideStart);
                var suffix = svg.Substring(svgCloseMatch.Index);
                return prefix + flipOpen + inside + "</g>" + suffix;
            }
            catch
            {
                return svg;
            }
        }

        /// <summary>
        /// Accepts a comma as the decimal separator, so "1,5" gives 1.5; blank or unparsable text
        /// gives fallback.
        /// </summary>
        private static double ParseSvgDouble886(string raw, double fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }
            raw = raw.Trim().Replace(',', '.');
            double value;
            return double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : fallback;
        }


        /// <summary>
        /// Reads a top-level integer with System.Text.Json. If the text does not parse, the
        /// property is missing or it is not an Int32, the regex reader is used instead, so 12.5
        /// still gives 12 and empty text gives 0.
        /// </summary>
        private static int ReadJsonInt885(string json, string name)
        {
            try
            {
                using (var doc = System.Text.Json.JsonDocument.Parse(json ?? string.Empty))
                {
                    if (doc.RootElement.TryGetProperty(name, out var p) && p.TryGetInt32(out var v)) return v;
                }
            }
            catch { }
            return ReadJsonInt785(json, name);
        }

        /// <summary>
        /// Reads a parsed top-level number first. A value that is not a number makes TryGetDouble
        /// throw, which is caught; the regex fallback then reads only an unquoted number, so a
        /// quoted "12.5" gives 0.
        /// </summary>
        private static double ReadJsonDouble885(string json, string name)
        {
            try
            {
                using (var doc = System.Text.Json.JsonDocument.Parse(json ?? string.Empty))
                {
                    if (doc.RootElement.TryGetProperty(name, out var p) && p.TryGetDouble(out var v)) return v;
                }
            }
            catch { }
            return ReadJsonDouble785(json, name);
        }

        /// <summary>
        /// Accepts JSON true or false, or the strings "true" and "false" in any case. Anything
        /// else, including an absent name, gives false, and the regex fallback takes the first such
        /// pair anywhere in the text.
        /// </summary>
        private static bool ReadJsonBool885(string json, string name)
        {
            try
            {
                using (var doc = System.Text.Json.JsonDocument.Parse(json ?? string.Empty))
                {
                    if (doc.RootElement.TryGetProperty(name, out var p))
                    {
                        if (p.ValueKind == System.Text.Json.JsonValueKind.True) return true;
                        if (p.ValueKind == System.Text.Json.JsonValueKind.False) return false;
                        if (p.ValueKind == System.Text.Json.JsonValueKind.String && bool.TryParse(p.GetString(), out var b)) return b;
                    }
                }
            }
            catch { }
            var m = System.Text.RegularExpressions.Regex.Match(json ?? string.Empty, "\\\"" + System.Text.RegularExpressions.Regex.Escape(name) + "\\\"\\s*:\\s*(true|false|\\\"true\\\"|\\\"false\\\")", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success && string.Equals(m.Groups[1].Value.Trim('"'), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A top-level string comes back already unescaped by the parser. Otherwise the regex value
        /// has \\ turned into \ and \/ into /, so Windows paths still work when the JSON does not
        /// parse.
        /// </summary>
        private static string ReadJsonString885(string json, string name)
        {
            try
            {
                using (var doc = System.Text.Json.JsonDocument.Parse(json ?? string.Empty))
                {
                    if (doc.RootElement.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        return p.GetString() ?? string.Empty;
                    }
                }
            }
            catch { }
            return ReadJsonString785(json, name).Replace("\\\\", "\\").Replace("\\/", "/");
        }

        /// <summary>
        /// Takes the same path as closing the window, since both end in RequestStop.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            RequestStop();
        }

        /// <summary>
        /// Forces a reload even when nothing has changed, but still does nothing once final
        /// validation has started.
        /// </summary>
        private void RefreshPreviewButton_Click(object sender, RoutedEventArgs e)
        {
            TryUpdateDeepNestCandidatePreview885(true);
        }

        /// <summary>
        /// Toggles between maximized and normal. The button text only follows changes made through
        /// this button.
        /// </summary>
        private void FullscreenButton_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                FullscreenButton.Content = PriveVia.Services.LocalizationService.T("Schermo intero");
            }
            else
            {
                WindowState = WindowState.Maximized;
                FullscreenButton.Content = PriveVia.Services.LocalizationService.T("Ripristina");
            }
        }

        /// <summary>
        /// Runs once: the button is disabled and the stop event is raised at once on the UI thread.
        /// Later calls, including further close attempts, do nothing.
        /// </summary>
        private void RequestStop()
        {
            if (_stopRequested)
            {
                return;
            }

            _stopRequested = true;
            StopButton.IsEnabled = false;
            StopButton.Content = PriveVia.Services.LocalizationService.T("Stop richiesto");
            StatusText.Text = PriveVia.Services.LocalizationService.T("Termino l'elaborazione corrente e poi esco dal nesting...");
            StopRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called every 250 ms, and it also drives both file polls. After a stop request it returns
        /// at the top, so the timer polls neither file from then on.
        /// </summary>
        private void UpdateCountdown()
        {
            if (_stopRequested)
            {
                RemainingText.Text = PriveVia.Services.LocalizationService.T("Stop richiesto");
                return;
            }

            // Clamped at zero, so a clock set backwards shows no negative time.
            var elapsed = Math.Max(0.0, (DateTime.Now - _phaseStartTime).TotalSeconds);

            if (_overtimeActive && _overtimeUnlimited)
            {
                // Elapsed time is floored; for example, 75.9 s shows as 00:01:15.
                var unlimitedElapsed = TimeSpan.FromSeconds(Math.Floor(elapsed));
                RemainingText.Text = string.Format(PriveVia.Services.LocalizationService.T("Overtime senza limite: {0:hh\\:mm\\:ss} trascorso"), unlimitedElapsed);
                TimeProgress.IsIndeterminate = true;
                TryUpdateDeepNestLiveQuality785();
                TryUpdateDeepNestCandidatePreview885(false);
                return;
            }

            // Progress is elapsed time over the phase length, clamped to 0–100. Example: a 60 s
            // phase after 15 s shows 25%, and 12.2 s remaining rounds up to 13 and shows as 00:13.
            // The total is at least 1 s, so a zero-length phase cannot divide by zero.
            var total = Math.Max(1.0, (_phaseEndTime - _phaseStartTime).TotalSeconds);
            var remainingSeconds = Math.Max(0.0, (_phaseEndTime - DateTime.Now).TotalSeconds);
            var remaining = TimeSpan.FromSeconds(Math.Ceiling(remainingSeconds));

            RemainingText.Text = _overtimeActive
                ? string.Format(PriveVia.Services.LocalizationService.T("Tempo overtime rimanente: {0:mm\\:ss}"), remaining)
                : string.Format(PriveVia.Services.LocalizationService.T("Tempo rimanente: {0:mm\\:ss}"), remaining);
            TimeProgress.IsIndeterminate = false;
            TimeProgress.Value = Math.Max(0.0, Math.Min(100.0, (elapsed / total) * 100.0));
            TryUpdateDeepNestLiveQuality785();
            TryUpdateDeepNestCandidatePreview885(false);

            // After the deadline the status line is rewritten on every tick with a message chosen
            // by state, replacing any text the live-status poll set just before.
            if (remainingSeconds <= 0.0)
            {
                // During final validation the validation message is kept instead of a timeout
                // message.
                if (_deepNestFinalValidation1045)
                {
                    StatusText.Text = PriveVia.Services.LocalizationService.T("Validazione finale della BEST selezionata...");
                    return;
                }

                StatusText.Text = _overtimeActive
                    ? PriveVia.Services.LocalizationService.T("Overtime scaduto: valido la migliore completa...")
                    : (_deepNestProgressActive1040
                        ? PriveVia.Services.LocalizationService.T("Tempo scaduto: valido la migliore completa...")
                        : PriveVia.Services.LocalizationService.T("Tempo scaduto: termino la fase corrente..."));
            }
        }
    }
}
