namespace Oblatix.ManicTime.Server.Security;

public enum Operation
{
    EditSettings,
    EditScreenshotsSettings,
    EditTimelines,
    CreateSetup,
    ViewUsers
}

/// <summary>
/// What the current user may do: a server administrator (Owner or Admin role) every operation,
/// anyone else none.
/// </summary>
public class AuthorizationToken(bool isAdministrator)
{
    public static AuthorizationToken NotSet { get; } = new(false);

    public bool IsAuthorized(Operation operation) => isAdministrator;

    /// <summary>
    /// Throws UnauthorizedAccessException, which the web server answers with 403.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
        {
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
        }
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}
