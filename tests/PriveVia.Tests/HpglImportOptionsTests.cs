using PriveVia.Services;

namespace PriveVia.Tests;

// The HPGL import chain starts with HpglExperimentalImportOptions.FromSettings; parser and builder
// work on System.Windows.Point/Rect, so only this first link can run here.
public class HpglImportOptionsTests
{
    [Fact]
    public void FromSettings_GivesEachMappedPenItsRole_AndResolvesTheCustomScale()
    {
        var settings = new AppSettings
        {
            HpglImportUsePenMapping = true,
            HpglImportContourPen = 1,
            HpglImportInternalLinesPen = 2,
            HpglImportHolesPen = 3,
            HpglImportNotchesPen = 4,
            HpglImportLabelsPen = 5,
            HpglImportIgnorePen = 9,
            HpglImportScaleMode = "custom",
            HpglImportCustomScaleMmPerUnit = 0.02,
            HpglImportCloseToleranceMm = -1
        };

        var options = HpglExperimentalImportOptions.FromSettings(settings);

        Assert.Equal(
            new[]
            {
                HpglExperimentalPathRole.Contour, HpglExperimentalPathRole.InternalLine, HpglExperimentalPathRole.Hole,
                HpglExperimentalPathRole.Notch, HpglExperimentalPathRole.Label, HpglExperimentalPathRole.Ignore,
                HpglExperimentalPathRole.Unknown
            },
            new[] { 1, 2, 3, 4, 5, 9, 7 }.Select(options.GetRoleFromPen));
        Assert.Equal(0.02, options.ResolveScaleMmPerUnit(settings));
        Assert.Equal(0.001, options.CloseToleranceMm);

        settings.HpglImportUsePenMapping = false;
        Assert.Equal(HpglExperimentalPathRole.Unknown, HpglExperimentalImportOptions.FromSettings(settings).GetRoleFromPen(1));
    }
}
