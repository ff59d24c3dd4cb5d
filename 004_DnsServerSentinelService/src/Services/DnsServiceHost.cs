/*
 * Builds the DNS service from command-line arguments and a JSON configuration file, and runs it as
 * a hosted service. Create parses the arguments into one ServiceRuntimeOptions, loads, validates
 * and maps the file, then copies its server settings into those options. StartAsync hands that
 * same options object, together with one record store, to the logger, forwarder, cache, query
 * processor, rate limiter, license state and listeners. A file change raises ReloadConfiguration,
 * which writes new settings into that shared object and replaces the store's records in place.
 * StopAsync cancels the listeners' shared token and waits for their tasks, and Dispose releases
 * what StartAsync created.
 */
using System.Net;
using DnsServerSentinel.Configuration.Models;
using DnsServerSentinel.Configuration.Services;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Service.Models;
using Microsoft.Extensions.Hosting;

namespace DnsServerSentinel.Service.Services;

/// <summary>
/// Creates the service's parts from one loaded configuration, shares one ServiceRuntimeOptions
/// among them, runs the UDP and TCP listeners until stopped, and reloads the configuration file
/// when it changes and autoReload is on.
/// </summary>
public class DnsServiceHost : IHostedService, IDisposable
{
    /// <summary>
    /// Every part built in StartAsync receives this one object. Because the field is readonly, a
    /// reload has to mutate it in place through ApplySettings rather than replace it.
    /// </summary>
    private readonly ServiceRuntimeOptions _options;
    /// <summary>
    /// The configuration loaded by Create. After start only its AutoReload flag is read, and
    /// reloads never update it, so switching autoReload in the file takes effect at the next start.
    /// </summary>
    private readonly DnsServerConfig _config;
    /// <summary>
    /// Zones mapped by Create and loaded into the store at start. Reloads put their zones straight
    /// into the store and leave this list alone, so the started log line counts the first file's
    /// zones.
    /// </summary>
    private readonly List<DnsZone> _zones;
    /// <summary>
    /// Used only by reloads. Create runs before any host exists, so it uses its own instance.
    /// </summary>
    private readonly JsonConfigManager _configManager = new();
    /// <summary>
    /// Shared with the query processor and both listeners. ReplaceAll swaps its entire content at
    /// start and again on each successful reload.
    /// </summary>
    private readonly RuntimeDnsRecordStore _recordStore = new();
    /// <summary>
    /// Cancelled in StopAsync to end the listener loops, and disposed in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Holds zero, one or two tasks, one for each listener that was started. StopAsync awaits them
    /// together.
    /// </summary>
    private readonly List<Task> _listenerTasks = new();
    /// <summary>
    /// These are created in StartAsync rather than the constructor, so they stay null until start.
    /// Dispose and ReloadConfiguration reach them through ?. and therefore work even if start never
    /// ran.
    /// </summary>
    private FileLogger? _logger;
    private RuntimeLicenseState? _licenseState;
    private UdpDnsListener? _udpListener;
    private TcpDnsListener? _tcpListener;
    private ConfigFileWatcher? _configFileWatcher;

    /// <summary>
    /// Private, so the only way to get a host is Create, which rejects bad arguments and invalid
    /// files first.
    /// </summary>
    private DnsServiceHost(ServiceRuntimeOptions options, DnsServerConfig config, List<DnsZone> zones)
    {
        _options = options;
        _config = config;
        _zones = zones;
    }

