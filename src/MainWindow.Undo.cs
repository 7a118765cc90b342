/*
 * Keeps whole-document undo and redo history as deep-copied snapshots on two stacks, each capped
 * at MaxUndoStates. Editing code calls SaveUndoState before changing _doc; that pushes a copy onto
 * the undo stack and empties the redo stack. Undo and redo move the current document onto the
 * opposite stack and replace _doc with the popped snapshot. RefreshDocumentView then rebuilds the
 * list, selection and collision display. The parking shelf is not part of any snapshot, so the
 * click handlers refuse to undo or redo while it holds pieces, and opening a new document empties
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow
    {
        /// <summary>
        /// The null checks let this run while the buttons are not set; otherwise each button is
        /// enabled only when its stack has at least one snapshot.
        /// </summary>
        private void UpdateUndoRedoUi()
        {
            if (UndoButton != null)
                UndoButton.IsEnabled = _undoStack.Count > 0;

            if (RedoButton != null)
                RedoButton.IsEnabled = _redoStack.Count > 0;
        }

        /// <summary>
        /// Call this before mutating _doc, so the pushed copy is the state to return to. With no
        /// document loaded, nothing is recorded.
        /// </summary>
        private void SaveUndoState(bool keepAutoNestBase = false)
        {
            if (_doc == null)
                return;

            // The document is deep-copied so later edits to _doc cannot alter the saved state.
            _undoStack.Push(CloneDocument(_doc));
            TrimUndoStack(_undoStack, MaxUndoStates);
            // A new edit starts a new branch of history, so the old redo states would no longer
            // follow from the current document.
            _redoStack.Clear();
            UpdateUndoRedoUi();
            // Il documento sta per cambiare: il prossimo nesting riparte da qui, non dalla base precedente.
            // Spostare un pezzo libero non cambia la base: il nesting lo ripiazza comunque.
            if (!keepAutoNestBase)
                _autoNestBaseSnapshot = null;
        }

        /// <summary>
        /// Empties both stacks and disables both buttons.
        /// </summary>
        private void ClearUndoRedoHistory()
        {
            _undoStack.Clear();
            _redoStack.Clear();
            UpdateUndoRedoUi();
        }

        /// <summary>
        /// Clears GUI state that belongs to the previous document: shelf pieces, collision overlays
        /// and collision flags. The reason text is passed on to the collision reset and the log.
        /// </summary>
        private void ResetTransientStateForNewDocument1029(string reason)
        {
            // Counted before clearing, because the log line below reports how many pieces were
            // dropped.
            int parkedBefore = _parkingShelfPieces.Count;

            // Il pannello appoggio è uno stato GUI globale, non è salvato nel documento ISO.
            // Alla nuova apertura deve sparire e non deve restare nel documento precedente.
            _parkingShelfPieces.Clear();
            // A failure while hiding or redrawing the shelf is swallowed, so the collision cleanup
            // below still runs.
            try
            {
                if (ParkingShelfPanel != null)
                    ParkingShelfPanel.Visibility = Visibility.Collapsed;
                RedrawParkingShelf();
            }
            catch
            {
                // Le collisioni vengono comunque ripulite sotto.
            }

            // With clearPieceFlags true, every piece of the current _doc also loses its
            // HasCollision flag.
            ClearCollisionVisualState1029(reason, clearPieceFlags: true);

            if (parkedBefore > 0)
                Log($"PATCH 1029 OPEN RESET: appoggio precedente svuotato, pezzi rimossi={parkedBefore}, reason={reason}.");
        }

        /// <summary>
        /// First tries the full collision reset; if that throws, it falls back to clearing only the
        /// debug overlay, and it ignores errors from that too. The piece flags are cleared
        /// afterwards either way.
        /// </summary>
        private void ClearCollisionVisualState1029(string reason, bool clearPieceFlags)
        {
            // Colori = memoria collisioni. Pulisce overlay/debug e i flag HasCollision del vecchio documento.
            try
            {
                ResetCollisionStateForRefresh("PATCH1029-" + reason, true);
            }
            catch
            {
                try { ResetCollisionDebugOverlay(); } catch { }
            }

            // Null entries in Pieces are skipped rather than throwing.
            if (clearPieceFlags && _doc != null)
            {
                foreach (var p in _doc.Pieces)
                {
                    if (p != null)
                        p.HasCollision = false;
                }
            }
        }

        /// <summary>
        /// Keeps only the newest maxCount snapshots. Example: top-to-bottom C, B, A with maxCount 2
        /// gives list [C, B, A]; Take gives [C, B]; Reverse gives [B, C]; pushing B then C leaves C
        /// on top and drops the oldest, A.
        /// </summary>
        private void TrimUndoStack(Stack<IsoDocument> stack, int maxCount)
        {
            if (stack.Count <= maxCount)
                return;

            // Enumerating a Stack yields items from top to bottom, so the list starts with the
            // newest snapshot.
            var items = stack.ToList();
            stack.Clear();
            // Pushing in reverse order restores the original order, with the newest snapshot back
            // on top.
            foreach (var item in items.Take(maxCount).Reverse())
                stack.Push(item);
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            // The shelf pieces are not in any snapshot, so restoring one while pieces are parked
            // would leave the shelf out of step with the document.
            if (_parkingShelfPieces.Count > 0)
            {
                MessageBox.Show(
                    LocalizationService.T("Prima riprendi tutti i pezzi dal pannello appoggio, poi usa Undo."),
                    LocalizationService.T("Appoggio materasso"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            UndoLastOperation();
        }

        private void Redo_Click(object sender, RoutedEventArgs e)
        {
            if (_parkingShelfPieces.Count > 0)
            {
                MessageBox.Show(
                    LocalizationService.T("Prima riprendi tutti i pezzi dal pannello appoggio, poi usa Ripeti."),
                    LocalizationService.T("Appoggio materasso"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            RedoLastOperation();
        }

        /// <summary>
        /// Needs both a current document and a saved state; the current document goes onto the redo
        /// stack so Redo can return to it.
        /// </summary>
        private void UndoLastOperation()
        {
            if (_doc == null || _undoStack.Count == 0)
            {
                Log("Nessuna operazione da annullare.");
                return;
            }

            // Only the selected piece's name is kept, because the restored snapshot holds
            // different piece objects.
            string? selectedName = _selectedPiece?.Name;
            _redoStack.Push(CloneDocument(_doc));
            TrimUndoStack(_redoStack, MaxUndoStates);
            _doc = _undoStack.Pop();
            RefreshDocumentView(selectedName);
            UpdateUndoRedoUi();
            Log($"Undo eseguito. Storico: {_undoStack.Count} indietro, {_redoStack.Count} avanti.");
        }

        /// <summary>
        /// Unlike Undo, this works without a current document; in that case nothing is pushed onto
        /// the undo stack.
        /// </summary>
        private void RedoLastOperation()
        {
            if (_redoStack.Count == 0)
            {
                Log("Nessuna operazione da ripetere.");
                return;
            }

            string? selectedName = _selectedPiece?.Name;
            if (_doc != null)
            {
                _undoStack.Push(CloneDocument(_doc));
                TrimUndoStack(_undoStack, MaxUndoStates);
            }
            _doc = _redoStack.Pop();
            RefreshDocumentView(selectedName);
            UpdateUndoRedoUi();
            Log($"Redo eseguito. Storico: {_undoStack.Count} indietro, {_redoStack.Count} avanti.");
        }

        /// <summary>
        /// Rebinds the view to the current _doc and tries to keep the selection. If
        /// preferredPieceName is blank or not found, the first piece is selected; with no pieces,
        /// the selection is null.
        /// </summary>
        private void RefreshDocumentView(string? preferredPieceName = null)
        {
            // Setting ItemsSource to null first makes the list rebuild even if the same collection
            // is assigned again.
            PiecesList.ItemsSource = null;
            PiecesList.ItemsSource = _doc?.Pieces;

            _selectedPiece = null;
            // With duplicate names, the first matching piece is selected.
            if (_doc != null && !string.IsNullOrWhiteSpace(preferredPieceName))
                _selectedPiece = _doc.Pieces.FirstOrDefault(p => p.Name == preferredPieceName);

            _selectedPiece ??= _doc?.Pieces.FirstOrDefault();
            _selectedEntity = _selectedPiece;
            _selectedNotch = null;
            PiecesList.SelectedItem = _selectedPiece;

            // 1029: undo/redo e apertura nuovo documento non devono lasciare
            // fondo verde/rosso del documento precedente sui pezzi.
            ClearCollisionVisualState1029("refresh-document", clearPieceFlags: true);
            // The flags were just cleared, so collision state is recomputed from the restored
            // geometry and not copied from the snapshot.
            UpdateAllCollisions();
            RedrawParkingShelf();
            Redraw();
            UpdateSelectionText();
            UpdatePlacementAreaBoxes();
        }

        /// <summary>
        /// Builds a deep copy: every point, notch, hole, label and segment is a new object, and
        /// strings and value fields are copied as they are. The source's PlacementArea, and each
        /// notch position, hole centre, label position and segment end, must be non-null, because
        /// they are read without checks.
        /// </summary>
        private IsoDocument CloneDocument(IsoDocument source)
        {
            var clone = new IsoDocument
            {
                SourcePath = source.SourcePath,
                Width = source.Width,
                Height = source.Height,
                PlacementArea = new IsoPiece.PlacementArea
                {
                    WidthMm = source.PlacementArea.WidthMm,
                    HeightMm = source.PlacementArea.HeightMm,
                    OriginX = source.PlacementArea.OriginX,
                    OriginY = source.PlacementArea.OriginY
                }
            };

            // Header and footer lines are strings, so adding the same references is enough.
            foreach (var line in source.HeaderLines) clone.HeaderLines.Add(line);
            foreach (var line in source.FooterLines) clone.FooterLines.Add(line);

            foreach (var p in source.Pieces)
            {
                // The butterfly axis points may be null and keep their null; the others get new
                // IsoPoint instances.
                var np = new IsoPiece
                {
                    Name = p.Name,
                    OffsetX = p.OffsetX,
                    OffsetY = p.OffsetY,
                    StartPointIndex = p.StartPointIndex,
                    Locked = p.Locked,
                    HasCollision = p.HasCollision,
                    ButterflyCutEnabled = p.ButterflyCutEnabled,
                    SymmetryAxisX = p.SymmetryAxisX,
                    SymmetryAxisY = p.SymmetryAxisY,
                    IsButterflySplit = p.IsButterflySplit,
                    ButterflyGroupId = p.ButterflyGroupId,
                    ButterflyAxisStart = p.ButterflyAxisStart == null ? null : new IsoPoint(p.ButterflyAxisStart.X, p.ButterflyAxisStart.Y),
                    ButterflyAxisEnd = p.ButterflyAxisEnd == null ? null : new IsoPoint(p.ButterflyAxisEnd.X, p.ButterflyAxisEnd.Y)
                };

                foreach (var point in p.Contour)
                    np.Contour.Add(new IsoPoint(point.X, point.Y));

                foreach (var notch in p.Notches)
                {
                    np.Notches.Add(new IsoNotch
                    {
                        Position = new IsoPoint(notch.Position.X, notch.Position.Y),
                        EndPosition = notch.EndPosition == null ? null : new IsoPoint(notch.EndPosition.X, notch.EndPosition.Y),
                        Type = notch.Type,
                        Size = notch.Size,
                        Width = notch.Width,
                        AngleDeg = notch.AngleDeg,
                        IsInternal = notch.IsInternal
                    });
                }

                foreach (var hole in p.Holes)
                    np.Holes.Add(new IsoHole { Center = new IsoPoint(hole.Center.X, hole.Center.Y), Diameter = hole.Diameter, Type = hole.Type });

                foreach (var label in p.Labels)
                    np.Labels.Add(new IsoLabel { Position = new IsoPoint(label.Position.X, label.Position.Y), Text = label.Text, MirrorText = label.MirrorText, AngleDeg = label.AngleDeg });

                foreach (var segment in p.Segments)
                    np.Segments.Add(new IsoSegment { A = new IsoPoint(segment.A.X, segment.A.Y), B = new IsoPoint(segment.B.X, segment.B.Y), Type = segment.Type, OriginalLine = segment.OriginalLine });

                // The index sets are copied item by item, so toggling a segment on the live
                // document leaves the snapshot unchanged.
                foreach (var index in p.DisabledSegmentIndexes)
                    np.DisabledSegmentIndexes.Add(index);

                foreach (var index in p.CommonLineDisabledSegmentIndexes)
                    np.CommonLineDisabledSegmentIndexes.Add(index);

                foreach (var index in p.ReversedSegmentIndexes)
                    np.ReversedSegmentIndexes.Add(index);

                foreach (var point in p.ButterflyFoldLine)
                    np.ButterflyFoldLine.Add(new IsoPoint(point.X, point.Y));

                foreach (var point in p.OriginalContour)
                    np.OriginalContour.Add(new IsoPoint(point.X, point.Y));

                clone.Pieces.Add(np);
            }

            return clone;
        }
    }
}
