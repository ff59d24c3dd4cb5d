/*
 * Decides whether a query name falls under any entry of an ignored-domain list, comparing names
 * trimmed of spaces and outer dots and lowercased. A plain entry matches the name itself and all
 * its subdomains. A "*." entry matches only subdomains, so "*.example.com" covers "a.example.com"
 * but not "example.com". Entries that normalize to empty are skipped.
 */
namespace DnsServerSentinel.Service.Services;

public static class IgnoredDomainMatcher
{
    public static bool IsIgnored(string queryName, IEnumerable<string>? ignoredDomains)
    {
        var normalized = Normalize(queryName);
        if (string.IsNullOrWhiteSpace(normalized) || ignoredDomains == null)
        {
            return false;
        }

        foreach (var rawDomain in ignoredDomains)
        {
            var domain = Normalize(rawDomain);
            if (string.IsNullOrWhiteSpace(domain))
            {
                continue;
            }

            if (domain.StartsWith("*.", StringComparison.Ordinal))
            {
                var rootDomain = domain[2..];
                if (!string.IsNullOrWhiteSpace(rootDomain) &&
                    IsSubdomainOf(normalized, rootDomain))
                {
                    return true;
                }

                continue;
            }

            if (string.Equals(normalized, domain, StringComparison.OrdinalIgnoreCase) ||
                IsSubdomainOf(normalized, domain))
            {
                return true;
            }
        }

        return false;
    }

    public static IReadOnlyList<string> NormalizeMany(IEnumerable<string> domains)
    {
        // Blank entries are dropped and duplicates that differ only in case or outer dots collapse
        // to one, keeping first-seen order.
        return domains
            .Select(Normalize)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool IsSubdomainOf(string queryName, string domain)
    {
        // The leading dot stops suffix collisions, so "badexample.com" is not a subdomain of
        // "example.com".
        return queryName.Length > domain.Length &&
               queryName.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string? value)
    {
        // For example, " Example.COM. " becomes "example.com", and null becomes an empty string.
        return (value ?? string.Empty).Trim().Trim('.').ToLowerInvariant();
    }
}
