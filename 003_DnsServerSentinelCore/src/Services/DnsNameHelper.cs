/*
 * Lowercases a DNS name after trimming surrounding whitespace and dots; blank input returns empty.
 */
namespace DnsServerSentinel.Core.Services;

public static class DnsNameHelper
{
    public static string Normalize(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        return name.Trim().Trim('.').ToLowerInvariant();
    }
}
