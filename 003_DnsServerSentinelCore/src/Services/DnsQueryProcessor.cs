/*
 * Turns raw DNS request bytes into response bytes: the parser decodes the packet, the resolver
 * answers the first question, and the response builder serializes the reply. A parse failure or a
 * null request produces a FormatError reply with transaction ID 0, because no ID is available to
 * echo. Over UDP, a reply larger than the allowed size is rebuilt with only the header fields and
 * questions, and with the truncation flag set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Services;

namespace DnsServerSentinel.Core.Services;

public class DnsQueryProcessor
{
    private readonly DnsRequestParser _requestParser;
    private readonly DnsResponseBuilder _responseBuilder;
    private readonly Resolvers.DnsResolver _resolver;

    /// <summary>
    /// Rejects a null store up front. The record store is used only by the resolver; the parser and
    /// builder are created here and owned by this instance.
    /// </summary>
    public DnsQueryProcessor(Resolvers.IDnsRecordStore recordStore)
    {
        if (recordStore == null)
        {
            throw new ArgumentNullException(nameof(recordStore));
        }

        _requestParser = new DnsRequestParser();
        _responseBuilder = new DnsResponseBuilder();
        _resolver = new Resolvers.DnsResolver(recordStore);
    }

    /// <summary>
    /// Treats the request as non-UDP, so the reply is never size-limited or truncated.
    /// </summary>
    public byte[] Process(byte[] requestBytes)
    {
        return Process(requestBytes, isUdp: false);
    }

    public byte[] Process(byte[] requestBytes, bool isUdp)
    {
        Models.DnsRequest request;
        // The catch is bare, so any exception from parsing becomes a FormatError reply instead of
        // reaching the caller.
        try
        {
            request = _requestParser.Parse(requestBytes);
        }
        catch
        {
            return BuildErrorResponse(0, Enums.DnsResponseCode.FormatError);
        }

        return Process(request, isUdp);
    }

    public byte[] Process(Models.DnsRequest request, bool isUdp)
    {
        if (request == null)
        {
            return BuildErrorResponse(0, Enums.DnsResponseCode.FormatError);
        }

        // Echoes the request's ID and EDNS settings. The reply is marked authoritative with
        // recursion unavailable whatever the resolver returns.
        var response = new Models.DnsResponse
        {
            TransactionId = request.Header.TransactionId,
            IsAuthoritativeAnswer = true,
            IsRecursionAvailable = false,
            HasEdns = request.HasEdns,
            UdpPayloadSize = request.UdpPayloadSize
        };
        // Questions are echoed in every reply built from a parsed request, including the truncated
        // UDP form.
        response.Questions.AddRange(request.Questions);

        if (request.Questions.Count == 0)
        {
            response.ResponseCode = Enums.DnsResponseCode.FormatError;
            return BuildTransportResponse(response, isUdp);
        }

        // Only the first question is resolved; any further questions are echoed back but get no
        // records.
        var question = request.Questions[0];
        var resolveResult = _resolver.Resolve(question);
        response.ResponseCode = resolveResult.ResponseCode;

        // Null or empty sections from the resolver are skipped, leaving the reply's lists empty.
        if (resolveResult.Answers != null && resolveResult.Answers.Count > 0)
        {
            response.Answers.AddRange(resolveResult.Answers);
        }

        if (resolveResult.Authorities != null && resolveResult.Authorities.Count > 0)
        {
            response.Authorities.AddRange(resolveResult.Authorities);
        }

        if (resolveResult.Additionals != null && resolveResult.Additionals.Count > 0)
        {
            response.Additionals.AddRange(resolveResult.Additionals);
        }

        return BuildTransportResponse(response, isUdp);
    }

    private byte[] BuildTransportResponse(Models.DnsResponse response, bool isUdp)
    {
        var responseBytes = _responseBuilder.Build(response);
        if (!isUdp)
        {
            return responseBytes;
        }

        // Without EDNS the limit is 512 bytes; with EDNS it is the advertised size, never below
        // 512. For example, an advertised size of 1232 lets a 1200-byte reply through unchanged.
        var maxUdpSize = response.HasEdns ? Math.Max(512, (int)response.UdpPayloadSize) : 512;
        if (responseBytes.Length <= maxUdpSize)
        {
            return responseBytes;
        }

        // Keeps the header fields and questions but drops the answer, authority and additional
        // records, and sets TC to tell the client the full answer did not fit.
        var truncated = new Models.DnsResponse
        {
            TransactionId = response.TransactionId,
            IsAuthoritativeAnswer = response.IsAuthoritativeAnswer,
            IsRecursionAvailable = response.IsRecursionAvailable,
            IsTruncated = true,
            ResponseCode = response.ResponseCode,
            HasEdns = response.HasEdns,
            UdpPayloadSize = response.UdpPayloadSize
        };
        truncated.Questions.AddRange(response.Questions);

        return _responseBuilder.Build(truncated);
    }

    /// <summary>
    /// Error replies carry no questions, no EDNS and no records, and are not marked authoritative.
    /// </summary>
    private byte[] BuildErrorResponse(ushort transactionId, Enums.DnsResponseCode responseCode)
    {
        var response = new Models.DnsResponse
        {
            TransactionId = transactionId,
            IsAuthoritativeAnswer = false,
            IsRecursionAvailable = false,
            ResponseCode = responseCode
        };

        return _responseBuilder.Build(response);
    }
}
