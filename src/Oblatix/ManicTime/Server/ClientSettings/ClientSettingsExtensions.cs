using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.ClientSettings;

public enum ClientValidStatus
{
    Valid,
    Invalid,
    WrongPassword
}

public static class DeploymentContentSnapshotExtensions
{
    public const string DeploymentKey = "deployment";

    /// <summary>
    /// The deployment section of the global settings; null when none is stored.
    /// </summary>
    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot)
        => snapshot.Get<DeploymentFileDto?>(DeploymentKey);
}
