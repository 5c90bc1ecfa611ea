/*
 * Checks that LicenseManager stays unlicensed whenever a key fails signature verification, whether
 * the key is passed to TryActivate or left in the storage folder's license.key, and that the
 * unlicensed state caps the copy throttle.
 */
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RoboCopyPlus.Core.Licensing;
using Xunit;

namespace RoboCopyPlus.Core.Tests;

/// <summary>
/// Tests in the AppStorage collection run one at a time, so this class does not race others in it
/// over the storage folder it writes license.key to.
/// </summary>
[Collection("AppStorage")]
public class LicenseTests
{
    /// <summary>Well formed, but signed by a key that is not the vendor's.</summary>
    private static string ForeignKey()
    {
        // A fresh P-256 key gives a key in the expected shape (base64url payload, a dot, base64url
        // signature) but signed by a key other than the vendor's.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        byte[] payload = Encoding.UTF8.GetBytes("{\"licensee\":\"test\"}");
        return Base64Url.EncodeToString(payload) + "." +
               Base64Url.EncodeToString(other.SignData(payload, HashAlgorithmName.SHA256));
    }

    [Fact]
    public void KeysThatDoNotVerifyAreRefused()
    {
        var license = new LicenseManager();

        Assert.False(license.TryActivate("not a key"));
        Assert.False(license.TryActivate("abc.!!!"));
        Assert.False(license.TryActivate(ForeignKey()));
        Assert.False(license.IsLicensed);
        Assert.Null(license.ActivatedKey);
    }

    [Fact]
    public void AKeyFileWrittenByHandIsNotHonoured()
    {
        Directory.CreateDirectory(AppStorage.Folder);
        File.WriteAllText(Path.Combine(AppStorage.Folder, "license.key"), ForeignKey());

        var license = new LicenseManager();

        Assert.False(license.IsLicensed);
        Assert.Null(license.ActivatedKey);
    }

    [Fact]
    public void TrialCapsTheThrottle()
    {
        var license = new LicenseManager();

        // Unlicensed, 0 and 500 both come back as 20 while 10 is kept, so 20 is the ceiling and 0
        // is not passed through.
        Assert.Equal((20.0, 20.0, 10.0), (license.ClampThrottle(0), license.ClampThrottle(500), license.ClampThrottle(10)));
    }
}
