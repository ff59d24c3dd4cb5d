/*
 * The outcome of a resolution: a success flag and a response code starting at NoError. It also has
 * answer, authority and additional lists, which all start empty so callers can add to them without
 * null checks, and IsNoData, which starts false.
 */
using DnsServerSentinel.Core.Enums;

namespace DnsServerSentinel.Core.Models
{
    public class DnsResolveResult
    {
        public bool Success { get; set; }
        public bool IsNoData { get; set; }
        public DnsResponseCode ResponseCode { get; set; }
        public List<DnsAnswer> Answers { get; set; }
        public List<DnsAnswer> Authorities { get; set; }
        public List<DnsAnswer> Additionals { get; set; }

        public DnsResolveResult()
        {
            Answers = new List<DnsAnswer>();
            Authorities = new List<DnsAnswer>();
            Additionals = new List<DnsAnswer>();
            ResponseCode = DnsResponseCode.NoError;
            IsNoData = false;
        }
    }
}
