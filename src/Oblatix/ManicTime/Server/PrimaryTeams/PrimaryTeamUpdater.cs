using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamUpdater(IUserService userService, IUserDatabase userDatabase, TeamDatabase teamDatabase)
{
    /// <summary>
    /// A user whose primary team is not set, no longer exists or cannot be primary for the user
    /// gets the first team by id that can be, or none.
    /// </summary>
    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).OrderBy(t => t.Id).ToArray();
        foreach (var user in await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            if (teams.Any(t => t.Id == user.PrimaryTeamId && t.CanBePrimaryTeamForUser(user.UserId)))
            {
                continue;
            }

            var primaryTeamId = teams.FirstOrDefault(t => t.CanBePrimaryTeamForUser(user.UserId))?.Id;
            if (primaryTeamId != user.PrimaryTeamId)
            {
                await userService.SetPrimaryTeamAsync(user.UserId, primaryTeamId, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
