/*
 * Checks that a backup zip restores the settings file byte for byte, and that a zip lacking the
 * settings is rejected before anything is overwritten.
 */
using System.IO.Compression;
using PriveVia.Services;

namespace PriveVia.Tests;

// Both write in the machine-wide settings folder (Support is inside it): never at the same time.
[Collection("Settings folder")]
public class BackupTests
{
    [Fact]
    public void BackupThenRestore_BringsTheSettingsFileBack()
    {
        using var files = new TestFiles();
        AppSettings.Load();
        byte[] saved = File.ReadAllBytes(AppSettings.SettingsPath);
        string zip = Path.Combine(files.Folder, "backup.zip");

        BackupService.CreateBackup(zip);
        // Overwriting the file with different text means a restore that did nothing would fail the
        // byte comparison.
        File.WriteAllText(AppSettings.SettingsPath, "Language=de-DE");
        BackupService.RestoreBackup(zip);

        Assert.Equal(saved, File.ReadAllBytes(AppSettings.SettingsPath));
    }

    [Fact]
    public void RestoreBackup_OfAZipWithoutSettings_IsRefusedAndChangesNothing()
    {
        using var files = new TestFiles();
        AppSettings.Load();
        byte[] saved = File.ReadAllBytes(AppSettings.SettingsPath);
        string zip = Path.Combine(files.Folder, "other.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry("notes.txt");

        // The zip holds only notes.txt, so the refusal comes from the missing settings entry.
        Assert.Throws<InvalidDataException>(() => BackupService.RestoreBackup(zip));
        Assert.Equal(saved, File.ReadAllBytes(AppSettings.SettingsPath));
    }
}
