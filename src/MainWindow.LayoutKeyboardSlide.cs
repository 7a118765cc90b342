/*
 * Handles three jobs for the main window: checking an imported G70 scale and clearing collision
 * flags, switching among several interface layouts, and sliding the selected piece with the arrow
 * keys until it touches something. Layout switching first restores a common set of visuals, then
 * applies only what differs for the chosen layout, and remembers the layout name and whether each
 * side panel is open so the toggle buttons can reopen panels at that layout's width. An arrow key
 * leads to SlideSelectedPieceUntilCollision, which builds a list of nearby obstacles and distance
 * intervals, scans forward in small steps, and refines the contact point. While a slide is
 * running, _keyboardSlideInProgress blocks any new one.
 */
using PriveVia.Models;
using PriveVia.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Clears the collision flag on every piece and resets the debug overlay, so no stale
        /// collision marks remain after a scale change. With no document loaded it returns at once,
        /// so the overlay is not reset either.
        /// </summary>
        private void ClearScaleChangeCollisionState853()
        {
            if (_doc == null) return;
            foreach (var piece in _doc.Pieces)
            {
                if (piece == null) continue;
                piece.HasCollision = false;
            }
            ResetCollisionDebugOverlay();
        }

        /// <summary>
        /// Returns the perpendicular distance from p to the line through origin with direction (ux,
        /// uy), using the 2D cross product. This is a true distance only when (ux, uy) has unit
        /// length. Example: p=(3,4), origin=(0,0), u=(1,0) gives |3·0 − 4·1| = 4.
        /// </summary>
        private static double DistancePointToInfiniteLine1016D(Point p, Point origin, double ux, double uy)
        {
            var dx = p.X - origin.X;
            var dy = p.Y - origin.Y;
            return Math.Abs(dx * uy - dy * ux);
        }

        /// <summary>
        /// Swaps a G70 scale of 25.4 for 0.254 when the document's raw extent shows the values are
        /// hundredths of an inch. It acts only on a changed scale whose reason mentions G70 in any
        /// letter case and whose value is within 0.001 of 25.4. Every other input, or an empty raw
        /// extent, is returned as it came in.
        /// </summary>
        private

