/// <summary>
/// Represents a stored license value as a kind plus trimmed code and suffix, with Parse reading the
/// string form and Format producing it.
/// </summary>
internal record LicenseKey(LicenseKind Kind,
    string Code,
    string Suffix)
{
    public static readonly LicenseKey Empty = new(LicenseKind.NotActivated, null, null);

    /// <summary>
    /// Shadows the positional parameter so that every construction path, including Create and
    /// Parse, trims the value, while null stays null.
    /// </summary>
    public string Code { get; } = Code?.Trim();

    public string Suffix { get; } = Suffix?.Trim();

    public static LicenseKey Create(string code, string suffix)
    {
        return new LicenseKey(LicenseKind.Licensed, code, suffix);
    }

    public string Format()
    {
        if (Kind == LicenseKind.NotActivated)
        {
            return ObfuscatedStrings.yyn(12503);
        }
        // A Licensed key that lacks either part formats to an empty string.
        if (Kind == LicenseKind.Licensed && !string.IsNullOrEmpty(Code) && !string.IsNullOrEmpty(Suffix))
        {
            return Code + ObfuscatedStrings.yyn(12525) + Suffix;
        }
        return string.Empty;
    }

    public static LicenseKey Parse(string value)
    {
        // Blank input yields null rather than NotActivated, so callers can tell an unset value
        // apart.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        if (value == ObfuscatedStrings.yyn(12527))
        {
            return new LicenseKey(LicenseKind.NotActivated, null, null);
        }
        var parts = value.Split(ObfuscatedStrings.yyn(12517), StringSplitOptions.None);
        return new LicenseKey(LicenseKind.Licensed, parts[0], parts[1]);
    }
}
