namespace Oblatix.ManicTime.Server;

/// <summary>
/// Stand-in for the licensing vendor's key validation, which is not part of this source. It
/// always refuses: no name and key pair and no code and suffix pair has an entitlement, so a
/// licensed key checks as Invalid and reads back as no licence. Trial keys never reach it.
/// </summary>
internal class RefusingEntitlementLookup : IEntitlementLookup
{
    public LicenseEntitlement? GetCustomerInformation(string name, string key) => null;

    public LicenseEntitlement? __n71394a12a41de5bfdcc1a7e6(string code, string suffix) => null;
}