(double Scale, bool Changed, string Reason) NormalizeG70ScaleIfLikelyCentiInch853(IsoDocument doc, (double Scale, bool Changed, string Reason) scaleInfo)
        {
            if (doc == null) return scaleInfo;
            if (!scaleInfo.Changed || string.IsNullOrWhiteSpace(scaleInfo.Reason)) return scaleInfo;
            if (scaleInfo.Reason.IndexOf("G70", StringComparison.OrdinalIgnoreCase) < 0) return scaleInfo;
            if (Math.Abs(scaleInfo.Scale - 25.4) > 0.001) return scaleInfo;

            // Bounds are measured in raw units, before any scale is applied, so each candidate
            // factor can be tried on the same numbers.
            Rect raw = EstimateDocumentRawBounds853(doc);
            if (raw.IsEmpty) return scaleInfo;

            double rawW = Math.Abs(raw.Width);
            double rawH = Math.Abs(raw.Height);
            double assumedW25 = rawW * 25.4;
            double assumedH25 = rawH * 25.4;
            double assumedW254 = rawW * 2.54;
            double assumedH254 = rawH * 2.54;
            double assumedW0254 = rawW * 0.254;
            double assumedH0254 = rawH * 0.254;

            // For each factor only the larger side is needed for the size limits, and for 0.254
            // the smaller side as well. Example: raw 5000×3000 gives 127000 mm at 25.4, and
            // 1270×762 mm at 0.254.
            double max25 = Math.Max(assumedW25, assumedH25);
            double max254 = Math.Max(assumedW254, assumedH254);
            double max0254 = Math.Max(assumedW0254, assumedH0254);
            double min0254 = Math.Min(assumedW0254, assumedH0254);

            // G70 in centesimi di pollice: con 25.4 i pezzi risultano enormi (oltre 100000 mm),
            // mentre con 0.254 rientrano in dimensioni plausibili (500-30000 mm, lato minimo almeno 100 mm).
            // In quel caso la scala da applicare è 0.254.
            if (max25 > 100000.0 && max0254 >= 500.0 && max0254 <= 30000.0 && min0254 >= 100.0)
            {
                Log($"PATCH 853 SCALE: G70 rilevato come centesimi di pollice; scala usata=0,254; dimensioni previste≈{assumedW0254:0.#}x{assumedH0254:0.#} mm invece di {assumedW25:0.#}x{assumedH25:0.#} mm.");
                // With the example above, 127000 > 100000, 1270 lies inside 500–30000 and 762 ≥
                // 100, so 0.254 is returned and the reason is replaced.
                return (0.254, true, "G70 centesimi di pollice");
            }

            // Se con 25.4 il pezzo è enorme ma con 2.54 rientra, si segnala soltanto il preset 2,54
            // senza cambiare la scala.
            if (max25 > 100000.0 && max254 >= 500.0 && max254 <= 30000.0)
            {
                // Example: raw 5000×300 fails the first test, because the short side at 0.254 is
                // 76.2 mm. At 2.54 it gives 12700 mm, inside the range, so only this message is
                // logged and the caller's scale is returned unchanged.
                Log($"PATCH 853 SCALE: G70 enorme con scala 25,4; disponibile preset 2,54 per decimi di pollice. Dimensioni a 2,54≈{assumedW254:0.#}x{assumedH254:0.#} mm.");
            }

            return scaleInfo;
        }

        /// <summary>
        /// Finds the axis-aligned box around every contour point, each shifted by its piece's
        /// offset. Null pieces, pieces without a contour, and points that are null, NaN or infinite
        /// are skipped. If no point is left the result is Rect.Empty, which callers test before
        /// using it.
        /// </summary>
        private Rect EstimateDocumentRawBounds853(IsoDocument doc)
        {
            bool any = false;
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (var piece in doc.Pieces)
            {
                if (piece?.Contour == null) continue;
                foreach (var p in piece.Contour)
                {
                    if (p == null || double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y)) continue;
                    double x = p.X + piece.OffsetX;
                    double y = p.Y + piece.OffsetY;
                    minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
                    any = true;
                }
            }
            if (!any) return Rect.Empty;
            // Building the Rect from two corner points gives a non-negative width and height,
            // because every valid point has updated both the minimum and the maximum.
            return new Rect(new Point(minX, minY), new Point(maxX, maxY));
        }


        /// <summary>
        /// Turns a color string into a Brush. If the converter returns something that is not a
        /// Brush, Transparent is used instead.
        /// </summary>
        private static Brush InterfaceBrush(string color)
        {
            return (new BrushConverter().ConvertFromString(color) as Brush) ?? Brushes.Transparent;
        }

        /// <summary>
        /// Applies the layout named in settings. The name is normalized first, so any value that is
        /// not one of the five named layouts falls through to the original layout.
        /// </summary>
        private void ApplyInterfaceLayout()
        {
            _activeInterfaceLayout = Services.AppSettings.NormalizeInterfaceLayout(_settings.InterfaceLayout);
            // Each layout method sets only the properties where it differs from the baseline.
            // Without this reset, a dark background or a collapsed toolbar from the previous
            // layout would carry over.
            ResetInterfaceLayoutVisuals();

            switch (_activeInterfaceLayout)
            {
                case "ModernWorkshop":
                    ApplyModernWorkshopLayout();
                    break;
                case "CanvasFocus":
                    ApplyCanvasFocusLayout();
                    break;
                case "GuidedFlow":
                    ApplyGuidedFlowLayout();
                    break;
                case "ClassicWindowsMenu":
                    ApplyClassicWindowsMenuLayout();
                    break;
                case "ProfessionalCad":
                    ApplyProfessionalCadLayout();
                    break;
                default:
                    ApplyOriginalLayout();
                    break;
            }

            // The layout refresh, rulers and redraw are queued on the dispatcher instead of run
            // inline, so they see the new column widths and visibilities after WPF has processed
            // the changes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateLayout();
                DrawRulers();
                Redraw();
            }));
        }

        /// <summary>
        /// Sets the baseline every layout starts from: light colors, rounded side panels, the main
        /// toolbar shown, the classic menu, ribbon, status bar and profile panels hidden, and both
        /// side panels open at 240 and 290 px.
        /// </summary>
        private void ResetInterfaceLayoutVisuals()
        {
            Background = InterfaceBrush("#EEF2F5");
            InterfaceProfileBar.Background = InterfaceBrush("#F8FAFC");

            MainToolbar.Visibility = Visibility.Visible;
            ClassicWindowsMenuBar.Visibility = Visibility.Collapsed;
            ProfessionalCadRibbon.Visibility = Visibility.Collapsed;
            ProfessionalCadStatusBar.Visibility = Visibility.Collapsed;
            MainToolbar.Background = InterfaceBrush("#FFFFFF");
            MainToolbar.Padding = new Thickness(8);
            MainWorkGrid.Margin = new Thickness(8);

            InterfaceProfileBar.Visibility = Visibility.Collapsed;
            ModernProfilePanel.Visibility = Visibility.Collapsed;
            CanvasProfilePanel.Visibility = Visibility.Collapsed;
            GuidedProfilePanel.Visibility = Visibility.Collapsed;

            LeftPanel.Background = Brushes.White;
            LeftPanel.CornerRadius = new CornerRadius(12);
            LeftPanel.Padding = new Thickness(12);
            LeftPanel.Margin = new Thickness(0, 0, 8, 0);
            CanvasPanel.CornerRadius = new CornerRadius(12);
            RightPanel.Background = Brushes.White;
            RightPanel.CornerRadius = new CornerRadius(12);
            RightPanel.Padding = new Thickness(12);
            RightPanel.Margin = new Thickness(8, 0, 0, 0);

            _interfaceLeftPanelOpen = true;
            _interfaceRightPanelOpen = true;
            SetInterfaceLeftPanelVisible(true, 240);
            SetInterfaceRightPanelVisible(true, 290);
        }

        /// <summary>
        /// The original layout is exactly the baseline set by ResetInterfaceLayoutVisuals, so only
        /// the open flags that the toggle buttons read are set here.
        /// </summary>
        private void ApplyOriginalLayout()
        {
            _interfaceLeftPanelOpen = true;
            _interfaceRightPanelOpen = true;
        }

        private void ApplyModernWorkshopLayout()
        {
            Background = InterfaceBrush("#E8EEF3");
            MainToolbar.Background = InterfaceBrush("#F8FAFC");
            MainToolbar.Padding = new Thickness(6, 5, 6, 5);
            MainWorkGrid.Margin = new Thickness(0);

            InterfaceProfileBar.Visibility = Visibility.Visible;
            ModernProfilePanel.Visibility = Visibility.Visible;

            LeftPanel.CornerRadius = new CornerRadius(0);
            LeftPanel.Padding = new Thickness(10);
            LeftPanel.Margin = new Thickness(0);
            CanvasPanel.CornerRadius = new CornerRadius(0);
            RightPanel.CornerRadius = new CornerRadius(0);
            RightPanel.Padding = new Thickness(10);
            RightPanel.Margin = new Thickness(0);

            _interfaceLeftPanelOpen = true;
            _interfaceRightPanelOpen = true;
            SetInterfaceLeftPanelVisible(true, 210);
            SetInterfaceRightPanelVisible(true, 300);
        }

        /// <summary>
        /// Canvas focus starts with both side panels closed. The flags are set to false so the
        /// first toggle click opens a panel instead of closing it again.
        /// </summary>
        private void ApplyCanvasFocusLayout()
        {
            Background = InterfaceBrush("#20252B");
            MainToolbar.Background = InterfaceBrush("#F8FAFC");
            MainToolbar.Padding = new Thickness(5, 3, 5, 3);
            MainWorkGrid.Margin = new Thickness(0);

            InterfaceProfileBar.Visibility = Visibility.Visible;
            CanvasProfilePanel.Visibility = Visibility.Visible;
            CanvasPanel.CornerRadius = new CornerRadius(0);

            _interfaceLeftPanelOpen = false;
            _interfaceRightPanelOpen = false;
            SetInterfaceLeftPanelVisible(false, 220);
            SetInterfaceRightPanelVisible(false, 310);
        }

        /// <summary>
        /// The guided flow hides the main toolbar and the left panel and keeps a wider right panel.
        /// CollapseRightPanels is called before PieceExpander is expanded, which leaves the piece
        /// section as the only one open.
        /// </summary>
        private void ApplyGuidedFlowLayout()
        {
            Background = InterfaceBrush("#E7EEF2");
            MainToolbar.Visibility = Visibility.Collapsed;
            MainWorkGrid.Margin = new Thickness(0);

            InterfaceProfileBar.Visibility = Visibility.Visible;
            GuidedProfilePanel.Visibility = Visibility.Visible;
            InterfaceProfileBar.Background = InterfaceBrush("#FFFFFF");

            CanvasPanel.CornerRadius = new CornerRadius(0);
            RightPanel.CornerRadius = new CornerRadius(0);
            RightPanel.Padding = new Thickness(14);
            RightPanel.Margin = new Thickness(0);

            _interfaceLeftPanelOpen = false;
            _interfaceRightPanelOpen = true;
            SetInterfaceLeftPanelVisible(false, 220);
            SetInterfaceRightPanelVisible(true, 340);
            CollapseRightPanels();
            PieceExpander.IsExpanded = true;
        }

        private void ApplyClassicWindowsMenuLayout()
        {
            Background = InterfaceBrush("#D4D0C8");
            MainToolbar.Visibility = Visibility.Collapsed;
            ClassicWindowsMenuBar.Visibility = Visibility.Visible;
            MainWorkGrid.Margin = new Thickness(4);

            LeftPanel.CornerRadius = new CornerRadius(0);
            LeftPanel.Padding = new Thickness(8);
            LeftPanel.Margin = new Thickness(0, 0, 4, 0);
            CanvasPanel.CornerRadius = new CornerRadius(0);
            RightPanel.CornerRadius = new CornerRadius(0);
            RightPanel.Padding = new Thickness(8);
            RightPanel.Margin = new Thickness(4, 0, 0, 0);

            _interfaceLeftPanelOpen = true;
            _interfaceRightPanelOpen = true;
            SetInterfaceLeftPanelVisible(true, 230);
            SetInterfaceRightPanelVisible(true, 300);
        }

        /// <summary>
        /// Besides its own colors, the CAD layout fills the status bar text, showing the current
        /// import scale to three decimals and an empty selection.
        /// </summary>
        private void ApplyProfessionalCadLayout()
        {
            Background = InterfaceBrush("#101A24");
            MainToolbar.Visibility = Visibility.Collapsed;
            ProfessionalCadRibbon.Visibility = Visibility.Visible;
            ProfessionalCadStatusBar.Visibility = Visibility.Visible;
            MainWorkGrid.Margin = new Thickness(0);

            LeftPanel.Background = InterfaceBrush("#F7F9FB");
            LeftPanel.CornerRadius = new CornerRadius(0);
            LeftPanel.Padding = new Thickness(9);
            LeftPanel.Margin = new Thickness(0);
            CanvasPanel.CornerRadius = new CornerRadius(0);
            RightPanel.Background = InterfaceBrush("#F7F9FB");
            RightPanel.CornerRadius = new CornerRadius(0);
            RightPanel.Padding = new Thickness(9);
            RightPanel.Margin = new Thickness(0);

            _interfaceLeftPanelOpen = true;
            _interfaceRightPanelOpen = true;
            SetInterfaceLeftPanelVisible(true, 220);
            SetInterfaceRightPanelVisible(true, 315);
            CadScaleStatus.Text = $"{LocalizationService.T("Scala")}: {_importScale:0.###}";
            CadSelectionStatus.Text = LocalizationService.T("Selezione") + ": " + LocalizationService.T("Nessuna");
        }

        /// <summary>
        /// Collapses or shows the left panel and its splitter together. When hidden, the column's
        /// MinWidth and both column widths are set to 0; otherwise the 160 px minimum would keep an
        /// empty gap. Opening sets the given width and a 6 px splitter.
        /// </summary>
        private void SetInterfaceLeftPanelVisible(bool visible, double width)
        {
            LeftPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            LeftPanelSplitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            LeftPanelColumn.MinWidth = visible ? 160 : 0;
            LeftPanelColumn.Width = visible ? new GridLength(width) : new GridLength(0);
            LeftSplitterColumn.Width = visible ? new GridLength(6) : new GridLength(0);
        }

        /// <summary>
        /// Same pattern as the left panel, but with a 230 px minimum width when the panel is
        /// visible.
        /// </summary>
        private void SetInterfaceRightPanelVisible(bool visible, double width)
        {
            RightPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            RightPanelSplitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            RightPanelColumn.MinWidth = visible ? 230 : 0;
            RightPanelColumn.Width = visible ? new GridLength(width) : new GridLength(0);
            RightSplitterColumn.Width = visible ? new GridLength(6) : new GridLength(0);
        }

        /// <summary>
        /// Flips the left panel. Reopening uses a fixed width, 210 in ModernWorkshop and 220
        /// elsewhere, not any width the user set by dragging the splitter.
        /// </summary>
        private void ToggleInterfacePiecesPanel_Click(object sender, RoutedEventArgs e)
        {
            _interfaceLeftPanelOpen = !_interfaceLeftPanelOpen;
            SetInterfaceLeftPanelVisible(_interfaceLeftPanelOpen, _activeInterfaceLayout == "ModernWorkshop" ? 210 : 220);
        }

        /// <summary>
        /// Flips the right panel and reopens it at 340 px in GuidedFlow and 310 px in every other
        /// layout.
        /// </summary>
        private void ToggleInterfacePropertiesPanel_Click(object sender, RoutedEventArgs e)
        {
            _interfaceRightPanelOpen = !_interfaceRightPanelOpen;
            double width = _activeInterfaceLayout == "GuidedFlow" ? 340 : 310;
            SetInterfaceRightPanelVisible(_interfaceRightPanelOpen, width);
        }

        /// <summary>
        /// Toggles the toolbar in any layout, so it can also bring back a toolbar that the current
        /// layout had collapsed.
        /// </summary>
        private void ToggleInterfaceToolbar_Click(object sender, RoutedEventArgs e)
        {
            MainToolbar.Visibility = MainToolbar.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Forces the properties panel open, but only in the two layouts where it may be closed by
        /// default or by the user. In other layouts nothing changes, even if the panel was toggled
        /// closed.
        /// </summary>
        private void EnsureInterfacePropertiesPanelVisible()
        {
            if (_activeInterfaceLayout != "CanvasFocus" &&
                _activeInterfaceLayout != "GuidedFlow")
                return;

            _interfaceRightPanelOpen = true;
            SetInterfaceRightPanelVisible(true, _activeInterfaceLayout == "GuidedFlow" ? 340 : 310);
        }


        /// <summary>
        /// User-configured shortcuts take priority: if one runs, the key is not used for sliding.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (TryExecuteConfiguredShortcut(e))
                return;

            bool slideRequested =
                e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down;

            if (slideRequested)
            {
                // Auto-repeated arrow presses, and presses during a running slide, are marked
                // handled and dropped, so one press gives one slide. This check comes before the
                // selection check, so repeats are swallowed even when nothing is selected.
                if (e.IsRepeat || _keyboardSlideInProgress)
                {
                    e.Handled = true;
                    return;
                }
            }

            // With no selection or a locked piece, arrow keys stay unhandled and reach other
            // controls.
            if (_selectedPiece == null || _selectedPiece.Locked)
                return;

            // I pezzi possono già essere in collisione da import, auto-nesting o manovra precedente.
            // In quel caso un micro-spostamento manuale deve restare possibile: lo slide
            // "contatto" resta disponibile quando il pezzo è pulito; dalla posa problematica la
            // tastiera applica un passo controllato per uscire e riallineare la diagnostica.
            if (e.Key == Key.Left) { SlideSelectedPieceUntilCollision(-1, 0); e.Handled = true; }
            else if (e.Key == Key.Right) { SlideSelectedPieceUntilCollision(1, 0); e.Handled = true; }
            else if (e.Key == Key.Up) { SlideSelectedPieceUntilCollision(0, 1); e.Handled = true; }
            else if (e.Key == Key.Down) { SlideSelectedPieceUntilCollision(0, -1); e.Handled = true; }
        }

        /// <summary>
        /// Moves the selected piece, together with its butterfly pair, along one axis until just
        /// before contact or until the configured maximum distance. It runs through these phases: a
        /// recovery nudge if the piece is already in a bad pose, a coarse scan, a refinement of the
        /// contact point, a backoff, a final guard, and the final validation gate. Because the flag
        /// is cleared in finally, every exit path, including exceptions and early returns, ends the
        /// slide.
        /// </summary>
        private void SlideSelectedPieceUntilCollision(double dirX, double dirY)
        {
            if (_selectedPiece == null || _doc == null || _keyboardSlideInProgress)
                return;

            _keyboardSlideInProgress = true;
            try
            {
                // PATCH 850: se il gruppo in movimento è già in collisione o la posizione
                // attuale non è valida, consenti un micro-spostamento di recupero.
                // Altrimenti il pezzo resta bloccato in collisione e non si può più riportarlo a zero.
                if (MovingButterflyGroupHasCollisionFlag850(_selectedPiece) || !CanManualMoveCurrentPosition(_selectedPiece))
                {
                    NudgePreexistingProblemFromKeyboard891(_selectedPiece, dirX, dirY);
                    return;
                }

                // The undo state is saved before any offset changes, so a single undo reverts the
                // whole slide.
                SaveUndoState(keepAutoNestBase: true);

                double originalOffsetX = _selectedPiece.OffsetX;
                double originalOffsetY = _selectedPiece.OffsetY;
                bool collided = false;

                double finalOffsetX = originalOffsetX;
                double finalOffsetY = originalOffsetY;
                double traveled = 0;

                // Example: a 20 cm throw gives 200 mm. The scan step is the move step capped at
                // 0.5 mm and never below the fine step. A 1 mm move with a 0.05 fine step scans at
                // 0.5; 0.2 scans at 0.2; 0.02 is raised to 0.05.
                double maxDistanceMm = Math.Max(1.0, _settings.KeyboardThrowMaxDistanceCm * 10.0);
                double baseStep = Math.Max(0.01, _settings.KeyboardMoveStepMm);
                double refineStep = Math.Max(0.001, _settings?.CollisionFineSlideStepMm ?? 0.05);
                double scanStepMm = Math.Min(baseStep, 0.5);
                scanStepMm = Math.Max(refineStep, scanStepMm);

                // Obstacles and interval zones are computed once, from the start position, so each
                // scan step checks only these candidate pieces instead of the whole document.
                var candidateContext = BuildKeyboardSlideContext(_selectedPiece, dirX, dirY, maxDistanceMm, scanStepMm);

                // finalOffset always holds the last position that passed the check.
                // attemptedOffset holds the first one that failed. Together they bracket the
                // contact for the refinement step.
                bool movedToCollision = false;
                double attemptedOffsetX = originalOffsetX;
                double attemptedOffsetY = originalOffsetY;
                double scanned = 0;

                using (UseManualMoveCandidateScope852(candidateContext.Candidates.Select(c => c.Piece)))
                {
                    using (SuppressCollisionProbeDiagnostics850())
                    {
                        while (scanned < maxDistanceMm - 0.0001)
                        {
                            // GetNextKeyboardSlideStep picks each step size from the context. A
                            // result of 0.0001 mm or less ends the scan, as does reaching the
                            // maximum distance.
                            double nextStep = GetNextKeyboardSlideStep(
                                candidateContext,
                                scanned,
                                maxDistanceMm,
                                scanStepMm);

                            if (nextStep <= 0.0001)
                                break;

                            MovePieceWithButterflyPair(
                                _selectedPiece,
                                dirX * nextStep,
                                dirY * nextStep);

                            scanned += nextStep;

                            // The first failing position ends the scan. traveled keeps the scanned
                            // distance of the last free step, and the later refinement and backoff
                            // do not update it.
                            if (!CanKeyboardSlideCurrentPosition(_selectedPiece, candidateContext.Candidates))
                            {
                                attemptedOffsetX = _selectedPiece.OffsetX;
                                attemptedOffsetY = _selectedPiece.OffsetY;
                                movedToCollision = true;
                                break;
                            }

                            finalOffsetX = _selectedPiece.OffsetX;
                            finalOffsetY = _selectedPiece.OffsetY;
                            traveled = scanned;
                        }
                    }

                    if (movedToCollision)
                    {
                        using (SuppressCollisionProbeDiagnostics850())
                        {
                            // The contact is narrowed between the last free and the first blocked
                            // offsets, and the out parameters overwrite finalOffset with the
                            // refined free position.
                            ResolveKeyboardSlideContactBinary(
                                _selectedPiece,
                                finalOffsetX,
                                finalOffsetY,
                                attemptedOffsetX,
                                attemptedOffsetY,
                                candidateContext.Candidates,
                                out finalOffsetX,
                                out finalOffsetY);
                        }

                        using (SuppressCollisionProbeDiagnostics850())
                        {
                            ApplyStrictThrowKeyboardBackoff850(_selectedPiece, originalOffsetX, originalOffsetY, dirX, dirY, ref finalOffsetX, ref finalOffsetY);
                        }

                        // The backoff direction is the unit vector from the final position toward
                        // the blocked one. If the two coincide, the direction is undefined and the
                        // guard loop is skipped.
                        double fx = attemptedOffsetX - finalOffsetX;
                        double fy = attemptedOffsetY - finalOffsetY;
                        double flen = Math.Sqrt(fx * fx + fy * fy);
                        if (flen > 0.0001)
                        {
                            fx /= flen;
                            fy /= flen;

                            RestoreButterflyMove(_selectedPiece, finalOffsetX, finalOffsetY);

                            // Guardia finale: arretra a passi di 0,01 mm finché il controllo
                            // dello spostamento manuale non segnala più collisione.
                            for (int safety = 0; safety < 200 && !CanManualMoveCurrentPosition(_selectedPiece); safety++)
                            {
                                finalOffsetX -= fx * 0.01;
                                finalOffsetY -= fy * 0.01;
                                RestoreButterflyMove(_selectedPiece, finalOffsetX, finalOffsetY);
                            }
                        }
                    }

                    RestoreButterflyMove(_selectedPiece, finalOffsetX, finalOffsetY);

                    // If even the refined position still fails the manual-move check, the whole
                    // slide is cancelled: the piece returns to its start, traveled becomes 0, and
                    // the result is logged as a contact.
                    if (!CanManualMoveCurrentPosition(_selectedPiece))
                    {
                        RestoreButterflyMove(_selectedPiece, originalOffsetX, originalOffsetY);
                        finalOffsetX = originalOffsetX;
                        finalOffsetY = originalOffsetY;
                        traveled = 0;
                        movedToCollision = true;
                    }

                    // Last check after collisions are refreshed. If it rejects the move, the
                    // method returns before the collision update and the placement-changed
                    // notification.
                    if (!ValidateManualFinalAfterCollisionRefresh845(_selectedPiece, originalOffsetX, originalOffsetY, movedToCollision ? "slide-contact" : "slide"))
                    {
                        Log("Pezzo " + _selectedPiece.Name + " non spostato: collisione hard rilevata dal gate finale.");
                        return;
                    }

                    UpdateCollisionsAfterManualMove(_selectedPiece);
                    OnPiecePlacementChanged();
                    LogManualContactGap(_selectedPiece, movedToCollision ? "slide-contact" : "slide", dirX, dirY, traveled, collided);

                    if (movedToCollision)
                        Log($"Pezzo {_selectedPiece.Name} spostato fino al contatto. Distanza={traveled:0.###} mm");
                    else
                        Log($"Pezzo {_selectedPiece.Name} spostato. Distanza={traveled:0.###} mm");

                }
            }
            finally
            {
                // Focus goes back to the canvas so the next arrow press reaches this window's
                // handler instead of a panel control.
                _keyboardSlideInProgress = false;
                Keyboard.Focus(CutCanvas);
            }
        }
        /// <summary>
        /// Moves a piece that is already in collision or in an invalid pose by one small step,
        /// without any collision test, so the user can work it free. Example: a move step of 5 mm
        /// gives 1 mm, 0.3 gives 0.3, and 0.001 is raised to 0.01.
        /// </summary>
        private void NudgePreexistingProblemFromKeyboard891(IsoPiece piece, double dirX, double dirY)
{
    if (piece == null || _doc == null)
        return;

    double step = Math.Max(0.01, _settings?.KeyboardMoveStepMm ?? 1.0);

    // Passo intenzionalmente piccolo (al massimo 1 mm): serve a sbloccare la situazione iniziale.
    double recoveryStep = Math.Min(1.0, step);

    // The nudge gets its own undo entry, then collisions are recomputed and the canvas is redrawn
    // directly.
    SaveUndoState(keepAutoNestBase: true);
    MovePieceWithButterflyPair(piece, dirX * recoveryStep, dirY * recoveryStep);

    UpdateCollisionsAfterManualMove(piece);
    OnPiecePlacementChanged();
    Redraw();

    LogManualContactGap(piece, "keyboard-recovery-nudge", dirX, dirY, recoveryStep, true);
    Log($"PATCH 891 TASTIERA: micro-spostamento consentito da posa problematica; piece={piece.Name}; passo={recoveryStep:0.###} mm; direzione=({dirX:0.###},{dirY:0.###}).");
}

        /// <summary>
        /// Prepares everything the scan loop needs: the obstacles that the moving group could
        /// reach, and the distance intervals along the direction where contact is possible. The
        /// moving group is the butterfly group, with nulls and duplicates removed. If there is no
        /// document or selection, an empty context is returned.
        /// </summary>
        private KeyboardSlideContext BuildKeyboardSlideContext(
            IsoPiece selected,
            double dirX,
            double dirY,
            double maxDistanceMm,
            double scanStepMm)
        {
            var context = new KeyboardSlideContext();
            if (_doc == null || selected == null)
                return context;

            var movingGroup = GetButterflyMoveGroup(selected)
                .Where(p => p != null)
                .Distinct()
                .ToList();
            var movingGroupSet = new HashSet<IsoPiece>(movingGroup);

            double manual = GetManualPlacementBufferMm();
            double tol = GetCollisionTolerance(0.05, 0.8);
            double segTol = GetCollisionSegmentTolerance(0.28);
            // Obstacles are inflated by the placement buffer, both collision tolerances and 0.5
            // mm, with a minimum of 1 mm. Example: 2 + 0.1 + 0.28 + 0.5 gives 2.88 mm.
            double candidateRange = Math.Max(1.0, manual + tol + segTol + 0.5);

            Rect broadPhase = Rect.Empty;
            foreach (var mover in movingGroup)
            {
                Rect moverBounds = ComputePieceBoundsWorld(mover);
                if (moverBounds.IsEmpty) continue;

                // Rect is a value type, so Offset and Union change only these local copies. The
                // result is the box swept by each mover over the full throw distance.
                Rect extendedBounds = moverBounds;
                extendedBounds.Offset(dirX * maxDistanceMm, dirY * maxDistanceMm);

                Rect unionBounds = moverBounds;
                unionBounds.Union(extendedBounds);

                if (broadPhase.IsEmpty)
                    broadPhase = unionBounds;
                else
                    broadPhase.Union(unionBounds);
            }

            if (!broadPhase.IsEmpty)
                broadPhase.Inflate(candidateRange, candidateRange);

            foreach (var other in _doc.Pieces)
            {
                if (other == null || movingGroupSet.Contains(other)) continue;
                // Members of the moving group, and pieces sharing a butterfly pair with any mover,
                // move together with the selection, so they are never obstacles.
                if (movingGroup.Any(m => AreSameButterflyPair(m, other))) continue;

                Rect otherBounds = ComputePieceBoundsWorld(other);
                if (otherBounds.IsEmpty) continue;
                // When no mover has bounds, the broad phase stays empty and every piece with
                // bounds becomes a candidate.
                if (!broadPhase.IsEmpty && !broadPhase.IntersectsWith(otherBounds)) continue;

                context.Candidates.Add(new KeyboardSlideCandidate
                {
                    Piece = other,
                    Bounds = otherBounds
                });
            }

            foreach (var mover in movingGroup)
            {
                Rect moverBounds = ComputePieceBoundsWorld(mover);
                if (moverBounds.IsEmpty) continue;

                foreach (var candidate in context.Candidates)
                {
                    Rect expandedCandidate = candidate.Bounds;
                    expandedCandidate.Inflate(candidateRange, candidateRange);

                    // Each mover and candidate pair whose inflated boxes overlap across the path
                    // adds one distance range. The ranges are measured from each mover's start
                    // position.
                    if (!TryGetKeyboardSlideInteractionInterval(
                            moverBounds,
                            expandedCandidate,
                            dirX,
                            dirY,
                            maxDistanceMm,
                            out double intervalStart,
                            out double intervalEnd))
                    {
                        continue;
                    }

                    context.Intervals.Add(new KeyboardSlideInterval
                    {
                        StartMm = intervalStart,
                        EndMm = intervalEnd
                    });
                }
            }

            // The edge of the placement area is added as one more interval, then overlapping
            // intervals are merged.
            AddKeyboardBoundaryInterval(context.Intervals, movingGroup, dirX, dirY, maxDistanceMm, scanStepMm, manual);
            MergeKeyboardSlideIntervals(context.Intervals, maxDistanceMm);
            return context;
        }

        /// <summary>
        /// Works out, for two boxes, the range of travel distances along the axis over which the
        /// moving box overlaps the obstacle. Any direction with |dirX| &gt; 0.5 is treated as
        /// horizontal; everything else as vertical. Boxes that only touch across the path still
        /// count as overlapping.
        /// </summary>
        private bool TryGetKeyboardSlideInteractionInterval(
            Rect moving,
            Rect obstacle,
            double dirX,
            double dirY,
            double maxDistanceMm,
            out double startMm,
            out double endMm)
        {
            startMm = 0;
            endMm = 0;

            if (moving.IsEmpty || obstacle.IsEmpty)
                return false;

            if (Math.Abs(dirX) > 0.5)
            {
                if (moving.Bottom < obstacle.Top || moving.Top > obstacle.Bottom)
                    return false;

                if (dirX > 0)
                {
                    // Start is the gap to the obstacle's near side, and end is the distance until
                    // the mover's trailing edge passes the far side. Example: mover 0–10, obstacle
                    // 25–40, moving right: start 15, end 40.
                    startMm = obstacle.Left - moving.Right;
                    endMm = obstacle.Right - moving.Left;
                }
                else
                {
                    startMm = moving.Left - obstacle.Right;
                    endMm = moving.Right - obstacle.Left;
                }
            }
            else
            {
                if (moving.Right < obstacle.Left || moving.Left > obstacle.Right)
                    return false;

                if (dirY > 0)
                {
                    startMm = obstacle.Top - moving.Bottom;
                    endMm = obstacle.Bottom - moving.Top;
                }
                else
                {
                    startMm = moving.Top - obstacle.Bottom;
                    endMm = moving.Bottom - obstacle.Top;
                }
            }

            // An obstacle entirely behind (end < 0) or beyond the throw (start > max) is ignored.
            // A negative start means the boxes already overlap and is clamped to 0.
            if (endMm < 0 || startMm > maxDistanceMm)
                return false;

            startMm = Math.Max(0, startMm);
            endMm = Math.Min(maxDistanceMm, endMm);
            return endMm >= startMm;
        }

        /// <summary>
        /// Adds a zone near the placement area's edge, keeping the manual buffer, so the scan
        /// treats approaching the border like approaching an obstacle. The limit is the smallest
        /// edge distance over the moving group.
        /// </summary>
        private void AddKeyboardBoundaryInterval(
            List<KeyboardSlideInterval> intervals,
            List<IsoPiece> movingGroup,
            double dirX,
            double dirY,
            double maxDistanceMm,
            double scanStepMm,
            double manualBufferMm)
        {
            var area = GetPlacementAreaRect();
            if (area.IsEmpty || movingGroup.Count == 0)
                return;

            double maxValidDistance = maxDistanceMm;
            foreach (var piece in movingGroup)
            {
                Rect pieceBounds = ComputePieceBoundsWorld(piece);
                if (pieceBounds.IsEmpty) continue;

                double distance;
                if (dirX > 0.5)
                    distance = (area.Right - manualBufferMm) - pieceBounds.Right;
                else if (dirX < -0.5)
                    distance = pieceBounds.Left - (area.Left + manualBufferMm);
                else if (dirY > 0.5)
                    distance = (area.Bottom - manualBufferMm) - pieceBounds.Bottom;
                else
                    distance = pieceBounds.Top - (area.Top + manualBufferMm);

                maxValidDistance = Math.Min(maxValidDistance, distance);
            }

            // If every piece can travel the full throw before reaching the border, no interval is
            // added.
            if (maxValidDistance >= maxDistanceMm)
                return;

            // The zone starts one scan step before the limit, at least 0.5 mm before it, and runs
            // to the maximum distance. Example: right edge 1000, buffer 2, piece right side 900,
            // maximum 200: limit 98, interval 97.5–200. A piece already inside the buffer gives a
            // negative limit, so the zone starts at 0.
            double start = Math.Max(0, maxValidDistance - Math.Max(scanStepMm, 0.5));
            intervals.Add(new KeyboardSlideInterval
            {
                StartMm = start,
                EndMm = maxDistanceMm
            });
        }
    }
}
