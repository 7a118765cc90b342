/*
 * Opens the PDF user guide from the application's Docs folder, choosing the file by a normalized
 * language code and falling back to the Italian guide; if neither file exists the user gets a
 * localized warning instead.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.IO;

namespace PriveVia.Services
{
    public static class HelpService
    {
        public static void OpenUserGuide(string languageCode)
        {
            // Empty or unrecognized codes become "it", so the path below names one of six guide
            // files.
            string lang = NormalizeLanguage(languageCode);

            string docsDir = Path.Combine(
                AppContext.BaseDirectory,
                "Docs");

            string filePath = Path.Combine(
                docsDir,
                $"UserGuide.{lang}.pdf");

            // fallback → italiano
            if (!File.Exists(filePath))
            {
                filePath = Path.Combine(
                    docsDir,
                    "UserGuide.it.pdf");
            }

            if (!File.Exists(filePath))
            {
                MessageBox.Show(
                    LocalizationService.T("Guida utente non trovata."),
                    "MelteLor-Obmelio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // UseShellExecute hands the PDF to whatever program the system associates with it
            // rather than starting it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Matches by prefix after lowercasing, so "en-US" and "EN" both give "en"; "cn" also maps
        /// to "zh", and anything unmatched falls back to "it".
        /// </summary>
        private static string NormalizeLanguage(string languageCode)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
                return "it";

            languageCode = languageCode.ToLowerInvariant();

            if (languageCode.StartsWith("en")) return "en";
            if (languageCode.StartsWith("fr")) return "fr";
            if (languageCode.StartsWith("es")) return "es";
            if (languageCode.StartsWith("de")) return "de";
            if (languageCode.StartsWith("zh")) return "zh";
            if (languageCode.StartsWith("cn")) return "zh";
            if (languageCode.StartsWith("it")) return "it";

            return "it";
        }

    }
}
