namespace DnsServerSentinel.Admin.Services;

/// <summary>
/// Stand-in addresses: the purchase page and the update feed are the maker's services, which
/// cannot be had here, so both are placeholders on the reserved .example domain.
/// </summary>
public static class ProductLinks
{
    public const string PurchaseLicenseUrl = "https://purchase.example/license";
    public const string UpdateFeedUrl = "https://updates.example/latest.json";

    /// <summary>
    /// The license is issued for one machine, so the purchase page is sent its ID.
    /// </summary>
    public static string BuildPurchaseLicenseUrl(string machineId)
    {
        return PurchaseLicenseUrl + "?machineId=" + Uri.EscapeDataString(machineId ?? string.Empty);
    }
}
