/*
 * Deletes old helper files written by the nesting tool across three folders and returns a one-line
 * summary. TryRun reads the options and clamps the retention limits. It then resolves a documents
 * root, a benchmark folder with its ExternalResults subfolder, and an engine folder under the
 * root, and runs one pass for each folder that exists. Each pass lists top-level files, keeps only
 * names that match its own rules, and deletes those last written before the cutoff; the passes
 * share their deleted, kept and error counters by ref. A failure on a single file is counted
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PriveVia.Services
{
    /// <summary>
    /// PATCH 832: limpieza automatica conservadora de archivos tecnicos DeepNest.
    ///
    /// Finalidad practica:
    /// DeepNest genera en pruebas archivos JSON/SVG/logs auxiliares que no son parte
    /// del producto profesional: historiales de corrida, SVG externos de resultado,
    /// volcados headless y logs del motor. Estos archivos se revisan para no
    /// acumularse sin control.
    ///
    /// La limpieza solo toca archivos con nombres perfectamente identificados como
    /// generados por MelteLor/DeepNest.
    /// </summary>
    internal static class DeepNestGeneratedFilesCleanup832
    {
        /// <summary>
        /// Prefix of every summary line TryRun returns, whether the run was skipped, finished or
        /// failed.
        /// </summary>
        private const string Marker = "PATCH 832 DEEPNEST AUTOCLEAN";

        /// <summary>
        /// Settings are loaded only when none are passed, and every exit returns summary text;
        /// exceptions are turned into a failed line instead of being thrown.
        /// </summary>
        internal static string TryRun(string root, string benchmarkFolder, AppSettings? settings = null)
        {
            try
            {
                settings ??= AppSettings.Load();
                if (!settings.DeepNestAutoCleanupEnabled)
                    return Marker + ": skipped=si, reason=disabled-by-options.";

                // Clamping examples: a keep-days value of 0 becomes 1 and 1000 becomes 365; the
                // recent-results count is held between 5 and 500.
                int keepDays = Clamp(settings.DeepNestCleanupKeepDays, 1, 365);
                int keepRecent = Clamp(settings.DeepNestCleanupKeepRecentResults, 5, 500);
                // The cutoff is in local time, matching the local write times that IsOlderThan
                // reads; with 30 keep-days, a file last written 31 days ago qualifies.
                DateTime cutoff = DateTime.Now.AddDays(-keepDays);
                int deleted = 0;
                int keptRecent = 0;
                int errors = 0;

                // The root falls back to the user's Documents folder, and to the app base
                // directory when that is also blank.
                string docs = string.IsNullOrWhiteSpace(root)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                    : root;
                if (string.IsNullOrWhiteSpace(docs)) docs = AppContext.BaseDirectory;

                if (string.IsNullOrWhiteSpace(benchmarkFolder))
                    benchmarkFolder = Path.Combine(docs, "PriveVia", "NestingBenchmarks");

                // The engine folder always comes from the root, even when a benchmark folder is
                // passed in, while ExternalResults sits under the benchmark folder.
                string coreFolder = Path.Combine(docs, "PriveVia", "DeepNestCore");
                string externalResultsFolder = Path.Combine(benchmarkFolder, "ExternalResults");

                if (Directory.Exists(benchmarkFolder))
                    CleanupBenchmarkRoot(benchmarkFolder, cutoff, ref deleted, ref errors);

                if (Directory.Exists(externalResultsFolder))
                    CleanupExternalResults(externalResultsFolder, cutoff, keepRecent, ref deleted, ref keptRecent, ref errors);

                if (Directory.Exists(coreFolder))
                    CleanupDeepNestCoreLogs(coreFolder, cutoff, ref deleted, ref errors);

                // Invariant-culture numbers give the summary the same format on any locale.
                return Marker + ": enabled=si, deleted=" + deleted.ToString(CultureInfo.InvariantCulture) +
                       ", kept-recent=" + keptRecent.ToString(CultureInfo.InvariantCulture) +
                       ", keep-days=" + keepDays.ToString(CultureInfo.InvariantCulture) +
                       ", keep-recent-results=" + keepRecent.ToString(CultureInfo.InvariantCulture) +
                       ", errors=" + errors.ToString(CultureInfo.InvariantCulture) + ".";
            }
            catch (Exception ex)
            {
                // Exception type and message are flattened so the summary stays on one line.
                return Marker + ": failed=si, reason=" + Safe(ex.GetType().Name + ": " + ex.Message) + ".";
            }
        }

        private static void CleanupBenchmarkRoot(string folder, DateTime cutoff, ref int deleted, ref int errors)
        {
            foreach (string file in SafeEnumerateFiles(folder))
            {
                string name = Path.GetFileName(file);
                // The name check comes before the age check, so files that don't match are never
                // touched, however old they are.
                if (!IsGeneratedBenchmarkRootFile(name)) continue;
                if (!IsOlderThan(file, cutoff)) continue;
                TryDelete(file, ref deleted, ref errors);
            }
        }

        /// <summary>
        /// Keeps the keepRecent newest matching files whatever their age, and deletes the rest only
        /// when they are older than the cutoff. Example: with keepRecent 5 and 12 matching files,
        /// of which 3 of the 7 older ones predate the cutoff, 3 are deleted and keptRecent grows by
        /// 5.
        /// </summary>
        private static void CleanupExternalResults(string folder, DateTime cutoff, int keepRecent, ref int deleted, ref int keptRecent, ref int errors)
        {
            List<string> files = SafeEnumerateFiles(folder)
                .Where(IsGeneratedExternalResultFile)
                .OrderByDescending(SafeLastWriteTime)
                .ToList();

            HashSet<string> recent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files.Take(keepRecent)) recent.Add(file);
            // keptRecent counts the whole protected set, including files that are too new to be
            // deleted anyway.
            keptRecent += recent.Count;

            foreach (string file in files)
            {
                if (recent.Contains(file)) continue;
                if (!IsOlderThan(file, cutoff)) continue;
                TryDelete(file, ref deleted, ref errors);
            }
        }

        private static void CleanupDeepNestCoreLogs(string folder, DateTime cutoff, ref int deleted, ref int errors)
        {
            foreach (string file in SafeEnumerateFiles(folder))
            {
                string name = Path.GetFileName(file);
                if (!IsGeneratedDeepNestCoreLogFile(name)) continue;
                if (!IsOlderThan(file, cutoff)) continue;
                TryDelete(file, ref deleted, ref errors);
            }
        }

        private static bool IsGeneratedBenchmarkRootFile(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // These fixed status and last-job names are rejected before the prefix checks, so this
            // pass never deletes them, even if a prefix would cover them.
            if (name.Equals("DeepNest_LAST_JOB.json", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("DeepNest_LAST_JOB.txt", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("DeepNest_STATUS.json", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("DeepNest_STATUS.txt", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("DeepNest_QUALITY_LIVE_STATUS_PATCH785.json", StringComparison.OrdinalIgnoreCase))
                return false;

            return name.StartsWith("MelteLor_nesting_benchmark_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("DeepNest_LAST_JOB_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("DeepNest_STATUS_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("DeepNestImportPreviewReport_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("ExternalSolverResultReport_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("DeepNest_CORE_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("deepnest-headless-runtime-report_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("deepnest-headless-status_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("deepnest-display-payload-shape_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("DeepNest_QUALITY_PATCH", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes a full path; only .svg, .json and .txt files with one of the listed prefixes
        /// qualify, so a matching name with another extension is skipped.
        /// </summary>
        private static bool IsGeneratedExternalResultFile(string file)
        {
            string ext = Path.GetExtension(file);
            if (!ext.Equals(".svg", StringComparison.OrdinalIgnoreCase) &&
                !ext.Equals(".json", StringComparison.OrdinalIgnoreCase) &&
                !ext.Equals(".txt", StringComparison.OrdinalIgnoreCase))
                return false;

            string name = Path.GetFileName(file);
            return name.StartsWith("deepnest_result_", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("deepnest_quality_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("deepnest_core_result_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("DeepNest_QUALITY_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("DeepNestImportPreviewReport_PATCH", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("ExternalSolverResultReport_PATCH", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsGeneratedDeepNestCoreLogFile(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            // Runner scripts, package.json and README_, install- and download- files are excluded
            // first, and this wins over the .log rule, so install-x.log is kept.
            if (name.Equals("deepnest-core-runner.cmd", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("deepnest-core-runner.js", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("deepnest-engine.cmd", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("deepnest-engine-headless.js", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("package.json", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("README_", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("install-", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("download-", StringComparison.OrdinalIgnoreCase))
                return false;

            // The status file read by TryReadHeadlessResultReady715 matches
            // deepnest-headless-status, so once it is older than the cutoff it is deleted and that
            // reader returns its fallback.
            return name.StartsWith("deepnest-core-status", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("deepnest-headless-status", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("deepnest-headless-runtime-report", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("deepnest-display-payload", StringComparison.OrdinalIgnoreCase) ||
                   name.StartsWith("DeepNest_QUALITY", StringComparison.OrdinalIgnoreCase) ||
                   name.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<string> SafeEnumerateFiles(string folder)
        {
            // ToArray lists the folder inside the try, so listing errors give an empty set and
            // later deletes work on a fixed snapshot. Only the top level is read, so the
            // ExternalResults subfolder needs its own pass.
            try { return Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly).ToArray(); }
            catch { return Array.Empty<string>(); }
        }

        private static bool IsOlderThan(string file, DateTime cutoff)
        {
            // A write time that can't be read counts as not old, so the file is kept.
            try { return File.GetLastWriteTime(file) < cutoff; }
            catch { return false; }
        }

        private static DateTime SafeLastWriteTime(string file)
        {
            try { return File.GetLastWriteTime(file); }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Each failed delete, for example on a locked or read-only file, adds one error instead of
        /// stopping the pass.
        /// </summary>
        private static void TryDelete(string file, ref int deleted, ref int errors)
        {
            try
            {
                File.Delete(file);
                deleted++;
            }
            catch
            {
                errors++;
            }
        }

        private static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        private static string Safe(string value)
        {
            // Unlike the bridge's Safe helper, this one keeps semicolons and returns an empty
            // string rather than "-" for null.
            return (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }
}
