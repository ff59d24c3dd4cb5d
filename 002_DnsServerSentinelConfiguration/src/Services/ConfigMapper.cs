/*
 * Converts between the configuration model and core DNS records. ToCoreZones walks each zone and
 * first adds SOA and NS records built from its Soa and NameServers, then every configured record.
 * Names are made fully qualified against the zone, values are rewritten so names embedded in them
 * are expanded too, and each record is passed to DnsRecordValidator. ToCoreRecords flattens those
 * zones into one list. FromCoreRecords goes the other way: it puts all records in a single zone
 * and appends trailing dots, so the names come through a later ExpandName unchanged.
 */
using DnsServerSentinel.Configuration.Models;
using DnsServerSentinel.Configuration.Validation;
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Validation;

namespace DnsServerSentinel.Configuration.Services;

public static class ConfigMapper
{
    /// <summary>
    /// Builds the zones first, so the flat list gets the same SOA and NS records and the same
    /// expansion, in zone order with metadata before configured records.
    /// </summary>
    public static List<DnsRecord> ToCoreRecords(DnsServerConfig config)
    {
        var records = new List<DnsRecord>();

        foreach (var zone in ToCoreZones(config))
        {
            records.AddRange(zone.Records);
        }

        return records;
    }

    public static List<DnsZone> ToCoreZones(DnsServerConfig config)
    {
        // A scratch list reused for every zone. It is cleared at the start of each pass and then
        // copied into the zone, so no two zones share a list instance.
        var records = new List<DnsRecord>();
        var zones = new List<DnsZone>();

        if (config == null || config.Zones == null)
        {
            return zones;
        }

        for (var zoneIndex = 0; zoneIndex < config.Zones.Count; zoneIndex++)
        {
            var zone = config.Zones[zoneIndex];
            // A zone with null Records is dropped entirely, including its SOA and name servers; a
            // zone with an empty Records list still yields its metadata records.
            if (zone == null || zone.Records == null)
            {
                continue;
            }

            records.Clear();
            AddZoneMetadataRecords(zone, records);

            for (var index = 0; index < zone.Records.Count; index++)
            {
                var zoneRecord = zone.Records[index];
                if (zoneRecord == null)
                {
                    continue;
                }

                // Throws for unsupported types and for ANY, which aborts the whole conversion
                // instead of skipping the record.
                var recordType = ParseRecordType(zoneRecord.Type);

                // Ttl is copied as given, with no default applied here, unlike the SOA and NS
                // records.
                var record = new DnsRecord
                {
                    Name = ExpandName(zoneRecord.Name, zone.Name),
                    Type = recordType,
                    Ttl = zoneRecord.Ttl
                };

                // The value is normalized after Type is parsed, because where the names sit inside
                // a value depends on the type.
                record.Value = NormalizeRecordValue(record.Type, zoneRecord.Value, zone.Name);
                DnsRecordValidator.Validate(record);

                records.Add(record);
            }

            // The zone name is stored trimmed, stripped of leading and trailing dots and
            // lower-cased: " Example.COM. " becomes "example.com", and a null name becomes empty.
            zones.Add(new DnsZone
            {
                Name = zone.Name?.Trim().Trim('.').ToLowerInvariant() ?? string.Empty,
                Records = new List<DnsRecord>(records)
            });
        }

        return zones;
    }

    /// <summary>
    /// Every record goes into one zone named "default" with no SOA or name servers. A null or empty
    /// input still yields that single empty zone. Core names are absolute, so names and targets get
    /// a trailing dot and ToCoreZones does not expand them against "default".
    /// </summary>
    public static DnsServerConfig FromCoreRecords(IEnumerable<DnsRecord> records)
    {
        var config = new DnsServerConfig();
        var zone = new DnsZoneConfig { Name = "default" };

        if (records != null)
        {
            foreach (var record in records)
            {
                if (record == null)
                {
                    continue;
                }

                // Type is written as the enum name, which ParseRecordType reads back
                // case-insensitively.
                zone.Records.Add(new DnsRecordConfig
                {
                    Name = ToAbsoluteName(record.Name),
                    Type = record.Type.ToString(),
                    Value = ToAbsoluteNames(record.Type, record.Value),
                    Ttl = record.Ttl
                });
            }
        }

        config.Zones.Add(zone);
        return config;
    }

