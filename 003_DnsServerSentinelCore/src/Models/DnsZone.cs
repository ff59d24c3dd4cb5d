/*
 * A named zone and its record list, both starting empty rather than null.
 */
namespace DnsServerSentinel.Core.Models
{
    public class DnsZone
    {
        public string Name { get; set; }
        public List<DnsRecord> Records { get; set; }

        public DnsZone()
        {
            Name = string.Empty;
            Records = new List<DnsRecord>();
        }
    }
}
