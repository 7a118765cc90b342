/*
 * Checks that LicenseService.ValidateLicense reports demo mode, with a message naming the file,
 * when license.lic is missing, and refuses a file whose payload and signature do not verify.
 */
using PriveVia.Services;

namespace PriveVia.Tests;

public class LicenseTests
{
    [Fact]
    public void ValidateLicense_WithoutLicenceFile_IsDemo()
    {
        using var files = new TestFiles();

        LicenseState state = LicenseService.ValidateLicense(Path.Combine(files.Folder, "license.lic"));

        Assert.True(state.IsDemo);
        Assert.Equal("File license.lic non trovato.", state.Message);
    }

    [Fact]
    public void ValidateLicense_FileThatIsNotASignedLicence_IsRefused()
    {
        using var files = new TestFiles();
        // The JSON has both expected fields, but the signature is not valid for the payload.
        string path = files.Write("license.lic", "{\"PayloadB64\":\"e30=\",\"SigB64\":\"AAAA\"}");

        LicenseState state = LicenseService.ValidateLicense(path);

        Assert.False(state.IsValid);
        Assert.True(state.IsDemo);
        Assert.Null(state.DaysRemaining);
    }
}
