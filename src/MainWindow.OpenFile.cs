/*
 * Opens an ISO or DXF cutting file chosen in a preview dialog and makes it the window's current
 * document. After the dialog closes, HPGL extensions go to a separate opener, DXF files are
 * refused unless enabled in settings, and the rest are loaded from the preview, the DXF importer
 * or the ISO parser. The chosen scale is then applied, undo history and transient state are
 * cleared, and the piece list, placement area and view are refreshed. Exceptions thrown inside the
 * load block are shown in a message box.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow
    {
        private void OpenIso_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts in the last used folder only if that folder still exists;
            // otherwise null is passed.
            var dialog = new IsoPreviewOpenWindow(_settings, Directory.Exists(_settings.LastOpenPath) ? _settings.LastOpenPath : null, null)
            {
                Owner = this
            };

            // The scale boxes are reset to the defaults before the dialog opens, so they stay
            // reset even if the user then cancels.
            ImportScaleBox.Text = _settings.DefaultImportScale.ToString("0.###");
            ExportScaleBox.Text = GetSameAsImportExportText945();
            ShrinkXBox.Text = _settings.DefaultShrinkXPercent.ToString("0.###");
            ShrinkYBox.Text = _settings.DefaultShrinkYPercent.ToString("0.###");

            var result = dialog.ShowDialog();
            // A cancelled dialog or a blank file name returns without touching the current
            // document.
            if (result != true || string.IsNullOrWhiteSpace(dialog.SelectedFileName))
                return;

            string file = dialog.SelectedFileName;

            if (IsHpglExperimentalPath948(file))
            {
                TryOpenHpglExperimental948(file);
                return;
            }

            bool isDxfFile = IsDxfPath1090(file);
            // A disabled DXF import stops here, before any document state changes.
            if (isDxfFile && !_settings.DxfImportEnabled)
            {
                MessageBox.Show(
                    LocalizationService.T("Import DXF non abilitato. Apri Opzioni > Importazione DXF e abilita la funzione."),
                    LocalizationService.T("Importazione DXF"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                // The parser options are copied from settings before any ISO parse below.
                _parser.ImportPenD1D2 = _settings.ImportPenD1D2;
                _parser.ImportLabelsM31 = _settings.ImportLabelsM31;

                DxfImportResult? dxfResult = null;
                // A document from the dialog's preview is used first. Only when it is null and the
                // file is DXF does the DXF importer run.
                IsoDocument? loadedDoc = dialog.TakeSelectedPreviewDocument(file);
                if (loadedDoc == null && isDxfFile)
                {
                    var dxfService = new DxfImportService(_settings);
                    dxfResult = dxfService.Load(file);
                    loadedDoc = dxfResult.Document;
                }

                // Any document still null here falls through to the ISO parser. If the parser
                // throws, _doc and the undo history stay as they were.
                _doc = loadedDoc ?? _parser.LoadIso(file);
                ClearUndoRedoHistory();

                // 1029: ogni apertura e un documento nuovo. Per questo si ripulisce sempre
                // la rastrelliera/appoggio temporaneo, si resetta la memoria collisioni e li
                // si azzera il fondo verde/rosso del documento precedente: i colori devono
                // derivare solo dai campi IsoPiece.HasCollision del nuovo documento aperto.
                ResetTransientStateForNewDocument1029("open-iso");

                // PATCH 1050/1051: un nuovo ISO/DXF non eredita il riquadro
                // di nesting del documento precedente.
                ClearNestingAdvisoryBanner1050();

                // Scale precedence is: the scale picked in the dialog, then the DXF units, then
                // the scale detected in the ISO file after the G70 normalisation. Each tuple
                // carries the scale, whether the file declared it, and a source text.
                var preferredScale = dialog.HasSelectedImportScale
                    ? (dialog.SelectedImportScale, dialog.SelectedImportScaleDeclared, dialog.SelectedImportScaleSource)
                    : (isDxfFile && dxfResult != null
                        ? (dxfResult.MillimetersPerUnit, dxfResult.UnitsDeclared, dxfResult.UnitDescription)
                        : NormalizeG70ScaleIfLikelyCentiInch853(_doc, ImportScaleDetector.DetectFile(file)));
                _importScale = preferredScale.Item1;
                ImportScaleBox.Text = _importScale.ToString("0.########", CultureInfo.InvariantCulture);
                // A non-positive import scale, such as 0, makes the export scale fall back to the
                // configured default.
                _exportScale = _importScale > 0 ? _importScale : _settings.DefaultExportScale;
                ExportScaleBox.Text = GetSameAsImportExportText945();
                ScaleInfoText.Text = preferredScale.Item2
                    ? string.Format(LocalizationService.T("Scala dichiarata nel file: {0:0.###} ({1})"), _importScale, preferredScale.Item3)
                    : string.Format(LocalizationService.T("Scala non dichiarata nel file. Usata scala: {0:0.###}"), _importScale);

                Log($"PATCH 897 OPEN PREVIEW SCALE: scala={_importScale:0.###} ({preferredScale.Item3}); anteprima e import usano la stessa scala.");

                ApplyScaleToDocument(_doc, _importScale);

                // Locking runs after scaling, so every piece of the new document starts locked.
                if (_settings.LockPiecesOnOpen)
                {
                    foreach (var piece in _doc.Pieces)
                        piece.Locked = true;
                    Log("Tutti i pezzi sono stati bloccati automaticamente all'apertura.");
                }

                Log(preferredScale.Item2
                    ? string.Format(LocalizationService.T("Scala dichiarata nel file: {0:0.###} ({1})"), _importScale, preferredScale.Item3)
                    : string.Format(LocalizationService.T("Scala non dichiarata nel file. Usata scala: {0:0.###}"), _importScale));

                PiecesList.ItemsSource = _doc.Pieces;
                FileText.Text = file;
                _doc.SourcePath = file;
                FitPlacementAreaToPieces();
                UpdatePlacementAreaBoxes();

                // For an empty document, FirstOrDefault gives null, which clears the selection.
                _selectedPiece = _doc.Pieces.FirstOrDefault();
                _selectedEntity = _selectedPiece;
                _selectedNotch = null;
                PiecesList.SelectedItem = _selectedPiece;

                // GetDirectoryName can return null for a root path. An empty string is stored in
                // that case.
                _settings.LastOpenPath = Path.GetDirectoryName(file) ?? "";
                _settings.Save();

                // If zoom-to-fit fails, a plain fit and redraw still refresh the canvas.
                if (!TryZoomToFit())
                {
                    FitView();
                    Redraw();
                }
                Log(string.Format(LocalizationService.T("Importati {0} pezzi da {1}"), _doc.Pieces.Count, Path.GetFileName(file)));
                if (isDxfFile)
                    Log("DXF 2D importato con configurazione Opzioni > Importazione DXF.");
            }
            catch (Exception ex)
            {
                // For DXF files the error text is passed through localization; for ISO files the
                // raw message is shown.
                MessageBox.Show(isDxfFile ? LocalizationService.T(ex.Message) : ex.Message, isDxfFile ? LocalizationService.T("Errore import DXF") : "Errore import ISO", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static bool IsHpglExperimentalPath948(string path)
        {
            // Matching is case-insensitive, so "cut.PLT" gives ".plt" and matches. A path with no
            // extension gives an empty string and returns false.
            string extension = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
            return extension == ".plt" || extension == ".hpgl" || extension == ".hpg";
        }

        private static bool IsDxfPath1090(string path)
        {
            // This is an ordinal, case-insensitive comparison, so "part.DXF" matches but
            // "part.dxf.bak" does not.
            return string.Equals(Path.GetExtension(path), ".dxf", StringComparison.OrdinalIgnoreCase);
        }
    }
}
