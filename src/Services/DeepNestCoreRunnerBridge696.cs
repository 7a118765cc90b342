/*
 * Runs the most recent nesting job in an external Node process and returns one comma-separated
 * status string that records every step taken. TryRunLatestJob696 first prepares a benchmark
 * folder under the user's documents. It writes run markers and preview status files there, copies
 * the installed core and Node runtime, and reads the job manifest. It then rewrites the runner
 * script and starts node with the manifest, output path, budget and run id as arguments. The
 * process is polled every 250 ms until it exits, the timeout passes, or the caller's delegate asks
 * to stop. One generated run id is written into the marker and status files and passed to the
 * runner. Most helpers catch their own exceptions and report the failure as text instead of
 * throwing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PriveVia.Services
{
    internal static partial class DeepNestCoreRunnerBridge696
    {
        /// <summary>
        /// Starts every returned summary and is the first line of each proof file, so these texts
        /// can be matched to this runner stage.
        /// </summary>
        private const string Marker = "PATCH 776 DEEPNEST.IO POST BAKE MICRO SPREAD";

        /// <summary>
        /// Matches "result-ready=si" or "fastfirst-ready=si" anywhere in the text, ignoring case,
        /// including inside nested sub-summaries. Null or whitespace gives false. The timeout
        /// branch of TryRunLatestJob696 also emits "result-ready=si" when a non-empty partial
        /// output exists, so a stopped run with a checkpoint counts as ready here.
        /// </summary>
        internal static bool SummaryHasResultReady696(string summary)
        {
            return !string.IsNullOrWhiteSpace(summary) &&
                (summary.IndexOf("result-ready=si", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 summary.IndexOf("fastfirst-ready=si", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Never throws: the outer catch turns any exception into a "failed=si" summary.
        /// remainingBudgetSeconds drives both the process timeout and the budget argument given to
        /// the runner. shouldStopRequested888 is polled during the run, and a null delegate means
        /// no stop can be requested.
        /// </summary>
        internal static string TryRunLatestJob696(
            double remainingBudgetSeconds,
            Func<bool> shouldStopRequested888 = null)
        {
            try
            {
                // The base folder falls back from Documents to LocalApplicationData and then to
                // the application directory. The benchmark folder, the core folder and the runner
                // path all hang off whichever value is chosen here.
                string mydocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (string.IsNullOrWhiteSpace(mydocs))
                    mydocs = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(mydocs))
                    mydocs = AppContext.BaseDirectory;

                string benchmarkFolder = Path.Combine(
                    mydocs,
                    "PriveVia",
                    "NestingBenchmarks");
                // Must exist before the marker, status and proof files below are written.
                // CreateDirectory does nothing if the folder is already there.
                Directory.CreateDirectory(benchmarkFolder);

                // Builds the id from a UTC timestamp to the millisecond, a dash and the first 8
                // hex digits of a new GUID. Two runs started in the same millisecond therefore
                // still get different ids.
                string runId1043 = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // Both this path and runId1043 are later passed to the runner as its last two
                // command-line arguments.
                string activeRunFile1043 = Path.Combine(benchmarkFolder, "DeepNest_ACTIVE_RUN_PATCH1043.json");
                TryWriteActiveRunMarker1043(activeRunFile1043, runId1043);

                // Runs before the runner is resolved and written, because both the runner and the
                // headless engine it requires live in the DeepNestCore folder that this copy
                // fills. Only its result text is used, in the summary.
                string seedResult835 = TrySeedInstalledDeepNestCore835(mydocs);
                // The cleanup result is used only as text in the returned summary.
                string cleanup832 = DeepNestGeneratedFilesCleanup832.TryRun(mydocs, benchmarkFolder, null);

                string liveStatusPath785 = Path.Combine(benchmarkFolder, "DeepNest_QUALITY_LIVE_STATUS_PATCH785.json");
                // Starts the live status at "starting" with zero solutions and zero length.
                // BuildDeepNestQualityLiveSummary785 reads this same path back when the summary is
                // built.
                TryWriteDeepNestQualityLiveStatus785(liveStatusPath785, "starting", 0, 0d, remainingBudgetSeconds, "", runId1043);
                // Must run before TryWriteEarlyFastPreviewSeed891. It deletes the previous run's
                // preview files and status, so the seed written afterwards is not mixed with old
                // candidates.
                TryResetDeepNestCandidatePreview884(benchmarkFolder, remainingBudgetSeconds, runId1043);

                string proofPath = Path.Combine(benchmarkFolder, "DeepNest_CORE_PATCH776_POST_BAKE_MICRO_SPREAD_PROOF.txt");
                // Each proof write replaces the whole file. This first one records that the method
                // was entered before any Node run, and its "written" or "failed:..." result is
                // embedded in every summary.
                string proof = TryWriteProofMarker762B(proofPath, "entered=si, stage=before-node-run");
                // Returns text only. BuildStartInfo makes its own check for a portable node next
                // to the runner when it chooses the executable.
                string nodeRuntime = TryEnsurePortableNodeRuntime699(mydocs);

                // Without the manifest nothing is launched, and the method returns early with
                // attempted=no.
                string manifest = Path.Combine(benchmarkFolder, "DeepNest_LAST_JOB.json");
                if (!File.Exists(manifest))
                    return $"{Marker}: attempted=no, proof={Safe(proof)}, proof-file={Safe(proofPath)}, reason=manifest-non-esiste:{Safe(manifest)}.";

                // Only three string fields are taken from the manifest: the cleaned input SVG, the
                // suggested output SVG, and an optional folder for external results.
                string manifestText = File.ReadAllText(manifest, Encoding.UTF8);
                string solverClean = ExtractJsonString(manifestText, "solverCleanSvg");
                string expectedOutput = ExtractJsonString(manifestText, "suggestedResultSvg");
                string externalFolder = ExtractJsonString(manifestText, "externalResultsFolder");

                // The input must exist on disk. Note that it is not a runner argument: it feeds
                // the early preview seed and is recorded in the runner header and in the summary.
                if (string.IsNullOrWhiteSpace(solverClean) || !File.Exists(solverClean))
                    return $"{Marker}: attempted=no, proof={Safe(proof)}, proof-file={Safe(proofPath)}, reason=solver-clean-non-esiste:{Safe(solverClean)}.";


                // Patch 891: seed preview immediata dopo che i file del job sono disponibili.
                // Non sostituisce il runner ufficiale e non tocca artboard/ImportSelection.
                TryWriteEarlyFastPreviewSeed891(benchmarkFolder, solverClean, remainingBudgetSeconds, runId1043);

                // When the manifest names no output, a file name is built in externalFolder, or in
                // benchmarkFolder\ExternalResults if that is also blank.
                if (string.IsNullOrWhiteSpace(expectedOutput))
                {
                    if (string.IsNullOrWhiteSpace(externalFolder))
                        externalFolder = Path.Combine(benchmarkFolder, "ExternalResults");

                    Directory.CreateDirectory(externalFolder);
                    // Uses local time to the second, so the generated output name changes from one
                    // second to the next.
                    string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
                    expectedOutput = Path.Combine(externalFolder, "deepnest_core_result_PATCH743_" + stamp + ".svg");
                }
                else
                {
                    // Creates the folder of a manifest-supplied output so the runner can write its
                    // SVG there.
                    string parent = Path.GetDirectoryName(expectedOutput);
                    if (!string.IsNullOrWhiteSpace(parent))
                        Directory.CreateDirectory(parent);
                }

                // As written, ResolveRunnerPath always returns the default runner path in the
                // DeepNestCore folder, whether or not the file exists. The contract text
                // describing the call is returned through the out parameter.
                string runner = ResolveRunnerPath(mydocs, benchmarkFolder, out string contract);
                bool runnerWasBootstrapped = false;
                // Because the resolved path is the default one, this is true unless resolving the
                // full path throws. So the runner script is normally rewritten on every call.
                bool forceBootstrap1227 = IsDefaultBootstrapRunnerPath696B(runner, mydocs);
                // The runner is written when the path is blank, the file is missing, or the path
                // is the default one. The final argument true makes WriteRunnerBootstrapFiles
                // overwrite any existing file.
                if (string.IsNullOrWhiteSpace(runner) || !File.Exists(runner) || forceBootstrap1227)
                {
                    // PATCH 696: scrive un runner dedicato per rendere l'esecuzione verificabile
                    // anche quando il bundle non include il worker.
                    runner = WriteRunnerBootstrapFiles(mydocs, benchmarkFolder, manifest, solverClean, expectedOutput, contract, true);
                    runnerWasBootstrapped = true;
                }

                // WriteRunnerBootstrapFiles returns an empty string on failure, so this second
                // check catches a runner that could not be written.
                if (string.IsNullOrWhiteSpace(runner) || !File.Exists(runner))
                    return $"{Marker}: attempted=no, proof={Safe(proof)}, proof-file={Safe(proofPath)}, reason=bootstrap-runner-non-creato, " +
                           $"contract={Safe(contract)}, manifest={Safe(manifest)}, input={Safe(solverClean)}, " +
                           $"expected-output={Safe(expectedOutput)}.";

                // The same BuildTimeoutMs value is reported again in the summary through
                // BuildDeepNestQualityTimeSummary784.
                int timeoutMs = BuildTimeoutMs(remainingBudgetSeconds);
                // Removes a stale output so the existence and size checks after the run reflect
                // only this run. A failed delete is ignored.
                try { if (File.Exists(expectedOutput)) File.Delete(expectedOutput); } catch { }

                // The arguments are the runner, manifest, output, budget, run id and active-run
                // file, in the order the generated script reads them.
                ProcessStartInfo psi = BuildStartInfo(runner, manifest, expectedOutput, remainingBudgetSeconds, runId1043, activeRunFile1043);

                var sw = Stopwatch.StartNew();
                // The using block disposes the Process on every return path, including the early
                // return in the timeout branch.
                using (var process = new Process { StartInfo = psi })
                {
                    // The handlers run on background threads and append one line per event. A null
                    // Data value only signals end of stream and is skipped.
                    var stdout = new StringBuilder();
                    var stderr = new StringBuilder();
                    process.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
                    process.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
                    // BeginOutputReadLine and BeginErrorReadLine must follow Start. Reading both
                    // streams asynchronously keeps a full pipe buffer from blocking the Node
                    // process while this thread only polls.
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    bool exited = false;
                    bool stoppedByUser = false;
                    // Each wait lasts at most 250 ms, so a stop request is seen within about a
                    // quarter second. The condition is tested only after a wait, so at least one
                    // wait happens even when timeoutMs is zero. For example, timeoutMs 10000
                    // allows about 40 polls.
                    const int pollMs = 250;
                    do
                    {
                        // If WaitForExit throws, the loop ends with exited still false, and the
                        // process is handled like a timeout.
                        try { exited = process.WaitForExit(pollMs); }
                        catch { break; }
                        if (exited) break;
                        // IsStopRequested888 treats a null or throwing delegate as no request.
                        if (IsStopRequested888(shouldStopRequested888))
                        {
                            stoppedByUser = true;
                            break;
                        }
                    } while (sw.ElapsedMilliseconds < timeoutMs);

                    // Reached on timeout, on a user stop, and when waiting failed.
                    if (!exited)
                    {
                        // PATCH 891: il timeout non cancella il best partial.
                        // Prima uccidiamo Node; poi verifichiamo se esiste un checkpoint.
                        try { process.Kill(true); } catch { try { process.Kill(); } catch { } }
                        // A partial result counts as ready only when the output file exists and
                        // has at least one byte. Any error reading it resets both values to not
                        // ready and zero.
                        bool timeoutPartialReady894 = false;
                        long timeoutPartialBytes894 = 0;
                        try
                        {
                            var fi = new FileInfo(expectedOutput);
                            timeoutPartialReady894 = fi.Exists && fi.Length > 0;
                            timeoutPartialBytes894 = timeoutPartialReady894 ? fi.Length : 0L;
                        }
                        catch { timeoutPartialReady894 = false; timeoutPartialBytes894 = 0L; }
                        // Reads the checkpoint JSON from the benchmark folder as compact text for
                        // the summary.
                        string bestCheckpoint883 = TryReadDeepNestTimeoutBestCheckpoint883(benchmarkFolder);
                        // A wait failure is labelled "timeout", because only the delegate sets
                        // stoppedByUser.
                        string stoppedStage888 = stoppedByUser ? "user-stop" : "timeout";
                        TryWriteProofMarker762B(
                            proofPath,
                            "entered=si, stage=" + stoppedStage888 + ", runner=" + Path.GetFileName(runner) +
                            ", checkpoint-ready=" + (timeoutPartialReady894 ? "si" : "no") +
                            ", checkpoint-bytes=" + timeoutPartialBytes894.ToString(CultureInfo.InvariantCulture));
                        // Here result-ready mirrors the checkpoint flag, so
                        // SummaryHasResultReady696 accepts a non-empty partial output. "killed" is
                        // always "si" in this branch, because exited is false. The "next=" hint
                        // depends only on whether a checkpoint exists.
                        return Marker + ": attempted=si, proof=" + Safe(proof) + ", proof-file=" + Safe(proofPath) +
                               ", bootstrap-written=" + (runnerWasBootstrapped ? "si" : "no") + ", " +
                               BuildDeepNestQualityTimeSummary784(remainingBudgetSeconds) + ", " +
                               BuildDeepNestQualityLiveSummary785(liveStatusPath785) + ", " +
                               BuildDeepNestCandidatePreviewSummary884(benchmarkFolder) + ", " +
                               BuildDeepNestEarlySeedSummary892(benchmarkFolder) + ", " +
                               BuildDeepNestFastFirstSummary894(benchmarkFolder) + ", " +
                               "cleanup832=" + Safe(cleanup832) + ", seed835=" + Safe(seedResult835) + ", " +
                               "runner=" + Safe(Path.GetFileName(runner)) +
                               ", stop888=" + (stoppedByUser ? "si" : "no") +
                               ", timeout=" + (stoppedByUser ? "no" : "si") +
                               ", timeout-ms=" + timeoutMs +
                               ", elapsed-ms=" + sw.ElapsedMilliseconds +
                               ", PATCH 883 TIMEOUT CHECKPOINT: ready=" + (timeoutPartialReady894 ? "si" : "no") +
                               ", bytes=" + timeoutPartialBytes894 +
                               ", summary=" + Safe(bestCheckpoint883) + ", " +
                               "PATCH 888 DEEPNEST FAST STOP: requested=" + (stoppedByUser ? "si" : "no") +
                               ", killed=" + (exited ? "no" : "si") +
                               ", checkpoint=" + (timeoutPartialReady894 ? "si" : "no") + ", " +
                               "node-auto=" + Safe(nodeRuntime) + ", result-ready=" + (timeoutPartialReady894 ? "si" : "no") +
                               ", output=" + Safe(expectedOutput) + ", " +
                               (timeoutPartialReady894 ? "next=external-import-preview-usa-stop-or-timeout-checkpoint-PATCH888." : "next=pending-no-checkpoint-or-new-run.");
                    }

                    // Piccola tolleranza per flush file durante exit.
                    try { process.WaitForExit(500); } catch { }

                    // Checked after the extra 500 ms wait, so output flushed during exit is
                    // counted. An empty file counts as missing.
                    bool outputExists = File.Exists(expectedOutput) && new FileInfo(expectedOutput).Length > 0;
                    // Reading ExitCode is valid here, because this path is reached only after
                    // WaitForExit reported that the process exited.
                    int exitCode = process.ExitCode;
                    string exitCodeText = exitCode.ToString(CultureInfo.InvariantCulture);
                    string runnerDir = Path.GetDirectoryName(runner) ?? AppContext.BaseDirectory;
                    // All three conditions must hold: exit code 0, a non-empty output, and the
                    // headless ready flag read from the runner's folder. The generated runner
                    // passes its own folder to the core as statusFolder, which is why runnerDir is
                    // used here.
                    bool resultReady = exitCode == 0 && outputExists && TryReadHeadlessResultReady715(runnerDir, false);
                    // Also read from the runner's folder and embedded both in the proof file and
                    // in the summary.
                    string headlessSummary = BuildHeadlessVisibleSummary711E(runnerDir);

                    // Only shortened tails of stdout and stderr, at a 450 limit, go into the
                    // summary, which keeps long Node logs out of it.
                    string stdoutTail = Compact(stdout.ToString(), 450);
                    string stderrTail = Compact(stderr.ToString(), 450);

                    // The final proof write replaces the "before-node-run" text with the exit code
                    // and readiness.
                    TryWriteProofMarker762B(proofPath, "entered=si, stage=after-node-run, exit=" + exitCodeText + ", result-ready=" + (resultReady ? "si" : "no") + ", summary=" + headlessSummary);

                    // The success or failure of the run is carried by result-ready, exit and the
                    // "next=" hint, not by an exception.
                    return Marker + ": attempted=si, proof=" + Safe(proof) + ", proof-file=" + Safe(proofPath) +
                           ", bootstrap-written=" + (runnerWasBootstrapped ? "si" : "no") + ", " +
                           BuildDeepNestQualityTimeSummary784(remainingBudgetSeconds) + ", " +
                           BuildDeepNestQualityLiveSummary785(liveStatusPath785) + ", " +
                           BuildDeepNestCandidatePreviewSummary884(benchmarkFolder) + ", " +
                           BuildDeepNestEarlySeedSummary892(benchmarkFolder) + ", " +
                           BuildDeepNestFastFirstSummary894(benchmarkFolder) + ", " +
                           "cleanup832=" + Safe(cleanup832) + ", seed835=" + Safe(seedResult835) + ", " +
                           "runner=" + Safe(Path.GetFileName(runner)) + ", exit=" + exitCodeText +
                           ", elapsed-ms=" + ((int)sw.Elapsed.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) +
                           ", timeout-ms=" + timeoutMs + ", result-ready=" + (resultReady ? "si" : "no") +
                           ", headless-summary=" + Safe(headlessSummary) + ", " +
                           "node-auto=" + Safe(nodeRuntime) + ", manifest=" + Safe(manifest) +
                           ", input=" + Safe(solverClean) + ", output=" + Safe(expectedOutput) + ", " +
                           "stdout-tail=" + Safe(stdoutTail) + ", stderr=" + Safe(stderrTail) + ", " +
                           (resultReady ? "next=external-import-preview-usa-svg-deepnest-core." : "next=fallback-interno-invariato-o-nuovo-run-con-bin-upper-bound-PATCH719.");
                }
            }
            catch (Exception ex)
            {
                // The prefix repeats the text of Marker. The exception type and message become the
                // reason.
                return "PATCH 776 DEEPNEST.IO POST BAKE MICRO SPREAD: attempted=si, failed=si, reason=" + Safe(ex.GetType().Name + ": " + ex.Message) + ".";
            }
        }

        /// <summary>
        /// Returns a short single-line text. Each run of whitespace is collapsed to one space, then
        /// the result is cut to 420 characters. For example, a 1000-character checkpoint keeps its
        /// first 420 characters after collapsing. Fixed words report the other cases:
        /// missing-benchmark-folder, missing, empty, or failed: followed by the exception type.
        /// </summary>
        private static string TryReadDeepNestTimeoutBestCheckpoint883(string benchmarkFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(benchmarkFolder))
                    return "missing-benchmark-folder";

                string checkpointJson = Path.Combine(benchmarkFolder, "deepnest-timeout-best-checkpoint_PATCH883.json");
                if (!File.Exists(checkpointJson))
                    return "missing";

                string json = File.ReadAllText(checkpointJson, Encoding.UTF8);
                json = Regex.Replace(json ?? string.Empty, "\\s+", " ").Trim();
                if (json.Length > 420) json = json.Substring(0, 420);
                return string.IsNullOrWhiteSpace(json) ? "empty" : json;
            }
            catch (Exception ex)
            {
                return "failed:" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// A throwing callback counts as no stop request, so a faulty delegate cannot end the run
        /// or escape the polling loop.
        /// </summary>
        private static bool IsStopRequested888(Func<bool> shouldStopRequested888)
        {
            if (shouldStopRequested888 == null) return false;
            try { return shouldStopRequested888.Invoke(); }
            catch { return false; }
        }

        /// <summary>
        /// Each call rewrites the whole file with four lines: marker, local timestamp, detail and
        /// application folder. Only the latest stage is kept. It returns "written" or "failed:"
        /// followed by the exception type, and never throws.
        /// </summary>
        private static string TryWriteProofMarker762B(string proofPath, string detail)
        {
            try
            {
                string parent = Path.GetDirectoryName(proofPath);
                if (!string.IsNullOrWhiteSpace(parent))
                    Directory.CreateDirectory(parent);

                string text = Marker + Environment.NewLine +
                              "timestamp=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + Environment.NewLine +
                              "detail=" + (detail ?? string.Empty) + Environment.NewLine +
                              "appbase=" + AppContext.BaseDirectory + Environment.NewLine;
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(proofPath, text, new UTF8Encoding(false));
                return "written";
            }
            catch (Exception ex)
            {
                return "failed:" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Records the current run id and its UTC start time. Blank inputs and any error end
        /// silently.
        /// </summary>
        private static void TryWriteActiveRunMarker1043(string path, string runId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(runId)) return;
                string parent = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                string json =
                    "{\n" +
                    "  \"patch\": 1043,\n" +
                    "  \"runId\": " + JsonQuote884(runId) + ",\n" +
                    "  \"startedUtc\": " + JsonQuote884(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)) + "\n" +
                    "}\n";
                // Writes to a uniquely named temp file and then moves it over the target with
                // overwrite. The marker is therefore replaced by a fully written file instead of
                // being rewritten in place.
                string tempPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
                File.WriteAllText(tempPath, json, new UTF8Encoding(false));
                File.Move(tempPath, path, true);
            }
            catch { }
        }

        /// <summary>
        /// Writes the live status JSON. Negative solution counts and budgets are clamped to 0, and
        /// a non-positive best length is written as 0. Budgets keep one decimal, for example 12.34
        /// becomes "12.3". Lengths keep up to three, for example 1234.5678 becomes "1234.568". In
        /// this method it is called only with the "starting" state and zero values.
        /// </summary>
        private static string TryWriteDeepNestQualityLiveStatus785(
            string path,
            string state,
            int solutions,
            double bestLengthMm,
            double budgetSeconds,
            string bestFile,
            string runId1043)
        {
            try
            {
                // A blank path is reported as "path-empty" instead of throwing.
                if (string.IsNullOrWhiteSpace(path)) return "path-empty";

                string parent = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);

                string json =
                    "{\n" +
                    "  \"patch\": 785,\n" +
                    "  \"runId\": \"" + JsonEscape785(runId1043 ?? string.Empty) + "\",\n" +
                    "  \"state\": \"" + JsonEscape785(state ?? string.Empty) + "\",\n" +
                    "  \"solutions\": " + Math.Max(0, solutions).ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"bestLengthMm\": " + (bestLengthMm > 0 ? bestLengthMm.ToString("0.###", CultureInfo.InvariantCulture) : "0") + ",\n" +
                    "  \"budgetSeconds\": " + Math.Max(0, budgetSeconds).ToString("0.#", CultureInfo.InvariantCulture) + ",\n" +
                    "  \"bestFile\": \"" + JsonEscape785(bestFile ?? string.Empty) + "\",\n" +
                    "  \"updated\": \"" + DateTime.Now.ToString("o", CultureInfo.InvariantCulture) + "\"\n" +
                    "}\n";
                File.WriteAllText(path, json, new UTF8Encoding(false));
                return "written";
            }
            catch (Exception ex)
            {
                return "failed:" + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Reads the live status file as it is when the summary is built, after the process has
        /// exited or been killed. Each field goes through ExtractJsonValueRaw711E and
        /// CleanJsonRaw711E before Safe. A missing file gives status=missing.
        /// </summary>
        private static string BuildDeepNestQualityLiveSummary785(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return "PATCH 786 DEEPNEST LIVE QUALITY: status=missing";

                // The file is re-read here instead of reusing the values written at the start, so
                // the summary shows the file's latest contents.
                string text = File.ReadAllText(path, Encoding.UTF8);
                string solutions = CleanJsonRaw711E(ExtractJsonValueRaw711E(text, "solutions"));
                string bestLengthMm = CleanJsonRaw711E(ExtractJsonValueRaw711E(text, "bestLengthMm"));
                string bestFitness = CleanJsonRaw711E(ExtractJsonValueRaw711E(text, "bestFitness"));
                string state = CleanJsonRaw711E(ExtractJsonValueRaw711E(text, "state"));
                return "PATCH 786 DEEPNEST LIVE QUALITY: status=si, state=" + Safe(state) +
                       ", solutions=" + Safe(solutions) +
                       ", best-L=" + Safe(bestLengthMm) + "mm, best-score=" + Safe(bestFitness) +
                       ", file=" + Safe(path);
            }
            catch (Exception ex)
            {
                return "PATCH 786 DEEPNEST LIVE QUALITY: status=failed:" + Safe(ex.GetType().Name);
            }
        }


        /// <summary>
        /// Deletes six preview artifacts left by an earlier run and writes a fresh status with
        /// state "starting" and the new run id. The status file itself is overwritten rather than
        /// deleted. The budget is clamped at 0 and rounded to three decimals. Errors are swallowed.
        /// </summary>
        private static void TryResetDeepNestCandidatePreview884(string benchmarkFolder, double remainingBudgetSeconds, string runId1043)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(benchmarkFolder)) return;
                Directory.CreateDirectory(benchmarkFolder);

                string currentSvg = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_CURRENT.svg");
                string bestSvg = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_BEST.svg");
                string seedSvg = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_SEED.svg");
                string seedStatus892 = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_SEED_STATUS_PATCH892.json");
                string fastFirstSvg894 = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_FASTFIRST.svg");
                string fastFirstStatus894 = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_FASTFIRST_STATUS_PATCH894.json");
                string statusPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_STATUS.json");
                // Removes the CURRENT, BEST, SEED and FASTFIRST SVGs and the two status files tied
                // to them. Each deletion is independent, so one failure does not stop the others.
                TryDeleteFile884(currentSvg);
                TryDeleteFile884(bestSvg);
                TryDeleteFile884(seedSvg);
                TryDeleteFile884(seedStatus892);
                TryDeleteFile884(fastFirstSvg894);
                TryDeleteFile884(fastFirstStatus894);

                // The paths recorded here are the ones BuildDeepNestCandidatePreviewSummary884
                // later reads back to check readiness.
                string json =
                    "{\n" +
                    "  \"patch\": 884,\n" +
                    "  \"runId\": " + JsonQuote884(runId1043) + ",\n" +
                    "  \"state\": \"starting\",\n" +
                    "  \"purpose\": \"DeepNest candidate preview files only; document is not modified until final import.\",\n" +
                    "  \"currentSvg\": " + JsonQuote884(currentSvg) + ",\n" +
                    "  \"bestSvg\": " + JsonQuote884(bestSvg) + ",\n" +
                    "  \"budgetSeconds\": " + Math.Round(Math.Max(0, remainingBudgetSeconds), 3).ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"updated\": " + JsonQuote884(DateTime.Now.ToString("O", CultureInfo.InvariantCulture)) + "\n" +
                    "}\n";
                File.WriteAllText(statusPath, json, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Deletes a file only if it exists and ignores every error. It is used both for final
        /// preview files and for leftover temp files.
        /// </summary>
        private static void TryDeleteFile884(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Publishes a read-only copy of the input SVG as an immediate preview. It first calls
        /// TryWriteFastFirstRealCandidate894. When that reports a published real candidate, the
        /// CURRENT SVG and the main status are left alone and only the SEED file and its own status
        /// are written. Any error ends the method silently.
        /// </summary>
        private static void TryWriteEarlyFastPreviewSeed891(string benchmarkFolder, string inputSvg, double remainingBudgetSeconds, string runId1043)
        {
            try
            {
                // Needs the benchmark folder and an existing input file, otherwise nothing is
                // written.
                if (string.IsNullOrWhiteSpace(benchmarkFolder) || string.IsNullOrWhiteSpace(inputSvg) || !File.Exists(inputSvg)) return;
                Directory.CreateDirectory(benchmarkFolder);

                string currentSvg = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_CURRENT.svg");
                string seedSvg = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_SEED.svg");
                string statusPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_STATUS.json");
                string seedStatus892 = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_SEED_STATUS_PATCH892.json");

                // PATCH763E: se abbiamo appena scritto un candidato DeepNest reale con geometria riempita, non lo sporchiamo con il seed.
                bool realCandidatePublished = TryWriteFastFirstRealCandidate894(benchmarkFolder, inputSvg, remainingBudgetSeconds, runId1043);

                // The fast-first attempt has already run at this point, even if this input later
                // turns out not to be SVG.
                string svg = File.ReadAllText(inputSvg, Encoding.UTF8);
                // Text without "<svg" ends the method here. After this check, the regex strips
                // id-like attributes with single- or double-quoted values, and unquoted values
                // stay. The marker attribute is then added to every "<svg" tag, nested ones
                // included.
                if (string.IsNullOrWhiteSpace(svg) || svg.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) < 0) return;

                // Il seed è esclusivamente visuale/read-only. Togliamo id/data-id
                // così DocumentImportBridge non lo può reimportare per sbaglio.
                string clean = Regex.Replace(
                    svg,
                    "\\s(?:id|data-id|data-piece-id|data-source-id|data-meltelor-id|data-meltelor-piece-id)\\s*=\\s*(\"[^\"]*\"|'[^']*')",
                    string.Empty,
                    RegexOptions.IgnoreCase);

                // Marker esplicito nel preview seed, così evitiamo confusione se in debug compare come esterno.
                clean = Regex.Replace(clean, "<svg\\b", "<svg data-meltelor-preview-only=\"PATCH891-early-seed-no-import\"", RegexOptions.IgnoreCase);
                // Finds the first svg start tag again after the edits, so the watermark is placed
                // inside the root element.
                int svgStart = clean.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
                int openEnd = svgStart >= 0 ? clean.IndexOf('>', svgStart) : -1;
                // For an opening tag such as <svg data-meltelor-preview-only="..." width="100">,
                // the watermark text is inserted right after its closing '>'. Without a '>' the
                // SVG is kept without a watermark.
                if (openEnd >= 0)
                {
                    string watermark = "\n<text x=\"8\" y=\"18\" font-family=\"Segoe UI, Arial\" font-size=\"14\" fill=\"#444\">PATCH 891 early seed preview - read only, non importabile</text>\n";
                    clean = clean.Substring(0, openEnd + 1) + watermark + clean.Substring(openEnd + 1);
                }

                // The temp names are fixed, so leftovers from an interrupted earlier call are
                // deleted first.
                string seedTmp = seedSvg + ".patch891.tmp";
                string currentTmp = currentSvg + ".patch891.tmp";
                TryDeleteFile884(seedTmp);
                TryDeleteFile884(currentTmp);
                // The seed temp file is always written. The CURRENT temp file is written only when
                // no real candidate was published.
                File.WriteAllText(seedTmp, clean, new UTF8Encoding(false));
                if (!realCandidatePublished)
                    File.WriteAllText(currentTmp, clean, new UTF8Encoding(false));

                // The old file is deleted before the move, because File.Move without overwrite
                // fails when the target exists.
                TryDeleteFile884(seedSvg);
                File.Move(seedTmp, seedSvg);

                // PATCH894: se il poller real-time ha già pubblicato CURRENT reale, non lo distruggiamo col seed.
                // Il seed resta sempre aggiornato su DeepNest_PREVIEW_SEED.svg e nello status.
                if (!realCandidatePublished)
                {
                    // CURRENT is replaced only when no real candidate was published. Otherwise the
                    // unused temp file is removed.
                    TryDeleteFile884(currentSvg);
                    File.Move(currentTmp, currentSvg);
                }
                else
                {
                    TryDeleteFile884(currentTmp);
                }

                // The width is read from the cleaned SVG, clamped at 0 and rounded to one decimal,
                // for example 1234.56 becomes "1234.6". The same text is used for currentLengthMm
                // and seedLengthMm.
                double width = TryReadSvgWidth891(clean);
                string lengthMm = Math.Round(Math.Max(0, width), 1).ToString(CultureInfo.InvariantCulture);

                // Metadata compatibile col bridge esistente.
                string json =
                    "{\n" +
                    "  \"patch\": 891,\n" +
                    "  \"runId\": " + JsonQuote884(runId1043) + ",\n" +
                    "  \"state\": \"seed\",\n" +
                    "  \"purpose\": \"Immediate read-only preview seed; document is not modified and this SVG is intentionally non-importable.\",\n" +
                    "  \"solutions\": 0,\n" +
                    "  \"currentSvg\": " + JsonQuote884(currentSvg) + ",\n" +
                    "  \"currentReady\": true,\n" +
                    "  \"currentLabel\": \"early-seed-891\",\n" +
                    "  \"currentLengthMm\": " + lengthMm + ",\n" +
                    "  \"currentPlacements\": 0,\n" +
                    "  \"bestSvg\": " + JsonQuote884(Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_BEST.svg")) + ",\n" +
                    "  \"bestReady\": false,\n" +
                    "  \"bestLengthMm\": 0,\n" +
                    "  \"seedReady\": true,\n" +
                    "  \"seedSvg\": " + JsonQuote884(seedSvg) + ",\n" +
                    "  \"seedLengthMm\": " + lengthMm + ",\n" +
                    "  \"previewOnly\": true,\n" +
                    "  \"importable\": false,\n" +
                    "  \"budgetSeconds\": " + Math.Round(Math.Max(0, remainingBudgetSeconds), 3).ToString(CultureInfo.InvariantCulture) + ",\n" +
                    "  \"source\": \"MelteLor-csharp-early-preview-seed-891\",\n" +
                    "  \"updated\": " + JsonQuote884(DateTime.Now.ToString("O", CultureInfo.InvariantCulture)) + "\n" +
                    "}\n";

                // The main status is written only together with the seeded CURRENT file, so it
                // never describes a seed while CURRENT holds a real candidate.
                if (!realCandidatePublished)
                    File.WriteAllText(statusPath, json, new UTF8Encoding(false));

                // PATCH892: metadata dedicato al seed precoce, scritto sempre anche quando
                // lo status principale non viene aggiornato.
                string seedStatusJson892 =
                    "{\n" +
                    "  \"patch\": 892,\n" +
                    "  \"runId\": " + JsonQuote884(runId1043) + ",\n" +
                    "  \"seedReady\": true,\n" +
                    "  \"seedSvg\": " + JsonQuote884(seedSvg) + ",\n" +
                    "  \"seedLengthMm\": " + lengthMm + ",\n" +
                    "  \"source\": \"MelteLor-csharp-early-preview-seed-891-persistent-892\",\n" +
                    "  \"created\": " + JsonQuote884(DateTime.Now.ToString("O", CultureInfo.InvariantCulture)) + "\n" +
                    "}\n";
                // The seed status is written in both cases, so the seed's path and length stay
                // available when the main status is not updated.
                File.WriteAllText(seedStatus892, seedStatusJson892, new UTF8Encoding(false));
            }
            catch { }
        }

        // PATCH 835: il core DeepNest installato accanto al programma (cartella DeepNestCore)
        // viene copiato in Documenti\PriveVia\DeepNestCore, dove il runner lo carica.
        private static string TrySeedInstalledDeepNestCore835(string mydocs)
        {
            // Mirrors the installed DeepNestCore folder into the documents core folder and returns
            // the counts as text.
            try
            {
                // Files are compared by UTC last-write time. A target that is the same age or
                // newer is skipped, and an older or missing one is copied over.
                string source = Path.Combine(AppContext.BaseDirectory, "DeepNestCore");
                string target = Path.Combine(mydocs, "PriveVia", "DeepNestCore");
                if (!Directory.Exists(source))
                    return "PATCH 835 DEEPNEST CORE SEED: seeded=no, reason=core-installato-assente:" + source;

                // For example, 10 source files of which 7 are up to date give copied=3 and
                // up-to-date=7. Files present only in the target are never removed.
                int copied = 0, upToDate = 0;
                foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    string dest = Path.Combine(target, Path.GetRelativePath(source, file));
                    // Path.GetRelativePath keeps the source's subfolder layout under the target
                    // folder.
                    if (File.Exists(dest) && File.GetLastWriteTimeUtc(dest) >= File.GetLastWriteTimeUtc(file))
                    {
                        upToDate++;
                        continue;
                    }

                    // An exception partway through returns seeded=no with the exception type, and
                    // the files already copied are left in place.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(file, dest, true);
                    copied++;
                }

                return "PATCH 835 DEEPNEST CORE SEED: seeded=si, copied=" + copied.ToString(CultureInfo.InvariantCulture) +
                       ", up-to-date=" + upToDate.ToString(CultureInfo.InvariantCulture) + ", target=" + target;
            }
            catch (Exception ex)
            {
                // Only the exception type is reported, not its message.
                return "PATCH 835 DEEPNEST CORE SEED: seeded=no, failed=" + ex.GetType().Name;
            }
        }

        // PATCH 699: Node portabile nella cartella del core (copiato dalla cartella node del programma);
        // senza runtime portabile si usa il node del PATH.
        private static string TryEnsurePortableNodeRuntime699(string mydocs)
        {
            // Puts a portable Node executable in the core's node subfolder. This is the path
            // BuildStartInfo checks for the default runner.
            try
            {
                // The executable is named node.exe on Windows and node elsewhere.
                string exe = OperatingSystem.IsWindows() ? "node.exe" : "node";
                string target = Path.Combine(mydocs, "PriveVia", "DeepNestCore", "node", exe);
                // An existing portable copy is kept as is. Unlike the core seeding, there is no
                // timestamp check, so a newer installed runtime does not replace it.
                if (File.Exists(target))
                    return "PATCH 699 PORTABLE NODE: portable=si, node=" + target;

                // With no installed runtime, the text says node=PATH, and the process later starts
                // "node" from the search path.
                string installed = Path.Combine(AppContext.BaseDirectory, "node", exe);
                if (!File.Exists(installed))
                    return "PATCH 699 PORTABLE NODE: portable=no, node=PATH";

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(installed, target, true);
                return "PATCH 699 PORTABLE NODE: portable=si, copied=si, node=" + target;
            }
            catch (Exception ex)
            {
                return "PATCH 699 PORTABLE NODE: portable=no, failed=" + ex.GetType().Name + ", node=PATH";
            }
        }

        /// <summary>
        /// Always returns the default runner path in the core folder, whether or not the file
        /// exists. The out parameter gets a contract description of the runner's arguments and the
        /// live-status path. It notes whether deepnest-engine-headless.js is present and is written
        /// into the runner header.
        /// </summary>
        private static string ResolveRunnerPath(string mydocs, string benchmarkFolder, out string contract)
        {
            string coreFolder = Path.Combine(mydocs, "PriveVia", "DeepNestCore");
            string core = Path.Combine(coreFolder, "deepnest-engine-headless.js");
            contract = "node deepnest-core-runner.js <manifest> <output-svg> <budget-s> <run-id> <active-run-file>" +
                       " -> deepnest-engine-headless.js run(job), core=" + (File.Exists(core) ? "si" : "no") +
                       ", live-status=" + Path.Combine(benchmarkFolder, "DeepNest_QUALITY_LIVE_STATUS_PATCH785.json");
            return Path.Combine(coreFolder, "deepnest-core-runner.js");
        }

        // PATCH 1227: il runner di default viene sempre riscritto, cosi' non resta una versione vecchia.
        private static bool IsDefaultBootstrapRunnerPath696B(string runner, string mydocs)
        {
            // Blank inputs give false, and so does any exception from GetFullPath.
            if (string.IsNullOrWhiteSpace(runner) || string.IsNullOrWhiteSpace(mydocs)) return false;
            try
            {
                string defaultRunner = Path.Combine(mydocs, "PriveVia", "DeepNestCore", "deepnest-core-runner.js");
                // Both paths are made absolute before comparing, ignoring case, so relative or
                // differently cased spellings of the default path still match.
                return string.Equals(Path.GetFullPath(runner), Path.GetFullPath(defaultRunner), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the Node runner script and returns its path, or an empty string on any failure.
        /// With overwrite false, an existing runner is returned unchanged. The caller always passes
        /// true.
        /// </summary>
        private static string WriteRunnerBootstrapFiles(
            string mydocs,
            string benchmarkFolder,
            string manifest,
            string solverClean,
            string expectedOutput,
            string contract,
            bool overwrite)
        {
            try
            {
                // The core folder is created first, so the write succeeds even before the core has
                // been seeded.
                string coreFolder = Path.Combine(mydocs, "PriveVia", "DeepNestCore");
                Directory.CreateDirectory(coreFolder);
                string runner = Path.Combine(coreFolder, "deepnest-core-runner.js");
                // Skips writing only when overwrite is false and a runner already exists.
                if (!overwrite && File.Exists(runner))
                    return runner;

                // Il runner carica il core DeepNest accanto a se' e gli passa percorsi e budget del job;
                // l'intestazione registra il job per cui e' stato scritto.
                string js =
                    "// PATCH 696 - runner DeepNest scritto da PriveVia (DeepNestCoreRunnerBridge696).\n" +
                    "// Contratto: " + Safe(contract) + "\n" +
                    "// Job: manifest=" + Safe(manifest) + ", input=" + Safe(solverClean) + ", output=" + Safe(expectedOutput) + "\n" +
                    "'use strict';\n" +
                    "const path = require('path');\n" +
                    "const [manifest, output, budget, runId, activeRunFile] = process.argv.slice(2);\n" +
                    "const core = require(path.join(__dirname, 'deepnest-engine-headless.js'));\n" +
                    "Promise.resolve(core.run({ manifest, output, budgetSeconds: Number(budget) || 0, runId: runId || '', activeRunFile: activeRunFile || '',\n" +
                    "    benchmarkFolder: " + JsonQuote884(benchmarkFolder) + ", statusFolder: __dirname }))\n" +
                    "    .then(() => process.exit(0), e => { console.error(e && e.stack ? e.stack : String(e)); process.exit(1); });\n";
                // The script takes its five arguments in BuildStartInfo's order. A non-numeric or
                // empty budget becomes 0 through Number(budget) || 0. It exits 0 when core.run
                // resolves and 1, after printing the stack, when it rejects. That exit code is
                // what resultReady tests. benchmarkFolder is embedded as a JSON string literal,
                // which is also valid JavaScript.
                File.WriteAllText(runner, js, new UTF8Encoding(false));
                return runner;
            }
            catch
            {
                // An empty result makes the caller return early with
                // reason=bootstrap-runner-non-creato.
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a hidden, non-shell start for node with both output streams redirected as UTF-8
        /// and the runner's folder as the working directory.
        /// </summary>
        private static ProcessStartInfo BuildStartInfo(
            string runner,
            string manifest,
            string expectedOutput,
            double remainingBudgetSeconds,
            string runId1043,
            string activeRunFile1043)
        {
            string runnerDir = Path.GetDirectoryName(runner) ?? AppContext.BaseDirectory;
            // For the default runner this is the same node path that
            // TryEnsurePortableNodeRuntime699 fills. If it is missing, "node" is resolved from the
            // search path.
            string portableNode = Path.Combine(runnerDir, "node", OperatingSystem.IsWindows() ? "node.exe" : "node");
            var psi = new ProcessStartInfo
            {
                FileName = File.Exists(portableNode) ? portableNode : "node",
                WorkingDirectory = runnerDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // ArgumentList passes each value as a separate argument, so paths with spaces need no
            // manual quoting.
            psi.ArgumentList.Add(runner);
            psi.ArgumentList.Add(manifest);
            psi.ArgumentList.Add(expectedOutput);
            // The budget is clamped at 0 and formatted with invariant culture and up to three
            // decimals. For example, 90.12345 becomes "90.123" and -1 becomes "0".
            psi.ArgumentList.Add(Math.Max(0, remainingBudgetSeconds).ToString("0.###", CultureInfo.InvariantCulture));
            psi.ArgumentList.Add(runId1043 ?? string.Empty);
            psi.ArgumentList.Add(activeRunFile1043 ?? string.Empty);
            return psi;
        }

        private static string BuildDeepNestQualityTimeSummary784(double remainingBudgetSeconds)
        {
            // Reports the clamped budget with one decimal and the timeout from BuildTimeoutMs for
            // the same budget.
            return "PATCH 784 DEEPNEST QUALITY TIME: budget-s=" +
                   Math.Max(0, remainingBudgetSeconds).ToString("0.#", CultureInfo.InvariantCulture) +
                   ", timeout-ms=" + BuildTimeoutMs(remainingBudgetSeconds).ToString(CultureInfo.InvariantCulture);
        }

        private static string BuildDeepNestCandidatePreviewSummary884(string benchmarkFolder)
        {
            try
            {
                // The current and best SVG paths are read from the status file rather than
                // rebuilt. Readiness therefore refers to whichever files the status currently
                // points to.
                string statusPath = Path.Combine(benchmarkFolder, "DeepNest_PREVIEW_STATUS.json");
                if (!File.Exists(statusPath))
                    return "PATCH 884 DEEPNEST CANDIDATE PREVIEW: status=missing";

                string json = File.ReadAllText(statusPath, Encoding.UTF8);
                string currentSvg = ExtractJsonString(json, "currentSvg");
                string bestSvg = ExtractJsonString(json, "bestSvg");
                // A file counts as ready only if it exists and is non-empty. A missing path key
                // yields not ready instead of an error.
                bool currentReady = File.Exists(currentSvg) && new FileInfo(currentSvg).Length > 0;
                bool bestReady = File.Exists(bestSvg) && new FileInfo(bestSvg).Length > 0;
                return "PATCH 884 DEEPNEST CANDIDATE PREVIEW: status=si, state=" + Safe(CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "state"))) +
                       ", solutions=" + Safe(CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "solutions"))) +
                       ", current=" + (currentReady ? "si" : "no") +
                       ", current-L=" + Safe(CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "currentLengthMm"))) + "mm" +
                       ", best=" + (bestReady ? "si" : "no") +
                       ", best-L=" + Safe(CleanJsonRaw711E(ExtractJsonValueRaw711E(json, "bestLengthMm"))) + "mm" +
                       ", file=" + Safe(statusPath);
            }
            catch (Exception ex)
            {
                return "PATCH 884 DEEPNEST CANDIDATE PREVIEW: status=failed:" + Safe(ex.GetType().Name);
            }
        }
    }
}
