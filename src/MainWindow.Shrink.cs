/*
 * Applies a shrink correction, a separate scale factor on X and Y, either to the whole layout or
 * only to the selected pieces. ApplyShrink_Click reads the unit and scope and turns percentages or
 * millimetre reductions into factors. It then saves an undo state and dispatches. The whole layout
 * goes to ApplyShrinkScaleToDocument, which also scales offsets and the placement area. Selected
 * pieces go to ApplyShrinkScaleToSelectedPieces, which rescales each piece around its own center.
 * Both rely on ApplyShrinkScaleToPieceGeometry for the geometry itself. Afterwards collisions are
 * recomputed and the views are redrawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PriveVia.Models;
using Microsoft.Win32;

namespace PriveVia;

public partial class MainWindow
{
/// <summary>
/// Applica la scala di ritiro alla geometria di un pezzo: contorno, segmenti, tacche,
/// fori, etichette, linea di piega e assi di simmetria.
/// </summary>
private static void ApplyShrinkScaleToPieceGeometry(IsoPiece piece, double sx, double sy)
{
    // Returns a new point instead of mutating the old one, so each scaled field below is replaced
    // by a fresh IsoPoint.
    IsoPoint ScalePoint(IsoPoint point)
    {
        return new IsoPoint(point.X * sx, point.Y * sy);
    }

    // Contour points with a NaN coordinate are kept as they are; the same rule applies to the fold
    // line and the original contour further down.
    for (int pointIndex = 0; pointIndex < piece.Contour.Count; pointIndex++)
    {
        IsoPoint point = piece.Contour[pointIndex];
        if (double.IsNaN(point.X) || double.IsNaN(point.Y))
            continue;

        piece.Contour[pointIndex] = ScalePoint(point);
    }

    foreach (IsoSegment segment in piece.Segments)
    {
        segment.A = ScalePoint(segment.A);
        segment.B = ScalePoint(segment.B);
    }

    foreach (IsoNotch notch in piece.Notches)
    {
        notch.Position = ScalePoint(notch.Position);
        if (notch.EndPosition != null)
            notch.EndPosition = ScalePoint(notch.EndPosition);

        notch.Size = notch.Size * sy;
        notch.Width = notch.Width * sx;
    }

    foreach (IsoHole hole in piece.Holes)
    {
        hole.Center = ScalePoint(hole.Center);
        // A single diameter cannot follow two factors, so it takes their mean: sx 0.98 and sy 0.96
        // give 0.97.
        hole.Diameter = hole.Diameter * ((sx + sy) / 2.0);
    }

    foreach (IsoLabel label in piece.Labels)
        label.Position = ScalePoint(label.Position);

    for (int pointIndex = 0; pointIndex < piece.ButterflyFoldLine.Count; pointIndex++)
    {
        IsoPoint point = piece.ButterflyFoldLine[pointIndex];
        if (double.IsNaN(point.X) || double.IsNaN(point.Y))
            continue;

        piece.ButterflyFoldLine[pointIndex] = ScalePoint(point);
    }

    for (int pointIndex = 0; pointIndex < piece.OriginalContour.Count; pointIndex++)
    {
        IsoPoint point = piece.OriginalContour[pointIndex];
        if (double.IsNaN(point.X) || double.IsNaN(point.Y))
            continue;

        piece.OriginalContour[pointIndex] = ScalePoint(point);
    }

    if (piece.ButterflyAxisStart != null)
        piece.ButterflyAxisStart = ScalePoint(piece.ButterflyAxisStart);

    if (piece.ButterflyAxisEnd != null)
        piece.ButterflyAxisEnd = ScalePoint(piece.ButterflyAxisEnd);

    // Both axes are nullable, and a missing axis stays null.
    if (piece.SymmetryAxisX != null)
        piece.SymmetryAxisX = piece.SymmetryAxisX.Value * sx;

    if (piece.SymmetryAxisY != null)
        piece.SymmetryAxisY = piece.SymmetryAxisY.Value * sy;

    // Offsets are not touched here; each caller decides how the piece position changes.
    piece.InvalidateCollisionGeometry();
}

/// <summary>
/// A null document or a zero or negative factor makes this a silent no-op. The click handler has
/// already rejected such factors before calling.
/// </summary>
private void ApplyShrinkScaleToDocument(IsoDocument doc, double sx, double sy)
{
    if (doc == null)
        return;

    if (sx <= 0 || sy <= 0)
        return;

    foreach (IsoPiece piece in doc.Pieces)
    {
        ApplyShrinkScaleToPieceGeometry(piece, sx, sy);

        // Gli offset rappresentano la posizione dei pezzi nel documento.
        // Scalandoli evitiamo che il nuovo spazio ristretto sia centrato in una base originale stirata.
        piece.OffsetX *= sx;
        piece.OffsetY *= sy;
    }

    if (doc.PlacementArea != null)
    {
        doc.PlacementArea.OriginX *= sx;
        doc.PlacementArea.OriginY *= sy;
        doc.PlacementArea.WidthMm *= sx;
        doc.PlacementArea.HeightMm *= sy;
    }

    UpdatePlacementAreaBoxes();
}

/// <summary>
/// Applica la scala sottoscalpo solo ai pezzi selezionati.
/// Il pezzo selezionato cambia dimensione reale nel file, mantenendo il suo centro geometrico
/// nella posizione attuale: così NON slitta verso l'origine e non deve più passare da Trasla.
/// </summary>
private void ApplyShrinkScaleToSelectedPieces(IReadOnlyList<(IsoPiece Piece, double Sx, double Sy)> operations)
{
    // Each operation carries its own factors, so in millimetre mode pieces of different sizes get
    // different ratios.
    foreach (var operation in operations)
    {
        IsoPiece piece = operation.Piece;
        double sx = operation.Sx;
        double sy = operation.Sy;

        // The center is taken before scaling because the geometry is multiplied relative to the
        // origin, which moves the center too; MovePieceCenterTo then puts it back. Pieces with
        // empty bounds are skipped entirely.
        Rect oldBounds = piece.Bounds;
        if (oldBounds.IsEmpty)
            continue;

        Point oldCenter = new Point(
            oldBounds.Left + oldBounds.Width / 2.0,
            oldBounds.Top + oldBounds.Height / 2.0);

        ApplyShrinkScaleToPieceGeometry(piece, sx, sy);
        MovePieceCenterTo(piece, oldCenter);
    }
}

private void ShrinkUnitBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
    // Either panel can still be null if the handler fires before the window has built them, so it
    // returns early.
    if (ShrinkPercentPanel == null || ShrinkMillimeterPanel == null)
        return;

    // A missing selection or tag falls back to percent mode.
    var unit = (ShrinkUnitBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "percent";
    bool millimeters = unit == "mm";

    ShrinkPercentPanel.Visibility = millimeters ? Visibility.Collapsed : Visibility.Visible;
    ShrinkMillimeterPanel.Visibility = millimeters ? Visibility.Visible : Visibility.Collapsed;
}

private void ApplyShrink_Click(object sender, RoutedEventArgs e)
{
    if (_doc == null)
        return;

    string unit = (ShrinkUnitBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "percent";
    string scope = (ShrinkScopeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";

    bool selectedOnly = string.Equals(scope, "selected", StringComparison.OrdinalIgnoreCase);
    bool millimeters = string.Equals(unit, "mm", StringComparison.OrdinalIgnoreCase);

    string xText = millimeters ? ShrinkXMillimeterBox.Text : ShrinkXBox.Text;
    string yText = millimeters ? ShrinkYMillimeterBox.Text : ShrinkYBox.Text;

    if (!TryParseDouble(xText, out double shrinkX))
    {
        MessageBox.Show(PriveVia.Services.LocalizationService.T(millimeters
            ? "Ritiro X in millimetri non valido."
            : "Percentuale ritiro X non valida."));
        return;
    }

    if (!TryParseDouble(yText, out double shrinkY))
    {
        MessageBox.Show(PriveVia.Services.LocalizationService.T(millimeters
            ? "Ritiro Y in millimetri non valido."
            : "Percentuale ritiro Y non valida."));
        return;
    }

    // Only percentages are checked for being positive here; millimetre amounts are checked later
    // against the size they would leave.
    if (!millimeters && (shrinkX <= 0 || shrinkY <= 0))
    {
        MessageBox.Show(PriveVia.Services.LocalizationService.T("Le percentuali X e Y devono essere maggiori di zero."));
        return;
    }

    List<IsoPiece> selectedPieces = selectedOnly
        ? _doc.Pieces.Where(IsPieceSelected).ToList()
        : _doc.Pieces.ToList();

    if (selectedOnly && selectedPieces.Count == 0)
    {
        MessageBox.Show(PriveVia.Services.LocalizationService.T("Seleziona uno o più pezzi dalla lista Pezzi usando Ctrl o Shift."));
        return;
    }

    var shrinkOperations = new List<(IsoPiece Piece, double Sx, double Sy)>();
    double sx;
    double sy;

    // On a selection, each piece's millimetre amount is subtracted from its own bounds: a width of
    // 200 with a shrink of 4 gives 196/200 = 0.98. Any invalid piece aborts the whole command
    // before anything is changed.
    if (millimeters && selectedOnly)
    {
        foreach (IsoPiece piece in selectedPieces)
        {
            Rect pieceBounds = piece.Bounds;
            if (pieceBounds.IsEmpty || pieceBounds.Width <= 0.0001 || pieceBounds.Height <= 0.0001)
            {
                MessageBox.Show(string.Format(PriveVia.Services.LocalizationService.T("Il pezzo {0} non ha dimensioni valide per il ritiro in millimetri."), piece.Name));
                return;
            }

            double finalWidth = pieceBounds.Width - shrinkX;
            double finalHeight = pieceBounds.Height - shrinkY;

            if (finalWidth <= 0 || finalHeight <= 0)
            {
                MessageBox.Show(string.Format(PriveVia.Services.LocalizationService.T("Il ritiro richiesto annullerebbe le dimensioni del pezzo {0}."), piece.Name));
                return;
            }

            shrinkOperations.Add((piece, finalWidth / pieceBounds.Width, finalHeight / pieceBounds.Height));
        }

        // These values only satisfy definite assignment; the selected path reads the per-piece
        // factors from shrinkOperations instead.
        sx = 1.0;
        sy = 1.0;
    }
    else if (millimeters)
    {
        // For the whole layout, millimetres are measured against the placement area. If the area
        // is missing or has no size, the bounds of all pieces are used instead.
        double placementWidth = _doc.PlacementArea?.WidthMm ?? 0;
        double placementHeight = _doc.PlacementArea?.HeightMm ?? 0;

        if (placementWidth <= 0.0001 || placementHeight <= 0.0001)
        {
            Rect docBounds = GetPiecesWorldBounds(_doc.Pieces);
            placementWidth = docBounds.Width;
            placementHeight = docBounds.Height;
        }

        double finalWidth = placementWidth - shrinkX;
        double finalHeight = placementHeight - shrinkY;

        // Checked again because the fallback bounds can themselves be empty or zero-sized.
        if (placementWidth <= 0.0001 || placementHeight <= 0.0001 || finalWidth <= 0 || finalHeight <= 0)
        {
            MessageBox.Show(PriveVia.Services.LocalizationService.T("Il ritiro richiesto non è compatibile con le dimensioni del piazzato."));
            return;
        }

        sx = finalWidth / placementWidth;
        sy = finalHeight / placementHeight;
    }
    else
    {
        // A percentage is a direct factor: 98 gives 0.98, 100 leaves the size unchanged, and
        // values above 100 enlarge.
        sx = shrinkX / 100.0;
        sy = shrinkY / 100.0;

        // For the whole layout no operations are built; sx and sy go straight to the document.
        if (selectedOnly)
        {
            foreach (IsoPiece piece in selectedPieces)
                shrinkOperations.Add((piece, sx, sy));
        }
    }

    // Every check has passed before this snapshot is taken, so a rejected input adds no undo step.
    SaveUndoState();

    if (selectedOnly)
        ApplyShrinkScaleToSelectedPieces(shrinkOperations);
    else
        ApplyShrinkScaleToDocument(_doc, sx, sy);

    if (!millimeters)
    {
        // Manteniamo come default il valore in percento. In mm è un'azione puntuale:
        // non deve alterare i default salvati anche se riselezioniamo percento.
        _settings.DefaultShrinkXPercent = shrinkX;
        _settings.DefaultShrinkYPercent = shrinkY;
        _settings.Save();
    }

    // Unlike a change of import scale, a shrink recomputes collisions immediately.
    UpdateAllCollisions();
    OnPiecePlacementChanged();
    RedrawParkingShelf();
    Redraw();
    UpdateSelectionText();

    string unitLabel = millimeters ? "mm" : "%";
    string scopeLabel = selectedOnly ? $"pezzi selezionati={selectedPieces.Count}" : "intero piazzato";
    Log($"Ritiro applicato: X={shrinkX:0.###}{unitLabel} Y={shrinkY:0.###}{unitLabel}, {scopeLabel}.");
}
}
