/*
 * Data carried by a license. A new instance defaults to the Free edition with no expiry, issued
 * now in UTC; LicenseValidationResult.Valid reads Edition and Features to decide Pro status.
 */
namespace DnsServerSentinel.Configuration.Models;

public class LicensePayload
{
    public string Product { get; set; } = "DNS Server Sentinel";
    public string Edition { get; set; } = "Free";
    public string Customer { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public DateTimeOffset IssuedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? ExpiresAt { get; set; }
    public List<string> Features { get; set; } = new();
}
