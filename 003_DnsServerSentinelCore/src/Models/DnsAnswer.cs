/*
 * One resource record in wire form: owner name, type, class, TTL and raw data bytes. New instances
 * default to class IN, a 60-second TTL and empty data.
 */
using DnsServerSentinel.Core.Enums;

namespace DnsServerSentinel.Core.Models
{
    public class DnsAnswer
    {
        public string Name { get; set; }
        public DnsRecordType Type { get; set; }
        public DnsQueryClass Class { get; set; }
        public int Ttl { get; set; }
        public byte[] Data { get; set; }

        public DnsAnswer()
        {
            Name = string.Empty;
            Class = DnsQueryClass.IN;
            Data = Array.Empty<byte>();
            Ttl = 60;
        }
    }
}
