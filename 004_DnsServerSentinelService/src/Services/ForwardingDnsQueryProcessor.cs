/*
 * Answers one DNS query by trying, in order, local records, a configured global fallback address,
 * the response cache and an upstream server. The request is parsed and answered by the local
 * processor. If the local response has no answers, an A or AAAA fallback may answer instead. Only
 * a local Refused response, with forwarding enabled and the client on the recursion allowlist,
 * goes on to the cache and then upstream. Non-truncated upstream replies are cached, and over UDP
 * any reply above the client's payload limit becomes an empty TC=1 response.
 */
using System.Net;
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Resolvers;
using DnsServerSentinel.Core.Services;
using DnsServerSentinel.Service.Models;

namespace DnsServerSentinel.Service.Services;

public class ForwardingDnsQueryProcessor
{
    private readonly ServiceRuntimeOptions _options;
    private readonly FileLogger _logger;
    private readonly DnsRequestParser _requestParser;
    private readonly DnsResponseBuilder _responseBuilder;
    private readonly DnsQueryProcessor _localProcessor;
    private readonly UpstreamDnsForwarder _forwarder;
    private readonly DnsResponseCache _cache;

    public ForwardingDnsQueryProcessor(
        ServiceRuntimeOptions options,
        IDnsRecordStore recordStore,
        FileLogger logger,
        UpstreamDnsForwarder forwarder,
        DnsResponseCache cache)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _requestParser = new DnsRequestParser();
        _responseBuilder = new DnsResponseBuilder();
        _localProcessor = new DnsQueryProcessor(recordStore ?? throw new ArgumentNullException(nameof(recordStore)));
        _forwarder = forwarder ?? throw new ArgumentNullException(nameof(forwarder));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    public byte[] Process(byte[] requestBytes, bool isUdp, IPAddress? clientAddress = null)
    {
        // This blocks the calling thread until the async path finishes.
        return ProcessAsync(requestBytes, isUdp, clientAddress).GetAwaiter().GetResult();
    }

    public async Task<byte[]> ProcessAsync(
        byte[] requestBytes,
        bool isUdp,
        IPAddress? clientAddress = null,
        CancellationToken cancellationToken = default)
    {
        DnsRequest request;
        try
        {
            request = _requestParser.Parse(requestBytes);
        }
        catch
        {
            // Unparsable input goes to the local processor's byte-based overload, which builds its
            // own reply.
            return _localProcessor.Process(requestBytes, isUdp);
        }

        var localResponse = _localProcessor.Process(request, isUdp);
        // The fallback check precedes the Refused check, so an enabled fallback also replaces
        // refused, NXDOMAIN or empty answers and takes priority over forwarding.
        if (request.Questions.Count > 0 && !DnsPacketUtility.HasAnswerRecords(localResponse))
        {
            var fallbackResponse = TryBuildGlobalFallbackResponse(request);
            if (fallbackResponse != null)
            {
                if (_logger.IsEnabled)
                {
                    var fallbackQuestion = request.Questions[0];
                    _logger.Info($"Global fallback response used for question={DnsNameHelper.Normalize(fallbackQuestion.Name)} {fallbackQuestion.Type} {fallbackQuestion.Class}.");
                }

                return fallbackResponse;
            }
        }

        var responseCode = DnsPacketUtility.ReadResponseCode(localResponse);
        // Every response code other than Refused is returned as the local answer, and so is
        // Refused when forwarding is off.
        if (responseCode != DnsResponseCode.Refused || !_options.AllowForwarding)
        {
            return localResponse;
        }

        if (request.Questions.Count == 0)
        {
            return localResponse;
        }

        if (!IsRecursionAllowed(clientAddress))
        {
            _logger.Warning($"Forwarding refused for client={clientAddress} because it is not in recursion allowlist.");
            return localResponse;
        }

        var question = request.Questions[0];
        // The question text is only formatted when logging is on, since it appears only in log
        // messages.
        var questionText = _logger.IsEnabled
            ? $"{DnsNameHelper.Normalize(question.Name)} {question.Type} {question.Class}"
            : string.Empty;

        if (_cache.TryGet(request, out var cachedResponse, out var cacheLookup))
        {
            // A cached entry can be larger than this UDP client allows. The client gets TC=1 and
            // can retry over TCP, where the same entry is served.
            if (isUdp && DnsPacketUtility.ExceedsUdpPayload(cachedResponse, request))
            {
                if (_logger.IsEnabled)
                {
                    _logger.Info("Forwarding cache HIT response for " + questionText + " exceeds UDP payload. Returning TC=1.");
                }

                return DnsPacketUtility.BuildTruncatedResponse(request);
            }

            if (_logger.IsEnabled)
            {
                _logger.Info($"Forwarding served from cache question={questionText}, key={cacheLookup.Key}, ttlRemaining={cacheLookup.RemainingTtlSeconds}.");
            }

            return cachedResponse;
        }

        if (_logger.IsEnabled)
        {
            _logger.Info($"Forwarding cache {cacheLookup.Status.ToUpperInvariant()} for question={questionText}. Querying upstream.");
        }

        var upstreamResponse = await _forwarder.ForwardAsync(requestBytes, isUdp, cancellationToken);
        if (upstreamResponse == null)
        {
            if (_logger.IsEnabled)
            {
                _logger.Warning("Forwarding failed for question=" + questionText + ". Returning SERVFAIL.");
            }

            return DnsPacketUtility.BuildServerFailureResponse(request);
        }

        if (!DnsPacketUtility.IsTruncated(upstreamResponse))
        {
            // Storing comes before the UDP size check. An answer too big for this client is still
            // cached, so a TCP retry of the same question can be served from the cache.
            _cache.Store(request, upstreamResponse);
        }
        else if (_logger.IsEnabled)
        {
            _logger.Info("Forwarded response for question=" + questionText + " is truncated. Skipping cache store.");
        }

        if (isUdp && DnsPacketUtility.ExceedsUdpPayload(upstreamResponse, request))
        {
            if (_logger.IsEnabled)
            {
                _logger.Info("Forwarded response for question=" + questionText + " exceeds UDP payload. Returning TC=1.");
            }

            return DnsPacketUtility.BuildTruncatedResponse(request);
        }

        return upstreamResponse;
    }

