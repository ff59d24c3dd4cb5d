/*
 * The standard DNS response codes from 0 (NoError) to 5 (Refused).
 */
namespace DnsServerSentinel.Core.Enums
{
    public enum DnsResponseCode : ushort
    {
        NoError = 0,
        FormatError = 1,
        ServerFailure = 2,
        NameError = 3,
        NotImplemented = 4,
        Refused = 5
    }
}
