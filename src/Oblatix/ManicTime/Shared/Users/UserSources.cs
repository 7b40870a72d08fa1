using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: its type ("ManicTime", "Windows") and its key within that type.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }

    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string Name, string Email);

/// <summary>
/// A user that signs in with a user name (an e-mail address) and password stored on the server.
/// </summary>
public record ManicTimeUser(
    string Username,
    string? DisplayName = null,
    string? Password = null,
    string? Token = null,
    string? CookieSecret = null,
    string? LockSecret = null,
    string? PasswordResetSecret = null,
    string? Email = null) : IUserSource
{
    public ManicTimeUser(string username, string? displayName, bool sendPasswordResetMail)
        : this(username, displayName)
    {
    }

    public DateTime? PasswordResetDate { get; init; }

    public string UserType => "ManicTime";

    public string UserKey => Username?.ToLowerInvariant()!;

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        => Task.FromResult(new UserDetails(DisplayName ?? Username, Email!));
}

public class UserNotFoundException : Exception;

public record GetOrCreateUserResult(ServerUser ServerUser, bool Existing);
