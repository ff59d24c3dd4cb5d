/*
 * Reads and rewrites fields of raw DNS wire-format packets without building full message objects,
 * and builds small truncated or SERVFAIL replies that echo a request's questions. The TTL helpers
 * walk the packet in one pass with a DnsPacketReader: the 12-byte header and its four section
 * counts, then the questions, then every resource record. Each record's RDATA is skipped using its
 * length prefix. GetMinimumCacheTtl uses this walk to pick a cache lifetime.
 * WithTransactionIdAndRemainingTtl works on a copy and rewrites the TTLs in place, so a cached
 * response can be replayed with counted-down TTLs.
 */
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Packets;
using DnsServerSentinel.Core.Services;

namespace DnsServerSentinel.Service.Services;

internal static class DnsPacketUtility
{
    public static ushort ReadTransactionId(byte[] packet)
    {
        if (packet == null || packet.Length < 2)
        {
            return 0;
        }

        // The ID is the big-endian first two bytes, so 0x12 0x34 gives 0x1234 (4660). Null or
        // one-byte input yields 0.
        return (ushort)((packet[0] << 8) | packet[1]);
    }

    public static DnsResponseCode ReadResponseCode(byte[] packet)
    {
        if (packet == null || packet.Length < 4)
        {
            return DnsResponseCode.FormatError;
        }

        // RCODE is the low four bits of the second flags byte. A header too short to hold it is
        // reported as FormatError.
        return (DnsResponseCode)(packet[3] & 0x0F);
    }

    public static bool IsTruncated(byte[] packet)
    {
        if (packet == null || packet.Length < 4)
        {
            return false;
        }

        // The TC flag is 0x0200 of the big-endian flags word, which is bit 0x02 of byte 2. For
        // example, byte 2 = 0x83 gives 0x83xx & 0x0200 != 0, so the packet is truncated. Packets
        // too short to hold the flags count as not truncated.
        var flags = (ushort)((packet[2] << 8) | packet[3]);
        return (flags & 0b10_0000_0000) != 0;
    }

    public static byte[] WithTransactionIdAndRemainingTtl(
        byte[] packet,
        ushort transactionId,
        int elapsedSeconds)
    {
        // The input is cloned, so the caller's buffer (the cached copy) keeps its stored TTLs and
        // ID. Null input becomes an empty array.
        var cloned = packet != null ? (byte[])packet.Clone() : Array.Empty<byte>();
        // Anything shorter than a DNS header is returned unchanged rather than patched.
        if (cloned.Length < 12)
        {
            return cloned;
        }

        cloned[0] = (byte)((transactionId >> 8) & 0xFF);
        cloned[1] = (byte)(transactionId & 0xFF);
        // A negative elapsed time, such as after a clock step backwards, is treated as zero so
        // TTLs never grow.
        PatchTtls(cloned, Math.Max(0, elapsedSeconds));
        return cloned;
    }

