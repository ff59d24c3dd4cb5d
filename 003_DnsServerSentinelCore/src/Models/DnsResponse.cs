/*
 * A DNS response message: transaction id, the authoritative, truncated and recursion-available
 * flags, response code, and EDNS presence with its UDP payload size. The four sections are
 * separate lists. The constructor starts every list empty, the code at NoError and the payload
 * size at 512, the classic DNS-over-UDP message limit.
 */
using DnsServerSentinel.Core.Enums;

namespace DnsServerSentinel.Core.Models
{
    public class DnsResponse
    {
        public ushort TransactionId { get; set; }
        public bool IsAuthoritativeAnswer { get; set; }
        public bool IsTruncated { get; set; }
        public bool IsRecursionAvailable { get; set; }
        public DnsResponseCode ResponseCode { get; set; }
        public bool HasEdns { get; set; }
        public ushort UdpPayloadSize { get; set; }

        public List<DnsQuestion> Questions { get; set; }
        public List<DnsAnswer> Answers { get; set; }
        public List<DnsAnswer> Authorities { get; set; }
        public List<DnsAnswer> Additionals { get; set; }

        public DnsResponse()
        {
            Questions = new List<DnsQuestion>();
            Answers = new List<DnsAnswer>();
            Authorities = new List<DnsAnswer>();
            Additionals = new List<DnsAnswer>();
            UdpPayloadSize = 512;
            ResponseCode = DnsResponseCode.NoError;
        }
    }
}
