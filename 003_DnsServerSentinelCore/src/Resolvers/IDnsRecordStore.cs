/*
 * Lookup contract for resolvers: whether a zone covers a name, the records at a name, and the
 * authority records of its zone.
 */
using DnsServerSentinel.Core.Models;

namespace DnsServerSentinel.Core.Resolvers
{
    public interface IDnsRecordStore
    {
        bool IsAuthoritativeForName(string name);

        List<DnsRecord> GetRecordsByName(string name);

        List<DnsRecord> GetAuthorityRecordsForName(string name);
    }
}
