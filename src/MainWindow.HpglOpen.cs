/*
 * Imports an HPGL/PLT plot file into the main window as a new document, but only when the
 * experimental import setting is on. Parsing and building are handed to the experimental parser
 * and document builder; V notches are then optionally recognised again with the configured
 * criteria. Afterwards the method installs the document, resets editing state, sets the import and
 * export scale and the placement area, and selects the first piece. It then writes a long series
 * of diagnostic log lines from the parse and build counters. Text trace files are written only
 * when raw debug paths are enabled in settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using PriveVia.Models;
using PriveVia.Services;
using Microsoft.Win32;
using System.Windows.Input;
using Models = PriveVia.Models;
using WpfShapes = System.Windows.Shapes;
using Cursors = System.Windows.Input.Cursors;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true only when the whole import and logging sequence completes; returns false when
    /// the feature is disabled or when any step throws, after telling the user with a message box.
    /// </summary>
    private bool TryOpenHpglExperimental948(string fileName)
    {
        // The guard comes before any parsing, so with the feature off the current document,
        // selection and settings stay exactly as they were.
        if (!_settings.HpglImportExperimentalEnabled)
        {
            MessageBox.Show("Import HPGL/PLT non abilitato.\n\nApri Opzioni > Importazione HPGL/PLT e abilita la funzione prima di importare file .plt/.hpgl.",
                "Import HPGL/PLT", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // One try block covers parsing, building, installing the document and logging, so any
        // failure in that sequence ends up in the single error dialog at the end.
        try
        {
            // The same options object is passed to both parser and builder so that they agree on
            // scale mode, notch limits and the other import switches taken from the settings.
            var options = HpglExperimentalImportOptions.FromSettings(_settings);
            var parser = new HpglExperimentalParser();
            // The settings are passed to the parser along with the options, so the parse result
            // already carries the chosen scale and the header metadata that the logging below
            // reads back.
            var parseResult = parser.ParseFile(fileName, options, _settings);
            var builder = new HpglExperimentalDocumentBuilder();
            // The build result owns the new document plus every counter and diagnostic list logged
            // later; nothing else in this method recomputes those figures, apart from the notch
            // counts below.
            var buildResult = builder.Build(parseResult, options);

            // With notch recognition enabled, the V notches in the built pieces are worked out
            // again using the criteria configured in the window, not the builder's own.
            if (options.RecognizeNotches)
            {
                var notchCriteria = BuildConfiguredVNotchRecognitionCriteria();
                // Existing V markers are removed before recognition runs. Without this step the
                // new results would stack on top of the old ones, and the removed count is logged
                // as the previous total.
                int removedOldNotches = VNotchRecognitionService.RemoveExistingMarkers(buildResult.Document.Pieces);
                var notchRecognition = VNotchRecognitionService.Recognize(buildResult.Document.Pieces, notchCriteria);
                // The V count is the sum of the internal and external V notches found by this
                // pass. For example, 3 internal plus 5 external gives 8, which replaces whatever
                // the builder reported.
                buildResult.NotchVCount = notchRecognition.InternalCount + notchRecognition.ExternalCount;
                // The total notch count is summed again over all pieces because removal and
                // recognition have changed the notch lists. The value stored by the builder would
                // now be stale.
                buildResult.NotchCount = buildResult.Document.Pieces.Sum(piece => piece.Notches.Count);
                Log("HPGL/PLT: V ricalcolate con i parametri correnti "
                    + notchCriteria.MaximumDepthMm.ToString("0.###", CultureInfo.InvariantCulture)
                    + " x " + notchCriteria.MaximumWidthMm.ToString("0.###", CultureInfo.InvariantCulture)
                    + " mm; precedenti=" + removedOldNotches.ToString(CultureInfo.InvariantCulture)
                    + ", riconosciute=" + buildResult.NotchVCount.ToString(CultureInfo.InvariantCulture)
                    + ".");
            }

            // From this point the window shows the new document, so a later exception leaves it in
            // place even though the method returns false.
            _doc = buildResult.Document;
            // When the setting is on, every imported piece is locked before the user can interact
            // with it.
            if (_settings.LockPiecesOnOpen)
            {
                foreach (var piece in _doc.Pieces)
                    piece.Locked = true;
                Log("Tutti i pezzi sono stati bloccati automaticamente all'apertura.");
            }
            // Undo and redo history is cleared after the new document is assigned, so no undo step
            // can reach back into the previous file.
            ClearUndoRedoHistory();
            // The transient state is reset with an "open-hpgl" tag. The tag identifies this
            // opening path to the shared reset routine.
            ResetTransientStateForNewDocument1029("open-hpgl");
            ClearNestingAdvisoryBanner1050();
            // A zero or negative scale from the parser falls back to 1.0 mm per file unit, so the
            // scale boxes never show an unusable factor.
            _importScale = parseResult.ScaleMmPerUnit > 0 ? parseResult.ScaleMmPerUnit : 1.0;
            // The export scale starts equal to the import scale, and the export box shows the
            // "same as import" text rather than a number.
            _exportScale = _importScale;
            // The format keeps up to eight decimals and drops trailing zeros. For example, 0.025
            // is shown as "0.025" and 1.0 as "1".
            ImportScaleBox.Text = _importScale.ToString("0.########", CultureInfo.InvariantCulture);
            ExportScaleBox.Text = GetSameAsImportExportText945();
            // When the parser reports no scale source, the configured scale mode is displayed
            // instead. The same fallback value drives the validation labels computed further down.
            string scaleSource = string.IsNullOrWhiteSpace(parseResult.ScaleSource) ? options.ScaleMode : parseResult.ScaleSource;
            ScaleInfoText.Text = "HPGL/PLT: scala " + _importScale.ToString("0.########", CultureInfo.InvariantCulture) + " mm/unità-file (" + scaleSource + ")";
            // The piece list is bound directly to the document's piece collection, so it shows the
            // new pieces without further copying.
            PiecesList.ItemsSource = _doc.Pieces;
            FileText.Text = fileName;
            _doc.SourcePath = fileName;

            // The outer frame sets the placement area only when it was detected, is non-empty, and
            // has positive width and height. A frame of zero width or height therefore falls
            // through to fitting the area around the pieces.
            if (buildResult.OuterFrameDetected && !buildResult.OuterFrameNormalizedBounds.IsEmpty
                && buildResult.OuterFrameNormalizedBounds.Width > 0 && buildResult.OuterFrameNormalizedBounds.Height > 0)
            {
                // The normalised frame bounds are used here, not the raw frame bounds. The
                // normalised ones are in the same space as the built pieces.
                _doc.PlacementArea.OriginX = buildResult.OuterFrameNormalizedBounds.Left;
                _doc.PlacementArea.OriginY = buildResult.OuterFrameNormalizedBounds.Top;
                _doc.PlacementArea.WidthMm = buildResult.OuterFrameNormalizedBounds.Width;
                _doc.PlacementArea.HeightMm = buildResult.OuterFrameNormalizedBounds.Height;
                Log(string.Format(CultureInfo.InvariantCulture,
                    "PATCH 960 HPGL OUTER FRAME: materasso da frame esterno {0:0.###} x {1:0.###} mm, origine=({2:0.###},{3:0.###}).",
                    _doc.PlacementArea.WidthMm, _doc.PlacementArea.HeightMm,
                    _doc.PlacementArea.OriginX, _doc.PlacementArea.OriginY));
            }
            else
            {
                // With no usable frame, the placement area is fitted to the pieces instead.
                FitPlacementAreaToPieces();
            }
            // The placement-area input boxes are refreshed after either branch, so they match the
            // area that was actually chosen.
            UpdatePlacementAreaBoxes();

            // The first piece becomes the selection, or null when the import produced no pieces.
            // Any previous notch selection is cleared because it belonged to the old document.
            _selectedPiece = _doc.Pieces.FirstOrDefault();
            _selectedEntity = _selectedPiece;
            _selectedNotch = null;
            PiecesList.SelectedItem = _selectedPiece;

            // Only the directory is stored as the last open path, or an empty string when the path
            // has none. The settings are saved immediately.
            _settings.LastOpenPath = Path.GetDirectoryName(fileName) ?? "";
            _settings.Save();
            // When zoom-to-fit reports failure, the view is fitted and redrawn directly so the new
            // pieces still appear on screen.
            if (!TryZoomToFit()) { FitView(); Redraw(); }

            // Unsupported commands are listed in sorted order, or "nessuno" when there are none,
            // so the log line is the same for the same input.
            string unsupported = parseResult.UnsupportedCommands.Count == 0
                ? "nessuno"
                : string.Join(",", parseResult.UnsupportedCommands.OrderBy(x => x));

            // The linear notch limit defaults to 10 mm when the option is zero or negative. In
            // this method the value is used only in the metadata log line.
            double maxLinearCutterNotchMm = options.NotchMaximumLengthMm > 0 ? options.NotchMaximumLengthMm : 10.0;
            // A missing header scale and blank header fields all log as "n/a", keeping every field
            // of the validation line present.
            string headerScale = parseResult.HeaderScaleMmPerUnit.HasValue
                ? parseResult.HeaderScaleMmPerUnit.Value.ToString("0.########", CultureInfo.InvariantCulture)
                : "n/a";
            // The requested mode falls back to the configured scale mode when the parser leaves it
            // blank.
            string requestedMode = string.IsNullOrWhiteSpace(parseResult.RequestedScaleMode) ? options.ScaleMode : parseResult.RequestedScaleMode;
            string headerMetadataSource = string.IsNullOrWhiteSpace(parseResult.HeaderMetadataSource) ? "n/a" : parseResult.HeaderMetadataSource;
            string headerRawValue = string.IsNullOrWhiteSpace(parseResult.HeaderScaleRawValue) ? "n/a" : parseResult.HeaderScaleRawValue;
            string headerStatus = string.IsNullOrWhiteSpace(parseResult.HeaderMetadataStatus) ? "n/a" : parseResult.HeaderMetadataStatus;
            string fallbackReason = string.IsNullOrWhiteSpace(parseResult.ScaleFallbackReason) ? "n/a" : parseResult.ScaleFallbackReason;
            // Only the two named header sources count as a header scale chosen from file metadata.
            // The comparison ignores case.
            bool selectedTrustedHeaderScale = string.Equals(scaleSource, "header-meltelor", StringComparison.OrdinalIgnoreCase)
                || string.Equals(scaleSource, "header-cad-dimensions1022", StringComparison.OrdinalIgnoreCase);
            // A fallback is reported only when the requested mode is "Auto" and neither header
            // source was chosen, meaning auto mode ended up using the option scale.
            bool fallbackToOptions = string.Equals(requestedMode, "Auto", StringComparison.OrdinalIgnoreCase)
                && !selectedTrustedHeaderScale;
            // The validation label is chosen in order. Source "header-meltelor" gives
            // "ok-header-meltelor", the CAD dimensions source gives its own ok label, auto mode
            // without a header scale gives "fallback-opzioni", and any other case gives
            // "opzioni-manuale".
            string validationText = string.Equals(scaleSource, "header-meltelor", StringComparison.OrdinalIgnoreCase)
                ? "ok-header-meltelor"
                : string.Equals(scaleSource, "header-cad-dimensions1022", StringComparison.OrdinalIgnoreCase)
                    ? "ok-header-cad-dimensions1022"
                    : fallbackToOptions
                        ? "fallback-opzioni"
                        : "opzioni-manuale";
            // A single validation line records the requested and effective scale, the header
            // details, and the piece count and sheet size declared in the header. A non-finite
            // inference error is written as "n/a".
            Log("PATCH 958 HPGL AUTO SCALE VALIDATION: file=" + Path.GetFileName(fileName)
                + ", modo=" + requestedMode
                + ", scalaRichiesta=" + parseResult.RequestedScaleMmPerUnit.ToString("0.########", CultureInfo.InvariantCulture)
                + ", scalaEffettiva=" + parseResult.ScaleMmPerUnit.ToString("0.########", CultureInfo.InvariantCulture)
                + ", fonteScala=" + scaleSource
                + ", scalaHeader=" + headerScale
                + ", headerKey=" + headerMetadataSource
                + ", headerRaw=" + headerRawValue
                + ", headerStatus=" + headerStatus
                + ", fallback=" + (fallbackToOptions ? "si" : "no")
                + ", motivoFallback=" + fallbackReason
                + ", pezziDichiarati1022=" + (parseResult.DeclaredPieceCount1022?.ToString(CultureInfo.InvariantCulture) ?? "n/a")
                + ", materassoDichiarato1022=" + (parseResult.DeclaredWidthMm1022 is null || parseResult.DeclaredHeightMm1022 is null ? "n/a" : parseResult.DeclaredWidthMm1022.Value.ToString("0.###", CultureInfo.InvariantCulture) + "x" + parseResult.DeclaredHeightMm1022.Value.ToString("0.###", CultureInfo.InvariantCulture))
                + ", erroreScala1022=" + (double.IsFinite(parseResult.CadScaleInferenceError1022) ? parseResult.CadScaleInferenceError1022.ToString("0.####", CultureInfo.InvariantCulture) : "n/a")
                + ", validazione=" + validationText + ".");

            // With pen mapping off the status is "non-applicata". With mapping on but no path
            // mapped to the contour role it is a warning. Otherwise it is "ok-ruoli-autorevoli".
            string penRoleStatus = !buildResult.PenMappingEnabled ? "non-applicata"
                : buildResult.RoleContourPathCount <= 0 ? "attenzione-nessun-contorno-mappato"
                : "ok-ruoli-autorevoli";
            // The raw role counts show how the pen-to-role mapping split the paths, including how
            // many paths were dropped because of their role.
            Log("PATCH 959 HPGL SP ROLE MAPPING: file=" + Path.GetFileName(fileName)
                + ", attiva=" + (buildResult.PenMappingEnabled ? "si" : "no")
                + ", mapping=" + (string.IsNullOrWhiteSpace(buildResult.PenMappingDescription) ? "n/a" : buildResult.PenMappingDescription)
                + ", ruoliRaw=contorni:" + buildResult.RoleContourPathCount
                + ",linee:" + buildResult.RoleInternalLinePathCount
                + ",fori:" + buildResult.RoleHolePathCount
                + ",tacche:" + buildResult.RoleNotchPathCount
                + ",label:" + buildResult.RoleLabelPathCount
                + ",ignora:" + buildResult.RoleIgnorePathCount
                + ",unknown:" + buildResult.RoleUnknownPathCount
                + ", pathScartatiPerRuolo=" + buildResult.PenMappingSkippedByRoleCount
                + ", validazione=" + penRoleStatus + ".");

            // Raw frame bounds are printed as left,top followed by width x height. The normalised
            // size used for the placement area is printed separately, or "n/a" when no frame was
            // detected.
            Log("PATCH 960 HPGL OUTER FRAME CLIP: file=" + Path.GetFileName(fileName)
                + ", opzione=" + (buildResult.OuterFrameRemovalEnabled ? "si" : "no")
                + ", frameRilevato=" + (buildResult.OuterFrameDetected ? "si" : "no")
                + ", frame=" + (buildResult.OuterFrameDetected && !buildResult.OuterFrameBounds.IsEmpty
                    ? buildResult.OuterFrameBounds.Left.ToString("0.###", CultureInfo.InvariantCulture) + "," + buildResult.OuterFrameBounds.Top.ToString("0.###", CultureInfo.InvariantCulture)
                        + " " + buildResult.OuterFrameBounds.Width.ToString("0.###", CultureInfo.InvariantCulture) + "x" + buildResult.OuterFrameBounds.Height.ToString("0.###", CultureInfo.InvariantCulture)
                    : "n/a")
                + ", frameRimosso=" + buildResult.OuterFramePathCount
                + ", pathDentro=" + buildResult.OuterFrameInsidePathCount
                + ", pathFuoriScartati=" + buildResult.OuterFrameOutsidePathCount
                + ", candidatiFuoriFrame=" + buildResult.OuterFrameOutsideCandidatePathCount
                + ", materassoFrame=" + (buildResult.OuterFrameDetected && !buildResult.OuterFrameNormalizedBounds.IsEmpty
                    ? buildResult.OuterFrameNormalizedBounds.Width.ToString("0.###", CultureInfo.InvariantCulture) + "x" + buildResult.OuterFrameNormalizedBounds.Height.ToString("0.###", CultureInfo.InvariantCulture)
                    : "n/a")
                + ", validazione=" + (string.IsNullOrWhiteSpace(buildResult.OuterFrameValidation) ? "n/a" : buildResult.OuterFrameValidation) + ".");

            // This status depends only on the contour minimum-point filter. Zero or less means
            // off, any filtered contour means "ok-filtrati", and it is logged as the validation of
            // the point filter entry further down.
            string contourHealStatus = buildResult.ContourMinimumPoints <= 0 ? "disattiva"
                : buildResult.ContourPointFilteredCount > 0 ? "ok-filtrati" : "attiva-nessuno-scartato";
            // This single line gathers every open-contour healing and bridging counter from the
            // build result, so one import run can be compared against another field by field.
            Log("PATCH 962 HPGL OPEN CONTOUR HEAL: file=" + Path.GetFileName(fileName)
                + ", opzione=" + (buildResult.OpenContourHealEnabled ? "si" : "no")
                + ", gapMax=" + buildResult.OpenContourHealGapMm.ToString("0.###", CultureInfo.InvariantCulture)
                + ", catenePrima=" + buildResult.OpenContourHealChainsBefore
                + ", cateneDopo=" + buildResult.OpenContourHealChainsAfter
                + ", chiusePrima=" + buildResult.OpenContourHealClosedBefore
                + ", chiuseDopo=" + buildResult.OpenContourHealClosedAfter
                + ", joinNonConsecutivi=" + buildResult.OpenContourHealEndpointJoinCount
                + ", gapChiusi=" + buildResult.OpenContourHealGapClosedCount
                + ", graphUnique1000=" + buildResult.GraphUniqueJoinCount1000
                + ", graphAmbiguous1000=" + buildResult.GraphAmbiguousEndpointCount1000
                + ", angularResolved1022=" + buildResult.AngularResolvedEndpointCount1022
                + ", diagJoin1002=" + buildResult.OpenContourJoinDiagnosticCount1002
                + ", diagGap1002=" + buildResult.OpenContourGapDiagnosticCount1002
                + ", sospetti1002=" + buildResult.OpenContourSuspiciousCount1002
                + ", notchFrameGap1003=" + buildResult.FrameEdgeNotchGapClosedCount1003
                + ", foldback1004=" + buildResult.ContourOrderFoldbackCount1004
                + ", incroci1004=" + buildResult.ContourOrderSelfIntersectionCount1004
                + ", sospettiOrdine1004=" + buildResult.ContourOrderSuspiciousCount1004
                + ", notchJoinBloccati1005=" + buildResult.DetachedNotchJoinBlockedCount1005
                + ", stageSnapshot1006=" + buildResult.StageSnapshotCount1006
                + ", orderTrace1007=" + buildResult.ContourOrderTracePathCount1007
                + ", rectLike1007=" + buildResult.SquareRectangleLikeCount1007
                + ", rectMissing1007=" + buildResult.SquareMissingFromCandidateCount1007
                + ", doubleNotchRepair1008=" + buildResult.DoubleNotchFoldbackRepairCount1008
                + ", removedPoints1008=" + buildResult.DoubleNotchRemovedPointCount1008
                + ", rejected1008=" + buildResult.DoubleNotchRepairRejectedCount1008
                + ", largeOpen1009A=" + buildResult.LargeOpenContourCount1009A
                + ", nearbyPaths1009A=" + buildResult.LargeOpenNearbyPathCount1009A
                + ", bridgeCandidates1010=" + buildResult.LargeOpenBridgeCandidateCount1010
                + ", bridgeFits1010=" + buildResult.LargeOpenBridgeFitCount1010
                + ", bridgePreview1011A=" + buildResult.BridgePreviewCount1011A
                + ", bridgePreviewValid1011A=" + buildResult.BridgePreviewValidCount1011A
                + ", bridgePreviewRejected1011A=" + buildResult.BridgePreviewRejectedCount1011A
                + ", bridgeCandidates1011B=" + buildResult.BridgeMergeCandidateCount1011B
                + ", bridgeMerged1011B=" + buildResult.BridgeMergedCount1011B
                + ", bridgeConsumed1011B=" + buildResult.BridgeConsumedCount1011B
                + ", bridgeRejected1011B=" + buildResult.BridgeMergeRejectedCount1011B
                + ", rollback1011B=" + buildResult.BridgeMergeRollbackCount1011B
                + ", directGapSkipped1011B=" + buildResult.DirectGapCloseSkippedCount1011B
                + ", frameGapSkipped1011B=" + buildResult.FrameGapCloseSkippedCount1011B
                + ", validazione=" + (string.IsNullOrWhiteSpace(buildResult.OpenContourHealValidation) ? "n/a" : buildResult.OpenContourHealValidation) + ".");

            // Each per-stage diagnostic list is logged one entry per line with its own prefix. An
            // empty list produces no lines at all.
            foreach (string topologyDiagnostic in buildResult.OpenContourDiagnostics1002)
            {
                Log("PATCH 1002 HPGL CONTOUR TOPOLOGY DIAG: " + topologyDiagnostic + ".");
            }
            foreach (string notchGapDiagnostic in buildResult.FrameEdgeNotchGapDiagnostics1003)
            {
                Log("PATCH 1003 HPGL FRAME NOTCH GAP: " + notchGapDiagnostic + ".");
            }
            foreach (string orderDiagnostic in buildResult.ContourOrderDiagnostics1004)
            {
                Log("PATCH 1004 HPGL CONTOUR POINT ORDER DIAG: " + orderDiagnostic + ".");
            }
            foreach (string notchJoinDiagnostic in buildResult.DetachedNotchJoinDiagnostics1005)
            {
                Log("PATCH 1005 HPGL DETACHED NOTCH JOIN BLOCK: " + notchJoinDiagnostic + ".");
            }
            foreach (string stageDiagnostic in buildResult.StageSnapshotDiagnostics1006)
            {
                Log("PATCH 1006 HPGL STAGE SNAPSHOT: " + stageDiagnostic + ".");
            }
            foreach (string foldbackDiagnostic in buildResult.DoubleNotchRepairDiagnostics1008)
            {
                Log("PATCH 1008 HPGL DOUBLE NOTCH FOLDBACK REPAIR: " + foldbackDiagnostic + ".");
            }

            // PATCH 1015N — i file TXT diagnostici HPGL vengono creati solo
            // in modalita debug, per evitare volumi inutili nelle utenze standard.
            bool hpglDebugTxtFiles1015N = _settings != null && _settings.HpglImportKeepRawDebugPaths;
            // With debug mode off, all text trace files are skipped and only one log line records
            // that. The bridge merge and foldback logs below are written in both modes.
            if (!hpglDebugTxtFiles1015N)
            {
                Log("PATCH 1015N HPGL DEBUG TXT FILES: debug=off, scrittura file diagnostici=skipped.");
            }
            else
            {
            // PATCH 1009A — export diagnostico della prima "capa" di ricerca:
            // punti liberi dei contorni aperti e centrali dei pezzi compresi nel
            // raggio già esistente di chiusura topologica.
            string patch1009ATracePath = string.Empty;
            // Each trace file has its own try block, so one failed write is logged and the next
            // file is still attempted. The import itself continues either way.
            try
            {
                // Trace files go next to the source file. When that directory is blank or does not
                // exist, they go to the user's Documents folder instead.
                string traceDirectory = Path.GetDirectoryName(fileName) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(traceDirectory) || !Directory.Exists(traceDirectory))
                    traceDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // The file name is fixed, so each import overwrites the trace left by the previous
                // one in the same folder.
                patch1009ATracePath = Path.Combine(traceDirectory, "HPGL_LargeOpenEndpoints_PATCH1009A.txt");
                var traceLines = new List<string>
                {
                    "PATCH 1009A — HPGL LARGE OPEN CONTOUR ENDPOINT NEIGHBORHOOD (DIAGNOSTIC ONLY)",
                    "Source=" + fileName
                };
                // The timestamp uses the invariant culture, so the header format stays the same
                // whatever the system locale.
                traceLines.Add("Generated=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                traceLines.Add("Targets=" + buildResult.LargeOpenContourCount1009A.ToString(CultureInfo.InvariantCulture));
                traceLines.Add("NearbyPaths=" + buildResult.LargeOpenNearbyPathCount1009A.ToString(CultureInfo.InvariantCulture));
                traceLines.Add(string.Empty);
                traceLines.AddRange(buildResult.LargeOpenContourDiagnostics1009A);
                // The file is written in UTF-8, matching the non-ASCII dash in the header line.
                File.WriteAllLines(patch1009ATracePath, traceLines, Encoding.UTF8);
                Log("PATCH 1009A HPGL LARGE OPEN ENDPOINT TRACE: targets="
                    + buildResult.LargeOpenContourCount1009A.ToString(CultureInfo.InvariantCulture)
                    + ", nearbyPaths=" + buildResult.LargeOpenNearbyPathCount1009A.ToString(CultureInfo.InvariantCulture)
                    + ", file=" + patch1009ATracePath + ".");
            }
            catch (Exception ex)
            {
                // A write failure is only logged; the import result is unaffected.
                Log("PATCH 1009A HPGL LARGE OPEN ENDPOINT TRACE: scrittura file fallita: " + ex.Message + ".");
            }

            // PATCH 1010 — export diagnostico dei punti finali candidati a
            // formare il tratto mancante di un contorno semichiuso/chiuso.
            string patch1010TracePath = string.Empty;
            try
            {
                // Same directory rule as the endpoint trace: the source folder, or Documents when
                // that folder is unusable.
                string traceDirectory = Path.GetDirectoryName(fileName) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(traceDirectory) || !Directory.Exists(traceDirectory))
                    traceDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // Fixed name again, so this trace is also overwritten on every debug import.
                patch1010TracePath = Path.Combine(traceDirectory, "HPGL_BridgeCandidates_PATCH1010.txt");
                var traceLines = new List<string>
                {
                    "PATCH 1010 — HPGL LARGE OPEN CONTOUR BRIDGE CANDIDATE FIT (DIAGNOSTIC ONLY)",
                    "Source=" + fileName
                };
                traceLines.Add("Generated=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                traceLines.Add("Candidates=" + buildResult.LargeOpenBridgeCandidateCount1010.ToString(CultureInfo.InvariantCulture));
                traceLines.Add("Fits=" + buildResult.LargeOpenBridgeFitCount1010.ToString(CultureInfo.InvariantCulture));
                traceLines.Add(string.Empty);
                traceLines.AddRange(buildResult.LargeOpenBridgeDiagnostics1010);
                // The candidate and fit counts in the file header repeat the values logged below,
                // so file and log can be matched to each other.
                File.WriteAllLines(patch1010TracePath, traceLines, Encoding.UTF8);
                Log("PATCH 1010 HPGL BRIDGE CANDIDATE FIT: candidates="
                    + buildResult.LargeOpenBridgeCandidateCount1010.ToString(CultureInfo.InvariantCulture)
                    + ", fits=" + buildResult.LargeOpenBridgeFitCount1010.ToString(CultureInfo.InvariantCulture)
                    + ", file=" + patch1010TracePath + ".");
            }
            catch (Exception ex)
            {
                // A failed write is logged and processing moves on to the preview trace.
                Log("PATCH 1010 HPGL BRIDGE CANDIDATE FIT: scrittura file fallita: " + ex.Message + ".");
            }

            // PATCH 1011A — export anteprima dei ponti validati, ma non applicati.
            string patch1011ATracePath = string.Empty;
            try
            {
                // Same directory fallback as the two traces above.
                string traceDirectory = Path.GetDirectoryName(fileName) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(traceDirectory) || !Directory.Exists(traceDirectory))
                    traceDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // The preview file lists bridges that passed validation, with the preview, valid
                // and rejected counts in its header.
                patch1011ATracePath = Path.Combine(traceDirectory, "HPGL_BridgeMergePreview_PATCH1011A.txt");
                var traceLines = new List<string>
                {
                    "PATCH 1011A — HPGL LARGE OPEN CONTOUR BRIDGE MERGE PREVIEW (DIAGNOSTIC ONLY)",
                    "Source=" + fileName
                };
                traceLines.Add("Generated=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                traceLines.Add("Preview=" + buildResult.BridgePreviewCount1011A.ToString(CultureInfo.InvariantCulture));
                traceLines.Add("Valid=" + buildResult.BridgePreviewValidCount1011A.ToString(CultureInfo.InvariantCulture));
                traceLines.Add("Rejected=" + buildResult.BridgePreviewRejectedCount1011A.ToString(CultureInfo.InvariantCulture));
                traceLines.Add(string.Empty);
                traceLines.AddRange(buildResult.BridgePreviewDiagnostics1011A);
                // The previewed bridges are written to the file only; this block does not change
                // the document geometry.
                File.WriteAllLines(patch1011ATracePath, traceLines, Encoding.UTF8);
                Log("PATCH 1011A HPGL BRIDGE MERGE PREVIEW: preview="
                    + buildResult.BridgePreviewCount1011A.ToString(CultureInfo.InvariantCulture)
                    + ", valid=" + buildResult.BridgePreviewValidCount1011A.ToString(CultureInfo.InvariantCulture)
                    + ", rejected=" + buildResult.BridgePreviewRejectedCount1011A.ToString(CultureInfo.InvariantCulture)
                    + ", file=" + patch1011ATracePath + ".");
            }
            catch (Exception ex)
            {
                // A failure here is logged like the other trace files, and the bridge merge
                // logging still follows.
                Log("PATCH 1011A HPGL BRIDGE MERGE PREVIEW: scrittura file fallita: " + ex.Message + ".");
            }
            }

            // PATCH 1011B — log attivazione controllata dei soli ponti validati.
            foreach (string bridgeMergeDiagnostic in buildResult.BridgeMergeDiagnostics1011B)
                Log("PATCH 1011B HPGL BRIDGE MERGE APPLY: " + bridgeMergeDiagnostic + ".");
            // The merge summary is written even when the diagnostic list above is empty, so every
            // import records its merge counters.
            Log("PATCH 1011B HPGL BRIDGE MERGE APPLY SUMMARY: candidates="
                + buildResult.BridgeMergeCandidateCount1011B.ToString(CultureInfo.InvariantCulture)
                + ", merged=" + buildResult.BridgeMergedCount1011B.ToString(CultureInfo.InvariantCulture)
                + ", consumed=" + buildResult.BridgeConsumedCount1011B.ToString(CultureInfo.InvariantCulture)
                + ", rejected=" + buildResult.BridgeMergeRejectedCount1011B.ToString(CultureInfo.InvariantCulture)
                + ", rollback=" + buildResult.BridgeMergeRollbackCount1011B.ToString(CultureInfo.InvariantCulture)
                + ", directGapSkipped=" + buildResult.DirectGapCloseSkippedCount1011B.ToString(CultureInfo.InvariantCulture)
                + ", frameGapSkipped=" + buildResult.FrameGapCloseSkippedCount1011B.ToString(CultureInfo.InvariantCulture)
                + ".");

            // PATCH 1015C — foldback/puliture dei ponti gia uniti.
            foreach (string cleanupDiagnostic in buildResult.BridgeFoldbackDiagnostics1015C)
                Log("PATCH 1015C HPGL BRIDGE FOLDBACK CLEANUP: " + cleanupDiagnostic + ".");
            // Like the merge summary, the foldback cleanup summary is always logged, whatever the
            // debug setting.
            Log("PATCH 1015C HPGL BRIDGE FOLDBACK CLEANUP SUMMARY: candidates="
                + buildResult.BridgeFoldbackCandidates1015C.ToString(CultureInfo.InvariantCulture)
                + ", cleaned=" + buildResult.BridgeFoldbackCleaned1015C.ToString(CultureInfo.InvariantCulture)
                + ", foldbacksRemoved=" + buildResult.BridgeFoldbacksRemoved1015C.ToString(CultureInfo.InvariantCulture)
                + ", pointsRemoved=" + buildResult.BridgeFoldbackPointsRemoved1015C.ToString(CultureInfo.InvariantCulture)
                + ", rejected=" + buildResult.BridgeFoldbackRejected1015C.ToString(CultureInfo.InvariantCulture)
                + ".");

            // PATCH 1007 — trace topologico mirato solo dei contorni interessati
            // da foldback/doppie tacche. Non modifica la geometria.
            if (hpglDebugTxtFiles1015N)
            {
            // Both paths start empty and sit outside the try block; a write failure is reported
            // only through the exception message.
            string orderTraceFile = string.Empty;
            string squareTraceFile = string.Empty;
            try
            {
                // Same directory fallback rule as the other trace files.
                string traceDirectory = Path.GetDirectoryName(fileName) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(traceDirectory) || !Directory.Exists(traceDirectory))
                    traceDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // Two fixed file names are built: one for the contour point order trace and one
                // for the rectangle detection trace.
                orderTraceFile = Path.Combine(traceDirectory, "HPGL_ContourOrder_PATCH1007.txt");
                squareTraceFile = Path.Combine(traceDirectory, "HPGL_SquareDetection_PATCH1007.txt");

                var orderLines = new List<string>
                {
                    "PATCH 1007 — HPGL CONTOUR POINT ORDER TRACE (DIAGNOSTIC ONLY)",
                    "Source=" + fileName
                };
                orderLines.Add("Generated=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                orderLines.Add("TracedPaths=" + buildResult.ContourOrderTracePathCount1007.ToString(CultureInfo.InvariantCulture));
                orderLines.Add(string.Empty);
                orderLines.AddRange(buildResult.ContourOrderTrace1007);
                // The order file is written before the rectangle file is built. If the first write
                // throws, the second file is not written, and the catch logs a single failure for
                // both.
                File.WriteAllLines(orderTraceFile, orderLines, Encoding.UTF8);

                var squareLines = new List<string>
                {
                    "PATCH 1007 — HPGL SQUARE/RECTANGLE DETECTION TRACE (DIAGNOSTIC ONLY)",
                    "Source=" + fileName
                };
                squareLines.Add("Generated=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                squareLines.Add("RectangleLike=" + buildResult.SquareRectangleLikeCount1007.ToString(CultureInfo.InvariantCulture));
                squareLines.Add("MissingFromCandidates=" + buildResult.SquareMissingFromCandidateCount1007.ToString(CultureInfo.InvariantCulture));
                squareLines.Add(string.Empty);
                squareLines.AddRange(buildResult.SquareCandidateDiagnostics1007);
                // The rectangle trace lists candidates, including rectangle-like shapes counted as
                // missing from the candidate set.
                File.WriteAllLines(squareTraceFile, squareLines, Encoding.UTF8);

                Log("PATCH 1007 HPGL ORDER/SQUARE TRACE: contorni="
                    + buildResult.ContourOrderTracePathCount1007.ToString(CultureInfo.InvariantCulture)
                    + ", rettangoliLike="
                    + buildResult.SquareRectangleLikeCount1007.ToString(CultureInfo.InvariantCulture)
                    + ", rettangoliFuoriCandidati="
                    + buildResult.SquareMissingFromCandidateCount1007.ToString(CultureInfo.InvariantCulture)
                    + ", fileOrder=" + orderTraceFile + ", fileSquares=" + squareTraceFile + ".");
            }
            catch (Exception ex1007Trace)
            {
                // One failure line covers both files of this block.
                Log("PATCH 1007 HPGL ORDER/SQUARE TRACE: scrittura file fallita: " + ex1007Trace.Message + ".");
            }
            }

            // With recovery off the status is "disattiva". When rectangles were added it is
            // "ok-recuperati". Otherwise the builder's own validation text is shown, or
            // "attiva-nessuno" when that text is blank.
            string frameEdgeRectangleStatus = !buildResult.FrameEdgeRectangleRecoveryEnabled ? "disattiva"
                : buildResult.FrameEdgeRectanglesAddedCount > 0 ? "ok-recuperati"
                : (string.IsNullOrWhiteSpace(buildResult.FrameEdgeRectangleValidation) ? "attiva-nessuno" : buildResult.FrameEdgeRectangleValidation);
            Log("PATCH 964 HPGL FRAME EDGE RECTANGLES: file=" + Path.GetFileName(fileName)
                + ", opzione=" + (buildResult.FrameEdgeRectangleRecoveryEnabled ? "si" : "no")
                + ", tolleranza=" + buildResult.FrameEdgeRectangleToleranceMm.ToString("0.###", CultureInfo.InvariantCulture)
                + ", recuperati=" + buildResult.FrameEdgeRectanglesAddedCount
                + ", locali=" + buildResult.FrameEdgeOpenLoopRectanglesAddedCount
                + ", validazione=" + frameEdgeRectangleStatus + ".");

            // The contour point filter line shows candidate counts before and after dropping
            // contours with too few points.
            Log("PATCH 961 HPGL CONTOUR POINT FILTER: file=" + Path.GetFileName(fileName)
                + ", minPunti=" + buildResult.ContourMinimumPoints
                + ", candidatiPrima=" + buildResult.ContourCandidateBeforePointFilterCount
                + ", scartatiPochiPunti=" + buildResult.ContourPointFilteredCount
                + ", candidatiDopo=" + buildResult.ContourCandidateAfterPointFilterCount
                + ", validazione=" + contourHealStatus + ".");

            // A minimum length of zero or less means the internal filter is off. Otherwise the
            // status reports whether any short segments were discarded.
            string internalFilterStatus = buildResult.InternalMinimumSegmentLengthMm <= 0
                ? "disattiva"
                : buildResult.InternalShortSegmentDiscardedCount > 0 ? "ok-microsegmenti-scartati" : "attiva-nessuno-scartato";
            // The filter reports both the short segments dropped and the internal paths left with
            // no segments at all.
            Log("PATCH 963 HPGL INTERNAL MARK FILTER: file=" + Path.GetFileName(fileName)
                + ", minSegmento=" + buildResult.InternalMinimumSegmentLengthMm.ToString("0.###", CultureInfo.InvariantCulture)
                + ", segmentiCortiScartati=" + buildResult.InternalShortSegmentDiscardedCount
                + ", pathInterniSenzaSegmenti=" + buildResult.InternalPathDiscardedByLengthCount
                + ", validazione=" + internalFilterStatus + ".");

            // The effective internal line count subtracts grainline paths and is floored at zero.
            // For example, 12 internal paths with 3 grainlines gives 9, and 2 with 3 gives 0. Pens
            // are listed in sorted order.
            Log("PATCH 957 HPGL AUTO SCALE METADATA: file=" + Path.GetFileName(fileName)
                + ", scala=" + parseResult.ScaleMmPerUnit.ToString("0.########", CultureInfo.InvariantCulture) + " mm/unità, fonteScala=" + scaleSource
                + ", scalaRichiesta=" + parseResult.RequestedScaleMmPerUnit.ToString("0.########", CultureInfo.InvariantCulture)
                + ", scalaHeader=" + headerScale
                + ", maxTaccaLineareI=" + maxLinearCutterNotchMm.ToString("0.###", CultureInfo.InvariantCulture) + " mm, minPuntiContorno=" + buildResult.ContourMinimumPoints.ToString(CultureInfo.InvariantCulture)
                + ", openHeal=" + (buildResult.OpenContourHealEnabled ? "si" : "no")
                + ", gapOpen=" + buildResult.OpenContourHealGapMm.ToString("0.###", CultureInfo.InvariantCulture)
                + ", rettangoliBordo=" + buildResult.FrameEdgeRectanglesAddedCount.ToString(CultureInfo.InvariantCulture)
                + ", rettangoliLocali=" + buildResult.FrameEdgeOpenLoopRectanglesAddedCount.ToString(CultureInfo.InvariantCulture)
                + ", minLineaInterna=" + buildResult.InternalMinimumSegmentLengthMm.ToString("0.###", CultureInfo.InvariantCulture)
                + ", microLineeScartate=" + buildResult.InternalShortSegmentDiscardedCount.ToString(CultureInfo.InvariantCulture)
                + ", comandi=" + parseResult.CommandCount.ToString(CultureInfo.InvariantCulture)
                + ", pathRaw=" + buildResult.RawPathCount.ToString(CultureInfo.InvariantCulture)
                + ", pathUsati=" + buildResult.UsablePathCount.ToString(CultureInfo.InvariantCulture)
                + ", catene=" + buildResult.StitchedChainCount.ToString(CultureInfo.InvariantCulture)
                + ", join=" + buildResult.StitchedJoinedLinkCount.ToString(CultureInfo.InvariantCulture)
                + ", chiuse=" + buildResult.ClosedChainCount.ToString(CultureInfo.InvariantCulture)
                + ", aperte=" + buildResult.OpenChainCount.ToString(CultureInfo.InvariantCulture)
                + ", degenerate=" + buildResult.DegenerateClosedChainCount.ToString(CultureInfo.InvariantCulture)
                + ", candidati=" + buildResult.ClosedContourCandidateCount.ToString(CultureInfo.InvariantCulture)
                + ", pezzi=" + _doc.Pieces.Count.ToString(CultureInfo.InvariantCulture)
                + ", lineeInternePath=" + buildResult.InternalSegmentPathCount.ToString(CultureInfo.InvariantCulture)
                + ", lineeInterneEffettivePath1016A=" + Math.Max(0, buildResult.InternalSegmentPathCount - buildResult.GrainlinePathCount1015Z).ToString(CultureInfo.InvariantCulture)
                + ", drittofilo1015Z=" + buildResult.GrainlinePathCount1015Z.ToString(CultureInfo.InvariantCulture)
                + ", drittofiloLineare1023=" + buildResult.StraightGrainlinePathCount1023.ToString(CultureInfo.InvariantCulture)
                + ", drittofiloSegmenti1015Z=" + buildResult.GrainlineSegmentCount1015Z.ToString(CultureInfo.InvariantCulture)
                + ", drittofiloNascosti1015Z=" + buildResult.GrainlineHiddenPathCount1015Z.ToString(CultureInfo.InvariantCulture)
                + ", fori=" + buildResult.HoleCount.ToString(CultureInfo.InvariantCulture)
                + ", foriCroce=" + buildResult.HoleCrossCount.ToString(CultureInfo.InvariantCulture)
                + ", foriCerchio=" + buildResult.HoleCircleCount.ToString(CultureInfo.InvariantCulture)
                + ", foriChiusi=" + buildResult.HoleClosedPathCount.ToString(CultureInfo.InvariantCulture)
                + ", foriCroceLabelScartati1000=" + buildResult.HoleCrossRejectedAsLabelCount1000.ToString(CultureInfo.InvariantCulture)
                + ", foriAsterisco1001=" + buildResult.HoleAsteriskCount1001.ToString(CultureInfo.InvariantCulture)
                + ", segmentiSimboloForo1001=" + buildResult.HoleSymbolSegmentCount1001.ToString(CultureInfo.InvariantCulture)
                + ", simboliForoLabelScartati1001=" + buildResult.HoleSymbolRejectedAsLabelCount1001.ToString(CultureInfo.InvariantCulture)
                + ", simboliForoDuplicati1001=" + buildResult.HoleDuplicateSymbolCount1001.ToString(CultureInfo.InvariantCulture)
                + ", taccheTotali=" + buildResult.NotchCount.ToString(CultureInfo.InvariantCulture)
                + ", taccheSlot=" + buildResult.NotchSlotCount.ToString(CultureInfo.InvariantCulture)
                + ", taccheI=" + buildResult.NotchSlitCount.ToString(CultureInfo.InvariantCulture)
                + ", taccheV=" + buildResult.NotchVCount.ToString(CultureInfo.InvariantCulture)
                + ", taccheDuplicateScartate=" + buildResult.NotchDuplicateDiscardedCount.ToString(CultureInfo.InvariantCulture)
                + ", taccheLineari=" + buildResult.NotchLinearCount.ToString(CultureInfo.InvariantCulture)
                + ", taccheLineariContorno=" + buildResult.NotchLinearContourCount.ToString(CultureInfo.InvariantCulture)
                + ", taccheFoldback1023=" + buildResult.FoldbackLinearNotches1023.ToString(CultureInfo.InvariantCulture)
                + ", taccheLineariAperte=" + buildResult.NotchOpenLinearCount.ToString(CultureInfo.InvariantCulture)
                + ", nonAssegnati=" + buildResult.UnassignedPathCount.ToString(CultureInfo.InvariantCulture)
                + ", penne=" + (parseResult.PensUsed.Count == 0 ? "n/a" : string.Join(",", parseResult.PensUsed.OrderBy(x => x)))
                + ", unsupported=" + unsupported + ".");
            // Per-piece diagnostics are logged in groups of eight, joined with " | ", to keep each
            // log line a manageable length.
            if (buildResult.PieceDiagnostics.Count > 0)
            {
                // The start index steps by eight. For example, 19 entries produce three lines
                // holding 8, 8 and 3 entries.
                for (int diagStart = 0; diagStart < buildResult.PieceDiagnostics.Count; diagStart += 8)
                {
                    var chunk = buildResult.PieceDiagnostics.Skip(diagStart).Take(8);
                    Log("PATCH 957 HPGL ENTITY DISTRIBUTION: " + string.Join(" | ", chunk));
                }
            }
            // This check runs only when the header declared a piece count. It compares that count
            // with the number of rebuilt pieces and reports "ok" or "differenza".
            if (parseResult.DeclaredPieceCount1022.HasValue)
            {
                Log("PATCH 1022 HPGL CAD HEADER VALIDATION: file=" + Path.GetFileName(fileName)
                    + ", pezziDichiarati=" + parseResult.DeclaredPieceCount1022.Value.ToString(CultureInfo.InvariantCulture)
                    + ", pezziRicostruiti=" + _doc.Pieces.Count.ToString(CultureInfo.InvariantCulture)
                    + ", esito=" + (_doc.Pieces.Count == parseResult.DeclaredPieceCount1022.Value ? "ok" : "differenza") + ".");
            }

            // The final summary goes through the localisation service, with the piece count and
            // file name filled into its format string.
            Log(string.Format(LocalizationService.T("Importati {0} pezzi da {1}"), _doc.Pieces.Count, Path.GetFileName(fileName)));
            return true;
        }
        catch (Exception ex)
        {
            // Any exception in the sequence above is shown to the user with its message, and the
            // method reports failure.
            MessageBox.Show(ex.Message, "Errore import HPGL/PLT", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }
}
