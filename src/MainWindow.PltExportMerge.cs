/*
 * Holds the window's PLT export, ISO export-scale resolution and file-merge handlers. PLT export
 * runs in this order: licence and shelf checks, a save dialog, a write probe on the target folder
 * and piece validation. The document is then cloned, shelf pieces are removed from the clone, its
 * origin is moved to zero, and PltExporter writes the file and returns a report that is logged.
 * Merge loads a second document, scales it, moves it to the origin and then beside or below the
 * current pieces, renumbers its pieces and appends them to _doc. Shared state is _doc, _settings,
 * _importScale and _parkingShelfPieces.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;
using MediaPen = System.Windows.Media.Pen;
using Path = System.IO.Path;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Globalization;
using PriveVia.Core;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works out the export unit in mm per file unit from ExportScaleBox. An empty box or the
        /// "same as import" text gives the import scale. A number equal to one tenth of the import
        /// scale triggers a Yes/No/Cancel prompt. It returns false only when the text does not
        /// parse, the value is not positive, or the user cancels.
        /// </summary>
        private bool TryResolveIsoExportUnitMm945(out double exportUnitMm)
        {
            // The out parameter must be set before any return; a successful parse below overwrites
            // this value.
            exportUnitMm = 0.1;

            string raw = GetComboText(ExportScaleBox)?.Trim() ?? string.Empty;
            // Falls back from the import scale to the settings default, then to 0.1, so
            // importScale is always positive past this point.
            double importScale = _importScale > 0 ? _importScale : _settings.DefaultExportScale;
            if (importScale <= 0)
                importScale = 0.1;

            // Text that starts with "Stessa" or "Same" (any case) counts as "same as import", as
            // does an empty or whitespace box, so the label written back below is recognised again
            // on the next export.
            bool sameImport = string.IsNullOrWhiteSpace(raw)
                || raw.StartsWith("Stessa", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("Same", StringComparison.OrdinalIgnoreCase);

            if (sameImport)
            {
                exportUnitMm = importScale;
                // Writes the canonical label back, so the box shows which choice was applied.
                ExportScaleBox.Text = GetSameAsImportExportText945();
                Log($"PATCH 945 ISO EXPORT RAW SCALE: uso stessa scala import, unità={exportUnitMm:0.########} mm/unità-file.");
                return true;
            }

            // On a parse failure the method returns false, and exportUnitMm holds whatever
            // TryParseDouble left in it.
            if (!TryParseDouble(raw, out exportUnitMm))
            {
                MessageBox.Show("Scala/unità export ISO non valida. Usa un numero in mm per unità file, oppure 'Stessa scala import'.");
                return false;
            }

            if (exportUnitMm <= 0)
            {
                MessageBox.Show("La scala/unità export ISO deve essere maggiore di zero.");
                return false;
            }

            // Controllo: scala export pari a 1/10 della scala import (es. export 0.1 con import 1.0).
            if (importScale > 0 && NearlyEqualScale945(exportUnitMm * 10.0, importScale))
            {
                // Example: import 1.0 and export 0.1 gives 0.1 × 10 = 1.0, which matches the
                // import scale, so the prompt appears. With import 1.0 and export 0.5 the product
                // is 5.0 and there is no prompt.
                MessageBoxResult ask = MessageBox.Show(
                    "Attenzione: la scala export scelta (" + exportUnitMm.ToString("0.########", CultureInfo.InvariantCulture) + ") è 1/10 della scala import (" + importScale.ToString("0.########", CultureInfo.InvariantCulture) + ").\n\n" +
                    "Se poi apri il file generato con scala " + importScale.ToString("0.########", CultureInfo.InvariantCulture) + ", risulterà circa 10 volte più grande.\n\n" +
                    "Vuoi usare automaticamente la stessa scala import per mantenere le misure?\n\n" +
                    "Sì = usa " + importScale.ToString("0.########", CultureInfo.InvariantCulture) + "\n" +
                    "No = esporta davvero a " + exportUnitMm.ToString("0.########", CultureInfo.InvariantCulture),
                    "Conferma scala export ISO",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);

                // Cancel aborts the export. No falls through and keeps the typed value unchanged.
                if (ask == MessageBoxResult.Cancel)
                    return false;

                if (ask == MessageBoxResult.Yes)
                {
                    exportUnitMm = importScale;
                    ExportScaleBox.Text = GetSameAsImportExportText945();
                    Log($"PATCH 945 ISO EXPORT RAW SCALE: corretto export 1/10 -> stessa scala import, unità={exportUnitMm:0.########} mm/unità-file.");
                }
            }

            return true;
        }

        /// <summary>
        /// Compares with a tolerance of 1e-6 or one part per million of b, whichever is larger. For
        /// b = 1.0 the tolerance is 0.000001; for b = 1000 it is 0.001.
        /// </summary>
        private static bool NearlyEqualScale945(double a, double b)
        {
            return Math.Abs(a - b) <= Math.Max(0.000001, Math.Abs(b) * 0.000001);
        }

        /// <summary>
        /// Returns the union of every non-null piece's non-empty Bounds, each shifted by the piece
        /// offset into document coordinates. It returns Rect.Empty when no piece contributes.
        /// </summary>
        private static Rect GetExportBounds945(IsoDocument doc)
        {
            bool has = false;
            Rect bounds = Rect.Empty;

            foreach (IsoPiece p in doc.Pieces)
            {
                if (p == null) continue;
                Rect b = p.Bounds;
                if (b.IsEmpty) continue;
                b.Offset(p.OffsetX, p.OffsetY);
                // The first usable rectangle seeds the result, so the union never starts from an
                // empty rectangle.
                if (!has)
                {
                    bounds = b;
                    has = true;
                }
                else
                {
                    bounds.Union(b);
                }
            }

            return has ? bounds : Rect.Empty;
        }

        /// <summary>
        /// Saves the current layout as PLT/HP-GL. The steps run in a fixed order: gates, save
        /// dialog, write probe, validation, then the export on a clone. Any exception from
        /// validation onward is shown in an error box.
        /// </summary>
        private void ExportPlt_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureExportAllowed())
                return;

            if (LicenseService.Current.IsDemo)
            {
                MessageBox.Show(LocalizationService.T(
                    "Versione DEMO. L'esportazione PLT è disabilitata. Attiva il software per esportare."),
                    "PriveVia DEMO", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_doc == null) return;
            // Shelf pieces are never exported. The user must answer Yes to go on while any piece
            // sits on the shelf.
            if (_parkingShelfPieces.Count > 0 &&
                MessageBox.Show(string.Format(LocalizationService.T("Ci sono {0} pezzi nel pannello appoggio. I pezzi in appoggio non verranno esportati. Vuoi continuare comunque?"), _parkingShelfPieces.Count), LocalizationService.T("Esporta PLT"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The default name is the open file's name without extension plus "-ICM.plt". A fixed
            // fallback base is used when there is no file name or it is blank.
            string safeBase = !string.IsNullOrWhiteSpace(FileText.Text) ? Path.GetFileNameWithoutExtension(FileText.Text) : "export_meltelor_obmelio";
            string defaultName = (string.IsNullOrWhiteSpace(safeBase) ? "export_meltelor_obmelio" : safeBase) + "-ICM.plt";
            // Starts in the PLT destination folder, then in the last save folder, and otherwise
            // leaves the dialog to pick its own folder.
            string initialDir = Directory.Exists(_settings.PltDestinationFolder)
                ? _settings.PltDestinationFolder
                : (Directory.Exists(_settings.LastSavePath) ? _settings.LastSavePath : "");

            var sfd = new SaveFileDialog
            {
                Filter = "PLT / HP-GL|*.plt|HP-GL|*.hpgl|Tutti i file|*.*",
                FileName = defaultName,
                DefaultExt = ".plt",
                AddExtension = true,
                InitialDirectory = initialDir
            };

            if (sfd.ShowDialog() != true)
                return;

            // The folder is probed before validation, so an unwritable folder is reported without
            // asking about piece problems first.
            if (!EnsurePltDestinationWritable(sfd.FileName))
                return;

            try
            {
                if (!ValidateDocumentBeforeExport())
                    return;

                // Removal and normalization work on a clone, so the pieces shown on screen keep
                // their positions.
                var exportDoc = CloneDocument(_doc);
                // Runs before normalization, so the zero origin is computed only from pieces that
                // will actually be written.
                RemoveParkingShelfPiecesFromExport(exportDoc);
                NormalizeDocumentToZeroOrigin(exportDoc);
                var pltExporter = new PltExporter(_settings);
                PltExportReport report = pltExporter.Save(exportDoc, sfd.FileName);
                // The folder is remembered only after Save returns without throwing.
                _settings.PltDestinationFolder = Path.GetDirectoryName(sfd.FileName) ?? "";
                _settings.LastSavePath = _settings.PltDestinationFolder;
                _settings.Save();
                Log(string.Format(LocalizationService.T("Esportato PLT: {0} | passo {1:0.###} unità/mm | scala {2:0.###}"), sfd.FileName, _settings.PltUnitsPerMm, _settings.PltExportScale));

                // Gives mm per HP-GL unit as it would be read back. Example: 40 units/mm at scale
                // 1.0 gives 1 / (40 × 1.0) = 0.025 mm/unit. A zero or negative setting gives 0,
                // which suppresses the metadata log below.
                double verifiedReadbackScale = _settings.PltUnitsPerMm > 0
                    && _settings.PltExportScale > 0
                    ? 1.0 / (_settings.PltUnitsPerMm * _settings.PltExportScale)
                    : 0.0;

                // PATCH 957 PLT EXPORT METADATA: se il commento scala è stato scritto, il PLT può portare la scala al controllo macchina.
                if (report.MetadataCommentWritten && verifiedReadbackScale > 0 && double.IsFinite(verifiedReadbackScale))
                {
                    Log("PATCH 957 PLT EXPORT METADATA: scritto commento scala HPGL per import Auto; scala="
                        + verifiedReadbackScale.ToString("0.########", CultureInfo.InvariantCulture)
                        + " mm/unità.");
                }

                LogPltExportReport(report);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, LocalizationService.T("Errore export PLT"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Drops from the export clone every piece that sits on the shelf in _doc. Pieces are
        /// matched by index, so the clone must hold _doc's pieces in the same order.
        /// </summary>
        private void RemoveParkingShelfPiecesFromExport(IsoDocument exportDoc)
        {
            if (_doc == null || _parkingShelfPieces.Count == 0) return;
            var shelfSet = new HashSet<IsoPiece>(_parkingShelfPieces);
            // Walking backwards keeps the lower indices valid after each RemoveAt. Min guards
            // against the two lists having different lengths.
            for (int i = Math.Min(_doc.Pieces.Count, exportDoc.Pieces.Count) - 1; i >= 0; i--)
            {
                if (shelfSet.Contains(_doc.Pieces[i]))
                    exportDoc.Pieces.RemoveAt(i);
            }
        }

        /// <summary>
        /// Confirms the chosen path has an existing, writable folder by creating and deleting a
        /// one-byte probe file. Every failure, including an invalid path that makes GetFullPath
        /// throw, shows an error box and returns false.
        /// </summary>
        private bool EnsurePltDestinationWritable(string filePath)
        {
            try
            {
                // GetFullPath resolves relative names against the current directory, so the folder
                // checks always see an absolute path.
                string? directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
                if (string.IsNullOrWhiteSpace(directory))
                {
                    MessageBox.Show(
                        LocalizationService.T("Il percorso del file PLT non è valido."),
                        LocalizationService.T("Errore export PLT"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return false;
                }

                if (!Directory.Exists(directory))
                {
                    MessageBox.Show(
                        string.Format(LocalizationService.T("La cartella di destinazione PLT non esiste: {0}"), directory),
                        LocalizationService.T("Errore export PLT"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return false;
                }

                // The GUID name together with FileMode.CreateNew means the probe cannot overwrite
                // or share an existing file. An access error throws to the outer catch.
                string probePath = Path.Combine(directory, $".privevia_plt_write_{Guid.NewGuid():N}.tmp");
                try
                {
                    using (FileStream probe = new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        probe.WriteByte(0);
                    }
                }
                finally
                {
                    // Cleanup runs even when creation failed. A failed delete is ignored, so a
                    // leftover probe never turns a writable folder into a failure.
                    try
                    {
                        if (File.Exists(probePath))
                            File.Delete(probePath);
                    }
                    catch
                    {
                        // Il file è solo un controllo temporaneo: non deve bloccare l'export richiesto.
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(LocalizationService.T("La cartella di destinazione PLT non è scrivibile: {0}"), ex.Message),
                    LocalizationService.T("Errore export PLT"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Writes one summary line for the report, one line listing excluded categories and one
        /// line per warning. Warnings are also shown together in a single dialog.
        /// </summary>
        private void LogPltExportReport(PltExportReport report)
        {
            // Any placement value other than "DuringContour", including null, is reported as a
            // separate group.
            string notchMode = report.NotchPlacement == "DuringContour"
                ? LocalizationService.T("Durante il contorno")
                : LocalizationService.T("Come gruppo separato");

            Log(string.Format(
                LocalizationService.T("PLT diagnostica: pezzi={0}, contorni={1}, linee interne={2}, fori 1={3}, fori 2={4}, tacche={5}, scritte={6} | dimensioni={7:0.###} x {8:0.###} mm ({9} x {10} unità HP-GL) | modalità tacche={11}"),
                report.PieceCount,
                report.Contours,
                report.InternalLines,
                report.Drill1Holes,
                report.Drill2Holes,
                report.Notches,
                report.Labels,
                report.WidthMm,
                report.HeightMm,
                report.WidthHpglUnits,
                report.HeightHpglUnits,
                notchMode));

            // Excluded categories are shown through their display names. Unknown keys appear as
            // they are.
            if (report.ExcludedCategories.Count > 0)
            {
                string excluded = string.Join(", ", report.ExcludedCategories.Select(GetPltCategoryDisplayName));
                Log(string.Format(LocalizationService.T("PLT categorie escluse con SP0: {0}"), excluded));
            }

            foreach (string warning in report.Warnings)
                Log(string.Format(LocalizationService.T("PLT avviso: {0}"), warning));

            // Warnings have already been logged one by one; this shows them all in one bulleted
            // box rather than one box each.
            if (report.Warnings.Count > 0)
            {
                MessageBox.Show(
                    string.Join(System.Environment.NewLine, report.Warnings.Select(w => "• " + w)),
                    LocalizationService.T("Avvisi export PLT"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Maps report category keys to localized labels. An unrecognised key is returned
        /// unchanged.
        /// </summary>
        private static string GetPltCategoryDisplayName(string category)
        {
            switch (category)
            {
                case "Contours": return LocalizationService.T("Contorni");
                case "InternalLines": return LocalizationService.T("Linee interne");
                case "Drill1": return LocalizationService.T("Fori primo trapano");
                case "Drill2": return LocalizationService.T("Fori secondo trapano / punzonatore");
                case "Labels": return LocalizationService.T("Scritte / label");
                case "Notches": return LocalizationService.T("Tacche");
                default: return category;
            }
        }

        /// <summary>
        /// Runs the chosen validator on every piece of _doc. It returns true when no piece fails,
        /// or when the user chooses to continue anyway. The choice is logged either way.
        /// </summary>
        private bool ValidateDocumentBeforeExport()
        {
            if (_doc == null) return false;

            // Hard mode is the default when settings are missing.
            bool hardMode = _settings?.ExportValidationHardMode ?? true;

            var invalidPieces = new List<string>();
            foreach (IsoPiece piece in _doc.Pieces)
            {
                // Hard mode can only block more pieces than industrial mode, because it includes
                // the industrial check.
                bool blocked = hardMode
                    ? HasExportHardValidationProblem(piece)
                    : HasExportIndustrialValidationProblem(piece);

                if (blocked) invalidPieces.Add(piece.Name);
            }

            if (invalidPieces.Count == 0)
                return true;

            // Distinct keeps a name that appears on several pieces from being listed more than
            // once.
            string names = string.Join(", ", invalidPieces.Distinct());
            string modeText = hardMode
                ? LocalizationService.T("Validazione export HARD")
                : LocalizationService.T("Validazione export industriale");

            // No is the default button, so pressing Enter blocks the export.
            MessageBoxResult answer = MessageBox.Show(
                LocalizationService.T("Sono presenti problemi nel piazzato prima dell'export.") + "\r\n\r\n" +
                LocalizationService.T("Modalità controllo:") + " " + modeText + "\r\n\r\n" +
                LocalizationService.T("Controllare i pezzi:") + "\r\n" + names + "\r\n\r\n" +
                LocalizationService.T("Vuoi continuare comunque l'export?") + "\r\n\r\n" +
                LocalizationService.T("Sì = continua export") + "\r\n" +
                LocalizationService.T("No = blocca export e torna al piazzato"),
                modeText,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (answer == MessageBoxResult.Yes)
            {
                Log(string.Format(LocalizationService.T("VALIDAZIONE EXPORT CONTINUATA DALL'UTENTE ({0}): {1}"), modeText, names));
                return true;
            }

            Log(string.Format(LocalizationService.T("VALIDAZIONE EXPORT BLOCCATA DALL'UTENTE ({0}): {1}"), modeText, names));
            return false;
        }

        /// <summary>
        /// Checks three conditions in turn; the first true one short-circuits the rest. A null
        /// piece is never blocking.
        /// </summary>
        private bool HasExportHardValidationProblem(IsoPiece piece)
        {
            if (piece == null) return false;

            return MovingButterflyGroupHasRealProblem(piece)
                || MovingButterflyGroupHasFinalHardAreaProblem(piece)
                || MovingButterflyGroupHasSignedPenetrationProblem(piece);
        }

        /// <summary>
        /// Uses only the first of the hard-mode checks.
        /// </summary>
        private bool HasExportIndustrialValidationProblem(IsoPiece piece)
        {
            if (piece == null) return false;

            return MovingButterflyGroupHasRealProblem(piece);
        }

        /// <summary>
        /// Returns true for a licensed copy. For the demo it shows the ISO/GBR message and returns
        /// false.
        /// </summary>
        private bool EnsureExportAllowed()
        {
            if (!LicenseService.Current.IsDemo)
                return true;

            MessageBox.Show(
                "Versione DEMO.\n\nL'esportazione ISO/GBR è disabilitata.\nAttiva il software per esportare.",
                "PriveVia DEMO",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }
/// <summary>
/// Asks for a file through the preview window, then for the direction and gap. It loads, scales and
/// normalizes the file, shifts it next to the current pieces and appends its pieces to _doc. Errors
/// after the undo snapshot are shown and logged.
/// </summary>
private void MergeFile_Click(object sender, RoutedEventArgs e)
        {
            if (_doc == null)
            {
                MessageBox.Show("Apri prima un file.");
                return;
            }

            var mergePreview = new IsoPreviewOpenWindow(
                _settings,
                Directory.Exists(_settings.LastOpenPath) ? _settings.LastOpenPath : null,
                "Unisci ISO/GBR con anteprima")
            {
                Owner = this
            };

            if (mergePreview.ShowDialog() != true || string.IsNullOrWhiteSpace(mergePreview.SelectedFileName))
                return;

            string mergeFile = mergePreview.SelectedFileName;
            // A .plt/.hpgl file is refused unless the option is enabled, before any options dialog
            // opens.
            bool hpglMerge = IsHpglExperimentalPath948(mergeFile);
            if (hpglMerge && !_settings.HpglImportExperimentalEnabled)
            {
                MessageBox.Show("Import HPGL/PLT non abilitato.\n\nApri Opzioni > Importazione HPGL/PLT e abilita la funzione prima di importare file .plt/.hpgl.",
                    "Import HPGL/PLT", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var mergeOptions = new MergeFileOptionsWindow
            {
                Owner = this
            };

            if (mergeOptions.ShowDialog() != true)
                return;

            bool horizontal = mergeOptions.AppendHorizontal;
            double buffer = mergeOptions.BufferMm;

            try
            {
                // Takes the snapshot before the document is touched, so the whole merge can be
                // undone in one step.
                SaveUndoState();

                // The parser flags are copied from settings, so a fallback load honours the same
                // pen and label options as a normal open.
                _parser.ImportPenD1D2 = _settings.ImportPenD1D2;
                _parser.ImportLabelsM31 = _settings.ImportLabelsM31;
                // HPGL/PLT: come all'apertura, il documento dell'anteprima o parser + builder HPGL (già in mm).
                IsoDocument? other = mergePreview.TakeSelectedPreviewDocument(mergeFile);
                // The preview's already-loaded document is reused when available. Otherwise HPGL
                // files are parsed and built, and anything else, including HPGL when the builder
                // returns null, goes to the ISO parser.
                if (other == null && hpglMerge)
                {
                    var hpglOptions = HpglExperimentalImportOptions.FromSettings(_settings);
                    other = new HpglExperimentalDocumentBuilder().Build(new HpglExperimentalParser().ParseFile(mergeFile, hpglOptions, _settings), hpglOptions).Document;
                }
                other ??= _parser.LoadIso(mergeFile);

                if (other == null || other.Pieces.Count == 0)
                {
                    MessageBox.Show("File vuoto o non valido.");
                    return;
                }

                // HPGL documents are treated as already in mm. Otherwise the preview's scale is
                // used, then the current import scale. A non-positive result becomes 1.0, which
                // leaves the geometry unscaled.
                double mergeScale = hpglMerge ? 1.0 : mergePreview.HasSelectedImportScale ? mergePreview.SelectedImportScale : _importScale;
                if (mergeScale <= 0) mergeScale = 1.0;
                ScaleImportedDocumentForMerge(other, mergeScale);

                Rect currentBounds = ComputeAllPiecesBounds();
                Rect otherBoundsBefore = GeometryTransformEngine.GetRealDocumentBounds(other);

                if (currentBounds.IsEmpty || otherBoundsBefore.IsEmpty)
                {
                    MessageBox.Show("Impossibile calcolare i limiti reali dei file da unire.");
                    return;
                }

                // GeometryTransformEngine non sposta le etichette M31: seguono i pezzi qui.
                MoveMergeLabelsWithPieces(other, -otherBoundsBefore.Left, -otherBoundsBefore.Top);
                // By this point the labels have been shifted by the old top-left, so they match
                // where normalization moves the pieces.
                GeometryTransformEngine.NormalizeDocumentGeometry(other);
                Rect otherBounds = GeometryTransformEngine.GetRealDocumentBounds(other);

                // Horizontal example: current Right 500, gap 20 and other Left 0 give dx = 520,
                // and dy lines up the tops. Vertical mode lines up the left edges and places the
                // other document below Bottom plus the gap.
                double dx;
                double dy;
                if (horizontal)
                {
                    dx = currentBounds.Right + buffer - otherBounds.Left;
                    dy = currentBounds.Top - otherBounds.Top;
                }
                else
                {
                    dx = currentBounds.Left - otherBounds.Left;
                    dy = currentBounds.Bottom + buffer - otherBounds.Top;
                }

                // Labels move first because the geometry transform does not carry them.
                MoveMergeLabelsWithPieces(other, dx, dy);
                GeometryTransformEngine.TransformDocumentGeometry(other, dx, dy, true);

                // Merged pieces continue the numbering after the highest existing "N" number,
                // whatever names they had in their own file.
                int nextN = GetNextPieceNumber(_doc);

                // Evita refresh pesanti mentre sto copiando.
                PiecesList.ItemsSource = null;
                try
                {
                    // With ItemsSource detached, each Add does not make the list rebuild.
                    for (int i = 0; i < other.Pieces.Count; i++)
                    {
                        IsoPiece p = other.Pieces[i];
                        p.Name = "N" + nextN;
                        nextN++;
                        _doc.Pieces.Add(p);
                    }
                }
                finally
                {
                    // Runs in finally so the list is reattached even if an Add throws.
                    PiecesList.ItemsSource = _doc.Pieces;
                }

                // The document size only grows, while the placement area is reset to exactly cover
                // all pieces, the merged ones included.
                Rect finalBounds = ComputeAllPiecesBounds();
                if (!finalBounds.IsEmpty)
                {
                    _doc.Width = Math.Max(_doc.Width, finalBounds.Right);
                    _doc.Height = Math.Max(_doc.Height, finalBounds.Bottom);
                    _doc.PlacementArea.OriginX = finalBounds.Left;
                    _doc.PlacementArea.OriginY = finalBounds.Top;
                    _doc.PlacementArea.WidthMm = finalBounds.Width;
                    _doc.PlacementArea.HeightMm = finalBounds.Height;
                    UpdatePlacementAreaBoxes();
                }

                // Collisions are recomputed because the new pieces can touch existing ones. Redraw
                // runs only when zoom-to-fit did not.
                UpdateAllCollisions();
                if (!TryZoomToFit())
                    Redraw();
                Log($"PATCH 897 MERGE PREVIEW SCALE: file={Path.GetFileName(mergeFile)}, scala={mergeScale:0.###} ({mergePreview.SelectedImportScaleSource}).");

                Log(
                    $"File unito: {Path.GetFileName(mergeFile)} | " +
                    $"direzione={(horizontal ? "destra" : "sotto")} | " +
                    $"buffer={buffer:0.###} mm | " +
                    $"bounds finali={finalBounds.Width:0.#} x {finalBounds.Height:0.#} mm");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Errore unione file", MessageBoxButton.OK, MessageBoxImage.Error);
                Log("Errore unione file: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns one more than the largest integer found in piece names, after trimming and
        /// dropping one leading N or n. Example: "N3", " n7 " and "Foo" give 7 + 1 = 8. An empty
        /// document, or one with no numeric names, gives 1.
        /// </summary>
        private int GetNextPieceNumber(IsoDocument doc)
        {
            int max = 0;

            foreach (IsoPiece p in doc.Pieces)
            {
                if (string.IsNullOrWhiteSpace(p.Name))
                    continue;

                string s = p.Name.Trim();
                if (s.Length > 0 && (s[0] == 'N' || s[0] == 'n'))
                    s = s.Substring(1);

                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    max = Math.Max(max, n);
            }

            return max + 1;
        }

        /// <summary>
        /// Multiplies every coordinate, size and offset of each piece, plus the document width and
        /// height, by scale. A scale within 1e-6 of 1.0 returns without changes.
        /// </summary>
        private void ScaleImportedDocumentForMerge(IsoDocument doc, double scale)
        {
            if (Math.Abs(scale - 1.0) < 0.000001)
                return;

            foreach (IsoPiece p in doc.Pieces)
            {
                for (int i = 0; i < p.Contour.Count; i++)
                {
                    IsoPoint pt = p.Contour[i];
                    // Points that fail IsValidPoint are left as they are rather than scaled.
                    if (IsValidPoint(pt))
                        p.Contour[i] = new IsoPoint(pt.X * scale, pt.Y * scale);
                }

                foreach (IsoSegment seg in p.Segments)
                {
                    if (IsValidPoint(seg.A))
                        seg.A = new IsoPoint(seg.A.X * scale, seg.A.Y * scale);

                    if (IsValidPoint(seg.B))
                        seg.B = new IsoPoint(seg.B.X * scale, seg.B.Y * scale);
                }

                foreach (IsoNotch n in p.Notches)
                {
                    if (IsValidPoint(n.Position))
                        n.Position = new IsoPoint(n.Position.X * scale, n.Position.Y * scale);

                    if (n.EndPosition != null && IsValidPoint(n.EndPosition))
                        n.EndPosition = new IsoPoint(n.EndPosition.X * scale, n.EndPosition.Y * scale);

                    // Notch sizes and hole diameters are scaled along with positions, so shapes
                    // keep their proportions.
                    n.Size *= scale;
                    n.Width *= scale;
                }

                foreach (IsoHole h in p.Holes)
                {
                    if (IsValidPoint(h.Center))
                        h.Center = new IsoPoint(h.Center.X * scale, h.Center.Y * scale);

                    h.Diameter *= scale;
                }

                for (int i = 0; i < p.ButterflyFoldLine.Count; i++)
                {
                    IsoPoint pt = p.ButterflyFoldLine[i];
                    if (IsValidPoint(pt))
                        p.ButterflyFoldLine[i] = new IsoPoint(pt.X * scale, pt.Y * scale);
                }

                for (int i = 0; i < p.OriginalContour.Count; i++)
                {
                    IsoPoint pt = p.OriginalContour[i];
                    if (IsValidPoint(pt))
                        p.OriginalContour[i] = new IsoPoint(pt.X * scale, pt.Y * scale);
                }

                foreach (IsoLabel l in p.Labels)
                {
                    if (IsValidPoint(l.Position))
                        l.Position = new IsoPoint(l.Position.X * scale, l.Position.Y * scale);
                }

                if (p.ButterflyAxisStart != null && IsValidPoint(p.ButterflyAxisStart))
                    p.ButterflyAxisStart = new IsoPoint(p.ButterflyAxisStart.X * scale, p.ButterflyAxisStart.Y * scale);

                if (p.ButterflyAxisEnd != null && IsValidPoint(p.ButterflyAxisEnd))
                    p.ButterflyAxisEnd = new IsoPoint(p.ButterflyAxisEnd.X * scale, p.ButterflyAxisEnd.Y * scale);

                // Offsets scale too. Without this, pieces whose geometry scaled would sit at
                // unscaled offsets and drift apart.
                p.OffsetX *= scale;
                p.OffsetY *= scale;
            }

            doc.Width *= scale;
            doc.Height *= scale;
        }

        // Etichette in coordinate del pezzo: la trasformazione seguente le cuoce con l'offset e azzera l'offset.
        private static void MoveMergeLabelsWithPieces(IsoDocument doc, double dx, double dy)
        {
            // Each label gets its piece's offset plus dx, dy, so it ends up where the transform
            // will place the baked piece geometry.
            foreach (IsoPiece p in doc.Pieces)
            {
                foreach (IsoLabel l in p.Labels)
                    l.Position = new IsoPoint(l.Position.X + p.OffsetX + dx, l.Position.Y + p.OffsetY + dy);
            }
        }

        /// <summary>
        /// Thin wrapper: moves the whole document by dx, dy through the engine, passing true to its
        /// last parameter.
        /// </summary>
        private void BakeMoveDocumentGeometry(IsoDocument doc, double dx, double dy)
        {
            GeometryTransformEngine.TransformDocumentGeometry(doc, dx, dy, true);
        }

        private void BakeMovePieceGeometry(IsoPiece piece, double dx, double dy)
        {
            GeometryTransformEngine.TransformPieceGeometry(piece, dx, dy);
        }

        /// <summary>
        /// Shared by the merge step and ComputeAllPiecesBounds, so both measure bounds with the
        /// engine's rules.
        /// </summary>
        private Rect ComputeDocumentRealBounds(IsoDocument doc)
        {
            return GeometryTransformEngine.GetRealDocumentBounds(doc);
        }

        /// <summary>
        /// Widens the running min/max by every point of the piece, shifted by its offset. Callers
        /// should seed the minima with large values and the maxima with small ones.
        /// </summary>
        private void IncludePieceRealBounds(IsoPiece piece, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            foreach (IsoPoint p in piece.Contour)
                IncludePointInRealBounds(p, piece, ref minX, ref minY, ref maxX, ref maxY);

            foreach (IsoSegment s in piece.Segments)
            {
                IncludePointInRealBounds(s.A, piece, ref minX, ref minY, ref maxX, ref maxY);
                IncludePointInRealBounds(s.B, piece, ref minX, ref minY, ref maxX, ref maxY);
            }

            foreach (IsoNotch n in piece.Notches)
            {
                IncludePointInRealBounds(n.Position, piece, ref minX, ref minY, ref maxX, ref maxY);
                IncludePointInRealBounds(n.EndPosition, piece, ref minX, ref minY, ref maxX, ref maxY);
            }

            foreach (IsoHole h in piece.Holes)
                IncludePointInRealBounds(h.Center, piece, ref minX, ref minY, ref maxX, ref maxY);

            foreach (IsoPoint p in piece.ButterflyFoldLine)
                IncludePointInRealBounds(p, piece, ref minX, ref minY, ref maxX, ref maxY);

            foreach (IsoPoint p in piece.OriginalContour)
                IncludePointInRealBounds(p, piece, ref minX, ref minY, ref maxX, ref maxY);

            IncludePointInRealBounds(piece.ButterflyAxisStart, piece, ref minX, ref minY, ref maxX, ref maxY);
            IncludePointInRealBounds(piece.ButterflyAxisEnd, piece, ref minX, ref minY, ref maxX, ref maxY);
        }

        /// <summary>
        /// Null or invalid points are skipped, so optional points such as missing notch ends or
        /// butterfly axes do not pull the bounds toward zero.
        /// </summary>
        private void IncludePointInRealBounds(IsoPoint? p, IsoPiece piece, ref double minX, ref double minY, ref double maxX, ref double maxY)
        {
            if (p == null || !IsValidPoint(p))
                return;

            double x = p.X + piece.OffsetX;
            double y = p.Y + piece.OffsetY;

            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        /// <summary>
        /// Returns Rect.Empty when no document is open. Otherwise it returns the engine's real
        /// bounds of _doc.
        /// </summary>
        private Rect ComputeAllPiecesBounds()
        {
            if (_doc == null)
                return Rect.Empty;

            return ComputeDocumentRealBounds(_doc);
        }
    }
}
