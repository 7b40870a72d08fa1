/*
 * Serves the WebCat API key from global app settings under automaticCategoryAssignment.apiKey. It
 * rereads the setting only after settings change. A subscription made in the constructor marks the
 * cached key stale on each change, and the next GetApiKeyAsync call refreshes it. Both paths take
 * the same lock, so a change that arrives during a read still forces the next refresh.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly IDisposable _appSettingsSubscription;
    private readonly object _syncRoot = new();
    private string? _apiKey;
    /// <summary>
    /// Starts true, so the first call reads the setting.
    /// </summary>
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string> GetApiKeyAsync()
    {
        lock (_syncRoot)
        {
            if (_refreshApiKey)
            {
                var previousApiKey = _apiKey;

                _apiKey = _appSettings.GetSnapshot(null, false)
                    .Get<string>("automaticCategoryAssignment.apiKey");

                // Logs only when the key differs from the cached one, so changes that leave it the
                // same stay quiet. An empty string is reported as not set.
                if (_apiKey != previousApiKey)
                {
                    _logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");
                }

                _refreshApiKey = false;
            }

            // The ! only silences the nullable warning on the cached value.
            return Task.FromResult(_apiKey)!;
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot snapshot)
    {
        lock (_syncRoot)
        {
            _refreshApiKey = true;
        }
    }
}
