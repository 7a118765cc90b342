/*
 * Reads src/OptionsWindow.xaml as plain XML and checks each listed combo box against its
 * normalizer. Every item value must come back unchanged, no two values may match when case is
 * ignored, and the normalizer's result for null must be among the items. The XAML is found by
 * walking up from the test output folder.
 */
using System.Xml.Linq;
using PriveVia.Services;

namespace PriveVia.Tests;

// OptionsWindow selects these lists by Tag (the notch type by Content) and saves the selected item through
// the matching AppSettings.Normalize*: an item that Normalize does not keep as it is would be saved as another value.
public class OptionsWindowListsTests
{
    private static readonly (string Box, Func<string?, string> Normalize)[] Lists =
    {
        ("InterfaceLayoutBox", AppSettings.NormalizeInterfaceLayout),
        ("IsoImportScaleModeBox", AppSettings.NormalizeIsoImportScaleMode),
        ("CutOrderStartCornerBox", AppSettings.NormalizeCutOrderStartCorner),
        ("PltDrill1SymbolBox", AppSettings.NormalizePltHoleSymbol),
        ("PltDrill2SymbolBox", AppSettings.NormalizePltHoleSymbol),
        ("PltTextModeBox", AppSettings.NormalizePltTextMode),
        ("PltDrawingOrderModeBox", AppSettings.NormalizePltDrawingOrderMode),
        ("PltNotchPlacementBox", AppSettings.NormalizePltNotchPlacement),
        ("HpglImportScaleModeBox", AppSettings.NormalizeHpglImportScaleMode),
        ("DefaultNotchTypeBox", AppSettings.NormalizeNotchType),
        ("ButterflyCutAllAxisModeBox", AppSettings.NormalizeButterflyCutAllAxisMode),
        ("DeepNestNextPlacementStrategyBox", AppSettings.NormalizeDeepNestNextPlacementStrategy),
    };

    [Fact]
    public void EachListOffersTheValuesItsNormalizeKeeps()
    {
        XDocument xaml = XDocument.Load(Path.Combine(FindRepositoryRoot(), "src", "OptionsWindow.xaml"));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        foreach (var (boxName, normalize) in Lists)
        {
            // Single throws if no element or more than one carries that name, so renaming a box in
            // the XAML fails the test.
            XElement box = xaml.Descendants().Single(e => (string?)e.Attribute(x + "Name") == boxName);
            // An item without the attribute yields null, which fails the round-trip check because
            // each normalizer returns a string.
            var values = box.Elements().Where(e => e.Name.LocalName == "ComboBoxItem")
                .Select(e => (string?)e.Attribute(boxName == "DefaultNotchTypeBox" ? "Content" : "Tag")).ToList();

            Assert.NotEmpty(values);
            // Two values that differ only in case count as a duplicate.
            Assert.Equal(values.Count, values.Distinct(StringComparer.OrdinalIgnoreCase).Count());
            Assert.All(values, value => Assert.Equal(value, normalize(value)));
            // Normalize(null) is the value an unset setting gets, so the window must offer it.
            Assert.Contains(normalize(null), values);
        }
    }

    private static string FindRepositoryRoot()
    {
        // The search goes up from the output folder to the first ancestor holding
        // src/PriveVia.csproj and throws once it passes the filesystem root.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "src", "PriveVia.csproj")))
                return dir.FullName;
        }

        throw new DirectoryNotFoundException("src/PriveVia.csproj not found above " + AppContext.BaseDirectory);
    }
}