    public static int GetMinimumCacheTtl(byte[] packet)
    {
        if (packet == null || packet.Length < 12)
        {
            return 0;
        }

        try
        {
            var reader = new DnsPacketReader(packet);
            reader.ReadUInt16();
            reader.ReadUInt16();
            var questionCount = reader.ReadUInt16();
            var answerCount = reader.ReadUInt16();
            var authorityCount = reader.ReadUInt16();
            var additionalCount = reader.ReadUInt16();

            SkipQuestions(reader, questionCount);

            // int.MaxValue means no record was seen. It maps to 0, which tells callers not to
            // cache.
            var minimumTtl = int.MaxValue;
            ReadMinimumTtl(reader, answerCount, ref minimumTtl);
            ReadMinimumTtl(reader, authorityCount, ref minimumTtl);
            ReadMinimumTtl(reader, additionalCount, ref minimumTtl);

            return minimumTtl == int.MaxValue ? 0 : Math.Max(0, minimumTtl);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// ANCOUNT sits at bytes 6-7 of the header. Only the count is read, not the records.
    /// </summary>
    public static bool HasAnswerRecords(byte[] packet)
    {
        if (packet == null || packet.Length < 8)
        {
            return false;
        }

        var answerCount = (ushort)((packet[6] << 8) | packet[7]);
        return answerCount > 0;
    }

    public static byte[] BuildTruncatedResponse(DnsRequest request)
    {
        // No answers are included and TC is set. By DNS convention this tells the client to repeat
        // the query over TCP.
        var response = new DnsResponse
        {
            TransactionId = request.Header.TransactionId,
            IsAuthoritativeAnswer = false,
            IsRecursionAvailable = true,
            IsTruncated = true,
            ResponseCode = DnsResponseCode.NoError,
            HasEdns = request.HasEdns,
            UdpPayloadSize = request.UdpPayloadSize
        };

        response.Questions.AddRange(request.Questions);
        var builder = new DnsResponseBuilder();
        return builder.Build(response);
    }

    public static byte[] BuildServerFailureResponse(DnsRequest request)
    {
        var response = new DnsResponse
        {
            TransactionId = request.Header.TransactionId,
            IsAuthoritativeAnswer = false,
            IsRecursionAvailable = true,
            ResponseCode = DnsResponseCode.ServerFailure,
            HasEdns = request.HasEdns,
            UdpPayloadSize = request.UdpPayloadSize
        };

        response.Questions.AddRange(request.Questions);
        var builder = new DnsResponseBuilder();
        return builder.Build(response);
    }

    public static bool ExceedsUdpPayload(byte[] responseBytes, DnsRequest request)
    {
        // Without EDNS the classic 512-byte limit applies. An EDNS size raises it but never lowers
        // it below 512. For example, EDNS 4096 gives 4096, EDNS 200 gives 512.
        var limit = request.HasEdns ? Math.Max(512, (int)request.UdpPayloadSize) : 512;
        return responseBytes.Length > limit;
    }

    private static void PatchTtls(byte[] packet, int elapsedSeconds)
    {
        try
        {
            var reader = new DnsPacketReader(packet);
            reader.ReadUInt16();
            reader.ReadUInt16();
            var questionCount = reader.ReadUInt16();
            var answerCount = reader.ReadUInt16();
            var authorityCount = reader.ReadUInt16();
            var additionalCount = reader.ReadUInt16();

            SkipQuestions(reader, questionCount);

            PatchSectionTtls(packet, reader, answerCount, elapsedSeconds);
            PatchSectionTtls(packet, reader, authorityCount, elapsedSeconds);
            PatchSectionTtls(packet, reader, additionalCount, elapsedSeconds);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each question is a name followed by 16-bit type and class, with no TTL or data.
    /// </summary>
    private static void SkipQuestions(DnsPacketReader reader, ushort questionCount)
    {
        for (var i = 0; i < questionCount; i++)
        {
            reader.ReadDomainName();
            reader.ReadUInt16();
            reader.ReadUInt16();
        }
    }

    private static void ReadMinimumTtl(DnsPacketReader reader, ushort count, ref int minimumTtl)
    {
        for (var i = 0; i < count; i++)
        {
            reader.ReadDomainName();
            var type = reader.ReadUInt16();
            reader.ReadUInt16();
            var ttl = reader.ReadUInt32();
            var dataLength = reader.ReadUInt16();

            // OPT pseudo-records carry EDNS flags in the TTL field, not a lifetime, so they are
            // excluded.
            if (type != (ushort)DnsRecordType.OPT)
            {
                // TTLs above int.MaxValue are capped instead of wrapping negative.
                minimumTtl = Math.Min(minimumTtl, ttl > int.MaxValue ? int.MaxValue : (int)ttl);
            }

            for (var j = 0; j < dataLength; j++)
            {
                reader.ReadByte();
            }
        }
    }

    private static void PatchSectionTtls(
        byte[] packet,
        DnsPacketReader reader,
        ushort count,
        int elapsedSeconds)
    {
        for (var i = 0; i < count; i++)
        {
            reader.ReadDomainName();
            var type = reader.ReadUInt16();
            reader.ReadUInt16();
            // The offset is captured before reading the TTL so the same four bytes can be
            // overwritten afterwards.
            var ttlOffset = reader.Position;
            var ttl = reader.ReadUInt32();
            var dataLength = reader.ReadUInt16();

            if (type != (ushort)DnsRecordType.OPT)
            {
                // remaining = ttl - elapsed, floored at zero. For example, 300 - 45 gives 255,
                // while 30 - 45 gives 0.
                var remainingTtl = ttl > elapsedSeconds
                    ? unchecked((uint)((int)ttl - elapsedSeconds))
                    : 0U;
                WriteUInt32(packet, ttlOffset, remainingTtl);
            }

            for (var j = 0; j < dataLength; j++)
            {
                reader.ReadByte();
            }
        }
    }

    private static void WriteUInt32(byte[] packet, int offset, uint value)
    {
        // Offsets that would write past the buffer are ignored rather than throwing.
        if (offset < 0 || offset + 4 > packet.Length)
        {
            return;
        }

        // The value is written in network byte order, most significant byte first.
        packet[offset] = (byte)((value >> 24) & 0xFF);
        packet[offset + 1] = (byte)((value >> 16) & 0xFF);
        packet[offset + 2] = (byte)((value >> 8) & 0xFF);
        packet[offset + 3] = (byte)(value & 0xFF);
    }
}
