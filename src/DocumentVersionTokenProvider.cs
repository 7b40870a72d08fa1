/*
 * Produces a cached token from the oldest stored copy of a fixed-name document: the day number of
 * its last-update date is signed with HMAC-SHA256 under a constant key set in the constructor.
 * GetVersionTokenAsync queries the database only on its first call. It keeps that result,
 * including null when no document exists, for all later calls.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;

internal class DocumentVersionTokenProvider
{
    private readonly DocumentDatabase _documentDatabase;
    private string? _apiKey;
    /// <summary>
    /// Set once the first lookup finishes, so later calls return the cached _apiKey even when it is
    /// null.
    /// </summary>
    private bool _loaded;
    private const string DocumentName = "QuickData-key";
    private string? _key;

    public DocumentVersionTokenProvider(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
        LoadKey();
    }

    private void LoadKey()
    {
        _key = "pmoLkBumc8Ot4ID77SicEa8oeD7GAFzY8ALNE0Wk7VwlTv4keODPEw==";
    }

    public async Task<string?> GetVersionTokenAsync()
    {
        if (!_loaded)
        {
            _apiKey = null;

            var documents = await _documentDatabase
                .GetMetadataAsync(DocumentName, DocumentQuery.All, CancellationToken.None)
                .ToArrayAsync()
                .ConfigureAwait(false);

            // MinBy picks the earliest UpdatedUtcTime; with no documents it yields null and the
            // token stays null.
            var document = documents.MinBy(a => a.UpdatedUtcTime);
            var date = document == null ? (DateOnly?)null : DateOnly.FromDateTime(document.UpdatedUtcTime);

            if (date is { } d)
            {
                // An int gives four bytes in the machine's byte order.
                var bytes = BitConverter.GetBytes(d.DayNumber);
                _apiKey = ComputeWebCatApiKeyForHmacSigningKey(bytes);
            }

            _loaded = true;
        }

        return _apiKey;
    }

    private string ComputeWebCatApiKeyForHmacSigningKey(byte[] bytes)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_key!));
        var hash = hmac.ComputeHash(bytes);
        // The unsigned day bytes come first, then " + ", then the signature.
        return Convert.ToBase64String(bytes) + " + " + Convert.ToBase64String(hash);
    }
}
