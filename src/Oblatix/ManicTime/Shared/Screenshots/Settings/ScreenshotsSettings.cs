using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Screenshot storage on the server; a null Dir means the default folder and a null KeepDays
/// keeps screenshots without a limit.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, string? ArchiveDir, int? KeepDays, bool DeleteOld);

public static class ScreenshotsSettingsExtensions
{
    private const string Key = "screenshots";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<ScreenshotsSettings?>(Key) ?? new ScreenshotsSettings(false, null, null, null, false);

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings)
        => updater.Set(Key, settings);

    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled)
        => updater.Set(Key + ".enabled", enabled);
}
