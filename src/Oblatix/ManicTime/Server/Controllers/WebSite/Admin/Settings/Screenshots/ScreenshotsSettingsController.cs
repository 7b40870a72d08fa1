/*
 * Lets an authorized admin read and change the server's global screenshot settings through the
 * ui-api/screenshotsSettings endpoint. Both actions first demand the EditScreenshotsSettings
 * operation from the current authorization token. Reading returns only the enabled flag when the
 * server uses OpenIdConnect authentication, and the flag plus retention days and folder otherwise.
 * Saving is skipped entirely under OpenIdConnect. Otherwise it opens a global-scope updater,
 * writes either the full settings or just the flag, and commits.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsSettingsController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IGlobalAppSettingsSnapshot appSettingsSnapshot,
        GlobalAppSettings globalAppSettings)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(
        CancellationToken cancellationToken)
    {
        // Read from GlobalAppSettings, whereas the save action checks the authentication type
        // through the injected snapshot instead.
        var settings = _globalAppSettings.GetSnapshot();
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        var screenshotsSettings = settings.GetScreenshotsSettings();
        // Under OpenIdConnect the folder and retention days stay null in the returned model, so
        // the client sees only Enabled.
        if (settings.AuthenticationType() == "OpenIdConnect")
        {
            return new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled
            };
        }
        else
        {
            return new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled,
                KeepDays = screenshotsSettings.KeepDays,
                Dir = screenshotsSettings.Dir,
            };
        }
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(
        bool screenshotsEnabled,
        string path,
        bool isPathDefault,
        int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

        // When the server uses OpenIdConnect nothing is written, and the request still completes
        // without an error.
        if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
        {
            if (screenshotsEnabled)
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

                // A default path is stored as null rather than the submitted text, and a null
                // daysLimitValue is passed through as is.
                updater.SetScreenshotsSettings(
                    new ScreenshotsSettings(
                        screenshotsEnabled,
                        isPathDefault ? null : path,
                        null,
                        daysLimitValue,
                        true));

                await updater.CommitAsync(CancellationToken.None);
            }
            else
            {
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

                // Turning screenshots off changes only the enabled flag, so the stored folder and
                // retention days stay in place for a later re-enable.
                updater.SetScreenshotsEnabled(screenshotsEnabled);

                await updater.CommitAsync(CancellationToken.None);
            }
        }
    }
}
