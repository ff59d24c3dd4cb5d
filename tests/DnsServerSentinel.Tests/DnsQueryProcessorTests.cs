/*
 * Tests DnsQueryProcessor's authoritative answers against one fixed zone held in an
 * InMemoryDnsRecordStore. Queries are built as bytes by DnsWire.Query, and the response bytes are
 * parsed back with DnsMessageView, so each check is made on the wire format. The zone covers each
 * supported record type, a CNAME chain, a wildcard, a long TXT record, three addresses for
 * rotation and forty for truncation. Further tests cover negative answers carrying the SOA,
 * refusal outside the zones, another class, malformed input and EDNS payload sizes.
 */
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Resolvers;
using DnsServerSentinel.Core.Services;
using Xunit;

namespace DnsServerSentinel.Tests;

/// <summary>
/// Job 2 and 3: authoritative answers from the zones, and EDNS with the UDP size limit.
/// </summary>
public class DnsQueryProcessorTests
{
    /// <summary>
    /// A single processor is shared by every test. The rotation test compares its orders with each
    /// other rather than with a fixed start, so queries made by earlier tests do not matter.
    /// </summary>
    private static readonly DnsQueryProcessor Processor = new(new InMemoryDnsRecordStore(new[] { BuildZone() }));

    private static DnsZone BuildZone()
    {
        var zone = new DnsZone { Name = "example.com" };
        // Every record gets TTL 300.
        void Add(string name, DnsRecordType type, string value) =>
            zone.Records.Add(new DnsRecord { Name = name, Type = type, Value = value, Ttl = 300 });

        Add("example.com", DnsRecordType.SOA, "ns1.example.com admin.example.com 7 3600 600 86400 60");
        Add("example.com", DnsRecordType.NS, "ns1.example.com");
        Add("example.com", DnsRecordType.MX, "10 mail.example.com");
        Add("example.com", DnsRecordType.CAA, "0 issue ca.example.net");
        Add("ns1.example.com", DnsRecordType.A, "192.0.2.53");
        Add("mail.example.com", DnsRecordType.A, "192.0.2.25");
        Add("sip.example.com", DnsRecordType.A, "192.0.2.60");
        Add("www.example.com", DnsRecordType.A, "192.0.2.1");
        Add("www.example.com", DnsRecordType.AAAA, "2001:db8::1");
        Add("alias.example.com", DnsRecordType.CNAME, "alias2.example.com");
        Add("alias2.example.com", DnsRecordType.CNAME, "www.example.com");
        Add("_sip._udp.example.com", DnsRecordType.SRV, "10 5 5060 sip.example.com");
        // 300 bytes of text, more than one 255-byte character string can hold.
        Add("text.example.com", DnsRecordType.TXT, new string('t', 300));
        Add("ptr.example.com", DnsRecordType.PTR, "host.example.com");
        Add("sec.example.com", DnsRecordType.DS, "12345 8 2 0AFF");
        Add("sec.example.com", DnsRecordType.DNSKEY, "257 3 8 AwEAAQ==");
        Add("sec.example.com", DnsRecordType.RRSIG, "A 8 3 300 1700000000 1690000000 12345 example.com AwEAAQ==");
        Add("sec.example.com", DnsRecordType.NSEC, "www.example.com A NS SOA RRSIG NSEC");
        Add("sec.example.com", DnsRecordType.NAPTR, "100 10 \"u\" \"E2U+sip\" \"!^.*$!sip:info@example.com!\" .");
        Add("*.wild.example.com", DnsRecordType.A, "192.0.2.99");
        foreach (var last in new[] { 11, 12, 13 })
        {
            Add("rr.example.com", DnsRecordType.A, "192.0.2." + last);
        }

        // Each A record takes 16 bytes with a compressed name, so forty come to about 640 bytes.
        // That is over 512 and 600 but well under 4096.
        for (var i = 1; i <= 40; i++)
        {
            Add("big.example.com", DnsRecordType.A, "198.51.100." + i);
        }

        return zone;
    }

    /// <summary>
    /// isUdp selects the UDP size limit, and ednsPayload adds an OPT record that announces that
    /// size.
    /// </summary>
    private static DnsMessageView Ask(string name, DnsRecordType type, bool isUdp = true, ushort? ednsPayload = null)
    {
        return DnsMessageView.Parse(Processor.Process(DnsWire.Query(name, type, ednsPayload: ednsPayload), isUdp));
    }

