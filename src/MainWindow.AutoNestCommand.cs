/*
 * Turns nesting outcomes and user clicks into status records and UI changes on the main window. A
 * pending-status writer sorts an external nesting result's message into a workflow state and
 * records it with no document applied. Two banner methods show or hide an advisory with collision
 * and out-of-bounds counts, and either can be called from any thread. The auto-nest command
 * confirms an options dialog, reloads settings and awaits RunAutoNest. If that run throws, the
 * command resets the shared nesting flags, then finalizes, redraws and zooms, so the window is
 * left usable.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Threading;
using PriveVia.Models;
using PriveVia.Services;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using UserControl = System.Windows.Controls.UserControl;

namespace PriveVia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Records a status only when the strategy is the external-only pending one or the message
        /// hints at waiting, stale or fresh results; any failure is logged and never thrown to the
        /// caller.
        /// </summary>
        private void TryWriteDeepNestExternalPendingWorkflowStatus681(
            PriveVia.Services.ExperimentalNestingResult result)
        {
            try
            {
                if (result == null)
                {
                    return;
                }

                string message = result.Message ?? string.Empty;
                bool isDeepNest = IsDeepNestExternalOnlyPendingStrategy681(result.StrategyName);
                // Matching is a case-insensitive substring search, so a message such as "Result is
                // STALE" counts as waiting even with a different strategy name.
                bool isWaiting =
                    message.IndexOf("DEEPNEST EXTERNAL-ONLY PENDING", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("solo-svg-stale-after-latest-job", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("stale", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("fresco", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("fresh", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isDeepNest && !isWaiting)
                {
                    return;
                }

                string state;
                // Stale takes priority: a message containing both "stale" and "fresh" yields
                // "stale-result-blocked", and only messages with neither fall through to the
                // generic waiting state.
                if (message.IndexOf("solo-svg-stale-after-latest-job", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("stale", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    state = "stale-result-blocked";
                }
                else if (message.IndexOf("fresh", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         message.IndexOf("fresco", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    state = "waiting-fresh-external-result";
                }
                else
                {
                    state = "waiting-external-result";
                }

                // A default-constructed validation result is passed because no document has been
                // applied yet, matching the "pending-no-document-apply" and "not-run" labels sent
                // alongside it.
                var pendingValidation = new DeepNestPostDocumentValidationResult681();
                // Falls back to 2 mm when settings or the value are null, and clamps negatives to
                // zero, e.g. a configured -1.5 becomes 0.
                double sheetMarginMm = Math.Max(0d, _settings?.DeepNestBorderToleranceMm ?? 2d);

                WriteDeepNestExternalWorkflowStatus680(
                    result,
                    pendingValidation,
                    state,
                    "pending-no-document-apply",
                    sheetMarginMm,
                    "not-run",
                    "-");

                LogNestingDiagnostic("PATCH 681 DEEPNEST STATUS: state=" + state + ", updated=si.");
            }
            catch (Exception ex)
            {
                LogNestingDiagnostic("PATCH 681 DEEPNEST STATUS: pending update failed, motivo=" + ex.Message);
            }
        }

        /// <summary>
        /// When called off the UI thread it re-invokes itself synchronously through the Dispatcher
        /// and returns, so the controls are only touched on their owning thread.
        /// </summary>
        private void ShowNestingAdvisoryBanner1050(int collisionCount, int outsideCount)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => ShowNestingAdvisoryBanner1050(collisionCount, outsideCount)));
                return;
            }

            // Negative counts are shown as 0 rather than as a negative number in the banner text.
            int safeCollisions = Math.Max(0, collisionCount);
            int safeOutside = Math.Max(0, outsideCount);

            NestingAdvisoryText1050.Text = string.Format(
                CultureInfo.CurrentCulture,
                "⚠ Piazzato applicato con segnalazioni: {0} collisioni, {1} fuori materasso. Controllare le zone rosse prima di esportare.",
                safeCollisions,
                safeOutside);

            NestingAdvisoryBanner1050.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Collapsed rather than Hidden, so the banner takes no layout space; uses the same
        /// dispatcher re-entry as the show method.
        /// </summary>
        private void ClearNestingAdvisoryBanner1050()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(ClearNestingAdvisoryBanner1050));
                return;
            }

            NestingAdvisoryText1050.Text = string.Empty;
            NestingAdvisoryBanner1050.Visibility = Visibility.Collapsed;
        }

        private void DismissNestingAdvisoryBanner1050_Click(object sender, RoutedEventArgs e)
        {
            ClearNestingAdvisoryBanner1050();
            // Gives keyboard focus back to the canvas once the banner is dismissed.
            CutCanvas.Focus();
        }

        /// <summary>
        /// An async void handler has no caller to receive exceptions, so a failing RunAutoNest is
        /// caught here and turned into an emergency cleanup instead of surfacing on the dispatcher.
        /// </summary>
        private async void AutoNest_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null)
            {
                return;
            }

            // A true return means the butterfly check vetoed automatic nesting for this document.
            if (TryBlockAutomaticNestingForButterfly900("AutoNest_Click"))
            {
                return;
            }

            NestingOptionsWindow dlg = new NestingOptionsWindow
            {
                Owner = this
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            // Settings are reloaded from storage after the dialog is confirmed and before the run
            // starts.
            _settings = AppSettings.Load();

            try
            {
                await RunAutoNest(dlg.Options);
            }
            catch (Exception ex)
            {
                Log("Nesting unhandled warning: " + ex);

                // Clears the running, stop-request and UI-refresh flags first, so the failed run
                // leaves nothing marked as in progress or queued.
                _isAutoNesting = false;
                _autoNestStopRequested = false;

                _autoNestUiCallbacksEnabled = false;
                _autoNestUiRefreshQueued = false;
                _autoNestProgressRefreshQueued = false;

                // Each recovery step has its own try, so a failing finalize does not skip the
                // redraw and shelf update.
                try
                {
                    FinalizeAutoNest();
                }
                catch (Exception finalizeEx)
                {
                    Log("Nesting emergency finalize warning: " + finalizeEx.Message);
                }

                try
                {
                    RedrawParkingShelf();
                    // The parking shelf stays visible only while parked pieces remain.
                    ParkingShelfPanel.Visibility = _parkingShelfPieces.Count > 0
                        ? Visibility.Visible
                        : Visibility.Collapsed;

                    ZoomToCurrentPlacementResult();
                }
                catch (Exception redrawEx)
                {
                    Log("Nesting emergency redraw warning: " + redrawEx.Message);

                    // As a last resort a plain Redraw is attempted; its own failure is swallowed
                    // because no further recovery is available.
                    try
                    {
                        Redraw();
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
