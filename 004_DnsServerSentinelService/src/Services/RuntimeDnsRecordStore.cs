/*
 * Holds the current record set as one InMemoryDnsRecordStore reference. Lookups read that
 * reference once and query it, and ReplaceAll swaps in a newly built store, so a lookup sees
 * either the whole old record set or the whole new one. It starts empty, so every lookup finds
 * nothing until the first ReplaceAll.
 */
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Resolvers;

namespace DnsServerSentinel.Service.Services;

public class RuntimeDnsRecordStore : IDnsRecordStore
{
    private InMemoryDnsRecordStore _innerStore;

    public RuntimeDnsRecordStore()
    {
        _innerStore = new InMemoryDnsRecordStore(Array.Empty<DnsRecord>());
    }

    public List<DnsRecord> GetRecordsByName(string name)
    {
        // Read the reference once so this lookup works against one snapshot even if ReplaceAll
        // runs at the same time.
        var currentStore = Volatile.Read(ref _innerStore);

        return currentStore.GetRecordsByName(name);
    }

    public List<DnsRecord> GetAuthorityRecordsForName(string name)
    {
        var currentStore = Volatile.Read(ref _innerStore);

        return currentStore.GetAuthorityRecordsForName(name);
    }

    public bool IsAuthoritativeForName(string name)
    {
        var currentStore = Volatile.Read(ref _innerStore);

        return currentStore.IsAuthoritativeForName(name);
    }

    public void ReplaceAll(IEnumerable<DnsRecord> records)
    {
        // The new store is fully built before it is published, so readers never see it
        // half-filled.
        Volatile.Write(ref _innerStore, new InMemoryDnsRecordStore(records));
    }

    public void ReplaceAll(IEnumerable<DnsZone> zones)
    {
        Volatile.Write(ref _innerStore, new InMemoryDnsRecordStore(zones));
    }
}
