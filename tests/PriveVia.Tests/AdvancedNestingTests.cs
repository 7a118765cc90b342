using System.Reflection;
using PriveVia.Core;
using PriveVia.Models;
using PriveVia.Services;
using PriveVia.Services.PolygonNesting;

namespace PriveVia.Tests;

public class AdvancedNestingTests
{
    /// <summary>
    /// The strip is 400 by 100 mm. The five rectangles cover 11000 of its 40000 mm².
    /// </summary>
    private const double StripHeight = 100, StripLength = 400, Gap = 2;

    [Fact]
    public void Nest_PlacesEveryPieceInsideTheStrip_NoTwoCloserThanTheGap() =>
        WindowsBaseContext.Run<AdvancedNestingTests>(nameof(NestFiveRectangles));

    // Without the Fast V3 pilot (as when the normal search time is up before it), the compaction of a
    // complete candidate still runs: its summary reads no pilot.
    [Fact]
    public void Nest_WithoutTheFastPilot_StillPlacesEveryPiece() =>
        WindowsBaseContext.Run<AdvancedNestingTests>(nameof(NestFiveRectanglesWithoutTheFastPilot));

    private static void NestFiveRectangles() => NestFiveRectanglesInTheStrip(fastV3Pilot: true);

    private static void NestFiveRectanglesWithoutTheFastPilot() => NestFiveRectanglesInTheStrip(fastV3Pilot: false);

    // As RunExperimentalNestPatch508AsyncExperimental's options, with the DeepNest routes off; the validator
    // and the bounds provider (MainWindow's need the window) are the strip and the gap on the pieces' boxes.
    private static void NestFiveRectanglesInTheStrip(bool fastV3Pilot)
    {
        using var files = new TestFiles();
        var sizes = new[] { (60, 40), (50, 50), (80, 30), (40, 70), (30, 30) };
        // Each N block lists a rectangle's corners from (0,0) back to (0,0), so N1 is 60 by 40
        // with its corner at its local origin.
        IsoDocument doc = new MelteLorParser().LoadIso(files.Write("five.iso", string.Concat(sizes.Select((s, i) =>
            $"N{i + 1}*M15*X0Y0*M14*X{s.Item1}Y0*X{s.Item1}Y{s.Item2}*X0Y{s.Item2}*X0Y0*M15*"))));
        doc.PlacementArea.WidthMm = StripLength;
        doc.PlacementArea.HeightMm = StripHeight;
        var settings = new AppSettings();
        // Any candidate that leaves the strip or comes within the gap is rejected as ExactOverlap.
        var options = new ExperimentalNestingOptions
        {
            MarginMm = Gap,
            MinimumRealDistanceMm = Gap,
            MaxSeconds = 3,
            ExpandableAreaWidthMm = StripLength,
            RotationModeDegrees = settings.NestingRotationModeDegrees,
            MaximumAppliedPieces = settings.NfpMaximumAppliedPieces,
            LargeLayoutPieceThreshold = settings.NfpLargeLayoutPieceThreshold,
            CoreV2ControlledPlacementPieceLimit = settings.NfpMaximumAppliedPieces,
            AllowCompletionOvertime = false,
            KernelCandidateValidator = (candidate, placed) => Fits(candidate, placed) ? ExperimentalKernelValidationResult.Valid() : ExperimentalKernelValidationResult.ExactOverlap,
            DeepNestExternalImportEnabled = false,
            DeepNestDisableInternalWhenExternalCandidate = false,
            FastV3PilotEnabled = fastV3Pilot
        };

        // The provider returns WPF's Rect, which these tests compile without (their WindowsBase is .NET's facade).
        var provider = typeof(ExperimentalNestingOptions).GetProperty("KernelPlacementBoundsProvider")!;
        // The Rect type is read from the property's Func<,> second argument. BoundsProvider is
        // built for that type and invoked to get the delegate.
        provider.SetValue(options, typeof(AdvancedNestingTests).GetMethod(nameof(BoundsProvider), BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(provider.PropertyType.GetGenericArguments()[1]).Invoke(null, null));

        var result = new ExperimentalOpenSourceNestingEngine().Nest(doc, options);

        Assert.True(result.Success, result.Message);
        var placed = result.Placements.Select(p => new ExperimentalKernelPlacement
        { Piece = p.Key, OffsetX = p.Value.OffsetX, OffsetY = p.Value.OffsetY, RotationDeg = p.Value.RotationDeg }).ToList();
        // The sorted names are compared, so a missing or doubled placement fails the test.
        Assert.Equal(doc.Pieces.Select(p => p.Name).Order(), placed.Select(p => p.Piece.Name).Order());
        // Every final placement is checked against all the others, not only against those placed
        // before it.
        Assert.All(placed, p => Assert.True(Fits(p, placed), $"{p.Piece.Name} at {Bounds(p)}"));
    }

    // The polygon core's pair rule: shapes that share their inside overlap, even with no edge crossing and no
    // vertex strictly inside the other; two halves of a square only touch along the diagonal.
    [Fact]
    public void PairGeometry_ShapesSharingTheirInsideOverlap_ShapesSharingAnEdgeTouch() =>
        WindowsBaseContext.Run<AdvancedNestingTests>(nameof(ClassifyPairs));

    private static void ClassifyPairs()
    {
        var classify = typeof(PolygonPairGeometry).GetMethod(nameof(PolygonPairGeometry.Classify))!;
        Type point = classify.GetParameters()[0].ParameterType.GetGenericArguments()[0];
        object Loop(params (double X, double Y)[] corners)
        {
            // Classify's point type is taken from its first parameter. Loop repeats the first
            // corner to close the ring, so Box gives 5 points.
            var loop = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(point))!;
            foreach (var (x, y) in corners.Append(corners[0]))
                loop.Add(Activator.CreateInstance(point, x, y));
            return loop;
        }
        object Box(double left, double right, double height) => Loop((left, 0), (right, 0), (right, height), (left, height));
        PolygonPairRelation Classify(object a, object b) => (PolygonPairRelation)classify.Invoke(null, new[] { a, b })!;

        Assert.Equal(PolygonPairRelation.Overlapping, Classify(Box(0, 10, 10), Box(0, 10, 10)));
        // The second box spans x 6 to 9 and lies inside the first one, sharing its top and bottom
        // edges. No edge crosses and no vertex is strictly inside, yet this still counts as an
        // overlap.
        Assert.Equal(PolygonPairRelation.Overlapping, Classify(Box(0, 10, 1), Box(6, 9, 1)));
        // The two triangles share only the diagonal from (10,0) to (0,10).
        Assert.Equal(PolygonPairRelation.Touching, Classify(Loop((0, 0), (10, 0), (0, 10)), Loop((10, 0), (10, 10), (0, 10))));
    }

