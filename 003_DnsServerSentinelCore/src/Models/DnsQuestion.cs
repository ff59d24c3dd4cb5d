/*
 * One DNS question entry: queried name, record type and class, with the class defaulting to IN.
 */
using DnsServerSentinel.Core.Enums;

namespace DnsServerSentinel.Core.Models
{
    public class DnsQuestion
    {
        public string Name { get; set; }
        public DnsRecordType Type { get; set; }
        public DnsQueryClass Class { get; set; }

        public DnsQuestion()
        {
            Name = string.Empty;
            Class = DnsQueryClass.IN;
        }
    }
}
