/*
 * Checks that loading settings parses a comma decimal under Italian culture, restoring the culture
 * and the original settings file afterwards.
 */
using System.Globalization;
using PriveVia.Services;

namespace PriveVia.Tests;

/// <summary>
/// xUnit never runs tests of one collection in parallel, so other tests sharing this settings file
/// can't interfere.
/// </summary>
[Collection("Settings folder")]
public class AppSettingsTests
{
    [Fact]
    public void Load_ADecimalWrittenWithAComma_IsReadInTheLocalCulture()
    {
        AppSettings.Load();
        byte[] saved = File.ReadAllBytes(AppSettings.SettingsPath);
        CultureInfo culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("it-IT");
            // In it-IT the comma is the decimal separator, so "1,5" should read as 1.5.
            File.WriteAllText(AppSettings.SettingsPath, "NestingBufferMm=1,5");

            Assert.Equal(1.5, AppSettings.Load().NestingBufferMm);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            File.WriteAllBytes(AppSettings.SettingsPath, saved);
        }
    }
}
