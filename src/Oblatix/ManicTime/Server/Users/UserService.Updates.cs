/*
 * Most methods here load one user from the user database, change it through the user's own methods
 * and save the result, and every call runs inside a profiling scope. UnlockUserAsync accepts the
 * new credentials only when the hashed lock secret matches the stored one.
 * UpdateNamesFromActiveDirectory refreshes users one at a time, in order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System.Security.Cryptography;
using System.Linq;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
		{
			using var profiling = Profiler.Task("UserService.SetMailErrorAsync", null);

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
			// SingleOrDefault throws if the query matches more than one user, so duplicate ids
			// fail here rather than being skipped.
			var user = users.SingleOrDefault();
			if (user is null)
				throw new ArgumentException($"User with id {userId} could not be found.");
			// Only ManicTime-type users that still have a lock secret can have a mail error
			// recorded; any other user raises an exception.
			if (user.UserType != "ManicTime")
				throw new InvalidOperationException("Invalid user type");
			if (string.IsNullOrEmpty(user.LockSecret))
				throw new InvalidOperationException("Invalid user active status.");
			// The user returned by SetMailError is the one saved, so it must be reassigned.
			user = user.SetMailError(mailError);

			await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
		}

		public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
		{
			using var profiling = Profiler.Task("UserService.SetPrimaryTeamAsync", null);

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
			var user = users.SingleOrDefault();
			// An unknown user yields null, not an exception as in SetMailErrorAsync.
			if (user is null)
				return null;
			user = user.SetPrimaryTeamId(primaryTeamId);
			return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
		}

		public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using var profiling = Profiler.Task("UserService.UnlockUserAsync", null);

			// The cast throws if the source is not a ManicTimeUser.
			var manicTimeUser = (ManicTimeUser)user;
			if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
				throw new ArgumentException("UnlockUser arguments are missing.");
			var users =
				await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), CancellationToken.None).ConfigureAwait(false);
			var oldUser = users.SingleOrDefault();
			// The supplied lock secret is hashed and compared with the stored hash; a user with no
			// lock secret is already unlocked or never locked, so null is returned rather than an
			// exception.
			if (oldUser?.LockSecret is null || oldUser.LockSecret != SecretHasher.Hash(manicTimeUser.LockSecret))
				return null;
			// The password goes through the password hasher, while the token and cookie secret are
			// only codified.
			var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
			var token = SecretHasher.Codify(manicTimeUser.Token);
			var cookieSecret = SecretHasher.Codify(manicTimeUser.CookieSecret);
			var newUser = oldUser.Unlock(hashedPassword, token, cookieSecret);
			return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
		}

		public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
		{
			using var profiling = Profiler.Task("UserService.UpdateNamesFromActiveDirectory", null);

			// Users are awaited sequentially, and an exception stops the remaining updates.
			foreach (var user in users)
				await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
		}
	}
}
