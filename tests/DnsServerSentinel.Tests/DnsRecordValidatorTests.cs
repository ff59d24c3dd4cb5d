/*
 * Checks DnsRecordValidator.Validate against one record at a time. Accepted values must return
 * without throwing, and rejected ones must throw InvalidOperationException whose message equals
 * the expected text exactly. Each case builds a DnsRecord from a name, a type, a value and, for
 * failures, a TTL, so each row exercises one rule.
 */
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Validation;
using Xunit;

namespace DnsServerSentinel.Tests;

/// <summary>
/// Job 13: the value rules behind record editing, with the messages a person sees.
/// </summary>
public class DnsRecordValidatorTests
{
    /// <summary>
    /// Each row must validate without an exception; there is no assertion, because xUnit fails the
    /// test when Validate throws. The rows cover a wildcard used as a whole leading label,
    /// underscore-prefixed service names for SRV and NSEC, quoted CAA and NAPTR strings including
    /// an empty quoted field and a lone '.', and NSEC type lists that mix a mnemonic with a bare
    /// number.
    /// </summary>
    [Theory]
    [InlineData("www", DnsRecordType.A, "192.0.2.1")]
    [InlineData("*.wild", DnsRecordType.A, "192.0.2.1")]
    [InlineData("www", DnsRecordType.AAAA, "2001:db8::1")]
    [InlineData("www", DnsRecordType.CNAME, "host.example.com.")]
    [InlineData("txt", DnsRecordType.TXT, "any text")]
    [InlineData("_sip._udp", DnsRecordType.SRV, "10 5 5060 sip.example.com")]
    [InlineData("mail", DnsRecordType.MX, "10 mail.example.com")]
    [InlineData("zone", DnsRecordType.SOA, "ns1.example.com admin.example.com 1 3600 600 86400 60")]
    [InlineData("zone", DnsRecordType.CAA, "0 issue \"ca.example.net\"")]
    [InlineData("zone", DnsRecordType.NAPTR, "100 10 \"u\" \"E2U+sip\" \"!^.*$!sip:a@example.com!\" .")]
    [InlineData("zone", DnsRecordType.NAPTR, "100 10 \"S\" \"SIP+D2U\" \"\" _sip._udp.example.com")]
    [InlineData("zone", DnsRecordType.NSEC, "next.example.com A 46")]
    [InlineData("zone", DnsRecordType.NSEC, "_sip._udp.example.com SRV")]
    public void Valid_records_pass(string name, DnsRecordType type, string value)
    {
        // Ttl is left unset here, so these rows also depend on the DnsRecord default TTL being
        // accepted.
        DnsRecordValidator.Validate(new DnsRecord { Name = name, Type = type, Value = value });
    }

    [Theory]
    [InlineData("", DnsRecordType.A, "192.0.2.1", 60, "Record name is required.")]
    [InlineData("www", DnsRecordType.A, "192.0.2.1", -1, "TTL cannot be negative.")]
    [InlineData("a..b", DnsRecordType.A, "192.0.2.1", 60, "Record name format is invalid. Use labels separated by single dots.")]
    [InlineData("a*.b", DnsRecordType.A, "192.0.2.1", 60, "Record wildcard is invalid. Use '*' as the whole label, for example '*' or '*.wild'.")]
    [InlineData("-a", DnsRecordType.A, "192.0.2.1", 60, "Record name labels cannot start or end with '-'.")]
    [InlineData("www", DnsRecordType.A, "300.1.1.1", 60, "Invalid IP address.")]
    [InlineData("www", DnsRecordType.A, "2001:db8::1", 60, "The IP address is not a valid IPv4 address.")]
    [InlineData("www", DnsRecordType.A, "10.1", 60, "The IP address is not a valid IPv4 address.")]
    [InlineData("www", DnsRecordType.AAAA, "192.0.2.1", 60, "The IP address is not a valid IPv6 address.")]
    [InlineData("www", DnsRecordType.CNAME, "bad_host", 60, "Host name contains invalid characters. Use letters, numbers, dashes, and dots.")]
    [InlineData("www", DnsRecordType.MX, "mail.example.com", 60, "MX record value must use the format '<preference> <exchange>'.")]
    [InlineData("www", DnsRecordType.MX, "70000 mail.example.com", 60, "MX preference must be between 0 and 65535.")]
    [InlineData("www", DnsRecordType.SOA, "ns1 admin 1 2 3", 60, "SOA record value must use the format '<primary-ns> <mailbox> <serial> <refresh> <retry> <expire> <minimum-ttl>'.")]
    [InlineData("www", DnsRecordType.SRV, "10 5 99999 sip", 60, "SRV port must be between 0 and 65535.")]
    [InlineData("www", DnsRecordType.CAA, "0 is-sue ca", 60, "CAA tag must contain only letters and digits.")]
    [InlineData("www", DnsRecordType.DS, "1 8 2 ABC", 60, "DS digest must be an even-length hexadecimal string.")]
    [InlineData("www", DnsRecordType.DNSKEY, "257 3 8 !!!", 60, "DNSKEY public key must be valid Base64.")]
    [InlineData("www", DnsRecordType.NSEC, "next.example.com BOGUS", 60, "Unsupported DNS record type: BOGUS")]
    [InlineData("www", DnsRecordType.NAPTR, "100 10 \"u\" \"E2U\" \"x", 60, "Quoted DNS record value is not closed.")]
    [InlineData("www", DnsRecordType.ANY, "x", 60, "Unsupported DNS record type.")]
    public void Invalid_records_report_what_to_fix(string name, DnsRecordType type, string value, int ttl, string message)
    {
        // Assert.Throws demands exactly InvalidOperationException; an exception of a derived type
        // would fail the row.
        var error = Assert.Throws<InvalidOperationException>(() =>
            DnsRecordValidator.Validate(new DnsRecord { Name = name, Type = type, Value = value, Ttl = ttl }));

        Assert.Equal(message, error.Message);
    }

    [Fact]
    public void Txt_longer_than_4096_bytes_is_refused()
    {
        var error = Assert.Throws<InvalidOperationException>(() =>
            DnsRecordValidator.Validate(new DnsRecord { Name = "t", Type = DnsRecordType.TXT, Value = new string('x', 4097) }));

        Assert.Equal("TXT record is too long.", error.Message);
    }
}
