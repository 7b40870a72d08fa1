using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

/// <summary>
/// Generates a consistent base64 hash of a license key.
/// </summary>
public static class LicenseKeyHashGenerator
{
    /// <summary>
    /// One shared MD5 instance; the same key always yields the same base64 string.
    /// </summary>
    private static readonly HashAlgorithm HashAlgorithm = MD5.Create();

    public static string GenerateHash(string licenseKey)
    {
        // Input is hashed as UTF-8, so equal text hashes equally across platforms.
        return Convert.ToBase64String(HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));
    }
}
