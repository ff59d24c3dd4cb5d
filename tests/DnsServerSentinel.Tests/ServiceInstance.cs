/*
 * Runs one service host per test in its own temp folder. The constructor writes the config and
 * builds the host from command-line-style arguments, StartAsync starts it, and the query helpers
 * reach it over loopback on the chosen port. DisposeAsync stops the host before its folder is
 * deleted.
 */
using System.Net;
using System.Net.Sockets;
using DnsServerSentinel.Configuration.Models;
using DnsServerSentinel.Configuration.Services;
using DnsServerSentinel.Service.Services;

namespace DnsServerSentinel.Tests;

/// <summary>
/// Starts the service the way Program does (DnsServiceHost.Create with the command line) on
/// 127.0.0.1 and a free port, with a config file written by the test, and queries it.
/// </summary>
internal sealed class ServiceInstance : IAsyncDisposable
{
    private readonly TempDirectory _directory = new();
    private readonly DnsServiceHost _host;

    private ServiceInstance(DnsServerConfig config)
    {
        // The port is chosen before the host is built, because it is passed as the --port
        // argument.
        Port = FreePort();
        ConfigPath = _directory.File("dns-config.json");
        // File only combines paths, so no Logs directory is created here.
        LogDirectory = _directory.File("Logs");
        new JsonConfigManager().Save(ConfigPath, config);
        _host = DnsServiceHost.Create(new[] { "--config", ConfigPath, "--logs", LogDirectory, "--bind", "127.0.0.1", "--port", Port.ToString() });
    }

    public int Port { get; }

    public string ConfigPath { get; }

    public string LogDirectory { get; }

    /// <summary>
    /// The constructor only builds the host; it starts listening once StartAsync completes, so
    /// tests obtain instances through this factory.
    /// </summary>
    public static async Task<ServiceInstance> StartAsync(DnsServerConfig config)
    {
        var instance = new ServiceInstance(config);
        await instance._host.StartAsync(CancellationToken.None);
        return instance;
    }

    /// <summary>
    /// Null when no reply comes within the timeout.
    /// </summary>
    public async Task<byte[]?> QueryUdpAsync(byte[] query, int timeoutMs = 3000)
    {
        using var client = new UdpClient(AddressFamily.InterNetwork);
        // Connect fixes the remote endpoint, so SendAsync needs no address and the receive accepts
        // datagrams only from the service port.
        client.Connect(IPAddress.Loopback, Port);
        await client.SendAsync(query, query.Length);
        try
        {
            // WaitAsync throws TimeoutException when nothing arrives in time, and that is turned
            // into null.
            var result = await client.ReceiveAsync().WaitAsync(TimeSpan.FromMilliseconds(timeoutMs));
            return result.Buffer;
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    public async Task<DnsMessageView> AskUdpAsync(byte[] query)
    {
        var reply = await QueryUdpAsync(query);
        return DnsMessageView.Parse(reply ?? throw new TimeoutException("No UDP reply."));
    }

    public async Task<DnsMessageView> AskTcpAsync(byte[] query)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, Port);
        using var stream = client.GetStream();
        // DNS over TCP prefixes each message with its length as a two-byte big-endian number; a
        // 33-byte query gets the prefix 0x00, 0x21.
        await stream.WriteAsync(new[] { (byte)(query.Length >> 8), (byte)query.Length }.Concat(query).ToArray());
        var length = new byte[2];
        await stream.ReadExactlyAsync(length).AsTask().WaitAsync(TimeSpan.FromSeconds(3));
        // The reply length is rebuilt high byte first, and each read is bounded by 3 seconds.
        var reply = new byte[(length[0] << 8) | length[1]];
        await stream.ReadExactlyAsync(reply).AsTask().WaitAsync(TimeSpan.FromSeconds(3));
        return DnsMessageView.Parse(reply);
    }

    public async ValueTask DisposeAsync()
    {
        // The host is stopped before it is disposed, and only then is the folder holding its
        // config and logs deleted.
        await _host.StopAsync(CancellationToken.None);
        _host.Dispose();
        _directory.Dispose();
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused port. The listener stops at once, so the port is
        // returned free but not reserved.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
