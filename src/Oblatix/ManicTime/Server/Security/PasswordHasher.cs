/*
 * Wraps the ASP.NET Core Identity password hasher, and creates random tokens.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public class PasswordHasher
{
    private readonly PasswordHasher<ServerUser> _hasher = new();

    /// <summary>
    /// The user argument is passed as null. Each hash uses a fresh random salt, so hashing the same
    /// password twice gives different strings.
    /// </summary>
    public string HashPassword(string password) => _hasher.HashPassword(null!, password);

    /// <summary>
    /// Both Success and SuccessRehashNeeded count as a match.
    /// </summary>
    public bool VerifyPassword(string hashedPassword, string password)
        => _hasher.VerifyHashedPassword(null!, hashedPassword, password) != PasswordVerificationResult.Failed;
}

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes, Base64 URL-safe.
    /// </summary>
    public string Generate() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
}
