/*
 * Serves DNS records from zones that are indexed once, at construction. Each zone gets a
 * case-insensitive name-to-records map, a wildcard map, a longest-first list of wildcard names and
 * its apex SOA records. A lookup picks the longest zone name containing the query name, tries an
 * exact name match, and only then falls back to the most specific single-label wildcard. Records
 * are cloned both on the way in and on the way out, so callers cannot alter the index. Nothing
 * changes the index after construction, and both ReplaceAll overloads throw.
 */
using System.Linq;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Services;

namespace DnsServerSentinel.Core.Resolvers
{
    public class InMemoryDnsRecordStore : IDnsRecordStore
    {
        /// <summary>
        /// Ordered by zone name length, longest first, so the first zone in the list that contains
        /// a name is its most specific enclosing zone.
        /// </summary>
        private readonly List<IndexedZone> _zonesBySpecificity;

        /// <summary>
        /// Puts all records in a single zone named ".", which every non-blank name falls inside;
        /// with no non-null records there is no zone, and the store answers for nothing.
        /// </summary>
        public InMemoryDnsRecordStore(IEnumerable<DnsRecord> records)
            : this(CreateSingleZone(records))
        {
        }

        public InMemoryDnsRecordStore(IEnumerable<DnsZone> zones)
        {
            // Null zones are skipped. OrderByDescending is stable, so zones of equal name length
            // keep their input order, and of two zones with the same name the first one given
            // always wins.
            _zonesBySpecificity = zones != null
                ? zones
                    .Where(x => x != null)
                    .Select(BuildIndexedZone)
                    .OrderByDescending(x => x.Name.Length)
                    .ToList()
                : new List<IndexedZone>();
        }

        public bool IsAuthoritativeForName(string name)
        {
            return FindBestMatchingZone(name) != null;
        }

        /// <summary>
        /// Returns copies of every record at the exact name, whatever its type, and tries wildcards
        /// only when the name has no exact entry at all; filtering by type is left to the caller.
        /// </summary>
        public List<DnsRecord> GetRecordsByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return new List<DnsRecord>();
            }

            var normalizedName = DnsNameHelper.Normalize(name);
            var zone = FindBestMatchingZone(normalizedName);
            if (zone == null)
            {
                return new List<DnsRecord>();
            }

            List<DnsRecord> exactRecords;
            if (zone.RecordsByName.TryGetValue(normalizedName, out exactRecords))
            {
                return CloneRecords(exactRecords);
            }

