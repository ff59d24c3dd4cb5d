/*
 * A zone record in text form (name, type, string value and TTL), defaulting to empty strings and a
 * 60-second TTL.
 */
using DnsServerSentinel.Core.Enums;

namespace DnsServerSentinel.Core.Models
{
    public class DnsRecord
    {
        public string Name { get; set; }
        public DnsRecordType Type { get; set; }
        public string Value { get; set; }
        public int Ttl { get; set; }

        public DnsRecord()
        {
            Name = string.Empty;
            Value = string.Empty;
            Ttl = 60;
        }
    }
}
