using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user as stored by the server. Immutable: every change returns a changed copy. Id and Name
/// are other names of UserId and DisplayName.
/// </summary>
public sealed record ServerUser
{
    public const int MaxEmailLength = 254;

    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string Username { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? Email { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? MailError { get; init; }
    public int? PrimaryTeamId { get; init; }
    public int Version { get; init; }
    public bool Archived { get; init; }
    public bool Deactivated { get; init; }
    public bool Deleted { get; init; }
    public bool IsMerged { get; init; }

    /// <summary>
    /// Fields ("Name", "PrimaryTeam") that directory updates leave as they are.
    /// </summary>
    public string[] IgnoreProperties { get; init; } = [];

    [JsonIgnore] public int Id => UserId;
    [JsonIgnore] public string Name => DisplayName;

    /// <summary>
    /// The directory entry of a Windows user, bound by its security id.
    /// </summary>
    [JsonIgnore] public string Url => $"LDAP://<SID={UserKey}>";

    public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string? email,
        string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, int version = 1,
        string? passwordResetSecret = null)
        => new()
        {
            UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName, Email = email, Password = password,
            Token = token, CookieSecret = cookieSecret, LockSecret = lockSecret, Version = version, PasswordResetSecret = passwordResetSecret
        };

    /// <summary>
    /// A null e-mail keeps the stored one.
    /// </summary>
    public ServerUser Update(string username, string displayName, string userKey, string? email = null)
        => this with { Username = username, DisplayName = displayName, UserKey = userKey, Email = email ?? Email };

    public ServerUser Archive() => this with { Archived = true };

    public ServerUser Deactivate() => this with { Deactivated = true };

    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    public ServerUser Unlock(string password, string token, string cookieSecret)
        => this with { LockSecret = null, Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate)
        => this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser ResetPassword(string password, string token, string cookieSecret)
        => ResetPasswordHard(password, token, cookieSecret);

    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret)
        => RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };
}
