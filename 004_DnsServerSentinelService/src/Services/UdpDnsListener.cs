using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DnsServerSentinel.Service.Models;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Services;
using DnsServerSentinel.Core.Packets;
using DnsServerSentinel.Core.Enums;
using System.Collections.Generic;
using System.Text;

namespace DnsServerSentinel.Service.Services;

/// <summary>
/// Maneja las queries DNS entrantes via UDP (puerto 53 por defecto).
/// 
/// Es el transport MAS COMÚN de DNS — la mayoría de las queries llegan por UDP.
/// Cada query es independiente (no hay conexión persistente como en TCP).
/// 
/// Flujo:
///   1. Recibe datagrama UDP del cliente
///   2. Verifica licencia, filtros y rate limiting
///   3. Procesa la query DNS (cache → dominios locales → upstream)
///   4. Envía la respuesta de vuelta al cliente
///   5. Logea métricas (outcome, rcode, tiempos) si el logger está habilitado
/// </summary>
public class UdpDnsListener : IDisposable
{
    #region Campos

    private readonly ServiceRuntimeOptions _options;
    private readonly FileLogger _logger;
    private readonly ForwardingDnsQueryProcessor _dnsQueryProcessor;
    private readonly DnsRequestParser _dnsRequestParser;
    private readonly DnsRateLimiter _rateLimiter;
    private readonly RuntimeLicenseState _runtimeLicenseState;
    private UdpClient? _udpClient;
    private SemaphoreSlim? _processingSemaphore;

    #endregion

    #region Constructor

    public UdpDnsListener(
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

    #endregion

    #region Métodos Públicos

    /// <summary>
    /// Inicia el listener UDP y procesa queries en un loop infinito
    /// hasta que se cancele el token.
    /// 
    /// Cada query se procesa en su propio task fire-and-forget
    /// para no bloquear la recepción de nuevas queries.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // An empty or whitespace bind address means all IPv4 interfaces.
        var bindIp = string.IsNullOrWhiteSpace(_options.BindIp) ? "0.0.0.0" : _options.BindIp.Trim();
        // Zero or negative falls back to port 53; no upper range check is made here, so an
        // out-of-range port fails in the UdpClient constructor.
        var port = _options.Port <= 0 ? 53 : _options.Port;

        if (!IPAddress.TryParse(bindIp, out var bindAddress))
        {
            throw new InvalidOperationException("Invalid bind IP address configured for the UDP listener.");
        }

        _udpClient = new UdpClient(new IPEndPoint(bindAddress, port));

        // Zero or negative disables the limit entirely, leaving no semaphore and no concurrency
        // cap.
        if (_options.MaxConcurrentUdpQueries > 0)
        {
            _processingSemaphore = new SemaphoreSlim(
                _options.MaxConcurrentUdpQueries,
                _options.MaxConcurrentUdpQueries);
        }

        _logger.Info($"UDP listener started on {bindIp}:{port}.");

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                UdpReceiveResult receiveResult;

                try
                {
                    receiveResult = await _udpClient.ReceiveAsync(cancellationToken);
                }
                catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionReset)
                {
                    _logger.Warning("UDP receive returned connection reset. The listener will continue.");
                    continue;
                }

                // Read into a local so a concurrent Dispose that nulls the field cannot cause a
                // null dereference between the check and the wait.
                var processingSemaphore = _processingSemaphore;

                if (processingSemaphore is not null)
                {
                    // When the limit is reached, receiving stops here until a running query
                    // finishes, so excess datagrams wait in the socket buffer instead of spawning
                    // unbounded tasks.
                    await processingSemaphore.WaitAsync(cancellationToken);
                }

