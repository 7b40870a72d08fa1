using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// Stores the formatted key as the global client settings' Licensing.License, where
/// LicenseStatusProvider reads it back.
/// </summary>
internal class LicenseWriter(GlobalAppSettings globalAppSettings)
{
    public async Task WriteAsync(LicenseKey licenseKey, CancellationToken cancellationToken)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        updater.Set(ClientSettingsSnapshot.LicenseKey, licenseKey.Format());
        await updater.CommitAsync(cancellationToken);
    }
}
