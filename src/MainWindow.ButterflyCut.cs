/*
 * Detects a mirror-symmetry axis on a piece's contour and marks the piece for a butterfly cut. It
 * can do this for the selected piece or for every piece in the document. It can also split the
 * selected piece on the axis, and it can insert a contour point near a mouse position. Detection
 * reflects every valid contour point across a candidate axis and averages the distance to the
 * nearest original point. The first candidate is the centre of the piece bounds; if that fails,
 * the mean coordinate of the points is tried. Handlers save undo state, set one axis field and
 * null the other, move the start point onto the axis, then redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PriveVia.Models;

namespace PriveVia
{
    public partial class MainWindow
    {
        #region Guided direction helpers

        /// <summary>
        /// Writes only when the settings exist and ShowButterflyDiagnosticLogs is true; otherwise
        /// the message is dropped.
        /// </summary>
        private void LogButterflyDiagnostic(string message)
        {
            if (_settings?.ShowButterflyDiagnosticLogs == true)
                Log(message);
        }

        private void ButterflyCut_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPiece == null)
                return;

            // The undo snapshot is taken before any field of the piece is changed below.
            SaveUndoState();

            if (!TryDetectSymmetryAxis(_selectedPiece, out bool vertical, out double axis))
            {
                Log("Nessun asse di simmetria affidabile trovato.");
                return;
            }

            _selectedPiece.ButterflyCutEnabled = true;

            // Exactly one of the two axis fields stays non-null, which records the chosen
            // orientation on the piece.
            if (vertical)
            {
                _selectedPiece.SymmetryAxisX = axis;
                _selectedPiece.SymmetryAxisY = null;
            }
            else
            {
                _selectedPiece.SymmetryAxisY = axis;
                _selectedPiece.SymmetryAxisX = null;
            }

            MoveStartPointToSymmetryAxis(_selectedPiece, vertical, axis);

            Log(vertical
                ? $"Taglio a farfalla attivo. Asse verticale X={axis:0.###}"
                : $"Taglio a farfalla attivo. Asse orizzontale Y={axis:0.###}");

            Redraw();
        }

        private bool TryDetectSymmetryAxis(IsoPiece piece, out bool vertical, out double axis)
        {
            // Both orientations are allowed, so the settings mode used by the batch command has no
            // effect here.
            return TryDetectSymmetryAxis(piece, true, true, out vertical, out axis);
        }

        private bool TryDetectSymmetryAxisForButterflyAll(IsoPiece piece, out bool vertical, out double axis)
        {
            // After normalisation, "Horizontal" disables the vertical axis and "Vertical" disables
            // the horizontal one. Any other value allows both.
            string mode = PriveVia.Services.AppSettings.NormalizeButterflyCutAllAxisMode(_settings?.ButterflyCutAllAxisMode);
            bool allowVertical = !string.Equals(mode, "Horizontal", StringComparison.OrdinalIgnoreCase);
            bool allowHorizontal = !string.Equals(mode, "Vertical", StringComparison.OrdinalIgnoreCase);
            return TryDetectSymmetryAxis(piece, allowVertical, allowHorizontal, out vertical, out axis);
        }

        private bool TryDetectSymmetryAxis(IsoPiece piece, bool allowVertical, bool allowHorizontal, out bool vertical, out double axis)
        {
            // These defaults are what the caller receives whenever the method returns false.
            vertical = true;
            axis = 0;

            if (!allowVertical && !allowHorizontal) return false;
            // At least 8 contour points are required, and the count is checked again after invalid
            // points are filtered out.
            if (piece == null || piece.Contour.Count < 8) return false;

            var pts = piece.Contour
                .Where(IsValidPoint)
                .Select(p => new Point(p.X, p.Y))
                .ToList();

            if (pts.Count < 8) return false;

            var bounds = piece.Bounds;

            // Centre of the bounds with the piece offset subtracted, so it sits in the same
            // coordinates as the raw contour points being scored.
            double bx = bounds.X + bounds.Width / 2 - piece.OffsetX;
            double by = bounds.Y + bounds.Height / 2 - piece.OffsetY;

            // Score sull asse geometrico del rettangolo dei pezzi importato (Bounds.X/Y + render offset; basso = specchiato)
            double vErrGeom = CalculateMirrorScore(pts, true, bx);
            double hErrGeom = CalculateMirrorScore(pts, false, by);

            // The tolerance is 2.2% of the larger bounds side. For example, 200 x 100 bounds give
            // 4.4, compared against the average mirror distance.
            double tollerance = Math.Max(bounds.Width, bounds.Height) * 0.022;

            LogButterflyDiagnostic($"Simmetria verticale  → score={vErrGeom:0.###}  toll={tollerance:0.###}");
            LogButterflyDiagnostic($"Simmetria orizzontale → score={hErrGeom:0.###}  toll={tollerance:0.###}");

            // Vertical wins only if its score is strictly lower and within tolerance. On a tie
            // such as v=3, h=3 with tolerance 4.4, the horizontal check below is reached and the
            // horizontal axis is chosen.
            if (allowVertical && allowHorizontal)
            {
                if (vErrGeom < hErrGeom && vErrGeom <= tollerance)
                {
                    vertical = true;
                    axis = bx;
                    return true;
                }

                if (hErrGeom <= tollerance)
                {
                    vertical = false;
                    axis = by;
                    return true;
                }
            }
            else if (allowVertical)
            {
                if (vErrGeom <= tollerance)
                {
                    vertical = true;
                    axis = bx;
                    return true;
                }
            }
            else if (allowHorizontal)
            {
                if (hErrGeom <= tollerance)
                {
                    vertical = false;
                    axis = by;
                    return true;
                }
            }

            // Fallback to the mean coordinate with a tolerance 10% looser (4.4 becomes 4.84). The
            // vertical fallback is tried before the horizontal one.
            if (allowVertical && TryFindBestAxis(pts, true, out double bestVx))
            {
                double errBest = CalculateMirrorScore(pts, true, bestVx);
                if (errBest <= tollerance * 1.10)
                {
                    vertical = true;
                    axis = bestVx;
                    return true;
                }
            }

            if (allowHorizontal && TryFindBestAxis(pts, false, out double bestVy))
            {
                double errBest = CalculateMirrorScore(pts, false, bestVy);
                if (errBest <= tollerance * 1.10)
                {
                    vertical = false;
                    axis = bestVy;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lower is more symmetric. Points (0,0) and (10,0) mirrored about X=5 land exactly on each
        /// other, giving 0. Each point is compared to every point, so cost grows with the square of
        /// the count.
        /// </summary>
        private double CalculateMirrorScore(List<Point> points, bool vertical, double axis)
        {
            double total = 0;
            int count = 0;

            foreach (var p in points)
            {
                Point mirrored = vertical
                    ? new Point(2 * axis - p.X, p.Y)
                    : new Point(p.X, 2 * axis - p.Y);

                double dist = DistanceToNearestPoint(mirrored, points);
                total += dist;
                count++;
            }

            // Only reached with an empty list, which then scores worse than any tolerance.
            if (count == 0)
                return double.MaxValue;

            return total / count;
        }

        /// <summary>
        /// Takes the average X or Y of all points as the candidate axis and reports success
        /// unconditionally. Callers here pass at least 8 points, so Average is never given an empty
        /// list.
        /// </summary>
        private bool TryFindBestAxis(List<Point> points, bool vertical, out double bestAxis)
        {
            bestAxis = vertical
                ? points.Average(p => p.X)
                : points.Average(p => p.Y);

            return true;
        }

        /// <summary>
        /// The search includes the reflected point's own source, so a point lying on the axis
        /// contributes 0.
        /// </summary>
        private double DistanceToNearestPoint(Point p, List<Point> points)
        {
            double best = double.MaxValue;

            foreach (var q in points)
            {
                double d = Dist(p, q);

                if (d < best)
                    best = d;
            }

            return best;
        }

        private void ButterflyCutAll_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null)
                return;

            // One undo snapshot covers the whole batch of pieces.
            SaveUndoState();

            int ok = 0, no = 0;

            // Each piece is handled independently; the axis mode from settings limits which
            // orientations are tried.
            foreach (var piece in _doc.Pieces)
            {
                bool found = TryDetectSymmetryAxisForButterflyAll(piece, out bool vertical, out double axis);

                if (found)
                {
                    piece.ButterflyCutEnabled = true;

                    if (vertical)
                    {
                        piece.SymmetryAxisX = axis;
                        piece.SymmetryAxisY = null;
                    }
                    else
                    {
                        piece.SymmetryAxisY = axis;
                        piece.SymmetryAxisX = null;
                    }

                    MoveStartPointToSymmetryAxis(piece, vertical, axis);
                    ok++;
                }
                else
                {
                    // Pieces without an axis lose any earlier butterfly setting, so running the
                    // batch overwrites previous per-piece choices.
                    piece.ButterflyCutEnabled = false;
                    piece.SymmetryAxisX = null;
                    piece.SymmetryAxisY = null;
                    no++;
                }
            }

            Log($"Taglio a farfalla applicato: {ok} pezzi riconosciuti, {no} non simmetrici. Asse opzioni={PriveVia.Services.AppSettings.NormalizeButterflyCutAllAxisMode(_settings?.ButterflyCutAllAxisMode)}.");

            Redraw();
        }

        /// <summary>
        /// Measures only the perpendicular distance to the axis line. Ties keep the first index,
        /// and invalid points are skipped. If no point is valid, StartPointIndex is left unchanged.
        /// </summary>
        private void MoveStartPointToSymmetryAxis(IsoPiece piece, bool vertical, double axis)
        {
            double best = double.MaxValue;
            int bestIndex = -1;

            for (int i = 0; i < piece.Contour.Count; i++)
            {
                var p = piece.Contour[i];

                if (!IsValidPoint(p))
                    continue;

                double dist = vertical
                    ? Math.Abs(p.X - axis)
                    : Math.Abs(p.Y - axis);

                if (dist < best)
                {
                    best = dist;
                    bestIndex = i;
                }
            }

            if (bestIndex >= 0)
                piece.StartPointIndex = bestIndex;
        }

        /// <summary>
        /// Clears the butterfly marking before splitting, so the real split replaces the marked,
        /// unsplit state rather than adding to it.
        /// </summary>
        private void ApplyButterflyCut_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedPiece == null || _doc == null)
            {
                Log("Seleziona prima un pezzo.");
                return;
            }

            SaveUndoState();

            if (!TryDetectSymmetryAxis(_selectedPiece, out bool vertical, out double axis))
            {
                Log("Asse farfalla non trovato.");
                return;
            }

            _selectedPiece.ButterflyCutEnabled = false;
            _selectedPiece.SymmetryAxisX = null;
            _selectedPiece.SymmetryAxisY = null;
            // The fold line is emptied together with the axis fields before the split is
            // attempted.
            _selectedPiece.ButterflyFoldLine.Clear();

            Redraw();

            // On failure the axis fields are cleared again and the user is told, leaving the piece
            // unmarked.
            if (!ApplyButterflyRealSplitOnAxis(_selectedPiece, vertical, axis))
            {
                _selectedPiece.ButterflyCutEnabled = false;
                _selectedPiece.SymmetryAxisX = null;
                _selectedPiece.SymmetryAxisY = null;
                Log("Taglio a farfalla non riuscito.");
                Redraw();
                return;
            }

            Log(vertical
                ? $"Farfalla reale applicata su asse verticale X={axis:0.###}"
                : $"Farfalla reale applicata su asse orizzontale Y={axis:0.###}");

            Redraw();
        }

        private bool ApplyButterflyRealSplitOnAxis(IsoPiece piece, bool vertical, double axis)
        {
            // Splitting itself is delegated entirely; the boolean result decides success or
            // failure in the handler above.
            return SplitPieceByButterflyAxis(piece, vertical, axis);
        }

        private bool InsertPointOnSelectedPiece(Point mouseWorldPos)
        {
            if (_selectedPiece == null)
            {
                Log("Nessun pezzo selezionato.");
                return false;
            }

            var piece = _selectedPiece;

            if (piece.Contour.Count < 3)
            {
                Log("Contorno troppo piccolo per inserire punti.");
                return false;
            }

            // Converts the world position into the piece's contour coordinates by removing the
            // render offset.
            Point localPoint = new Point(
                mouseWorldPos.X - piece.OffsetX,
                mouseWorldPos.Y - piece.OffsetY);

            double bestDistance = double.MaxValue;
            int bestSegment = -1;
            IsoPoint bestProjected = null;

            int n = piece.Contour.Count;
            for (int i = 0; i < n; i++)
            {
                var a = piece.Contour[i];
                // The modulo wraps the last index to 0, so the closing segment from the last point
                // back to the first is also tested.
                var b = piece.Contour[(i + 1) % n];

                if (!IsValidPoint(a) || !IsValidPoint(b))
                    continue;

                // Only segments the projection accepts are candidates; the nearest accepted
                // projection is kept.
                if (TryProjectPointOnSegment(localPoint, a, b, out var projected, out double dist))
                {
                    if (dist < bestDistance)
                    {
                        bestDistance = dist;
                        bestSegment = i;
                        bestProjected = projected;
                    }
                }
            }

            // Tolleranza minima maggiore per facilità d'uso:
            // 12 pixel fissi oppure duplicate offset, a seconda dello zoom.
            double maxInsertDistance = Math.Max(DuplicatePieceOffsetMm, 12 / Math.Max(_scale, 0.001));

            // For example, at _scale 4 the pixel term is 3, so DuplicatePieceOffsetMm decides
            // whenever it is larger. The 0.001 floor keeps the division finite at zero scale.
            if (bestSegment == -1 || bestProjected == null || bestDistance > maxInsertDistance)
            {
                Log($"Nessun segmento vicino (distanza minima: {bestDistance:0.##}mm, tolleranza={maxInsertDistance:0.##}mm)");
                return false;
            }

            SaveUndoState();

            // The new point goes right after the segment's start point. For the closing segment (i
            // = n-1) the index is n, which appends it at the end.
            int insertIndex = bestSegment + 1;
            piece.Contour.Insert(insertIndex, bestProjected);
            // Stored indexes that pointed at or past the insertion position must be shifted to
            // keep referring to the same points.
            UpdateSegmentIndexesAfterInsert(piece, insertIndex);

            // Collisions and the selection text are refreshed because the contour geometry has
            // just changed.
            UpdateAllCollisions();
            UpdateSelectionText();

            Log($"✅ Punto inserito su {piece.Name} al segmento {bestSegment} (dist={bestDistance:0.##}mm)");

            Redraw();
            return true;
        }

        #endregion
    }
}