    private static Func<ExperimentalKernelPlacement, TRect> BoundsProvider<TRect>() => p =>
    {
        var b = Bounds(p);
        // Rect takes x, y, width and height. Bounds (10, 5, 70, 45) become a 60 by 40 rect at (10,
        // 5).
        return (TRect)Activator.CreateInstance(typeof(TRect), b.Left, b.Top, b.Right - b.Left, b.Bottom - b.Top)!;
    };

    // Inside the strip, and at least the gap away from every other placed piece.
    private static bool Fits(ExperimentalKernelPlacement candidate, IReadOnlyList<ExperimentalKernelPlacement> placed)
    {
        var a = Bounds(candidate);
        const double eps = 1e-6;
        // The 1e-6 tolerance absorbs rounding from the rotation. It is enough to be apart on one
        // axis: boxes at x 0 to 60 and 62 to 112 pass, but one starting at 61.5 fails.
        return a.Left >= -eps && a.Top >= -eps && a.Bottom <= StripHeight + eps && a.Right <= StripLength + eps
            && placed.Where(p => p.Piece != candidate.Piece).Select(Bounds).All(b =>
                a.Left >= b.Right + Gap - eps || b.Left >= a.Right + Gap - eps || a.Top >= b.Bottom + Gap - eps || b.Top >= a.Bottom + Gap - eps);
    }

    // The contour turned about its local origin, then moved by the offset (as MainWindow's provider does).
    private static (double Left, double Top, double Right, double Bottom) Bounds(ExperimentalKernelPlacement p)
    {
        // At 90° the point (60,0) goes to about (0,60). The cosine is not exactly zero, which the
        // tolerance in Fits covers.
        double r = p.RotationDeg * Math.PI / 180;
        var xs = p.Piece.Contour.Select(c => c.X * Math.Cos(r) - c.Y * Math.Sin(r) + p.OffsetX).ToList();
        var ys = p.Piece.Contour.Select(c => c.X * Math.Sin(r) + c.Y * Math.Cos(r) + p.OffsetY).ToList();
        return (xs.Min(), ys.Min(), xs.Max(), ys.Max());
    }
}
