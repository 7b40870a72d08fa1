/*
 * Supplies the WebCat API key from the license status. It returns null when there is no license or
 * its entitlement is off. A key of default Kind falls back to the document-derived token from
 * DocumentVersionTokenProvider. Any other kind yields the Base64 MD5 hash of the key's UTF-8
 * Suffix.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

internal class InternalWebCatApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseStatusProvider _licenseStatusProvider;
    private readonly DocumentVersionTokenProvider _documentVersionTokenProvider;
    /// <summary>
    /// One MD5 instance is created per provider and reused by every call.
    /// </summary>
    private readonly HashAlgorithm _hashAlgorithm = MD5.Create();

    public InternalWebCatApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseStatusProvider = serviceProvider.GetRequiredService<LicenseStatusProvider>();
        _documentVersionTokenProvider = serviceProvider.GetRequiredService<DocumentVersionTokenProvider>();
    }

    public async Task<string?> GetApiKeyAsync()
    {
        var license = _licenseStatusProvider.GetLicenseStatus();
        if (license == null || !license.Entitlement.IsEnabled)
        {
            return null;
        }

        return license.Key.Kind == default ?
            await _documentVersionTokenProvider.GetVersionTokenAsync() :
            Convert.ToBase64String(_hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(license.Key.Suffix)));
    }
}
