/*
 * Encodes DNS queries and decodes replies with the project's DnsPacketWriter and DnsPacketReader,
 * so tests compare parsed fields instead of raw bytes. Query writes the 12-byte header, one
 * question and an optional EDNS OPT record. DnsMessageView.Parse walks the header, the questions
 * and the three record sections in wire order, and DnsRecordView interprets a record's data only
 * when asked.
 */
using System.Net;
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Packets;

namespace DnsServerSentinel.Tests;

/// <summary>
/// Builds queries as wire bytes and reads answers back from bytes, so the tests see what a client
/// sees.
/// </summary>
internal static class DnsWire
{
    /// <summary>
    /// Header fields go in wire order: id, flags, then the question, answer, authority and
    /// additional counts. Flags 0x0100 sets only the recursion-desired bit. The additional count is
    /// 1 exactly when ednsPayload is given, matching the OPT record appended after the question.
    /// </summary>
    public static byte[] Query(string name, DnsRecordType type, ushort id = 0x1234, ushort queryClass = 1, ushort? ednsPayload = null)
    {
        var writer = new DnsPacketWriter();
        writer.WriteUInt16(id);
        writer.WriteUInt16(0x0100);
        writer.WriteUInt16(1);
        writer.WriteUInt16(0);
        writer.WriteUInt16(0);
        writer.WriteUInt16((ushort)(ednsPayload.HasValue ? 1 : 0));
        writer.WriteDomainName(name);
        writer.WriteUInt16((ushort)type);
        writer.WriteUInt16(queryClass);
        if (ednsPayload.HasValue)
        {
            // The OPT record has the root name (a single zero byte), type OPT, the requested UDP
            // payload size in the class field, a zero extended-rcode, version and flags word in
            // the TTL field, and zero-length data.
            writer.WriteByte(0);
            writer.WriteUInt16((ushort)DnsRecordType.OPT);
            writer.WriteUInt16(ednsPayload.Value);
            writer.WriteUInt32(0);
            writer.WriteUInt16(0);
        }

        return writer.ToArray();
    }
}

internal sealed record DnsRecordView(string Name, DnsRecordType Type, ushort Class, uint Ttl, byte[] Data)
{
    public string Target => new DnsPacketReader(Data).ReadDomainName();

    /// <summary>
    /// new IPAddress accepts 4-byte data as IPv4 and 16-byte data as IPv6; data of any other length
    /// makes the constructor throw.
    /// </summary>
    public string Address => new IPAddress(Data).ToString();
}

internal sealed class DnsMessageView
{
    public ushort Id { get; private init; }
    public ushort Flags { get; private init; }
    /// <summary>
    /// These follow the standard header layout: the response code is the low four bits, 0x0400 is
    /// the authoritative-answer bit and 0x0200 is the truncation bit.
    /// </summary>
    public DnsResponseCode ResponseCode => (DnsResponseCode)(Flags & 0x0F);
    public bool IsAuthoritative => (Flags & 0x0400) != 0;
    public bool IsTruncated => (Flags & 0x0200) != 0;
    public List<(string Name, DnsRecordType Type)> Questions { get; } = new();
    public List<DnsRecordView> Answers { get; } = new();
    public List<DnsRecordView> Authorities { get; } = new();
    public List<DnsRecordView> Additionals { get; } = new();

    public static DnsMessageView Parse(byte[] bytes)
    {
        var reader = new DnsPacketReader(bytes);
        var message = new DnsMessageView { Id = reader.ReadUInt16(), Flags = reader.ReadUInt16() };
        // The four counts are read in header order: questions, answers, authorities and
        // additionals.
        var counts = new int[4];
        for (var i = 0; i < 4; i++)
        {
            counts[i] = reader.ReadUInt16();
        }

        for (var i = 0; i < counts[0]; i++)
        {
            var name = reader.ReadDomainName();
            message.Questions.Add((name, (DnsRecordType)reader.ReadUInt16()));
            // The question class is read only to advance past it; its value is discarded.
            reader.ReadUInt16();
        }

        ReadSection(reader, counts[1], message.Answers);
        ReadSection(reader, counts[2], message.Authorities);
        ReadSection(reader, counts[3], message.Additionals);
        return message;
    }

    private static void ReadSection(DnsPacketReader reader, int count, List<DnsRecordView> section)
    {
        for (var i = 0; i < count; i++)
        {
            var name = reader.ReadDomainName();
            var type = (DnsRecordType)reader.ReadUInt16();
            var recordClass = reader.ReadUInt16();
            var ttl = reader.ReadUInt32();
            // The RDLENGTH field sizes the data array, and copying that many bytes leaves the
            // reader at the start of the next record.
            var data = new byte[reader.ReadUInt16()];
            for (var j = 0; j < data.Length; j++)
            {
                data[j] = reader.ReadByte();
            }

            section.Add(new DnsRecordView(name, type, recordClass, ttl, data));
        }
    }
}
