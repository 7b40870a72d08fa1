namespace Oblatix.ManicTime.Server;

/// <summary>
/// Looks up the entitlement of a licence key; null when the key is not recognized.
/// </summary>
internal interface IEntitlementLookup
{
    LicenseEntitlement? GetCustomerInformation(string name, string key);

    LicenseEntitlement? __n71394a12a41de5bfdcc1a7e6(string code, string suffix);
}