    [Fact]
    public void A_query_is_answered_authoritatively_with_the_question_echoed()
    {
        var response = Ask("WWW.Example.com", DnsRecordType.A);

        // 0x1234 is the id DnsWire.Query puts into its queries, echoed back.
        Assert.Equal(0x1234, response.Id);
        Assert.True(response.IsAuthoritative);
        Assert.Equal(DnsResponseCode.NoError, response.ResponseCode);
        // The mixed-case name comes back in lower case.
        Assert.Equal(("www.example.com", DnsRecordType.A), Assert.Single(response.Questions));
        Assert.Equal("192.0.2.1", Assert.Single(response.Answers).Address);
    }

    [Fact]
    public void Repeated_A_queries_rotate_the_addresses()
    {
        var orders = Enumerable.Range(0, 3)
            .Select(_ => string.Join(",", Ask("rr.example.com", DnsRecordType.A).Answers.Select(x => x.Address)))
            .ToList();

        // Three queries give three different orders, and each order still holds all three
        // addresses.
        Assert.Equal(3, orders.Distinct().Count());
        Assert.All(orders, order => Assert.Equal(3, order.Split(',').Length));
    }

    /// <summary>
    /// Additionals are A records for targets inside the zone: mail for MX, ns1 for NS and sip for
    /// SRV. ANY at sec returns all five records with DS first, and the wildcard answer carries the
    /// queried name rather than "*.wild".
    /// </summary>
    [Theory]
    [InlineData("www.example.com", DnsRecordType.AAAA, DnsRecordType.AAAA, 1, 0)]
    [InlineData("example.com", DnsRecordType.MX, DnsRecordType.MX, 1, 1)]
    [InlineData("example.com", DnsRecordType.NS, DnsRecordType.NS, 1, 1)]
    [InlineData("_sip._udp.example.com", DnsRecordType.SRV, DnsRecordType.SRV, 1, 1)]
    [InlineData("example.com", DnsRecordType.SOA, DnsRecordType.SOA, 1, 0)]
    [InlineData("ptr.example.com", DnsRecordType.PTR, DnsRecordType.PTR, 1, 0)]
    [InlineData("example.com", DnsRecordType.CAA, DnsRecordType.CAA, 1, 0)]
    [InlineData("sec.example.com", DnsRecordType.DS, DnsRecordType.DS, 1, 0)]
    [InlineData("sec.example.com", DnsRecordType.DNSKEY, DnsRecordType.DNSKEY, 1, 0)]
    [InlineData("sec.example.com", DnsRecordType.RRSIG, DnsRecordType.RRSIG, 1, 0)]
    [InlineData("sec.example.com", DnsRecordType.NSEC, DnsRecordType.NSEC, 1, 0)]
    [InlineData("sec.example.com", DnsRecordType.NAPTR, DnsRecordType.NAPTR, 1, 0)]
    [InlineData("sec.example.com", DnsRecordType.ANY, DnsRecordType.DS, 5, 0)]
    [InlineData("host.wild.example.com", DnsRecordType.A, DnsRecordType.A, 1, 0)]
    public void Each_type_is_answered_with_address_additionals_for_its_targets(string name, DnsRecordType type, DnsRecordType firstAnswerType, int answers, int additionals)
    {
        // Asked over TCP, so no answer here is cut for size.
        var response = Ask(name, type, isUdp: false);

        Assert.Equal(DnsResponseCode.NoError, response.ResponseCode);
        Assert.Equal(answers, response.Answers.Count);
        Assert.Equal(firstAnswerType, response.Answers[0].Type);
        Assert.Equal(name, response.Answers[0].Name);
        Assert.Equal(additionals, response.Additionals.Count);
        Assert.All(response.Additionals, x => Assert.Equal(DnsRecordType.A, x.Type));
    }

    [Fact]
    public void Cname_chain_is_followed_to_the_address_in_the_zone()
    {
        var response = Ask("alias.example.com", DnsRecordType.A);

        Assert.Equal(
            new[] { DnsRecordType.CNAME, DnsRecordType.CNAME, DnsRecordType.A },
            response.Answers.Select(x => x.Type));
        Assert.Equal("alias2.example.com", response.Answers[0].Target);
        Assert.Equal("192.0.2.1", response.Answers[2].Address);
    }

