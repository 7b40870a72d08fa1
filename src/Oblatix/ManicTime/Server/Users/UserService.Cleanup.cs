/*
 * Runs two cleanup passes over stored users: one removes references held by users marked deleted,
 * the other clears password resets that have expired. Each pass loads users, filters them in
 * memory and awaits one database call per match.
 */
namespace Oblatix.ManicTime.Server.Users
{
    using Shared.Profiling;
    using Shared.TimeProviders;
    using Shared.Users;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public partial class UserService : IUserService
    {
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

            // Users marked deleted must be requested explicitly so the Deleted filter below has
            // them to act on.
            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken)
                .ConfigureAwait(false);

            foreach (var user in users.Where(a => a.Deleted))
            {
                await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");

            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All, cancellationToken)
                .ConfigureAwait(false);

            // A reset expires when a secret exists and either no date is recorded or more than a
            // day has passed: 25 hours gives TotalDays ≈ 1.04 and is cleared, 23 hours is kept.
            foreach (var user in users.Where(
                a => a.PasswordResetSecret is not null &&
                     (!a.PasswordResetDate.HasValue ||
                      Clock.System.DateTimeNow().Subtract(a.PasswordResetDate.Value).TotalDays > 1)))
            {
                // Saves the user returned by RemoveResetPassword, not the loaded one.
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
