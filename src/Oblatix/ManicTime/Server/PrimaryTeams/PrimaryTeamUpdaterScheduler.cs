using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the updater once after a delay. A newer schedule replaces a pending one, runs never
/// overlap, and stopping cancels the pending run and waits for a running one.
/// </summary>
public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
{
    private readonly object _sync = new();
    private CancellationTokenSource _pending = new();
    private Task _last = Task.CompletedTask;
    private bool _stopped;

    public void Schedule(TimeSpan delay)
    {
        lock (_sync)
        {
            if (_stopped)
            {
                return;
            }

            _pending.Cancel();
            _pending = new CancellationTokenSource();
            _last = RunAsync(_last, delay, _pending.Token);
        }
    }

    public Task StopAsync()
    {
        lock (_sync)
        {
            _stopped = true;
            _pending.Cancel();
            return _last;
        }
    }

    private async Task RunAsync(Task previous, TimeSpan delay, CancellationToken cancellationToken)
    {
        // A replaced or stopped run still waits for the one before it, so that StopAsync waits for
        // every run that has started.
        await Task.Delay(delay, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        await previous.ConfigureAwait(false);
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            await primaryTeamUpdater.UpdateAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Updating primary teams failed");
        }
    }
}
