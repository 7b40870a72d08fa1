/*
 * Deletes every record tied to one user and then the user itself. It clears timelines, server
 * roles, leaves, notifications, annual leaves, team memberships, custom work time, screenshots,
 * user-scope settings and assignments, in that order, and deletes the user row last. The first
 * group of steps runs inside a user context scope built for the user. With multitenancy enabled,
 * that group also wipes all leave types, tag combination lists and assignments in one go.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System.Data;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task();

        // The context carries no authorization token and points settings at this user's scope.
        var userContext = new UserContext(
            user,
            AuthorizationToken.NotSet,
            SettingsScopes.User(user.UserId)
        );

        using (_userContextScopeFactory.Create(userContext))
        {
            // Remove activity records
            await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);

            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

            // Every annual leave is loaded and filtered in memory by user id.
            var allAnnualLeavesForUser = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(x => x.UserId == user.UserId).ToArray();
            foreach (var annualLeave in allAnnualLeavesForUser)
            {
                // Each delete gets CancellationToken.None, so cancelling does not stop this loop
                // once it starts.
                await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
            }

            // Here every leave type, tag combination list and assignment is deleted, not only this
            // user's. Outside multitenancy the user's assignments are removed later instead.
            if (_multitenancySettings.Enabled)
            {
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                using (var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
                {
                    updater.DeleteAll();

                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Remove teams
        var allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // These steps run after the user context scope has been disposed.
        foreach (var team in allTeams)
        {
            // Teams the user is not in are skipped, so they are not saved again.
            if (!team.Members.Any(m => m.UserId == user.UserId)) continue;

            await _teamDatabase
                .SaveAsync(team.RemoveMember(user.UserId), cancellationToken)
                .ConfigureAwait(false);
        }

        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);

        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

        // Remove settings
        using (var updater = await _globalAppSettings.GetUpdaterAsync(SettingsScopes.User(user.UserId), cancellationToken: cancellationToken).ConfigureAwait(false))
        {
            // Deletions are staged on the updater and are written only by the CommitAsync below.
            foreach (var key in updater.GetAllRootKeys())
            {
                updater.Delete(key);
            }

            updater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);

            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // Only the assignments whose UserId matches this user are removed, and the commit writes
        // the change.
        if (!_multitenancySettings.Enabled)
        {
            using var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);

            updater.DeleteRange(x => x.UserId == user.UserId);

            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // Remove user
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
