using Microsoft.Extensions.Hosting;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Starts every startup service when the server starts and stops them when it shuts down.
/// </summary>
public class StartupServicesHostedService(IEnumerable<IStartupService> startupServices) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var startupService in startupServices)
        {
            await startupService.StartAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var startupService in startupServices)
        {
            await startupService.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
