namespace Oblatix.ManicTime.Shared.Settings;

/// <summary>
/// One object of settings.json: "Global", or "User:&lt;id&gt;" for a user's own settings.
/// </summary>
public record SettingsScope(string Type, string? Id)
{
    public string Name => string.IsNullOrEmpty(Id) ? Type : Type + ":" + Id;
}

public static class SettingsScopes
{
    public static readonly SettingsScope Global = new("Global", null);

    public static SettingsScope[] User(int userId) => [new SettingsScope("User", userId.ToString())];
}
