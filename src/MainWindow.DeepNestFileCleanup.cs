/*
 * Deletes the external nester's SVG result file after a successful import, but only when the
 * setting enabling this is on. Each skip reason is logged, and errors never escape.
 */
using System;
using System.IO;
using System.Windows;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow
    {
        private void TryCleanupDeepNestExternalSourceFile671(PriveVia.Services.ExperimentalNestingResult result)
        {
            try
            {
                // Null settings or a false or null flag all disable deletion.
                if (_settings?.DeepNestDeleteExternalResultAfterSuccessfulImport != true)
                {
                    return;
                }

                string sourcePath = result?.DeepNestExternalSourceFilePath ?? string.Empty;
                if (string.IsNullOrWhiteSpace(sourcePath))
                {
                    LogNestingDiagnostic("PATCH 671 DEEPNEST FILE CLEANUP: skip, source-file vuoto.");
                    return;
                }

                // Resolves relative paths against the current directory; only the bare file name
                // is written to the log.
                string fullPath = Path.GetFullPath(sourcePath);
                string safeName = Path.GetFileName(fullPath);
                string extension = Path.GetExtension(fullPath);

                // Any file that is not .svg is left alone, whatever its origin.
                if (!string.Equals(extension, ".svg", StringComparison.OrdinalIgnoreCase))
                {
                    LogNestingDiagnostic("PATCH 671 DEEPNEST FILE CLEANUP: skip, non-svg=" + safeName + ".");
                    return;
                }

                // I benchmark salvati non vengono mai cancellati.
                if (safeName.StartsWith("MelteLor_nesting_benchmark_PATCH", StringComparison.OrdinalIgnoreCase))
                {
                    LogNestingDiagnostic("PATCH 671 DEEPNEST FILE CLEANUP: skip, benchmark-protetto=" + safeName + ".");
                    return;
                }

                // A file that is already gone is logged as a skip, not as an error.
                if (!File.Exists(fullPath))
                {
                    LogNestingDiagnostic("PATCH 671 DEEPNEST FILE CLEANUP: skip, file-non-trovato=" + safeName + ".");
                    return;
                }

                File.Delete(fullPath);
                Log("PATCH 671 DEEPNEST FILE CLEANUP: deleted=si, file=" + safeName + ".");
            }
            catch (Exception ex)
            {
                LogNestingDiagnostic("PATCH 671 DEEPNEST FILE CLEANUP: error=" + ex.Message);
            }
        }
    }
}
