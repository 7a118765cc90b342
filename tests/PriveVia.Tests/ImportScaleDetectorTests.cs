using PriveVia.Services;

namespace PriveVia.Tests;

// Opening an ISO file: the preview takes the import scale (mm per file unit) from the text;
// the ISO export writes SCALE=... before the legacy unit token so that the file reopens at its own scale.
public class ImportScaleDetectorTests
{
    /// <summary>
    /// An explicit SCALE (or SCALA with a decimal comma) wins. G71 (here with M70) gives 0.1 and
    /// G70 gives 25.4. With no unit token the scale is 1 and Found is false.
    /// </summary>
    [Theory]
    [InlineData("H1*SCALE=0.025*G71*M70*N1*X0Y0*", 0.025, true)]
    [InlineData("H1*SCALA = 0,5*N1*X0Y0*", 0.5, true)]
    [InlineData("H1*G71*M70*N1*X0Y0*", 0.1, true)]
    [InlineData("H1*G70*N1*X0Y0*", 25.4, true)]
    [InlineData("H1*M70*N1*X0Y0*", 1.0, false)]
    [InlineData("H1*M31X0Y0*GOMMA*N1*X0Y0*", 1.0, false)]
    public void DetectText_ExplicitScaleFirst_ThenUnitToken_ElseUndeclaredOne(string text, double scale, bool declared)
    {
        var detected = ImportScaleDetector.DetectText(text);

        Assert.Equal((scale, declared), (detected.Scale, detected.Found));
    }
}
