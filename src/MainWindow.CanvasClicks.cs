/*
 * Implements the butterfly (symmetry-axis) cut commands and the left-button press and release
 * handlers of the cutting canvas. For the butterfly commands, it picks the contour point nearest a
 * symmetry axis, marks half of a contour block as reversed, splits every unsplit piece on a
 * detected axis, rechecks collisions of moved pieces against the rest, and moves the split halves
 * of one group together when the setting asks for it. Canvas_LeftDown tests the active tool modes
 * in a fixed order; a branch that handles the click returns, and otherwise the click falls through
 * to hit-testing, selection and the start of a drag. The press saves the drag start offsets and
 * captures the mouse. Canvas_LeftUp then either finishes a zoom rectangle or validates the dragged
 * piece, snapping it first and moving it back to the saved offsets only when it ended outside the
 * placement area and that is not allowed.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PriveVia.Models;
using PriveVia.Services;
using Microsoft.Win32;
using WpfTextBox = System.Windows.Controls.TextBox;
using DrawingPoint = System.Windows.Point;
using DrawingRect = System.Windows.Rect;
using DrawingSize = System.Windows.Size;
using DrawingColor = System.Windows.Media.Color;
using DrawingBrush = System.Windows.Media.Brush;
using DrawingPen = System.Windows.Media.Pen;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the index of the valid contour point closest to the axis: it compares X with the
    /// axis when vertical is true, otherwise Y. Example with a vertical axis at 50 and points at X
    /// 10, 48 and 53: the distances are 40, 2 and 3, so index 1 wins. The result is -1 when the
    /// contour is empty or holds no valid point.
    /// </summary>
    private int FindBestButterflyStartPoint(IsoPiece piece, bool vertical, double axis)
    {
        double best = double.MaxValue;
        int bestIndex = -1;

        for (
            int i = 0;
            i < piece.Contour.Count;
            i++)
        {
            IsoPoint p = piece.Contour[i];

            // Invalid points are skipped, so they can never become the start point.
            if (!IsValidPoint(p))
            {
                continue;
            }

            double d =
                vertical ?
                Math.Abs(p.X - axis) :
                Math.Abs(p.Y - axis);

            // The comparison is strict, so on equal distances the earliest index is kept.
            if (d < best)
            {
                best = d;
                bestIndex = i;
            }
        }

        return bestIndex;
    }

    // ============================================================
    // DIREZIONE TAGLIO NEL BLOCCO CORRETTO
    // ============================================================

    private void ApplyButterflyDirection(
        IsoPiece piece,
        int startIndex)
    {
        // The list is cleared before any check, so a call that returns early leaves the piece with
        // no reversed segments rather than with reversals left over from a previous call.
        piece.ReversedSegmentIndexes.Clear();

        // The block is a list of segment indexes; the start index must appear in it, or the method
        // stops below.
        var block =
            GetLogicalContourBlock(
                piece,
                startIndex);

        // Blocks with fewer than four entries are left with no reversal.
        if (block.Count < 4)
        {
            return;
        }

        int startPos =
            block.IndexOf(
                startIndex);

        if (startPos < 0)
        {
            return;
        }

        // Integer half of the block, walked forward from the start position with wrap-around.
        // Example: block [10,11,12,13,14,15] with start 15 gives startPos 5 and half 3, so
        // positions 5, 0 and 1 mark segments 15, 10 and 11.
        int half =
            block.Count / 2;

        for (
            int offset = 0;
            offset < half;
            offset++)
        {
            int pos =
                (startPos + offset) %
                block.Count;

            int segmentIndex =
                block[pos];

            // A skipped entry still uses up one of the half slots, so fewer than half of the
            // segments may end up reversed.
            if (segmentIndex < 0)
            {
                continue;
            }

            // Segment i runs from Contour[i] to Contour[i+1], so an index whose end point would be
            // past the contour is ignored.
            if (segmentIndex + 1 >= piece.Contour.Count)
            {
                continue;
            }

            if (!IsValidSegment(
                piece,
                segmentIndex))
            {
                continue;
            }

            piece.ReversedSegmentIndexes.Add(
                segmentIndex);
        }
    }

    /// <summary>
    /// Splits every piece that is not already split on its own detected symmetry axis. One undo
    /// snapshot covers the whole batch.
    /// </summary>
    private void ApplyButterflyCutAll_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_doc == null ||
            _doc.Pieces.Count == 0)
        {
            return;
        }

        SaveUndoState();

        int done = 0;
        int failed = 0;
        int outsideAxisMode = 0;
        var groupsToMark = new List<IsoPiece>();

        // The loop runs over a copy of the list because a split changes _doc.Pieces while the loop
        // runs. The Contains check skips pieces that an earlier split in the same loop has already
        // removed.
        foreach (Models.IsoPiece piece in _doc.Pieces.Where(p=>!p.IsButterflySplit).ToList())
        {
            if (_doc.Pieces.Contains(piece) == false)
            {
                continue;
            }

            // A piece with no usable axis has its butterfly settings and collision flag reset. It
            // is counted as excluded by the axis option and also as failed, so failed is never
            // less than outsideAxisMode.
            if (!TryDetectSymmetryAxisForButterflyAll(piece, out bool vertical, out double axis))
            {
                piece.ButterflyCutEnabled = false;
                piece.SymmetryAxisX = null;
                piece.SymmetryAxisY = null;
                piece.HasCollision = false;
                outsideAxisMode++;
                failed++;
                continue;
            }

            if (ApplyButterflyRealSplitOnAxis(piece, vertical, axis))
            {
                done++;

                if (_selectedPiece != null && !string.IsNullOrWhiteSpace(_selectedPiece.ButterflyGroupId))
                    groupsToMark.AddRange(_doc.Pieces.Where(p => p.IsButterflySplit && p.ButterflyGroupId == _selectedPiece.ButterflyGroupId));
            }
            else
            {
                failed++;
            }
        }

        // After the batch, the debug collision list is emptied under its lock and every piece's
        // collision flag is cleared, so no collision is shown right after the cut.
        RefreshPiecesList();
        lock (_collisionDebugLock) { _collisionDebugInfos.Clear(); }
        foreach (var piece in _doc.Pieces) piece.HasCollision = false;
        // The log reports the three counters together with the axis-mode setting in normalized
        // form.
        Log($"Taglio a farfalla applicato a tutti: {done} pezzi divisi, {failed} non riusciti, {outsideAxisMode} esclusi dall'asse opzioni. Asse opzioni={AppSettings.NormalizeButterflyCutAllAxisMode(_settings?.ButterflyCutAllAxisMode)}.");
        Redraw();
    }

    /// <summary>
    /// Recomputes collision flags only for the given pieces. The input is first filtered to
    /// non-null pieces still in the document, without duplicates. A full UpdateAllCollisions runs
    /// only when nothing usable remains.
    /// </summary>
    private void UpdateCollisionsAfterButterflyCutAll(IEnumerable<IsoPiece> transformedPieces)
    {
        if (_doc == null)
        {
            return;
        }

        // Importante: dopo --cutAll NON usare mai UpdateAllCollisions(),
        // perche' padre ed eredi sono vicini/incastrati e verrebbero segnalati
        // erroneamente come collisione + post-serrage.
        // Qui ricalcoliamo solo le nuove geometrie riposizionate e le confrontiamo
        // con tutti i pezzi presenti, escludendo esclusivamente l'accoppiamento
        // farfalla interno origine/erede.
        lock (_collisionDebugLock)
        {
            _collisionDebugInfos.Clear();
        }

        foreach (var p in _doc.Pieces)
        {
            p.HasCollision = false;
        }

        List<IsoPiece> changed =
            transformedPieces == null
                ? new List<IsoPiece>()
                : transformedPieces
                    .Where(p => p != null && _doc.Pieces.Contains(p))
                    .Distinct()
                    .ToList();

        // Reached with a null or empty input, or when none of the given pieces is still in the
        // document.
        if (changed.Count == 0)
        {
            UpdateAllCollisions();
            return;
        }

        var changedSet =
            new HashSet<IsoPiece>(changed);

        // The tolerance is never below 0.5 mm. A setting of 0.2 gives 0.5, a setting of 1.2 gives
        // 1.2, and missing settings give 0.5.
        double tol =
            Math.Max(0.5, _settings?.CollisionToleranceMm ?? 0.5);

        // The grid holds only the unchanged pieces, so changed pieces are tested against them and
        // not against each other.
        var grid =
            new CollisionSpatialGrid(tol);

        foreach (var p in _doc.Pieces)
        {
            if (p == null || changedSet.Contains(p))
            {
                continue;
            }

            grid.Insert(
                p,
                ComputePieceBoundsWorld(p));
        }

        foreach (var changedPiece in changed)
        {
            // Being outside the placement area flags the piece even when nothing overlaps it.
            if (PieceOutsidePlacementAreaManualStrict(changedPiece))
            {
                changedPiece.HasCollision = true;
            }

            var changedBounds =
                ComputePieceBoundsWorld(changedPiece);

            // The grid returns only nearby candidates for the changed bounds. Halves of the same
            // butterfly group are skipped, because they sit interlocked by design.
            foreach (var other in grid.Query(changedBounds, tol))
            {
                if (other == null ||
                    AreSameButterflyPair(changedPiece, other))
                {
                    continue;
                }

                // Any one of the four tests counts as a collision. Evaluation stops at the first
                // test that returns true.
                bool realCollision =
                    PiecesOverlap(changedPiece, other) ||
                    HasFinalHardAreaOverlap(changedPiece, other, 0.01) ||
                    HasSignedPenetrationOverlap(changedPiece, other, 0.01) ||
                    HasManualStrictEdgePenetrationOverlap(changedPiece, other);

                // Both pieces are flagged. Flags are only set here, after the reset above, so a
                // piece stays flagged once any neighbour hits it.
                if (realCollision)
                {
                    changedPiece.HasCollision = true;
                    other.HasCollision = true;
                }
            }
        }
    }

    /// <summary>
    /// Turns off the butterfly option and clears both axes on the selected piece only. Pieces
    /// already split keep their split state.
    /// </summary>
    private void DisableButterfly_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_selectedPiece == null)
        {
            return;
        }

        SaveUndoState();

        _selectedPiece.ButterflyCutEnabled = false;
        _selectedPiece.SymmetryAxisX = null;
        _selectedPiece.SymmetryAxisY = null;

        Log("Taglio a farfalla disattivato: " + _selectedPiece.Name);
        Redraw();
    }

    /// <summary>
    /// Clears the option and axes on every piece that has it enabled. The undo snapshot is taken
    /// even when no piece has it, and the count includes only the pieces that changed.
    /// </summary>
    private void DisableButterflyAll_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_doc == null)
        {
            return;
        }

        SaveUndoState();

        int count = 0;

        foreach (Models.IsoPiece piece in _doc.Pieces)
        {
            if (!piece.ButterflyCutEnabled)
            {
                continue;
            }

            piece.ButterflyCutEnabled = false;
            piece.SymmetryAxisX = null;
            piece.SymmetryAxisY = null;
            count++;
        }

        Log($"Taglio a farfalla disattivato su {count} pezzi.");
        Redraw();
    }

    /// <summary>
    /// Two pieces belong together only when both are split and share the same non-blank group id.
    /// Null pieces, or blank ids, never match, so unrelated split pieces without an id are not
    /// treated as partners.
    /// </summary>
    private bool AreSameButterflyPair(
        IsoPiece a,
        IsoPiece b)
    {
        if (a == null || b == null)
        {
            return false;
        }

        return a.IsButterflySplit &&
               b.IsButterflySplit &&
               !string.IsNullOrWhiteSpace(
                   a.ButterflyGroupId) &&
               a.ButterflyGroupId ==
               b.ButterflyGroupId;
    }

    /// <summary>
    /// Relative move. When the lock setting is on and the piece is a split piece with a group id,
    /// the same dx and dy go to every split piece with that id, the piece itself included, so the
    /// halves keep their relative placement.
    /// </summary>
    private void MovePieceWithButterflyPair(
        IsoPiece piece,
        double dx,
        double dy)
    {
        if (_doc == null || piece == null)
        {
            return;
        }

        if (_settings.LockButterflyPairsMoveTogether &&
            piece.IsButterflySplit &&
            !string.IsNullOrWhiteSpace(piece.ButterflyGroupId))
        {
            var group =
                _doc.Pieces
                    .Where(p => p.IsButterflySplit &&
                                p.ButterflyGroupId ==
                                piece.ButterflyGroupId)
                    .ToList();

            foreach (var p in group)
            {
                p.OffsetX += dx;
                p.OffsetY += dy;
            }
        }
        else
        {
            piece.OffsetX += dx;
            piece.OffsetY += dy;
        }
    }

    /// <summary>
    /// Turns the absolute target into a delta from the piece's current offset and applies that
    /// delta to the whole group. Example: piece at (120,40), target (100,40), so dx is -20 and a
    /// partner at (220,40) moves to (200,40). Without the group lock, only this piece is set to the
    /// target.
    /// </summary>
    private void RestoreButterflyMove(
        IsoPiece piece,
        double targetX,
        double targetY)
    {
        if (_doc == null || piece == null)
        {
            return;
        }

        double dx =
            targetX - piece.OffsetX;

        double dy =
            targetY - piece.OffsetY;

        if (_settings.LockButterflyPairsMoveTogether &&
            piece.IsButterflySplit &&
            !string.IsNullOrWhiteSpace(piece.ButterflyGroupId))
        {
            var group =
                _doc.Pieces
                    .Where(p => p.IsButterflySplit &&
                                p.ButterflyGroupId ==
                                piece.ButterflyGroupId)
                    .ToList();

            foreach (var p in group)
            {
                p.OffsetX += dx;
                p.OffsetY += dy;
            }
        }
        else
        {
            piece.OffsetX =
                targetX;

            piece.OffsetY =
                targetY;
        }
    }

    // ============================================================
    // MISURA
    // ============================================================
    private void Measure_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Other modes are cancelled first, so Canvas_LeftDown does not hand the next clicks to a
        // branch checked before the measure branch. Clearing both points makes the next click the
        // first point.
        CancelActiveModes();

        _measureMode =
            true;

        _measureStart = null;
        _measureEnd = null;

        Log(LocalizationService.T("Misura attiva: clicca primo punto e secondo punto."));
        Redraw();
    }

    // ============================================================
    // CLICK CANVAS
    // ============================================================
    private void Canvas_LeftDown(
        object sender,
        MouseButtonEventArgs e)
    {
        // A double click zooms only when it lands on a piece. Otherwise it falls through and is
        // handled like a single click.
        if (e.ClickCount == 2)
        {
            var zoomScreenPoint = e.GetPosition(CutCanvas);
            var zoomWorldPoint = ScreenToWorld(zoomScreenPoint);
            var zoomHit = HitTest(zoomWorldPoint);

            if (zoomHit.Item1 != null)
            {
                ZoomToPiece(zoomHit.Item1);
                e.Handled = true;
                return;
            }
        }

        // The rectangle is kept in screen coordinates, and the end starts equal to the start, so a
        // click without movement gives an empty rectangle. Capturing the mouse makes the release
        // reach Canvas_LeftUp, which completes the zoom.
        if (_zoomWindowMode)
        {
            _zoomWindowStart = e.GetPosition(CutCanvas);
            _zoomWindowEnd = _zoomWindowStart;
            CutCanvas.CaptureMouse();
            e.Handled = true;
            return;
        }

        // Gives keyboard focus to the canvas, so key input after a click goes to it.
        CutCanvas.Focus();
        System.Windows.Input.Keyboard.Focus(CutCanvas);

        // _lastMouse stores the screen position; worldPoint is derived from it further down.
        _lastMouse =
            e.GetPosition(CutCanvas);

        System.Windows.Point screen =
            e.GetPosition(CutCanvas);

        // From here on, the mode branches are checked in a fixed order. A branch that uses the
        // click returns, so an earlier mode takes precedence. A branch that cannot use the click
        // may let it fall through to later checks and to selection.
        System.Windows.Point world =
            ScreenToWorld(screen);

        // INSERISCI PUNTO
        if (_currentMode ==
            EditorMode.InsertPoint)
        {
            // On success the editor goes back to no mode. On failure InsertPoint stays active so
            // the user can click again.
            bool ok =
                InsertPointOnSelectedPiece(
                    world);

            if (ok)
            {
                _currentMode =
                    EditorMode.None;

                Log(
                    "Punto inserito correttamente sul profilo.");
            }
            else
            {
                Log(
                    "Clicca più vicino al contorno del pezzo.");
            }

            Redraw();

            return;
        }

        // ELIMINA PUNTO
        if (_currentMode == EditorMode.DeletePoint)
        {
            // Same pattern as inserting: the mode ends only when a point was actually deleted.
            bool ok = DeletePointOnSelectedPiece(world);

            if (ok)
            {
                _currentMode = EditorMode.None;
                Log(LocalizationService.T("Punto eliminato: il profilo è stato rettificato tra i due punti adiacenti."));
            }
            else
            {
                Log(LocalizationService.T("Clicca più vicino al punto del profilo da eliminare."));
            }

            Redraw();
            return;
        }

        System.Windows.Point screenPoint = _lastMouse;
        System.Windows.Point worldPoint = ScreenToWorld(screenPoint);

        // Any of these internal-line tool flags sends the click to the HPGL tool handler and ends
        // processing, before notch, measure and selection handling.
        if (_hpglSmartDisableInternalLineMode1016D ||
            _hpglMarkGrainlineMode1016D || _hpglUnmarkGrainlineMode1016D || _hpglExportIsoSimilarInternalLineMode1016E)
        {
            ApplyHpglInternalLineToolClick1016D(worldPoint);
            return;
        }

        // V / TACCA RICONOSCIUTA DA LIBRERIA
        // Deve stare prima del vecchio "Aggiungi tacca": così il click sul
        // picciolo/apice di una V profonda 1 mm non viene confuso con un click
        // sul bordo del pezzo o con una misura da cambiare.
        if (_markExistingVVertexMode && _selectedPiece != null)
        {
            // The click is converted to piece-local coordinates by subtracting the piece offset.
            var localPoint = new System.Windows.Point(
                worldPoint.X - _selectedPiece.OffsetX,
                worldPoint.Y - _selectedPiece.OffsetY);
            // The tolerance is 11 screen pixels turned into world units and clamped to 0.6–8.
            // Scale 2 gives 5.5, scale 1 gives 11, clamped to 8, and scale 20 gives 0.55, raised
            // to 0.6. The Max stops a division by zero.
            double tol = Math.Clamp(11.0 / Math.Max(_scale, 0.001), 0.6, 8.0);

            if (PriveVia.Services.VNotchRecognitionService.TryBuildManualMarkerAtVertex(
                    _selectedPiece,
                    localPoint,
                    tol,
                    out IsoNotch markedNotch))
            {
                // The undo snapshot is taken only after a marker is built, so a missed click adds
                // no undo entry, and the mode stays on for another try.
                SaveUndoState();

                _selectedPiece.Notches.Add(markedNotch);
                _selectedNotch = markedNotch;
                _selectedEntity = markedNotch;
                _markExistingVVertexMode = false;

                LoadSelectedNotchToPanel();
                Log(string.Format(CultureInfo.CurrentCulture, LocalizationService.T("Tacca V marcata manualmente: profondità {0:0.###} mm, larghezza {1:0.###} mm."), markedNotch.Size, markedNotch.Width));
                Redraw();
                UpdateSelectionText();
            }
            else
            {
                Log(LocalizationService.T("Vertice non valido o già marcato: clicca più vicino all'apice della V."));
            }

            return;
        }

        // TACCA
        if (_addNotchMode &&
            _selectedPiece != null)
        {
            // A deep copy of the contour is made before a point is inserted, so it can be put back
            // if carving the V fails.
            var oldContour =
                _selectedPiece.Contour
                    .Select(p => new IsoPoint(p.X, p.Y))
                    .ToList();

            SaveUndoState();

            int insertedIndex =
                InsertContourPointOnNearestSegment(
                    _selectedPiece,
                    worldPoint);

            // The mode stays on, so the user can click nearer to the contour.
            if (insertedIndex < 0)
            {
                Log("Nessun segmento contorno vicino trovato.");
                return;
            }

            // The notch is placed on the newly inserted contour point.
            IsoPoint contourPoint =
                _selectedPiece.Contour[insertedIndex];

            // Box values are used only when no pending values exist. Size and width must parse and
            // be positive, or the defaults are used; the angle accepts any parsed value, zero or
            // negative included.
            bool ok =
                TryParseDouble(
                    NotchSizeBox.Text,
                    out double size);

            bool ok2 =
                TryParseDouble(
                    NotchWidthBox.Text,
                    out double width);

            bool ok3 =
                TryParseDouble(
                    NotchAngleBox.Text,
                    out double angle);

            // Pending values replace every box reading, the internal flag included. Example
            // without pending values: a size box holding text that does not parse falls back to
            // DefaultNotchSizeMm.
            var n =
                new IsoNotch
                {
                    Position =
                        new IsoPoint(
                            contourPoint.X,
                            contourPoint.Y),

                    Type =
                        _hasPendingNotchValues
                            ? _pendingNotchType
                            : CurrentNotchType(),

                    Size =
                        _hasPendingNotchValues
                            ? _pendingNotchSize
                            : ok && size > 0
                                ? size
                                : _settings.DefaultNotchSizeMm,

                    Width =
                        _hasPendingNotchValues
                            ? _pendingNotchWidth
                            : ok2 && width > 0
                                ? width
                                : _settings.DefaultNotchWidthMm,

                    AngleDeg =
                        _hasPendingNotchValues
                            ? _pendingNotchAngle
                            : ok3
                                ? angle
                                : _settings.DefaultNotchAngleDeg,

                    IsInternal =
                        _hasPendingNotchValues
                            ? _pendingNotchInternal
                            : NotchInternalBox.IsChecked == true
                };

            // Slits are only oriented. Every other type is oriented and then carved into the
            // contour.
            if (n.Type == NotchType.Slit)
            {
                OrientSlitNotchToPiece(_selectedPiece, n);
            }
            else
            {
                OrientNotchToPiece(
                    _selectedPiece,
                    n);

                bool carved =
                    InsertVNotchIntoContour(
                    _selectedPiece,
                    n,
                    n.Width,
                    n.Size);

                // On failure the saved contour is restored, which also removes the inserted point.
                // The collision geometry is invalidated, and the notch is not added.
                if (!carved)
                {
                    _selectedPiece.Contour.Clear();

                    foreach (var oldPoint in oldContour)
                    {
                        _selectedPiece.Contour.Add(oldPoint);
                    }

                    _selectedPiece.InvalidateCollisionGeometry();

                    Log(LocalizationService.T("Impossibile incidere la tacca V nel profilo selezionato."));
                    Redraw();
                    return;
                }
            }

            // Fondamentale:
            // registra davvero la tacca nel modello,
            // cosi salvataggio, generatori e finestra Tacche la leggono.
            _selectedPiece.Notches.Add(n);

            // The new notch becomes the selection and is loaded into the panel. Clearing the add
            // mode and pending values means the next notch reads the boxes again.
            _selectedEntity = n;
            _selectedNotch = n;
            LoadSelectedNotchToPanel();

            _addNotchMode = false;
            _hasPendingNotchValues = false;

            Log(
                (
                    n.Type == NotchType.VNotch ?
                    string.Format(CultureInfo.CurrentCulture, LocalizationService.T("Tacca V aggiunta e incisa nel profilo: indice {0}."), insertedIndex) :
                    string.Format(CultureInfo.CurrentCulture, LocalizationService.T("Tacca I aggiunta creando punto contorno: indice {0}."), insertedIndex)
                ) +
                $" {n.Size:0.###} x {n.Width:0.###} mm.");

            Redraw();
            return;
        }

        // MISURA
        if (_measureMode)
        {
            // Two-click state: the first click stores the start, the second stores the end and
            // computes the straight distance. Example: (0,0) to (30,40) gives 50 mm.
            if (_measureStart == null)
            {
                _measureStart =
                    worldPoint;

                _measureEnd =
                    null;

                Log(
                    string.Format(CultureInfo.CurrentCulture, LocalizationService.T("Primo punto misura: X{0:0.###} Y{1:0.###}"),
                        worldPoint.X,
                        worldPoint.Y));

                Redraw();

                return;
            }
            else
            {
                _measureEnd =
                    worldPoint;

                double dx =
                    _measureEnd.Value.X -
                    _measureStart.Value.X;

                double dy =
                    _measureEnd.Value.Y -
                    _measureStart.Value.Y;

                double dist =
                    Math.Sqrt(
                        dx * dx +
                        dy * dy);

                Log(
                    string.Format(CultureInfo.CurrentCulture, LocalizationService.T("Misura: {0:0.###} mm"),
                        dist));

                Redraw();

                // Runs queued work at Render priority or higher before continuing, so the redrawn
                // measurement is on screen before the modal window opens.
                Dispatcher.Invoke(
                    () => { },
                    System.Windows.Threading.DispatcherPriority.Render);

                var measureWindow =
                    new MeasurementResultWindow(dist)
                    {
                        Owner = this
                    };

                // ShowDialog blocks until the window closes. The mode and points are cleared only
                // afterwards, so the measurement stays drawn while the result is shown.
                measureWindow.ShowDialog();

                _measureMode = false;
                _measureStart = null;
                _measureEnd = null;

                Redraw();

                return;
            }
        }

        // TAGLIO PEZZO
        if (_splitPieceMode &&
            _selectedPiece != null)
        {
            // First click stores a contour index; the second must differ from it. A repeat of the
            // same index keeps the mode and the first point.
            int idx =
                FindNearestContourPoint(
                    _selectedPiece,
                    worldPoint);

            if (idx < 0)
            {
                Log("Nessun punto contorno vicino trovato.");
                return;
            }

            if (_splitStartIndex == null)
            {
                _splitStartIndex = idx;

                Log(
                    $"Primo punto taglio scelto: {idx}. Ora clicca il secondo punto.");

                return;
            }

            int startIdx =
                idx;

            int endIdx =
                _splitStartIndex.Value;

            if (startIdx == endIdx)
            {
                Log(
                    "Il secondo punto deve essere diverso dal primo.");

                return;
            }

            // The split receives the first stored index and then the one just clicked.
            SplitSelectedPiece(
                _selectedPiece,
                _splitStartIndex.Value,
                startIdx);

            _splitPieceMode = false;
            _splitStartIndex = null;

            Redraw();

            return;
        }

        
        // GUIDED REVERSE SEGMENT
        if (_reverseSegmentGuidedMode)
        {
            // Two clicks pick a start and an end segment. They are stored as pending values for a
            // later reverse command, and the mode ends. A miss on either click cancels the mode.
            if (_selectedPiece is null)
            {
                Log("Seleziona prima un pezzo.");
                _reverseSegmentGuidedMode = false;
                return;
            }

            int guidedSegIdx = FindNearestSegmentIndex(_selectedPiece, worldPoint);

            if (_reverseStartIndex == null)
            {
                if (guidedSegIdx < 0)
                {
                    Log("Nessun segmento iniziale vicino.");
                    _reverseSegmentGuidedMode = false;
                    return;
                }

                _reverseStartIndex = guidedSegIdx;
                Log($"Segmento iniziale scelto: {guidedSegIdx}. Ora clicca il segmento finale.");
                return;
            }

            if (_reverseEndIndex == null)
            {
                if (guidedSegIdx < 0)
                {
                    Log("Nessun segmento finale vicino.");
                    _reverseSegmentGuidedMode = false;
                    _reverseStartIndex = null;
                    return;
                }

                _reverseEndIndex = guidedSegIdx;

                _pendingReverseStartSeg = _reverseStartIndex.Value;
                _pendingReverseEndSeg = _reverseEndIndex.Value;

                _reverseStartIndex = null;
                _reverseEndIndex = null;
                _reverseSegmentGuidedMode = false;

                Log($"Tratto scelto da segmento {_pendingReverseStartSeg} a {_pendingReverseEndSeg}. Premi Inverti percorso A oppure B.");
                return;
            }
        }

// GUIDED DISABLE SEGMENT
        if (_disableSegmentGuidedMode)
        {
            // Three clicks: start point, end point, then a click on the side of the contour to
            // disable. That third point is passed as the guide. A miss on the first or second
            // click cancels the mode.
            if (_selectedPiece is null)
            {
                Log("Seleziona prima un pezzo.");
                _disableSegmentGuidedMode = false;
                _guidedStartIndex = null;
                _guidedEndIndex = null;
                return;
            }

            int guidedIdx = FindNearestContourPoint(_selectedPiece, worldPoint);

            if (_guidedStartIndex == null)
            {
                if (guidedIdx < 0)
                {
                    Log("Nessun punto iniziale vicino. Funzione annullata.");
                    _disableSegmentGuidedMode = false;
                    return;
                }

                _guidedStartIndex = guidedIdx;
                Log($"Punto iniziale scelto: {guidedIdx}. Ora clicca il punto finale.");
                return;
            }

            if (_guidedEndIndex == null)
            {
                if (guidedIdx < 0)
                {
                    Log("Nessun punto finale vicino. Funzione annullata.");
                    _disableSegmentGuidedMode = false;
                    _guidedStartIndex = null;
                    return;
                }

                _guidedEndIndex = guidedIdx;
                Log($"Punto finale scelto: {guidedIdx}. Ora clicca dal lato del tratto da disattivare.");
                return;
            }

            // The undo snapshot is taken only on the third click, when the contour actually
            // changes.
            SaveUndoState();
            DisableRangeByGuidePoint(_selectedPiece, _guidedStartIndex.Value, _guidedEndIndex.Value, worldPoint);

            _guidedStartIndex = null;
            _guidedEndIndex = null;
            _disableSegmentGuidedMode = false;

            _selectedEntity = _selectedPiece;
            Log("Funzione tratto guidato terminata.");
            Redraw();
            return;
        }

        // DISABLE SEGMENT RANGE
        if (_disableSegmentRangeMode &&
            _selectedPiece != null)
        {
            // Two clicks choose the first and last points. The range is disabled going clockwise
            // from the first click to the second.
            int idx =
                FindNearestContourPoint(
                    _selectedPiece,
                    worldPoint);

            if (idx < 0)
            {
                Log("Nessun punto contorno vicino trovato.");
                return;
            }

            if (_rangeStartIndex == null)
            {
                _rangeStartIndex = idx;

                Log(
                    $"Punto iniziale tratto: {idx}. Ora clicca il punto finale.");

                return;
            }

            SaveUndoState();

            DisableClockwiseSegmentRange(
                _selectedPiece,
                _rangeStartIndex.Value,
                idx);

            Log(
                $"Tratto disattivato in senso orario da punto {_rangeStartIndex.Value} a punto {idx}.");

            _rangeStartIndex = null;
            _disableSegmentRangeMode = false;

            Redraw();

            return;
        }

        // DISABLE / ENABLE SEGMENT
        if ((_disableSegmentMode || _enableSegmentMode) &&
            _selectedPiece != null)
        {
            // A single click toggles one segment. Disabling checks Contains so the index is not
            // stored twice; enabling an index that is not in the list changes nothing. On a miss
            // the mode stays active.
            int segIdx =
                FindNearestSegmentIndex(
                    _selectedPiece,
                    worldPoint);

            if (segIdx >= 0)
            {
                SaveUndoState();

                if (_disableSegmentMode)
                {
                    if (!_selectedPiece.DisabledSegmentIndexes.Contains(segIdx))
                    {
                        _selectedPiece.DisabledSegmentIndexes.Add(segIdx);
                    }

                    Log(
                        $"Segmento {segIdx} disattivato dal taglio.");
                }
                else
                {
                    _selectedPiece.DisabledSegmentIndexes.Remove(segIdx);

                    Log(
                        $"Segmento {segIdx} riattivato al taglio.");
                }

                _disableSegmentMode = false;
                _enableSegmentMode = false;
                Redraw();
                return;
            }
            else
            {
                Log("Nessun segmento vicino trovato.");
                return;
            }
        }

        // START POINT
        if (_waitingStartPoint &&
            _selectedPiece != null)
        {
            // When no point is found, the mode stays waiting and the click falls through to the
            // hole-base and selection handling below.
            int idx =
                FindNearestContourPoint(
                    _selectedPiece,
                    worldPoint);

            if (idx >= 0)
            {
                SaveUndoState();

                _selectedPiece.StartPointIndex =
                    idx;

                _waitingStartPoint =
                    false;

                Log(
                    $"Nuovo punto start taglio impostato: indice {idx}");

                Redraw();

                return;
            }
        }

        // =====================================================
        // PUNTO BASE FORO
        // =====================================================
        if (_waitingHoleBasePoint)
        {
            // A hole base needs a selected piece; without one the mode is cancelled.
            if (_selectedPiece is null)
            {
                _waitingHoleBasePoint = false;
                _holeBasePoint = null;
                Log(LocalizationService.T("Seleziona prima un pezzo."));
                Redraw();
                return;
            }

            // The clicked world point becomes the base, and the offset boxes are reset to 0, so by
            // default the hole sits on the clicked point until Insert is pressed.
            _holeBasePoint = worldPoint;
            HoleXBox.Text = "0";
            HoleYBox.Text = "0";
            _waitingHoleBasePoint = false;
            Log(string.Format(CultureInfo.CurrentCulture, LocalizationService.T("Punto base foro acquisito: X{0:0.###} Y{1:0.###}. Imposta offset e diametro, quindi premi Inserisci."), worldPoint.X, worldPoint.Y));
            Redraw();
            return;
        }

        // Item1 is the piece that was hit; Item2 is a sub-entity such as a notch, or null.
        var hit = HitTest(worldPoint);

        if (hit.Item1 != null)
        {
            // Ctrl or Shift toggles the hit piece in the list selection. The current piece becomes
            // the hit piece if it is still selected, otherwise the last remaining selected piece,
            // or null. An additive click never starts a drag.
            bool additive =
                (System.Windows.Input.Keyboard.Modifiers &
                 (ModifierKeys.Control | ModifierKeys.Shift)) != 0;

            if (additive)
            {
                if (PiecesList.SelectedItems.Contains(hit.Item1))
                {
                    PiecesList.SelectedItems.Remove(hit.Item1);
                }
                else
                {
                    PiecesList.SelectedItems.Add(hit.Item1);
                }

                _selectedPiece = PiecesList.SelectedItems.Contains(hit.Item1)
                    ? hit.Item1
                    : PiecesList.SelectedItems.OfType<Models.IsoPiece>().LastOrDefault();
                _selectedEntity = _selectedPiece;
                _selectedNotch = null;
                _dragPiece = false;

                UpdateSelectionText();
                Redraw();
                return;
            }

            // A plain click replaces the list selection with the hit piece.
            PiecesList.UnselectAll();
            _selectedPiece = hit.Item1;
            PiecesList.SelectedItem = hit.Item1;

            _selectedEntity =
                hit.Item2 ?? hit.Item1;

            _selectedNotch =
                _selectedEntity as IsoNotch;

            if (_selectedNotch != null)
            {
                LoadSelectedNotchToPanel();
            }

            // A drag starts only when the piece itself was hit, not a notch, and the piece is not
            // locked.
            _dragPiece =
                _selectedEntity is IsoPiece movable &&
                !movable.Locked;

            // The start offsets are what Canvas_LeftUp restores to, and the start state records
            // whether the group already had a problem. The dragged flag starts false, so
            // Canvas_LeftUp validates only if the piece actually moves.
            if (_dragPiece && _selectedPiece != null)
            {
                _dragStartOffsetX = _selectedPiece.OffsetX;
                _dragStartOffsetY = _selectedPiece.OffsetY;
                _dragLastGoodOffsetX = _selectedPiece.OffsetX;
                _dragLastGoodOffsetY = _selectedPiece.OffsetY;
                _dragStartedInvalid = MovingButterflyGroupHasRealProblem(_selectedPiece);
                _pieceWasDragged =
                    false;
            }

            if (_dragPiece)
            {
                // The undo snapshot is taken on press, before any movement, so undo returns the
                // piece to where the drag began.
                SaveUndoState(keepAutoNestBase: true);
            }

            // The mouse is captured for every hit, dragging or not; Canvas_LeftUp releases it.
            CutCanvas.CaptureMouse();

            UpdateSelectionText();
            Redraw();
        }
        else
        {
            // A click on empty space clears the selected entity, the notch and any measurement,
            // but leaves _selectedPiece and the list selection as they are.
            _selectedEntity = null;
            _selectedNotch = null;
            _dragPiece = false;
            _measureMode = false;
            _measureStart = null;
            _measureEnd = null;
            Redraw();
        }
    }

    // ============================================================
    // RILASCIO CLICK CANVAS
    // ============================================================
    private void Canvas_LeftUp(
        object sender,
        MouseButtonEventArgs e)
    {
        // Zoom-window mode lasts for one rectangle; it is turned off before zooming to the points
        // recorded on press.
        if (_zoomWindowMode)
        {
            _zoomWindowMode = false;
            CutCanvas.ReleaseMouseCapture();
            ZoomToWindow(_zoomWindowStart, _zoomWindowEnd);
            Redraw();
            e.Handled = true;
            return;
        }

        // Validation runs only when a drag actually moved the piece.
        if (_dragPiece &&
            _selectedPiece != null &&
            _pieceWasDragged)
        {
            // Snapping happens first, so every check below tests the snapped position.
            ApplySnapAfterMove(_selectedPiece);

            bool manualVisualProblem =
                MovingButterflyGroupHasManualVisualProblem858(
                    _selectedPiece);

            bool specialInternalKeepOut =
                false;

            bool outsideArea =
                MovingButterflyGroupOutsidePlacementAreaManualStrict(
                    _selectedPiece);

            bool exactBuffer =
                MovingButterflyGroupViolatesExactManualBuffer(
                    _selectedPiece,
                    GetManualPlacementBufferMm());

            bool anyManualControlFailed =
                manualVisualProblem ||
                specialInternalKeepOut ||
                outsideArea ||
                exactBuffer;

            // Only one case moves the piece back: it ended outside the placement area and that is
            // not allowed. Example: a piece dragged from (100,50) off the sheet returns to
            // (100,50), and its group partners shift by the same delta. Every other failure keeps
            // the new position and only logs the reasons.
            if (anyManualControlFailed)
            {
                if (outsideArea && !_settings.AllowPiecesOutsidePlacementArea)
                {
                    RestoreButterflyMove(
                        _selectedPiece,
                        _dragStartOffsetX,
                        _dragStartOffsetY);

                    Log("Spostamento bloccato: " + _selectedPiece.Name + " fuori dal materasso.");
                }
                else
                {
                    var reasons = new List<string>();

                    if (manualVisualProblem)
                    {
                        reasons.Add("collisione");
                    }

                    if (outsideArea)
                    {
                        reasons.Add("fuori-materasso");
                    }

                    if (specialInternalKeepOut)
                    {
                        reasons.Add("pezzo-speciale-interno");
                    }

                    if (exactBuffer)
                    {
                        reasons.Add($"buffer<{GetManualPlacementBufferMm():0.###}mm");
                    }

                    string vReason =
                        reasons.Count > 0
                            ? string.Join(",", reasons)
                            : "non-valida";

                    Log(
                        "PATCH 860 DRAG MOUSE: posizione mantenuta senza popup; " +
                        "piece=" + _selectedPiece.Name + "; " +
                        "reason=" + vReason + "; " +
                        "overlay=visual-only-pair-target.");
                }
            }

            // These run whether or not the position was restored.
            UpdateVisualCollisionOverlayAfterFreeDrag859(_selectedPiece);
            OnPiecePlacementChanged();
            Redraw();
        }

        // The drag state is reset and capture released on every release, which also frees the
        // capture taken on a click that did not drag.
        _dragPiece = false;
        _pieceWasDragged = false;
        _dragStartedInvalid = false;
        CutCanvas.ReleaseMouseCapture();
    }
}
