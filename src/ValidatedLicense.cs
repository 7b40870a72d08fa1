/// <summary>
/// License object holding the key, seat quantity and name given at construction, all read-only
/// afterwards; Dispose is empty because the object holds only strings and an int.
/// </summary>
internal class ValidatedLicense : System.ComponentModel.License
{
    private string _licenseKey;
    private int _quantity;
    private string _licenseName;

    public ValidatedLicense(string licenseKey, int quantity, string licenseName)
    {
        _licenseKey = licenseKey;
        _licenseName = licenseName;
        _quantity = quantity;
    }

    public override string LicenseKey { get => _licenseKey; }

    public string LicenseName { get => _licenseName; }

    public int Quantity { get => _quantity; }

    public override void Dispose()
    {
    }
}
