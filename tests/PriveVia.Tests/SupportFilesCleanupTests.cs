/*
 * Runs SupportFilesCleanup834.TryRun on report files written into the real support folder with
 * backdated write times, then checks which files survive and what the status string reports. Each
 * test deletes its own files in finally, whether or not TryRun removed them.
 */
using PriveVia.Services;

namespace PriveVia.Tests;

// Both write in the machine-wide settings folder (Support is inside it): never at the same time.
[Collection("Settings folder")]
public class SupportFilesCleanupTests
{
    // The reports live in the machine-wide support folder: each test writes its own uniquely named ones.
    private static List<string> WriteReports(string tag, params int[] ageDays)
    {
        string root = SupportFilesCleanup834.GetSupportRootDirectory();
        var paths = new List<string>();
        for (int i = 0; i < ageDays.Length; i++)
        {
            string path = Path.Combine(root, $"support_{tag}_{Guid.NewGuid():N}_{i}.txt");
            File.WriteAllText(path, "report");
            // Each file is also moved back i minutes, so files of the same day age still have
            // distinct, ordered times.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-ageDays[i]).AddMinutes(-i));
            paths.Add(path);
        }
        return paths;
    }

    [Fact]
    public void TryRun_DeletesReportsPastTheKeepDaysOnlyBeyondTheMostRecentOnes()
    {
        var settings = new AppSettings { SupportCleanupKeepDays = 30, SupportCleanupKeepRecentReports = 5 };
        // This writes one report a day old and six that are 40 days old. With KeepDays 30 and
        // KeepRecentReports 5, the five newest are index 0 to 4, so only index 5 and 6 are both
        // past 30 days and outside the five newest.
        List<string> reports = WriteReports("rule", 1, 40, 40, 40, 40, 40, 40);
        try
        {
            string status = SupportFilesCleanup834.TryRun(settings);

            Assert.StartsWith("PATCH 834 SUPPORT AUTOCLEAN: enabled=si", status);
            Assert.True(File.Exists(reports[0]));
            Assert.False(File.Exists(reports[5]));
            Assert.False(File.Exists(reports[6]));
        }
        finally
        {
            reports.ForEach(File.Delete);
        }
    }

    [Fact]
    public void TryRun_DisabledInTheOptions_DeletesNothing()
    {
        // These keep rules would delete two of the seven 400-day-old files, so any missing file
        // shows the disabled flag was not honoured.
        var settings = new AppSettings { SupportAutoCleanupEnabled = false, SupportCleanupKeepDays = 1, SupportCleanupKeepRecentReports = 5 };
        List<string> reports = WriteReports("off", 400, 400, 400, 400, 400, 400, 400);
        try
        {
            string status = SupportFilesCleanup834.TryRun(settings);

            Assert.Contains("skipped=si", status);
            Assert.All(reports, path => Assert.True(File.Exists(path)));
        }
        finally
        {
            reports.ForEach(File.Delete);
        }
    }
}
