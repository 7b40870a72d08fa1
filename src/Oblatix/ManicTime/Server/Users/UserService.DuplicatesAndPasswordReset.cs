/*
 * Repairs username collisions and resets passwords for stored server users.
 * RenameDuplicateUsernames loads every user, groups the unmerged ones by username, keeps one per
 * group and renames the others with an "_old" suffix. Both reset methods look up the one user
 * matching the caller's type and key, hash the new password, token and cookie secret, and save the
 * updated user. ResetPasswordAsync first requires the caller's reset secret to match the stored
 * hash, while ResetPasswordHardAsync skips that check.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.RenameDuplicateUsernames"))
			{
				var serverUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
				// Merged users are left out, and the grouping ignores case, so "Ann" and "ann"
				// collide; only groups with two or more members are kept.
				var activeAndDuplicates = serverUsers.Where(x => !x.IsMerged)
					.GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.ToArray())
					.Where(x => x.Value.Length > 1);

				foreach (var (username, users) in activeAndDuplicates)
				{
					// Under Windows authentication, the account found for the name decides which
					// user keeps it; otherwise no lookup happens.
					var windowsUser =
						_globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
							? _windowsUserFinder.Find(username)
							: null;
					// Equals is case-sensitive here, so a user is kept only if its name matches
					// the Windows account's spelling exactly; when none match, or there is no
					// Windows account, the first user in the group is kept.
					var activeUser = windowsUser is null
						? users[0]
						: users.FirstOrDefault(x => x.Username.Equals(windowsUser.Username)) ?? users[0];

					int number = 0;
					foreach (var user in users.Where(x => x != activeUser))
					{
						// The counter starts at zero, so in a group of three the two renamed users
						// become "name_old" and "name_old1", each keeping its own spelling of the
						// name.
						var newUsername = $"{user.Username}_old{(number == 0 ? "" : number.ToString())}";
						await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken)
							.ConfigureAwait(false);
						number++;
						ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
					}
				}
			}
		}

		public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.ResetPasswordAsync"))
			{
				// An empty value counts as missing, just like null.
				if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password) ||
					string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
				{
					throw new ArgumentException("ResetPassword arguments are missing.");
				}

				var serverUsers = await _userDatabase
					.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
					.ConfigureAwait(false);
				// SingleOrDefault throws if more than one user matches the type and key.
				var serverUser = serverUsers.SingleOrDefault();

				// The hash of the caller's secret is compared against the stored hash; an
				// unknown user, no stored secret or a mismatch returns null and saves nothing.
				if (serverUser is null || serverUser.PasswordResetSecret is null ||
					serverUser.PasswordResetSecret != SecretHasher.Hash(manicTimeUser.PasswordResetSecret))
				{
					return null;
				}

				var password = _passwordHasher.HashPassword(manicTimeUser.Password);
				var token = SecretHasher.CalculateSecretHash(manicTimeUser.Token);
				var cookieSecret = SecretHasher.CalculateSecretHash(manicTimeUser.CookieSecret);
				var updatedUser = serverUser.ResetPassword(password, token, cookieSecret);

				return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.ResetPasswordHardAsync"))
			{
				// The reset secret is not required here.
				if (string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) ||
					string.IsNullOrEmpty(manicTimeUser.CookieSecret))
				{
					throw new ArgumentException("ResetPasswordHard arguments are missing.");
				}

				var serverUsers = await _userDatabase
					.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
					.ConfigureAwait(false);
				var serverUser = serverUsers.SingleOrDefault();

				// No reset secret is compared, so any existing user matching the type and key gets
				// the new credentials.
				if (serverUser == null)
				{
					return null;
				}

				var password = _passwordHasher.HashPassword(manicTimeUser.Password);
				var token = SecretHasher.CalculateSecretHash(manicTimeUser.Token);
				var cookieSecret = SecretHasher.CalculateSecretHash(manicTimeUser.CookieSecret);
				var updatedUser = serverUser.ResetPasswordHard(password, token, cookieSecret);

				return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
