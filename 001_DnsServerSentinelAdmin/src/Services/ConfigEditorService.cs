using DnsServerSentinel.Admin.Models;
using DnsServerSentinel.Configuration.Models;
using DnsServerSentinel.Configuration.Services;

namespace DnsServerSentinel.Admin.Services;

/// <summary>
/// Moves the admin's editable zones and settings in and out of the service's JSON file. Every
/// save reads the file first, so the settings an edit does not touch are kept, and goes through
/// JsonConfigManager.Save, so an invalid edit is refused with the validator's message.
/// </summary>
public class ConfigEditorService
{
    private readonly JsonConfigManager _configManager;

    public ConfigEditorService(JsonConfigManager configManager)
    {
        _configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
    }

    public DnsServerConfig Load(string configFilePath)
    {
        return _configManager.Load(configFilePath);
    }

    public List<EditableDnsZone> LoadZones(string configFilePath)
    {
        var zones = new List<EditableDnsZone>();
        foreach (var zoneConfig in Load(configFilePath).Zones)
        {
            var zone = new EditableDnsZone
            {
                Name = zoneConfig.Name,
                NameServersText = string.Join(", ", zoneConfig.NameServers ?? new List<string>())
            };

            var soa = zoneConfig.Soa ?? new SoaSettings();
            zone.Soa.PrimaryNameServer = soa.PrimaryNameServer;
            zone.Soa.ResponsibleMailbox = soa.ResponsibleMailbox;
            zone.Soa.Serial = soa.Serial;
            zone.Soa.Refresh = soa.Refresh;
            zone.Soa.Retry = soa.Retry;
            zone.Soa.Expire = soa.Expire;
            zone.Soa.MinimumTtl = soa.MinimumTtl;
            zone.Soa.Ttl = soa.Ttl;

            foreach (var record in zoneConfig.Records ?? new List<DnsRecordConfig>())
            {
                zone.Records.Add(new EditableDnsRecord { Name = record.Name, Type = record.Type, Value = record.Value, Ttl = record.Ttl });
            }

            zones.Add(zone);
        }

        return zones;
    }

    public void SaveConfiguration(string configFilePath, string bindIp, int port, IEnumerable<EditableDnsZone> zones)
    {
        var config = Load(configFilePath);
        config.ServerSettings.BindIp = bindIp;
        config.ServerSettings.Port = port;
        config.Zones = zones.Select(zone => new DnsZoneConfig
        {
            Name = zone.Name,
            Soa = new SoaSettings
            {
                PrimaryNameServer = zone.Soa.PrimaryNameServer,
                ResponsibleMailbox = zone.Soa.ResponsibleMailbox,
                Serial = zone.Soa.Serial,
                Refresh = zone.Soa.Refresh,
                Retry = zone.Soa.Retry,
                Expire = zone.Soa.Expire,
                MinimumTtl = zone.Soa.MinimumTtl,
                Ttl = zone.Soa.Ttl
            },
            NameServers = SplitList(zone.NameServersText),
            Records = zone.Records
                .Select(record => new DnsRecordConfig { Name = record.Name, Type = record.Type, Value = record.Value, Ttl = record.Ttl })
                .ToList()
        }).ToList();

        _configManager.Save(configFilePath, config);
    }

