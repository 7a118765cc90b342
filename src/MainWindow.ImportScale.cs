/*
 * Rescales an open document when the user enters a new import scale. The click handler turns the
 * requested absolute scale into a factor relative to the scale already applied, saves an undo
 * state, and passes the factor to ApplyScaleToDocument. ApplyScaleToDocument multiplies piece
 * coordinates, sizes and offsets, and the placement area, in place. The new scale is then saved as
 * the default, old overlap results are cleared rather than recomputed, and the view is refitted.
 */
using System.Windows;
using System.Windows.Controls;
using PriveVia.Models;
using Microsoft.Win32;

namespace PriveVia;

public partial class MainWindow
{
/// <summary>
/// Uniform scaling that mutates the existing point objects in place. NaN coordinates in contours,
/// the fold line and the axis points are left untouched, so they keep that value after scaling.
/// </summary>
private void ApplyScaleToDocument(IsoDocument doc, double scale)
{
    foreach (var piece in doc.Pieces)
    {
        foreach (var p in piece.Contour)
        {
            if (!double.IsNaN(p.X)) p.X *= scale;
            if (!double.IsNaN(p.Y)) p.Y *= scale;
        }

        foreach (var n in piece.Notches)
        {
            n.Position.X *= scale;
            n.Position.Y *= scale;

            if (n.EndPosition != null)
            {
                n.EndPosition.X *= scale;
                n.EndPosition.Y *= scale;
            }

            n.Size *= scale;
            n.Width *= scale;
        }

        foreach (var h in piece.Holes)
        {
            h.Center.X *= scale;
            h.Center.Y *= scale;
            h.Diameter = h.Diameter * scale;
        }

        foreach (var s in piece.Segments)
        {
            s.A.X *= scale;
            s.A.Y *= scale;
            s.B.X *= scale;
            s.B.Y *= scale;
        }

        foreach (var p in piece.OriginalContour)
        {
            if (!double.IsNaN(p.X)) p.X *= scale;
            if (!double.IsNaN(p.Y)) p.Y *= scale;
        }

        foreach (var label in piece.Labels)
        {
            label.Position.X *= scale;
            label.Position.Y *= scale;
        }

        // The axis start and end are appended to the fold line so that one loop covers all of
        // them; either may be null and is then skipped.
        foreach (var p in piece.ButterflyFoldLine.Append(piece.ButterflyAxisStart).Append(piece.ButterflyAxisEnd))
        {
            if (p == null) continue;
            if (!double.IsNaN(p.X)) p.X *= scale;
            if (!double.IsNaN(p.Y)) p.Y *= scale;
        }

        piece.SymmetryAxisX *= scale;
        piece.SymmetryAxisY *= scale;

        piece.OffsetX *= scale;
        piece.OffsetY *= scale;
        piece.InvalidateCollisionGeometry();
    }

    if (doc.PlacementArea != null)
    {
        doc.PlacementArea.OriginX *= scale;
        doc.PlacementArea.OriginY *= scale;
        doc.PlacementArea.WidthMm *= scale;
        doc.PlacementArea.HeightMm *= scale;
    }
}

private void ApplyImportScale_Click(object sender, RoutedEventArgs e)
{
    if (_doc == null)
        return;

    if (!TryParseDouble(GetComboText(ImportScaleBox), out double newScale))
    {
        MessageBox.Show("Scala importazione non valida.");
        return;
    }

    if (newScale <= 0)
    {
        MessageBox.Show("La scala deve essere maggiore di zero.");
        return;
    }

    SaveUndoState();

    // The document already carries the previous scale, so only the ratio is applied: going from 1
    // to 2.5 multiplies by 2.5, and going back from 2.5 to 1 multiplies by 0.4.
    double factor = newScale / _importScale;
    ApplyScaleToDocument(_doc, factor);

    _importScale = newScale;
    ExportScaleBox.Text = GetSameAsImportExportText945();
    _settings.DefaultImportScale = _importScale;
    _settings.Save();

    ScaleInfoText.Text = $"Scala modificata manualmente: {_importScale:0.###}";
    ClearScaleChangeCollisionState853();
    Log($"Scala import modificata: {_importScale:0.###}");
    Log("PATCH 853 SCALE: collision overlay pulito dopo cambio scala manuale; rieseguire Controlla sovrapposizioni per una nuova verifica.");

    UpdatePlacementAreaBoxes();
    FitView();
    Redraw();
}
}
