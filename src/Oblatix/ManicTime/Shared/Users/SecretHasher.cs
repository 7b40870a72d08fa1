using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Users;

public static class SecretHasher
{
    /// <summary>
    /// SHA-256 of the UTF-8 text, as Base64.
    /// </summary>
    public static string Hash(string value) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public static string CalculateSecretHash(string value) => Hash(value);

    public static string Codify(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
}
