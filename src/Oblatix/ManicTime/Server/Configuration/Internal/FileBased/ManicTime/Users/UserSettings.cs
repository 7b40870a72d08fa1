namespace Oblatix.ManicTime.Server.Configuration.Internal.FileBased.ManicTime.Users;

/// <summary>
/// Options of the user service.
/// </summary>
public class UserSettings;
