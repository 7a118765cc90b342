/*
 * Checks the DXF importer on hand-written ASCII files. A closed polyline with a circle becomes one
 * millimetre piece with one hole, while binary DXF files and files without an ENTITIES section are
 * refused with their messages.
 */
using PriveVia.Services;

namespace PriveVia.Tests;

public class DxfImportTests
{
    /// <summary>
    /// Group codes and values alternate, one per line, as ASCII DXF requires.
    /// </summary>
    private static string Dxf(params string[] pairs) => string.Join("\n", pairs) + "\n";

    [Fact]
    public void Load_ClosedPolylineWithCircle_GivesOnePieceWithOneHoleInMillimetres()
    {
        using var files = new TestFiles();
        // $INSUNITS 4 declares millimetres, hence one millimetre per unit. The LWPOLYLINE has 4
        // vertices and flag 70=1 marks it closed. The circle of radius 5 at (50,40) becomes a hole
        // of diameter 10.
        string path = files.Write("square.dxf", Dxf(
            "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "4", "0", "ENDSEC",
            "0", "SECTION", "2", "ENTITIES",
            "0", "LWPOLYLINE", "8", "0", "90", "4", "70", "1",
            "10", "0", "20", "0", "10", "100", "20", "0", "10", "100", "20", "80", "10", "0", "20", "80",
            "0", "CIRCLE", "8", "0", "10", "50", "20", "40", "40", "5",
            "0", "ENDSEC", "0", "EOF"));

        DxfImportResult result = new DxfImportService().Load(path);

        Assert.True(result.UnitsDeclared);
        Assert.Equal(1.0, result.MillimetersPerUnit);
        var piece = Assert.Single(result.Document.Pieces);
        Assert.Equal(100, piece.Contour.Max(p => p.X), 6);
        Assert.Equal(80, piece.Contour.Max(p => p.Y), 6);
        var hole = Assert.Single(piece.Holes);
        Assert.Equal((50d, 40d, 10d), (hole.Center.X, hole.Center.Y, hole.Diameter));
        Assert.Equal(1, result.HoleCount);
    }

    [Fact]
    public void Load_BinaryDxf_IsRefusedWithItsMessage()
    {
        using var files = new TestFiles();
        // Only the binary sentinel line is written, so the refusal must come from that line.
        string path = files.Write("binary.dxf", "AutoCAD Binary DXF\r\n\u001a\0");

        var ex = Assert.Throws<NotSupportedException>(() => new DxfImportService().Load(path));

        Assert.Contains("DXF è binario", ex.Message);
    }

    [Fact]
    public void Load_WithoutEntitiesSection_IsRefused()
    {
        using var files = new TestFiles();
        string path = files.Write("empty.dxf", Dxf("0", "SECTION", "2", "HEADER", "0", "ENDSEC", "0", "EOF"));

        var ex = Assert.Throws<InvalidDataException>(() => new DxfImportService().Load(path));

        Assert.Contains("ENTITIES", ex.Message);
    }
}
