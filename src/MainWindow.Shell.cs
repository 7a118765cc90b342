/*
 * Window-level support for the canvas editor. It covers the visible world rectangle, the cut
 * direction and its reversal, placement and overlap checks for a moving group, nearest-segment
 * picking, and the buttons that arm click-driven edit modes. Every mode button goes through
 * BeginSelectedPieceMode, which requires a selected piece and clears all pending modes before the
 * caller raises its own flag, so the shown buttons leave a single mode waiting for a canvas click.
 * Commands that change pieces save an undo state first, then refresh the selection text and
 * redraw. The parking shelf is a list of set-aside pieces mirrored by one button each: sending a
 * piece there clears its collision flag, and taking it back recomputes all collisions.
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
        // Rettangolo del mondo visibile nel canvas, allargato di marginPx pixel per lato.
        // Vuoto finche' il canvas non ha dimensioni: in quel caso si disegna tutto.
        private Rect GetVisibleWorldRect(double marginPx)
        {
            // Rect.Empty tells callers to skip culling while the canvas has not yet been laid out.
            if (CutCanvas == null || CutCanvas.ActualWidth <= 0 || CutCanvas.ActualHeight <= 0)
            {
                return Rect.Empty;
            }

            // The margin pushes both screen corners outward. WPF's Rect(Point, Point) orders the
            // corners itself, so a flipped Y axis in ScreenToWorld still gives a valid rectangle.
            Point a = ScreenToWorld(new Point(-marginPx, -marginPx));
            Point b = ScreenToWorld(new Point(CutCanvas.ActualWidth + marginPx, CutCanvas.ActualHeight + marginPx));
            return new Rect(a, b);
        }

        // Verso del contorno principale: area con segno negativa (Y verso l'alto) = senso orario.
        private bool GetCurrentPieceClockwise(IsoPiece piece)
        {
            List<int> block = GetMainValidContourBlock(piece);
            // Shoelace sum over the main block, wrapping the last point back to the first; a
            // repeated closing point adds a zero term. Example: (0,0),(0,1),(1,1),(1,0) gives
            // 0-1-1+0 = -2, which is clockwise. An empty or degenerate block sums to 0 and reports
            // counterclockwise.
            double twiceArea = 0;

            for (int k = 0; k < block.Count; k++)
            {
                IsoPoint a = piece.Contour[block[k]];
                IsoPoint b = piece.Contour[block[(k + 1) % block.Count]];
                twiceArea += a.X * b.Y - b.X * a.Y;
            }

            return twiceArea < 0;
        }

        private string GetPieceDirectionDescription(IsoPiece piece)
        {
            return GetCurrentPieceClockwise(piece) ? "Orario" : "Antiorario";
        }

        // Inverte il verso di taglio percorrendo il contorno al contrario: il segmento i
        // (punto i -> i+1) diventa il segmento n-2-i e lo start resta sullo stesso punto.
        private static void ReversePieceDirection(IsoPiece piece)
        {
            int n = piece.Contour.Count;
            if (n < 2)
            {
                return;
            }

            // ToList takes the reversed snapshot before Clear empties the source, and the same
            // collection is refilled in place.
            List<IsoPoint> reversed = piece.Contour.Reverse().ToList();
            piece.Contour.Clear();
            foreach (IsoPoint point in reversed)
            {
                piece.Contour.Add(point);
            }

            // Example with n=5: segment 0, which joined points 0 and 1, now joins points 4 and 3
            // and becomes segment 3. Indices outside 0..n-2 are dropped, and the result is sorted.
            List<int> Remap(IEnumerable<int> indexes) =>
                indexes.Where(i => i >= 0 && i <= n - 2).Select(i => n - 2 - i).OrderBy(i => i).ToList();

            piece.DisabledSegmentIndexes = Remap(piece.DisabledSegmentIndexes);
            piece.CommonLineDisabledSegmentIndexes = Remap(piece.CommonLineDisabledSegmentIndexes);
            piece.ReversedSegmentIndexes = Remap(piece.ReversedSegmentIndexes);

            // The start stays on the same point, which moves from index s to n-1-s (0 becomes 4
            // when n=5). An unset or out-of-range start is left unchanged.
            if (piece.StartPointIndex >= 0 && piece.StartPointIndex < n)
            {
                piece.StartPointIndex = n - 1 - piece.StartPointIndex;
            }
        }

        // Pezzo non interamente dentro il materasso.
        private bool PieceOutsidePlacementArea(IsoPiece piece)
        {
            Rect area = GetPlacementAreaRect();
            Rect r = ComputePieceBoundsWorld(piece);
            // An empty area or empty piece bounds is never reported as outside.
            if (area.IsEmpty || r.IsEmpty)
            {
                return false;
            }

            // The 0.01 margin lets a piece lie on the area edge without counting as outside. In a
            // WPF Rect, Top and Bottom are the smaller and larger Y.
            const double epsilon = 0.01;
            return r.Left < area.Left - epsilon || r.Right > area.Right + epsilon || r.Top < area.Top - epsilon || r.Bottom > area.Bottom + epsilon;
        }

        // Il gruppo in movimento finisce dentro il materiale di un pezzo composto (diviso).
        private bool MovingPieceInsideCompositePiece(IsoPiece piece)
        {
            if (_doc == null || piece == null)
            {
                return false;
            }

            // Every piece moving with this one is tested against every piece outside the group,
            // and the first hit ends the search.
            List<IsoPiece> group = GetButterflyMoveGroup(piece);
            foreach (IsoPiece moved in group)
            {
                foreach (IsoPiece other in _doc.Pieces)
                {
                    if (!group.Contains(other) && PieceInsideSplitComposite(moved, other))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // PATCH 850: il gruppo in movimento porta gia' il flag di collisione.
        private bool MovingButterflyGroupHasCollisionFlag850(IsoPiece piece)
        {
            // Null entries in the group are skipped. Any single flagged piece makes the whole
            // group report a collision.
            return GetButterflyMoveGroup(piece).Any(p => p != null && p.HasCollision);
        }

        private static double DistancePointToSegment(Point p, Point a, Point b)
        {
            return Dist(p, ClosestPointOnSegment(p, a, b));
        }

        // Segmento del contorno (punto i -> i+1) piu' vicino al punto, entro la tolleranza di selezione.
        private int FindNearestSegmentIndex(IsoPiece piece, Point world)
        {
            if (piece == null)
            {
                return -1;
            }

            // Returns -1 when the piece is null or no segment lies within tolerance.
            double best = GetPieceGeometryHitTolerance830();
            int bestIndex = -1;

            for (int i = 0; i + 1 < piece.Contour.Count; i++)
            {
                IsoPoint a = piece.Contour[i];
                IsoPoint b = piece.Contour[i + 1];
                // Segments touching an invalid point are skipped, the same rule IsValidSegment
                // applies.
                if (!IsValidPoint(a) || !IsValidPoint(b))
                {
                    continue;
                }

                double d = DistancePointToSegment(
                    world,
                    new Point(a.X + piece.OffsetX, a.Y + piece.OffsetY),
                    new Point(b.X + piece.OffsetX, b.Y + piece.OffsetY));

                // Unlike the nearest-point search, <= accepts a segment exactly at the tolerance,
                // and the later of two equally close segments wins.
                if (d <= best)
                {
                    best = d;
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        // Annulla ogni funzione in attesa di un click sul canvas.
        private void CancelActiveModes()
        {
            // Pending click state (measure ends and the split, range, guided and reverse indices)
            // is cleared as well, so a mode restarted later begins from its first click.
            _currentMode = EditorMode.None;
            _addNotchMode = false;
            _hasPendingNotchValues = false;
            _markExistingVVertexMode = false;
            _measureMode = false;
            _measureStart = null;
            _measureEnd = null;
            _splitPieceMode = false;
            _splitStartIndex = null;
            _disableSegmentMode = false;
            _enableSegmentMode = false;
            _disableSegmentRangeMode = false;
            _rangeStartIndex = null;
            _disableSegmentGuidedMode = false;
            _guidedStartIndex = null;
            _guidedEndIndex = null;
            _reverseSegmentGuidedMode = false;
            _reverseStartIndex = null;
            _reverseEndIndex = null;
            _waitingStartPoint = false;
            _waitingHoleBasePoint = false;
            _zoomWindowMode = false;
            _hpglSmartDisableInternalLineMode1016D = false;
            _hpglMarkGrainlineMode1016D = false;
            _hpglUnmarkGrainlineMode1016D = false;
            _hpglExportIsoSimilarInternalLineMode1016E = false;
        }

        private bool BeginSelectedPieceMode(string message)
        {
            // Without a selection, no pending mode is cancelled and false tells the caller not to
            // arm its own mode.
            if (_selectedPiece == null)
            {
                Log("Seleziona prima un pezzo.");
                return false;
            }

            // The cancel must come first: the caller sets its flag after this returns true, and
            // cancelling afterwards would clear that flag again.
            CancelActiveModes();
            Log(message);
            return true;
        }

        private void ChangeStartPoint_Click(object sender, RoutedEventArgs e)
        {
            if (BeginSelectedPieceMode("Cambia start: clicca il punto del contorno da cui iniziare il taglio."))
            {
                _waitingStartPoint = true;
            }
        }

        private void SplitPieceMode_Click(object sender, RoutedEventArgs e)
        {
            if (BeginSelectedPieceMode("Taglio pezzo: clicca il primo punto del contorno."))
            {
                _splitPieceMode = true;
            }
        }

        private void InsertPoint_Click(object sender, RoutedEventArgs e)
        {
            if (BeginSelectedPieceMode("Inserisci punto: clicca sul contorno del pezzo selezionato."))
            {
                _currentMode = EditorMode.InsertPoint;
            }
        }

        private void DisableSegmentMode_Click(object sender, RoutedEventArgs e)
        {
            if (BeginSelectedPieceMode("Disattiva segmento: clicca il segmento da escludere dal taglio."))
            {
                _disableSegmentMode = true;
            }
        }

        private void DeletePoint_Click(object sender, RoutedEventArgs e)
        {
            if (BeginSelectedPieceMode("Elimina punto: clicca il punto del profilo da eliminare."))
            {
                _currentMode = EditorMode.DeletePoint;
            }
        }

        private void EnableSegmentMode_Click(object sender, RoutedEventArgs e)
        {
            if (BeginSelectedPieceMode("Riattiva segmento: clicca il segmento da riattivare al taglio."))
            {
                _enableSegmentMode = true;
            }
        }

        private void DisableSegmentRangeMode_Click(object sender, RoutedEventArgs e)
        {
            if (BeginSelectedPieceMode("Disattiva tratto: clicca il punto iniziale del tratto, poi il punto finale (senso orario)."))
            {
                _disableSegmentRangeMode = true;
            }
        }

        private void DisableSegmentGuidedMode_Click(object sender, RoutedEventArgs e)
        {
            if (BeginSelectedPieceMode("Tratto guidato: clicca il punto iniziale, il punto finale, poi dal lato del tratto da disattivare."))
            {
                _disableSegmentGuidedMode = true;
            }
        }

        private void ReverseSegmentGuidedMode_Click(object sender, RoutedEventArgs e)
        {
            if (BeginSelectedPieceMode("Tratto da invertire: clicca il segmento iniziale, poi il segmento finale."))
            {
                _reverseSegmentGuidedMode = true;
            }
        }

        private void LockSelectedPiece_Click(object sender, RoutedEventArgs e)
        {
            SetSelectedPieceLocked(true);
        }

        private void UnlockSelectedPiece_Click(object sender, RoutedEventArgs e)
        {
            SetSelectedPieceLocked(false);
        }

        private void SetSelectedPieceLocked(bool locked)
        {
            if (_selectedPiece == null)
            {
                Log("Seleziona prima un pezzo.");
                return;
            }

            // The undo state is taken before the lock flag changes, as in the other piece commands
            // here.
            SaveUndoState();
            _selectedPiece.Locked = locked;
            Log(locked ? $"Pezzo {_selectedPiece.Name} bloccato." : $"Pezzo {_selectedPiece.Name} sbloccato.");
            UpdateSelectionText();
            Redraw();
        }

        private void ReverseSelectedPiece_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPiece == null)
            {
                Log("Seleziona prima un pezzo.");
                return;
            }

            SaveUndoState();
            ReversePieceDirection(_selectedPiece);
            Log($"Verso di taglio invertito: {_selectedPiece.Name}.");
            UpdateSelectionText();
            Redraw();
        }

        private void ReverseAllPieces_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null || _doc.Pieces.Count == 0)
            {
                return;
            }

            // One undo state covers the reversal of every piece in the batch.
            SaveUndoState();
            foreach (IsoPiece piece in _doc.Pieces)
            {
                ReversePieceDirection(piece);
            }

            Log($"Verso di taglio invertito su tutti i pezzi: {_doc.Pieces.Count}.");
            UpdateSelectionText();
            Redraw();
        }

        // Il pezzo selezionato torna nell'appoggio materasso: esce dal piazzato e dal canvas.
        private void ReturnSelectedPieceToParkingShelf()
        {
            if (_doc == null || _selectedPiece == null)
            {
                Log("Seleziona prima un pezzo.");
                return;
            }

            IsoPiece piece = _selectedPiece;
            // The Contains check keeps the shelf free of duplicates if the same piece is sent
            // there twice.
            if (!_parkingShelfPieces.Contains(piece))
            {
                _parkingShelfPieces.Add(piece);
            }

            // The collision flag and the whole selection are cleared. This method does not remove
            // the piece from _doc.Pieces.
            piece.HasCollision = false;
            _selectedPiece = null;
            _selectedEntity = null;
            _selectedNotch = null;
            RedrawParkingShelf();
            UpdateSelectionText();
            Redraw();
            Log($"Pezzo {piece.Name} riportato nell'appoggio materasso.");
        }

        // Pannello appoggio: un pulsante per ogni pezzo non piazzato; il click lo riprende.
        private void RedrawParkingShelf()
        {
            // The panel is rebuilt from scratch on every call and collapsed when the shelf is
            // empty.
            ParkingShelfPanel.Children.Clear();
            ParkingShelfPanel.Visibility = _parkingShelfPieces.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (_parkingShelfPieces.Count == 0)
            {
                return;
            }

            ParkingShelfPanel.Children.Add(new TextBlock
            {
                Text = string.Format(LocalizationService.T("Appoggio materasso: {0} pezzi"), _parkingShelfPieces.Count),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 8, 0)
            });

            for (int i = 0; i < _parkingShelfPieces.Count; i++)
            {
                // piece is a new local on each iteration, so every button's handler takes back its
                // own piece. Buttons are numbered from 1.
                IsoPiece piece = _parkingShelfPieces[i];
                Button button = new Button { Content = $"{i + 1}. {piece.Name}", Margin = new Thickness(2), Padding = new Thickness(6, 1, 6, 1) };
                button.Click += (_, _) => TakeBackPieceFromParkingShelf(piece);
                ParkingShelfPanel.Children.Add(button);
            }
        }

        private void TakeBackPieceFromParkingShelf(IsoPiece piece)
        {
            // The piece leaves the shelf and becomes the selection. Collisions are recomputed for
            // all pieces because sending it to the shelf had cleared its flag.
            _parkingShelfPieces.Remove(piece);
            _selectedPiece = piece;
            _selectedEntity = piece;
            _selectedNotch = null;
            UpdateAllCollisions();
            RedrawParkingShelf();
            UpdateSelectionText();
            Redraw();
            Log($"Pezzo {piece.Name} ripreso dall'appoggio materasso.");
        }
    }
}
