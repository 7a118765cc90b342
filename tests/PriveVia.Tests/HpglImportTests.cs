/*
 * Imports small HPGL files from a temp folder through the chain the app uses: options from
 * AppSettings, then the parser, then the document builder. It checks the resulting pieces in
 * millimetres. Piece geometry is stored relative to each piece's offset, so every assertion adds
 * OffsetX/OffsetY back before comparing with file coordinates scaled at 0.05 mm per unit.
 */
using PriveVia.Services;

namespace PriveVia.Tests;

public class HpglImportTests
{
    /// <summary>
    /// The body runs through WindowsBaseContext.Run, which reloads this assembly in a context where
    /// WindowsBase comes from Mono, so the body must be a static method found by its name.
    /// </summary>
    [Fact]
    public void Import_BuildsOnePiecePerClosedShapeOfAMappedPen_WithItsCircleHoleAndNotchesPenNotch_InMmAtTheFileScale() =>
        WindowsBaseContext.Run<HpglImportTests>(nameof(ImportTwoRectanglesAHoleAndAnIgnoredOne));

    // As TryOpenHpglExperimental948: options from the settings, parser, builder.
    private static void ImportTwoRectanglesAHoleAndAnIgnoredOne()
    {
        using var files = new TestFiles();
        // Pen 1 draws two closed rectangles, pen 3 a circle of radius 30 units, pen 4 a five-point
        // vertical stroke and pen 9 a third rectangle. At 0.05 mm per unit, 2000 by 1000 units
        // become 100 by 50 mm, and the pen 9 rectangle must yield no piece.
        string path = files.Write("three.plt",
            "IN;CO\"PriveVia SCALE_MM_PER_UNIT=0.05\";SP1;PU0,0;PD2000,0,2000,1000,0,1000,0,0;SP3;PU1000,500;CI30;SP1;" +
            "PU3000,0;PD4000,0,4000,2000,3000,2000,3000,0;SP4;PU3500,0;PD3500,25,3500,50,3500,75,3500,100;SP9;PU5000,0;PD6000,0,6000,1000,5000,1000,5000,0;PU;");
        // With IgnorePen set to 9 the third rectangle is dropped, and the Auto scale mode is
        // expected to take the scale declared in the CO comment.
        var settings = new AppSettings { HpglImportScaleMode = "Auto", HpglImportUsePenMapping = true, HpglImportIgnorePen = 9 };

        var options = HpglExperimentalImportOptions.FromSettings(settings);
        var parse = new HpglExperimentalParser().ParseFile(path, options, settings);
        var document = new HpglExperimentalDocumentBuilder().Build(parse, options).Document;

        Assert.Equal((0.05, "header-meltelor"), (parse.ScaleMmPerUnit, parse.ScaleSource));
        Assert.Equal(
            new[]
            {
                new[] { (0d, 0d), (100d, 0d), (100d, 50d), (0d, 50d), (0d, 0d) },
                new[] { (150d, 0d), (200d, 0d), (200d, 100d), (150d, 100d), (150d, 0d) }
            },
            document.Pieces.Select(p => p.Contour.Select(c => (c.X + p.OffsetX, c.Y + p.OffsetY)).ToArray()));
        // The circle inside the first piece is its hole, measured from the sampled points.
        // The five-point stroke on the notches pen, from the second piece's edge inward, is its notch.
        var notch = Assert.Single(document.Pieces[1].Notches);
        // The stroke at x 3500 running from y 0 to 100 units becomes 175,0 to 175,5 mm.
        Assert.Equal(((175d, 0d), (175d, 5d)), ((notch.Position.X + document.Pieces[1].OffsetX, notch.Position.Y + document.Pieces[1].OffsetY), (notch.EndPosition!.X + document.Pieces[1].OffsetX, notch.EndPosition.Y + document.Pieces[1].OffsetY)));
        var hole = Assert.Single(document.Pieces[0].Holes);
        // The centre at 1000,500 units gives 50,25 mm, and a radius of 30 units is 1.5 mm, so the
        // diameter is 3; rounding to six decimals absorbs the error of the sampled points.
        Assert.Equal((50, 25, 3), (Math.Round(hole.Center.X + document.Pieces[0].OffsetX, 6), Math.Round(hole.Center.Y + document.Pieces[0].OffsetY, 6), Math.Round(hole.Diameter, 6)));
    }

    [Fact]
    public void Import_KeepsTheInternalLineOfARectangularPiece_AndParallelStrokesOnTheHolesPenAreNoHole() =>
        WindowsBaseContext.Run<HpglImportTests>(nameof(ImportARectangleWithAnInternalLineAndThreeParallelStrokes));

    private static void ImportARectangleWithAnInternalLineAndThreeParallelStrokes()
    {
        using var files = new TestFiles();
        // Pen 2 draws one diagonal inside the rectangle, expected as an InternalMark from 25,15 to
        // 75,35 mm. Pen 3 draws three short horizontal strokes 4 units apart, which must not be
        // read as a hole.
        string path = files.Write("marks.plt",
            "IN;CO\"PriveVia SCALE_MM_PER_UNIT=0.05\";SP1;PU0,0;PD2000,0,2000,1000,0,1000,0,0;SP2;PU500,300;PD1500,700;" +
            "SP3;PU1560,200;PD1640,200;PU1550,204;PD1650,204;PU1540,208;PD1660,208;PU;");
        var settings = new AppSettings { HpglImportScaleMode = "Auto", HpglImportUsePenMapping = true };

        var options = HpglExperimentalImportOptions.FromSettings(settings);
        var parse = new HpglExperimentalParser().ParseFile(path, options, settings);
        var piece = Assert.Single(new HpglExperimentalDocumentBuilder().Build(parse, options).Document.Pieces);

        var line = Assert.Single(piece.Segments);
        Assert.Equal((PriveVia.Models.IsoEntityType.InternalMark, 25d, 15d, 75d, 35d),
            (line.Type, Math.Round(line.A.X + piece.OffsetX, 6), Math.Round(line.A.Y + piece.OffsetY, 6),
             Math.Round(line.B.X + piece.OffsetX, 6), Math.Round(line.B.Y + piece.OffsetY, 6)));
        Assert.Empty(piece.Holes);
    }
}