    /// <summary>
    /// The names inside a value sit at fixed places: the whole value (NS, PTR, CNAME), the first
    /// token (NSEC), the first two (SOA), the second (MX), the fourth (SRV), the eighth (RRSIG)
    /// or the last (NAPTR, whose quoted fields may hold spaces).
    /// </summary>
    private static string ToAbsoluteNames(DnsRecordType recordType, string value)
    {
        // For example, MX "10 mail.example.com" splits into two tokens, and index 1 becomes
        // "mail.example.com.".
        var parts = (value ?? string.Empty).Split(' ');
        var nameIndexes = recordType switch
        {
            DnsRecordType.NS or DnsRecordType.PTR or DnsRecordType.CNAME or DnsRecordType.NSEC => new[] { 0 },
            DnsRecordType.SOA => new[] { 0, 1 },
            DnsRecordType.MX => new[] { 1 },
            DnsRecordType.SRV => new[] { 3 },
            DnsRecordType.RRSIG => new[] { 7 },
            DnsRecordType.NAPTR => new[] { parts.Length - 1 },
            _ => Array.Empty<int>()
        };

        // Indexes past the end are skipped, so a short or empty value is rejoined with only the
        // names it actually contains made absolute.
        foreach (var index in nameIndexes.Where(x => x < parts.Length))
        {
            parts[index] = ToAbsoluteName(parts[index]);
        }

        return string.Join(" ", parts);
    }

    private static string ToAbsoluteName(string name)
    {
        // A blank name stays as it is instead of becoming a lone dot, and a name that already ends
        // in a dot gets no second one.
        return string.IsNullOrWhiteSpace(name) || name.EndsWith(".", StringComparison.Ordinal) ? name : name + ".";
    }

    private static DnsRecordType ParseRecordType(string type)
    {
        // A missing type falls back to A, matching the DnsRecordConfig default.
        if (string.IsNullOrWhiteSpace(type))
        {
            return DnsRecordType.A;
        }

        // Matches enum names case-insensitively after trimming, so "mx" and " MX " both parse.
        if (Enum.TryParse(type.Trim(), true, out DnsRecordType parsed))
        {
            if (parsed == DnsRecordType.ANY)
            {
                throw new InvalidOperationException("ANY is a DNS query type and cannot be configured as a record.");
            }

            return parsed;
        }

        throw new InvalidOperationException("Unsupported DNS record type: " + type);
    }

    private static string NormalizeRecordValue(DnsRecordType recordType, string value, string zoneName)
    {
        // A null value becomes empty; any type not handled below is only trimmed.
        var trimmedValue = value?.Trim() ?? string.Empty;

        if (recordType == DnsRecordType.NS || recordType == DnsRecordType.PTR)
        {
            return ExpandName(trimmedValue, zoneName);
        }

        // SOA, MX, SRV, NAPTR, NSEC and RRSIG values are parsed into fields and rebuilt with
        // single spaces, and only the name fields are expanded against the zone.
        if (recordType == DnsRecordType.SOA)
        {
            DnsRecordValidator.ParseSoaValue(trimmedValue, out var mname, out var rname, out var serial, out var refresh, out var retry, out var expire, out var minimum);
            return ExpandName(mname, zoneName) + " " + ExpandName(rname, zoneName) + " " + serial + " " + refresh + " " + retry + " " + expire + " " + minimum;
        }

        if (recordType == DnsRecordType.CNAME)
        {
            return ExpandName(trimmedValue, zoneName);
        }

        if (recordType == DnsRecordType.MX)
        {
            DnsRecordValidator.ParseMxValue(trimmedValue, out var preference, out var exchange);
            // For example, "10 mail" in zone example.com becomes "10 mail.example.com".
            return preference + " " + ExpandName(exchange, zoneName);
        }

        if (recordType == DnsRecordType.SRV)
        {
            DnsRecordValidator.ParseSrvValue(trimmedValue, out var priority, out var weight, out var port, out var target);
            return priority + " " + weight + " " + port + " " + ExpandName(target, zoneName);
        }

        if (recordType == DnsRecordType.NAPTR)
        {
            DnsRecordValidator.ParseNaptrValue(trimmedValue, out var order, out var preference, out var flags, out var services, out var regex, out var replacement);
            // A lone dot means no replacement and is kept as is, because ExpandName would strip it
            // to an empty string.
            var expandedReplacement = replacement == "." ? "." : ExpandName(replacement, zoneName);
            return order + " " + preference + " \"" + flags + "\" \"" + services + "\" \"" + regex + "\" " + expandedReplacement;
        }

        if (recordType == DnsRecordType.NSEC)
        {
            DnsRecordValidator.ParseNsecValue(trimmedValue, out var nextDomainName, out var typeBitMap);
            return ExpandName(nextDomainName, zoneName) + " " + string.Join(" ", typeBitMap);
        }

        if (recordType == DnsRecordType.RRSIG)
        {
            DnsRecordValidator.ParseRrsigValue(trimmedValue, out var coveredType, out var algorithm, out var labels, out var originalTtl, out var expiration, out var inception, out var keyTag, out var signerName, out var signatureBytes);
            // The signature is re-encoded as Base64 from the parsed bytes, so its text form is
            // normalized as well.
            return coveredType + " " + algorithm + " " + labels + " " + originalTtl + " " + expiration + " " + inception + " " + keyTag + " " + ExpandName(signerName, zoneName) + " " + Convert.ToBase64String(signatureBytes);
        }

        return trimmedValue;
    }

