using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, int[] userIds);

    /// <summary>
    /// A user with UserId 0 is added under a new id.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);
    Task UpdateUserDetailsFromActiveDirectoryAsync(int userId, string? displayName, string? email, string? primaryTeam, string userKey, CancellationToken cancellationToken);
    Task<WindowsUserNameDisplayName[]> GetAllWindowsUserNamesDisplayNamesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Sets the display name unless a previous one is given and the stored one differs from it.
    /// </summary>
    Task TryUpdatingDisplayName(string displayName, string? previousDisplayName, int userId, CancellationToken cancellationToken);
}

public record WindowsUserNameDisplayName(int Id, string Username, string? DisplayName);

/// <summary>
/// All users but the ones marked as deleted, narrowed by ids or by type and key (the key
/// matched ignoring case).
/// </summary>
public record UserDatabaseQuery
{
    public static UserDatabaseQuery All { get; } = new();

    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }
    public int[]? UserIds { get; init; }
    public string? UserType { get; init; }
    public string? UserKey { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    public bool Matches(ServerUser user)
        => (IncludeArchived || !user.Archived) && (IncludeMarkedAsDeleted || !user.Deleted) && (UserIds == null || UserIds.Contains(user.UserId))
           && (UserType == null || user.UserType == UserType) && (UserKey == null || string.Equals(user.UserKey, UserKey, StringComparison.OrdinalIgnoreCase));
}

public interface IWindowsUserFinder
{
    WindowsUser Find(string username);
    WindowsUser FindBySecurityId(string securityIdentifier);
    Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken);

    /// <summary>
    /// The directory user at the given LDAP url; null when there is none.
    /// </summary>
    Task<WinUser?> FindWinUserAsync(string url, CancellationToken cancellationToken);

    /// <summary>
    /// The account name without its domain, e.g. "DOMAIN\ann" gives "ann".
    /// </summary>
    string CleanUsername(string username) => username[(username.LastIndexOf('\\') + 1)..].Trim();
}

/// <summary>
/// The fields of a directory user that the server copies; disposing releases the directory entry.
/// </summary>
public sealed class WinUser(string? fullName, string? email, string? department, string userSourceSecurityIdentifier, IDisposable entry) : IDisposable
{
    public string? FullName { get; } = fullName;
    public string? Email { get; } = email;
    public string? Department { get; } = department;
    public string UserSourceSecurityIdentifier { get; } = userSourceSecurityIdentifier;

    public void Dispose() => entry.Dispose();
}