    /// <summary>
    /// Reads the arguments and loads the configuration; a bad argument or an invalid file throws
    /// with the message to show.
    /// </summary>
    public static DnsServiceHost Create(string[] args)
    {
        // Any bad argument throws an ArgumentException here, before any file is read.
        var options = ParseArguments(args);
        var configManager = new JsonConfigManager();
        // On failure the message carries the path and the validator's own text, for example "Port
        // must be between 1 and 65535." when the port is 70000.
        if (!configManager.TryLoad(options.ConfigFilePath, out var config, out var errorMessage))
        {
            throw new InvalidOperationException($"Configuration file {options.ConfigFilePath} is invalid: {errorMessage}");
        }

        // This call sits outside any try, so a mapping exception leaves Create with its own
        // exception type.
        var zones = ConfigMapper.ToCoreZones(config);
        // File settings go into the options here, and the --bind and --port overrides are laid
        // over them again.
        ApplySettings(config.ServerSettings, options);
        return new DnsServiceHost(options, config, zones);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The logger is built first because every part after it takes it.
        _logger = new FileLogger(_options);
        // Zones are in the store before any listener exists that could answer from it.
        _recordStore.ReplaceAll(_zones);

        // The forwarder and the cache share one statistics object.
        var statistics = new DnsForwardingStatistics();
        var forwarder = new UpstreamDnsForwarder(_options, _logger, statistics);
        var cache = new DnsResponseCache(_options, _logger, statistics);
        var queryProcessor = new ForwardingDnsQueryProcessor(_options, _recordStore, _logger, forwarder, cache);
        var rateLimiter = new DnsRateLimiter(_options);
        _licenseState = new RuntimeLicenseState(_options, new LicenseService());
        // The license is read once here and read again after each successful reload. The started
        // log line below reports its status.
        _licenseState.Refresh();

        // Either protocol can be off. The configuration validator refuses a file that turns both
        // off.
        if (_options.AllowUdp)
        {
            _udpListener = new UdpDnsListener(_options, _recordStore, _logger, queryProcessor, rateLimiter, _licenseState);
            // The task is kept rather than awaited. It runs until _stopping is cancelled.
            _listenerTasks.Add(_udpListener.StartAsync(_stopping.Token));
        }

        if (_options.AllowTcp)
        {
            _tcpListener = new TcpDnsListener(_options, _recordStore, _logger, queryProcessor, rateLimiter, _licenseState);
            _listenerTasks.Add(_tcpListener.StartAsync(_stopping.Token));
        }

        // The listeners bind before their first await, so one that cannot bind has already
        // failed here, and its error stops the start.
        _listenerTasks.FirstOrDefault(x => x.IsFaulted)?.GetAwaiter().GetResult();

        // Only the flag from the first file matters. A watcher that was not created here is never
        // created later.
        if (_config.ServerSettings.AutoReload)
        {
            _configFileWatcher = new ConfigFileWatcher(_options.ConfigFilePath);
            // The handler is attached before Start, so a change raised right after Start still
            // reaches it.
            _configFileWatcher.OnConfigChanged += ReloadConfiguration;
            _configFileWatcher.Start();
        }

        // Yields "UDP and TCP", "UDP" or "TCP". OfType<string> drops the null left by a disabled
        // protocol.
        var protocols = string.Join(" and ", new[] { _options.AllowUdp ? "UDP" : null, _options.AllowTcp ? "TCP" : null }.OfType<string>());
        Console.WriteLine($"DNS Server Sentinel: config {_options.ConfigFilePath}, listening on {_options.BindIp}:{_options.Port} over {protocols}.");
        _logger.Info($"Service started with config {_options.ConfigFilePath}, {_zones.Count} zones, license {_licenseState.License.Status}.");
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The watcher stops first, so no reload can run against parts that are shutting down.
        _configFileWatcher?.Stop();
        // Cancellation reaches both listener loops through the token handed to their StartAsync.
        _stopping.Cancel();
        // Dispose disposes these listeners again later, so after a stop each one is disposed
        // twice.
        _udpListener?.Dispose();
        _tcpListener?.Dispose();
        try
        {
            // WaitAsync ends the wait when the host's shutdown token fires. The
            // OperationCanceledException it then throws, like any listener fault, is swallowed
            // below.
            await Task.WhenAll(_listenerTasks).WaitAsync(cancellationToken);
        }
        catch (Exception)
        {
            // The listeners log their own end.
        }
    }

    /// <summary>
    /// The watcher and the listeners go before the logger they write to, and the token source goes
    /// last.
    /// </summary>
    public void Dispose()
    {
        _configFileWatcher?.Dispose();
        _udpListener?.Dispose();
        _tcpListener?.Dispose();
        _logger?.Dispose();
        _stopping.Dispose();
    }

    /// <summary>
    /// A file that fails to load or map keeps the running configuration. Address, port and
    /// protocols are copied too but take effect at the next start, since the sockets stay bound.
    /// </summary>
    private void ReloadConfiguration()
    {
        // Declared outside the try so the steps after it can use them. Those steps run only when
        // loading and mapping both succeed.
        List<DnsZone> zones;
        DnsServerConfig config;
        try
        {
            // The path is the absolute one resolved at start, and it is the same path the watcher
            // observes.
            if (!_configManager.TryLoad(_options.ConfigFilePath, out config, out var errorMessage))
            {
                _logger?.Warning($"Configuration reload failed, keeping the running configuration: {errorMessage}");
                return;
            }

            // Mapping sits inside the try as well, so an exception here is only logged as a
            // warning, just like a load failure.
            zones = ConfigMapper.ToCoreZones(config);
        }
        catch (Exception exception)
        {
            _logger?.Warning($"Configuration reload failed, keeping the running configuration: {exception.Message}");
            return;
        }

        // Nothing shared changes until both steps above have succeeded, so a failed reload leaves
        // the settings and the records exactly as they were.
        ApplySettings(config.ServerSettings, _options);
        _recordStore.ReplaceAll(zones);
        _licenseState?.Refresh();
        _logger?.Info($"Configuration reloaded from {_options.ConfigFilePath}: {zones.Count} zones.");
    }

