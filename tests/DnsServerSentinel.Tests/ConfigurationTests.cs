/*
 * Tests JsonConfigManager's save and load, the validator, ConfigMapper and ConfigFileWatcher.
 * SampleConfig builds one zone with relative, absolute and apex names, and most tests here start
 * from it. The tests check the JSON format and the round trip, the .bak copy kept on overwrite,
 * that invalid settings are refused before anything is written, how the mapper expands names, and
 * that a burst of writes raises a single change.
 */
using DnsServerSentinel.Configuration.Models;
using DnsServerSentinel.Configuration.Services;
using DnsServerSentinel.Configuration.Validation;
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Resolvers;
using DnsServerSentinel.Core.Services;
using Xunit;

namespace DnsServerSentinel.Tests;

/// <summary>
/// The JSON configuration that the service loads and the admin saves (jobs 1, 10 and 14).
/// </summary>
public class ConfigurationTests
{
    private readonly JsonConfigManager _manager = new();

    /// <summary>
    /// Internal, so the rest of the test assembly can use it. "@" is the apex, "ns1" and "www" are
    /// relative, and "mail.example.com." ends with a dot and is absolute.
    /// </summary>
    internal static DnsServerConfig SampleConfig()
    {
        var config = new DnsServerConfig();
        config.ServerSettings.BindIp = "127.0.0.1";
        config.ServerSettings.Port = 5353;
        config.Zones.Add(new DnsZoneConfig
        {
            Name = "example.com",
            Soa = new SoaSettings { PrimaryNameServer = "ns1", ResponsibleMailbox = "admin", Serial = 2026121301 },
            NameServers = new List<string> { "ns1", "ns2.example.net." },
            Records = new List<DnsRecordConfig>
            {
                new() { Name = "@", Type = "A", Value = "192.0.2.10" },
                new() { Name = "ns1", Type = "A", Value = "192.0.2.53" },
                new() { Name = "www", Type = "CNAME", Value = "@" },
                new() { Name = "mail.example.com.", Type = "MX", Value = "10 mx" }
            }
        });
        return config;
    }

    [Fact]
    public void Saved_config_loads_back_the_same_as_camel_case_json()
    {
        using var temp = new TempDirectory();
        var path = temp.File("dns-config.json");

        _manager.Save(path, SampleConfig());
        var loaded = _manager.Load(path);

        var json = File.ReadAllText(path);
        // Names are written in camelCase, and the second check needs exactly one space after the
        // colon.
        Assert.Contains("\"serverSettings\"", json);
        Assert.Contains("\"primaryNameServer\": \"ns1\"", json);
        Assert.Equal(5353, loaded.ServerSettings.Port);
        Assert.Equal("127.0.0.1", loaded.ServerSettings.BindIp);
        Assert.Equal(2026121301u, loaded.Zones[0].Soa.Serial);
        Assert.Equal(new[] { "ns1", "ns2.example.net." }, loaded.Zones[0].NameServers);
        Assert.Equal(4, loaded.Zones[0].Records.Count);
    }

    [Fact]
    public void Saving_over_a_file_keeps_the_old_one_as_bak()
    {
        using var temp = new TempDirectory();
        var path = temp.File("dns-config.json");
        _manager.Save(path, SampleConfig());
        var first = File.ReadAllText(path);
        var changed = SampleConfig();
        changed.ServerSettings.Port = 5454;

        _manager.Save(path, changed);

        // The .bak file holds the content as it was before the second save.
        Assert.Equal(first, File.ReadAllText(path + ".bak"));
        Assert.Equal(5454, _manager.Load(path).ServerSettings.Port);
    }

