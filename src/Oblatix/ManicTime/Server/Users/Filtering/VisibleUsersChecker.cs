/*
 * Works out which users the current user may see, either among given ids or among all users. In
 * multitenant mode the answer is at most the current user. Otherwise users are loaded from the
 * database and returned in full when the token grants ViewUsers. Without that grant, they are
 * narrowed to the current user plus team members the current user is authorized to view.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering
{
    public class VisibleUsersChecker
    {
        private readonly IUserAccessor _userAccessor;

        private readonly IUserDatabase _userDatabase;

        private readonly IMultitenancySettings _multitenancySettings;

        private readonly TeamMembersChecker _teamMembersChecker;

        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor,
            IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _userAccessor = userAccessor;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _teamMembersChecker = teamMembersChecker;
        }

        /// <summary>
        /// A null id list means no filter, so every user is a candidate.
        /// </summary>
        public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
        {
            return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[] userIdsToCheck, CancellationToken cancellationToken = default)
        {
            // An empty array returns empty without touching the database. Null skips this check
            // because ?.Length is then null, not 0.
            if (userIdsToCheck?.Length == 0)
            {
                return [];
            }

            // Example: with current user 7, ids [3, 7] give [current user], ids [3] give [], and
            // null gives [current user]. The in-memory user object is returned, not a database
            // record.
            if (_multitenancySettings.Enabled)
            {
                return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
                    ? [_userAccessor.User]
                    : [];
            }

            // Asking only about oneself needs neither a database load nor a permission check.
            if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
            {
                return [_userAccessor.User];
            }

            var users = userIdsToCheck == null
                ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
                : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

            // With ViewUsers on the token, every loaded user is returned unfiltered. Ids the
            // database did not return are simply absent.
            var allowedToSeeAllUsers = _authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers);
            if (allowedToSeeAllUsers)
            {
                return users;
            }

            var otherTeamMembersCurrentUserIsAuthorizedToViewUsers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
            // Own id is appended so the current user stays visible. Example: team members 4 and 5,
            // current user 7, loaded [4, 7, 9] returns [4, 7].
            var returnUserIds = otherTeamMembersCurrentUserIsAuthorizedToViewUsers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();
            return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
        }
    }
}
