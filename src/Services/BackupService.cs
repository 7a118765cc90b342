/*
 * Zips the folder holding the settings file into an archive, and unpacks such an archive back into
 * that folder. Both directions take the folder from AppSettings.SettingsPath, so they always use
 * the same location.
 */
using System.IO;
using System.IO.Compression;

namespace PriveVia.Services
{
    /// <summary>
    /// Backup e ripristino della cartella delle impostazioni (quella di AppSettings.SettingsPath).
    /// </summary>
    public static class BackupService
    {
        private static string SettingsFolder => Path.GetDirectoryName(AppSettings.SettingsPath)!;

        public static void CreateBackup(string zipPath)
        {
            // ZipFile.CreateFromDirectory throws if the target file already exists, so an older
            // archive at this path is removed first.
            if (File.Exists(zipPath))
                File.Delete(zipPath);

            ZipFile.CreateFromDirectory(SettingsFolder, zipPath);
        }

        public static void RestoreBackup(string zipPath)
        {
            using var archive = ZipFile.OpenRead(zipPath);
            // An archive is accepted only if it has a root entry named like the settings file;
            // otherwise nothing is extracted.
            if (archive.GetEntry(Path.GetFileName(AppSettings.SettingsPath)) == null)
                throw new InvalidDataException(LocalizationService.T("Il file scelto non è un backup delle impostazioni PriveVia."));

            archive.ExtractToDirectory(SettingsFolder, overwriteFiles: true);
        }
    }
}