    [Fact]
    public void Invalid_config_is_not_written_and_the_existing_file_stays()
    {
        using var temp = new TempDirectory();
        var path = temp.File("dns-config.json");
        _manager.Save(path, SampleConfig());
        var before = File.ReadAllText(path);
        var invalid = SampleConfig();
        // 0 lies outside 1 to 65535, so Save throws before writing.
        invalid.ServerSettings.Port = 0;

        Assert.Throws<InvalidOperationException>(() => _manager.Save(path, invalid));

        Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public void Missing_file_loads_defaults_and_a_broken_one_reports_its_message()
    {
        using var temp = new TempDirectory();
        var broken = temp.File("broken.json");
        // The JSON parses, but port 70000 fails validation.
        File.WriteAllText(broken, "{ \"serverSettings\": { \"port\": 70000 } }");

        // A missing file is not an error: Load returns the defaults, port 53 and no zones.
        var defaults = _manager.Load(temp.File("missing.json"));
        var ok = _manager.TryLoad(broken, out var fallback, out var message);

        Assert.Equal(53, defaults.ServerSettings.Port);
        Assert.Empty(defaults.Zones);
        Assert.False(ok);
        Assert.Equal("Port must be between 1 and 65535.", message);
        // When TryLoad fails, its out value is still filled with defaults.
        Assert.Equal(53, fallback.ServerSettings.Port);
    }

    [Theory]
    [InlineData("port", "Port must be between 1 and 65535.")]
    [InlineData("protocols", "At least one protocol must be enabled.")]
    [InlineData("upstreams", "At least one upstream DNS server is required when forwarding is enabled.")]
    [InlineData("zones", "Duplicate DNS zones were found.")]
    [InlineData("records", "Duplicate DNS records were found in zone 'example.com'.")]
    [InlineData("ignored", "Ignored domain is invalid: bad_domain")]
    public void Validator_refuses_broken_settings(string broken, string message)
    {
        var config = SampleConfig();
        var settings = config.ServerSettings;
        switch (broken)
        {
            case "port": settings.Port = 70000; break;
            case "protocols": settings.AllowUdp = settings.AllowTcp = false; break;
            case "upstreams": settings.AllowForwarding = true; settings.UpstreamServers.Clear(); break;
            // "EXAMPLE.com." differs only in case and a trailing dot, yet it counts as a duplicate
            // of example.com.
            case "zones": config.Zones.Add(new DnsZoneConfig { Name = "EXAMPLE.com." }); break;
            // After its name and type are normalised, this matches the "@" A record with the same
            // value.
            case "records": config.Zones[0].Records.Add(new DnsRecordConfig { Name = "example.com.", Type = "a", Value = "192.0.2.10" }); break;
            case "ignored": settings.IgnoredDomains.Add("bad_domain"); break;
        }

        var error = Assert.Throws<InvalidOperationException>(() => DnsServerConfigValidator.Validate(config));

        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void Mapper_expands_names_and_builds_soa_and_ns_from_the_zone_settings()
    {
        var zone = Assert.Single(ConfigMapper.ToCoreZones(SampleConfig()));

        var records = zone.Records.Select(x => $"{x.Name} {x.Type} {x.Value}").ToList();
        Assert.Equal("example.com", zone.Name);
        // The SOA comes first, with both names expanded and the refresh, retry, expire and minimum
        // values that follow the serial left unset by SampleConfig. One NS follows for each name
        // server, then the zone's records in their order. Trailing dots are dropped, and the MX
        // exchange "mx" is expanded while its preference 10 is kept.
        Assert.Equal(new[]
        {
            "example.com SOA ns1.example.com admin.example.com 2026121301 3600 600 86400 60",
            "example.com NS ns1.example.com",
            "example.com NS ns2.example.net",
            "example.com A 192.0.2.10",
            "ns1.example.com A 192.0.2.53",
            "www.example.com CNAME example.com",
            "mail.example.com MX 10 mx.example.com"
        }, records);
        // Converting with FromCoreRecords and then ToCoreRecords must give back the same records.
        Assert.Equal(records, ConfigMapper.ToCoreRecords(ConfigMapper.FromCoreRecords(zone.Records)).Select(x => $"{x.Name} {x.Type} {x.Value}"));
    }

    [Theory]
    [InlineData(DnsRecordType.SOA, 1, 0)]
    [InlineData(DnsRecordType.NS, 2, 1)]
    public void Store_from_mapped_zones_answers_soa_and_ns_at_the_apex(DnsRecordType type, int answers, int additionals)
    {
        var processor = new DnsQueryProcessor(new InMemoryDnsRecordStore(ConfigMapper.ToCoreZones(SampleConfig())));

        var response = DnsMessageView.Parse(processor.Process(DnsWire.Query("example.com", type), true));

        Assert.Equal(answers, response.Answers.Count);
        Assert.All(response.Answers, x => Assert.Equal(type, x.Type));
        Assert.Equal(additionals, response.Additionals.Count);
    }

    [Fact]
    public async Task Watcher_raises_one_change_for_a_burst_of_writes()
    {
        using var temp = new TempDirectory();
        var path = temp.File("dns-config.json");
        File.WriteAllText(path, "{}");
        using var watcher = new ConfigFileWatcher(path, 500);
        var raised = 0;
        watcher.OnConfigChanged += () => Interlocked.Increment(ref raised);
        watcher.Start();

        // Five writes 10 ms apart, each a different length, so every one is a real change.
        for (var i = 0; i < 5; i++)
        {
            File.WriteAllText(path, "{ \"zones\": [] }" + new string(' ', i));
            Thread.Sleep(10);
        }

        // Waits 2.5 s so that any later raise would have arrived, then expects exactly one.
        await Task.Delay(2500);
        Assert.Equal(1, raised);
    }
}
