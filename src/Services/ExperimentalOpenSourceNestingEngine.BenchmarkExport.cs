/*
 * Exports a nesting job to disk for a manual DeepNest round trip, and later scans the SVG results
 * that come back. BuildNestingBenchmarkExport658 picks a base folder and writes a benchmark JSON,
 * a preview SVG and a solver-clean SVG. It then writes a handoff sheet, a job manifest and status
 * files in text and JSON, each under two names, and returns a one-line diagnostic. The Build*
 * helpers only assemble strings with a StringBuilder and do no I/O.
 * BuildExternalSolverResultAnalyzer659 finds the same folders, keeps only fresh SVGs that pass the
 * name filter, analyses them, writes a report and ranks them. The two bridge-summary predicates
 * are plain substring tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// Reads its inputs and writes files, and does not change the document. Every outcome,
    /// including failure, comes back as a "PATCH 678 ..." diagnostic string. The border tolerance
    /// is used only for the manifest, and lockedObstaclePieces790 may be null.
    /// </summary>
    private static string BuildNestingBenchmarkExport658(IsoDocument document, IReadOnlyList<IsoPiece> pieces, IReadOnlyList<double> rotations, double declaredMattressWidthMm, double stripHeightMm, double rawExpandableWidthMm, double bufferMm, string? externalResultsFolderOverride669 = null, string? externalResultFileFilter670 = null, double deepNestBorderToleranceMm669 = 2.0, IReadOnlyList<IsoPiece>? lockedObstaclePieces790 = null)
    {
        // Any exception, including I/O errors, becomes a failed=si diagnostic instead of
        // propagating. Files written before the failing step stay on disk.
        try
        {
            // Returns attempted=no before any folder is created, so an empty job leaves no trace
            // on disk.
            if (document is null || pieces is null || pieces.Count == 0)
                return "PATCH 678 NESTING BENCHMARK EXPORT: attempted=no, reason=input-vuoto.";

            // Despite the variable name, the first choice is the Documents folder. The code falls
            // back to LocalApplicationData and then the application base directory when a lookup
            // yields blank.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(appData))
                appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
                appData = AppContext.BaseDirectory;

            // The analyzer builds the same base path, which is how it later finds the manifest and
            // the SVGs written here. CreateDirectory does nothing if the folder already exists.
            var baseFolder = System.IO.Path.Combine(appData, "PriveVia", "NestingBenchmarks");
            System.IO.Directory.CreateDirectory(baseFolder);
            // The results folder may come from the override. It is created now so the user has a
            // folder to drop DeepNest output into.
            var externalResultsFolder = ResolveDeepNestExternalResultsFolder669(baseFolder, externalResultsFolderOverride669);
            System.IO.Directory.CreateDirectory(externalResultsFolder);

            // The stamp uses local time to the second. Two exports within the same second get
            // identical names, and WriteAllText overwrites the earlier files.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var jsonPath = System.IO.Path.Combine(baseFolder, $"MelteLor_nesting_benchmark_PATCH658D_{stamp}.json");
            var svgPath = System.IO.Path.Combine(baseFolder, $"MelteLor_nesting_benchmark_PATCH658D_{stamp}.svg");
            var solverCleanSvgPath = System.IO.Path.Combine(baseFolder, $"MelteLor_nesting_benchmark_PATCH658D_{stamp}_solver_clean.svg");
            // Computed once and reused by the JSON, the preview SVG, the handoff, the manifest and
            // the returned summary, so all of them report the same bounds.
            var recommendedUpperBounds = BuildBenchmarkUpperBounds658(declaredMattressWidthMm, rawExpandableWidthMm);

            // A null list counts as empty. Null entries and pieces whose Locked flag is false are
            // dropped, so the obstacle count reported everywhere counts only locked pieces.
            var lockedObstaclesForExport = (lockedObstaclePieces790 ?? new List<IsoPiece>())
                .Where(p => p is not null && p.Locked)
                .ToList();

            // All three renderings are built in memory before any is written. An exception in a
            // builder therefore leaves none of these three files on disk.
            var json = BuildNestingBenchmarkJson658(document, pieces, rotations, declaredMattressWidthMm, stripHeightMm, rawExpandableWidthMm, recommendedUpperBounds, bufferMm, lockedObstaclesForExport);
            var svg = BuildNestingBenchmarkSvg658(pieces, rotations, declaredMattressWidthMm, stripHeightMm, rawExpandableWidthMm, recommendedUpperBounds, bufferMm, lockedObstaclesForExport);
            var solverCleanSvg = BuildNestingBenchmarkSolverCleanSvg658(pieces, rotations, stripHeightMm, bufferMm, lockedObstaclesForExport);
            // UTF8Encoding(false) writes no byte-order mark.
            System.IO.File.WriteAllText(jsonPath, json, new UTF8Encoding(false));
            System.IO.File.WriteAllText(svgPath, svg, new UTF8Encoding(false));
            System.IO.File.WriteAllText(solverCleanSvgPath, solverCleanSvg, new UTF8Encoding(false));

            // The "stamped" names carry a fixed label rather than the timestamp. Both they and the
            // stable DeepNest_LAST_JOB / DeepNest_STATUS names are overwritten by every export, so
            // each holds only the latest job.
            var deepNestStampedHandoffPath = System.IO.Path.Combine(baseFolder, "DeepNest_LAST_JOB_PATCH678.txt");
            var deepNestStampedManifestPath = System.IO.Path.Combine(baseFolder, "DeepNest_LAST_JOB_PATCH678.json");
            var deepNestStableHandoffPath = System.IO.Path.Combine(baseFolder, "DeepNest_LAST_JOB.txt");
            var deepNestStableManifestPath = System.IO.Path.Combine(baseFolder, "DeepNest_LAST_JOB.json");
            var deepNestStampedStatusPath = System.IO.Path.Combine(baseFolder, "DeepNest_STATUS_PATCH678.txt");
            var deepNestStampedStatusJsonPath = System.IO.Path.Combine(baseFolder, "DeepNest_STATUS_PATCH678.json");
            var deepNestStableStatusPath = System.IO.Path.Combine(baseFolder, "DeepNest_STATUS.txt");
            var deepNestStableStatusJsonPath = System.IO.Path.Combine(baseFolder, "DeepNest_STATUS.json");
            // Reuses the export stamp, so a result saved under this name can be tied to this
            // export by name.
            var suggestedExternalResultName = $"deepnest_result_{stamp}.svg";

            // The handoff sheet points at the PATCH678 manifest path, while both status files
            // below point at the stable manifest path.
            var handoff = BuildDeepNestExternalHandoff673(
                stamp,
                pieces.Count,
                lockedObstaclesForExport.Count,
                rotations,
                declaredMattressWidthMm,
                stripHeightMm,
                rawExpandableWidthMm,
                recommendedUpperBounds,
                bufferMm,
                jsonPath,
                svgPath,
                solverCleanSvgPath,
                externalResultsFolder,
                externalResultFileFilter670,
                deepNestStampedManifestPath,
                suggestedExternalResultName);
            // The tolerance is clamped at zero for the manifest: -1 becomes 0, and the default 2.0
            // passes through unchanged.
            var deepNestJobManifest = BuildDeepNestExternalJobManifest673(
                stamp,
                pieces.Count,
                lockedObstaclesForExport.Count,
                rotations,
                declaredMattressWidthMm,
                stripHeightMm,
                rawExpandableWidthMm,
                recommendedUpperBounds,
                bufferMm,
                Math.Max(0.0, deepNestBorderToleranceMm669),
                jsonPath,
                svgPath,
                solverCleanSvgPath,
                externalResultsFolder,
                externalResultFileFilter670,
                suggestedExternalResultName,
                lockedObstaclesForExport);

            // The text and JSON status files share the state token
            // "job-exported-waiting-external-result" but carry different message sentences.
            var deepNestStatusText = BuildDeepNestExternalWorkflowStatusText678(
                stamp,
                "job-exported-waiting-external-result",
                pieces.Count,
                solverCleanSvgPath,
                externalResultsFolder,
                externalResultFileFilter670,
                suggestedExternalResultName,
                deepNestStableManifestPath,
                "Benchmark esportato. Apri lo SVG solver-clean in DeepNest, salva il risultato in ExternalResults e rilancia Nesting avanzato.");

            var deepNestStatusJson = BuildDeepNestExternalWorkflowStatusJson678(
                stamp,
                "job-exported-waiting-external-result",
                pieces.Count,
                solverCleanSvgPath,
                externalResultsFolder,
                externalResultFileFilter670,
                suggestedExternalResultName,
                deepNestStableManifestPath,
                "Benchmark esportato; in attesa di risultato DeepNest esterno fresco.");

            // Handoff and manifest are written first, then the status files. The stable copies
            // receive the same strings as the PATCH678 copies. A failure partway leaves the
            // earlier files updated and the later ones from the previous export.
            System.IO.File.WriteAllText(deepNestStampedHandoffPath, handoff, new UTF8Encoding(false));
            System.IO.File.WriteAllText(deepNestStampedManifestPath, deepNestJobManifest, new UTF8Encoding(false));
            System.IO.File.WriteAllText(deepNestStableHandoffPath, handoff, new UTF8Encoding(false));
            System.IO.File.WriteAllText(deepNestStableManifestPath, deepNestJobManifest, new UTF8Encoding(false));
            System.IO.File.WriteAllText(deepNestStampedStatusPath, deepNestStatusText, new UTF8Encoding(false));
            System.IO.File.WriteAllText(deepNestStampedStatusJsonPath, deepNestStatusJson, new UTF8Encoding(false));
            System.IO.File.WriteAllText(deepNestStableStatusPath, deepNestStatusText, new UTF8Encoding(false));
            System.IO.File.WriteAllText(deepNestStableStatusJsonPath, deepNestStatusJson, new UTF8Encoding(false));

            // The numbers here use :0.### without a culture, so their decimal separator follows
            // the current culture, unlike the invariant formatting in the manifest.
            return "PATCH 678 NESTING BENCHMARK EXPORT: "
                   + "attempted=si, mode=diagnostic-only-no-document-change, objective=minimize-length, compatibility=local-bounds-zero+svg-path-ids+solver-clean-svg, "
                   + $"pieces={pieces.Count}, locked-obstacles={lockedObstaclesForExport.Count}, rotations={FormatRotationList658(rotations)}, "
                   + $"declared-width={declaredMattressWidthMm:0.###}mm, strip-height={stripHeightMm:0.###}mm, "
                   + $"raw-expandable-width={rawExpandableWidthMm:0.###}mm, "
                   + $"upper-bounds={FormatRotationList658(recommendedUpperBounds)}, buffer={bufferMm:0.###}mm, "
                   + $"json={jsonPath}, svg-preview={svgPath}, svg-solver-clean={solverCleanSvgPath}, handoff={deepNestStampedHandoffPath}, manifest={deepNestStampedManifestPath}, latest-handoff={deepNestStableHandoffPath}, latest-manifest={deepNestStableManifestPath}, status={deepNestStampedStatusPath}, latest-status={deepNestStableStatusPath}, suggested-result={suggestedExternalResultName}, "
                   + "export-future-risk=isolato:non-tocca-ISO-GBR-PLT.";
        }
        catch (Exception ex)
        {
            // The exception type name and message pass through SanitizeDiagnosticText658 before
            // they are embedded in the reason field.
            return "PATCH 678 NESTING BENCHMARK EXPORT: attempted=si, failed=si, reason="
                   + SanitizeDiagnosticText658(ex.GetType().Name + ": " + ex.Message) + ".";
        }
    }

    /// <summary>
    /// Builds the human-readable instruction sheet: job parameters, then numbered steps naming each
    /// written path and the folder where the DeepNest result must be saved.
    /// </summary>
    private static string BuildDeepNestExternalHandoff673(
        string stamp,
        int pieceCount,
        int lockedObstacleCount790,
        IReadOnlyList<double> rotations,
        double declaredMattressWidthMm,
        double stripHeightMm,
        double rawExpandableWidthMm,
        IReadOnlyList<double> recommendedUpperBounds,
        double bufferMm,
        string jsonPath,
        string svgPreviewPath,
        string solverCleanSvgPath,
        string externalResultsFolder,
        string externalResultFileFilter670,
        string manifestPath673,
        string suggestedResultName673)
    {
        // Uses the log-formatting helper for the filter, while the manifest and status JSON use
        // the normalizing helper instead.
        string filterForLog670 = FormatDeepNestExternalResultFileFilterForLog670(externalResultFileFilter670);
        var sb = new StringBuilder();
        sb.AppendLine("PriveVia / DeepNest external handoff - PATCH 678");
        sb.AppendLine("Include anche un manifest JSON stabile per futura automazione/integrazione interna.");
        sb.AppendLine("Questo file viene rigenerato a ogni export benchmark del nesting.");
        sb.AppendLine();
        sb.AppendLine($"timestamp: {stamp}");
        sb.AppendLine($"pieces: {pieceCount}");
        sb.AppendLine($"locked-obstacles: {lockedObstacleCount790}");
        // Both the rotations and the upper bounds are rendered with FormatRotationList658.
        sb.AppendLine($"rotations: {FormatRotationList658(rotations)}");
        sb.AppendLine($"declared-width-mm: {declaredMattressWidthMm:0.###}");
        sb.AppendLine($"strip-height-mm: {stripHeightMm:0.###}");
        sb.AppendLine($"raw-expandable-width-mm: {rawExpandableWidthMm:0.###}");
        sb.AppendLine($"upper-bounds-mm: {FormatRotationList658(recommendedUpperBounds)}");
        sb.AppendLine($"buffer-mm: {bufferMm:0.###}");
        sb.AppendLine();
        // The solver-clean SVG is named as the DeepNest input. The preview SVG, listed next, is
        // meant only for visual checking.
        sb.AppendLine("1) Apri in DeepNest il file solver-clean:");
        sb.AppendLine(solverCleanSvgPath);
        sb.AppendLine();
        sb.AppendLine("2) Usa lo SVG preview solo per controllo umano, non come input solver:");
        sb.AppendLine(svgPreviewPath);
        sb.AppendLine();
        sb.AppendLine("3) JSON diagnostico originale del benchmark:");
        sb.AppendLine(jsonPath);
        sb.AppendLine();
        sb.AppendLine("4) Manifest job stabile per futura automazione/integrazione interna:");
        sb.AppendLine(manifestPath673);
        sb.AppendLine();
        sb.AppendLine("5) Salva/copia il risultato DeepNest in questa cartella:");
        sb.AppendLine(externalResultsFolder);
        sb.AppendLine();
        // Only the bare file name is shown here, whereas the manifest and status JSON give the
        // full path inside the results folder.
        sb.AppendLine($"6) Nome risultato consigliato: {suggestedResultName673}");
        sb.AppendLine($"   Filtro nome file attivo in MelteLor: {filterForLog670}");
        sb.AppendLine("   Se il filtro non e' vuoto, il nome dello SVG risultato deve contenerlo.");
        sb.AppendLine();
        sb.AppendLine("7) Dopo avere copiato lo SVG risultato, rilancia Nesting avanzato in MelteLor.");
        sb.AppendLine("   MelteLor importa il candidato completo, ferma il motore interno e valida il documento reale.");
        sb.AppendLine();
        sb.AppendLine("Nota: la cancellazione automatica del risultato esterno avviene solo se l'opzione dedicata e' attiva e solo dopo import riuscito.");
        return sb.ToString();
    }

    /// <summary>
    /// Hand-writes the job manifest JSON line by line. Strings go through JsonString658, and
    /// numbers are written with invariant culture and at most three decimals, e.g. 1600.12345
    /// becomes 1600.123 and 1600 stays 1600.
    /// </summary>
    private static string BuildDeepNestExternalJobManifest673(
        string stamp,
        int pieceCount,
        int lockedObstacleCount790,
        IReadOnlyList<double> rotations,
        double declaredMattressWidthMm,
        double stripHeightMm,
        double rawExpandableWidthMm,
        IReadOnlyList<double> recommendedUpperBounds,
        double bufferMm,
        double borderToleranceMm,
        string jsonPath,
        string svgPreviewPath,
        string solverCleanSvgPath,
        string externalResultsFolder,
        string externalResultFileFilter670,
        string suggestedResultName673,
        IReadOnlyList<IsoPiece>? lockedObstacles790 = null)
    {
        // The normalized filter is what ends up in the resultFileFilter field.
        string filterForManifest670 = NormalizeDeepNestExternalResultFileFilter670(externalResultFileFilter670);
        var sb = new StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine("  \"schema\": \"PriveVia.DeepNestExternalJob.v1\",");
        sb.AppendLine("  \"patch\": 677,");
        sb.AppendLine($"  \"timestamp\": {JsonString658(stamp)},");
        sb.AppendLine("  \"mode\": \"external-manual-now-internal-ready\",");
        sb.AppendLine("  \"objective\": \"minimize-length\",");
        sb.AppendLine($"  \"pieceCount\": {pieceCount},");
        sb.AppendLine($"  \"lockedObstacleCount\": {lockedObstacleCount790},");
        sb.AppendLine($"  \"rotationsDeg\": {BuildJsonNumberArray673(rotations)},");
        sb.AppendLine("  \"strip\": {");
        // Invariant culture keeps the decimal point a '.', which JSON numbers require whatever the
        // machine's locale.
        sb.AppendLine($"    \"declaredWidthMm\": {declaredMattressWidthMm.ToString("0.###", CultureInfo.InvariantCulture)},");
        sb.AppendLine($"    \"heightMm\": {stripHeightMm.ToString("0.###", CultureInfo.InvariantCulture)},");
        sb.AppendLine($"    \"rawExpandableWidthMm\": {rawExpandableWidthMm.ToString("0.###", CultureInfo.InvariantCulture)},");
        sb.AppendLine($"    \"bufferMm\": {bufferMm.ToString("0.###", CultureInfo.InvariantCulture)},");
        sb.AppendLine($"    \"borderToleranceMm\": {borderToleranceMm.ToString("0.###", CultureInfo.InvariantCulture)},");
        sb.AppendLine($"    \"upperBoundsMm\": {BuildJsonNumberArray673(recommendedUpperBounds)}");
        sb.AppendLine("  },");
        sb.AppendLine("  \"paths\": {");
        sb.AppendLine($"    \"benchmarkJson\": {JsonString658(jsonPath)},");
        sb.AppendLine($"    \"previewSvg\": {JsonString658(svgPreviewPath)},");
        sb.AppendLine($"    \"solverCleanSvg\": {JsonString658(solverCleanSvgPath)},");
        sb.AppendLine($"    \"externalResultsFolder\": {JsonString658(externalResultsFolder)},");
        // Combines folder and suggested name into a full path, in contrast to the bare name given
        // in the handoff sheet.
        sb.AppendLine($"    \"suggestedResultSvg\": {JsonString658(System.IO.Path.Combine(externalResultsFolder, suggestedResultName673))}");
        sb.AppendLine("  },");
        sb.AppendLine("  \"selection\": {");
        sb.AppendLine($"    \"resultFileFilter\": {JsonString658(filterForManifest670)},");
        sb.AppendLine("    \"expectedResultType\": \"svg\",");
        sb.AppendLine("    \"validation\": \"post-document-collision-and-border-check\"");
        sb.AppendLine("  },");
        // The array brackets are always written. Its contents come from
        // AppendDeepNestLockedObstaclesJson790, which receives the list as passed, possibly null.
        sb.AppendLine("  \"fixedObstacles\": [");
        AppendDeepNestLockedObstaclesJson790(sb, lockedObstacles790);
        sb.AppendLine("  ],");
        // enabledNow is hard-coded false, and nothing in this method starts a process.
        sb.AppendLine("  \"futureInternalBridge\": {");
        sb.AppendLine("    \"enabledNow\": false,");
        sb.AppendLine("    \"note\": \"Manifest pronto per runner/solver interno futuro; PATCH 678 aggiunge alias stabili DeepNest_LAST_JOB.* ma non avvia processi e non importa codice DeepNest.\"");
        sb.AppendLine("  }");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Renders the workflow state as plain text. The state and message come from the caller, and
    /// the manifest path given is the stable DeepNest_LAST_JOB one.
    /// </summary>
    private static string BuildDeepNestExternalWorkflowStatusText678(
        string stamp,
        string state,
        int pieceCount,
        string solverCleanSvgPath,
        string externalResultsFolder,
        string externalResultFileFilter670,
        string suggestedResultName673,
        string stableManifestPath677,
        string message)
    {
        string filterForLog670 = FormatDeepNestExternalResultFileFilterForLog670(externalResultFileFilter670);
        var sb = new StringBuilder();
        sb.AppendLine("PriveVia / DeepNest external workflow status - PATCH 678");
        sb.AppendLine("Questo file viene rigenerato a ogni export benchmark e usa nomi stabili DeepNest_STATUS.*.");
        sb.AppendLine();
        sb.AppendLine($"state: {state}");
        sb.AppendLine($"timestamp: {stamp}");
        sb.AppendLine($"pieces: {pieceCount}");
        sb.AppendLine($"message: {message}");
        sb.AppendLine();
        sb.AppendLine("solver-clean-svg:");
        sb.AppendLine(solverCleanSvgPath);
        sb.AppendLine();
        sb.AppendLine("external-results-folder:");
        sb.AppendLine(externalResultsFolder);
        sb.AppendLine();
        sb.AppendLine($"suggested-result-svg: {suggestedResultName673}");
        sb.AppendLine($"file-filter: {filterForLog670}");
        sb.AppendLine();
        sb.AppendLine("latest-job-manifest:");
        sb.AppendLine(stableManifestPath677);
        sb.AppendLine();
        sb.AppendLine("next-step: apri lo SVG solver-clean in DeepNest, salva/copia il risultato SVG in ExternalResults e rilancia Nesting avanzato.");
        return sb.ToString();
    }

    /// <summary>
    /// Mirrors the text status as JSON. freshResultRequired is always true, matching the analyzer's
    /// rejection of SVGs older than the latest job.
    /// </summary>
    private static string BuildDeepNestExternalWorkflowStatusJson678(
        string stamp,
        string state,
        int pieceCount,
        string solverCleanSvgPath,
        string externalResultsFolder,
        string externalResultFileFilter670,
        string suggestedResultName673,
        string stableManifestPath677,
        string message)
    {
        string filterForJson670 = NormalizeDeepNestExternalResultFileFilter670(externalResultFileFilter670);
        var sb = new StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine("  \"schema\": \"PriveVia.DeepNestExternalStatus.v1\",");
        sb.AppendLine("  \"patch\": 678,");
        sb.AppendLine($"  \"timestamp\": {JsonString658(stamp)},");
        sb.AppendLine($"  \"state\": {JsonString658(state)},");
        sb.AppendLine($"  \"pieceCount\": {pieceCount},");
        sb.AppendLine($"  \"message\": {JsonString658(message)},");
        sb.AppendLine("  \"paths\": {");
        sb.AppendLine($"    \"solverCleanSvg\": {JsonString658(solverCleanSvgPath)},");
        sb.AppendLine($"    \"externalResultsFolder\": {JsonString658(externalResultsFolder)},");
        sb.AppendLine($"    \"suggestedResultSvg\": {JsonString658(System.IO.Path.Combine(externalResultsFolder, suggestedResultName673))},");
        sb.AppendLine($"    \"latestJobManifest\": {JsonString658(stableManifestPath677)}");
        sb.AppendLine("  },");
        sb.AppendLine("  \"selection\": {");
        sb.AppendLine($"    \"resultFileFilter\": {JsonString658(filterForJson670)},");
        sb.AppendLine("    \"freshResultRequired\": true");
        sb.AppendLine("  },");
        sb.AppendLine("  \"nextStep\": \"run-deepnest-external-and-save-svg-result\"");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>
    /// Renders a JSON number array with invariant culture and at most three decimals: null or empty
    /// gives "[]", and {0, 90, 180.5} gives "[0,90,180.5]".
    /// </summary>
    private static string BuildJsonNumberArray673(IReadOnlyList<double> values)
    {
        if (values is null || values.Count == 0)
            return "[]";

        return "[" + string.Join(",", values.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture))) + "]";
    }

    // PATCH 888: DeepNest deve fermarsi alla checkpoint entro timeout.
    private static bool IsDeepNestStopCheckpointReady889(string bridgeSummary)
    {
        // A null, empty or whitespace summary never counts as a stop checkpoint.
        if (string.IsNullOrWhiteSpace(bridgeSummary))
            return false;

        // Either marker is enough for this part: "stop888=si" or "timeout=si".
        bool hasStopCheckpoint =
            bridgeSummary.IndexOf("stop888=si", StringComparison.OrdinalIgnoreCase) >= 0
            || bridgeSummary.IndexOf("timeout=si", StringComparison.OrdinalIgnoreCase) >= 0;

        bool hasPatch888 =
            bridgeSummary.IndexOf("PATCH 888 DEEPNEST FAST STOP", StringComparison.OrdinalIgnoreCase) >= 0;

        bool hasCheckpoint =
            bridgeSummary.IndexOf("checkpoint=si", StringComparison.OrdinalIgnoreCase) >= 0;

        bool resultReady =
            bridgeSummary.IndexOf("result-ready=si", StringComparison.OrdinalIgnoreCase) >= 0;

        // All four tests must pass. Matching is a case-insensitive substring search, so
        // "RESULT-READY=SI" also counts, and so does any longer token that contains a marker.
        return hasStopCheckpoint &&
               hasPatch888 &&
               hasCheckpoint &&
               resultReady;
    }

    // PATCH 1044: DeepNest completed normally.
    // This is not a checkpoint/fast-stop result.
    private static bool IsDeepNestCompletedResultReady1044(string bridgeSummary)
    {
        // A blank summary is treated as not completed.
        if (string.IsNullOrWhiteSpace(bridgeSummary))
            return false;

        // Only two markers are checked: "result-ready=si" and "output=". A fast-stop summary that
        // also contains "output=" satisfies this predicate as well.
        return bridgeSummary.IndexOf("result-ready=si", StringComparison.OrdinalIgnoreCase) >= 0
            && bridgeSummary.IndexOf("output=", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // PATCH 893: DeepNest Fast Stop usa sempre la PREVIEW.
    private static string ResolveDeepNestStopFastApplyFilter889(string bridgeSummary)
    {
        // The argument is ignored, and the same constant filter is returned for every summary.
        return "DeepNest_PREVIEW_BEST";
    }

    /// <summary>
    /// Scans external solver SVGs and reports on them without importing anything. Results come back
    /// as a "PATCH 659 ..." string, and a report file is written only when at least one SVG is
    /// selected.
    /// </summary>
    private static string BuildExternalSolverResultAnalyzer659(IReadOnlyList<PriveVia.Models.IsoPiece> pieces, IReadOnlyList<double> rotations, double declaredMattressWidthMm, double stripHeightMm, string? externalResultsFolderOverride669 = null, string? externalResultFileFilter670 = null)
    {
        try
        {
            if (pieces is null || pieces.Count == 0)
                return "PATCH 659 EXTERNAL SOLVER RESULT ANALYZER: attempted=no, reason=input-vuoto.";

            // Same folder fallback chain as the export, so the analyzer looks where the export
            // wrote its files.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(appData))
                appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(appData))
                appData = AppContext.BaseDirectory;

            var baseFolder = System.IO.Path.Combine(appData, "PriveVia", "NestingBenchmarks");
            var resultFolder = ResolveDeepNestExternalResultsFolder669(baseFolder, externalResultsFolderOverride669);
            System.IO.Directory.CreateDirectory(baseFolder);
            System.IO.Directory.CreateDirectory(resultFolder);

            // The normalized filter is used both to filter the files and, after log formatting, in
            // the returned text.
            var externalResultFilter = NormalizeDeepNestExternalResultFileFilter670(externalResultFileFilter670);
            // The latest job's timestamp, read from the base folder, is the cut-off the freshness
            // selection and the stale check below are measured against.
            var latestJobTimestamp = GetDeepNestLatestJobTimestampUtc674(baseFolder);
            // Gathers SVGs from both the base and results folders and sorts them newest first by
            // UTC last-write time, before filtering.
            var allSvgFiles = EnumerateExternalSolverSvgFiles659(baseFolder, resultFolder)
                .OrderByDescending(path => System.IO.File.GetLastWriteTimeUtc(path))
                .ToList();
            // Name filtering comes first; job selection then works on the filtered list with the
            // job timestamp and the argument 8.
            var filteredSvgFiles = ApplyDeepNestExternalResultFileFilter670(allSvgFiles, externalResultFilter).ToList();
            var svgFiles = SelectDeepNestExternalResultFilesForJob675(filteredSvgFiles, latestJobTimestamp, 8);
            var freshnessSummary = BuildDeepNestExternalFreshnessSummary674(latestJobTimestamp, filteredSvgFiles, svgFiles);
            // With nothing selected, the reason separates "only stale files matched" from "no
            // matching SVG at all", and each gets its own instruction line.
            if (svgFiles.Count == 0)
            {
                bool staleOnly = HasOnlyStaleDeepNestExternalResults675(filteredSvgFiles, latestJobTimestamp);
                string reason = staleOnly
                    ? "solo-svg-stale-after-latest-job"
                    : "nessun-svg-risultato-esterno";
                string nextLine = staleOnly
                    ? "salva/copia in ExternalResults un nuovo SVG prodotto da DeepNest dopo l'ultimo export benchmark; i risultati precedenti sono ignorati per sicurezza."
                    : "copia qui gli SVG esportati da DeepNest/SVGnest e rilancia il nesting per ottenere il report.";
                return "PATCH 659 EXTERNAL SOLVER RESULT ANALYZER: "
                       + "attempted=no, reason=" + reason + ", "
                       + $"expected={pieces.Count}, watch-folder={resultFolder}, file-filter={FormatDeepNestExternalResultFileFilterForLog670(externalResultFilter)}, freshness={freshnessSummary}, "
                       + "istruzioni=" + nextLine;
            }

            // The expected piece set is built once and shared by every file analysis.
            var expected = BuildExpectedExternalPieces659(pieces);
            var analyses = new List<ExternalSolverFileAnalysis659>();
            foreach (var path in svgFiles)
                analyses.Add(AnalyzeExternalSolverSvgFile659(path, expected, stripHeightMm));

            // The report is written before ranking, using a local-time stamp to the second, so two
            // runs in the same second overwrite one report.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var reportPath = System.IO.Path.Combine(baseFolder, $"ExternalSolverResultReport_PATCH659_{stamp}.txt");
            System.IO.File.WriteAllText(reportPath, BuildExternalSolverReport659(analyses, expected.Count, rotations, declaredMattressWidthMm, stripHeightMm), new UTF8Encoding(false));

            // Ranking puts valid-for-import files first, then more matched pieces, then the
            // narrower envelope. A NaN or infinite width sorts last. Example: two valid files with
            // 40 matches each and widths 1495 and 1520 rank 1495 first.
            var sorted = analyses
                .OrderByDescending(a => a.ValidForImport)
                .ThenByDescending(a => a.MatchedCount)
                .ThenBy(a => double.IsFinite(a.EnvelopeWidthMm) ? a.EnvelopeWidthMm : double.PositiveInfinity)
                .ToList();

            // Each selected path adds one analysis, so sorted has at least one entry here. The "-"
            // is only a fallback.
            var best = sorted.Count == 0 ? "-" : sorted[0].CompactSummary;
            // At most the four top-ranked compact summaries are joined with " | ".
            var summary = string.Join(" | ", sorted.Take(4).Select(a => a.CompactSummary));
            return "PATCH 659 EXTERNAL SOLVER RESULT ANALYZER: "
                   + $"attempted=si, mode=diagnostic-only-no-import, "
                   + $"expected={expected.Count}, files={analyses.Count}, "
                   + $"file-filter={FormatDeepNestExternalResultFileFilterForLog670(externalResultFilter)}, scanned={allSvgFiles.Count}, selected={svgFiles.Count}, freshness={freshnessSummary}, "
                   + $"best={best}, results={summary}, report={reportPath}, "
                   + "export-future-risk=isolato:non-tocca-ISO-GBR-PLT, next=se-valid-for-import-si-progettare-import-transazionale.";
        }
        catch (Exception ex)
        {
            // Any failure while scanning, analysing or writing the report yields a failed=si
            // diagnostic with the sanitized exception text.
            return "PATCH 659 EXTERNAL SOLVER RESULT ANALYZER: attempted=si, failed=si, reason=" + SanitizeDiagnosticText658(ex.GetType().Name + ": " + ex.Message) + ".";
        }
    }
}
