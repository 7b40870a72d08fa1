/*
 * Serves the admin license settings API: reading the stored license, checking a candidate name and
 * key, and saving either a license or a return to trial. Each action first checks the caller's
 * token for the EditSettings operation. On failure, the two reads answer with null or the empty
 * result, while the save throws. Reads go through LicenseStatusProvider, checks through
 * IEntitlementLookup and saves through LicenseWriter, all resolved from the service provider when
 * the controller is built.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly IEntitlementLookup _licenseDataProvider;
    private readonly LicenseStatusProvider _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<IEntitlementLookup>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel Get()
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings)) { return null; }

        var license = _licenseReader.GetLicenseStatus();
        if (license == null) { return null; }

        // A not-activated key is reported as a trial carrying only the seat count, so name, key,
        // date and hash stay null.
        if (license.Key.Kind == LicenseKind.NotActivated)
        {
            return new LicenseViewModel()
            {
                LicenseType = "trial",
                Quantity = license.Entitlement.SeatCount,
            };
        }
        else
        {
            var result = new LicenseViewModel()
            {
                LicenseType = "license",
                LicenseName = license.Key.Code,
                LicenseKey = license.Key.Suffix
            };
            var freeUpgradeExpirationDate = license.Entitlement.ExpiryDate;
            // The expiry date becomes a DateTime at midnight of that day, and a missing date stays
            // null.
            result.FreeUpgradeExpirationDate = freeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue);
            result.Quantity = license.Entitlement.SeatCount;
            result.LicenseKeyHash = Licensing.LicenseKeyHashGenerator.GenerateHash(license.Key.Suffix);
            return result;
        }
    }

    [Authorize]
    [HttpGet("check")]
    public LicenseCheckResult Check(string licenseName, string licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings)) { return LicenseCheckResult.Null; }

        try
        {
            // Both inputs are trimmed before the lookup, so spaces around a pasted key make no
            // difference, and null inputs pass through as null.
            var parameters = _licenseDataProvider.GetCustomerInformation(
                licenseName?.Trim(), licenseKey?.Trim());

            if (parameters == null) { return LicenseCheckResult.InvalidLicenseKey; }
            if (parameters.IsEnabled) { return LicenseCheckResult.Expired; }

            return new LicenseCheckResult(errorMessage: null,
                parameters.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
                parameters.SeatCount);
        }
        catch (SHA1EncryptionNotSupportedException) // hash function is not supported on this server.
        {
            // Only this exception is turned into a result; any other failure from the lookup
            // propagates to the caller.
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        LicenseKey license;
        // The type match is exact and case-sensitive, and any value other than "license" or
        // "trial" returns without writing anything.
        switch (viewModel.LicenseType)
        {
            case "license":
                license = LicenseKey.Create(
                    viewModel.LicenseName, viewModel.LicenseKey);
                break;
            case "trial":
                // Switching to trial writes the empty key through the same writer used for real
                // licenses.
                license = LicenseKey.Empty;
                break;
            default:
                return;
        }
        await _licenseWriter.WriteAsync(license, cancellationToken);
    }
}
