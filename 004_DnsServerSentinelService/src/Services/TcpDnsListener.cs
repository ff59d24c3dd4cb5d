/*
 * Serves DNS over TCP. StartAsync binds the listener and loops accepting clients, handing each one
 * to its own task, which reads two-byte length-prefixed messages until the peer closes, a limit is
 * reached or a check rejects the query. Each query is checked in turn against the size cap, the
 * license window, the per-address rate limit and the ignored-domain filter, then
 * ForwardingDnsQueryProcessor builds the reply, which is written back with the same framing. An
 * optional semaphore caps concurrent clients: StartAsync takes a slot before each accept and the
 * client task returns it. Dispose stops the listener and disposes the semaphore, which ends the
 * accept loop.
 */
using System.Net;
using System.Net.Sockets;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Services;
using DnsServerSentinel.Service.Models;

namespace DnsServerSentinel.Service.Services;

public class TcpDnsListener : IDisposable
{
    private readonly ServiceRuntimeOptions _options;
    private readonly FileLogger _logger;
    private readonly ForwardingDnsQueryProcessor _dnsQueryProcessor;
    private readonly DnsRequestParser _dnsRequestParser;
    private readonly DnsRateLimiter _rateLimiter;
    private readonly RuntimeLicenseState _runtimeLicenseState;

    /// <summary>
    /// Set by StartAsync and cleared by Dispose. A null listener tells the accept loop's exception
    /// filter that shutdown came from Dispose.
    /// </summary>
    private TcpListener? _tcpListener;
    /// <summary>
    /// Stays null when MaxConcurrentTcpClients is zero or negative, which leaves the number of
    /// clients uncapped.
    /// </summary>
    private SemaphoreSlim? _clientSemaphore;



    public TcpDnsListener(
        ServiceRuntimeOptions options,
        RuntimeDnsRecordStore recordStore,
        FileLogger logger,
        ForwardingDnsQueryProcessor dnsQueryProcessor,
        DnsRateLimiter rateLimiter,
        RuntimeLicenseState runtimeLicenseState)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _dnsQueryProcessor = dnsQueryProcessor ?? throw new ArgumentNullException(nameof(dnsQueryProcessor));
        _dnsRequestParser = new DnsRequestParser();
        _rateLimiter = rateLimiter ?? throw new ArgumentNullException(nameof(rateLimiter));
        _runtimeLicenseState = runtimeLicenseState ?? throw new ArgumentNullException(nameof(runtimeLicenseState));
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // An empty bind address falls back to every IPv4 interface.
        var bindAddress = string.IsNullOrWhiteSpace(_options.BindIp)
            ? "0.0.0.0"
            : _options.BindIp.Trim();

        // A zero or negative port falls back to the standard DNS port 53.
        var port = _options.Port <= 0 ? 53 : _options.Port;

        if (!IPAddress.TryParse(bindAddress, out var ipAddress))
        {
            throw new InvalidOperationException("Invalid bind IP address configured for the TCP listener.");
        }

        _tcpListener = new TcpListener(ipAddress, port);
        _tcpListener.Start();

        if (_options.MaxConcurrentTcpClients > 0)
        {
            _clientSemaphore = new SemaphoreSlim(_options.MaxConcurrentTcpClients, _options.MaxConcurrentTcpClients);
        }

        _logger.Info($"TCP listener started on {bindAddress}:{port}.");
        // Local copy: Dispose clears the field while the loop may still go round once more.
        var tcpListener = _tcpListener;

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var semaphore = _clientSemaphore;

                if (semaphore is not null)
                {
                    // The slot is taken before accepting, so while every slot is busy no further
                    // connection is accepted until a client task finishes.
                    await semaphore.WaitAsync(cancellationToken);
                }

                TcpClient tcpClient;

