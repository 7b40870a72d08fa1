using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public interface IMultitenancySettings
{
    bool Enabled { get; }
}

/// <summary>
/// Multitenancy is off unless the settings' "multitenancy.enabled" is true.
/// </summary>
public class MultitenancySettings(GlobalAppSettings globalAppSettings) : IMultitenancySettings
{
    public bool Enabled => globalAppSettings.GetSnapshot().MultitenancyEnabled();
}

public static class MultitenancySnapshotExtensions
{
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("multitenancy.enabled");
}
