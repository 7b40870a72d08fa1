/*
 * When Windows authentication is configured, refreshes a stored user's username, display name and
 * email from the Windows account found by the user's security id. The lookup is profiled. The user
 * is saved only when a value actually differs.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var profile = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
            if (_globalAppSettings.GetSnapshot().AuthenticationType() == "Windows")
            {
                var windowsUser = _windowsUserFinder.FindBySecurityId(user.UserKey);
                if (windowsUser != null)
                {
                    // Details get a 30-second timeout. Null details leave only the username able
                    // to change.
                    var details = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
                    // Because && binds tighter than ||, a save happens when a non-null name
                    // differs, when the username differs, or when a non-null email differs.
                    // Example: null name, same username and same email means no save.
                    if (details?.Name != null && user.DisplayName != details.Name
                        || user.Username != windowsUser.Username
                        || details?.Email != null && user.Email != details.Email)
                    {
                        // Missing detail fields keep the stored values. The username always comes
                        // from the Windows account.
                        await _userDatabase.SaveAsync(user.Update(
                            username: windowsUser.Username,
                            displayName: details?.Name ?? user.DisplayName,
                            userKey: user.UserKey,
                            email: details?.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