            return GetWildcardRecords(zone, normalizedName);
        }

        /// <summary>
        /// Returns copies of the apex SOA records of the best matching zone, or an empty list when
        /// no zone contains the name or the zone has no apex SOA.
        /// </summary>
        public List<DnsRecord> GetAuthorityRecordsForName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return new List<DnsRecord>();
            }

            var zone = FindBestMatchingZone(name);
            if (zone != null)
            {
                return CloneRecords(zone.AuthorityRecords);
            }

            return new List<DnsRecord>();
        }

        /// <summary>
        /// Both overloads always throw, because the index is built only in the constructor; new
        /// data needs a new store instance.
        /// </summary>
        public void ReplaceAll(IEnumerable<DnsRecord> records)
        {
            throw new NotSupportedException("InMemoryDnsRecordStore is immutable. Create a new instance instead.");
        }

        public void ReplaceAll(IEnumerable<DnsZone> zones)
        {
            throw new NotSupportedException("InMemoryDnsRecordStore is immutable. Create a new instance instead.");
        }

        /// <summary>
        /// Linear scan that relies on the longest-first order: zones example.com and
        /// sub.example.com both contain a.sub.example.com, but sub.example.com is reached first.
        /// </summary>
        private IndexedZone FindBestMatchingZone(string name)
        {
            var normalizedName = DnsNameHelper.Normalize(name);

            for (int i = 0; i < _zonesBySpecificity.Count; i++)
            {
                var zone = _zonesBySpecificity[i];
                if (IsNameInZone(normalizedName, zone.Name))
                {
                    return zone;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds one zone's tables in a single pass over its records, dropping null records and
        /// records with blank names and normalizing each name; name keys compare
        /// case-insensitively.
        /// </summary>
        private static IndexedZone BuildIndexedZone(DnsZone zone)
        {
            var normalizedZoneName = DnsNameHelper.Normalize(zone.Name);
            var recordsByName = new Dictionary<string, List<DnsRecord>>(StringComparer.OrdinalIgnoreCase);
            var wildcardRecordsByName = new Dictionary<string, List<DnsRecord>>(StringComparer.OrdinalIgnoreCase);
            var wildcardNamesBySpecificity = new List<string>();
            var authorityRecords = new List<DnsRecord>();

            foreach (var record in zone.Records ?? Enumerable.Empty<DnsRecord>())
            {
                if (record == null || string.IsNullOrWhiteSpace(record.Name))
                {
                    continue;
                }

                var clone = CloneRecord(record);
                clone.Name = DnsNameHelper.Normalize(record.Name);

                AddRecord(recordsByName, clone.Name, clone);

                // Only an SOA whose name equals the zone apex counts as an authority record; an
                // SOA deeper in the zone stays only in the name map.
                if (clone.Type == Enums.DnsRecordType.SOA &&
                    string.Equals(clone.Name, normalizedZoneName, StringComparison.OrdinalIgnoreCase))
                {
                    authorityRecords.Add(CloneRecord(clone));
                }

                // Wildcard records also stay in the exact map, so a query for the literal name
                // "*.example.com" matches them directly.
                if (clone.Name.StartsWith("*.", StringComparison.Ordinal))
                {
                    // Each wildcard name enters the ordered list once, however many records share
                    // it.
                    var wasFirstOccurrence = !wildcardRecordsByName.ContainsKey(clone.Name);
                    AddRecord(wildcardRecordsByName, clone.Name, clone);
                    if (wasFirstOccurrence)
                    {
                        wildcardNamesBySpecificity.Add(clone.Name);
                    }
                }
            }

            // Longest wildcard first, so for x.b.example.com the name *.b.example.com is tried
            // before *.example.com.
            wildcardNamesBySpecificity.Sort((first, second) => second.Length.CompareTo(first.Length));

            return new IndexedZone
            {
                Name = normalizedZoneName,
                RecordsByName = recordsByName,
                WildcardRecordsByName = wildcardRecordsByName,
                WildcardNamesBySpecificity = wildcardNamesBySpecificity,
                AuthorityRecords = authorityRecords
            };
        }

        /// <summary>
        /// Returns copies of the records of the first, and therefore longest, wildcard that covers
        /// the name, renamed to the queried name; empty when no wildcard fits.
        /// </summary>
        private static List<DnsRecord> GetWildcardRecords(IndexedZone zone, string normalizedName)
        {
            for (int i = 0; i < zone.WildcardNamesBySpecificity.Count; i++)
            {
                var wildcardName = zone.WildcardNamesBySpecificity[i];
                var wildcardSuffix = wildcardName.Substring(1); // ".example.com"
                if (!normalizedName.EndsWith(wildcardSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // With *.example.com, the name foo.example.com leaves prefix "foo" and matches,
                // while a.b.example.com leaves "a.b" and is skipped, so a wildcard stands for
                // exactly one label. The apex example.com never matches, because it lacks the
                // suffix's leading dot.
                var prefix = normalizedName.Substring(0, normalizedName.Length - wildcardSuffix.Length);
                if (string.IsNullOrWhiteSpace(prefix) || prefix.Contains('.'))
                {
                    continue;
                }

                var source = zone.WildcardRecordsByName[wildcardName];
                var clones = new List<DnsRecord>(source.Count);
                for (int j = 0; j < source.Count; j++)
                {
                    var clone = CloneRecord(source[j]);
                    clone.Name = normalizedName;
                    clones.Add(clone);
                }

                return clones;
            }

            return new List<DnsRecord>();
        }

        private static bool IsNameInZone(string normalizedName, string zoneName)
        {
            // The root zone contains every non-blank name. BuildIndexedZone normalises "." to "".
            if (zoneName.Length == 0)
            {
                return !string.IsNullOrWhiteSpace(normalizedName);
            }

            // A zone name that is non-empty but only whitespace contains nothing.
            if (string.IsNullOrWhiteSpace(normalizedName) || string.IsNullOrWhiteSpace(zoneName))
            {
                return false;
            }

            // The dot before the zone name keeps badexample.com from counting as inside
            // example.com.
            return string.Equals(normalizedName, zoneName, StringComparison.OrdinalIgnoreCase) ||
                   normalizedName.EndsWith("." + zoneName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Appends a copy of the record under its name, creating the list on first use.
        /// </summary>
        private static void AddRecord(
            Dictionary<string, List<DnsRecord>> recordsByName,
            string name,
            DnsRecord record)
        {
            List<DnsRecord> storedRecords;
            if (!recordsByName.TryGetValue(name, out storedRecords))
            {
                storedRecords = new List<DnsRecord>();
                recordsByName[name] = storedRecords;
            }

            storedRecords.Add(CloneRecord(record));
        }

        private static List<DnsRecord> CloneRecords(List<DnsRecord> records)
        {
            var clones = new List<DnsRecord>(records.Count);
            for (int i = 0; i < records.Count; i++)
            {
                clones.Add(CloneRecord(records[i]));
            }

            return clones;
        }

        /// <summary>
        /// Copies all four properties into a new record, so the index and the objects callers hold
        /// never share an instance.
        /// </summary>
        private static DnsRecord CloneRecord(DnsRecord record)
        {
            return new DnsRecord
            {
                Name = record.Name,
                Type = record.Type,
                Value = record.Value,
                Ttl = record.Ttl
            };
        }

        /// <summary>
        /// Drops null records and returns no zone at all when nothing remains, rather than an empty
        /// root zone.
        /// </summary>
        private static IEnumerable<DnsZone> CreateSingleZone(IEnumerable<DnsRecord> records)
        {
            var normalizedRecords = records != null
                ? records.Where(x => x != null).ToList()
                : new List<DnsRecord>();

            if (normalizedRecords.Count == 0)
            {
                return new List<DnsZone>();
            }

            return new List<DnsZone>
            {
                new DnsZone
                {
                    Name = ".",
                    Records = normalizedRecords
                }
            };
        }

        /// <summary>
        /// One zone's precomputed lookup tables; the class fills them once while indexing and only
        /// reads them afterwards.
        /// </summary>
        private sealed class IndexedZone
        {
            public string Name { get; set; } = string.Empty;
            public Dictionary<string, List<DnsRecord>> RecordsByName { get; set; } = new Dictionary<string, List<DnsRecord>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, List<DnsRecord>> WildcardRecordsByName { get; set; } = new Dictionary<string, List<DnsRecord>>(StringComparer.OrdinalIgnoreCase);
            public List<string> WildcardNamesBySpecificity { get; set; } = new List<string>();
            public List<DnsRecord> AuthorityRecords { get; set; } = new List<DnsRecord>();
        }
    }
}
