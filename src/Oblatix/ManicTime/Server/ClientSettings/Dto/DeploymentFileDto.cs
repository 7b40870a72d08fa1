namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The client deployment file; "_override" tells the client whether it may change the settings.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }

    public string? _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }

    public string? Password { get; set; }
}

public class ClientSettingsDto
{
    public LicensingDto? Licensing { get; set; }
}

public class LicensingDto
{
    public string? License { get; set; }
}
