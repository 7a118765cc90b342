using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia;

/// <summary>
/// Codice-behind della finestra principale.
/// </summary>
public partial class MainWindow : Window
{
    private void AddVNotch_Click(object sender, RoutedEventArgs e)
    {
        // The V notch values come from a modal dialog seeded with the default settings, not from
        // the side panel; the angle always comes from DefaultNotchAngleDeg.
        if (_selectedPiece is null) { Log("Seleziona prima un pezzo."); return; }
        if (!TryPromptVNotchValues(_settings.DefaultNotchSizeMm, _settings.DefaultNotchWidthMm, true,
                out double depth, out double width, out bool isInternal)) return;
        BeginAddNotch(NotchType.V, depth, width, _settings.DefaultNotchAngleDeg, isInternal);
    }
    private void AddINotch_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece is null) { Log("Seleziona prima un pezzo."); return; }
        bool hasValue = TryParseDouble(NotchSizeBox.Text, out double size);
        bool hasAngle = TryParseDouble(NotchAngleBox.Text, out double angle);
        BeginAddNotch(NotchType.Slit, hasValue && size > 0 ? size : _settings.DefaultNotchSizeMm, 0,
                      hasAngle ? angle : _settings.DefaultNotchAngleDeg, NotchInternalBox.IsChecked == true);
    }

    /// <summary>
    /// Puts the window in add-notch mode and keeps the chosen values in the _pending fields for the
    /// contour click that the logged prompt asks for. No geometry changes here, so no undo state is
    /// saved yet.
    /// </summary>
    private void BeginAddNotch(NotchType type, double size, double width, double angle, bool isInternal)
    {
        if (_selectedPiece is null) return;
        // Cancels any other interactive mode first, so only one waiting-for-click state is active
        // at a time.
        CancelActiveModes();
        _pendingNotchType = type;
        _pendingNotchSize = size;
        _pendingNotchWidth = width;
        _pendingNotchAngle = angle;
        _pendingNotchInternal = isInternal;
        _hasPendingNotchValues = true;
        _selectedNotch = null;
        _selectedEntity = _selectedPiece;
        _addNotchMode = true;

        Log(string.Format(CultureInfo.CurrentCulture,
            LocalizationService.T(type == NotchType.V
                ? "Aggiungi tacca V: clicca un punto sul contorno. Profondità {0:0.###} mm, larghezza {1:0.###} mm."
                : "Aggiungi tacca I: clicca un punto sul contorno. Lunghezza {0:0.###} mm."),
            _pendingNotchSize, _pendingNotchWidth));
        Redraw();
    }

    private void AddHole_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece is null) return;

        // The undo snapshot is taken before the hole is added, so one undo removes it.
        SaveUndoState();

        // The hole centre is stored relative to the piece: the bounds centre minus the piece
        // offset. For example, Bounds X=100, Width=40 and OffsetX=20 give a local X of 120 − 20 =
        // 100. The diameter is fixed at 3.0.
        var bb = _selectedPiece.Bounds;
        var hole = new IsoHole { Center = new IsoPoint(bb.X + bb.Width / 2 - _selectedPiece.OffsetX,
                                                       bb.Y + bb.Height / 2 - _selectedPiece.OffsetY), Diameter = 3.0 };
        _selectedPiece.Holes.Add(hole);
        _selectedEntity = hole;
        _selectedNotch = null;

        Log("Aggiunto foro al centro del pezzo selezionato.");
        Redraw();
    }

    private void PickHoleBase_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece is null)
        {
            string message = LocalizationService.T("Seleziona prima un pezzo.");
            Log(message);
            MessageBox.Show(this, message, LocalizationService.T("Fori"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        CancelActiveModes();
        // Clears any earlier base point, so AddHoleByCoord_Click is refused until a new point is
        // picked on the canvas.
        _holeBasePoint = null;
        _waitingHoleBasePoint = true;
        Log(LocalizationService.T("Clicca sul canvas per scegliere il punto base del foro."));
        Redraw();
    }

    private void AddHoleByCoord_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece is null)
        {
            string message = LocalizationService.T("Seleziona prima un pezzo.");
            Log(message);
            MessageBox.Show(this, message, LocalizationService.T("Fori"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A base point must have been picked through PickHoleBase_Click; the offsets in the boxes
        // are measured from it.
        if (_holeBasePoint is null)
        {
            MessageBox.Show(this, LocalizationService.T("Prima scegli un punto base dal canvas."), LocalizationService.T("Fori"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // All three boxes must parse to finite numbers and the diameter must be strictly positive.
        // Offsets may be negative or zero.
        if (!TryParseDouble(HoleXBox.Text, out double offsetX) ||
            !TryParseDouble(HoleYBox.Text, out double offsetY) ||
            !TryParseDouble(HoleDiameterBox.Text, out double diameter) ||
            !double.IsFinite(offsetX) || !double.IsFinite(offsetY) || !double.IsFinite(diameter) ||
            diameter <= 0)
        {
            MessageBox.Show(this, LocalizationService.T("Offset o diametro non validi. Il diametro deve essere maggiore di zero."),
                LocalizationService.T("Fori"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The world position is the base point plus the typed offset, then converted to
        // piece-local coordinates. For example, base (50,20), offset (5,−3) and piece offset
        // (10,0) give world (55,17) and a stored centre of (45,17).
        double worldX = _holeBasePoint.Value.X + offsetX;
        double worldY = _holeBasePoint.Value.Y + offsetY;

        // The undo snapshot is taken only after validation, so rejected input leaves no extra undo
        // step. The base point is kept, so several holes can be placed from the same base.
        SaveUndoState();

        var hole = new IsoHole
        {
            Center = new IsoPoint(worldX - _selectedPiece.OffsetX, worldY - _selectedPiece.OffsetY),
            Diameter = diameter
        };
        _selectedPiece.Holes.Add(hole);
        _selectedEntity = hole;
        _selectedNotch = null;

        Log(string.Format(CultureInfo.CurrentCulture, LocalizationService.T("Foro inserito: base X{0:0.###}mm Y{1:0.###}mm + offset X{2:0.###}mm Y{3:0.###}mm | diametro {4:0.###}mm"),
            _holeBasePoint.Value.X, _holeBasePoint.Value.Y, offsetX, offsetY, diameter));
        Redraw();
    }

    private bool TryPromptVNotchValues(double initialDepth, double initialWidth, bool initialInternal, out double depth, out double width, out bool isInternal)
    {
        // The dialog is owned by this window, so it stays in front of it. Cancelling or closing it
        // returns false.
        var dialog = new VNotchEditWindow(initialDepth, initialWidth, initialInternal)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            // On cancel the outputs are zeros and the original internal flag, and every caller
            // returns without changing anything.
            depth = width = 0;
            isInternal = initialInternal;
            return false;
        }

        depth = dialog.DepthMm;
        width = dialog.WidthMm;
        isInternal = dialog.IsInternal;
        return true;
    }

    // Conversione manuale I→V sulla tacca selezionata: chiede profondità/larghezza del V, poi
    // incide una V vera nel contorno nello STESSO punto della tacca I. Se non c'è una tacca I
    // selezionata, lo segnala a video.
    private void ConvertSelectedINotchToV_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece is null || _selectedNotch is null || _selectedNotch.Type != NotchType.Slit || !_selectedPiece.Notches.Contains(_selectedNotch))
        {
            ShowSelectINotchMessage();
            return;
        }

        var piece = _selectedPiece;
        var slit = _selectedNotch;

        // The dialog opens with the slit's own length as the depth when it is positive, otherwise
        // the default size. The width always starts at the default width.
        if (!TryPromptVNotchValues(slit.Size > 0 ? slit.Size : _settings.DefaultNotchSizeMm,
                _settings.DefaultNotchWidthMm,
                slit.IsInternal,
                out double depth,
                out double width,
                out bool isInternal))
        {
            return;
        }

        // The undo state is saved before the attempt; if the conversion fails, TryConvertINotchToV
        // has already put the contour and the slit back.
        SaveUndoState();

        if (!TryConvertINotchToV(piece, slit, depth, width, isInternal, out var replacement))
        {
            // On failure the slit is selected again, because the conversion removed it and then
            // re-added it.
            _selectedNotch = slit;
            _selectedEntity = slit;
            MessageBox.Show(this, LocalizationService.T("Impossibile incidere la tacca V nel profilo selezionato."),
                LocalizationService.T("Tacche a V"), MessageBoxButton.OK, MessageBoxImage.Warning);
            Redraw();
            return;
        }

        // On success the new V notch becomes the selection, so the panel and the highlight follow
        // it.
        _selectedNotch = replacement;
        _selectedEntity = replacement;
        Redraw();
        UpdateSelectionText();
        Log(LocalizationService.T("Tacca I selezionata trasformata in V nello stesso punto."));
    }

    private void ConvertPieceINotchesToV_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece is null) return;
        ConvertINotchesToV(new[] { _selectedPiece },
            LocalizationService.T("Conversione I → V del pezzo completata. Convertite: {0}; non elaborate: {1}."));
    }

    private void ConvertAllINotchesToV_Click(object sender, RoutedEventArgs e)
    {
        if (_doc is null) return;
        ConvertINotchesToV(_doc.Pieces,
            LocalizationService.T("Conversione I → V del file completata. Convertite: {0}; non elaborate: {1}."));
    }

    // Converte tutte le tacche I (NotchType.Slit) presenti nei pezzi indicati in V vere, tutte
    // con GLI STESSI valori scelti nella finestra; la prima tacca I trovata fornisce solo il
    // valore iniziale di "interno".
    // summaryFormat contiene due segnaposto: tacche convertite e tacche non elaborate.
    private void ConvertINotchesToV(IEnumerable<IsoPiece> pieces, string summaryFormat)
    {
        // Null pieces are dropped and duplicates removed, so each slit is listed once. The list is
        // built with ToList before any conversion because each successful conversion adds to
        // piece.Notches, and the targets must not be read lazily from a list that is changing.
        var targets = pieces.Where(p => p is not null).Distinct().SelectMany(piece =>
            piece.Notches.Where(notch => notch.Type == NotchType.Slit).Select(notch => (Piece: piece, Notch: notch))).ToList();
        if (targets.Count == 0) { ShowNoINotchesMessage(); return; }

        // The first slit found only sets the dialog's initial internal flag; the depth and width
        // start from the defaults.
        var firstSlit = targets[0].Notch;
        if (!TryPromptVNotchValues(_settings.DefaultNotchSizeMm, _settings.DefaultNotchWidthMm,
                firstSlit.IsInternal, out double depth, out double width, out bool isInternal))
            return;

        // One undo state covers the whole batch, so a single undo reverses every conversion.
        SaveUndoState();

        int converted = 0, skipped = 0;
        foreach (var target in targets)
        {
            // Failures are counted and do not stop the loop; each failed slit is restored by
            // TryConvertINotchToV. For example, 5 targets with 4 successes log "4; 1" and show a
            // warning icon.
            if (TryConvertINotchToV(target.Piece, target.Notch, depth, width, isInternal, out _)) converted++;
            else skipped++;
        }

        // The notch selection is cleared because the selected slit may have been replaced.
        _selectedNotch = null;
        _selectedEntity = _selectedPiece;
        Redraw();
        UpdateSelectionText();

        string summary = string.Format(CultureInfo.CurrentCulture, summaryFormat, converted, skipped);
        Log(summary);
        MessageBox.Show(this, summary, LocalizationService.T("Tacche a I"), MessageBoxButton.OK,
            skipped > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    // Conversione geometrica: rimuove la I, cuce la V nello stesso punto. Se la V non riesce,
    // ripristina il contorno e riaggiunge la I originale.
    private bool TryConvertINotchToV(IsoPiece piece, IsoNotch oldNotch, double depth, double width, bool isInternal, out IsoNotch? replacement)
    {
        replacement = null;
        // This repeats the caller's checks so that batch targets are also validated; a slit
        // already removed from the piece is reported as a failure.
        if (piece is null || oldNotch is null || oldNotch.Type != NotchType.Slit || !piece.Notches.Contains(oldNotch))
            return false;

        // The contour points are deep-copied and the three segment-index lists copied before any
        // change, because DeleteNotchAndRestoreProfile changes the profile and a failed V
        // insertion must be able to return to this exact state.
        var contourBackup = piece.Contour.Select(point => point.Clone()).ToList();
        var disabledBackup = piece.DisabledSegmentIndexes.ToList();
        var commonLineBackup = piece.CommonLineDisabledSegmentIndexes.ToList();
        var reversedBackup = piece.ReversedSegmentIndexes.ToList();
        // The slit position is cloned before deletion so that the V is anchored at the same point.
        var anchor = oldNotch.Position.Clone();

        // If the slit cannot be removed, nothing has changed yet, so no restore is needed.
        if (!DeleteNotchAndRestoreProfile(piece, oldNotch))
            return false;

        // The V keeps the slit's angle; depth, width and the internal flag come from the caller.
        replacement = new IsoNotch
        {
            Position = anchor,
            Type = NotchType.V,
            Size = depth,
            Width = width,
            AngleDeg = oldNotch.AngleDeg,
            IsInternal = isInternal
        };

        // The replacement joins piece.Notches only after it has been cut into the contour, so a
        // failed attempt never leaves an orphan V in the list.
        if (InsertVNotchIntoContour(piece, replacement, width, depth))
        {
            piece.Notches.Add(replacement);
            return true;
        }

        // Restores the saved contour and index lists, then adds the original slit back only if
        // deletion removed it, so it is never listed twice.
        RestoreNotchEditState(piece, contourBackup, disabledBackup, commonLineBackup, reversedBackup);
        if (!piece.Notches.Contains(oldNotch)) piece.Notches.Add(oldNotch);
        replacement = null;
        return false;
    }

    private void ModifySelectedINotch_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece is null || _selectedNotch is null || _selectedNotch.Type != NotchType.Slit || !_selectedPiece.Notches.Contains(_selectedNotch))
        {
            ShowSelectINotchMessage();
            return;
        }
        // Invalid panel values show a warning and leave the notch and the undo history unchanged.
        if (!TryReadINotchValues(out double size, out double angle, out bool isInternal)) return;
        SaveUndoState();
        ApplyCurrentINotchValues(new[] { _selectedNotch }, size, angle, isInternal);
        // Reloads the panel from the notch, because re-orienting may have changed the stored
        // angle.
        LoadSelectedNotchToPanel();
        Redraw();
        UpdateSelectionText();
        Log(LocalizationService.T("Tacca I selezionata modificata."));
    }

    // Legge la lunghezza della tacca I dal pannello (> 0) e l'angolo (finito);
    // avvisa a video dei valori non validi senza toccare la tacca.
    private bool TryReadINotchValues(out double size, out double angle, out bool isInternal)
    {
        // The outputs are always assigned, even when false is returned; callers must check the
        // result before using them.
        bool hasSize = TryParseDouble(NotchSizeBox.Text, out size) && size > 0;
        bool hasAngle = TryParseDouble(NotchAngleBox.Text, out angle) && double.IsFinite(angle);
        isInternal = NotchInternalBox.IsChecked == true;
        if (hasSize && hasAngle) return true;
        MessageBox.Show(this, LocalizationService.T("Inserire una lunghezza I maggiore di zero e un angolo valido."),
            LocalizationService.T("Tacche a I"), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    // Applica lunghezza/angolo/interno alle tacche I indicate (azzera la larghezza e riorienta
    // la tacca sul pezzo che la contiene).
    private void ApplyCurrentINotchValues(IEnumerable<IsoNotch> notches, double size, double angle, bool isInternal)
    {
        // Notches that are not slits are skipped. Each slit's width is set to 0.
        foreach (var notch in notches.Where(n => n.Type == NotchType.Slit))
        {
            notch.Size = size;
            notch.Width = 0;
            notch.AngleDeg = angle;
            notch.IsInternal = isInternal;
            // The owning piece is found by a linear search through the document. With an owner,
            // the slit is aimed along the local contour normal; without one, its geometry is
            // rebuilt from the stored angle alone.
            var owner = _doc?.Pieces.FirstOrDefault(piece => piece.Notches.Contains(notch));
            if (owner is not null) OrientSlitNotchToPiece(owner, notch);
            else RebuildSlitNotchGeometry(notch);
        }
    }

    /// <summary>
    /// Copies the points again instead of keeping the backup list, so the restored contour shares
    /// no point objects with the caller's backup.
    /// </summary>
    private static void RestoreNotchEditState(IsoPiece piece, IReadOnlyList<IsoPoint> contour,
        IReadOnlyList<int> disabled, IReadOnlyList<int> commonLineDisabled, IReadOnlyList<int> reversed)
    {
        piece.Contour.Clear();
        foreach (var point in contour) piece.Contour.Add(point.Clone());
        piece.DisabledSegmentIndexes = disabled.ToList();
        piece.CommonLineDisabledSegmentIndexes = commonLineDisabled.ToList();
        piece.ReversedSegmentIndexes = reversed.ToList();
        // The contour has been replaced, so any cached collision geometry for the piece is
        // invalidated.
        piece.InvalidateCollisionGeometry();
    }

    private void ShowSelectVNotchMessage() =>
        MessageBox.Show(this, LocalizationService.T("Seleziona una singola tacca V sul disegno. La V selezionata diventa verde."),
            LocalizationService.T("Tacche a V"), MessageBoxButton.OK, MessageBoxImage.Information);

    private void ShowSelectINotchMessage() =>
        MessageBox.Show(this, LocalizationService.T("Seleziona una singola tacca I sul disegno."),
            LocalizationService.T("Tacche a I"), MessageBoxButton.OK, MessageBoxImage.Information);

    private void ShowNoINotchesMessage() =>
        MessageBox.Show(this, LocalizationService.T("Non ci sono tacche a I da modificare."),
            LocalizationService.T("Tacche a I"), MessageBoxButton.OK, MessageBoxImage.Information);

    private void NotchTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns while LoadSelectedNotchToPanel is setting the combo box, so filling the panel in
        // code does not start a type change.
        if (_loadingNotchPanel) return;
        if (_selectedNotch is null || _selectedPiece is null) return;
        // The undo state is saved before the change is tried, so a failed V insertion still leaves
        // an undo step.
        SaveUndoState();

        var newType = CurrentNotchType();

        if (newType == NotchType.V)
        {
            // The notch's own width and size are used when positive, otherwise 6 and 4; any value
            // in the panel that parses takes priority over both.
            double width = _selectedNotch.Width > 0 ? _selectedNotch.Width : 6.0;
            double size = _selectedNotch.Size > 0 ? _selectedNotch.Size : 4.0;
            if (TryParseDouble(NotchWidthBox.Text, out double parsedWidth)) width = parsedWidth;
            if (TryParseDouble(NotchSizeBox.Text, out double parsedSize)) size = parsedSize;

            // On success the notch entry is removed from Notches and the selection moves to the
            // piece, because the V now exists only as contour geometry.
            if (!InsertVNotchIntoContour(_selectedPiece, _selectedNotch, width, size))
            {
                Log(LocalizationService.T("Impossibile incidere la tacca V nel profilo selezionato."));
                // On failure the panel is reloaded from the notch, which puts the combo box back
                // to "I" while the loading flag is set.
                LoadSelectedNotchToPanel();
                Redraw();
                return;
            }
            _selectedPiece.Notches.Remove(_selectedNotch);
            _selectedNotch = null;
            _selectedEntity = _selectedPiece;
            Log($"Tacca V convertita nel contorno. Larghezza={width}, profondità={size}");
        }
        else
        {
            // Changing to a type other than V keeps the notch as an entry: a slit's geometry is
            // rebuilt, while other types are re-aimed by OrientNotchToPiece.
            _selectedNotch.Type = newType;
            if (_selectedNotch.Type == NotchType.Slit)
                RebuildSlitNotchGeometry(_selectedNotch);
            else
                OrientNotchToPiece(_selectedPiece, _selectedNotch);
            Log($"Tipo tacca modificato: {_selectedNotch.Type}");
        }

        Redraw();
        UpdateSelectionText();
    }

    private void NotchValueBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Ignores focus changes that happen while the panel is being filled in code, and does
        // nothing when no notch is selected.
        if (_loadingNotchPanel) return;
        if (_selectedNotch is null) return;
        SaveUndoState();

        // Each box is applied only if it parses; a box that fails to parse keeps the notch's
        // current value.
        if (TryParseDouble(NotchSizeBox.Text, out double newSize))
            _selectedNotch.Size = newSize;
        if (TryParseDouble(NotchWidthBox.Text, out double newWidth))
            _selectedNotch.Width = newWidth;
        if (TryParseDouble(NotchAngleBox.Text, out double newAngle))
            _selectedNotch.AngleDeg = newAngle;

        _selectedNotch.IsInternal = NotchInternalBox.IsChecked == true;
        if (_selectedNotch.Type == NotchType.Slit)
        {
            // A slit with no end point gets one from its angle and length. For example, position
            // (0,0), angle 90 and length 5 give an end of (0,5).
            _selectedNotch.EndPosition ??= new IsoPoint(_selectedNotch.Position.X + Math.Cos(_selectedNotch.AngleDeg * Math.PI / 180.0) * _selectedNotch.Size,
                                                        _selectedNotch.Position.Y + Math.Sin(_selectedNotch.AngleDeg * Math.PI / 180.0) * _selectedNotch.Size);
            // When an end point already exists, its direction takes priority over the typed angle:
            // the end is moved to the new length along that direction and the angle is
            // recalculated from it. For example, position (0,0), end (3,4) and length 10 give an
            // end of (6,8) and an angle of about 53.13°.
            var delta = new System.Windows.Vector(_selectedNotch.EndPosition.X - _selectedNotch.Position.X,
                                                  _selectedNotch.EndPosition.Y - _selectedNotch.Position.Y);
            if (delta.Length > 0.0001)
            {
                delta.Normalize();
                _selectedNotch.EndPosition = new IsoPoint(_selectedNotch.Position.X + delta.X * _selectedNotch.Size,
                                                          _selectedNotch.Position.Y + delta.Y * _selectedNotch.Size);
                _selectedNotch.AngleDeg = Math.Atan2(delta.Y, delta.X) * 180.0 / Math.PI;
            }
            else
            {
                // If the end point sits on the position (within 0.0001), there is no direction to
                // keep, so the end is rebuilt from the angle instead.
                double angleRad = _selectedNotch.AngleDeg * Math.PI / 180.0;
                _selectedNotch.EndPosition = new IsoPoint(_selectedNotch.Position.X + Math.Cos(angleRad) * _selectedNotch.Size,
                                                          _selectedNotch.Position.Y + Math.Sin(angleRad) * _selectedNotch.Size);
            }
        }
        else if (_selectedPiece is not null)
            OrientNotchToPiece(_selectedPiece, _selectedNotch);
        else
            RebuildNotchGeometry(_selectedNotch);

        Redraw();
        UpdateSelectionText();
        // Focus goes back to the canvas so that keyboard shortcuts reach the drawing after editing
        // a box.
        CutCanvas.Focus();
        Keyboard.Focus(CutCanvas);
        Log("Valori tacca aggiornati.");
    }

    private void LoadSelectedNotchToPanel()
    {
        // Only slits are loaded into the panel; for any other selection the panel is left as it
        // is.
        if (_selectedNotch is null || _selectedNotch.Type != NotchType.Slit) return;

        // The flag is set around the updates and cleared in finally, so the panel handlers ignore
        // these programmatic changes even if an assignment throws.
        _loadingNotchPanel = true;
        try
        {
            NotchSizeBox.Text = _selectedNotch.Size.ToString("0.###", CultureInfo.InvariantCulture);
            // The width box shows the default width rather than the notch's width, because slits
            // have a width of 0.
            NotchWidthBox.Text = _settings.DefaultNotchWidthMm.ToString("0.###", CultureInfo.InvariantCulture);
            NotchAngleBox.Text = _selectedNotch.AngleDeg.ToString("0.###", CultureInfo.InvariantCulture);
            NotchInternalBox.IsChecked = _selectedNotch.IsInternal;

            foreach (ComboBoxItem item in NotchTypeBox.Items)
            {
                string? tag = item.Content?.ToString();
                if (string.Equals(tag, "I", StringComparison.OrdinalIgnoreCase))
                {
                    NotchTypeBox.SelectedItem = item;
                    break;
                }
            }
        }
        finally
        {
            _loadingNotchPanel = false;
        }
    }

    private void SyncNotchPanelFromDefaultSettings()
    {
        // Returns early when the combo box field is null, so this can be called before the panel
        // controls exist.
        if (NotchTypeBox is null) return;

        string type = AppSettings.NormalizeNotchType(_settings.DefaultNotchType);
        // A default type that matches no combo item falls back to "I".
        if (!NotchTypeBox.Items.OfType<ComboBoxItem>().Any(i => string.Equals(i.Content?.ToString(), type, StringComparison.OrdinalIgnoreCase)))
            type = "I";

        foreach (ComboBoxItem item in NotchTypeBox.Items)
        {
            if (string.Equals(item.Content?.ToString(), type, StringComparison.OrdinalIgnoreCase))
            {
                NotchTypeBox.SelectedItem = item;
                break;
            }
        }

        NotchSizeBox.Text = _settings.DefaultNotchSizeMm.ToString("0.###", CultureInfo.InvariantCulture);
        NotchWidthBox.Text = _settings.DefaultNotchWidthMm.ToString("0.###", CultureInfo.InvariantCulture);
        NotchAngleBox.Text = _settings.DefaultNotchAngleDeg.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private NotchType CurrentNotchType()
    {
        // With nothing selected the type is read as "V"; the items "I" and "Slit" (in any case)
        // mean a slit, and any other text means V.
        var tag = (NotchTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "V";
        if (string.Equals(tag, "I", StringComparison.OrdinalIgnoreCase) || string.Equals(tag, "Slit", StringComparison.OrdinalIgnoreCase))
            return NotchType.Slit;
        return NotchType.V;
    }

    private void DeleteSelectedNotch_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece is null || _selectedNotch is null || _selectedNotch.Type != NotchType.Slit || !_selectedPiece.Notches.Contains(_selectedNotch))
        {
            ShowSelectINotchMessage();
            return;
        }

        SaveUndoState();
        // The undo state has already been saved, so a failed deletion still leaves one undo step
        // even though nothing changed.
        if (!DeleteNotchAndRestoreProfile(_selectedPiece, _selectedNotch))
        {
            Log(LocalizationService.T("Tacca I non eliminata."));
            return;
        }
        Log(LocalizationService.T("Tacca I selezionata eliminata."));
        _selectedNotch = null;
        _selectedEntity = _selectedPiece;
        Redraw();
    }

    /// <summary>
    /// Picks between the notch's current direction and its reverse by testing one point along each,
    /// at a distance of at least 10 or the notch size. An internal notch takes the direction whose
    /// test point is inside the piece; an external one takes the direction whose test point is
    /// outside. When both or neither point is inside, internal keeps dirA and external takes dirB.
    /// </summary>
    private void OrientNotchToPiece(IsoPiece piece, IsoNotch notch)
    {
        var center = new System.Windows.Point(notch.Position.X, notch.Position.Y);
        double angle = notch.AngleDeg * Math.PI / 180.0;
        var dirA = new System.Windows.Vector(Math.Cos(angle), Math.Sin(angle));
        var dirB = new System.Windows.Vector(-dirA.X, -dirA.Y);
        double testLength = Math.Max(10.0, notch.Size);
        var testA = new System.Windows.Point(center.X + dirA.X * testLength, center.Y + dirA.Y * testLength);
        var testB = new System.Windows.Point(center.X + dirB.X * testLength, center.Y + dirB.Y * testLength);
        bool insideA = IsPointInsidePiece(piece, testA);
        bool insideB = IsPointInsidePiece(piece, testB);

        System.Windows.Vector chosen;
        if (notch.IsInternal)
            chosen = insideA && !insideB ? dirA : !insideA && insideB ? dirB : dirA;
        else
            chosen = !insideA && insideB ? dirA : insideA && !insideB ? dirB : dirB;

        notch.AngleDeg = Math.Atan2(chosen.Y, chosen.X) * 180.0 / Math.PI;
        RebuildNotchGeometry(notch);
    }

    /// <summary>
    /// Aims a slit along one of the two contour normals at its position, using the same
    /// inside/outside rule as OrientNotchToPiece but testing at least 10 or |Size|. If no local
    /// normal is found, the slit is rebuilt from its current angle unchanged.
    /// </summary>
    private void OrientSlitNotchToPiece(IsoPiece piece, IsoNotch notch)
    {
        if (!TryGetLocalContourNormal(piece, notch.Position, out var normalA, out var normalB))
        {
            RebuildSlitNotchGeometry(notch);
            return;
        }

        var center = new System.Windows.Point(notch.Position.X, notch.Position.Y);
        double testLength = Math.Max(10.0, Math.Abs(notch.Size));
        var testA = new System.Windows.Point(center.X + normalA.X * testLength, center.Y + normalA.Y * testLength);
        var testB = new System.Windows.Point(center.X + normalB.X * testLength, center.Y + normalB.Y * testLength);
        bool insideA = IsPointInsidePiece(piece, testA);
        bool insideB = IsPointInsidePiece(piece, testB);

        System.Windows.Point chosen;
        if (notch.IsInternal)
            chosen = insideA && !insideB ? normalA : !insideA && insideB ? normalB : normalA;
        else
            chosen = !insideA && insideB ? normalA : insideA && !insideB ? normalB : normalB;

        notch.AngleDeg = Math.Atan2(chosen.Y, chosen.X) * 180.0 / Math.PI;
        RebuildSlitNotchGeometry(notch);
    }
}
