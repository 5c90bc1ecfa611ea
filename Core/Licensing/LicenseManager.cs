using System;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;

namespace RoboCopyPlus.Core.Licensing;

/// <summary>
/// A licence key is "payload.signature" (base64url), valid only when the signature (ECDSA P-256,
/// SHA-256, over the payload's bytes) verifies against the vendor's public key. Unlicensed, the
/// program runs in trial mode with the copy speed capped.
/// </summary>
public sealed class LicenseManager
{
    // The vendor's public key is not to be had. This is a stand-in whose private half was never
    // kept anywhere: no key verifies against it, so the program stays in trial mode.
    private const string VendorPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE31oa5DWSbGGcPJyOhZRra1J0fDGCLWAVtcTAMAIyzwaFm9C2rXwrui6mueNcuaXX88KTT6Nf5VhG7MSHF+wu3g==";

    private const double TrialMegabytesPerSecond = 20;

    private static string KeyFilePath => Path.Combine(AppStorage.Folder, "license.key");

    public string? ActivatedKey { get; private set; }

    public bool IsLicensed => ActivatedKey is not null;

    /// <summary>A stored key counts only if it verifies again.</summary>
    public LicenseManager()
    {
        string? stored = File.Exists(KeyFilePath) ? File.ReadAllText(KeyFilePath).Trim() : null;
        if (stored is not null && IsValid(stored))
        {
            ActivatedKey = stored;
        }
    }

    public bool TryActivate(string key)
    {
        if (!IsValid(key))
        {
            return false;
        }

        Directory.CreateDirectory(AppStorage.Folder);
        File.WriteAllText(KeyFilePath, key);
        ActivatedKey = key;
        return true;
    }

    public void Deactivate()
    {
        File.Delete(KeyFilePath);
        ActivatedKey = null;
    }

    /// <summary>In trial mode, unlimited (0) or anything above the cap becomes the cap.</summary>
    public double ClampThrottle(double megabytesPerSecond) =>
        IsLicensed || (megabytesPerSecond > 0 && megabytesPerSecond <= TrialMegabytesPerSecond)
            ? megabytesPerSecond
            : TrialMegabytesPerSecond;

    private static bool IsValid(string key)
    {
        string[] parts = key.Split('.');
        if (parts.Length != 2)
        {
            return false;
        }

        try
        {
            using var vendor = ECDsa.Create();
            vendor.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
            return vendor.VerifyData(Base64Url.DecodeFromChars(parts[0]), Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
