/*
 * Tests the admin's editor, validation and log reader against the same code the service runs.
 * Zones saved through ConfigEditorService are read back by JsonConfigManager, mapped with
 * ConfigMapper and queried through DnsQueryProcessor, so each saved edit is judged by the DNS
 * answer it produces. Other tests save forwarding and logging settings separately and check that
 * they round-trip without disturbing zones or port, that validator errors stop a save before the
 * file changes, and that LogReaderService reads lines that a running FileLogger has written.
 */
using DnsServerSentinel.Admin.Models;
using DnsServerSentinel.Admin.Services;
using DnsServerSentinel.Configuration.Services;
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Resolvers;
using DnsServerSentinel.Core.Services;
using DnsServerSentinel.Service.Models;
using DnsServerSentinel.Service.Services;
using Xunit;

namespace DnsServerSentinel.Tests;

/// <summary>
/// The admin's jobs 12 to 16 through its non-visual services: what it saves is what the service
/// loads, and its log views read what the service writes.
/// </summary>
public class AdminServicesTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own editor.
    /// </summary>
    private readonly ConfigEditorService _editor = new(new JsonConfigManager());

    /// <summary>
    /// Returns a fresh zone on every call, so a test can add records without changing the expected
    /// values it compares against later. "ns1" and "@" are relative to the zone, while
    /// "ns2.example.net." ends with a dot and stays absolute.
    /// </summary>
    private static EditableDnsZone EditedZone()
    {
        var zone = new EditableDnsZone { Name = "example.com", NameServersText = "ns1, ns2.example.net." };
        zone.Soa.PrimaryNameServer = "ns1";
        zone.Soa.ResponsibleMailbox = "admin";
        zone.Soa.Serial = 2026121301;
        zone.Records.Add(new EditableDnsRecord { Name = "@", Type = "A", Value = "192.0.2.10", Ttl = 120 });
        // No Ttl is set, so the round-trip comparison also covers whatever default the record
        // gets.
        zone.Records.Add(new EditableDnsRecord { Name = "ns1", Type = "A", Value = "192.0.2.53" });
        // "@" names the zone apex, so www points at example.com and its A record.
        zone.Records.Add(new EditableDnsRecord { Name = "www", Type = "CNAME", Value = "@" });
        return zone;
    }

    [Fact]
    public void Saved_zones_load_in_the_service_and_are_answered()
    {
        using var temp = new TempDirectory();
        var path = temp.File("dns-config.json");

        _editor.SaveConfiguration(path, "127.0.0.1", 5353, new[] { EditedZone() });
        var config = new JsonConfigManager().Load(path);
        var processor = new DnsQueryProcessor(new InMemoryDnsRecordStore(ConfigMapper.ToCoreZones(config)));
        // The second argument is true, so the query is processed as UDP.
        var www = DnsMessageView.Parse(processor.Process(DnsWire.Query("www.example.com", DnsRecordType.A), true));
        var soa = DnsMessageView.Parse(processor.Process(DnsWire.Query("example.com", DnsRecordType.SOA), true));
        var loaded = Assert.Single(_editor.LoadZones(path));

        Assert.Equal(("127.0.0.1", 5353), (config.ServerSettings.BindIp, config.ServerSettings.Port));
        // www resolves through its CNAME, so the CNAME comes first and the apex A record follows
        // it.
        Assert.Equal(new[] { DnsRecordType.CNAME, DnsRecordType.A }, www.Answers.Select(x => x.Type));
        Assert.Equal("192.0.2.10", www.Answers[1].Address);
        // "ns1" is expanded against the zone name in the answer.
        Assert.Equal("ns1.example.com", Assert.Single(soa.Answers).Target);
        Assert.Equal(("example.com", "ns1, ns2.example.net.", "ns1", "admin", 2026121301u),
            (loaded.Name, loaded.NameServersText, loaded.Soa.PrimaryNameServer, loaded.Soa.ResponsibleMailbox, loaded.Soa.Serial));
        // The records come back in saved order and in edited form, with relative names still
        // unexpanded.
        Assert.Equal(
            EditedZone().Records.Select(x => (x.Name, x.Type, x.Value, x.Ttl)),
            loaded.Records.Select(x => (x.Name, x.Type, x.Value, x.Ttl)));
    }

    [Fact]
    public void Forwarding_and_logging_settings_are_saved_without_touching_the_rest()
    {
        using var temp = new TempDirectory();
        var path = temp.File("dns-config.json");
        _editor.SaveConfiguration(path, "127.0.0.1", 5353, new[] { EditedZone() });
        // Every property gets a chosen value, so the reflection loop below notices any property
        // that is not saved or not loaded.
        var edited = new EditableForwardingSettings
        {
            AllowForwarding = true,
            CacheEnabled = false,
            ForwardTimeoutMs = 900,
            MaxConcurrentForwardingQueries = 7,
            CacheMaxEntries = 55,
            UpstreamServersText = "127.0.0.1:5300" + Environment.NewLine + "::1",
            MaxUdpQuerySize = 1232,
            MaxTcpQuerySize = 4000,
            MaxConcurrentUdpQueries = 9,
            MaxConcurrentTcpClients = 8,
            TcpIdleTimeoutMs = 1500,
            MaxTcpQueriesPerConnection = 6,
            RateLimitPerMinute = 120,
            MaxTrackedRateLimitClients = 50,
            RecursionAllowlistText = "127.0.0.1",
            IgnoredDomainsText = "ads.example" + Environment.NewLine + "*.tracker.example",
            UpstreamTcpFallback = false,
            GlobalFallbackAEnabled = true,
            GlobalFallbackAAddress = "192.0.2.200",
            GlobalFallbackAaaaEnabled = true,
            GlobalFallbackAaaaAddress = "2001:db8::200"
        };

        // Two separate saves go to the same file, and the second must keep what the first wrote.
        _editor.SaveForwardingSettings(path, edited);
        _editor.SaveLoggingSettings(path, true);
        var loaded = _editor.LoadForwardingSettings(path);

        // Comparing every public property by reflection means a property added to
        // EditableForwardingSettings is covered without changing this test.
        foreach (var property in typeof(EditableForwardingSettings).GetProperties())
        {
            Assert.Equal(property.GetValue(edited), property.GetValue(loaded));
        }

        var config = _editor.Load(path);
        Assert.True(config.ServerSettings.LoggingEnabled);
        Assert.Equal(5353, config.ServerSettings.Port);
        Assert.Equal(3, Assert.Single(config.Zones).Records.Count);
    }

    [Fact]
    public void Invalid_edit_is_refused_with_the_validator_message_and_the_file_stays()
    {
        using var temp = new TempDirectory();
        var path = temp.File("dns-config.json");
        _editor.SaveConfiguration(path, "127.0.0.1", 5353, new[] { EditedZone() });
        var before = File.ReadAllText(path);
        var settings = _editor.LoadForwardingSettings(path);
        settings.AllowForwarding = true;
        // " ; " contains no server, so with forwarding on the validator refuses it.
        settings.UpstreamServersText = " ; ";
        var badRecord = EditedZone();
        // The MX value has no preference number, unlike "10 mx" in the configuration tests.
        badRecord.Records.Add(new EditableDnsRecord { Name = "mail", Type = "MX", Value = "mail.example.com" });

        var forwarding = Assert.Throws<InvalidOperationException>(() => _editor.SaveForwardingSettings(path, settings));
        var zones = Assert.Throws<InvalidOperationException>(() => _editor.SaveConfiguration(path, "127.0.0.1", 5353, new[] { badRecord }));

        Assert.Equal("At least one upstream DNS server is required when forwarding is enabled.", forwarding.Message);
        Assert.Equal("MX record value must use the format '<preference> <exchange>'.", zones.Message);
        // Indexing a record by property name yields that property's validation error. "10.1" has
        // only two parts.
        Assert.Equal("Value must be a valid IPv4 address.", new EditableDnsRecord { Type = "A", Value = "10.1" }[nameof(EditableDnsRecord.Value)]);
        // Neither refused save touched the file.
        Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public async Task Log_reader_reads_the_newest_log_while_the_service_holds_it_open()
    {
        using var temp = new TempDirectory();
        // This older log has its write time set far in the past, so a reader that picked it would
        // fail the assertions below.
        var older = temp.File("dns-service-2020-01-01.log");
        File.WriteAllText(older, "old line");
        File.SetLastWriteTimeUtc(older, new DateTime(2020, 1, 1));
        var options = new ServiceRuntimeOptions { LoggingEnabled = true, LogDirectoryPath = temp.Path };
        using var logger = new FileLogger(options);
        var reader = new LogReaderService();

        for (var i = 1; i <= 5; i++)
        {
            logger.Info($"UDP query from 127.0.0.1:5000 | line {i}");
        }

        string[] lines = Array.Empty<string>();
        for (var attempt = 0; attempt < 50 && !(lines.LastOrDefault()?.EndsWith("line 5") ?? false); attempt++)
        {
            await Task.Delay(100);
            lines = reader.ReadLatestLines(2, temp.Path);
        }

        // The expected name uses the local date.
        Assert.Equal(temp.File($"dns-service-{DateTime.Now:yyyy-MM-dd}.log"), reader.GetLatestLogPath(temp.Path));
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("line 4", lines[0]);
        Assert.EndsWith("line 5", lines[1]);
    }
}