    public EditableForwardingSettings LoadForwardingSettings(string configFilePath)
    {
        var settings = Load(configFilePath).ServerSettings;
        return new EditableForwardingSettings
        {
            AllowForwarding = settings.AllowForwarding,
            CacheEnabled = settings.CacheEnabled,
            ForwardTimeoutMs = settings.ForwardTimeoutMs,
            MaxConcurrentForwardingQueries = settings.MaxConcurrentForwardingQueries,
            CacheMaxEntries = settings.CacheMaxEntries,
            UpstreamServersText = JoinList(settings.UpstreamServers),
            MaxUdpQuerySize = settings.MaxUdpQuerySize,
            MaxTcpQuerySize = settings.MaxTcpQuerySize,
            MaxConcurrentUdpQueries = settings.MaxConcurrentUdpQueries,
            MaxConcurrentTcpClients = settings.MaxConcurrentTcpClients,
            TcpIdleTimeoutMs = settings.TcpIdleTimeoutMs,
            MaxTcpQueriesPerConnection = settings.MaxTcpQueriesPerConnection,
            RateLimitPerMinute = settings.RateLimitPerMinute,
            MaxTrackedRateLimitClients = settings.MaxTrackedRateLimitClients,
            RecursionAllowlistText = JoinList(settings.RecursionAllowlist),
            IgnoredDomainsText = JoinList(settings.IgnoredDomains),
            UpstreamTcpFallback = settings.UpstreamTcpFallback,
            GlobalFallbackAEnabled = settings.GlobalFallbackAEnabled,
            GlobalFallbackAAddress = settings.GlobalFallbackAAddress,
            GlobalFallbackAaaaEnabled = settings.GlobalFallbackAaaaEnabled,
            GlobalFallbackAaaaAddress = settings.GlobalFallbackAaaaAddress
        };
    }

    public void SaveForwardingSettings(string configFilePath, EditableForwardingSettings forwarding)
    {
        if (forwarding == null)
        {
            throw new ArgumentNullException(nameof(forwarding));
        }

        var config = Load(configFilePath);
        var settings = config.ServerSettings;
        settings.AllowForwarding = forwarding.AllowForwarding;
        settings.CacheEnabled = forwarding.CacheEnabled;
        settings.ForwardTimeoutMs = forwarding.ForwardTimeoutMs;
        settings.MaxConcurrentForwardingQueries = forwarding.MaxConcurrentForwardingQueries;
        settings.CacheMaxEntries = forwarding.CacheMaxEntries;
        settings.UpstreamServers = SplitList(forwarding.UpstreamServersText);
        settings.MaxUdpQuerySize = forwarding.MaxUdpQuerySize;
        settings.MaxTcpQuerySize = forwarding.MaxTcpQuerySize;
        settings.MaxConcurrentUdpQueries = forwarding.MaxConcurrentUdpQueries;
        settings.MaxConcurrentTcpClients = forwarding.MaxConcurrentTcpClients;
        settings.TcpIdleTimeoutMs = forwarding.TcpIdleTimeoutMs;
        settings.MaxTcpQueriesPerConnection = forwarding.MaxTcpQueriesPerConnection;
        settings.RateLimitPerMinute = forwarding.RateLimitPerMinute;
        settings.MaxTrackedRateLimitClients = forwarding.MaxTrackedRateLimitClients;
        settings.RecursionAllowlist = SplitList(forwarding.RecursionAllowlistText);
        settings.IgnoredDomains = SplitList(forwarding.IgnoredDomainsText);
        settings.UpstreamTcpFallback = forwarding.UpstreamTcpFallback;
        settings.GlobalFallbackAEnabled = forwarding.GlobalFallbackAEnabled;
        settings.GlobalFallbackAAddress = forwarding.GlobalFallbackAAddress;
        settings.GlobalFallbackAaaaEnabled = forwarding.GlobalFallbackAaaaEnabled;
        settings.GlobalFallbackAaaaAddress = forwarding.GlobalFallbackAaaaAddress;
        _configManager.Save(configFilePath, config);
    }

    public void SaveLoggingSettings(string configFilePath, bool loggingEnabled)
    {
        var config = Load(configFilePath);
        config.ServerSettings.LoggingEnabled = loggingEnabled;
        _configManager.Save(configFilePath, config);
    }

    /// <summary>
    /// Entries are separated by commas, semicolons or line breaks, as the settings windows say.
    /// </summary>
    private static List<string> SplitList(string? text)
    {
        return (text ?? string.Empty)
            .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .ToList();
    }

    private static string JoinList(List<string>? values)
    {
        return string.Join(Environment.NewLine, values ?? new List<string>());
    }
}
