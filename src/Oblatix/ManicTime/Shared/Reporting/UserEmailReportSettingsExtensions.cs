using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>
/// An e-mail report sent to a user until it expires.
/// </summary>
public record UserEmailReport(int UserId, string Name, DateTimeOffset? ExpiresUtc);

public static class UserEmailReportSettingsExtensions
{
    private const string Key = "emailReports";

    /// <summary>
    /// Drops the reports of the given user and the expired ones.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int userId, ILogger logger, TimeProvider timeProvider)
    {
        var reports = updater.Get<List<UserEmailReport>?>(Key) ?? [];
        var now = timeProvider.GetUtcNow();
        var removed = reports.RemoveAll(r => r.UserId == userId || r.ExpiresUtc < now);
        if (removed > 0)
        {
            updater.Set(Key, reports);
            logger.LogInformation("Removed {count} e-mail reports of user {userId} or expired", removed, userId);
        }
    }
}
