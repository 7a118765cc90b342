/*
 * This partial window class builds status-bar text, runs the help, support, backup and licence
 * menu actions, and rotates or mirrors pattern pieces. Piece geometry is stored in local
 * coordinates, and world positions are obtained by adding OffsetX and OffsetY. The document-size
 * text is cached against bounds, scale and language, and SetStatusTextIfChanged skips writes of
 * identical strings. Rotation and flips overwrite the piece's points around a centre taken from
 * its world bounds and shifted back into local coordinates. Layout flips compute every target
 * centre first, then flip and move each piece, and FinishFlipOperation refreshes collisions,
 * placement, shelf, drawing and selection text in that order.
 */
using Microsoft.Win32;
using PriveVia.Models;
using PriveVia.Services;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;


namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Yields each contour point shifted into world coordinates by the piece offset. Points
    /// rejected by IsValidPoint are dropped, so the result can have fewer vertices than the
    /// contour.
    /// </summary>
    private IEnumerable<Point> GetWorldVertices(IsoPiece piece)
    {
        foreach (var p in piece.Contour)
        {
            if (!IsValidPoint(p))
                continue;
            yield return new Point(p.X + piece.OffsetX, p.Y + piece.OffsetY);
        }
    }

    /// <summary>
    /// Yields consecutive contour pairs as world segments. No closing segment from the last point
    /// back to the first is produced, and a contour with fewer than two points yields nothing. A
    /// pair with an invalid endpoint is skipped, so an invalid point splits the outline into
    /// separate runs.
    /// </summary>
    private IEnumerable<(Point a, Point b)> GetWorldSegments(IsoPiece piece)
    {
        for (int i = 1; i < piece.Contour.Count; i++)
        {
            var a = piece.Contour[i - 1];
            var b = piece.Contour[i];
            if (!IsValidPoint(a) || !IsValidPoint(b))
                continue;
            yield return (new Point(a.X + piece.OffsetX, a.Y + piece.OffsetY), new Point(b.X + piece.OffsetX, b.Y + piece.OffsetY));
        }
    }

    /// <summary>
    /// Projects p onto the line through a and b and clamps the parameter t to [0,1]. For example,
    /// with a=(0,0) and b=(10,0), p=(4,3) gives t=0.4 and returns (4,0), while p=(15,2) gives
    /// t=1.5, which is clamped to 1 and returns (10,0).
    /// </summary>
    private static Point ClosestPointOnSegment(Point p, Point a, Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // A segment whose squared length is under 1e-6 is treated as a point, which avoids
        // dividing by a near-zero len2.
        if (len2 < 1e-6)
            return a;
        var t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
        t = Math.Max(0, Math.Min(1, t));
        return new Point(a.X + dx * t, a.Y + dy * t);
    }

    private void UpdateDocumentSizeText(Rect bounds)
    {
        // The document counts as having pieces only when it exists, holds at least one piece and
        // the passed bounds are not empty.
        var hasPieces = _doc != null && _doc.Pieces.Count > 0 && !bounds.IsEmpty;
        // A missing settings object maps to an empty language, so the cache comparison below still
        // has a non-null value to compare.
        var language = _settings?.Language ?? string.Empty;

        // Returns early when every input matches the previous call. Language is part of the key
        // because the labels are translated. Bounds are compared only when pieces exist, so
        // repeated empty-state calls hit the cache even when their bounds differ.
        if (_documentSizeStatusCacheValid &&
            _documentSizeStatusHasBounds == hasPieces &&
            (!hasPieces || _documentSizeStatusBounds.Equals(bounds)) &&
            _documentSizeStatusScale.Equals(_importScale) &&
            string.Equals(_documentSizeStatusLanguage, language, StringComparison.Ordinal))
        {
            return;
        }

        // The cache key is stored before the text is written, so the next call with the same
        // inputs does no work.
        _documentSizeStatusCacheValid = true;
        _documentSizeStatusHasBounds = hasPieces;
        _documentSizeStatusBounds = bounds;
        _documentSizeStatusScale = _importScale;
        _documentSizeStatusLanguage = language;

        if (!hasPieces)
        {
            // The 0.### format prints up to three decimals, so a scale of 1.23456 shows as 1.235
            // and 2 shows as 2.
            CadScaleStatus.Text = $"{LocalizationService.T("Scala")}: {_importScale:0.###}";
            SetStatusTextIfChanged(DocumentSizeText, LocalizationService.T("Larghezza") + ": -  " + LocalizationService.T("Altezza") + ": -");
            return;
        }

        // Width and height come straight from the world bounds and are labelled in millimetres.
        var s = $"{LocalizationService.T("Scala attiva")}: {_importScale:0.###}\n" +
                $"{LocalizationService.T("Larghezza")}: {bounds.Width:0.###} mm\n" +
                $"{LocalizationService.T("Altezza")}: {bounds.Height:0.###} mm";

        CadScaleStatus.Text = $"{LocalizationService.T("Scala")}: {_importScale:0.###}";
        SetStatusTextIfChanged(DocumentSizeText, s);
    }

    /// <summary>
    /// Builds the multi-line detail text for one piece. Each segment goes into exactly one of three
    /// groups: disabled internal line, which is ignored, grainline, which is counted apart, or a
    /// normal line, which is counted as an internal line.
    /// </summary>
    private string FormatPieceSelectionText1016A(IsoPiece p, Rect? boundsOverride = null)
    {
        if (p == null)
            return LocalizationService.T("Nessuna");

        var yes = LocalizationService.T("SI");
        var no = LocalizationService.T("NO");

        // Per i drittofilo invece li lasciamo a parte, perche' non devono finire come segmenti normali.

        int segmentsToDraw = 0;
        int grainlines = 0;

        if (p.Segments != null)
        {
            foreach (var seg in p.Segments)
            {
                // Disabled internal lines are checked first, so a segment that is both disabled
                // and a grainline is counted in neither total.
                if (IsHpglDisabledInternalLine1016D(seg))
                    continue;

                if (IsHpglGrainlineSegment1015Z(seg))
                {
                    grainlines++;
                    continue;
                }

                segmentsToDraw++;
            }
        }

        int lines = segmentsToDraw;

        // Bounds supplied by the caller take precedence over p.Bounds. When FinishFlipOperation
        // calls UpdateSelectionText with no argument, p.Bounds is used.
        Rect b = boundsOverride ?? p.Bounds;

        var s = $"{LocalizationService.T("Pezzo")}: {p.Name}\n" +
                $"{LocalizationService.T("Bloccato")}: {(p.Locked ? yes : no)}\n" +
                $"{LocalizationService.T("Verso")}: {LocalizationService.T(GetPieceDirectionDescription(p))}\n" +
                $"{LocalizationService.T("Tacche")}: {p.Notches.Count}\n" +
                $"{LocalizationService.T("Fori")}: {p.Holes.Count}\n" +
                $"{LocalizationService.T("Linee interne")}: {lines}\n";

        // The grainline row is added only when at least one grainline exists, so pieces without
        // one keep the shorter text.
        if (grainlines > 0)
            s += $"{LocalizationService.T("Drittofilo")}: {grainlines}\n";

        s += $"{LocalizationService.T("Punti")}: {p.Contour.Count}\n" +
             $"{LocalizationService.T("BBox")}: {b.Width:0.##} x {b.Height:0.##}";

        return s;
    }

    private void UpdateSelectionText(Rect? selectedPieceBounds = null)
    {
        // A multi-piece summary is shown only when the primary selection is a piece and more than
        // one piece is selected. It returns before the per-type text is built.
        if (_selectedEntity is IsoPiece && _selectedPieces.Count > 1)
        {
            CadSelectionStatus.Text = string.Format(LocalizationService.T("Pezzi selezionati: {0}"), _selectedPieces.Count);
            SetStatusTextIfChanged(SelectionText,
                string.Format(LocalizationService.T("Pezzi selezionati: {0}"), _selectedPieces.Count) +
                "\n" + LocalizationService.T("Ctrl/Shift per modificare la selezione"));
            return;
        }

        // Chooses the detail text from the runtime type of the selected entity. A null or
        // unrecognised entity falls to the default, "Nessuna".
        string text = _selectedEntity switch
        {
            IsoPiece p => FormatPieceSelectionText1016A(p, selectedPieceBounds),

            IsoNotch n =>
                $"{LocalizationService.T("Tacca")}: {n.Type}\n" +
                $"{LocalizationService.T("Posizione")}: {n.Position}\n" +
                $"{LocalizationService.T("Fine")}: {n.EndPosition}\n" +
                $"{LocalizationService.T("Lunghezza")}: {n.Size:0.###}\n" +
                $"{LocalizationService.T("Larghezza")}: {n.Width:0.###}\n" +
                $"{LocalizationService.T("Angolo")}: {n.AngleDeg:0.###}\n" +
                $"{LocalizationService.T("Direzione")}: {LocalizationService.T(n.IsInternal ? "Interna" : "Esterna")}",

            IsoHole h =>
                $"{LocalizationService.T("Foro")}: {LocalizationService.T("diametro")} {h.Diameter:0.##}\n" +
                $"{LocalizationService.T("Centro")}: {h.Center}",

            IsoSegment => LocalizationService.T("Segmento"),

            _ => LocalizationService.T("Nessuna")
        };

        // The short status label names only pieces. A selected notch, hole or segment shows as no
        // selection here, while the detail text still describes it.
        CadSelectionStatus.Text =
    _selectedEntity is IsoPiece pPiece
        ? LocalizationService.T("Pezzo") + ": " + pPiece.Name
        : LocalizationService.T("Selezione") + ": " + LocalizationService.T("Nessuna");
        SetStatusTextIfChanged(SelectionText, text);
    }

    /// <summary>
    /// Uses an ordinal comparison and assigns Text only when the string actually differs, which
    /// avoids redundant property updates on every refresh.
    /// </summary>
    private static void SetStatusTextIfChanged(TextBlock target, string text)
    {
        if (!string.Equals(target.Text, text, StringComparison.Ordinal))
            target.Text = text;
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        // Opened as a modal dialog owned by the main window, so it centres and stays on top of it.
        var w = new AboutWindow { Owner = this };
        w.ShowDialog();
    }

    private void Help_Click(object sender, RoutedEventArgs e) => HelpService.OpenUserGuide(_settings.Language);

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var supportRoot = SupportFilesCleanup834.GetSupportRootDirectory();
            // CreateDirectory does nothing when the folder already exists, so these calls only
            // make sure the report target and logs folder are present.
            Directory.CreateDirectory(supportRoot);

            var logsDir = SupportFilesCleanup834.GetLogsDirectory();
            Directory.CreateDirectory(logsDir);

            // Cleanup runs before the crash logs are listed. Its status string is written both
            // into the report and into the log line below.
            var cleanupStatus = SupportFilesCleanup834.TryRun(_settings);
            // The file name has one-second resolution, and File.WriteAllText overwrites, so two
            // reports made within the same second share one file.
            var reportPath = Path.Combine(supportRoot, $"support_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            var license = LicenseService.Current;
            var recentCrashLogs = SupportFilesCleanup834.GetRecentCrashLogs(8);

            var sb = new StringBuilder();
            sb.AppendLine("=== PriveVia Support Report ===");
            sb.AppendLine($"Data: {DateTime.Now}");
            sb.AppendLine($"Versione: {GetType().Assembly.GetName().Version}");
            sb.AppendLine($"Licenza: {(license.IsDemo ? "DEMO" : "ATTIVA")}");
            sb.AppendLine($"Cliente: {license.Customer}");
            sb.AppendLine($"MachineCode: {LicenseService.GetMachineCode()}");
            sb.AppendLine($"LicensePath: {LicenseService.LicensePath}");
            sb.AppendLine($"SettingsPath: {AppSettings.SettingsPath}");
            sb.AppendLine($"SupportPath: {supportRoot}");
            sb.AppendLine($"LogsPath: {logsDir}");
            sb.AppendLine(cleanupStatus);
            sb.AppendLine();

            sb.AppendLine("=== Stato documento ===");
            sb.AppendLine($"File: {_doc?.SourcePath ?? string.Empty}");
            sb.AppendLine($"Pezzi: {_doc?.Pieces?.Count ?? 0}");
            sb.AppendLine($"Materasso: {(_doc?.Width ?? 0):0.###} x {(_doc?.Height ?? 0):0.###} mm");
            sb.AppendLine($"Selezione: {_selectedPiece?.Name ?? "Nessuna"}");
            sb.AppendLine();

            sb.AppendLine("=== Crash log recenti ===");
            if (recentCrashLogs.Count == 0)
            {
                sb.AppendLine("Nessun crash log trovato.");
            }
            else
            {
                foreach (var file in recentCrashLogs)
                    sb.AppendLine($"- {file.Name} | {file.LastWriteTime:yyyy-MM-dd HH:mm:ss} | {file.Length} byte");

                sb.AppendLine();
                sb.AppendLine("=== Ultimo crash log, estratto ===");
                // Only the first entry of the crash-log list is excerpted, under the heading for
                // the latest crash log, capped at 12000 characters.
                AppendFileExcerpt834(sb, recentCrashLogs[0].FullName, 12000);
            }

            File.WriteAllText(reportPath, sb.ToString());

            // Opens Explorer with the new report file preselected, so the user can attach it.
            Process.Start("explorer.exe", $"/select,\"{reportPath}\"");
            Log($"PATCH 834 SUPPORT REPORT: file={reportPath}, crash-log-recenti={recentCrashLogs.Count}, {cleanupStatus}");
        }
        catch (Exception ex)
        {
            // Any failure, including a failed write or a failed Explorer launch, ends up in this
            // message box. Files already written are left in place.
            MessageBox.Show(ex.Message, "Errore supporto");
        }
    }

    /// <summary>
    /// Appends at most maxChars characters of the file to the report. Errors are turned into a text
    /// line instead of being thrown, so report generation continues when the crash log cannot be
    /// read.
    /// </summary>
    private static void AppendFileExcerpt834(StringBuilder sb, string path, int maxChars)
    {
        try
        {
            if (!File.Exists(path))
            {
                sb.AppendLine("File non trovato.");
                return;
            }

            var text = File.ReadAllText(path);
            if (text.Length > maxChars)
            {
                // The range slice keeps the first maxChars characters, and a note stating the cut
                // length follows.
                sb.AppendLine(text[..maxChars]);
                sb.AppendLine();
                sb.AppendLine($"[estratto troncato a {maxChars} caratteri]");
            }
            else
            {
                sb.AppendLine(text);
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("Impossibile leggere estratto crash log: " + ex.Message);
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var d = new Microsoft.Win32.OpenFileDialog();
            d.Filter = "Backup MelteLor (*.zip)|*.zip";

            // ShowDialog returns bool?, so comparing with true treats both cancel and null as no
            // choice.
            if (d.ShowDialog() != true)
                return;

            // The user is asked to restart after this call returns, and the restored data is not
            // reloaded into the open window here.
            BackupService.RestoreBackup(d.FileName);

            MessageBox.Show("Ripristino completato.\nRiavviare il programma.", "PriveVia");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var d = new Microsoft.Win32.SaveFileDialog();

            d.Filter = "Backup MelteLor (*.zip)|*.zip";
            // The suggested name carries today's date, and the user can still change it in the
            // dialog.
            d.FileName = $"MelteLorBackup_{DateTime.Now:yyyyMMdd}.zip";

            if (d.ShowDialog() != true)
                return;

            BackupService.CreateBackup(d.FileName);

            MessageBox.Show("Backup creato correttamente.", "PriveVia");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    private void Activation_Click(object sender, RoutedEventArgs e)
    {
        var w = new ActivationWindow { Owner = this };
        w.ShowDialog();
        // The licence is read again after the dialog closes, so an activation made inside the
        // dialog is reflected immediately in the button and the title.
        var license = LicenseService.Current;
        // The activation button stays visible only while the licence is a demo.
        ActivationButton.Visibility = license.IsDemo ? Visibility.Visible : Visibility.Collapsed;
        if (license.IsDemo)
        {
            Title = "PriveVia - DEMO";
        }
        else
        {
            Title = $"PriveVia - {LocalizationService.T("Licenza attiva")} ({license.Customer})";
            // The expiry date is appended only for licences that have one, in day/month/year form.
            if (license.Expires.HasValue)
                Title += $" - {LocalizationService.T("Scade il")} {license.Expires.Value:dd/MM/yyyy}";
        }
        Redraw();
    }

    private void RotateSelectedPiece_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPiece == null)
            return;

        // An unparseable angle shows an error before any undo snapshot is taken, so the undo
        // history is left unchanged.
        if (!TryParseDouble(RotateAngleBox.Text, out double angle))
        {
            MessageBox.Show("Angolo non valido.");
            return;
        }

        // The undo state is saved before the geometry is changed, so the rotation can be reverted.
        // Collisions and placement are refreshed only afterwards.
        SaveUndoState();
        RotatePiece(_selectedPiece, angle);
        Log($"Pezzo {_selectedPiece.Name} ruotato di {angle:0.###}°.");
        UpdateAllCollisions();
        OnPiecePlacementChanged();
    }

    /// <summary>
    /// Rotates all of the piece's local geometry about the centre of its bounds. Bounds are in
    /// world coordinates, so the offset is subtracted to get a local centre. For example, bounds
    /// X=100 and Width=40 give a world centre of 120, and with OffsetX=100 the local cx is 20.
    /// Rotating local (30,0) by 90° with cy=0 then gives dx=10 and the result (20,10).
    /// </summary>
    private void RotatePiece(IsoPiece piece, double angleDeg)
    {
        var b = piece.Bounds;

        if (b.IsEmpty)
            return;

        double cx = b.X + b.Width / 2 - piece.OffsetX;
        double cy = b.Y + b.Height / 2 - piece.OffsetY;

        double rad = angleDeg * Math.PI / 180.0;
        double cos = Math.Cos(rad);
        double sin = Math.Sin(rad);

        IsoPoint RotatePoint(IsoPoint p)
        {
            // Points with a NaN coordinate are returned unchanged instead of being rotated into
            // NaN results.
            if (double.IsNaN(p.X) || double.IsNaN(p.Y))
                return p;

            double dx = p.X - cx;
            double dy = p.Y - cy;

            return new IsoPoint(
                cx + dx * cos - dy * sin,
                cy + dx * sin + dy * cos);
        }

        for (int i = 0; i < piece.Contour.Count; i++)
            piece.Contour[i] = RotatePoint(piece.Contour[i]);

        foreach (var n in piece.Notches)
        {
            n.Position = RotatePoint(n.Position);

            if (n.EndPosition != null)
                n.EndPosition = RotatePoint(n.EndPosition);

            // Notch and label angles are increased by the rotation and not normalised, so they can
            // grow past 360.
            n.AngleDeg += angleDeg;
        }

        foreach (var h in piece.Holes)
            h.Center = RotatePoint(h.Center);

        foreach (var segment in piece.Segments)
        {
            segment.A = RotatePoint(segment.A);
            segment.B = RotatePoint(segment.B);
        }

        foreach (var label in piece.Labels)
        {
            label.Position = RotatePoint(label.Position);
            label.AngleDeg += angleDeg;
        }

        // Butterfly fold points and axis ends are rotated too, so they stay aligned with the
        // contour.
        for (int i = 0; i < piece.ButterflyFoldLine.Count; i++)
            piece.ButterflyFoldLine[i] = RotatePoint(piece.ButterflyFoldLine[i]);

        if (piece.ButterflyAxisStart != null)
            piece.ButterflyAxisStart = RotatePoint(piece.ButterflyAxisStart);

        if (piece.ButterflyAxisEnd != null)
            piece.ButterflyAxisEnd = RotatePoint(piece.ButterflyAxisEnd);
    }

    private void RotatePlacement90_Click(object sender, RoutedEventArgs e) => RotatePlacementLayout(90.0, true);
    private void RotatePlacement180_Click(object sender, RoutedEventArgs e) => RotatePlacementLayout(180.0, false);
    private void FlipSelectedPiecesX_Click(object sender, RoutedEventArgs e) => FlipSelectedPieces(flipX: true);
    private void FlipSelectedPiecesY_Click(object sender, RoutedEventArgs e) => FlipSelectedPieces(flipX: false);
    private void FlipPlacementX_Click(object sender, RoutedEventArgs e) => FlipPlacementLayout(flipX: true);
    private void FlipPlacementY_Click(object sender, RoutedEventArgs e) => FlipPlacementLayout(flipX: false);

    /// <summary>
    /// Mirrors each selected piece about its own bounds centre. The pieces keep their place in the
    /// layout, and only their shape is reversed.
    /// </summary>
    private void FlipSelectedPieces(bool flipX)
    {
        if (_doc == null)
            return;

        // Iterating the document list keeps document order and drops selected pieces that are no
        // longer in the document.
        var selected = _doc.Pieces.Where(piece => _selectedPieces.Contains(piece)).ToList();
        // Falls back to the single selected piece when the multi-selection set yields nothing.
        if (selected.Count == 0 && _selectedPiece != null && _doc.Pieces.Contains(_selectedPiece))
            selected.Add(_selectedPiece);

        if (selected.Count == 0)
        {
            MessageBox.Show(LocalizationService.T("Seleziona uno o più pezzi dalla lista Pezzi usando Ctrl o Shift."));
            return;
        }

        // The undo snapshot is taken only once there is at least one piece to flip.
        SaveUndoState();

        // Ribaltamento semplice: cambia la forma interna del pezzo.
        // Non viene creata una copia e soprattutto non cambia il movimento a 180 gradi.
        foreach (var piece in selected)
        {
            var b = piece.Bounds;
            if (b.IsEmpty)
                continue;

            // The axis is the bounds centre turned into local coordinates. For example, bounds
            // Left=200, Width=60 and OffsetX=150 give an axis of 230-150=80.
            double axis = flipX
                ? (b.Left + b.Width / 2) - piece.OffsetX
                : (b.Top + b.Height / 2) - piece.OffsetY;

            FlipPieceGeometry(piece, flipX, axis);
        }

        FinishFlipOperation();

        string axisName = flipX ? "X" : "Y";
        Log(string.Format(LocalizationService.T("Ribaltamento {0} applicato ai pezzi selezionati: {1}."), axisName, selected.Count));
    }

    private void FlipPlacementLayout(bool flipX)
    {
        if (_doc == null || _doc.PlacementArea == null)
            return;

        // Only placed pieces take part. Null pieces, pieces with empty bounds, pieces on the
        // parking shelf and pieces outside the placement area are excluded.
        var pieces = _doc.Pieces
            .Where(piece => piece != null && !piece.Bounds.IsEmpty && !_parkingShelfPieces.Contains(piece) && !PieceOutsidePlacementArea(piece))
            .ToList();

        if (pieces.Count == 0)
        {
            MessageBox.Show(LocalizationService.T("Nessun pezzo piazzato da ribaltare."));
            return;
        }

        var group = GetPiecesWorldBounds(pieces);
        if (group.IsEmpty)
            return;

        SaveUndoState();

        // The group axis is in world coordinates, through the centre of the combined bounds of the
        // placed pieces.
        double groupAxis = flipX ? group.Left + group.Width / 2 : group.Top + group.Height / 2;
        var targetCenters = new Dictionary<IsoPiece, Point>();

        // All target centres are computed from the unchanged bounds before any piece is flipped or
        // moved. For example, group Left=0 and Width=1000 give axis 500, so a piece centred at
        // X=100 is assigned X=900.
        foreach (var piece in pieces)
        {
            var b = piece.Bounds;
            var centerWorld = new Point(b.Left + b.Width / 2, b.Top + b.Height / 2);

            // BBox e centro ribaltati rispetto al gruppo piazzato.
            // Il centro pezzo viene poi riallineato al bbox ribaltato; la geometria del disegno
            // viene ribaltata specularmente in FlipPieceGeometry. Nessuna copia locale viene creata.
            targetCenters[piece] = flipX
                ? new Point(2 * groupAxis - centerWorld.X, centerWorld.Y)
                : new Point(centerWorld.X, 2 * groupAxis - centerWorld.Y);
        }

        // Each piece is mirrored about its own centre and then moved to its mirrored centre.
        // Together the two steps equal a mirror of the whole layout across the group axis.
        foreach (var piece in pieces)
        {
            var b = piece.Bounds;
            double geometryAxis = flipX
                ? (b.Left + b.Width / 2) - piece.OffsetX
                : (b.Top + b.Height / 2) - piece.OffsetY;

            FlipPieceGeometry(piece, flipX, geometryAxis);
            MovePieceCenterTo(piece, targetCenters[piece]);
        }

        FinishFlipOperation();

        string axisName = flipX ? "X" : "Y";
        Log(string.Format(LocalizationService.T("Intero piazzato ribaltato in {0}. Pezzi coinvolti: {1}."), axisName, pieces.Count));
    }

    /// <summary>
    /// Mirrors every geometric element of the piece across a line in local coordinates, using
    /// 2*axis minus the coordinate. With axis 20, x=30 becomes 10 and x=20 stays fixed.
    /// </summary>
    private static void FlipPieceGeometry(IsoPiece piece, bool flipX, double axis)
    {
        IsoPoint FlipPoint(IsoPoint point)
        {
            // NaN and infinite coordinates are returned unchanged, so such points survive the flip
            // as they were.
            if (double.IsNaN(point.X) || double.IsNaN(point.Y) ||
                double.IsInfinity(point.X) || double.IsInfinity(point.Y))
                return point;

            return flipX
                ? new IsoPoint(2 * axis - point.X, point.Y)
                : new IsoPoint(point.X, 2 * axis - point.Y);
        }

        // For a horizontal flip 30° becomes 150°, and for a vertical flip 30° becomes -30°. A
        // horizontal flip of -170° gives 350°, which the wrap below turns into -10°.
        double FlipAngle(double angleDeg)
        {
            // Il ribaltamento e' uno specchio, non una rotazione: gli angoli degli elementi
            // interni devono essere specchiati, non semplicemente ruotati di 180°.
            double flipped = flipX ? 180.0 - angleDeg : -angleDeg;
            // The C# remainder keeps the sign of the dividend, so the value lies in (-360,360),
            // and the two corrections bring it into (-180,180].
            flipped %= 360.0;
            if (flipped > 180.0) flipped -= 360.0;
            if (flipped <= -180.0) flipped += 360.0;
            return flipped;
        }

        for (int i = 0; i < piece.Contour.Count; i++)
            piece.Contour[i] = FlipPoint(piece.Contour[i]);

        foreach (var segment in piece.Segments)
        {
            segment.A = FlipPoint(segment.A);
            segment.B = FlipPoint(segment.B);
        }

        foreach (var notch in piece.Notches)
        {
            notch.Position = FlipPoint(notch.Position);
            if (notch.EndPosition != null)
                notch.EndPosition = FlipPoint(notch.EndPosition);
            notch.AngleDeg = FlipAngle(notch.AngleDeg);
        }

        foreach (var hole in piece.Holes)
            hole.Center = FlipPoint(hole.Center);

        foreach (var label in piece.Labels)
        {
            label.Position = FlipPoint(label.Position);
            label.AngleDeg = FlipAngle(label.AngleDeg);
        }

        for (int i = 0; i < piece.ButterflyFoldLine.Count; i++)
            piece.ButterflyFoldLine[i] = FlipPoint(piece.ButterflyFoldLine[i]);

        // OriginalContour is mirrored with the same axis, so it stays consistent with the flipped
        // contour.
        for (int i = 0; i < piece.OriginalContour.Count; i++)
            piece.OriginalContour[i] = FlipPoint(piece.OriginalContour[i]);

        if (piece.ButterflyAxisStart != null)
            piece.ButterflyAxisStart = FlipPoint(piece.ButterflyAxisStart);

        if (piece.ButterflyAxisEnd != null)
            piece.ButterflyAxisEnd = FlipPoint(piece.ButterflyAxisEnd);

        // Only the symmetry-axis coordinate that lies along the flip direction is mirrored, and
        // the other one is left as it is.
        if (flipX && piece.SymmetryAxisX != null)
            piece.SymmetryAxisX = 2 * axis - piece.SymmetryAxisX.Value;

        if (!flipX && piece.SymmetryAxisY != null)
            piece.SymmetryAxisY = 2 * axis - piece.SymmetryAxisY.Value;

        // Cached collision geometry is discarded here, so the collision update in
        // FinishFlipOperation rebuilds it from the flipped points.
        piece.InvalidateCollisionGeometry();
    }

    /// <summary>
    /// Collisions are updated first, so the placement handler, shelf redraw, main redraw and
    /// selection text all see the new state. The selection text is rebuilt without a bounds
    /// override.
    /// </summary>
    private void FinishFlipOperation()
    {
        UpdateAllCollisions();
        OnPiecePlacementChanged();
        RedrawParkingShelf();
        Redraw();
        UpdateSelectionText();
    }
}
