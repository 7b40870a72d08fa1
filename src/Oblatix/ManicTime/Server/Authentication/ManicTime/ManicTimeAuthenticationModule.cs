/*
 * Registers the sign-in services as single instances and handles HTTP Basic sign-in.
 * BasicAuthenticationHandler decodes the header and looks up the user by lower-cased name among
 * stored users of this user type. It keeps only a usable user, checks the password against the
 * stored hash, and on success puts the user in the request's Items, where CurrentUserAccessor
 * reads it back. The ticket it issues carries the user id and user name.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Autofac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// The ManicTime sign-in: HTTP Basic with the user name and password of a stored ManicTime user
/// that is not locked, deleted, archived or deactivated.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    public const string SchemeName = "ManicTime";

    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
        builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        // One shared instance answers both for the current user and for that user's authorization
        // token.
        builder.RegisterType<CurrentUserAccessor>().As<IUserAccessor>().As<IAuthorizationTokenAccessor>().SingleInstance();
        builder.RegisterType<UserContextScopeFactory>().As<IUserContextScopeFactory>().SingleInstance();
    }

    public class BasicAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        IUserDatabase userDatabase,
        PasswordHasher passwordHasher) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // A missing header, another scheme or an empty parameter gives NoResult, so other
            // handlers may still authenticate the request; only a Basic header that is then
            // rejected gives Fail.
            if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) ||
                !"Basic".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase) || header.Parameter == null)
            {
                return AuthenticateResult.NoResult();
            }

            string[] credentials;
            try
            {
                // The limit of 2 keeps colons in the password: "ann:a:b" gives "ann" and "a:b".
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
            }
            catch (FormatException)
            {
                return AuthenticateResult.Fail("Malformed credentials");
            }

            // The name is lower-cased before the lookup, so "Ann" and "ann" find the same stored
            // user.
            var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", credentials[0].ToLowerInvariant()), Context.RequestAborted);
            var user = users.SingleOrDefault(u => u.LockSecret == null && !u.Archived && !u.Deactivated && u.Password != null);
            // A header with no colon gives only one part and fails here with the same message as a
            // wrong password.
            if (user == null || credentials.Length != 2 || !passwordHasher.VerifyPassword(user.Password!, credentials[1]))
            {
                return AuthenticateResult.Fail("Invalid user name or password");
            }

            // CurrentUserAccessor.User reads the user from this Items entry when no UserContext
            // scope is active.
            Context.Items[typeof(ServerUser)] = user;
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], SchemeName);
            return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
        }

        protected override Task HandleChallengeAsync(AuthenticationProperties properties)
        {
            Response.Headers.WWWAuthenticate = $"Basic realm=\"{SchemeName}\"";
            return base.HandleChallengeAsync(properties);
        }
    }
}
