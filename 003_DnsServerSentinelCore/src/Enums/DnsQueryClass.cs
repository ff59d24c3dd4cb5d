/*
 * DNS class values; only Internet (IN, value 1) is defined.
 */
namespace DnsServerSentinel.Core.Enums
{
    public enum DnsQueryClass : ushort
    {
        IN = 1
    }
}
