/*
 * Looks for SVG layouts produced by an external DeepNest solver, turns the newest ones into
 * previews measured against the expected pieces, and picks one layout whose placements can be
 * handed back to the caller. Folders are resolved first, then result files are scanned, filtered
 * and limited by freshness relative to the latest benchmark job. Each selected file is previewed
 * inside a shared stopwatch timebox, and a text report of all previews is written. The previews
 * are then ranked and passed through up to three progressively looser candidate tiers. Every
 * outcome, including exceptions, ends as a single diagnostic log line, and the chosen placements
 * are returned through the out parameters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
        /// <summary>
        /// Returns the log line. The three out parameters carry the chosen placements, a compact
        /// candidate summary and the source SVG path. They stay at their initial defaults whenever
        /// no candidate qualifies or the method returns early.
        /// </summary>
        private static string BuildDeepNestResultImportPreview660(
            IReadOnlyList<IsoPiece> pieces,
            IReadOnlyList<double> rotations,
            double declaredMattressWidthMm,
            double stripHeightMm,
            Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
            Func<ExperimentalKernelPlacement, Rect> boundsProvider,
            out IReadOnlyList<ExperimentalKernelPlacement> transactionalImportPlacements661,
            out string transactionalImportCandidate661,
            out string transactionalImportSourceFilePath671,
            int previewTimeboxMs662 = 35000,
            string? externalResultsFolderOverride669 = null,
            double deepNestBorderToleranceMm669 = 2.0,
            string? externalResultFileFilter670 = null,
            double lockedObstacleBufferMm792 = 0.0,
            IReadOnlyList<IsoPiece>? lockedObstaclePieces792 = null,
            bool stopFastApply889 = false)
        {
            // Defaults are assigned before any early return so the out parameters are always
            // definitely assigned. The placements are null despite the non-nullable type, so
            // callers must check for null before using them.
            transactionalImportPlacements661 = null!;
            transactionalImportCandidate661 = "-";
            transactionalImportSourceFilePath671 = string.Empty;

            try
            {
                // An empty or null piece list exits before any folder is created or any file is
                // scanned.
                if (pieces == null || pieces.Count == 0)
                {
                    return "PATCH 678 DEEPNEST EXTERNAL IMPORT PREVIEW: attempted=no, reason=input-vuoto.";
                }

                // The base folder falls back from Documents to LocalApplicationData to the
                // application directory. The fallback only happens when a lookup returns an empty
                // or whitespace path.
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (string.IsNullOrWhiteSpace(documents))
                {
                    documents = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }
                if (string.IsNullOrWhiteSpace(documents))
                {
                    documents = AppContext.BaseDirectory;
                }

                var folder = Path.Combine(documents, "PriveVia", "NestingBenchmarks");
                var externalResultsFolder = ResolveDeepNestExternalResultsFolder669(folder, externalResultsFolderOverride669);
                // CreateDirectory does nothing if the folder exists, so repeated runs are
                // harmless. An I/O failure here is caught below and reported as failed=si.
                Directory.CreateDirectory(folder);
                Directory.CreateDirectory(externalResultsFolder);

                // The stopwatch starts before scanning, so directory enumeration counts against
                // the timebox. With STOP the floor is 2000 ms, otherwise 35000 ms. For example, a
                // requested 10000 ms gives 10000 ms with STOP but 35000 ms without it.
                var stopwatch = Stopwatch.StartNew();
                // PATCH 889: con STOP/timeout il timebox e' corto e si considera
                // solo il file risultato piu' recente.
                var timeboxMs = stopFastApply889
                    ? Math.Max(2000, previewTimeboxMs662)
                    : Math.Max(35000, previewTimeboxMs662);
                var fileFilter = NormalizeDeepNestExternalResultFileFilter670(externalResultFileFilter670);
                var lockedObstacleRecords = BuildDeepNestLockedObstacleRecords790(lockedObstaclePieces792);
                // STOP limits the scan to one file. Otherwise up to 12 files are taken when locked
                // obstacles exist, giving more chances to find a layout that avoids them, and 2
                // when none exist.
                var fileScanLimit = stopFastApply889
                    ? 1
                    : (lockedObstacleRecords.Count > 0 ? 12 : 2);
                // The latest job time is read before the scan. Result files written before it can
                // then be treated as stale and excluded from selection.
                var latestJobUtcBeforePreview = GetDeepNestLatestJobTimestampUtc674(folder);
                // Files are sorted newest first by last write time, so the scan limit keeps the
                // most recent ones.
                var scannedExternalFiles = EnumerateExternalSolverSvgFiles659(folder, externalResultsFolder)
                    .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                    .ToList();
                var filteredScannedExternalFiles = ApplyDeepNestExternalResultFileFilter670(scannedExternalFiles, fileFilter).ToList();
                var files = SelectDeepNestExternalResultFilesForJob675(filteredScannedExternalFiles, latestJobUtcBeforePreview, fileScanLimit);

                // PATCH 889 / 1042: se con STOP/timeout il filtro corrente non trova
                // nessun file, riprova con il filtro deepnest_result.
                if (stopFastApply889
                    && files.Count == 0
                    && !string.Equals(fileFilter, "deepnest_result", StringComparison.OrdinalIgnoreCase))
                {
                    // The retry uses a limit of 1, matching the STOP rule of importing only the
                    // single newest result.
                    fileFilter = "deepnest_result";
                    filteredScannedExternalFiles = ApplyDeepNestExternalResultFileFilter670(scannedExternalFiles, fileFilter).ToList();
                    files = SelectDeepNestExternalResultFilesForJob675(filteredScannedExternalFiles, latestJobUtcBeforePreview, 1);
                }
                var externalFreshnessSummary = BuildDeepNestExternalFreshnessSummary674(latestJobUtcBeforePreview, filteredScannedExternalFiles, files);
                // Nothing is imported here. The message tells apart folders holding only stale
                // SVGs from folders with no matching SVG at all, and gives a different instruction
                // for each.
                if (files.Count == 0)
                {
                    var onlyStale = HasOnlyStaleDeepNestExternalResults675(filteredScannedExternalFiles, latestJobUtcBeforePreview);
                    var failureReason = onlyStale
                        ? "solo-svg-stale-after-latest-job"
                        : "nessun-svg-risultato-esterno";
                    var freshnessAdvice = onlyStale
                        ? "salva/copia un nuovo SVG DeepNest successivo all'ultimo benchmark export; i risultati stale non vengono importati automaticamente."
                        : "copia lo SVG risultato DeepNest nella cartella ExternalResults e rilancia.";
                    return "PATCH 678 DEEPNEST EXTERNAL IMPORT PREVIEW: attempted=no, "
                        + $"reason={failureReason}, expected={pieces.Count}, watch-folder={externalResultsFolder}, "
                        + $"file-filter={FormatDeepNestExternalResultFileFilterForLog670(fileFilter)}, "
                        + $"freshness={externalFreshnessSummary}, "
                        + $"istruzioni={freshnessAdvice}.";
                }

                var expected = BuildExpectedExternalPieces659(pieces);
                var previews = new List<ExternalImportPreview660>();
                foreach (var file in files)
                {
                    // The timebox is checked only between files. A preview already started is not
                    // cut off here, but the builder also receives the stopwatch and limit.
                    if (IsDeepNestPreviewTimeboxExpired660G(stopwatch, timeboxMs))
                    {
                        break;
                    }

                    previews.Add(BuildExternalImportPreview660(file, expected, rotations, stripHeightMm, kernelValidator, boundsProvider, stopwatch, timeboxMs, lockedObstacleRecords, lockedObstacleBufferMm792));
                }

                // Because files is non-empty at this point, an empty preview list means the
                // timebox expired before the first file.
                if (previews.Count == 0)
                {
                    return "PATCH 678 DEEPNEST EXTERNAL IMPORT PREVIEW: attempted=si, "
                        + $"mode=preview-only-no-apply, expected={expected.Count}, files=0, "
                        + $"timebox={timeboxMs}ms, elapsed={stopwatch.ElapsedMilliseconds}ms, "
                        + "reason=timebox-before-preview, export-future-risk=isolato:non-tocca-ISO-GBR-PLT.";
                }

                // The stamp has one-second resolution and uses local time. Two runs in the same
                // second write to the same report path, and WriteAllText overwrites it.
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                var reportPath = Path.Combine(folder, "DeepNestImportPreviewReport_PATCH678_" + stamp + ".txt");
                File.WriteAllText(reportPath, BuildDeepNestImportPreviewReport660(previews, expected.Count, rotations, declaredMattressWidthMm, stripHeightMm), new System.Text.UTF8Encoding(false));

                // This ranking is only for the log. Importable beats hard-valid, which beats more
                // matches, which beats a narrower envelope. A non-finite width is mapped to
                // infinity so it sorts last.
                var ordered = previews
                    .OrderByDescending(p => p.Importable)
                    .ThenByDescending(p => p.HardValid)
                    .ThenByDescending(p => p.MatchedCount)
                    .ThenBy(p => double.IsFinite(p.EnvelopeWidthMm) ? p.EnvelopeWidthMm : double.PositiveInfinity)
                    .ToList();

                var best = ordered.Count == 0 ? "-" : ordered[0].CompactSummary;
                var top = string.Join(" | ", ordered.Take(4).Select(p => p.CompactSummary));

                // Tier 1 needs every expected piece matched with placements, no unknown paths, no
                // locked-obstacle hits and a shape score of at most 30 mm. Unlike the log ranking,
                // width comes first here, so a narrower but non-importable layout can win over a
                // wider importable one.
                var transactionalCandidate = ordered
                    .Where(p =>
                        p.CandidatePlacements != null &&
                        p.CandidatePlacements.Count == expected.Count &&
                        p.LockedObstacleHitCount == 0 &&
                        p.MatchedCount == expected.Count &&
                        p.MissingCount == 0 &&
                        p.UnknownPathCount == 0 &&
                        p.MaxShapeScoreMm <= 30.0)
                    .OrderBy(p => double.IsFinite(p.EnvelopeWidthMm) ? p.EnvelopeWidthMm : double.PositiveInfinity)
                    .ThenByDescending(p => IsDeepNestPreviewEnvelopeAccepted793(p.EnvelopeStatus))
                    .ThenByDescending(p => p.Importable)
                    .ThenByDescending(p => p.HardValid)
                    .FirstOrDefault();
                var usedUnsafeVisualCandidate = false;
                var usedLockedRescueCandidate = false;
                // A tier-1 pick that is not importable, not hard-valid or has a rejected envelope
                // is still used, but flagged as unsafe-visual.
                var usedZeroLockedAdvisory = transactionalCandidate != null
                    && transactionalCandidate.LockedObstacleHitCount == 0
                    && (!transactionalCandidate.Importable || !transactionalCandidate.HardValid || !IsDeepNestPreviewEnvelopeAccepted793(transactionalCandidate.EnvelopeStatus));
                if (usedZeroLockedAdvisory)
                {
                    usedUnsafeVisualCandidate = true;
                }

                // Tier 2 runs only when obstacles exist and tier 1 found nothing. It accepts 1 to
                // 6 locked hits if the envelope is accepted and fits the height. For example, a
                // 1800 mm strip with 2 mm tolerance and 5 mm buffer allows up to 1807.5 mm. Fewer
                // hits win first.
                if (transactionalCandidate == null && lockedObstacleRecords.Count > 0)
                {
                    transactionalCandidate = ordered
                        .Where(p => p.CandidatePlacements != null
                            && p.CandidatePlacements.Count == expected.Count
                            && p.LockedObstacleHitCount > 0
                            && p.LockedObstacleHitCount <= 6
                            && p.MatchedCount == expected.Count
                            && p.MissingCount == 0
                            && p.UnknownPathCount == 0
                            && IsDeepNestPreviewEnvelopeAccepted793(p.EnvelopeStatus)
                            && p.EnvelopeHeightMm <= stripHeightMm + Math.Max(0.0, deepNestBorderToleranceMm669) + Math.Max(0.0, lockedObstacleBufferMm792) + 0.5
                            && p.MaxShapeScoreMm <= 30.0)
                        .OrderBy(p => p.LockedObstacleHitCount)
                        .ThenBy(p => double.IsFinite(p.EnvelopeWidthMm) ? p.EnvelopeWidthMm : double.PositiveInfinity)
                        .FirstOrDefault();
                    usedLockedRescueCandidate = transactionalCandidate != null;
                }

                // The last tier drops the shape-score and envelope checks but still requires a
                // full match with no locked hits. It prefers files whose path count equals the
                // expected count, and its pick is always flagged unsafe-visual.
                if (transactionalCandidate == null)
                {
                    transactionalCandidate = ordered
                        .Where(p => p.CandidatePlacements != null && p.CandidatePlacements.Count == expected.Count && p.LockedObstacleHitCount == 0 && p.MatchedCount == expected.Count && p.MissingCount == 0 && p.UnknownPathCount == 0)
                        .OrderByDescending(p => p.PathCount == expected.Count)
                        .ThenBy(p => double.IsFinite(p.EnvelopeWidthMm) ? p.EnvelopeWidthMm : double.PositiveInfinity)
                        .FirstOrDefault();
                    usedUnsafeVisualCandidate = transactionalCandidate != null;
                }

                // Placements and source path are published only for a candidate with placements.
                // The summary string records which tier flags applied, using si/no values.
                if (transactionalCandidate?.CandidatePlacements != null)
                {
                    transactionalImportPlacements661 = ClonePlacements660E(transactionalCandidate.CandidatePlacements);
                    transactionalImportSourceFilePath671 = transactionalCandidate.FilePath ?? string.Empty;
                    transactionalImportCandidate661 = $"{transactionalCandidate.FileName}:" +
                        $"hard={(transactionalCandidate.HardValid ? "si" : "no")}," +
                        $"importable={(transactionalCandidate.Importable ? "si" : "no")}," +
                        $"unsafe-visual={(usedUnsafeVisualCandidate ? "si" : "no")}," +
                        $"locked-rescue-794={(usedLockedRescueCandidate ? "si" : "no")}," +
                        $"zero-locked-822={(usedZeroLockedAdvisory ? "si" : "no")}," +
                        $"lockedHit={transactionalCandidate.LockedObstacleHitCount}," +
                        $"lockedGap={(double.IsFinite(transactionalCandidate.LockedObstacleMinGapMm) ? transactionalCandidate.LockedObstacleMinGapMm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : "-")}," +
                        $"envelope={transactionalCandidate.EnvelopeWidthMm:0.###}x{transactionalCandidate.EnvelopeHeightMm:0.###}," +
                        $"repair={transactionalCandidate.MicroRepairCount},problem={SanitizeDiagnosticText658(transactionalCandidate.Problem)}";
                }

                // The mode text depends on the STOP flag. The line ends by marking the result as
                // debug-only and not production-safe.
                return "PATCH 744 DEEPNEST EXTERNAL IMPORT PREVIEW: attempted=si, "
                    + (stopFastApply889 ? "mode=PATCH1042-stop-or-timeout-fast-direct-best+transactional-candidate, " : "mode=preview-plus-transactional-candidate+unsafe-visual-diagnostic+boundary-zero-tolerance-771+locked-obstacle-gate-792+buffer-envelope-793+locked-rescue-candidate-794+zero-locked-advisory-prefer-815+short-zero-locked-advisory-822+buffer-pose-neutralization-826, ")
                    + "matching=robust-geometry-660B+pose-reconstruction-660E+buffer-aware-pose-826+severity-guided-relax-repair-660J+svg-roundtrip-diagnostic-660K+local-first-micro-separation-660M+transactional-import-662+dynamic-outside-boundary-771+locked-obstacle-gate-792+buffer-envelope-793+locked-rescue-candidate-794, "
                    + $"expected={expected.Count}, files={previews.Count}, file-filter={FormatDeepNestExternalResultFileFilterForLog670(fileFilter)}, scanned={scannedExternalFiles.Count}, selected={files.Count}, freshness={externalFreshnessSummary}, best={best}, results={top}, transactional-candidate={transactionalImportCandidate661}, report={reportPath}, "
                    + "export-future-risk=debug-unsafe:puo-applicare-layout-fuori/collisioni, next=visual-debug-only-non-produzione.";
            }
            catch (Exception ex)
            {
                // Any exception, including I/O errors from folder creation or report writing,
                // becomes a sanitized failure line. The out parameters keep whatever values had
                // been assigned before the throw.
                return "PATCH 678 DEEPNEST EXTERNAL IMPORT PREVIEW: attempted=si, failed=si, reason="
                    + SanitizeDiagnosticText658(ex.GetType().Name + ": " + ex.Message) + ".";
            }
        }
    }
}
