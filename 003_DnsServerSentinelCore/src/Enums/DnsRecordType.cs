namespace DnsServerSentinel.Core.Enums
{
    /// <summary>
    /// The numbers are the wire type codes. ANY is a query-only type and is not stored.
    /// </summary>
    public enum DnsRecordType : ushort
    {
        Unknown = 0,
        A = 1,
        NS = 2,
        CNAME = 5,
        SOA = 6,
        PTR = 12,
        MX = 15,
        TXT = 16,
        AAAA = 28,
        SRV = 33,
        OPT = 41,
        NAPTR = 35,   // ← Necessário para ENUM
        DS = 43,      // ← Suporte a DNSSEC
        RRSIG = 46,   // ← Suporte a DNSSEC
        NSEC = 47,    // ← Suporte a DNSSEC
        DNSKEY = 48,  // ← Suporte a DNSSEC
        CAA = 257,    // ← Suporte a Certificate Authority Authorization
        ANY = 255
    }
}
