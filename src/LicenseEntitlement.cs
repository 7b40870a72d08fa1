/// <summary>
/// Holds an entitlement's enabled flag, optional expiry and seat count, and holder name.
/// </summary>
internal record LicenseEntitlement(bool IsEnabled,
    DateOnly? ExpiryDate,
    int? SeatCount,
    string HolderName)
{
}
