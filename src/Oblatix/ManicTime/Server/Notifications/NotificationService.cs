/*
 * Keeps user notifications in a table of the settings snapshot; DeleteAllForUser removes every
 * notification that belongs to one user.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Notifications;

public record Notification(int Id, int UserId, string Message);

public class NotificationService(IGlobalAppSettingsSnapshot snapshot)
{
    private readonly JsonFileTable<Notification> _notifications = new(snapshot, "notifications");

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) => _notifications.RemoveAllAsync(n => n.UserId == userId);
}
