using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    /// <summary>
    /// A user's screenshots are the folder named by the user id in the screenshots folder (by
    /// default "screenshots" in the data folder).
    /// </summary>
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var snapshot = globalAppSettings.GetSnapshot();
        var dir = Path.Combine(snapshot.GetScreenshotsSettings().Dir ?? Path.Combine(snapshot.DataDir(), "screenshots"), userId);
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }

        return Task.CompletedTask;
    }
}
