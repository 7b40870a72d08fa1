/*
 * Helpers over snapshots and updaters: a typed view of the client settings section, and reading
 * and writing of the custom work time list under a dotted key, which the updater's Set turns into
 * nested objects.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class GlobalAppSettingsSnapshotExtensions
{
    public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot.DataDir;

    public static ClientSettingsSnapshot GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) => new(snapshot);
}

/// <summary>
/// The client settings section of a snapshot.
/// </summary>
public class ClientSettingsSnapshot(IGlobalAppSettingsSnapshot snapshot)
{
    /// <summary>
    /// LicenseWriter writes under this dotted path; Set creates the clientSettings and licensing
    /// objects when they are missing.
    /// </summary>
    public const string LicenseKey = "clientSettings.licensing.license";

    public ClientSettingsDto? DeserializeGlobal() => snapshot.Get<ClientSettingsDto?>("clientSettings");
}

/// <summary>
/// One user's custom work time; the values other than the user id are kept as stored.
/// </summary>
public class CustomWorkTime
{
    public int UserId { get; set; }

    /// <summary>
    /// Every JSON property other than userId lands here, so writing the list back keeps values this
    /// class does not model.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
}

public static class GlobalAppSettingsUpdaterExtensions
{
    private const string CustomWorkTimeKey = "workTime.customWorkTime";

    /// <summary>
    /// A missing key or a stored null gives a new empty list, never null.
    /// </summary>
    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater)
        => updater.Get<List<CustomWorkTime>?>(CustomWorkTimeKey) ?? [];

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes)
        => updater.Set(CustomWorkTimeKey, customWorkTimes);
}
