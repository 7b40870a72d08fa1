using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server;

internal static class DeploymentFileGuard
{
    /// <summary>
    /// A stored licence that LicenseKey.Parse cannot read (neither the not-activated text nor
    /// holding the separator) reads as no licence.
    /// </summary>
    public static void yqm(LicensingDto? licensing)
    {
        if (licensing?.License is { } license && license != ObfuscatedStrings.yyn(12527) && !license.Contains(ObfuscatedStrings.yyn(12517)))
        {
            licensing.License = null;
        }
    }

    /// <summary>
    /// Passwords are stored plain in the settings; hiding blanks the server password.
    /// </summary>
    public static void UpdatePasswordField(DeploymentFileDto? content, bool hide)
    {
        if (hide && content?.Server != null)
        {
            content.Server.Password = "";
        }
    }
}
