/// <summary>
/// Stand-in for the obfuscator's string table, which is not part of this source. It decodes
/// nothing: every id answers the same neutral placeholder, never the hidden text. LicenseKey's
/// Format and Parse still round-trip with it, since the placeholder serves as both the
/// not-activated text and the separator.
/// </summary>
internal static class ObfuscatedStrings
{
    private const string Placeholder = "~";

    public static string yyn(int id) => Placeholder;
}
