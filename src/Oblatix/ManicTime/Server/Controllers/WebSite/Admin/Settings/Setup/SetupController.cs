using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [HttpGet]
    [Route("")]
    [Authorize]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        var currentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        // Passes true here, unlike CheckUser, which passes false before reading the stored
        // password.
        DeploymentFileGuard.UpdatePasswordField(currentContent, true);
        return currentContent;
    }

    [HttpGet]
    [Route("checkUser")]
    [Authorize]
    public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        try
        {
            // An empty or null name returns Invalid before any settings or database lookup.
            if (string.IsNullOrEmpty(clientUsername))
            {
                return ClientValidStatus.Invalid;
            }

            var snapshot = _globalAppSettings.GetSnapshot();
            if (snapshot.AuthenticationType() == "ManicTime")
            {
                // The key is lower-cased, so a lookup for Alice and one for alice find the same
                // ManicTime user.
                var existingUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);
                if (existingUsers.Length == 0)
                {
                    return ClientValidStatus.Invalid;
                }
                // Only users without a lock secret count. If more than one matches,
                // SingleOrDefault throws, and the catch below turns that into Invalid.
                var existingUser = existingUsers.SingleOrDefault(a => a.LockSecret == null);

                return existingUser == null ? ClientValidStatus.Invalid : ClientValidStatus.Valid;
            }

            // For example, CORP\alice splits into CORP and alice, while a bare alice gives one
            // part and a\b\c gives three, and both are rejected.
            var userWithDomain = clientUsername.Split('\\');
            if (userWithDomain.Length != 2)
            {
                return ClientValidStatus.Invalid;
            }

            if (!updateClientPassword)
            {
                // When the admin is not supplying a new password, the password saved in the
                // deployment content is tested instead; missing content or a missing server
                // section yields a null password.
                var currentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                DeploymentFileGuard.UpdatePasswordField(currentContent, false);
                clientPassword = currentContent?.Server?.Password;
            }

            var checkResult = CheckWindowsUser(userWithDomain[0], userWithDomain[1], clientPassword);
            // A false result means the name had a domain part but the credentials did not
            // validate, and it is reported as WrongPassword rather than Invalid.
            return checkResult ? ClientValidStatus.Valid : ClientValidStatus.WrongPassword;
        }
        catch (Exception ex)
        {
            // Any failure, including a database error, is logged and answered as Invalid rather
            // than surfacing as a server error.
            _logger.LogError(ex, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [HttpPost]
    [Route("")]
    [Authorize]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

        Response.ContentType = MediaTypes.ApplicationJson;
        // This header makes browsers save the response as a file named
        // ManicTimeTrackerSettings.json instead of displaying it.
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        var snapshot = _globalAppSettings.GetSnapshot();
        // With no stored content an empty DTO is used, and a missing Server section is created and
        // attached so the URL below can be set on it.
        var deploymentContent = snapshot.GetDeploymentContent() ?? new DeploymentFileDto();

        var deploymentServer = deploymentContent.Server ?? (deploymentContent.Server = new ClientSettingsServerDto());

        if (deploymentServer.Url == null)
        {
            // Falls back to the scheme and host the admin used to reach this request, with no
            // path.
            deploymentServer.Url = $"{Request.Scheme}://{Request.Host}";
        }

        deploymentContent._override = "forbid";
        // Null properties are omitted and names are camel-cased, so unset settings do not appear
        // in the downloaded file.
        return Json(deploymentContent, new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string userName, string password)
    {
        // A domain equal to this machine's name, compared ignoring case, selects local accounts;
        // any other name is treated as an Active Directory domain.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName) ? ContextType.Machine : ContextType.Domain;
        try
        {
            using var context = new PrincipalContext(contextType, domain);
            return context.ValidateCredentials(userName, password);
        }
        catch (Exception ex)
        {
            // A failure to reach the machine or domain is logged and reported as false, which the
            // caller shows as WrongPassword.
            _logger.LogError(ex, "Error checking Windows user {user}", userName);
            return false;
        }
    }
}
