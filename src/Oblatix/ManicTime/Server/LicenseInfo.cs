namespace Oblatix.ManicTime.Server;

internal record LicenseInfo(LicenseKey Key, LicenseEntitlement Entitlement)
{
    /// <summary>
    /// The not-activated (trial) status: the empty key, enabled, with no expiry and no seat count.
    /// </summary>
    public static LicenseInfo rhj { get; } = new(LicenseKey.Empty, new LicenseEntitlement(true, null, null, null));
}