    /// <summary>
    /// Reads the arguments left to right. A flag that takes a value consumes the next argument
    /// through ReadValue, and a repeated flag overwrites its earlier value. For "--port 5300
    /// --portable", PortOverride becomes 5300, PortableMode becomes true, and the config path is
    /// resolved from the working folder.
    /// </summary>
    private static ServiceRuntimeOptions ParseArguments(string[] args)
    {
        var options = new ServiceRuntimeOptions();
        string? configFilePath = null;
        string? logDirectoryPath = null;

        for (var index = 0; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--portable":
                    options.PortableMode = true;
                    break;
                case "--config":
                    configFilePath = ReadValue(args, ref index);
                    break;
                case "--logs":
                    logDirectoryPath = ReadValue(args, ref index);
                    break;
                case "--bind":
                    options.BindIpOverride = ReadValue(args, ref index);
                    if (!IPAddress.TryParse(options.BindIpOverride, out _))
                    {
                        throw new ArgumentException("--bind takes an IPv4 or IPv6 address.");
                    }
                    break;
                case "--port":
                    // "0", "70000" and "abc" all throw.
                    if (!int.TryParse(ReadValue(args, ref index), out var port) || port < 1 || port > 65535)
                    {
                        throw new ArgumentException("--port takes a number between 1 and 65535.");
                    }
                    options.PortOverride = port;
                    break;
                default:
                    // This also catches a value that appears without its flag, such as a stray
                    // "5300".
                    throw new ArgumentException($"Unknown argument: {args[index]}. Use --portable, --config FILE, --logs DIR, --bind IP, --port N.");
            }
        }

        // Portable mode looks in the working folder's .sentinel folder, as the admin does.
        configFilePath ??= options.PortableMode
            ? ConfigPathProvider.GetPortableConfigFilePath(Environment.CurrentDirectory)
            : ConfigPathProvider.GetDefaultConfigFilePath();
        // Made absolute, so the watcher and the log and license paths derived from it do not
        // depend on the working folder at any later time.
        options.ConfigFilePath = Path.GetFullPath(configFilePath);
        // --logs wins. Without it, the log folder is derived from the config file's location.
        options.LogDirectoryPath = logDirectoryPath ?? ConfigPathProvider.GetLogDirectoryForConfigFile(options.ConfigFilePath);
        options.LicenseFilePath = ConfigPathProvider.GetLicenseFilePathForConfigFile(options.ConfigFilePath);
        return options;
    }

    /// <summary>
    /// Returns the argument after the flag and moves index onto it, so the loop's index++ then
    /// steps past the value. For args ["--port"] at index 0, 0 + 1 &gt;= 1 holds and it throws
    /// "--port needs a value.".
    /// </summary>
    private static string ReadValue(string[] args, ref int index)
    {
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException($"{args[index]} needs a value.");
        }

        return args[++index];
    }

    /// <summary>
    /// Copies every server setting into the shared options, then applies the command-line
    /// overrides again.
    /// </summary>
    private static void ApplySettings(ServerSettings settings, ServiceRuntimeOptions options)
    {
        // The overrides are checked first, so a reload cannot move an address or port that was set
        // on the command line.
        options.BindIp = options.BindIpOverride ?? settings.BindIp;
        options.Port = options.PortOverride ?? settings.Port;
        options.LoggingEnabled = settings.LoggingEnabled;
        options.AllowUdp = settings.AllowUdp;
        options.AllowTcp = settings.AllowTcp;
        options.AllowForwarding = settings.AllowForwarding;
        options.CacheEnabled = settings.CacheEnabled;
        options.ForwardTimeoutMs = settings.ForwardTimeoutMs;
        options.MaxConcurrentForwardingQueries = settings.MaxConcurrentForwardingQueries;
        options.CacheMaxEntries = settings.CacheMaxEntries;
        // A list missing from the file becomes an empty list, so these three options are never set
        // to null here.
        options.UpstreamServers = settings.UpstreamServers ?? new List<string>();
        options.MaxUdpQuerySize = settings.MaxUdpQuerySize;
        options.MaxTcpQuerySize = settings.MaxTcpQuerySize;
        options.MaxConcurrentUdpQueries = settings.MaxConcurrentUdpQueries;
        options.MaxConcurrentTcpClients = settings.MaxConcurrentTcpClients;
        options.TcpIdleTimeoutMs = settings.TcpIdleTimeoutMs;
        options.MaxTcpQueriesPerConnection = settings.MaxTcpQueriesPerConnection;
        options.RateLimitPerMinute = settings.RateLimitPerMinute;
        options.MaxTrackedRateLimitClients = settings.MaxTrackedRateLimitClients;
        options.RecursionAllowlist = settings.RecursionAllowlist ?? new List<string>();
        options.IgnoredDomains = settings.IgnoredDomains ?? new List<string>();
        options.UpstreamTcpFallback = settings.UpstreamTcpFallback;
        options.GlobalFallbackAEnabled = settings.GlobalFallbackAEnabled;
        options.GlobalFallbackAAddress = settings.GlobalFallbackAAddress;
        options.GlobalFallbackAaaaEnabled = settings.GlobalFallbackAaaaEnabled;
        options.GlobalFallbackAaaaAddress = settings.GlobalFallbackAaaaAddress;
    }
}
