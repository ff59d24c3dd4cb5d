/*
 * Runs end-to-end tests against a real service host started through ServiceInstance on loopback.
 * Each test sends a DNS query built by DnsWire over UDP or TCP and reads the reply through
 * DnsMessageView. Config builds a one-zone configuration that each test adjusts before start.
 * Forwarding tests use a second instance, or a bare listener, as the upstream. Work that happens
 * in the background, such as log writing and config reloads, is polled with WaitUntilAsync rather
 * than asserted at once.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DnsServerSentinel.Configuration.Models;
using DnsServerSentinel.Configuration.Services;
using DnsServerSentinel.Core.Enums;
using Xunit;

namespace DnsServerSentinel.Tests;

/// <summary>
/// The service program's jobs (1 to 10), each through a running instance on 127.0.0.1. Forwarding
/// goes only to a second instance on this machine.
/// </summary>
public class DnsServiceTests
{
    private static DnsServerConfig Config(string zone, params (string Name, string Type, string Value)[] records)
    {
        var config = new DnsServerConfig();
        // Never the public defaults: a test that forwards names its own upstream.
        config.ServerSettings.UpstreamServers = new List<string>();
        config.Zones.Add(new DnsZoneConfig
        {
            Name = zone,
            Soa = new SoaSettings { PrimaryNameServer = "ns1", ResponsibleMailbox = "admin" },
            NameServers = new List<string> { "ns1" },
            Records = records.Select(x => new DnsRecordConfig { Name = x.Name, Type = x.Type, Value = x.Value, Ttl = 300 }).ToList()
        });
        return config;
    }

    [Fact]
    public async Task Zone_record_is_answered_over_udp_and_tcp()
    {
        // await using stops the host and deletes its temp folder when the test ends, including
        // when an assertion fails.
        await using var service = await ServiceInstance.StartAsync(Config("example.test", ("www", "A", "192.0.2.1")));

        // Different ids on the two transports show that each reply echoes the id of its own query.
        var udp = await service.AskUdpAsync(DnsWire.Query("www.example.test", DnsRecordType.A, id: 7));
        var tcp = await service.AskTcpAsync(DnsWire.Query("www.example.test", DnsRecordType.A, id: 8));

        Assert.Equal((7, "192.0.2.1"), (udp.Id, Assert.Single(udp.Answers).Address));
        Assert.Equal((8, "192.0.2.1"), (tcp.Id, Assert.Single(tcp.Answers).Address));
        Assert.True(udp.IsAuthoritative);
    }

    [Fact]
    public async Task Invalid_config_at_start_exits_non_zero_with_the_message()
    {
        using var temp = new TempDirectory();
        var path = temp.File("dns-config.json");
        // Port 0 fails the service's port range check, and the assertions below expect that to be
        // the error reported.
        File.WriteAllText(path, "{ \"serverSettings\": { \"bindIp\": \"127.0.0.1\", \"port\": 0 } }");
        // The built service DLL from the test output folder runs in its own dotnet process, so the
        // exit code and standard error are seen as a user would see them.
        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DnsServerSentinel.Service.dll"));
        startInfo.ArgumentList.Add("--config");
        startInfo.ArgumentList.Add(path);

        using var process = Process.Start(startInfo)!;
        // ReadToEndAsync returns once the process closes standard error. WaitAsync then bounds the
        // wait for exit to 30 seconds and throws TimeoutException if the process hangs.
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

        Assert.NotEqual(0, process.ExitCode);
        Assert.Contains("Port must be between 1 and 65535.", error);
    }

    [Fact]
    public async Task Name_outside_the_zones_is_forwarded_upstream_and_then_served_from_the_cache()
    {
        await using var upstream = await ServiceInstance.StartAsync(Config("upstream.test", ("www", "A", "192.0.2.80")));
        var config = Config("front.test");
        config.ServerSettings.AllowForwarding = true;
        // The upstream is given as host:port and points at the first instance's randomly chosen
        // port.
        config.ServerSettings.UpstreamServers = new List<string> { "127.0.0.1:" + upstream.Port };
        await using var front = await ServiceInstance.StartAsync(config);

        var first = await front.AskUdpAsync(DnsWire.Query("www.upstream.test", DnsRecordType.A, id: 0xBEEF));
        // Waiting just over one second lets the cached entry age, so its remaining TTL is below
        // the original 300 when the second query arrives.
        await Task.Delay(1100);
        var second = await front.AskUdpAsync(DnsWire.Query("www.upstream.test", DnsRecordType.A, id: 0xCAFE));

        // The first reply carries the upstream's TTL of 300 unchanged. The second carries between
        // 1 and 299, which shows it came from the cache with an aged TTL.
        Assert.Equal((0xBEEF, "192.0.2.80", 300u), (first.Id, Assert.Single(first.Answers).Address, first.Answers[0].Ttl));
        Assert.Equal((0xCAFE, "192.0.2.80"), (second.Id, Assert.Single(second.Answers).Address));
        Assert.InRange(second.Answers[0].Ttl, 1u, 299u);
    }

    [Theory]
    [InlineData("not-allowed", DnsResponseCode.Refused)]
    [InlineData("no-upstream", DnsResponseCode.ServerFailure)]
    public async Task Forwarding_refuses_clients_off_the_allowlist_and_fails_without_upstream(string setup, DnsResponseCode expected)
    {
        var config = Config("front.test");
        config.ServerSettings.AllowForwarding = true;
        config.ServerSettings.ForwardTimeoutMs = 500;
        // FreePort returns a port whose listener has already stopped, so nothing answers there.
        // With a 500 ms timeout, the no-upstream case reaches ServerFailure quickly.
        config.ServerSettings.UpstreamServers = new List<string> { "127.0.0.1:" + ServiceInstance.FreePort() };
        if (setup == "not-allowed")
        {
            config.ServerSettings.RecursionAllowlist = new List<string> { "192.0.2.1" };
        }

        await using var front = await ServiceInstance.StartAsync(config);
        var response = await front.AskUdpAsync(DnsWire.Query("www.elsewhere.test", DnsRecordType.A));

        Assert.Equal(expected, response.ResponseCode);
        Assert.Empty(response.Answers);
    }

    [Fact]
    public async Task Tcp_upstream_that_times_out_is_marked_failed_and_the_next_one_answers()
    {
        await using var upstream = await ServiceInstance.StartAsync(Config("upstream.test", ("www", "A", "192.0.2.80")));
        // The first upstream is a TCP listener that never accepts or replies. Forwarding over TCP
        // must therefore hit the 500 ms timeout and move on to the second upstream, which answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var config = Config("front.test");
        config.ServerSettings.AllowForwarding = true;
        config.ServerSettings.ForwardTimeoutMs = 500;
        config.ServerSettings.UpstreamServers = new List<string> { "127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port, "127.0.0.1:" + upstream.Port };
        await using var front = await ServiceInstance.StartAsync(config);

        var response = await front.AskTcpAsync(DnsWire.Query("www.upstream.test", DnsRecordType.A));
        // The silent listener is stopped only after the query, so it stays open for the whole
        // forwarding attempt.
        silent.Stop();

        Assert.Equal("192.0.2.80", Assert.Single(response.Answers).Address);
    }

    [Fact]
    public async Task Global_fallback_answers_a_name_nothing_else_answers()
    {
        // No upstreams are configured, so the fallback address is the only source of an answer,
        // and the reply code must be NoError.
        var config = Config("example.test");
        config.ServerSettings.GlobalFallbackAEnabled = true;
        config.ServerSettings.GlobalFallbackAAddress = "192.0.2.200";
        await using var service = await ServiceInstance.StartAsync(config);

        var response = await service.AskUdpAsync(DnsWire.Query("anything.other.test", DnsRecordType.A));

        Assert.Equal(DnsResponseCode.NoError, response.ResponseCode);
        Assert.Equal("192.0.2.200", Assert.Single(response.Answers).Address);
    }

    [Theory]
    [InlineData("ignored")]
    [InlineData("rate-limited")]
    public async Task Ignored_domains_and_clients_past_the_rate_limit_get_no_reply(string setup)
    {
        var config = Config("example.test", ("www", "A", "192.0.2.1"));
        config.ServerSettings.IgnoredDomains = new List<string> { "blocked.example.test" };
        // A limit of 2 per minute lets the first two queries through. In the ignored case the
        // domain is matched as a suffix, so ads.blocked.example.test is dropped because
        // blocked.example.test is listed.
        config.ServerSettings.RateLimitPerMinute = setup == "rate-limited" ? 2 : 0;
        await using var service = await ServiceInstance.StartAsync(config);
        var name = setup == "ignored" ? "ads.blocked.example.test" : "www.example.test";

        var replies = new List<byte[]?>();
        for (var i = 0; i < 3; i++)
        {
            // Each of the three identical queries waits 700 ms, and a missing reply is recorded as
            // null instead of failing the test.
            replies.Add(await service.QueryUdpAsync(DnsWire.Query(name, DnsRecordType.A), 700));
        }

        // Expected results: with an ignored domain all three queries go unanswered; with the rate
        // limit, two replies come back and then silence. In both cases the third entry is null.
        Assert.Equal(setup == "ignored" ? 0 : 2, replies.Count(x => x != null));
        Assert.Null(replies[2]);
    }

    [Fact]
    public async Task Answer_too_large_for_512_bytes_is_truncated_over_udp_and_whole_over_tcp()
    {
        // Each A answer takes at least 16 bytes: a 2-byte name pointer, 10 bytes of type, class,
        // TTL and length, and 4 address bytes. Forty answers therefore need at least 640 bytes,
        // which is over the 512-byte UDP limit.
        var records = Enumerable.Range(1, 40).Select(i => ("big", "A", "198.51.100." + i)).ToArray();
        await using var service = await ServiceInstance.StartAsync(Config("example.test", records));

        var udp = await service.AskUdpAsync(DnsWire.Query("big.example.test", DnsRecordType.A));
        var tcp = await service.AskTcpAsync(DnsWire.Query("big.example.test", DnsRecordType.A));

        // The truncated UDP reply carries no answers at all, not as many as would fit. The TCP
        // reply carries all 40 answers and no TC flag.
        Assert.True(udp.IsTruncated);
        Assert.Empty(udp.Answers);
        Assert.False(tcp.IsTruncated);
        Assert.Equal(40, tcp.Answers.Count);
    }

    [Fact]
    public async Task Queries_are_logged_to_the_daily_log_file_when_logging_is_on()
    {
        var config = Config("example.test", ("www", "A", "192.0.2.1"));
        config.ServerSettings.LoggingEnabled = true;
        await using var service = await ServiceInstance.StartAsync(config);

        await service.AskUdpAsync(DnsWire.Query("www.example.test", DnsRecordType.A));
        // The path combines the --logs folder given at start with the local date in yyyy-MM-dd
        // form, matching the service's daily file name.
        var logPath = Path.Combine(service.LogDirectory, $"dns-service-{DateTime.Now:yyyy-MM-dd}.log");
        // The file is polled until the query line appears, because the entry is not guaranteed to
        // be written by the time the reply arrives.
        var logged = await WaitUntilAsync(() =>
            File.Exists(logPath) && ReadShared(logPath).Contains("UDP query from 127.0.0.1:"));

        Assert.True(logged);
        Assert.Contains("outcome=ANSWER", ReadShared(logPath));
    }

    [Fact]
    public async Task Changed_config_file_is_reloaded_and_a_broken_one_keeps_the_running_zones()
    {
        var config = Config("example.test", ("www", "A", "192.0.2.1"));
        await using var service = await ServiceInstance.StartAsync(config);
        // The same config object is extended after start and saved over the running file. The host
        // received only the file path, so it sees the change only by reading the file again.
        config.Zones[0].Records.Add(new DnsRecordConfig { Name = "new", Type = "A", Value = "192.0.2.77" });

        new JsonConfigManager().Save(service.ConfigPath, config);
        // Polls for up to about five seconds until the new name answers, which shows the reload
        // happened.
        var reloaded = await WaitUntilAsync(async () =>
            (await service.AskUdpAsync(DnsWire.Query("new.example.test", DnsRecordType.A))).Answers.Count == 1);
        // A zone name containing a space makes the file invalid. After 1.5 s for the service to
        // notice, the previously loaded zones, including the new record, must still answer.
        File.WriteAllText(service.ConfigPath, "{ \"zones\": [ { \"name\": \"bad name\" } ] }");
        await Task.Delay(1500);
        var afterBrokenFile = await service.AskUdpAsync(DnsWire.Query("new.example.test", DnsRecordType.A));

        Assert.True(reloaded);
        Assert.Equal("192.0.2.77", Assert.Single(afterBrokenFile.Answers).Address);
    }

    private static string ReadShared(string path)
    {
        // FileShare.ReadWrite lets the read succeed while another handle has the file open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>
    /// Wraps a synchronous condition for the async overload, so both use one polling loop.
    /// </summary>
    private static Task<bool> WaitUntilAsync(Func<bool> condition) => WaitUntilAsync(() => Task.FromResult(condition()));

    /// <summary>
    /// Tries up to 50 times with 100 ms pauses, about five seconds in all. On timeout it returns
    /// false instead of throwing, so the caller's Assert.True reports the failure. The condition is
    /// checked before the first pause, so a condition that is already true returns at once.
    /// </summary>
    private static async Task<bool> WaitUntilAsync(Func<Task<bool>> condition)
    {
        for (var attempt = 0; attempt < 50; attempt++)
        {
            if (await condition())
            {
                return true;
            }

            await Task.Delay(100);
        }

        return false;
    }
}
