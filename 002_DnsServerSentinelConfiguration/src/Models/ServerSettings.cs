/*
 * Server-wide listener, forwarding, cache, limit and fallback settings. The constructor gives
 * every value a default, so a config file may omit any of them. By default the server binds all
 * IPv4 interfaces on port 53 with UDP and TCP on, forwarding is off while caching is on, and
 * recursion is allowlisted to the IPv4 and IPv6 loopback addresses.
 */
namespace DnsServerSentinel.Configuration.Models;

public class ServerSettings
{
    public string BindIp { get; set; }
    public int Port { get; set; }
    public bool AutoReload { get; set; }
    public bool LoggingEnabled { get; set; }
    public bool AllowUdp { get; set; }
    public bool AllowTcp { get; set; }
    public bool AllowForwarding { get; set; }
    public bool CacheEnabled { get; set; }
    public int ForwardTimeoutMs { get; set; }
    public int MaxConcurrentForwardingQueries { get; set; }
    public int CacheMaxEntries { get; set; }
    public List<string> UpstreamServers { get; set; }
    public int MaxUdpQuerySize { get; set; }
    public int MaxTcpQuerySize { get; set; }
    public int MaxConcurrentUdpQueries { get; set; }
    public int MaxConcurrentTcpClients { get; set; }
    public int TcpIdleTimeoutMs { get; set; }
    public int MaxTcpQueriesPerConnection { get; set; }
    public int RateLimitPerMinute { get; set; }
    public int MaxTrackedRateLimitClients { get; set; }
    public List<string> RecursionAllowlist { get; set; }
    public List<string> IgnoredDomains { get; set; }
    public bool UpstreamTcpFallback { get; set; }
    public bool GlobalFallbackAEnabled { get; set; }
    public string GlobalFallbackAAddress { get; set; }
    public bool GlobalFallbackAaaaEnabled { get; set; }
    public string GlobalFallbackAaaaAddress { get; set; }
    public ServerSettings()
    {
        BindIp = "0.0.0.0";
        Port = 53;
        AutoReload = true;
        LoggingEnabled = false;
        AllowUdp = true;
        AllowTcp = true;
        AllowForwarding = false;
        CacheEnabled = true;
        ForwardTimeoutMs = 2000; // default upstream timeout
        MaxConcurrentForwardingQueries = 128;
        CacheMaxEntries = 1024;
        // Defaults to two public resolver addresses given as IP literals. When the JSON
        // deserializer sets this property, a loaded list replaces the defaults rather than merging
        // with them.
        UpstreamServers = new List<string> { "1.1.1.1", "8.8.8.8" };
        MaxUdpQuerySize = 4096;
        // 65535 is the largest size a TCP DNS message can declare, because its length prefix is
        // two bytes.
        MaxTcpQuerySize = 65535;
        MaxConcurrentUdpQueries = 256;
        MaxConcurrentTcpClients = 128;
        TcpIdleTimeoutMs = 30000;
        MaxTcpQueriesPerConnection = 100;
        RateLimitPerMinute = 0;
        MaxTrackedRateLimitClients = 10000;
        RecursionAllowlist = new List<string> { "127.0.0.1", "::1" };
        IgnoredDomains = new List<string>();
        UpstreamTcpFallback = true;
        GlobalFallbackAEnabled = false;
        GlobalFallbackAAddress = "127.0.0.1";
        GlobalFallbackAaaaEnabled = false;
        GlobalFallbackAaaaAddress = "::1";
    }
}
