/*
 * Turns a DNS response model into wire-format bytes, and builds the resource records that go into
 * it. Build writes the header (ID, flags, four section counts), then the questions, then the
 * answer, authority and additional records through WriteResourceRecords, and finally an EDNS OPT
 * pseudo-record when HasEdns is set. The Create*Answer methods validate or parse a presentation
 * value, encode its RDATA into a byte array, and return a DnsAnswer of class IN with a normalized
 * owner name. Build copies each record's Data verbatim as RDATA, so the creators must produce
 * complete encoded RDATA. No state is kept between calls, and each encoding call uses its own
 * writer.
 */
using System.Net;
using System.Text;
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Packets;
using DnsServerSentinel.Core.Validation;

namespace DnsServerSentinel.Core.Services;

public class DnsResponseBuilder
{
    public byte[] Build(DnsResponse response)
    {
        if (response == null)
        {
            throw new ArgumentNullException(nameof(response));
        }

        var writer = new DnsPacketWriter();

        // The transaction ID is written first so the response carries the same ID as the query it
        // answers.
        writer.WriteUInt16(response.TransactionId);

        ushort flags = 0;
        // Sets the QR bit (0x8000) to mark the message as a response; any flag bit not set below,
        // including opcode and RD, stays zero.
        flags |= 32768;

        if (response.IsAuthoritativeAnswer)
        {
            // 1024, 512 and 128 are the AA, TC and RA bits of the DNS header flags word.
            flags |= 1024;
        }

        if (response.IsTruncated)
        {
            flags |= 512;
        }

        if (response.IsRecursionAvailable)
        {
            flags |= 128;
        }

        // Only the low four bits hold RCODE, so higher values are masked away: code 3 stays 3,
        // while 16 becomes 0.
        flags |= (ushort)((ushort)response.ResponseCode & 15);

        writer.WriteUInt16(flags);
        // Counts are cast to 16 bits, so a section with more than 65535 entries would wrap.
        writer.WriteUInt16((ushort)response.Questions.Count);
        writer.WriteUInt16((ushort)response.Answers.Count);
        writer.WriteUInt16((ushort)response.Authorities.Count);
        // ARCOUNT includes one extra record for the OPT pseudo-record, which must then be written
        // after the Additionals, as done below.
        writer.WriteUInt16((ushort)(response.Additionals.Count + (response.HasEdns ? 1 : 0)));

        foreach (var question in response.Questions)
        {
            writer.WriteDomainName(question.Name);
            writer.WriteUInt16((ushort)question.Type);
            writer.WriteUInt16((ushort)question.Class);
        }

        WriteResourceRecords(writer, response.Answers);
        WriteResourceRecords(writer, response.Authorities);
        WriteResourceRecords(writer, response.Additionals);
        // The OPT record must come last so that it falls inside the additional section whose count
        // was raised above.
        if (response.HasEdns)
        {
            WriteEdnsOptRecord(writer, response.UdpPayloadSize);
        }

        return writer.ToArray();
    }

    private static void WriteEdnsOptRecord(DnsPacketWriter writer, ushort udpPayloadSize)
    {
        // An OPT record is owned by the root name, written here as an empty string, and 41 is the
        // OPT type code.
        writer.WriteDomainName(string.Empty);
        writer.WriteUInt16(41);
        // The CLASS field carries the advertised UDP payload size, raised to at least 512: a value
        // of 400 is sent as 512, while 1232 is sent unchanged.
        writer.WriteUInt16(udpPayloadSize < 512 ? (ushort)512 : udpPayloadSize);
        // A zero TTL field leaves extended RCODE, version and flags at zero; the zero RDLENGTH
        // that follows means the record has no options.
        writer.WriteUInt32(0);
        writer.WriteUInt16(0);
    }

    private static void WriteResourceRecords(DnsPacketWriter writer, List<DnsAnswer> records)
    {
        for (int i = 0; i < records.Count; i++)
        {
            var record = records[i];
            // A record with null Data is written with an RDLENGTH of 0 rather than failing.
            var data = record.Data ?? Array.Empty<byte>();

            writer.WriteDomainName(record.Name);
            writer.WriteUInt16((ushort)record.Type);
            writer.WriteUInt16((ushort)record.Class);
            // A negative TTL is clamped to 0 on the wire, so -5 is sent as 0; the model keeps the
            // original value.
            writer.WriteUInt32((uint)Math.Max(0, record.Ttl));
            // RDLENGTH is a 16-bit field, so Data longer than 65535 bytes would wrap the length.
            writer.WriteUInt16((ushort)data.Length);
            writer.WriteBytes(data);
        }
    }

