/*
 * Checks a loaded DNS server configuration and throws at the first problem found:
 * ArgumentNullException for a null config, and InvalidOperationException for every other problem.
 * Validate checks the server settings first, then each zone, then duplicate zone names. Within a
 * zone, the SOA and name-server metadata are checked, then every record, then duplicate records.
 * Records and metadata become DnsRecord objects, with owner names and embedded domain names
 * expanded against the zone by ExpandName. They are then passed to DnsRecordValidator, so relative
 * and absolute spellings are checked and compared in one form.
 */
using DnsServerSentinel.Configuration.Models;
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Services;
using DnsServerSentinel.Core.Validation;
using System;
using System.Linq;
using System.Net;

namespace DnsServerSentinel.Configuration.Validation;

public static class DnsServerConfigValidator
{
    public static void Validate(DnsServerConfig config)
    {
        if (config == null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        ValidateServerSettings(config.ServerSettings);

        if (config.Zones == null)
        {
            throw new InvalidOperationException("Zones collection cannot be null.");
        }

        for (var zoneIndex = 0; zoneIndex < config.Zones.Count; zoneIndex++)
        {
            ValidateZone(config.Zones[zoneIndex], zoneIndex);
        }

        // This runs after every zone has passed ValidateZone, so no null zone reaches here. Zones
        // whose names give the same DnsNameHelper.Normalize key count as duplicates, and blank
        // keys are ignored.
        var duplicateZones = config.Zones
            .Where(x => x != null)
            .GroupBy(x => DnsNameHelper.Normalize(x.Name))
            .Where(g => !string.IsNullOrWhiteSpace(g.Key) && g.Count() > 1)
            .Select(g => g.Key)
            .ToList();

        if (duplicateZones.Count > 0)
        {
            throw new InvalidOperationException("Duplicate DNS zones were found.");
        }
    }

    public static void ValidateServerSettings(ServerSettings settings)
    {
        if (settings == null)
        {
            throw new InvalidOperationException("Server settings are required.");
        }

        if (string.IsNullOrWhiteSpace(settings.BindIp))
        {
            throw new InvalidOperationException("Bind IP is required.");
        }

        if (!IPAddress.TryParse(settings.BindIp.Trim(), out _))
        {
            throw new InvalidOperationException("Bind IP is invalid.");
        }

        // Only the port has an upper bound, 1..65535; the limits below reject only negatives, so 0
        // passes them.
        if (settings.Port <= 0 || settings.Port > 65535)
        {
            throw new InvalidOperationException("Port must be between 1 and 65535.");
        }

        if (!settings.AllowUdp && !settings.AllowTcp)
        {
            throw new InvalidOperationException("At least one protocol must be enabled.");
        }

        if (settings.ForwardTimeoutMs < 0)
        {
            throw new InvalidOperationException("Forward timeout cannot be negative.");
        }

        if (settings.MaxConcurrentForwardingQueries < 0)
        {
            throw new InvalidOperationException("Max concurrent forwarding queries cannot be negative.");
        }

        if (settings.CacheMaxEntries < 0)
        {
            throw new InvalidOperationException("Cache max entries cannot be negative.");
        }

        if (settings.MaxUdpQuerySize < 0 || settings.MaxTcpQuerySize < 0)
        {
            throw new InvalidOperationException("Max DNS query sizes cannot be negative.");
        }

        if (settings.MaxConcurrentUdpQueries < 0)
        {
            throw new InvalidOperationException("Max concurrent UDP queries cannot be negative.");
        }

        if (settings.MaxConcurrentTcpClients < 0)
        {
            throw new InvalidOperationException("Max concurrent TCP clients cannot be negative.");
        }

        if (settings.TcpIdleTimeoutMs < 0)
        {
            throw new InvalidOperationException("TCP idle timeout cannot be negative.");
        }

        if (settings.MaxTcpQueriesPerConnection < 0)
        {
            throw new InvalidOperationException("Max TCP queries per connection cannot be negative.");
        }

        if (settings.RateLimitPerMinute < 0)
        {
            throw new InvalidOperationException("Rate limit cannot be negative.");
        }

        if (settings.MaxTrackedRateLimitClients < 0)
        {
            throw new InvalidOperationException("Max tracked rate limit clients cannot be negative.");
        }

        // A null list is allowed, and each entry must pass IsValidIgnoredDomain. The first bad
        // entry is named in the message.
        if (settings.IgnoredDomains != null)
        {
            for (var i = 0; i < settings.IgnoredDomains.Count; i++)
            {
                if (!IsValidIgnoredDomain(settings.IgnoredDomains[i]))
                {
                    throw new InvalidOperationException($"Ignored domain is invalid: {settings.IgnoredDomains[i]}");
                }
            }
        }

        // Upstream servers are required only when forwarding is on, and here entries are only
        // checked for being non-blank.
        if (settings.AllowForwarding)
        {
            if (settings.UpstreamServers == null || settings.UpstreamServers.Count == 0)
            {
                throw new InvalidOperationException("At least one upstream DNS server is required when forwarding is enabled.");
            }

            for (var i = 0; i < settings.UpstreamServers.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(settings.UpstreamServers[i]))
                {
                    throw new InvalidOperationException("Upstream DNS server entries cannot be empty.");
                }
            }
        }
    }