                // The receive loop does not await processing; the slot taken above is given back
                // in ProcessDatagramInBackgroundAsync's finally, so every path that starts a task
                // must end there.
                _ = ProcessDatagramInBackgroundAsync(receiveResult);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.Info("UDP listener cancellation requested.");
        }
        catch (ObjectDisposedException)
        {
            _logger.Info("UDP listener disposed.");
        }
        catch (SocketException exception) when
            (exception.SocketErrorCode == SocketError.OperationAborted || cancellationToken.IsCancellationRequested)
        {
            _logger.Info("UDP listener stopped because socket operations were canceled.");
        }
        catch (Exception exception)
        {
            _logger.Error("UDP listener crashed.", exception);
            throw;
        }
        finally
        {
            _logger.Info("UDP listener stopped.");
        }
    }

    /// <summary>
    /// Procesa una query en background y libera el semáforo al terminar.
    /// Es fire-and-forget: no espera el resultado.
    /// </summary>
    private async Task ProcessDatagramInBackgroundAsync(UdpReceiveResult receiveResult)
    {
        try
        {
            await ProcessDatagramAsync(receiveResult);
        }
        finally
        {
            try
            {
                // Runs even when processing throws, otherwise each failure would permanently lose
                // one concurrency slot.
                _processingSemaphore?.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    #endregion

    #region Métodos Privados

    /// <summary>
    /// Procesa una query DNS recibida por UDP:
    /// 
    /// 1. Verifica tamaño máximo del datagrama
    /// 2. Verifica que la licencia no haya expirado
    /// 3. Aplica rate limiting por IP
    /// 4. Filtra por dominios ignorados
    /// 5. Procesa la query (cache → local → upstream)
    /// 6. Envía la respuesta al cliente
    /// 7. Logea métricas si el logger está habilitado
    /// </summary>
    private async Task ProcessDatagramAsync(UdpReceiveResult receiveResult)
    {
        var questionSummary = "unknown";
        var responseSummary = "unknown";

        try
        {
            // 1. Verificar tamaño máximo del datagrama
            if (_options.MaxUdpQuerySize > 0 && receiveResult.Buffer.Length > _options.MaxUdpQuerySize)
            {
                _logger.Warning(
                    $"UDP query from {receiveResult.RemoteEndPoint.Address}:{receiveResult.RemoteEndPoint.Port} " +
                    $"rejected because size {receiveResult.Buffer.Length} exceeds max {_options.MaxUdpQuerySize}.");

                return;
            }

            // 2. Verificar que la licencia permita resolver queries
            if (!_runtimeLicenseState.CanResolveQueries)
            {
                if (_logger.IsEnabled)
                {
                    _logger.Warning(
                        $"UDP query from {receiveResult.RemoteEndPoint.Address}:{receiveResult.RemoteEndPoint.Port} " +
                        "dropped because the free runtime limit expired. Restart the server or install a Pro license.");
                }

                return;
            }

            // 3. Verificar rate limiting por IP
            if (!_rateLimiter.IsAllowed(receiveResult.RemoteEndPoint.Address))
            {
                _logger.Warning(
                    $"UDP query from {receiveResult.RemoteEndPoint.Address}:{receiveResult.RemoteEndPoint.Port} rejected by rate limit.");

                return;
            }

            // 4. Filtrar dominios ignorados
            var firstQuestion = TryGetFirstQuestion(receiveResult.Buffer);

            if (firstQuestion is not null &&
                IgnoredDomainMatcher.IsIgnored(firstQuestion.Name, _options.IgnoredDomains))
            {
                if (_logger.IsEnabled)
                {
                    _logger.Info(
                        $"UDP query from {receiveResult.RemoteEndPoint.Address}:{receiveResult.RemoteEndPoint.Port} " +
                        $"ignored by domain filter | name={firstQuestion.Name}, type={firstQuestion.Type}, class={firstQuestion.Class}");
                }

                return;
            }

            // Summary is only built when logging is on, so disabled logging avoids the string
            // work; otherwise it stays "unknown" in the error log.
            if (_logger.IsEnabled)
            {
                questionSummary = firstQuestion is null
                    ? BuildQuestionSummary(receiveResult.Buffer)
                    : $"name={firstQuestion.Name}, type={firstQuestion.Type}, class={firstQuestion.Class}";
            }

            // 5. Procesar la query DNS (cache → local → upstream)
            var responseBytes = await _dnsQueryProcessor.ProcessAsync(
                receiveResult.Buffer,
                true,
                receiveResult.RemoteEndPoint.Address);

            // 6. Enviar respuesta al cliente
            await _udpClient!.SendAsync(
                responseBytes,
                responseBytes.Length,
                receiveResult.RemoteEndPoint);

            if (_logger.IsEnabled)
            {
                responseSummary = BuildResponseSummary(responseBytes);

                _logger.Info(
                    $"UDP query from {receiveResult.RemoteEndPoint.Address}:{receiveResult.RemoteEndPoint.Port} | {questionSummary} | {responseSummary}");
            }
        }
        catch (Exception exception)
        {
            _logger.Error(
                $"Error while processing UDP datagram from {receiveResult.RemoteEndPoint.Address}:{receiveResult.RemoteEndPoint.Port}. Last question: {questionSummary}",
                exception);
        }
    }

    /// <summary>Construye un resumen legible de la primera pregunta DNS del datagrama.</summary>
    private string BuildQuestionSummary(byte[] requestBytes)
    {
        try
        {
            var firstQuestion = TryGetFirstQuestion(requestBytes);

            if (firstQuestion is null)
            {
                return "unknown";
            }

            return $"name={firstQuestion.Name}, type={firstQuestion.Type}, class={firstQuestion.Class}";
        }
        catch
        {
            return "invalid";
        }
    }

    /// <summary>Intenta parsear la primera pregunta del datagrama DNS. Retorna null si falla.</summary>
    private DnsQuestion? TryGetFirstQuestion(byte[] requestBytes)
    {
        try
        {
            var dnsRequest = _dnsRequestParser.Parse(requestBytes);
            return dnsRequest.Questions.Count > 0 ? dnsRequest.Questions[0] : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parsea la respuesta DNS para logging: extrae los value(s) de los answers,
    /// la outcome (ANSWER/NODATA/NXDOMAIN/REFUSED/TRUNCATED), el rcode, y si es truncada.
    /// 
    /// Se decodifican los answers INLINE en lugar de usar ParseResponse()
    /// para evitar un doble parsing del packet y tener el metadata disponible.
    /// </summary>
    /// <remarks>
    /// internal en lugar de private para poder testear con tests unitarios.
    /// </remarks>
    internal static string BuildResponseSummary(byte[] responseBytes)
    {
        try
        {
            var reader = new DnsPacketReader(responseBytes);

            var transactionId = reader.ReadUInt16();
            var flags = reader.ReadUInt16();
            var questionCount = reader.ReadUInt16();
            var answerCount = reader.ReadUInt16();
            var authorityCount = reader.ReadUInt16();
            var additionalCount = reader.ReadUInt16();

            // RCODE is the low 4 bits of the flags word; for example flags 0x8183 gives rcode 3
            // (NXDOMAIN) with TC clear.
            var responseCode = (DnsResponseCode)(flags & 0x000F);
            // TC is bit 0x0200; for example flags 0x8380 has it set.
            var isTruncated = (flags & 0x0200) != 0;

            // Skip questions
            for (var i = 0; i < questionCount; i++)
            {
                reader.ReadDomainName();
                reader.ReadUInt16();
                reader.ReadUInt16();
            }

            var values = new List<string>();

            for (var i = 0; i < answerCount; i++)
            {
                // Owner name, then TYPE, CLASS (skipped), TTL (skipped) and RDLENGTH, in wire
                // order.
                reader.ReadDomainName();
                var recordType = reader.ReadUInt16();
                reader.ReadUInt16();
                reader.ReadUInt32();
                var dataLength = reader.ReadUInt16();

                // Type 1 is A and type 28 is AAAA; a mismatched length falls through to the
                // generic skip so the reader stays aligned.
                if (recordType == 1 && dataLength == 4)
                {
                    var octet1 = reader.ReadByte();
                    var octet2 = reader.ReadByte();
                    var octet3 = reader.ReadByte();
                    var octet4 = reader.ReadByte();
                    values.Add($"{octet1}.{octet2}.{octet3}.{octet4}");
                }
                else if (recordType == 28 && dataLength == 16)
                {
                    var bytes = new byte[16];
                    for (var j = 0; j < 16; j++)
                    {
                        bytes[j] = reader.ReadByte();
                    }

                    values.Add(new IPAddress(bytes).ToString());
                }
                else if (recordType == 5)
                {
                    // After reading the name, any bytes left in RDATA are skipped so the next
                    // record starts at the right offset; the same pattern repeats for NS, SOA and
                    // MX.
                    var rdataStart = reader.Position;
                    var target = reader.ReadDomainName();
                    values.Add(target);
                    var consumed = reader.Position - rdataStart;
                    if (consumed < dataLength)
                    {
                        for (var j = consumed; j < dataLength; j++) reader.ReadByte();
                    }
                }
                else if (recordType == 2)
                {
                    var rdataStart = reader.Position;
                    var nsTarget = reader.ReadDomainName();
                    values.Add(nsTarget);
                    var consumed = reader.Position - rdataStart;
                    if (consumed < dataLength)
                    {
                        for (var j = consumed; j < dataLength; j++) reader.ReadByte();
                    }
                }
                else if (recordType == 6)
                {
                    var rdataStart = reader.Position;
                    var soaMname = reader.ReadDomainName();
                    var soaRname = reader.ReadDomainName();
                    var serial = reader.ReadUInt32();
                    var refresh = reader.ReadUInt32();
                    var retry = reader.ReadUInt32();
                    var expire = reader.ReadUInt32();
                    var minimum = reader.ReadUInt32();
                    values.Add($"{soaMname} {soaRname} {serial} {refresh} {retry} {expire} {minimum}");
                    var consumed = reader.Position - rdataStart;
                    if (consumed < dataLength)
                    {
                        for (var j = consumed; j < dataLength; j++) reader.ReadByte();
                    }
                }
                else if (recordType == 15)
                {
                    var rdataStart = reader.Position;
                    var mxPriority = reader.ReadUInt16();
                    var mxExchange = reader.ReadDomainName();
                    values.Add($"{mxPriority} {mxExchange}");
                    var consumed = reader.Position - rdataStart;
                    if (consumed < dataLength)
                    {
                        for (var j = consumed; j < dataLength; j++) reader.ReadByte();
                    }
                }
                else if (recordType == 16)
                {
                    values.Add(ReadTxtValue(reader, dataLength));
                }
                else
                {
                    for (var j = 0; j < dataLength; j++)
                    {
                        reader.ReadByte();
                    }
                }
            }

            var valuesText = values.Count > 0 ? string.Join(", ", values) : "-";

            var outcome = GetOutcome(responseCode, answerCount, isTruncated);

            return
                $"txid={transactionId}, outcome={outcome}, rcode={responseCode}, tc={isTruncated}, " +
                $"answers={answerCount}, authority={authorityCount}, additional={additionalCount}, " +
                $"values={valuesText}";
        }
        catch
        {
            return "txid=?, outcome=?, rcode=?, tc=?, answers=?, authority=?, additional=?, values=?";
        }
    }

    private static string ReadTxtValue(DnsPacketReader reader, ushort dataLength)
    {
        var bytesRead = 0;
        var sb = new StringBuilder();

        // TXT RDATA is a sequence of length-prefixed strings concatenated without separator; for
        // example bytes 03 'a' 'b' 'c' 01 'd' yield "abcd".
        while (bytesRead < dataLength)
        {
            var stringLength = reader.ReadByte();
            bytesRead++;

            var stringBuffer = new byte[stringLength];

            for (var i = 0; i < stringLength; i++)
            {
                stringBuffer[i] = reader.ReadByte();
            }

            bytesRead += stringLength;
            sb.Append(Encoding.UTF8.GetString(stringBuffer));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Determina el outcome de la respuesta DNS para logging:
    /// - TRUNCATED: el TC bit está activo (respuesta cortada por UDP size limit)
    /// - NXDOMAIN: el dominio no existe (RCODE 3)
    /// - REFUSED: el servidor rechazó la query (RCODE 5)
    /// - NODATA: la query fue válida pero no hay datos del tipo pedido (RCODE 0, 0 answers)
    /// - ANSWER: la query fue resuelta con datos (RCODE 0, N answers)
    /// - OTHER: otros RCODEs (FORMERR, SERVFAIL, NOTIMPL, etc.)
    /// </summary>
    private static string GetOutcome(DnsResponseCode responseCode, int answerCount, bool isTruncated)
    {
        // Truncation is reported first, ahead of any rcode, so a truncated NXDOMAIN logs as
        // TRUNCATED.
        if (isTruncated)
        {
            return "TRUNCATED";
        }

        if (responseCode == DnsResponseCode.NameError)
        {
            return "NXDOMAIN";
        }

        if (responseCode == DnsResponseCode.Refused)
        {
            return "REFUSED";
        }

        if (responseCode == DnsResponseCode.NoError && answerCount == 0)
        {
            return "NODATA";
        }

        if (responseCode == DnsResponseCode.NoError && answerCount > 0)
        {
            return "ANSWER";
        }

        return "OTHER";
    }

    #endregion

    #region IDisposable

    public void Dispose()
    {
        // Disposing the socket makes a pending ReceiveAsync throw, which the receive loop logs as
        // a stop.
        _udpClient?.Dispose();
        _udpClient = null;

        _processingSemaphore?.Dispose();
        _processingSemaphore = null;
    }

    #endregion
}
