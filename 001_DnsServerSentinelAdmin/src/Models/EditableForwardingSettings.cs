namespace DnsServerSentinel.Admin.Models;

/// <summary>
/// The forwarding, cache, limit and fallback values of ServerSettings as the settings windows
/// edit them, each list as one text; defaults as ServerSettings.
/// </summary>
public class EditableForwardingSettings
{
    public bool AllowForwarding { get; set; }
    public bool CacheEnabled { get; set; } = true;
    public int ForwardTimeoutMs { get; set; } = 2000;
    public int MaxConcurrentForwardingQueries { get; set; } = 128;
    public int CacheMaxEntries { get; set; } = 1024;
    public string UpstreamServersText { get; set; } = "1.1.1.1" + Environment.NewLine + "8.8.8.8";
    public int MaxUdpQuerySize { get; set; } = 4096;
    public int MaxTcpQuerySize { get; set; } = 65535;
    public int MaxConcurrentUdpQueries { get; set; } = 256;
    public int MaxConcurrentTcpClients { get; set; } = 128;
    public int TcpIdleTimeoutMs { get; set; } = 30000;
    public int MaxTcpQueriesPerConnection { get; set; } = 100;
    public int RateLimitPerMinute { get; set; }
    public int MaxTrackedRateLimitClients { get; set; } = 10000;
    public string RecursionAllowlistText { get; set; } = "127.0.0.1" + Environment.NewLine + "::1";
    public string IgnoredDomainsText { get; set; } = string.Empty;
    public bool UpstreamTcpFallback { get; set; } = true;
    public bool GlobalFallbackAEnabled { get; set; }
    public string GlobalFallbackAAddress { get; set; } = "127.0.0.1";
    public bool GlobalFallbackAaaaEnabled { get; set; }
    public string GlobalFallbackAaaaAddress { get; set; } = "::1";
}
