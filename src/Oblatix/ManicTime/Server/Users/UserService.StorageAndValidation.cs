/*
 * Finds server users by type and key, stores a hashed password-reset secret, and works out which
 * operations each user may perform. Lookups and updates go through _userDatabase. The reset path
 * reads the user first, returns null if there is no match or the user is locked, and otherwise
 * saves the copy that ForgetPassword returns. Allowed operations come from the authentication type
 * in a settings snapshot, the current user id and a license-limit check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// User storage and validation.
    /// </summary>
    public partial class UserService : IUserService
    {
        public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetAsync", null))
            {
                var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
                var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
                // SingleOrDefault returns null when nothing matches and throws when more than one
                // user shares the same type and key.
                return users.SingleOrDefault();
            }
        }

        public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ForgetPasswordAsync", null))
            {
                // Both the secret and the date are required, so bad input fails before any
                // database access.
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
                    throw new ArgumentException("ForgetPassword arguments are missing.");

                var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                    cancellationToken).ConfigureAwait(false);
                var user = users.SingleOrDefault();
                if (user == null)
                    return null;
                // A user with a lock secret cannot start a reset and gets null, just as if no user
                // were found.
                if (!string.IsNullOrEmpty(user.LockSecret))
                    return null;

                // Only the hash of the reset secret is passed on, never the plain value.
                var updatedUser = user.ForgetPassword(
                    SecretHasher.Hash(manicTimeUser.PasswordResetSecret),
                    manicTimeUser.PasswordResetDate.Value);
                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersAllowedOperationsAsync(
            IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
        {
            var operationsContext = new OperationsBuilderContext();
            var authenticationType = _globalAppSettings.GetSnapshot(null, false).AuthenticationType();
            // The license check runs once per call, so every user in the batch is judged against
            // the same result.
            var isBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            operationsContext.usersOperationBuilder = new UsersAllowedOperationsBuilder(
                new UserAllowedOperationsBuilder(authenticationType, currentUserId, isBelowLicenseLimit));
            // ToDictionary throws if two of the given users have the same UserId.
            return users.ToDictionary(user => user.UserId, operationsContext.GetUserOperations);
        }
    }
}
