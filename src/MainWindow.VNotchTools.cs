using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PriveVia.Models;
using PriveVia.Services;
using MessageBox = System.Windows.MessageBox;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs V-notch detection on the given pieces. Existing V markers are removed first, so running
    /// it again replaces the earlier markers instead of adding duplicates. The undo snapshot is
    /// taken before that removal, so Undo brings back the markers that were there before.
    /// </summary>
    private void RecognizeVNotchesCore(IReadOnlyList<IsoPiece> targets)
    {
        var criteria = BuildConfiguredVNotchRecognitionCriteria();
        // The clamped limits are read back from the criteria, so the summary reports the values
        // actually used rather than the raw settings.
        var configuredMaximumDepthMm = criteria.MaximumDepthMm;
        var configuredMaximumWidthMm = criteria.MaximumWidthMm;
        SaveUndoState();
        int removedByName = VNotchRecognitionService.RemoveExistingMarkers(targets);
        var result = VNotchRecognitionService.Recognize(targets, criteria);
        // The notch selection is cleared because the previously selected marker may have just been
        // removed by RemoveExistingMarkers.
        _selectedNotch = null;
        _selectedEntity = _selectedPiece;
        Redraw();
        UpdateSelectionText();
        string summary = string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizationService.T("Ricalcolo V completato. Pezzi: {0}; interne: {1}; esterne: {2}; V precedenti rimosse: {3}; limite automatico: {4:0.###} x {5:0.###} mm; vertici analizzati: {6}; compatibili per dimensione: {7}."), result.PieceCount, result.InternalCount, result.ExternalCount, removedByName, configuredMaximumDepthMm, configuredMaximumWidthMm, result.ScannedVertexCount, result.SizeCompatibleCount);
        Log(summary);
        // The icon becomes a warning when no marker was added, which makes an empty result stand
        // out even though the operation succeeded.
        MessageBox.Show(summary + Environment.NewLine + LocalizationService.T("Le tacche interne sono rosse; le esterne sono arancioni. Undo annulla il riconoscimento."), LocalizationService.T("Tacche"), MessageBoxButton.OK, result.AddedCount > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void FlattenRecognizedVNotches_Click(object sender, RoutedEventArgs e)
    {
        TransformRecognizedVNotches(false);
    }

    private void ConvertRecognizedVNotchesToSlits_Click(object sender, RoutedEventArgs e)
    {
        TransformRecognizedVNotches(true);
    }

    private void FlattenSelectedVNotch_Click(object sender, RoutedEventArgs e)
    {
        TransformSelectedVNotch(false);
    }

    private void ConvertSelectedVNotchToSlit_Click(object sender, RoutedEventArgs e)
    {
        // The same V-selection check runs in TransformSelectedVNotch. It is repeated here so the
        // direction dialog is never shown for a missing or non-V selection.
        if (_selectedPiece == null || _selectedNotch == null || _selectedNotch.Type != NotchType.V || !_selectedPiece.Notches.Contains(_selectedNotch))
        {
            ShowSelectVNotchMessage();
            return;
        }

        if (!TryPromptINotchDirection(out bool isInternal))
        {
            return;
        }

        TransformSelectedVNotch(true, isInternal);
    }

    private void ConvertPieceVNotchesToI_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece == null)
        {
            MessageBox.Show(this, LocalizationService.T("Seleziona prima un pezzo."), LocalizationService.T("Tacche a V"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ConvertVNotchesToI(new[] { _selectedPiece }, LocalizationService.T("Conversione V → I del pezzo completata. Convertite: {0}; non elaborate: {1}."));
    }

    private void ConvertAllVNotchesToI_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        ConvertVNotchesToI(_doc.Pieces, LocalizationService.T("Conversione V → I del file completata. Convertite: {0}; non elaborate: {1}."));
    }

    /// <summary>
    /// Shows the modal direction dialog. Any result other than an explicit true (cancel or close)
    /// returns false. In that case isInternal is set to true only to satisfy the out parameter, and
    /// callers ignore it.
    /// </summary>
    private bool TryPromptINotchDirection(out bool isInternal)
    {
        var dialog = new NotchDirectionWindow { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            isInternal = true;
            return false;
        }
        isInternal = dialog.IsInternal;
        return true;
    }

    private void ConvertVNotchesToI(IEnumerable<IsoPiece> pieces, string summaryFormat)
    {
        var targetPieces = pieces
            .Where(piece => piece != null)
            .Distinct()
            .ToList();
        // The (piece, notch) pairs are captured before the conversion. The loop below uses this
        // list to find the same notch objects again afterwards.
        var foundV = targetPieces
            .SelectMany(piece => piece.Notches
                .Where(notch => notch.Type == NotchType.V)
                .Select(notch => (piece, notch)))
            .ToList();

        if (foundV.Count == 0)
        {
            MessageBox.Show(this, LocalizationService.T("Non ci sono tacche V da trasformare in I."), LocalizationService.T("Tacche a V"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!TryPromptINotchDirection(out bool isInternal))
        {
            return;
        }

        SaveUndoState();
        // Every V marker on the target pieces is converted here with convertToSlit. Direction and
        // orientation are applied separately below.
        var result = VNotchRecognitionService.FlattenExistingMarkers(targetPieces, convertToSlit: true);
        // Only the captured entries whose Type now reads Slit get the chosen direction and
        // orientation. Entries that still report V, such as those counted in FailedCount, are left
        // unchanged.
        foreach (var item in foundV.Where(candidate => candidate.notch.Type == NotchType.Slit))
        {
            var piece = item.piece;
            var notch = item.notch;
            notch.IsInternal = isInternal;
            OrientSlitNotchToPiece(piece, notch);
        }

        _selectedNotch = null;
        _selectedEntity = _selectedPiece;
        Redraw();
        UpdateSelectionText();

        string summary = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            summaryFormat,
            result.ConvertedToSlitCount,
            result.FailedCount);
        string direction = isInternal
            ? LocalizationService.T("Direzione: interna.")
            : LocalizationService.T("Direzione: esterna.");
        Log(summary + " " + direction);
        MessageBox.Show(this,
            summary + Environment.NewLine + direction + Environment.NewLine + LocalizationService.T("Undo ripristina profili e tacche precedenti."),
            LocalizationService.T("Tacche a V"),
            MessageBoxButton.OK,
            result.FailedCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Rebuilds the selected V notch at the same position with new depth, width and side. The
    /// dialog is pre-filled with the marker's current Size, Width and IsInternal.
    /// </summary>
    private void EditSelectedVNotch_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece == null || _selectedNotch == null || _selectedNotch.Type != NotchType.V || !_selectedPiece.Notches.Contains(_selectedNotch))
        {
            ShowSelectVNotchMessage();
            return;
        }

        var piece = _selectedPiece;
        var oldMarker = _selectedNotch;
        if (!TryPromptVNotchValues(oldMarker.Size, oldMarker.Width, oldMarker.IsInternal, out double depth, out double width, out bool isInternal))
        {
            return;
        }

        // The snapshot is taken only after the user confirms, so cancelling the dialog records no
        // undo step.
        SaveUndoState();
        if (!TryRebuildVNotch(piece, oldMarker, depth, width, isInternal, out var replacement) ||
            replacement == null)
        {
            MessageBox.Show(this,
                LocalizationService.T("La tacca V selezionata non è stata modificata: il profilo non corrisponde più al riconoscimento."),
                LocalizationService.T("Tacche a V"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // On success the old marker is no longer part of the piece, so the selection moves to the
        // new notch object.
        _selectedNotch = replacement;
        _selectedEntity = replacement;
        Redraw();
        UpdateSelectionText();
        Log(string.Format(System.Globalization.CultureInfo.CurrentCulture,
            LocalizationService.T("Tacca V ricostruita nello stesso punto: profondità {0:0.###} mm, larghezza {1:0.###} mm."),
            replacement.Size,
            replacement.Width));
    }

    private void EditPieceVNotches_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece == null)
        {
            MessageBox.Show(this, LocalizationService.T("Seleziona prima un pezzo."), LocalizationService.T("Tacche a V"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        EditVNotches(new[] { _selectedPiece }, LocalizationService.T("Modifica V del pezzo completata. Ricostruite: {0}; non elaborate: {1}."));
    }

    private void EditAllVNotches_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        EditVNotches(_doc.Pieces, LocalizationService.T("Modifica V del file completata. Ricostruite: {0}; non elaborate: {1}."));
    }

    /// <summary>
    /// Applies one set of V values to every V marker on the given pieces. Each marker is rebuilt on
    /// its own, and a failure on one does not stop the others. Rebuilt and failed counts are
    /// reported together at the end.
    /// </summary>
    private void EditVNotches(IEnumerable<IsoPiece> pieces, string summaryFormat)
    {
        var found = pieces
            .Where(piece => piece != null)
            .Distinct()
            .SelectMany(piece => piece.Notches
                .Where(notch => notch.Type == NotchType.V)
                .Select(notch => (piece, notch)))
            .ToList();
        if (found.Count == 0)
        {
            MessageBox.Show(this, LocalizationService.T("Non ci sono tacche V da modificare."), LocalizationService.T("Tacche a V"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The dialog defaults come from the first V found, so with many pieces they reflect
        // whichever piece is listed first.
        var defaults = found[0].notch;
        if (!TryPromptVNotchValues(defaults.Size, defaults.Width, defaults.IsInternal, out double depth, out double width, out bool isInternal))
        {
            return;
        }

        SaveUndoState();
        int rebuilt = 0;
        int failed = 0;
        foreach (var item in found)
        {
            if (TryRebuildVNotch(item.piece, item.notch, depth, width, isInternal, out _))
            {
                rebuilt++;
            }
            else
            {
                failed++;
            }
        }
        _selectedNotch = null;
        _selectedEntity = _selectedPiece;
        Redraw();
        UpdateSelectionText();
        string summary = string.Format(System.Globalization.CultureInfo.CurrentCulture, summaryFormat, rebuilt, failed);
        Log(summary);
        MessageBox.Show(this,
            summary + Environment.NewLine + LocalizationService.T("Undo ripristina profili e tacche precedenti."),
            LocalizationService.T("Tacche a V"),
            MessageBoxButton.OK,
            failed == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Replaces a V marker by flattening its profile and inserting a new V with the requested depth
    /// and width. It returns false and puts the piece back the way it was when either step fails.
    /// The contour points are deep-cloned and the three segment-index lists copied because both
    /// steps rewrite them, and RestoreNotchEditState needs these copies to restore them.
    /// </summary>
    private bool TryRebuildVNotch(IsoPiece piece, IsoNotch oldMarker, double depth, double width, bool isInternal, out IsoNotch? replacement)
    {
        replacement = null;
        if (oldMarker.Type != NotchType.V || !piece.Notches.Contains(oldMarker)) return false;

        var backupContour = piece.Contour.Select(point => point.Clone()).ToList();
        var backupDisabled = piece.DisabledSegmentIndexes.ToList();
        var backupCommon = piece.CommonLineDisabledSegmentIndexes.ToList();
        var backupReversed = piece.ReversedSegmentIndexes.ToList();
        // The position is cloned before flattening, so the replacement is placed where the old
        // marker was even if flattening alters or removes it.
        var position = oldMarker.Position.Clone();

        var removedProfileResult = VNotchRecognitionService.FlattenSingleMarker(piece, oldMarker, convertToSlit: false);
        if (removedProfileResult.FailedCount > 0)
        {
            RestoreNotchEditState(piece, backupContour, backupDisabled, backupCommon, backupReversed);
            // Flattening may have removed the old marker from Notches. It is re-added so that a
            // failed edit still leaves the marker on the piece.
            if (!piece.Notches.Contains(oldMarker)) piece.Notches.Add(oldMarker);
            return false;
        }

        // The new notch keeps the old AngleDeg. Only depth, width and side come from the caller.
        replacement = new IsoNotch
        {
            Position = position,
            Type = NotchType.V,
            Size = depth,
            Width = width,
            AngleDeg = oldMarker.AngleDeg,
            IsInternal = isInternal
        };
        if (InsertVNotchIntoContour(piece, replacement, width, depth))
        {
            // The replacement joins Notches only after it has been cut into the contour. On the
            // failure path it is never added and is returned as null.
            piece.Notches.Add(replacement);
            return true;
        }

        RestoreNotchEditState(piece, backupContour, backupDisabled, backupCommon, backupReversed);
        if (!piece.Notches.Contains(oldMarker)) piece.Notches.Add(oldMarker);
        replacement = null;
        return false;
    }

    /// <summary>
    /// Flattens or converts only the selected V marker. When slitIsInternal is null the notch keeps
    /// its current IsInternal. The flatten-only path and the "convert all" path pass null here.
    /// </summary>
    private void TransformSelectedVNotch(bool convertToSlit, bool? slitIsInternal = null)
    {
        if (_doc == null) return;

        if (_selectedPiece == null || _selectedNotch == null || _selectedNotch.Type != NotchType.V || !_selectedPiece.Notches.Contains(_selectedNotch))
        {
            MessageBox.Show(LocalizationService.T("Seleziona una singola tacca V sul disegno. La V selezionata diventa verde."), LocalizationService.T("Tacche"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var notch = _selectedNotch;
        SaveUndoState();
        // A failure means the contour no longer matches what detection recorded. The message asks
        // the user to run detection again, and the undo snapshot taken just above is kept.
        var singleResult = VNotchRecognitionService.FlattenSingleMarker(_selectedPiece, notch, convertToSlit);
        if (singleResult.FailedCount > 0)
        {
            string failedMessage = LocalizationService.T("La tacca V selezionata non è stata modificata: il profilo non corrisponde più al riconoscimento.");
            Log(failedMessage);
            MessageBox.Show(failedMessage + Environment.NewLine + LocalizationService.T("Eseguire nuovamente il riconoscimento V e riprovare."), LocalizationService.T("Tacche"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string message;
        if (convertToSlit)
        {
            if (slitIsInternal.HasValue)
            {
                notch.IsInternal = slitIsInternal.Value;
            }
            OrientSlitNotchToPiece(_selectedPiece, notch);
            _selectedNotch = notch;
            _selectedEntity = notch;
            LoadSelectedNotchToPanel();
            string direction = notch.IsInternal
                ? LocalizationService.T("Direzione: interna.")
                : LocalizationService.T("Direzione: esterna.");
            message = LocalizationService.T("Tacca V selezionata convertita in I. Le altre V non sono state modificate.") + " " + direction;
        }
        else
        {
            // On a plain flatten the notch is gone, so the selection falls back to the piece.
            _selectedNotch = null;
            _selectedEntity = _selectedPiece;
            message = LocalizationService.T("Tacca V selezionata rimossa dal profilo. Le altre V non sono state modificate.");
        }

        Redraw();
        UpdateSelectionText();
        Log(message);
        MessageBox.Show(message + Environment.NewLine + LocalizationService.T("Undo ripristina profili e tacche precedenti."), LocalizationService.T("Tacche"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Turns the user settings into detection limits, clamping each one into a fixed range so
    /// out-of-range values cannot reach the service. The maximum depth/width ratio is raised to at
    /// least the minimum, so min 2 and max 0.5 both end up as 2. Tolerance percentages become
    /// multipliers: 15 gives 1.15, 0 gives 1.0, and anything above 1000 is capped at 11.0.
    /// </summary>
    private VNotchRecognitionCriteria BuildConfiguredVNotchRecognitionCriteria()
    {
        double minimumRatio = Math.Clamp(_settings.VNotchRecognitionMinimumDepthWidthRatio, 0.001, 100.0);
        double maximumRatio = Math.Max(minimumRatio, Math.Clamp(_settings.VNotchRecognitionMaximumDepthWidthRatio, 0.001, 100.0));
        return new VNotchRecognitionCriteria
        {
            MaximumDepthMm = Math.Clamp(_settings.VNotchRecognitionMaximumDepthMm, 0.2, 10000.0),
            MaximumWidthMm = Math.Clamp(_settings.VNotchRecognitionMaximumWidthMm, 0.2, 10000.0),
            MinimumDimensionMm = Math.Clamp(_settings.VNotchRecognitionMinimumDimensionMm, 0.01, 1000.0),
            MaximumSegmentsPerSide = Math.Clamp(_settings.VNotchRecognitionMaximumSegmentsPerSide, 1, 20),
            MaximumSideRatio = Math.Clamp(_settings.VNotchRecognitionMaximumSideRatio, 1.0, 20.0),
            MinimumDepthWidthRatio = minimumRatio,
            MaximumDepthWidthRatio = maximumRatio,
            WidthToleranceMultiplier = 1.0 + Math.Clamp(_settings.VNotchRecognitionWidthTolerancePercent, 0.0, 1000.0) / 100.0,
            DepthToleranceMultiplier = 1.0 + Math.Clamp(_settings.VNotchRecognitionDepthTolerancePercent, 0.0, 1000.0) / 100.0
        };
    }

    /// <summary>
    /// Flattens or converts every V marker in the document at once. If there are no markers it
    /// returns before SaveUndoState and tells the user to run detection first.
    /// </summary>
    private void TransformRecognizedVNotches(bool convertToSlit)
    {
        if (_doc == null) return;

        int markers = _doc.Pieces.Sum(piece => piece.Notches.Count(n => n.Type == NotchType.V));
        if (markers == 0)
        {
            MessageBox.Show(LocalizationService.T("Non ci sono tacche V evidenziate. Eseguire prima il riconoscimento."), LocalizationService.T("Tacche"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        SaveUndoState();
        var result = VNotchRecognitionService.FlattenExistingMarkers(_doc.Pieces, convertToSlit);
        _selectedNotch = null;
        _selectedEntity = _selectedPiece;
        Redraw();
        UpdateSelectionText();

        // Only the conversion message reports ConvertedToSlitCount. The removal message uses the
        // same FlattenedCount and FailedCount fields.
        string message = convertToSlit
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizationService.T("Conversione V in I completata. Profili appiattiti: {0}; tacche I create: {1}; non elaborate: {2}."), result.FlattenedCount, result.ConvertedToSlitCount, result.FailedCount)
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizationService.T("Rimozione V completata. Profili appiattiti: {0}; non elaborati: {1}."), result.FlattenedCount, result.FailedCount);

        Log(message);
        MessageBox.Show(message + Environment.NewLine + LocalizationService.T("Undo ripristina profili e tacche precedenti."), LocalizationService.T("Tacche"), MessageBoxButton.OK, result.FailedCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void ApplyNotchValuesToPiece_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece == null) return;
        var notches = _selectedPiece.Notches.Where(n => n.Type == NotchType.Slit).ToList();
        if (notches.Count == 0)
        {
            ShowNoINotchesMessage();
            return;
        }
        if (!TryReadINotchValues(out double depth, out double width, out bool isInternal)) return;
        SaveUndoState();
        ApplyCurrentINotchValues(notches, depth, width, isInternal);
        Log(string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizationService.T("Modificate {0} tacche a I del pezzo selezionato."), notches.Count));
        Redraw();
        UpdateSelectionText();
    }

    private void ApplyNotchValuesToAll_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        // Slits from every piece go into one list so ApplyCurrentINotchValues updates them all in
        // a single pass under one undo step.
        var notches = _doc.Pieces.SelectMany(piece => piece.Notches).Where(n => n.Type == NotchType.Slit).ToList();
        if (notches.Count == 0)
        {
            ShowNoINotchesMessage();
            return;
        }
        if (!TryReadINotchValues(out double depth, out double width, out bool isInternal)) return;
        SaveUndoState();
        ApplyCurrentINotchValues(notches, depth, width, isInternal);
        // Unlike the per-piece handler, this one clears the notch selection after editing.
        _selectedNotch = null;
        _selectedEntity = _selectedPiece;
        Log(string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizationService.T("Modificate {0} tacche a I in tutto il file."), notches.Count));
        Redraw();
        UpdateSelectionText();
    }

    /// <summary>
    /// Deletes the selected piece's slits and lets DeleteNotchAndRestoreProfile repair the contour.
    /// Only deletions that helper reports as successful are counted. The undo snapshot is taken
    /// even when the piece has no slits.
    /// </summary>
    private void DeleteNotchesFromPiece_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece == null) return;
        SaveUndoState();
        int deleted = 0;
        // The loop runs over a copied list, so removing notches from Notches during the loop does
        // not disturb the enumeration.
        foreach (var notch in _selectedPiece.Notches.Where(n => n.Type == NotchType.Slit).ToList())
        {
            if (DeleteNotchAndRestoreProfile(_selectedPiece, notch)) deleted++;
        }
        _selectedNotch = null;
        _selectedEntity = _selectedPiece;
        Log(string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizationService.T("Eliminate {0} tacche a I dal pezzo selezionato."), deleted));
        Redraw();
    }

    private void DeleteAllNotches_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        SaveUndoState();
        int deleted = 0;
        foreach (var piece in _doc.Pieces)
        {
            // The slits are copied per piece for the same reason as in the single-piece handler.
            foreach (var notch in piece.Notches.Where(n => n.Type == NotchType.Slit).ToList())
            {
                if (DeleteNotchAndRestoreProfile(piece, notch)) deleted++;
            }
        }
        _selectedNotch = null;
        _selectedEntity = _selectedPiece;
        Log(string.Format(System.Globalization.CultureInfo.CurrentCulture, LocalizationService.T("Eliminate {0} tacche a I da tutto il file."), deleted));
        Redraw();
    }

    private void DeleteHolesFromPiece_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece == null) return;
        SaveUndoState();
        // The count is read before Clear, which would otherwise report zero.
        int deleted = _selectedPiece.Holes.Count;
        _selectedPiece.Holes.Clear();
        _selectedEntity = _selectedPiece;
        Log($"Eliminati {deleted} fori dal pezzo selezionato.");
        Redraw();
    }

    private void DeleteAllHoles_Click(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        SaveUndoState();
        int deleted = 0;
        foreach (var piece in _doc.Pieces)
        {
            // Each piece's hole count is added before its list is cleared, giving the total for
            // the whole file.
            deleted += piece.Holes.Count;
            piece.Holes.Clear();
        }
        _selectedEntity = _selectedPiece;
        Log($"Eliminati {deleted} fori da tutto il file.");
        Redraw();
    }

    /// <summary>
    /// This handler only forwards to AddINotch_Click, so both entries run the same I-notch
    /// insertion.
    /// </summary>
    private void AddNotch_Click(object sender, RoutedEventArgs e) => AddINotch_Click(sender, e);
}