    [Fact]
    public void Txt_over_255_bytes_comes_back_in_255_byte_pieces()
    {
        var data = Assert.Single(Ask("text.example.com", DnsRecordType.TXT).Answers).Data;

        // 300 bytes become a 255-byte piece and a 45-byte piece, each led by one length byte. That
        // gives 1 + 255 + 1 + 45 = 302, with the second length at index 256.
        Assert.Equal(302, data.Length);
        Assert.Equal(255, data[0]);
        Assert.Equal(45, data[256]);
    }

    [Theory]
    [InlineData("missing.example.com", DnsRecordType.A, DnsResponseCode.NameError)]
    [InlineData("www.example.com", DnsRecordType.MX, DnsResponseCode.NoError)]
    [InlineData("a.b.wild.example.com", DnsRecordType.A, DnsResponseCode.NameError)]
    public void Missing_name_or_type_carries_the_zone_soa(string name, DnsRecordType type, DnsResponseCode expected)
    {
        var response = Ask(name, type);

        Assert.Equal(expected, response.ResponseCode);
        Assert.Empty(response.Answers);
        Assert.Equal(DnsRecordType.SOA, Assert.Single(response.Authorities).Type);
    }

    [Theory]
    [InlineData("other.org", 1, DnsResponseCode.Refused)]
    [InlineData("www.example.com", 3, DnsResponseCode.NotImplemented)]
    public void Outside_the_zones_is_refused_and_another_class_not_implemented(string name, ushort queryClass, DnsResponseCode expected)
    {
        // Class 1 is IN and class 3 is CHAOS.
        var response = DnsMessageView.Parse(Processor.Process(DnsWire.Query(name, DnsRecordType.A, queryClass: queryClass), true));

        Assert.Equal(expected, response.ResponseCode);
        Assert.Empty(response.Answers);
    }

    [Fact]
    public void Malformed_bytes_and_a_query_without_question_give_formerr()
    {
        // Three bytes are shorter than the 12-byte header, and the id comes back as 0 even though
        // the first two bytes are 0x12 0x34.
        var garbage = DnsMessageView.Parse(Processor.Process(new byte[] { 0x12, 0x34, 0x01 }, true));
        var noQuestion = DnsWire.Query("www.example.com", DnsRecordType.A).Take(12).ToArray();
        // Keeps only the 12-byte header and zeroes the low byte of the question count, so the
        // header claims no question while its id is still echoed.
        noQuestion[5] = 0;
        var empty = DnsMessageView.Parse(Processor.Process(noQuestion, true));

        Assert.Equal((DnsResponseCode.FormatError, (ushort)0), (garbage.ResponseCode, garbage.Id));
        Assert.Equal((DnsResponseCode.FormatError, (ushort)0x1234), (empty.ResponseCode, empty.Id));
    }

    [Fact]
    public void Edns_query_gets_an_opt_record_with_its_payload_size()
    {
        var response = Ask("www.example.com", DnsRecordType.A, ednsPayload: 1232);

        var opt = Assert.Single(response.Additionals);
        Assert.Equal(DnsRecordType.OPT, opt.Type);
        // An OPT record carries the UDP payload size in its class field.
        Assert.Equal(1232, opt.Class);
    }

    [Theory]
    [InlineData(true, null, true)]
    [InlineData(true, (ushort)600, true)]
    [InlineData(true, (ushort)4096, false)]
    [InlineData(false, null, false)]
    public void Answer_too_large_for_udp_is_truncated_and_complete_over_tcp(bool isUdp, ushort? ednsPayload, bool truncated)
    {
        var response = Ask("big.example.com", DnsRecordType.A, isUdp, ednsPayload);

        Assert.Equal(truncated, response.IsTruncated);
        Assert.Single(response.Questions);
        Assert.Equal(truncated ? 0 : 40, response.Answers.Count);
    }

    [Fact]
    public void Store_built_from_a_flat_record_list_answers_every_name()
    {
        // The store is built from a flat record list with no zone, and its name is still answered.
        var store = new InMemoryDnsRecordStore(new[]
        {
            new DnsRecord { Name = "host.lan", Type = DnsRecordType.A, Value = "10.1.2.3" }
        });
        var processor = new DnsQueryProcessor(store);

        var response = DnsMessageView.Parse(processor.Process(DnsWire.Query("host.lan", DnsRecordType.A), true));

        Assert.Equal(DnsResponseCode.NoError, response.ResponseCode);
        Assert.Equal("10.1.2.3", Assert.Single(response.Answers).Address);
    }
}
