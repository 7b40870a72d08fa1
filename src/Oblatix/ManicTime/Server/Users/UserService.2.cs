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
using Oblatix.ManicTime.Server.Users.Authentication.External;
using Oblatix.ManicTime.Server.Users.Authentication.External.AzureAD;
using Oblatix.ManicTime.Server.Users.Authentication.External.AzureAdB2C;
using Oblatix.ManicTime.Server.Users.Authentication.External.OAuth20;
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
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    public async Task<ServerUser> DeactivateAsync(
        ServerUser serverUser,
        CancellationToken cancellationToken)
    {
        var newDisplayName = "Inactive user ("+serverUser.Username+")";
        // The update carries only the username and the new display name, and sendPasswordResetMail
        // is false so no reset mail goes out for a deactivation.
        var updatedUser = await repository.UpdateUserAsync(serverUser.Id, new ManicTimeUser(serverUser.Username, newDisplayName, sendPasswordResetMail: false), cancellationToken);
        // References are removed with the Id from the updated record, after the rename has been
        // stored.
        await RemoveAllUserReferencesAsync(updatedUser, cancellationToken);
        return updatedUser;
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(
        CancellationToken cancellationToken = default)
    {
        var maxUserCount = userSettingsMonitor.CurrentValue.MaxUserCount;
        // When no maximum is configured, the repository is never read and every caller is allowed.
        var hasUnlimitedUserCount = maxUserCount == MaxUserCountSetting.NoMaximumUserCount;
        if (hasUnlimitedUserCount)
        {
            return true;
        }

        var users = await repository.GetAllUsersAsync(cancellationToken);
        var activeUsers = users.Where(static u => !u.Deleted);
        var hasWindowsUsers = userSettingsMonitor.CurrentValue.Windows.Enabled;
        // With Windows sign-in disabled, Windows records do not take seats, so turning it off
        // frees those licences.
        if (!hasWindowsUsers)
        {
            activeUsers = activeUsers.Where(static u => u.UserType != ServerUserTypes.Windows);
        }

        // Windows users are counted once per username, so several Windows records sharing one
        // username use one licence seat. All other users count once per Id. With records Windows
        // "ann" twice and two local users, three seats are used.
        var distinctUsers = activeUsers.GroupBy(static u => u.UserType == ServerUserTypes.Windows ? u.Username : u.Id.ToString()).Select(static u => u.Key);

        // The limit is inclusive: with MaxUserCount 10 and 10 distinct users this still returns
        // true.
        return maxUserCount >= (MaxUserCountSetting) distinctUsers.Count();
    }

    public Task<Dictionary<int,IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
    {
        // Every user gets the empty operation set, so CheckAllowedOperationsAsync returns false
        // for any operation.
        return Task.FromResult(users.ToDictionary(u => u.Id, _ => 
                (IReadOnlySet<ServerUserOperation>) ServerUserOperation.NoOperations.ToFrozenSet()));
    }
    
    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default)
    {
        var allowedOperations = await GetAllowedOperationsAsync([user], currentUserId, cancellationToken);
        // A user missing from the map counts as not allowed.
        return allowedOperations.TryGetValue(user.Id, out var operations) && operations.Contains(serverUserOperation);
    }

    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        var userSettings = userSettingsMonitor.CurrentValue;
        var updatedUser = await ChangeUserAsync(manicTimeUser, cancellationToken);

        // A null SendPasswordResetMail counts as true, so the mail is skipped only on an explicit
        // false.
        if (!(manicTimeUser.SendPasswordResetMail ?? true))
        {
            return (ServerUser)updatedUser;
        }
        
        var emailSendResult = await SendMailAsync(
            updatedUser.Email, 
            "ManicTime Password Reset", 
            EmailTemplateFile.PasswordResetTemplateFile,
            new
            {
                username = updatedUser.Username, 
                password = ((ManicTimeUser)manicTimeUser).Password,
                serverUrl = userSettings.UsersCanChangePasswordsInManicTime
                    ? null
                    : userSettings.ChangePasswordUrl,
            },
            cancellationToken);
        // A successful send passes null, which clears any mail error recorded earlier for this
        // user.
        await SetMailErrorAsync(updatedUser.Id, emailSendResult.IsError ? emailSendResult.ErrorMessage : null, cancellationToken);
        return updatedUser;
    }

    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        var newPassword = ((ManicTimeUser)manicTimeUser).Password;
        // The password is taken out of the update, so this change stores no password. The new
        // password only goes into the mail, together with the reset secret returned by the update.
        var updatedUser = await ChangeUserAsync(manicTimeUser with {Password = null}, cancellationToken);
        var emailSendResult = await SendMailAsync(
            updatedUser.Email, 
            "ManicTime Password Reset",
            EmailTemplateFile.AdminResetTemplateFile,
            new
            {
                username = updatedUser.Username, 
                serverUrl = userSettingsMonitor.CurrentValue.ChangePasswordUrl,
                secret = updatedUser.PasswordResetSecret,
                password = newPassword,
            },
            cancellationToken);
        await SetMailErrorAsync(updatedUser.Id, emailSendResult.IsError ? emailSendResult.ErrorMessage : null, cancellationToken);
        return updatedUser;
    }

    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        var updatedUser = await ChangeUserAsync(manicTimeUser with { Password = null }, cancellationToken);
        return updatedUser;
    }

    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        var allUsers = await repository.GetAllUsersAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;
        var halfAnHourLater = now.AddMinutes(30);
        // We add half an hour, to compoensate for any timezone setting errors
        var usersWithPasswordResets = allUsers.Where(u => u.PasswordResetSecretExpireTime < halfAnHourLater);
        foreach (var user in usersWithPasswordResets)
        {
            // Each update sets the secret to an empty string, which is what clears the reset for
            // that user.
            var userUpdate = new ManicTimeUser(user.Username)
            {
                PasswordResetSecret = ""
            };
            await repository.UpdateUserAsync(user.Id, userUpdate, cancellationToken);
        }
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        // A null username with only Email and EmailVerification set limits the update to the
        // address and clears its verification state.
        var userToUpdate = new ManicTimeUser(null)
        {
            Email = email,
            EmailVerification = null
        };
        await repository.UpdateUserAsync(userId, userToUpdate, cancellationToken);
    }

    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        var userToUpdate = new ManicTimeUser(null)
        {
            MailError = mailError
        };
        await repository.UpdateUserAsync(userId, userToUpdate, cancellationToken);
    }
    
    [SupportedOSPlatform("windows")]
    private async Task UpdateUserDetailsFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // A null name binds to the domain of the current machine or process.
        using var domainContext = new PrincipalContext(ContextType.Domain, null);
        var foundUser = UserPrincipal.FindByIdentity(domainContext, user.Username);
        // A user who is not found, or has no distinguished name, is left unchanged.
        if (foundUser?.DistinguishedName == null)
        {
            return;
        }

        var directoryEntry = (DirectoryEntry)foundUser.GetUnderlyingObject();
        var newDisplayName = (string?)directoryEntry.Properties["displayName"].Value;
        var email = (string?)directoryEntry.Properties["mail"].Value;
        // Nothing is written when both the display name and the e-mail already match.
        if (newDisplayName == user.DisplayName && email == user.Email)
        {
            return;
        }

        var userUpdate = new ManicTimeUser(user.Username, newDisplayName, Email:email);
        await repository.UpdateUserAsync(user.Id, userUpdate, cancellationToken);
    }

    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await DeleteUserTimelinesAsync(user.Id, cancellationToken);
        await DeleteCustomWorkTimeSettingsAsync(user.Id, cancellationToken);
    }
    
    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        var workTimeSettings = await repository.GetWorkTimeSettingsAsync(userId, cancellationToken);
        // Each work day is replaced by its global default, which drops the user's custom work-time
        // values while keeping the timelines.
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
