/*
 * Resolves the current license state from the global client settings. The stored license string is
 * parsed, a not-activated key maps to a preset result, and a licensed key's code and suffix are
 * looked up to build a LicenseInfo. It returns null when no license is stored or when the lookup
 * finds no entitlement.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseStatusProvider
{
    private readonly GlobalAppSettings globalAppSettings;
    private readonly IEntitlementLookup entitlementLookup;

    public LicenseStatusProvider(GlobalAppSettings globalAppSettings, IEntitlementLookup entitlementLookup)
    {
        this.globalAppSettings = globalAppSettings;
        this.entitlementLookup = entitlementLookup;
    }

    public LicenseInfo? GetLicenseStatus()
    {
        var clientSettings = globalAppSettings.GetSnapshotForGlobalScope().GetClientSettings().DeserializeGlobal();
        var licensing = clientSettings?.Licensing;
        DeploymentFileGuard.yqm(licensing);
        var licenseKey = LicenseKey.Parse(licensing?.License);
        if (licenseKey == null)
        {
            return null;
        }
        if (licenseKey.Kind == LicenseKind.NotActivated)
        {
            return LicenseInfo.rhj;
        }
        // Code and Suffix arrive here already trimmed by LicenseKey.
        var entitlement = entitlementLookup.__n71394a12a41de5bfdcc1a7e6(licenseKey.Code, licenseKey.Suffix);
        if (entitlement == null)
        {
            return null;
        }
        return new LicenseInfo(licenseKey, entitlement);
    }
}
