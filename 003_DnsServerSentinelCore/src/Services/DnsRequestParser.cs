/*
 * Decodes a DNS request packet into a DnsRequest: the 12-byte header, each question, and, from the
 * additional section, whether an OPT record is present and what payload size it advertises. Answer
 * and authority records are read and discarded only to move the reader past them. Input shorter
 * than 12 bytes is rejected with ArgumentException before any reading.
 */
using System;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Packets;

namespace DnsServerSentinel.Core.Services;

public class DnsRequestParser
{
    public Models.DnsRequest Parse(byte[] requestBytes)
    {
        // 12 bytes is the fixed DNS header: ID, flags, and four section counts of two bytes each.
        if (requestBytes == null || requestBytes.Length < 12)
        {
            throw new ArgumentException("Invalid DNS request.", nameof(requestBytes));
        }

        var reader = new DnsPacketReader(requestBytes);
        var request = new Models.DnsRequest();

        request.Header.TransactionId = reader.ReadUInt16();

        // Flags layout: bit 15 QR, bits 11-14 opcode, then AA, TC, RD, RA, bits 4-6 reserved, low
        // 4 bits RCODE. For example, 0x0100 is a standard query with only RD set.
        var flags = reader.ReadUInt16();
        request.Header.IsResponse = (flags & 0x8000) != 0;
        request.Header.Opcode = (byte)((flags >> 11) & 0x0F);
        request.Header.AuthoritativeAnswer = (flags & 0x0400) != 0;
        request.Header.Truncation = (flags & 0x0200) != 0;
        request.Header.RecursionDesired = (flags & 0x0100) != 0;
        request.Header.RecursionAvailable = (flags & 0x0080) != 0;
        request.Header.Reserved = (byte)((flags >> 4) & 0x07);
        request.Header.ResponseCode = (byte)(flags & 0x0F);

        request.Header.QuestionCount = reader.ReadUInt16();
        request.Header.AnswerCount = reader.ReadUInt16();
        request.Header.AuthorityCount = reader.ReadUInt16();
        request.Header.AdditionalCount = reader.ReadUInt16();

        // The loop runs as many times as the header's question count says; type and class are cast
        // without checking that they are defined enum values.
        for (int i = 0; i < request.Header.QuestionCount; i++)
        {
            var question = new Models.DnsQuestion
            {
                Name = reader.ReadDomainName(),
                Type = (Enums.DnsRecordType)reader.ReadUInt16(),
                Class = (Enums.DnsQueryClass)reader.ReadUInt16()
            };

            request.Questions.Add(question);
        }

        // Sections follow one another in the packet, so answers and authorities must be consumed
        // first to reach the additional records.
        SkipResourceRecords(reader, request.Header.AnswerCount);
        SkipResourceRecords(reader, request.Header.AuthorityCount);
        ReadAdditionalRecords(reader, request);

        return request;
    }

    /// <summary>
    /// In an OPT record the class field holds the requester's UDP payload size, which is why it is
    /// read here instead of being skipped.
    /// </summary>
    private static void ReadAdditionalRecords(DnsPacketReader reader, Models.DnsRequest request)
    {
        for (int i = 0; i < request.Header.AdditionalCount; i++)
        {
            reader.ReadDomainName();
            var recordType = reader.ReadUInt16();
            var recordClass = reader.ReadUInt16();
            // The TTL field is read only to advance the reader.
            reader.ReadUInt32();
            var rdLength = reader.ReadUInt16();

            if (recordType == (ushort)Enums.DnsRecordType.OPT)
            {
                request.HasEdns = true;
                // Sizes below 512 are raised to 512; for example, class 1232 gives 1232 and class
                // 0 gives 512.
                request.UdpPayloadSize = recordClass >= 512 ? recordClass : (ushort)512;
            }

            // RDATA is consumed byte by byte so the next record starts at the correct offset.
            for (int j = 0; j < rdLength; j++)
            {
                reader.ReadByte();
            }
        }
    }

    /// <summary>
    /// Reads each record's name, type, class and TTL, then skips RDLENGTH bytes of data.
    /// </summary>
    private static void SkipResourceRecords(DnsPacketReader reader, ushort count)
    {
        for (int i = 0; i < count; i++)
        {
            reader.ReadDomainName();
            reader.ReadUInt16();
            reader.ReadUInt16();
            reader.ReadUInt32();
            var rdLength = reader.ReadUInt16();
            for (int j = 0; j < rdLength; j++)
            {
                reader.ReadByte();
            }
        }
    }
}
