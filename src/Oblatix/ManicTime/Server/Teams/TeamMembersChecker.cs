using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
{
    /// <summary>
    /// A team manager holds ViewUsers over the other members of the teams it manages, and no other
    /// operation.
    /// </summary>
    public async Task<IEnumerable<TeamMember>> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        if (operation != Operation.ViewUsers)
        {
            return [];
        }

        var userId = userAccessor.User.UserId;
        return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.Members.Any(m => m.UserId == userId && m.IsManager))
            .SelectMany(t => t.Members)
            .Where(m => m.UserId != userId)
            .ToArray();
    }
}
