/*
 * Holds the service's runtime settings as one mutable object, starting from built-in defaults that
 * callers can overwrite through public setters. The constructor is the only logic: it fills every
 * property so a fresh instance is usable without further setup.
 */
using System.Collections.Generic;

namespace DnsServerSentinel.Service.Models;

public class ServiceRuntimeOptions
{
    /// <summary>
    /// Each construction builds new lists, so instances never share list contents.
    /// </summary>
    public ServiceRuntimeOptions()
    {
        ConfigFilePath = string.Empty;
        LogDirectoryPath = string.Empty;
        LicenseFilePath = string.Empty;
        PortableMode = false;
        // These two overrides start null, kept apart from BindIp and Port, which carry their own
        // defaults.
        BindIpOverride = null;
        PortOverride = null;
        LoggingEnabled = false;
        BindIp = "0.0.0.0";
        Port = 53;
        AllowUdp = true;
        AllowTcp = true;
        AllowForwarding = false;
        CacheEnabled = true;
        ForwardTimeoutMs = 2000;
        MaxConcurrentForwardingQueries = 128;
        CacheMaxEntries = 1024;
        UpstreamServers =
        [
            "1.1.1.1",
            "8.8.8.8"
        ];
        MaxUdpQuerySize = 4096;
        // 65535 is the largest length a two-byte prefix can express, which is how DNS over TCP
        // frames each message.
        MaxTcpQuerySize = 65535;
        MaxConcurrentUdpQueries = 256;
        MaxConcurrentTcpClients = 128;
        TcpIdleTimeoutMs = 30000;
        MaxTcpQueriesPerConnection = 100;
        RateLimitPerMinute = 0;
        MaxTrackedRateLimitClients = 10000;
        // The default list holds the IPv4 and IPv6 loopback addresses.
        RecursionAllowlist =
        [
            "127.0.0.1",
            "::1"
        ];
        // Starts as an empty list rather than null.
        IgnoredDomains = [];
        UpstreamTcpFallback = true;
        GlobalFallbackAEnabled = false;
        // The loopback fallback addresses are preset while their enabled flags stay false.
        GlobalFallbackAAddress = "127.0.0.1";
        GlobalFallbackAaaaEnabled = false;
        GlobalFallbackAaaaAddress = "::1";
    }

    /// <summary>
    /// The setters do no checking, so negative numbers, null strings or null lists can be assigned
    /// after construction.
    /// </summary>
    public string ConfigFilePath { get; set; }
    public string LogDirectoryPath { get; set; }
    public string LicenseFilePath { get; set; }
    public bool PortableMode { get; set; }
    public string? BindIpOverride { get; set; }
    public int? PortOverride { get; set; }
    public bool LoggingEnabled { get; set; }
    public string BindIp { get; set; }
    public int Port { get; set; }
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
}
