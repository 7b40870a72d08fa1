/*
 * Stores server roles as rows of user id and role. CurrentUserAccessor treats a user who holds any
 * role row as an administrator.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public enum ServerRoleEnum
{
    Owner,
    Admin
}

public record UserServerRole(int UserId, ServerRoleEnum Role);

public class ServerRoleDatabase(IGlobalAppSettingsSnapshot snapshot)
{
    private readonly JsonFileTable<UserServerRole> _roles = new(snapshot, "serverRoles");

    public ServerRoleEnum[] GetUserServerRoles(int userId) => _roles.Read().Where(r => r.UserId == userId).Select(r => r.Role).ToArray();

    public Task SetUserServerRolesAsync(int userId, ServerRoleEnum[] roles, CancellationToken cancellationToken)
    {
        // Replaces all of a user's roles: the old rows go first, then one row is added per given
        // role. An empty array leaves the user with no roles, and a role repeated in the array
        // becomes repeated rows.
        _roles.Change(rows =>
        {
            rows.RemoveAll(r => r.UserId == userId);
            rows.AddRange(roles.Select(role => new UserServerRole(userId, role)));
            return rows.Count;
        });
        return Task.CompletedTask;
    }

    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) => _roles.RemoveAllAsync(r => r.UserId == userId);
}