    /// <summary>
    /// Order matters: the zone name, then the SOA and name servers, then every record, and only
    /// then duplicates. A bad record type therefore throws from ValidateRecord before the duplicate
    /// key rebuilds it.
    /// </summary>
    public static void ValidateZone(DnsZoneConfig zone, int zoneIndex)
    {
        if (zone == null)
        {
            throw new InvalidOperationException($"Zone at index {zoneIndex} is null.");
        }

        if (string.IsNullOrWhiteSpace(zone.Name))
        {
            throw new InvalidOperationException("Zone name is required.");
        }

        DnsRecordValidator.ValidateHostName(zone.Name);

        if (zone.Records == null)
        {
            throw new InvalidOperationException("Zone records collection cannot be null.");
        }

        ValidateZoneMetadata(zone);

        for (var recordIndex = 0; recordIndex < zone.Records.Count; recordIndex++)
        {
            ValidateRecord(zone.Records[recordIndex], zoneIndex, recordIndex, zone.Name);
        }

        // The key joins the lower-cased expanded owner name, the trimmed upper-cased type and the
        // lower-cased normalized value. For example, in zone "Example.com.", two CNAME records at
        // "@" with values " @ " and "@" both give "example.com|CNAME|example.com".
        var duplicateRecords = zone.Records
            .Where(x => x != null)
            .GroupBy(x => $"{ExpandName(x.Name, zone.Name).ToLowerInvariant()}|{(x.Type ?? string.Empty).Trim().ToUpperInvariant()}|{NormalizeDuplicateValue(x.Type, x.Value, zone.Name).ToLowerInvariant()}")
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();

        if (duplicateRecords.Count > 0)
        {
            throw new InvalidOperationException($"Duplicate DNS records were found in zone '{zone.Name}'.");
        }
    }

    public static void ValidateRecord(DnsRecordConfig record, int zoneIndex, int recordIndex, string zoneName)
    {
        if (record == null)
        {
            throw new InvalidOperationException($"Record at zone index {zoneIndex}, record index {recordIndex} is null.");
        }

        var recordType = ParseRecordType(record.Type);

        // Name and value are expanded against the zone before validation, so the validator sees
        // only the expanded forms; the configured TTL is passed unchanged.
        DnsRecordValidator.Validate(new DnsRecord
        {
            Name = ExpandName(record.Name, zoneName),
            Type = recordType,
            Value = NormalizeRecordValue(recordType, record.Value, zoneName),
            Ttl = record.Ttl
        });
    }

    /// <summary>
    /// A blank type defaults to A. Parsing ignores case and surrounding spaces, and ANY is refused
    /// because it is a query-only type.
    /// </summary>
    private static DnsRecordType ParseRecordType(string? type)
    {
        if (string.IsNullOrWhiteSpace(type))
        {
            return DnsRecordType.A;
        }

        if (Enum.TryParse(type.Trim(), true, out DnsRecordType parsedType))
        {
            if (parsedType == DnsRecordType.ANY)
            {
                throw new InvalidOperationException("ANY is a DNS query type and cannot be configured as a record.");
            }

            return parsedType;
        }

        throw new InvalidOperationException($"Unsupported DNS record type: {type}");
    }

