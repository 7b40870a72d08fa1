/*
 * Handles user lifecycle work against the injected repository: building user sources, deactivating
 * users, answering operation-permission checks and copying display name and email from Active
 * Directory. Deactivation first saves a renamed user, then uses the user the repository returns to
 * delete that user's timelines and reset their work-time settings, in that order. Of the
 * primary-constructor dependencies, only the repository is used in this part of the class.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Configuration.Internal.FileBased.ManicTime.Users;
using Oblatix.ManicTime.Server.Database.Users;
using Oblatix.ManicTime.Server.Logging.Audit;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService(
    IUserRepository  repository,
    IAuditLogProducer auditLogProducer,
    IOptionsMonitor<UserSettings> userSettingsMonitor) : IUserService
{
    public IUserSource CreateUserSource(
        string username,
        string? displayName = null,
        string? password = null,
        string? token = null,
        string? cookieSecret = null,
        string? lockSecret = null,
        string? passwordResetSecret = null)
    {
        // Each argument is passed to the new ManicTimeUser unchanged, and nothing is checked or
        // saved here.
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    public async Task<ServerUser> DeactivateAsync(
        ServerUser serverUser,
        CancellationToken cancellationToken)
    {
        // For a username "jdoe" this gives "Inactive user (jdoe)".
        var newDisplayName = "Inactive user ("+serverUser.Username+")";
        var updatedUser = await repository.UpdateUserAsync(serverUser.Id, new ManicTimeUser(serverUser.Username, newDisplayName, sendPasswordResetMail: false), cancellationToken);
        // This runs after the rename is saved, so if cleanup fails the user is already renamed. It
        // uses the returned user's Id.
        await RemoveAllUserReferencesAsync(updatedUser, cancellationToken);
        return updatedUser;
    }

    public Task<Dictionary<int,IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        // Every user gets the empty operation set.
        return Task.FromResult(users.ToDictionary(u => u.Id, _ => 
                (IReadOnlySet<ServerUserOperation>) ServerUserOperation.NoOperations.ToFrozenSet()));
    }
    
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        var allowedOperations = await GetUsersAllowedOperationsAsync([user], currentUserId, cancellationToken);
        // This returns false when the result has no entry for the user's Id, and true only when
        // that entry contains the requested operation.
        return allowedOperations.TryGetValue(user.Id, out var operations) && operations.Contains(serverUserOperation);
    }

    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // No domain name is given, so the context binds to a domain chosen by the platform.
        using var domainContext = new PrincipalContext(ContextType.Domain, null);
        using var foundUser = UserPrincipal.FindByIdentity(domainContext, user.Username);
        // If the user is not found, or has no distinguished name, the method ends without writing
        // anything.
        if (foundUser?.DistinguishedName == null)
        {
            return;
        }

        using var directoryEntry = (DirectoryEntry)foundUser.GetUnderlyingObject();
        // If the directory has no value for an attribute, this gives null, and that null is
        // compared and stored as it is.
        var newDisplayName = (string?)directoryEntry.Properties["displayName"].Value;
        var email = (string?)directoryEntry.Properties["mail"].Value;
        // The repository is written to only when the display name or the email differs from the
        // stored values.
        if (newDisplayName == user.DisplayName && email == user.Email)
        {
            return;
        }

        var userUpdate = new ManicTimeUser(user.Username, newDisplayName, Email:email);
        await repository.UpdateUserAsync(user.Id, userUpdate, cancellationToken);
    }

    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // These two steps run one after the other, never at the same time, with timelines deleted
        // first.
        await DeleteUserTimelinesAsync(user.Id, cancellationToken);
        await DeleteCustomWorkTimeSettingsAsync(user.Id, cancellationToken);
    }
    
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        var workTimeSettings = await repository.GetWorkTimeSettingsAsync(userId, cancellationToken);
        // Each timeline's work days are replaced by their global work-day configuration, so
        // per-user overrides go back to the defaults. The settings object is not removed.
        workTimeSettings = workTimeSettings with
        {
            Timelines = workTimeSettings.Timelines.Select(t => t with { WorkDays = t.WorkDays.Select(wd => wd.GlobalWorkDay.ToWorkDayConfiguration()).ToArray() }).ToArray()
        };
        await repository.UpdateWorkTimeSettingsAsync(userId, workTimeSettings, cancellationToken);
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        await repository.DeleteUserTimelinesAsync(userId, cancellationToken);
    }
}
