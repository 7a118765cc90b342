/*
 * Locates the support and crash-log folders under the host support directory and lists the newest
 * crash logs. TryRun reads the cleanup options and clamps them. It then runs the same
 * age-and-count pruning on both folders, sharing the deletion and error counters. It reports the
 * outcome as a single status line prefixed by the marker. Any exception inside TryRun, including a
 * null settings object, becomes a failure status instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PriveVia.Services;

/// <summary>
/// PATCH 834: cartelle del report di supporto e pulizia conservativa dei file che vi si accumulano.
/// I report (support_*.txt) stanno nella cartella di supporto del programma, i crash log (*.log)
/// nella sua sottocartella Logs. Gli ultimi report restano sempre; dei piu' vecchi si cancellano
/// solo quelli oltre i giorni di conservazione impostati nelle Opzioni.
/// </summary>
public static class SupportFilesCleanup834
{
    /// <summary>
    /// Prefix of every status line returned by TryRun.
    /// </summary>
    private const string Marker = "PATCH 834 SUPPORT AUTOCLEAN";

    public static string GetSupportRootDirectory()
    {
        // The host call creates the support folder if missing; the Logs subfolder is not created
        // here.
        return NativeHostService.GetSupportDirectory();
    }

    public static string GetLogsDirectory()
    {
        return Path.Combine(GetSupportRootDirectory(), "Logs");
    }

    public static List<FileInfo> GetRecentCrashLogs(int maxCount)
    {
        string logs = GetLogsDirectory();
        if (!Directory.Exists(logs))
            return new List<FileInfo>();

        // Newest first by last write time; a negative maxCount yields an empty list.
        return new DirectoryInfo(logs).GetFiles("*.log")
            .OrderByDescending(f => f.LastWriteTime)
            .Take(Math.Max(0, maxCount))
            .ToList();
    }

    public static string TryRun(AppSettings settings)
    {
        try
        {
            if (!settings.SupportAutoCleanupEnabled)
                return Marker + ": skipped=si, reason=disabled-by-options.";

            // Out-of-range options are pulled into range, e.g. keep-days 0 becomes 1 and
            // keep-recent 2 becomes 5.
            int keepDays = Math.Clamp(settings.SupportCleanupKeepDays, 1, 3650);
            int keepRecent = Math.Clamp(settings.SupportCleanupKeepRecentReports, 5, 1000);
            // The cutoff uses local time, matching LastWriteTime.
            DateTime cutoff = DateTime.Now.AddDays(-keepDays);
            int deleted = 0;
            int errors = 0;

            // keepRecent applies to each folder separately, so up to that many reports and that
            // many logs survive regardless of age.
            Cleanup(GetSupportRootDirectory(), "support_*.txt", cutoff, keepRecent, ref deleted, ref errors);
            Cleanup(GetLogsDirectory(), "*.log", cutoff, keepRecent, ref deleted, ref errors);

            return Marker + ": enabled=si, deleted=" + deleted.ToString(CultureInfo.InvariantCulture) +
                   ", keep-days=" + keepDays.ToString(CultureInfo.InvariantCulture) +
                   ", keep-recent-reports=" + keepRecent.ToString(CultureInfo.InvariantCulture) +
                   ", errors=" + errors.ToString(CultureInfo.InvariantCulture) + ".";
        }
        catch (Exception ex)
        {
            return Marker + ": failed=si, reason=" + ex.GetType().Name + ": " + ex.Message + ".";
        }
    }

    private static void Cleanup(string folder, string pattern, DateTime cutoff, int keepRecent, ref int deleted, ref int errors)
    {
        if (!Directory.Exists(folder))
            return;

        // With 12 files and keepRecent 5, the 7 oldest are candidates, and only those written
        // before the cutoff are deleted.
        var older = new DirectoryInfo(folder).GetFiles(pattern)
            .OrderByDescending(f => f.LastWriteTime)
            .Skip(keepRecent);

        foreach (FileInfo file in older)
        {
            if (file.LastWriteTime >= cutoff)
                continue;

            try
            {
                file.Delete();
                deleted++;
            }
            catch
            {
                // A file that cannot be deleted is counted and the loop continues.
                errors++;
            }
        }
    }
}