    /// <summary>
    /// The value is trimmed first. For types whose value holds domain names, it is parsed into
    /// parts and rebuilt with those names expanded, so MX "10 @" in zone example.com becomes "10
    /// example.com". Other types return the trimmed text unchanged.
    /// </summary>
    private static string NormalizeRecordValue(DnsRecordType recordType, string? value, string zoneName)
    {
        var normalizedValue = value?.Trim() ?? string.Empty;

        if (recordType == DnsRecordType.NS || recordType == DnsRecordType.CNAME || recordType == DnsRecordType.PTR)
        {
            return ExpandName(normalizedValue, zoneName);
        }

        if (recordType == DnsRecordType.SOA)
        {
            DnsRecordValidator.ParseSoaValue(normalizedValue, out var mname, out var rname, out var serial, out var refresh, out var retry, out var expire, out var minimum);
            return $"{ExpandName(mname, zoneName)} {ExpandName(rname, zoneName)} {serial} {refresh} {retry} {expire} {minimum}";
        }

        if (recordType == DnsRecordType.MX)
        {
            DnsRecordValidator.ParseMxValue(normalizedValue, out var preference, out var exchange);
            return $"{preference} {ExpandName(exchange, zoneName)}";
        }

        if (recordType == DnsRecordType.SRV)
        {
            DnsRecordValidator.ParseSrvValue(normalizedValue, out var priority, out var weight, out var port, out var target);
            return $"{priority} {weight} {port} {ExpandName(target, zoneName)}";
        }

        if (recordType == DnsRecordType.NAPTR)
        {
            DnsRecordValidator.ParseNaptrValue(normalizedValue, out var order, out var preference, out var flags, out var service, out var regexp, out var replacement);
            // A replacement of "." means no replacement in NAPTR and is kept literally, not
            // expanded.
            var expandedReplacement = replacement == "." ? "." : ExpandName(replacement, zoneName);
            return $"{order} {preference} \"{flags}\" \"{service}\" \"{regexp}\" {expandedReplacement}";
        }

        if (recordType == DnsRecordType.NSEC)
        {
            DnsRecordValidator.ParseNsecValue(normalizedValue, out var nextDomainName, out var typeBitmaps);
            // Type bitmap entries are re-joined with single spaces.
            return $"{ExpandName(nextDomainName, zoneName)} {string.Join(" ", typeBitmaps)}";
        }

        if (recordType == DnsRecordType.RRSIG)
        {
            DnsRecordValidator.ParseRrsigValue(
                normalizedValue,
                out var typeCovered,
                out var algorithm,
                out var labels,
                out var originalTtl,
                out var expiration,
                out var inception,
                out var keyTag,
                out var signerName,
                out var signature);

            // The signature is re-emitted as Base64 from the parsed bytes, so the text reflects
            // the decoded bytes rather than the input spelling.
            return $"{typeCovered} {algorithm} {labels} {originalTtl} {expiration} {inception} {keyTag} {ExpandName(signerName, zoneName)} {Convert.ToBase64String(signature)}";
        }

        return normalizedValue;
    }

    /// <summary>
    /// This is used only for the duplicate key. By then ValidateRecord has already parsed every
    /// record's type, so this parse does not throw.
    /// </summary>
    private static string NormalizeDuplicateValue(string? recordTypeText, string? value, string zoneName)
    {
        var recordType = ParseRecordType(recordTypeText);
        return NormalizeRecordValue(recordType, value, zoneName);
    }

