/*
 * Carries the outcome of a license check as an error string plus an optional upgrade expiry date
 * and seat count, with shared instances for the fixed failure cases.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{
    public string ErrorMessage { get; }
    public DateTime? FreeUpgradeExpirationDate { get; }
    public int? Quantity { get; }

    public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
    {
        ErrorMessage = errorMessage;
        FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
        Quantity = quantity;
    }

    /// <summary>
    /// Null has every value null, so the client can tell it apart from the failure codes and from a
    /// successful check that carries data.
    /// </summary>
    public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
    public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
    public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
    public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", null, null);
}
