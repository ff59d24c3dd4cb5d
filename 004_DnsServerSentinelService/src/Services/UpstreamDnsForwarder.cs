using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DnsServerSentinel.Core.Packets;
using DnsServerSentinel.Service.Models;

namespace DnsServerSentinel.Service.Services;

/// <summary>
/// Forwarder de queries DNS a servidores upstream (DNS públicos).
/// 
/// Características:
///   - Lista ordenada de upstreams ordenados por latencia promedio
///   - Cooldown automático: si un upstream falla, se pone en cooldown (5s * N fallos, max 60s)
///   - Semáforo para limitar cantidad de forwards concurrentes
///   - Fallback TCP cuando UDP retorna TC=1 (truncado)
///   - Timeout configurable por request
/// </summary>
public class UpstreamDnsForwarder
{
    #region Campos

    private readonly ServiceRuntimeOptions _options;
    private readonly FileLogger _logger;
    private readonly DnsForwardingStatistics _statistics;
    private readonly ConcurrentDictionary<string, UpstreamState> _upstreamStates;
    private readonly object _semaphoreSyncRoot;
    private SemaphoreSlim? _forwardingSemaphore;

    #endregion

    #region Constructor

    public UpstreamDnsForwarder(
        ServiceRuntimeOptions options,
        FileLogger logger,
        DnsForwardingStatistics statistics)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
        _upstreamStates = new ConcurrentDictionary<string, UpstreamState>(StringComparer.OrdinalIgnoreCase);
        _semaphoreSyncRoot = new object();
    }

    #endregion

    #region Métodos Públicos

    /// <summary>
    /// Forwardea la query de forma sincrónica (wrapper de ForwardAsync).
    /// Usado desde el listener TCP (loop sincrónico).
    /// </summary>
    public byte[]? Forward(byte[] requestBytes, bool isUdp)
    {
        return ForwardAsync(requestBytes, isUdp).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Forwardea una query DNS al mejor upstream disponible:
    /// 
    /// 1. Obtiene los endpoints ordenados (por latencia y estado de cooldown)
    /// 2. Para cada upstream (en orden):
    ///    a. Intenta UDP
    ///    b. Si UDP devuelve TC=1 y UpstreamTcpFallback está activo → intenta TCP
    ///    c. Si todo OK, marca upstream como exitoso y retorna
    ///    d. Si falla, marca como fallido (con cooldown) y pasa al siguiente
    /// 3. Si todos fallan, retorna null
    /// </summary>
    public async Task<byte[]?> ForwardAsync(byte[] requestBytes, bool isUdp, CancellationToken cancellationToken = default)
    {
        var semaphore = GetForwardingSemaphore();
        var timeout = GetTimeout();

        // Obtener el semáforo de forwarding (limita concurrencia)
        var limitReached = semaphore is not null;

        if (limitReached)
        {
            // Waits at most one forward timeout for a slot; if none frees up, null is returned
            // without trying any upstream.
            var got = await semaphore!.WaitAsync(timeout, cancellationToken);
            limitReached = !got; // WaitAsync puede retornar false si el timeout se expira
        }

        if (limitReached)
        {
            if (_logger.IsEnabled)
            {
                _logger.Warning($"Forwarding concurrency limit reached. MaxConcurrentForwardingQueries={GetForwardingLimit()}.");
            }

            return null;
        }

        try
        {
            var upstreams = GetUpstreamEndpoints();

            foreach (var upstream in upstreams)
            {
                try
                {
                    _statistics.IncrementForwardAttempts();

                    if (_logger.IsEnabled)
                    {
                        _logger.Info($"Forwarding attempt upstream={upstream.Address}:{upstream.Port}, transport={(isUdp ? "UDP" : "TCP")}.");
                    }

                    var stopwatch = Stopwatch.StartNew();
                    var responseBytes = isUdp
                        ? await ForwardUdpAsync(requestBytes, upstream, cancellationToken)
                        : await ForwardTcpAsync(requestBytes, upstream, cancellationToken);

                    stopwatch.Stop();

                    // Fallback TCP si UDP truncó la respuesta (TC=1)
                    if (isUdp && _options.UpstreamTcpFallback && DnsPacketUtility.IsTruncated(responseBytes))
                    {
                        if (_logger.IsEnabled)
                        {
                            _logger.Info(
                                $"Forwarding upstream={upstream.Address}:{upstream.Port} returned TC=1 over UDP. Retrying over TCP.");
                        }

                        stopwatch.Restart();
                        responseBytes = await ForwardTcpAsync(requestBytes, upstream, cancellationToken);
                        stopwatch.Stop();
                    }

                    // A truncated reply with fallback off still counts as success and is returned
                    // as is.
                    MarkSuccess(upstream, stopwatch.ElapsedMilliseconds);
                    _statistics.IncrementForwardSuccesses();

                    if (_logger.IsEnabled)
                    {
                        _logger.Info(
                            $"Forwarding success upstream={upstream.Address}:{upstream.Port}, transport={(isUdp ? "UDP" : "TCP")}, " +
                            $"bytes={responseBytes.Length}, latencyMs={stopwatch.ElapsedMilliseconds}. Stats: {_statistics.Snapshot()}.");
                    }

                    return responseBytes;
                }
                // Only the caller's cancellation ends the loop; the TCP timeout's own cancellation
                // is a failed upstream like any other.
                catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    MarkFailure(upstream);
                    _statistics.IncrementForwardFailures();

                    if (_logger.IsEnabled)
                    {
                        _logger.Warning(
                            $"Forwarding failed upstream={upstream.Address}:{upstream.Port}, transport={(isUdp ? "UDP" : "TCP")}, " +
                            $"error={exception.Message}. Stats: {_statistics.Snapshot()}.");
                    }
                }
            }

            // Null signals that every upstream failed; the caller decides what to answer.
            return null;
        }
        finally
        {
            // Released only when it was actually acquired, since the early return above happens
            // before this try.
            semaphore?.Release();
        }
    }

    /// <summary>
    /// Forwardea una query por UDP a un upstream específico.
    /// Crea un nuevo UdpClient por cada request (no reutiliza).
    /// </summary>
    private async Task<byte[]> ForwardUdpAsync(byte[] requestBytes, IPEndPoint upstream, CancellationToken cancellationToken)
    {
        using var client = new UdpClient(upstream.AddressFamily);

        client.Connect(upstream);

        await client.SendAsync(requestBytes, requestBytes.Length);

        // WaitAsync bounds the receive by the forward timeout; on timeout it throws and the
        // upstream is marked failed.
        var receiveResult = await client.ReceiveAsync(cancellationToken).AsTask().WaitAsync(GetTimeout(), cancellationToken);

        return receiveResult.Buffer;
    }

    /// <summary>
    /// Forwardea una query por TCP a un upstream específico.
    /// 
    /// DNS TCP framing: cada mensaje se prefija con 2 bytes (big-endian) de longitud.
    /// Se crea una conexión TCP nueva por cada request y se cierra al terminar.
    /// </summary>
    private async Task<byte[]> ForwardTcpAsync(byte[] requestBytes, IPEndPoint upstream, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One budget covers connect, write and both reads together.
        timeoutSource.CancelAfter(GetTimeout());

        using var client = new TcpClient(upstream.AddressFamily);

        await client.ConnectAsync(upstream.Address, upstream.Port, timeoutSource.Token);

        using var stream = client.GetStream();

        // DNS TCP framing: 2 bytes de longitud + mensaje
        var lengthPrefix = new byte[2]
        {
            (byte)((requestBytes.Length >> 8) & 0xFF),
            (byte)(requestBytes.Length & 0xFF)
        };

        await stream.WriteAsync(lengthPrefix.AsMemory(0, lengthPrefix.Length), timeoutSource.Token);
        await stream.WriteAsync(requestBytes.AsMemory(0, requestBytes.Length), timeoutSource.Token);
        await stream.FlushAsync(timeoutSource.Token);

        // Leer 2 bytes de longitud del response
        var lengthBytes = await ReadExactAsync(stream, 2, timeoutSource.Token);
        // Big-endian length; for example bytes 01 2C mean a 300-byte message.
        var responseLength = (lengthBytes[0] << 8) | lengthBytes[1];

        if (responseLength <= 0)
        {
            throw new InvalidDataException("Invalid TCP DNS response length.");
        }

        // Leer el mensaje completo
        var responseBytes = await ReadExactAsync(stream, responseLength, timeoutSource.Token);

        return responseBytes;
    }

    /// <summary>Construye la lista de endpoints upstream ordenada por estado y latencia.</summary>
    private List<IPEndPoint> GetUpstreamEndpoints()
    {
        var upstreams = new List<IPEndPoint>();
        var servers = _options.UpstreamServers ?? new List<string>();

        for (var index = 0; index < servers.Count; index++)
        {
            if (!TryParseEndpoint(servers[index], out var endpoint) || endpoint is null)
            {
                continue;
            }

            upstreams.Add(endpoint);
        }

        // With no usable configured entries, two public resolvers on port 53 are used instead.
        if (upstreams.Count == 0)
        {
            upstreams.Add(new IPEndPoint(IPAddress.Parse("1.1.1.1"), 53));
            upstreams.Add(new IPEndPoint(IPAddress.Parse("8.8.8.8"), 53));
        }

        // Ordenar: primero los que no están en cooldown, luego por latencia promedio
        return upstreams
            .OrderBy(x => IsInCooldown(x) ? 1 : 0)
            .ThenBy(x => GetAverageLatency(x))
            .ToList();
    }

    /// <summary>
    /// Parsea un endpoint desde texto. Formatos soportados:
    ///   "1.1.1.1" → IP:53
    ///   "1.1.1.1:5353" → IP:5353
    ///   "[::1]:53" → IPv6
    /// </summary>
    private static bool TryParseEndpoint(string text, out IPEndPoint? endpoint)
    {
        endpoint = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var value = text.Trim();
        var port = 53;
        var separatorIndex = value.LastIndexOf(':');

        // A single colon, or one after "]": other strings with several colons (bare IPv6) are
        // parsed whole with port 53. An unparsable port leaves the text intact, which then fails
        // IP parsing.
        if (separatorIndex > 0 && (value.IndexOf(':') == separatorIndex || value[separatorIndex - 1] == ']'))
        {
            var portText = value[(separatorIndex + 1)..];

            if (int.TryParse(portText, out var parsedPort) && parsedPort > 0 && parsedPort <= 65535)
            {
                port = parsedPort;
                value = value[..separatorIndex];
            }
        }

        if (!IPAddress.TryParse(value, out var ipAddress))
        {
            return false;
        }

        endpoint = new IPEndPoint(ipAddress, port);
        return true;
    }

    private static async Task<byte[]> ReadExactAsync(Stream stream, int length, CancellationToken cancellationToken)
    {
        var buffer = new byte[length];
        var offset = 0;

        while (offset < length)
        {
            var bytesRead = await stream.ReadAsync(buffer.AsMemory(offset, length - offset), cancellationToken);

            if (bytesRead == 0)
            {
                throw new EndOfStreamException("Unexpected end of DNS TCP response.");
            }

            offset += bytesRead;
        }

        return buffer;
    }

    private SemaphoreSlim? GetForwardingSemaphore()
    {
        var limit = GetForwardingLimit();

        if (limit <= 0)
        {
            return null;
        }

        // Created lazily once; later changes to the limit option do not resize the existing
        // semaphore.
        if (_forwardingSemaphore is not null)
        {
            return _forwardingSemaphore;
        }

        lock (_semaphoreSyncRoot)
        {
            _forwardingSemaphore ??= new SemaphoreSlim(limit, limit);
            return _forwardingSemaphore;
        }
    }

    private int GetForwardingLimit()
    {
        return _options.MaxConcurrentForwardingQueries;
    }

    private TimeSpan GetTimeout()
    {
        // Clamped to at least 100 ms so a zero or tiny setting cannot make every forward time out
        // instantly.
        return TimeSpan.FromMilliseconds(Math.Max(100, _options.ForwardTimeoutMs));
    }

    #endregion

    #region Métodos de Estado (privados)

    private void MarkSuccess(IPEndPoint upstream, long latencyMs)
    {
        var key = BuildKey(upstream);
        var state = _upstreamStates.GetOrAdd(key, _ => new UpstreamState());

        // Concurrent forwards share the state, so each update is made whole under its lock.
        lock (state)
        {
            state.LastSuccessUtc = DateTimeOffset.UtcNow;
            state.CooldownUntilUtc = DateTimeOffset.MinValue;
            state.ConsecutiveFailures = 0;
            // Exponential moving average weighting the new sample 20%; for example average 50 and
            // sample 100 give 60. Samples are floored at 1 ms so zero never means "untested".
            state.AverageLatencyMs = state.AverageLatencyMs <= 0
                ? Math.Max(1, latencyMs)
                : (state.AverageLatencyMs * 0.8) + (Math.Max(1, latencyMs) * 0.2);
        }
    }

    private void MarkFailure(IPEndPoint upstream)
    {
        var key = BuildKey(upstream);
        var state = _upstreamStates.GetOrAdd(key, _ => new UpstreamState());

        lock (state)
        {
            state.ConsecutiveFailures++;
            state.LastFailureUtc = DateTimeOffset.UtcNow;

            // Cooldown: 5s * fallos, máximo 60s
            var cooldownSeconds = Math.Min(60, 5 * state.ConsecutiveFailures);
            state.CooldownUntilUtc = DateTimeOffset.UtcNow.AddSeconds(cooldownSeconds);
        }
    }

    private bool IsInCooldown(IPEndPoint upstream)
    {
        return _upstreamStates.TryGetValue(BuildKey(upstream), out var state) && state.CooldownUntilUtc > DateTimeOffset.UtcNow;
    }

    private double GetAverageLatency(IPEndPoint upstream)
    {
        if (!_upstreamStates.TryGetValue(BuildKey(upstream), out var state) || state.AverageLatencyMs <= 0)
        {
            return double.MaxValue;
        }

        return state.AverageLatencyMs;
    }

    #endregion

    #region Estado de Upstream

    /// <summary>
    /// Estado volátil de un upstream (no se persiste):
    /// - Última latencia promedio (ponderada con historial)
    /// - Fallos consecutivos y cooldown
    /// - Último éxito y último fallo
    /// </summary>
    private sealed class UpstreamState
    {
        public double AverageLatencyMs { get; set; }

        public int ConsecutiveFailures { get; set; }

        public DateTimeOffset LastSuccessUtc { get; set; }

        public DateTimeOffset LastFailureUtc { get; set; }

        public DateTimeOffset CooldownUntilUtc { get; set; }
    }

    /// <summary>
    /// Keyed on address and port; the dictionary ignores case so IPv6 text forms match.
    /// </summary>
    private static string BuildKey(IPEndPoint upstream)
    {
        return upstream.Address?.ToString() + ":" + upstream.Port;
    }

    #endregion
}
