/*
 * Finds or creates the server record for each incoming user source, holding a lock keyed by user
 * type and key so that lookup and save for one identity never interleave. A missing record is
 * built from the source's details and saved archived once the non-archived user count has reached
 * the license seat limit. An existing record only has its username synced. Batch calls reuse the
 * single path in order, and locking a user stores a hash of the supplied lock secret.
 */
namespace Oblatix.ManicTime.Server.Users;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.People;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

public partial class UserService : IUserService
{
  public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource,
    CancellationToken cancellationToken)
  {
    using var profiler = Profiler.Task(nameof(UserService) + "." + nameof(this.GetOrCreateUserAsync));
    // The lock is held until the method returns, so it covers the lookup, the license check and
    // the save; two concurrent callers cannot both create the same user.
    using var userLock = await this._getOrCreateUserLock
     .LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken)
     .ConfigureAwait(false);

    var serverUsers = await this._userDatabase
     .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken)
     .ConfigureAwait(false);
    // SingleOrDefault throws if more than one record matches the type and key.
    var serverUser = serverUsers.SingleOrDefault();

    if (serverUser == null)
    {
      // This is an exact type comparison, so ManicTimeUser sources are never created here, but
      // subclasses of it fall through to creation.
      if (userSource.GetType() == typeof(ManicTimeUser))
      {
        throw new UserNotFoundException();
      }

      using var createUserProfiler = Profiler.Task("CreateUser");
      // Details get a 10-second budget; null details yield an empty name and a null email.
      var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
      serverUser = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "",
        userDetails?.Name ?? "", userDetails?.Email);

      var canCreateUser = await this.IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
      if (!canCreateUser)
      {
        // The user is still saved, only archived; for example, with 5 seats and 5 active users,
        // the sixth is stored archived.
        serverUser = serverUser.Archive();
      }

      serverUser = await this._userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
      // False marks a newly created user; the true at the end marks an existing one.
      return new GetOrCreateUserResult(serverUser, false);
    }

    // A null source username compares as empty, so null against a stored "" causes no save.
    if (serverUser.Username != (userSource.Username ?? ""))
    {
      serverUser = await this._userDatabase
       .SaveAsync(serverUser.Update(userSource.Username ?? "", serverUser.Name, serverUser.UserKey),
          cancellationToken)
       .ConfigureAwait(false);
    }

    return new GetOrCreateUserResult(serverUser, true);
  }

  public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources,
    CancellationToken cancellationToken)
  {
    using var profiler = Profiler.Task(nameof(UserService) + "." + nameof(this.GetOrCreateUsersAsync));
    var serverUsers = new List<ServerUser>();
    // Users are processed one at a time, each taking its own lock; an exception stops the loop,
    // and users saved before it remain saved.
    foreach (var domainUser in userSources)
    {
      var result = await this.GetOrCreateUserAsync(domainUser, cancellationToken).ConfigureAwait(false);
      serverUsers.Add(result.ServerUser);
    }

    return serverUsers.ToArray();
  }

  public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
  {
    var license = this._licenseReader.GetLicenseStatus();

    var allUsers = await this._userDatabase.GetAsync(UserDatabaseQuery.All with {IncludeArchived = false},
      cancellationToken).ConfigureAwait(false);
    // With no license read, the limit falls back to 1, so only the first non-archived account
    // counts as below it; a license without a seat count has no limit. Archived accounts are
    // excluded from the count.
    return allUsers.Length < (license == null ? 1 : license.Entitlement.SeatCount ?? int.MaxValue);
  }

  public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
  {
    using var profiler = Profiler.Task(nameof(UserService) + "." + nameof(this.LockUserAsync));
    // The cast throws for any source that is not a ManicTimeUser.
    var manicTimeUser = (ManicTimeUser) user;
    if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
    {
      throw new ArgumentException("LockUser arguments are missing.");
    }

    var serverUsers = await this._userDatabase
     .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
     .ConfigureAwait(false);
    var serverUser = serverUsers.SingleOrDefault();

    if (serverUser == null)
    {
      // An unknown user returns null here instead of throwing.
      return null;
    }

    // Only the hash of the secret is passed to the record and saved.
    serverUser = serverUser.Lock(SecretHasher.Hash(manicTimeUser.LockSecret));
    return await this._userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
  }
}
