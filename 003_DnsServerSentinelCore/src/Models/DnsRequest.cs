/*
 * A DNS query's header and questions, plus whether EDNS was present and its UDP payload size,
 * which starts at 512.
 */
namespace DnsServerSentinel.Core.Models
{
    public class DnsRequest
    {
        public DnsHeader Header { get; set; }
        public List<DnsQuestion> Questions { get; set; }
        public bool HasEdns { get; set; }
        public ushort UdpPayloadSize { get; set; }

        public DnsRequest()
        {
            Header = new DnsHeader();
            Questions = new List<DnsQuestion>();
            UdpPayloadSize = 512;
        }
    }
}
