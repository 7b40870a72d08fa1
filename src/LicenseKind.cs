/// <summary>
/// NotActivated is the default value: a key that is not activated runs as a trial.
/// </summary>
internal enum LicenseKind
{
    NotActivated,
    Licensed
}