    /// <summary>
    /// The rules apply in order. A blank name gives "". "@" gives the zone name with spaces and
    /// dots trimmed, lower-cased. A name ending in "." is returned normalized without a suffix, and
    /// so is any name when there is no zone. A name that already equals the zone or ends in ".zone"
    /// is kept. Any other name gets ".zone" appended.
    /// </summary>
    private static string ExpandName(string? name, string? zoneName)
    {
        var value = name?.Trim() ?? string.Empty;
        var normalizedZoneName = zoneName?.Trim().Trim('.').ToLowerInvariant() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (value == "@")
        {
            return normalizedZoneName;
        }

        // This is tested on the raw text before DnsNameHelper.Normalize runs, so the trailing dot
        // still marks the name as absolute.
        var wasFullyQualified = value.EndsWith(".", StringComparison.Ordinal);
        value = DnsNameHelper.Normalize(value);

        if (string.IsNullOrWhiteSpace(normalizedZoneName) || wasFullyQualified)
        {
            return value;
        }

        // Case is ignored here. The leading dot in the suffix test means "badexample.com" is not
        // taken as inside zone "example.com", so it gets the zone appended.
        if (string.Equals(value, normalizedZoneName, StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith("." + normalizedZoneName, StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        return $"{value}.{normalizedZoneName}";
    }

    /// <summary>
    /// SOA settings are validated only when a primary name server or mailbox is given. Timer values
    /// below 0 are raised to 0 and a TTL of 0 or less becomes 60; the serial is used as is.
    /// </summary>
    private static void ValidateZoneMetadata(DnsZoneConfig zone)
    {
        if (zone.Soa != null && HasSoaValues(zone.Soa))
        {
            var soaRecord = new DnsRecord
            {
                Name = ExpandName("@", zone.Name),
                Type = DnsRecordType.SOA,
                Value = $"{ExpandName(zone.Soa.PrimaryNameServer, zone.Name)} {ExpandName(zone.Soa.ResponsibleMailbox, zone.Name)} {zone.Soa.Serial} {Math.Max(0, zone.Soa.Refresh)} {Math.Max(0, zone.Soa.Retry)} {Math.Max(0, zone.Soa.Expire)} {Math.Max(0, zone.Soa.MinimumTtl)}",
                Ttl = zone.Soa.Ttl <= 0 ? 60 : zone.Soa.Ttl
            };

            DnsRecordValidator.Validate(soaRecord);
        }

        // The list itself must exist, but blank entries are skipped. Each other entry is checked
        // as an NS record at the zone apex, using the SOA TTL when it is positive and 60
        // otherwise.
        if (zone.NameServers == null)
        {
            throw new InvalidOperationException("Zone name servers collection cannot be null.");
        }

        for (var nameServerIndex = 0; nameServerIndex < zone.NameServers.Count; nameServerIndex++)
        {
            var nameServer = zone.NameServers[nameServerIndex];

            if (string.IsNullOrWhiteSpace(nameServer))
            {
                continue;
            }

            var nsRecord = new DnsRecord
            {
                Name = ExpandName("@", zone.Name),
                Type = DnsRecordType.NS,
                Value = ExpandName(nameServer, zone.Name),
                Ttl = zone.Soa?.Ttl > 0 ? zone.Soa.Ttl : 60
            };

            DnsRecordValidator.Validate(nsRecord);
        }
    }

    private static bool HasSoaValues(SoaSettings soa)
    {
        return !string.IsNullOrWhiteSpace(soa.PrimaryNameServer) ||
               !string.IsNullOrWhiteSpace(soa.ResponsibleMailbox);
    }

    /// <summary>
    /// Spaces and outer dots are trimmed, then one leading "*." wildcard is removed before the
    /// host-name check, so "*.ads.example." is checked as "ads.example". Any exception from the
    /// check becomes false.
    /// </summary>
    private static bool IsValidIgnoredDomain(string? value)
    {
        var domain = (value ?? string.Empty).Trim().Trim('.');

        if (domain.StartsWith("*.", StringComparison.Ordinal))
        {
            domain = domain.Substring(2);
        }

        // Blank input, or input made only of dots such as ".", ends up empty and is rejected.
        if (string.IsNullOrWhiteSpace(domain))
        {
            return false;
        }

        try
        {
            DnsRecordValidator.ValidateHostName(domain);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
