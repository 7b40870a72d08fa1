using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The signed-in user of the current request, or the user of the current UserContext scope.
/// </summary>
public class CurrentUserAccessor(IHttpContextAccessor httpContextAccessor, ServerRoleDatabase serverRoleDatabase)
    : IUserAccessor, IAuthorizationTokenAccessor
{
    public ServerUser User => UserContextScopeFactory.Current?.User ?? (ServerUser)httpContextAccessor.HttpContext?.Items[typeof(ServerUser)]!;

    public AuthorizationToken Token => UserContextScopeFactory.Current?.AuthorizationToken
        ?? (User is { } user ? new AuthorizationToken(serverRoleDatabase.GetUserServerRoles(user.UserId).Length > 0) : AuthorizationToken.NotSet);
}