    private bool IsRecursionAllowed(IPAddress? clientAddress)
    {
        if (clientAddress == null)
        {
            // A null address, as from the synchronous overload's default, skips the allowlist
            // check.
            return true;
        }

        if (_options.RecursionAllowlist == null || _options.RecursionAllowlist.Count == 0)
        {
            return false;
        }

        var clientText = clientAddress.ToString();
        return _options.RecursionAllowlist.Any(
            x => string.Equals((x ?? string.Empty).Trim(), clientText, StringComparison.OrdinalIgnoreCase));
    }

    private byte[]? TryBuildGlobalFallbackResponse(DnsRequest request)
    {
        var question = request.Questions[0];
        // Only the IN class and A or AAAA questions, each with its own switch, get a fallback
        // answer.
        if (question.Class != DnsQueryClass.IN)
        {
            return null;
        }

        DnsAnswer? answer = null;
        if (question.Type == DnsRecordType.A && _options.GlobalFallbackAEnabled)
        {
            // Fallback answers carry a fixed 60-second TTL.
            answer = _responseBuilder.CreateAAnswer(
                DnsNameHelper.Normalize(question.Name),
                _options.GlobalFallbackAAddress,
                60);
        }
        else if (question.Type == DnsRecordType.AAAA && _options.GlobalFallbackAaaaEnabled)
        {
            answer = _responseBuilder.CreateAaaaAnswer(
                DnsNameHelper.Normalize(question.Name),
                _options.GlobalFallbackAaaaAddress,
                60);
        }

        if (answer == null)
        {
            return null;
        }

        var response = new DnsResponse
        {
            TransactionId = request.Header.TransactionId,
            IsAuthoritativeAnswer = false,
            IsRecursionAvailable = _options.AllowForwarding,
            ResponseCode = DnsResponseCode.NoError,
            HasEdns = request.HasEdns,
            UdpPayloadSize = request.UdpPayloadSize
        };
        response.Questions.AddRange(request.Questions);
        response.Answers.Add(answer);
        return _responseBuilder.Build(response);
    }
}
