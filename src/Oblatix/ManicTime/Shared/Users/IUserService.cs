namespace Oblatix.ManicTime.Shared.Users;

public interface IUserService
{
    bool CanEditUsers { get; }
    Task DeleteAsync(int userId, CancellationToken cancellationToken);
    Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken);
    Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken);
    IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null,
        string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);
    Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken);
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
    Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default);
    Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken);
    Task<bool> IsOperationAllowedAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken);
    Task<ServerUser> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken);
    Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken);
    Task RemoveCustomWorkTime(int userId, CancellationToken cancellationToken);
    Task RemoveTimelines(int userId, CancellationToken cancellationToken);
    Task Delete(int userId, CancellationToken cancellationToken);
    Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken);
    Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken);
    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);
    Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);
    Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken);
    Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken);
    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken = default);
    Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default);
    Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken = default);
    Task RenameDuplicateUsernames(CancellationToken cancellationToken);
    Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);
    Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);
    Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken);
    Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken);
    Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken);
    Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken);
}
