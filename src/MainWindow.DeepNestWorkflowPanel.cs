/*
 * Backs a panel of buttons for an external nesting workflow. Each click handler rebuilds a
 * DeepNestWorkflowInfo682 from the benchmark folder, the settings and two JSON files, then opens a
 * folder or copies a path to the clipboard. LoadDeepNestWorkflowInfo682 reads
 * DeepNest_LAST_JOB.json first, whose path values win, and then DeepNest_STATUS.json, which
 * supplies the state and fills only the paths still blank. Missing or malformed JSON leaves fields
 * as they were, and UI failures are logged and shown in a message box instead of thrown. Nothing
 * is cached, so every click reads the files again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Info is reloaded on each click, so a job written since the previous click is picked up.
        /// </summary>
        private void OpenDeepNestBenchmarkFolder_Click(object sender, RoutedEventArgs e)
        {
            var info = LoadDeepNestWorkflowInfo682();
            OpenDeepNestFolder682(info.BenchmarkFolder, "benchmark");
        }

        private void OpenDeepNestExternalResultsFolder_Click(object sender, RoutedEventArgs e)
        {
            var info = LoadDeepNestWorkflowInfo682();
            OpenDeepNestFolder682(info.ExternalResultsFolder, "risultati DeepNest");
        }

        private void CopyDeepNestSolverCleanPath_Click(object sender, RoutedEventArgs e)
        {
            var info = LoadDeepNestWorkflowInfo682();
            // Blank when the last-job JSON is missing or has no paths.solverCleanSvg string and
            // the status JSON has none either.
            if (string.IsNullOrWhiteSpace(info.SolverCleanSvgPath))
            {
                Log("PATCH 682 DEEPNEST WORKFLOW: nessuno SVG solver-clean trovato. Lancia prima Nesting avanzato per generare DeepNest_LAST_JOB.json.");
                MessageBox.Show(
                    "Nessuno SVG solver-clean trovato.\n\nLancia prima Nesting avanzato: MelteLor genererà DeepNest_LAST_JOB.json e lo SVG solver-clean da aprire in DeepNest.",
                    "DeepNest esterno",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // A path that is missing on disk is still copied; only the log label warns about it.
            bool exists = File.Exists(info.SolverCleanSvgPath);
            CopyDeepNestTextToClipboard682(info.SolverCleanSvgPath, exists ? "SVG solver-clean" : "SVG solver-clean (file non trovato sul disco)");
        }

        private void CopyDeepNestSuggestedResultPath_Click(object sender, RoutedEventArgs e)
        {
            var info = LoadDeepNestWorkflowInfo682();
            if (string.IsNullOrWhiteSpace(info.SuggestedResultSvgPath))
            {
                Log("PATCH 682 DEEPNEST WORKFLOW: nome risultato consigliato non trovato. Lancia prima Nesting avanzato per generare DeepNest_LAST_JOB.json.");
                MessageBox.Show(
                    "Nome risultato consigliato non trovato.\n\nLancia prima Nesting avanzato: MelteLor genererà DeepNest_LAST_JOB.json con il nome SVG risultato consigliato.",
                    "DeepNest esterno",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            CopyDeepNestTextToClipboard682(info.SuggestedResultSvgPath, "percorso SVG risultato consigliato");
        }

        private MainWindow.DeepNestWorkflowInfo682 LoadDeepNestWorkflowInfo682()
        {
            var info = new MainWindow.DeepNestWorkflowInfo682();
            info.BenchmarkFolder = GetDeepNestWorkflowFolder681();
            // Starts from settings or the default subfolder; a last-job JSON value, applied next,
            // replaces it whenever the key is present.
            info.ExternalResultsFolder = ResolveDeepNestExternalResultsFolderForUi682(info.BenchmarkFolder);
            info.StatusJsonPath = Path.Combine(info.BenchmarkFolder, "DeepNest_STATUS.json");
            info.LastJobJsonPath = Path.Combine(info.BenchmarkFolder, "DeepNest_LAST_JOB.json");

            // Prima DeepNest_LAST_JOB.json, poi sovrascrive eventuali dati con DeepNest_STATUS.json.
            TryApplyDeepNestWorkflowJson682(info.LastJobJsonPath, info, preferPathValues: true, allowState: false);
            // With preferPathValues false, the status file cannot overwrite paths already set,
            // only fill blanks. For example, if the last-job file gives solver path A and the
            // status file gives B, A is kept; without A, B is used. Only this call may set State.
            TryApplyDeepNestWorkflowJson682(info.StatusJsonPath, info, preferPathValues: false, allowState: true);

            // Needed because a JSON value of "" or whitespace trims to "" and overwrites the
            // folder (the ?? only guards against null), leaving it blank until it is resolved
            // again here.
            if (string.IsNullOrWhiteSpace(info.ExternalResultsFolder))
            {
                info.ExternalResultsFolder = ResolveDeepNestExternalResultsFolderForUi682(info.BenchmarkFolder);
            }

            return info;
        }

        /// <summary>
        /// Tries the in-memory settings, then freshly loaded settings, then
        /// benchmarkFolder\ExternalResults, returning the first non-blank value trimmed.
        /// </summary>
        private string ResolveDeepNestExternalResultsFolderForUi682(string benchmarkFolder)
        {
            try
            {
                string configured = _settings?.DeepNestExternalResultsFolder ?? string.Empty;
                if (string.IsNullOrWhiteSpace(configured))
                {
                    // Reloads settings from storage only when the in-memory value is blank or the
                    // settings are null.
                    configured = AppSettings.Load().DeepNestExternalResultsFolder ?? string.Empty;
                }

                if (!string.IsNullOrWhiteSpace(configured))
                {
                    return configured.Trim();
                }
            }
            catch
            {
                // Il default sotto copre il caso settings non ancora disponibili.
            }

            return Path.Combine(benchmarkFolder, "ExternalResults");
        }

        /// <summary>
        /// Merges one JSON file into info; preferPathValues decides whether present path keys
        /// overwrite existing values, and allowState decides whether the "state" key is read.
        /// </summary>
        private static void TryApplyDeepNestWorkflowJson682(
            string jsonPath,
            MainWindow.DeepNestWorkflowInfo682 info,
            bool preferPathValues,
            bool allowState)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
                {
                    return;
                }

                // Read as UTF-8; a parse error lands in the catch before any field of info is
                // changed.
                string json = File.ReadAllText(jsonPath, Encoding.UTF8);
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;

                if (allowState)
                {
                    string? state = TryGetJsonString682(root, "state");
                    if (!string.IsNullOrWhiteSpace(state))
                    {
                        // A blank state in the file never erases a state set earlier.
                        info.State = state!.Trim();
                    }
                }

                string? solver = TryGetJsonString682(root, "paths", "solverCleanSvg");
                string? external = TryGetJsonString682(root, "paths", "externalResultsFolder");
                string? suggested = TryGetJsonString682(root, "paths", "suggestedResultSvg");
                string? filter = TryGetJsonString682(root, "selection", "resultFileFilter");

                // The same rule holds for all four fields: an absent key yields null and keeps the
                // current value, while a present string, even an empty one, replaces it when
                // allowed.
                if (preferPathValues || string.IsNullOrWhiteSpace(info.SolverCleanSvgPath))
                {
                    info.SolverCleanSvgPath = solver?.Trim() ?? info.SolverCleanSvgPath;
                }

                if (preferPathValues || string.IsNullOrWhiteSpace(info.ExternalResultsFolder))
                {
                    info.ExternalResultsFolder = external?.Trim() ?? info.ExternalResultsFolder;
                }

                if (preferPathValues || string.IsNullOrWhiteSpace(info.SuggestedResultSvgPath))
                {
                    info.SuggestedResultSvgPath = suggested?.Trim() ?? info.SuggestedResultSvgPath;
                }

                if (preferPathValues || string.IsNullOrWhiteSpace(info.ResultFileFilter))
                {
                    info.ResultFileFilter = filter?.Trim() ?? info.ResultFileFilter;
                }
            }
            catch
            {
                // Il pannello è diagnostico: JSON mancanti o vecchi non devono bloccare il Nesting.
            }
        }

        /// <summary>
        /// Walks nested object properties by name and returns the leaf only if it is a JSON string.
        /// Missing keys, non-object intermediates and non-string leaves give null, e.g.
        /// {"paths":{"solverCleanSvg":5}} yields null rather than "5".
        /// </summary>
        private static string? TryGetJsonString682(JsonElement root, params string[] path)
        {
            try
            {
                JsonElement current = root;
                foreach (string part in path)
                {
                    if (current.ValueKind != JsonValueKind.Object ||
                        !current.TryGetProperty(part, out var next))
                    {
                        return null;
                    }
                    current = next;
                }

                return current.ValueKind == JsonValueKind.String ? current.GetString() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes one log line of the merged info; blank values print as "-" and a blank file
        /// filter as "&lt;vuoto=auto&gt;".
        /// </summary>
        private void LogDeepNestWorkflowSummary682(string reason)
        {
            try
            {
                var info = LoadDeepNestWorkflowInfo682();
                string state = string.IsNullOrWhiteSpace(info.State) ? "-" : info.State;
                string solver = string.IsNullOrWhiteSpace(info.SolverCleanSvgPath) ? "-" : info.SolverCleanSvgPath;
                string external = string.IsNullOrWhiteSpace(info.ExternalResultsFolder) ? "-" : info.ExternalResultsFolder;
                string suggested = string.IsNullOrWhiteSpace(info.SuggestedResultSvgPath) ? "-" : info.SuggestedResultSvgPath;
                string filter = string.IsNullOrWhiteSpace(info.ResultFileFilter) ? "<vuoto=auto>" : info.ResultFileFilter;

                Log($"PATCH 682 DEEPNEST WORKFLOW: reason={reason}, state={state}, " +
                    $"solver-clean={solver}, external-results={external}, " +
                    $"suggested-result={suggested}, file-filter={filter}, " +
                    $"status={info.StatusJsonPath}");
            }
            catch (Exception ex)
            {
                LogNestingDiagnostic("PATCH 682 DEEPNEST WORKFLOW: summary failed, motivo=" + ex.Message);
            }
        }

        /// <summary>
        /// The label only feeds log and message text; a blank folder is logged without showing a
        /// dialog.
        /// </summary>
        private void OpenDeepNestFolder682(string folder, string label)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder))
                {
                    Log("PATCH 682 DEEPNEST WORKFLOW: cartella " + label + " non disponibile.");
                    return;
                }

                string fullFolder = Path.GetFullPath(folder.Trim());
                // Creates the folder first so the shell always receives an existing path;
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(fullFolder);

                // UseShellExecute must be true for a folder path to open in the shell's default
                // handler instead of being started as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = fullFolder,
                    UseShellExecute = true
                });

                Log("PATCH 682 DEEPNEST WORKFLOW: aperta cartella " + label + ": " + fullFolder);
            }
            catch (Exception ex)
            {
                Log("PATCH 682 DEEPNEST WORKFLOW: impossibile aprire cartella " + label + ": " + ex.Message);
                MessageBox.Show(
                    "Impossibile aprire la cartella " + label + ":\n\n" + ex.Message,
                    "DeepNest esterno",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Copies the trimmed value. Clipboard access can fail, for example while another process
        /// holds the clipboard, so errors are reported to the user and not thrown.
        /// </summary>
        private void CopyDeepNestTextToClipboard682(string value, string label)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    Log("PATCH 682 DEEPNEST WORKFLOW: valore " + label + " vuoto, copia annullata.");
                    return;
                }

                Clipboard.SetText(value.Trim());
                Log("PATCH 682 DEEPNEST WORKFLOW: copiato " + label + ": " + value.Trim());
            }
            catch (Exception ex)
            {
                Log("PATCH 682 DEEPNEST WORKFLOW: impossibile copiare " + label + ": " + ex.Message);
                MessageBox.Show(
                    "Impossibile copiare negli appunti:\n\n" + ex.Message,
                    "DeepNest esterno",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}
