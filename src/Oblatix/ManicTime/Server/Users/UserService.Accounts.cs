/*
 * Handles user account changes: changing a user's email, checking whether an operation on a user
 * is permitted, deactivating a user and creating a local user. The email and deactivation paths
 * look the user up in the user database, take the updated ServerUser returned by its methods and
 * save that. Deactivation and creation return the result of the save. The license user-count check
 * feeds both the permission check and user creation.
 */
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.ChangeUserEmailAsync");
            var matching = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if more than one user has this id; no match gives null, which
            // is reported as NotFoundException.
            var user = matching.SingleOrDefault();
            if (user == null)
            {
                throw new NotFoundException($"User with id {userId} could not be found.");
            }

            // For "ManicTime" users the email also becomes the username and user key; for
            // "Windows" users only the email argument changes. Any other type throws. Update
            // returns a user, so the result is reassigned.
            user = user.UserType switch
            {
                "ManicTime" => user.Update(email, user.Name, email, null),
                "Windows" => user.Update(user.Username, user.DisplayName, user.UserKey, email),
                _ => throw new UserNotFoundException(),
            };
            // When a password is stored, ResetPasswordHard is applied with the existing password
            // and two hashes of freshly generated tokens.
            if(user.Password != null)
                user = user.ResetPasswordHard(user.Password, SecretHasher.Hash(_tokenGenerator.Generate()), SecretHasher.Hash(_tokenGenerator.Generate()));

            // Saved with CancellationToken.None, so cancelling after the lookup does not stop the
            // write.
            await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
        }

        public async Task<bool> IsOperationAllowedAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
        {
            var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            // The license check runs on every call and decides, with the authentication type and
            // current user id, which operations the builder allows.
            var isUserCountBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLimit));
            return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
        }

        public async Task<ServerUser> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            var matching = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
            var matchingUser = matching.SingleOrDefault();
            if (matchingUser == null)
            {
                // Returns null despite the non-nullable return type when no user matches the type
                // and key, so callers must check.
                return null!;
            }
            var updatedUser = matchingUser.Deactivate();
            return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
        {
            using var profiler = Profiler.Task("UserService.CreateUserAsync");
            // The cast throws InvalidCastException for any IUserSource that is not a
            // ManicTimeUser.
            var user = (ManicTimeUser)manicTimeUser;
            if (
                string.IsNullOrEmpty(user.LockSecret) ||
                string.IsNullOrEmpty(user.Username) ||
                !user.ValidateEmail()
            )
                throw new ArgumentException("CreateUser arguments are invalid or missing.");

            // Only the hash of the lock secret is stored.
            string lockSecret = SecretHasher.Hash(user.LockSecret);
            
            ServerUser serverUser = ServerUser.CreateNew("ManicTime", user.UserKey, user.Username, user.DisplayName, null, null,null,null, lockSecret, 1, null);

            // At or above the license limit the user is still saved, but archived.
            if (!await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false))
                serverUser = serverUser.Archive();

            return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
