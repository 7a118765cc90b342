using System.Globalization;
using System.Text.RegularExpressions;
using PriveVia.Core;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia.Tests;

// The export jobs take the open document (in mm, at zero origin) as ExportIso_Click and ExportPlt_Click do.
public class ExportTests
{
    // Two pieces in mm: the first with a round hole at (50,25) and a slit notch (0,10)-(5,10).
    private const string TwoPieces =
        "N1*M15*X0Y0*M14*X100Y0*X100Y50*X0Y50*X0Y0*M15*X50Y25M43*X0Y10*M19*X5Y10*" +
        "N2*M15*X200Y0*M14*X260Y0*X260Y40*X200Y40*X200Y0*M15*";

    /// <summary>
    /// The body runs through WindowsBaseContext, where WPF's Point and Rect exist.
    /// </summary>
    [Fact]
    public void ExportIso_WritesContourHoleAndNotchInTheExportUnit_AndReopensInMm() =>
        WindowsBaseContext.Run<ExportTests>(nameof(ExportIsoAndReadItBack));

    [Fact]
    public void ExportPlt_DrawsContourNotchHoleCrossAndEnabledInternalLinesAtTheUnitsPerMm() =>
        WindowsBaseContext.Run<ExportTests>(nameof(ExportPltAndReadTheStrokes));

    private static void ExportIsoAndReadItBack()
    {
        using var files = new TestFiles();
        IsoDocument doc = new MelteLorParser().LoadIso(files.Write("two.iso", TwoPieces));
        var settings = new AppSettings();
        var exporter = new MelteLorExporter
        {
            ExportPenD1D2 = settings.ExportPenD1D2, ExportLabelsM31 = settings.ExportLabelsM31,
            M31ExportFormat = settings.M31ExportFormat, ExportSlitNotchesM19 = settings.ExportSlitNotchesM19,
            ExportHolesMode = settings.ExportHolesMode, CutOrderStartCorner = settings.CutOrderStartCorner
        };
        string iso = Path.Combine(files.Folder, "out.gbr");

        // 0.05 is the export unit in mm per file unit. The file is read back raw, so its
        // coordinates are multiplied by the detected scale below.
        exporter.Save(doc, iso, 0.05);

        // The scale comes from the written file itself, so this checks the scale token the export
        // puts there.
        double unit = ImportScaleDetector.DetectFile(iso).Scale;
        IsoDocument back = new MelteLorParser().LoadIso(iso);
        (double, double) Mm(IsoPoint p) => (p.X * unit, p.Y * unit);
        Assert.Equal(0.05, unit);
        Assert.Equal(new[] { "N1", "N2" }, back.Pieces.Select(p => p.Name));
        var first = back.Pieces[0];
        // The contour cuts the notch where it meets it; the M14 after the hole starts a one-point path there.
        Assert.Equal(new[] { (0d, 0d), (100d, 0d), (100d, 50d), (0d, 50d), (0d, 10d), (0d, 10d), (0d, 0d), (50d, 25d) },
            first.Contour.Where(p => !double.IsNaN(p.X)).Select(Mm));
        Assert.Equal((50d, 25d), Mm(Assert.Single(first.Holes).Center));
        var notch = Assert.Single(first.Notches);
        Assert.Equal(((0d, 10d), (5d, 10d)), (Mm(notch.Position), Mm(notch.EndPosition)));
        // The second piece has no hole or notch and comes back point for point in mm.
        Assert.Equal(doc.Pieces[1].Contour.Select(p => (p.X, p.Y)), back.Pieces[1].Contour.Select(Mm));
    }

    private static void ExportPltAndReadTheStrokes()
    {
        using var files = new TestFiles();
        IsoDocument doc = new MelteLorParser().LoadIso(files.Write("two.iso", TwoPieces));
        // 10 units per mm, so every PLT coordinate is divided by 10 below.
        var settings = new AppSettings { PltUnitsPerMm = 10 };
        string plt = Path.Combine(files.Folder, "out.plt");
        // Two HPGL internal lines on the second piece: the one the user disabled is not plotted.
        foreach (var (y, line) in new[] { (20d, "HPGL SP2"), (30d, "HPGL SP2 HPGL_INTERNAL_DISABLED_1016D") })
            doc.Pieces[1].Segments.Add(new IsoSegment { A = new IsoPoint(210, y), B = new IsoPoint(250, y), Type = IsoEntityType.InternalMark, OriginalLine = line });

        new PltExporter(settings).Save(doc, plt);

        // Each PU x,y starts a stroke that the PD x,y after it draw on.
        var strokes = new List<List<(double, double)>>();
        // Coordinates are signed integers in plotter units.
        foreach (Match m in Regex.Matches(File.ReadAllText(plt), @"P([UD])(-?\d+),(-?\d+)"))
        {
            // A PU opens a new stroke. A PD before any PU would make strokes[^1] throw on the
            // empty list.
            if (m.Groups[1].Value == "U") strokes.Add(new());
            strokes[^1].Add((Parse(m.Groups[2].Value) / 10, Parse(m.Groups[3].Value) / 10));
        }
        Assert.Equal(
            new[]
            {
                new[] { (0d, 0d), (100d, 0d), (100d, 50d), (0d, 50d), (0d, 10d), (3d, 10d), (0d, 10d), (0d, 0d) },
                new[] { (47.5, 25d), (52.5, 25d) }, new[] { (50d, 22.5), (50d, 27.5) },
                new[] { (200d, 0d), (260d, 0d), (260d, 40d), (200d, 40d), (200d, 0d) }, new[] { (210d, 20d), (250d, 20d) }
            },
            strokes.Where(s => s.Count > 1).Select(s => s.ToArray()));
    }

    /// <summary>
    /// Invariant culture makes the parse independent of the machine's locale.
    /// </summary>
    private static double Parse(string number) => double.Parse(number, CultureInfo.InvariantCulture);
}
