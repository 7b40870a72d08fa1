/*
 * Removes a user's data in three independent operations: dropping the user's custom work-time
 * entries from app settings, deleting timelines the user owns, and marking the user record
 * deleted. Delete persists the deleted record first and then passes the saved record to
 * RemoveAllUserReferencesAsync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveCustomWorkTime(int userId, CancellationToken cancellationToken)
    {
        var globalSnapshot = _globalAppSettings.GetSnapshot();
        // With OpenIdConnect authentication and multitenancy both on, the general updater is used;
        // otherwise the global-scope one. Both are acquired with CancellationToken.None, so the
        // token only affects the commit.
        using var updater = globalSnapshot.AuthenticationType() == "OpenIdConnect" && globalSnapshot.MultitenancyEnabled()
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        var customWorkTimes = updater.GetWorkTimeCustomWorkTime();
        var customWorkTimesForUser = customWorkTimes.Where(x => x.UserId == userId).ToArray();
        // Only commit when entries matched, so a user without custom work times causes no settings
        // write.
        if (customWorkTimesForUser.Any())
        {
            customWorkTimes.RemoveRange(customWorkTimesForUser);
            updater.SetWorkTimeCustomWorkTime(customWorkTimes);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task RemoveTimelines(int userId, CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        // Ownership is matched by string key; user 7 matches owner "User:7".
        var timelinesByUser = timelines.Where(x => x.OwnerKey == $"User:{userId}");

        foreach (var timeline in timelinesByUser)
        {
            // Deletes run one at a time; an exception stops the loop and leaves later timelines in
            // place.
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task Delete(int userId, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.Delete"))
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            var user = users.SingleOrDefault();
            // Missing or already-deleted users return without error, so repeated deletes do
            // nothing.
            if (user == null || user.Deleted)
            {
                return;
            }

            var deletedUser = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

            await RemoveAllUserReferencesAsync(deletedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