    public DnsAnswer CreateAAnswer(string name, string ipAddress, int ttl)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Record name is required.", nameof(name));
        }

        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            throw new ArgumentException("IP address is required.", nameof(ipAddress));
        }

        // IPAddress.Parse throws on malformed text. GetAddressBytes returns 4 bytes for IPv4 and
        // 16 for IPv6, so passing "::1" here reaches the length check and throws.
        var ipBytes = IPAddress.Parse(ipAddress).GetAddressBytes();
        if (ipBytes.Length != 4)
        {
            throw new InvalidOperationException("The specified IP address is not a valid IPv4 address.");
        }

        return new DnsAnswer
        {
            Name = DnsNameHelper.Normalize(name),
            Type = DnsRecordType.A,
            Class = DnsQueryClass.IN,
            Ttl = ttl,
            Data = ipBytes,
        };
    }

    public DnsAnswer CreateAaaaAnswer(string name, string ipAddress, int ttl)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Record name is required.", nameof(name));
        }

        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            throw new ArgumentException("IP address is required.", nameof(ipAddress));
        }

        var ipBytes = IPAddress.Parse(ipAddress).GetAddressBytes();
        if (ipBytes.Length != 16)
        {
            throw new InvalidOperationException("The specified IP address is not a valid IPv6 address.");
        }

        return new DnsAnswer
        {
            Name = DnsNameHelper.Normalize(name),
            Type = DnsRecordType.AAAA,
            Class = DnsQueryClass.IN,
            Ttl = ttl,
            Data = ipBytes,
        };
    }

    public DnsAnswer CreateCNameAnswer(string name, string canonicalName, int ttl)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Record name is required.", nameof(name));
        }

        if (string.IsNullOrWhiteSpace(canonicalName))
        {
            throw new ArgumentException("Canonical name is required.", nameof(canonicalName));
        }

        // The target name is encoded with a separate, empty writer, so the RDATA bytes depend only
        // on canonicalName and are copied unchanged when Build writes the record.
        var writer = new DnsPacketWriter();
        writer.WriteDomainName(canonicalName);

        return new DnsAnswer
        {
            Name = DnsNameHelper.Normalize(name),
            Type = DnsRecordType.CNAME,
            Class = DnsQueryClass.IN,
            Ttl = ttl,
            Data = writer.ToArray(),
        };
    }

    public DnsAnswer CreatePtrAnswer(string name, string ptrName, int ttl)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Record name is required.", nameof(name));
        }

        if (string.IsNullOrWhiteSpace(ptrName))
        {
            throw new ArgumentException("PTR name is required.", nameof(ptrName));
        }

        var writer = new DnsPacketWriter();
        writer.WriteDomainName(ptrName);

        return new DnsAnswer
        {
            Name = DnsNameHelper.Normalize(name),
            Type = DnsRecordType.PTR,
            Class = DnsQueryClass.IN,
            Ttl = ttl,
            Data = writer.ToArray(),
        };
    }

    public DnsAnswer CreateNsAnswer(string name, string nameServer, int ttl)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Record name is required.", nameof(name));
        }

        if (string.IsNullOrWhiteSpace(nameServer))
        {
            throw new ArgumentException("Name server is required.", nameof(nameServer));
        }

        var writer = new DnsPacketWriter();
        writer.WriteDomainName(nameServer);

        return new DnsAnswer
        {
            Name = DnsNameHelper.Normalize(name),
            Type = DnsRecordType.NS,
            Class = DnsQueryClass.IN,
            Ttl = ttl,
            Data = writer.ToArray(),
        };
    }

    public DnsAnswer CreateSoaAnswer(string name, string value, int ttl)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Record name is required.", nameof(name));
        }

        // The parser supplies every SOA field; they are written below in SOA RDATA order: primary
        // server, hostmaster mailbox, then five 32-bit values.
        DnsRecordValidator.ParseSoaValue(value, out var primaryNameServer, out var hostmaster, out var serial, out var refresh, out var retry, out var expire, out var minimumTtl);

        var writer = new DnsPacketWriter();
        writer.WriteDomainName(primaryNameServer);
        writer.WriteDomainName(hostmaster);
        writer.WriteUInt32(serial);
        writer.WriteUInt32(refresh);
        writer.WriteUInt32(retry);
        writer.WriteUInt32(expire);
        writer.WriteUInt32(minimumTtl);

        return new DnsAnswer
        {
            Name = DnsNameHelper.Normalize(name),
            Type = DnsRecordType.SOA,
            Class = DnsQueryClass.IN,
            Ttl = ttl,
            Data = writer.ToArray(),
        };
    }

    public DnsAnswer CreateTxtAnswer(string name, string text, int ttl)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Record name is required.", nameof(name));
        }

        if (text == null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        // TXT RDATA is a sequence of character-strings, each a length byte followed by at most 255
        // bytes.
        var rawData = new List<byte>();
        var textBytes = Encoding.UTF8.GetBytes(text);
        int offset = 0;

        while (offset < textBytes.Length)
        {
            // Long text is split into 255-byte chunks: 600 UTF-8 bytes become segments of 255, 255
            // and 90, giving 603 bytes of RDATA.
            int segmentLength = Math.Min(255, textBytes.Length - offset);
            rawData.Add((byte)segmentLength);

            for (int i = 0; i < segmentLength; i++)
            {
                rawData.Add(textBytes[offset + i]);
            }

            offset += segmentLength;
        }

        // Empty text skips the loop, so a single zero length byte is added to encode one empty
        // string rather than leaving the RDATA empty.
        if (textBytes.Length == 0)
        {
            rawData.Add(0);
        }

        return new DnsAnswer
        {
            Name = DnsNameHelper.Normalize(name),
            Type = DnsRecordType.TXT,
            Class = DnsQueryClass.IN,
            Ttl = ttl,
            Data = rawData.ToArray(),
        };
    }

    public DnsAnswer CreateMxAnswer(string name, string value, int ttl)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Record name is required.", nameof(name));
        }

        DnsRecordValidator.ParseMxValue(value, out var preference, out var exchange);

        var writer = new DnsPacketWriter();
        // MX RDATA is a 16-bit preference followed by the exchange host name.
        writer.WriteUInt16(preference);
        writer.WriteDomainName(exchange);

        return new DnsAnswer
        {
            Name = DnsNameHelper.Normalize(name),
            Type = DnsRecordType.MX,
            Class = DnsQueryClass.IN,
            Ttl = ttl,
            Data = writer.ToArray(),
        };
    }

    public DnsAnswer CreateSrvAnswer(string name, string value, int ttl)
    {
        // The record name is only checked inside CreateAnswer, so a malformed value throws from
        // the parser before an empty name is reported. The same order applies to the other
        // creators that call CreateAnswer.
        DnsRecordValidator.ParseSrvValue(value, out var priority, out var weight, out var port, out var target);
        var writer = new DnsPacketWriter();
        writer.WriteUInt16(priority);
        writer.WriteUInt16(weight);
        writer.WriteUInt16(port);
        writer.WriteDomainName(target);
        return CreateAnswer(name, DnsRecordType.SRV, ttl, writer.ToArray());
    }

    public DnsAnswer CreateCaaAnswer(string name, string value, int ttl)
    {
        // CAA RDATA is a flags byte, a tag length byte, the ASCII tag, and then the value, which
        // has no length prefix and runs to the end of the RDATA.
        DnsRecordValidator.ParseCaaValue(value, out var flags, out var tag, out var caaValue);
        var tagBytes = Encoding.ASCII.GetBytes(tag);
        var valueBytes = Encoding.UTF8.GetBytes(caaValue);
        // The tag length must fit in one byte, so longer tags are rejected; the value is not
        // limited here.
        if (tagBytes.Length > byte.MaxValue)
        {
            throw new InvalidOperationException("CAA tag cannot exceed 255 bytes.");
        }

        var data = new List<byte>();
        data.Add(flags);
        data.Add((byte)tagBytes.Length);
        data.AddRange(tagBytes);
        data.AddRange(valueBytes);
        return CreateAnswer(name, DnsRecordType.CAA, ttl, data.ToArray());
    }

    public DnsAnswer CreateDsAnswer(string name, string value, int ttl)
    {
        // DS RDATA is key tag, algorithm, digest type, then the raw digest bytes to the end of the
        // RDATA.
        DnsRecordValidator.ParseDsValue(value, out var keyTag, out var algorithm, out var digestType, out var digest);
        var writer = new DnsPacketWriter();
        writer.WriteUInt16(keyTag);
        writer.WriteByte(algorithm);
        writer.WriteByte(digestType);
        writer.WriteBytes(digest);
        return CreateAnswer(name, DnsRecordType.DS, ttl, writer.ToArray());
    }

    public DnsAnswer CreateDnsKeyAnswer(string name, string value, int ttl)
    {
        // DNSKEY RDATA is 16-bit flags, protocol byte, algorithm byte, then the raw public key to
        // the end of the RDATA.
        DnsRecordValidator.ParseDnsKeyValue(value, out var flags, out var protocol, out var algorithm, out var publicKey);
        var writer = new DnsPacketWriter();
        writer.WriteUInt16(flags);
        writer.WriteByte(protocol);
        writer.WriteByte(algorithm);
        writer.WriteBytes(publicKey);
        return CreateAnswer(name, DnsRecordType.DNSKEY, ttl, writer.ToArray());
    }

    public DnsAnswer CreateRrsigAnswer(string name, string value, int ttl)
    {
        // Fields are written in RRSIG RDATA order, with the signer name before the raw signature,
        // which fills the rest of the RDATA.
        DnsRecordValidator.ParseRrsigValue(value, out var typeCovered, out var algorithm, out var labels, out var originalTtl, out var expiration, out var inception, out var keyTag, out var signerName, out var signature);
        var writer = new DnsPacketWriter();
        writer.WriteUInt16((ushort)typeCovered);
        writer.WriteByte(algorithm);
        writer.WriteByte(labels);
        writer.WriteUInt32(originalTtl);
        writer.WriteUInt32(expiration);
        writer.WriteUInt32(inception);
        writer.WriteUInt16(keyTag);
        writer.WriteDomainName(signerName);
        writer.WriteBytes(signature);
        return CreateAnswer(name, DnsRecordType.RRSIG, ttl, writer.ToArray());
    }

    public DnsAnswer CreateNsecAnswer(string name, string value, int ttl)
    {
        DnsRecordValidator.ParseNsecValue(value, out var nextName, out var types);
        var writer = new DnsPacketWriter();
        // NSEC RDATA is the next owner name followed by the type bitmap windows built by
        // WriteTypeBitMaps.
        writer.WriteDomainName(nextName);
        WriteTypeBitMaps(writer, types);
        return CreateAnswer(name, DnsRecordType.NSEC, ttl, writer.ToArray());
    }

    public DnsAnswer CreateNaptrAnswer(string name, string value, int ttl)
    {
        DnsRecordValidator.ParseNaptrValue(value, out var order, out var preference, out var flags, out var service, out var regex, out var replacement);
        var writer = new DnsPacketWriter();
        writer.WriteUInt16(order);
        writer.WriteUInt16(preference);
        // Flags, service and regex are each written as a length-prefixed character-string, limited
        // to 255 bytes by WriteCharacterString.
        WriteCharacterString(writer, flags);
        WriteCharacterString(writer, service);
        WriteCharacterString(writer, regex);
        // A replacement of "." is mapped to an empty string so that it is written as the root
        // name, the same way the OPT record writes its owner.
        writer.WriteDomainName(replacement == "." ? string.Empty : replacement);
        return CreateAnswer(name, DnsRecordType.NAPTR, ttl, writer.ToArray());
    }

    /// <summary>
    /// Shared tail of the later creators: it checks the name, normalizes it and fixes the class to
    /// IN. Data is stored as given.
    /// </summary>
    private static DnsAnswer CreateAnswer(string name, DnsRecordType type, int ttl, byte[] data)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Record name is required.", nameof(name));
        }

        return new DnsAnswer
        {
            Name = DnsNameHelper.Normalize(name),
            Type = type,
            Class = DnsQueryClass.IN,
            Ttl = ttl,
            Data = data,
        };
    }

    private static void WriteCharacterString(DnsPacketWriter writer, string value)
    {
        // A null value is written as an empty string, which is a single zero length byte.
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        if (bytes.Length > byte.MaxValue)
        {
            throw new InvalidOperationException("DNS character string cannot exceed 255 bytes.");
        }

        writer.WriteByte((byte)bytes.Length);
        writer.WriteBytes(bytes);
    }

    private static void WriteTypeBitMaps(DnsPacketWriter writer, List<DnsRecordType> types)
    {
        // Type codes are deduplicated and grouped into windows by their high byte, with type/256
        // as the window number; windows are emitted in ascending order. An empty list writes
        // nothing.
        var grouped = types.Select(x => (ushort)x).Distinct().GroupBy(x => x / 256).OrderBy(x => x.Key);
        foreach (var group in grouped)
        {
            var values = group.OrderBy(x => x).ToList();
            // The bitmap only extends to the octet holding the highest type in the window, so
            // trailing zero octets are never written: a highest low byte of 15 gives 15/8+1 = 2
            // octets.
            var bitmap = new byte[(values.Max(x => x % 256) / 8) + 1];
            foreach (var value in values)
            {
                var bit = value % 256;
                // Bits are numbered from the most significant bit: type 1 sets 0x40 in octet 0,
                // and type 15 sets 0x01 in octet 1.
                bitmap[bit / 8] |= (byte)(1 << (7 - (bit % 8)));
            }
            // Each window is written as its number, the bitmap length (1 to 32), and then the
            // bitmap bytes.
            writer.WriteByte((byte)group.Key);
            writer.WriteByte((byte)bitmap.Length);
            writer.WriteBytes(bitmap);
        }
    }
}