                try
                {
                    tcpClient = await tcpListener.AcceptTcpClientAsync(cancellationToken);

                    // Not tied to the token: a client accepted just before cancellation still runs
                    // its handler, which disposes it and gives its slot back.
                    _ = Task.Run(() => ProcessClientWithReleaseAsync(tcpClient, cancellationToken));
                }
                catch
                {
                    // The accept failed, so no client task owns this slot. It is returned here,
                    // and the exception is rethrown to the handlers below.
                    semaphore?.Release();
                    throw;
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Info("TCP listener cancellation requested.");
        }
        // Once Dispose has cleared the field, the stopped listener refuses the next accept.
        catch (Exception exception) when (exception is ObjectDisposedException || (exception is InvalidOperationException && _tcpListener is null))
        {
            _logger.Info("TCP listener disposed.");
        }
        catch (SocketException socketEx) when (socketEx.SocketErrorCode == SocketError.OperationAborted || cancellationToken.IsCancellationRequested)
        {
            _logger.Info("TCP listener stopped because socket operations were canceled.");
        }
        catch (Exception ex)
        {
            // Any other failure is logged and rethrown to the caller of StartAsync.
            _logger.Error("TCP listener crashed.", ex);
            throw;
        }
        finally
        {
            _logger.Info("TCP listener stopped.");
        }
    }

    private async Task ProcessClientWithReleaseAsync(
        TcpClient tcpClient,
        CancellationToken cancellationToken)
    {
        try
        {
            await ProcessClientAsync(tcpClient, cancellationToken);
        }
        finally
        {
            // The slot is returned whatever way the client ended. If Dispose has already disposed
            // the semaphore, the resulting ObjectDisposedException is ignored, and once the field
            // is null nothing is released.
            try
            {
                _clientSemaphore?.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    private async Task ProcessClientAsync(TcpClient tcpClient, CancellationToken cancellationToken)
    {
        // Captured before the stream is used. The value is null when the socket has no IP
        // endpoint, and the rate limit is then skipped.
        IPEndPoint? remoteEndPoint = tcpClient.Client.RemoteEndPoint as IPEndPoint;
        string questionSummary = "unknown";

        try
        {
            using (tcpClient)
            using (NetworkStream networkStream = tcpClient.GetStream())
            {
                int queryCount = 0;
                // Zero or negative means no per-connection limit. For example, with 3 the
                // connection closes after three messages have been read.
                int maxQueriesPerConnection = _options.MaxTcpQueriesPerConnection;

                while (!cancellationToken.IsCancellationRequested &&
                       (maxQueriesPerConnection <= 0 || queryCount < maxQueriesPerConnection))
                {
                    byte[]? requestBytes = await ReadDnsMessageAsync(
                        networkStream,
                        GetTcpIdleTimeout(),
                        cancellationToken);

                    // Null means the peer closed, sent a zero length or stopped partway through a
                    // message. Any of these ends the connection.
                    if (requestBytes is null)
                    {
                        break;
                    }

                    queryCount++;

                    // An oversized query closes the whole connection without a reply. A zero or
                    // negative MaxTcpQuerySize disables the check.
                    if (_options.MaxTcpQuerySize > 0 && requestBytes.Length > _options.MaxTcpQuerySize)
                    {
                        _logger.Warning(
                            $"TCP query from {remoteEndPoint?.Address}:{remoteEndPoint?.Port} rejected because size {requestBytes.Length} exceeds max {_options.MaxTcpQuerySize}.");
                        return;
                    }

                    // Once the free window ends without a valid Pro license, the connection is
                    // closed and no reply is sent.
                    if (!_runtimeLicenseState.CanResolveQueries)
                    {
                        _logger.Warning(
                            $"TCP query from {remoteEndPoint?.Address}:{remoteEndPoint?.Port} dropped because the free runtime limit expired. Restart the server or install a Pro license.");
                        return;
                    }

                    if (remoteEndPoint is not null && !_rateLimiter.IsAllowed(remoteEndPoint.Address))
                    {
                        _logger.Warning(
                            $"TCP query from {remoteEndPoint.Address}:{remoteEndPoint.Port} rejected by rate limit.");
                        return;
                    }

                    // A request that fails to parse yields null. It then skips the domain filter
                    // and still goes to the processor as raw bytes.
                    DnsQuestion? firstQuestion = TryGetFirstQuestion(requestBytes);

                    if (firstQuestion is not null &&
                        IgnoredDomainMatcher.IsIgnored(firstQuestion.Name, _options.IgnoredDomains))
                    {
                        // Both break and return leave the using block and close the connection, so
                        // an ignored query never gets a reply. Only the log line differs.
                        if (!_logger.IsEnabled)
                        {
                            break;
                        }

                        string senderForLog = remoteEndPoint is not null
                            ? $"{remoteEndPoint.Address}:{remoteEndPoint.Port}"
                            : "unknown";

                        _logger.Info($"TCP query from {senderForLog} ignored by domain filter | name={firstQuestion.Name}, type={firstQuestion.Type}, class={firstQuestion.Class}");
                        return;
                    }

                    if (_logger.IsEnabled)
                    {
                        // The summary is built only when logging is on, and it is kept for the
                        // error log in case a later step fails.
                        questionSummary = firstQuestion is not null
                            ? $"name={firstQuestion.Name}, type={firstQuestion.Type}, class={firstQuestion.Class}"
                            : BuildQuestionSummary(requestBytes);
                    }

                    // isUdp false tells the processor that the reply goes back over TCP.
                    byte[] responseBytes = await _dnsQueryProcessor.ProcessAsync(
                        requestBytes,
                        isUdp: false,
                        remoteEndPoint?.Address,
                        cancellationToken);

                    await WriteDnsMessageAsync(networkStream, responseBytes, cancellationToken);

                    if (_logger.IsEnabled)
                    {
                        // Uses the UDP listener's response formatter so log lines look the same
                        // for both transports.
                        string responseSummary = UdpDnsListener.BuildResponseSummary(responseBytes);
                        string senderForLog = remoteEndPoint is not null
                            ? $"{remoteEndPoint.Address}:{remoteEndPoint.Port}"
                            : "unknown";

                        _logger.Info($"TCP query from {senderForLog} | {questionSummary} | {responseSummary}");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            string senderForLog = remoteEndPoint is not null
                ? $"{remoteEndPoint.Address}:{remoteEndPoint.Port}"
                : "unknown";

            // questionSummary holds the last question that was logged. It stays "unknown" if
            // logging is off or no query got that far.
            _logger.Error($"Error while processing TCP client {senderForLog}. Last question: {questionSummary}", ex);
        }
    }


    private static async Task<byte[]?> ReadDnsMessageAsync(
        NetworkStream stream,
        TimeSpan idleTimeout,
        CancellationToken cancellationToken)
    {
        byte[] lengthBuffer = new byte[2];

        bool gotLength = await ReadExactAsync(
            stream,
            lengthBuffer,
            0,
            2,
            idleTimeout,
            cancellationToken);

        if (!gotLength)
        {
            return null;
        }

        // The two-byte length is big-endian. For example, bytes 0x01 0x2C give 300.
        int messageLength = (lengthBuffer[0] << 8) | lengthBuffer[1];

        // A zero-length prefix is treated as the end of the connection rather than as an empty
        // message.
        if (messageLength <= 0)
        {
            return null;
        }

        if (messageLength > 65535)
        {
            return null;
        }

        // The buffer is sized from the prefix, so at most 65535 bytes are allocated per message.
        byte[] messageBuffer = new byte[messageLength];

        bool gotMessage = await ReadExactAsync(
            stream,
            messageBuffer,
            0,
            messageLength,
            idleTimeout,
            cancellationToken);

        if (!gotMessage)
        {
            return null;
        }

        return messageBuffer;
    }

    /// <summary>
    /// Falls back to "invalid" if formatting the question throws. Parse errors already come back as
    /// null and give "unknown".
    /// </summary>
    private string BuildQuestionSummary(byte[] requestBytes)
    {
        try
        {
            DnsQuestion? question = TryGetFirstQuestion(requestBytes);

            return question is null
                ? "unknown"
                : $"name={question.Name}, type={question.Type}, class={question.Class}";
        }
        catch
        {
            return "invalid";
        }
    }

    /// <summary>
    /// Returns only the first question. Any parser exception, or a request with no questions, gives
    /// null.
    /// </summary>
    private DnsQuestion? TryGetFirstQuestion(byte[] requestBytes)
    {
        try
        {
            var request = _dnsRequestParser.Parse(requestBytes);
            return request.Questions.Count > 0
                ? request.Questions[0]
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static async Task WriteDnsMessageAsync(
        NetworkStream stream,
        byte[] messageBytes,
        CancellationToken cancellationToken)
    {
        int length = messageBytes.Length;

        // The prefix is big-endian to match the read side. For example, a 512-byte reply is sent
        // as 0x02 0x00.
        byte[] lengthPrefix =
        [
            (byte)((length >> 8) & 0xff),
            (byte)(length & 0xff)
        ];

        await stream.WriteAsync(lengthPrefix.AsMemory(0, 2), cancellationToken);
        await stream.WriteAsync(messageBytes.AsMemory(0, messageBytes.Length), cancellationToken);
        // Flushing after the prefix and body are written pushes the reply out before the next
        // request is read.
        await stream.FlushAsync(cancellationToken);
    }

    private static async Task<bool> ReadExactAsync(
        Stream stream,
        byte[] buffer,
        int offset,
        int count,
        TimeSpan idleTimeout,
        CancellationToken cancellationToken)
    {
        int totalRead = 0;

        // A single read can return fewer bytes than asked for, so the loop keeps reading at the
        // advancing offset until count bytes have arrived.
        while (totalRead < count)
        {
            ValueTask<int> readTask = stream.ReadAsync(
                buffer.AsMemory(offset + totalRead, count - totalRead),
                cancellationToken);

            // The idle timeout applies to each read, not to the whole message. On expiry WaitAsync
            // throws TimeoutException, which ProcessClientAsync's general catch logs as an error.
            int bytesRead = idleTimeout > TimeSpan.Zero
                ? await readTask.AsTask().WaitAsync(idleTimeout, cancellationToken)
                : await readTask;

            // Zero bytes means the peer closed the stream, and any bytes read so far are
            // discarded.
            if (bytesRead == 0)
            {
                return false;
            }

            totalRead += bytesRead;
        }

        return true;
    }

    private TimeSpan GetTcpIdleTimeout()
    {
        // A zero or negative TcpIdleTimeoutMs gives TimeSpan.Zero, which makes ReadExactAsync wait
        // without a time limit.
        if (_options.TcpIdleTimeoutMs > 0)
        {
            return TimeSpan.FromMilliseconds(_options.TcpIdleTimeoutMs);
        }

        return TimeSpan.Zero;
    }

    public void Dispose()
    {
        // Stop makes the pending accept fail. Clearing the field first lets StartAsync's filter
        // treat the resulting InvalidOperationException as a disposal.
        _tcpListener?.Stop();
        _tcpListener = null;

        // Client tasks still running swallow the ObjectDisposedException from Release. A WaitAsync
        // blocked in StartAsync fails with the same exception, which ends the loop as a disposal.
        _clientSemaphore?.Dispose();
        _clientSemaphore = null;
    }
}
