using System.Reactive.Disposables;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Settings;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// The user, authorization and settings scopes that work runs under outside a request.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken AuthorizationToken, SettingsScope[] SettingsScopes);

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Until the result is disposed, the current user and token are the context's.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

public interface IUserAccessor
{
    ServerUser User { get; }
}

public class UserContextScopeFactory : IUserContextScopeFactory
{
    private static readonly AsyncLocal<UserContext?> CurrentContext = new();

    public static UserContext? Current => CurrentContext.Value;

    public IDisposable Create(UserContext userContext)
    {
        var previous = CurrentContext.Value;
        CurrentContext.Value = userContext;
        return Disposable.Create(() => CurrentContext.Value = previous);
    }
}