    private static string ExpandName(string name, string zoneName)
    {
        var normalizedName = name?.Trim() ?? string.Empty;
        // The zone is trimmed, stripped of dots and lower-cased, while the name keeps its own
        // case.
        var normalizedZone = zoneName?.Trim().Trim('.').ToLowerInvariant() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            return string.Empty;
        }

        // "@" stands for the zone apex and returns the normalized zone: zone "Example.com." gives
        // "example.com".
        if (normalizedName == "@")
        {
            return normalizedZone;
        }

        // A trailing dot marks an absolute name. It is noted, then dropped, and the zone is not
        // appended: "ns1.other.net." gives "ns1.other.net". With no zone, every name is returned
        // as is.
        var endsWithDot = normalizedName.EndsWith(".", StringComparison.Ordinal);
        normalizedName = normalizedName.Trim('.');

        if (string.IsNullOrWhiteSpace(normalizedZone) || endsWithDot)
        {
            return normalizedName;
        }

        if (string.Equals(normalizedName, normalizedZone, StringComparison.OrdinalIgnoreCase)
            || normalizedName.EndsWith("." + normalizedZone, StringComparison.OrdinalIgnoreCase))
        {
            return normalizedName;
        }

        return normalizedName + "." + normalizedZone;
    }

    /// <summary>
    /// Adds the SOA record, if there is one, then one NS record for each non-blank NameServers
    /// entry, all at the zone apex; each record is validated on its own before it is added.
    /// </summary>
    private static void AddZoneMetadataRecords(DnsZoneConfig zone, List<DnsRecord> records)
    {
        var apexName = ExpandName("@", zone.Name);

        if (zone.Soa != null && HasSoaValues(zone.Soa))
        {
            // Negative timers are clamped to zero; the serial is unsigned and needs no clamp.
            var soaValue = ExpandName(zone.Soa.PrimaryNameServer, zone.Name)
                + " " + ExpandName(zone.Soa.ResponsibleMailbox, zone.Name)
                + " " + zone.Soa.Serial
                + " " + Math.Max(0, zone.Soa.Refresh)
                + " " + Math.Max(0, zone.Soa.Retry)
                + " " + Math.Max(0, zone.Soa.Expire)
                + " " + Math.Max(0, zone.Soa.MinimumTtl);

            // A TTL of zero or less falls back to 60.
            var soaRecord = new DnsRecord
            {
                Name = apexName,
                Type = DnsRecordType.SOA,
                Value = soaValue,
                Ttl = zone.Soa.Ttl <= 0 ? 60 : zone.Soa.Ttl
            };

            DnsRecordValidator.Validate(soaRecord);
            records.Add(soaRecord);
        }

        if (zone.NameServers == null)
        {
            return;
        }

        for (var index = 0; index < zone.NameServers.Count; index++)
        {
            var nameServer = zone.NameServers[index];
            if (string.IsNullOrWhiteSpace(nameServer))
            {
                continue;
            }

            // NS records take the SOA TTL when Soa is set and its TTL is positive, even if no SOA
            // record was emitted; otherwise they use 60.
            var record = new DnsRecord
            {
                Name = apexName,
                Type = DnsRecordType.NS,
                Value = ExpandName(nameServer, zone.Name),
                Ttl = zone.Soa?.Ttl > 0 ? zone.Soa.Ttl : 60
            };

            DnsRecordValidator.Validate(record);
            records.Add(record);
        }
    }

    /// <summary>
    /// An SOA counts as present when either name field is filled; the numeric fields alone never
    /// produce one.
    /// </summary>
    private static bool HasSoaValues(SoaSettings soa)
    {
        return !string.IsNullOrWhiteSpace(soa.PrimaryNameServer)
            || !string.IsNullOrWhiteSpace(soa.ResponsibleMailbox);
    }
}
