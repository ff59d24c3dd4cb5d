/*
 * Checks DNS record names and values in presentation format. Validate first rejects a missing name
 * or value and a negative TTL, then checks the owner name, and finally dispatches on the record
 * type to a per-type check. Each Parse*Value method splits the value into tokens, converts numeric
 * fields with range-checked TryParse, and returns the fields through out parameters. Names are
 * checked at two strengths: host names allow letters, digits and hyphens, while owner names also
 * allow underscores and a whole-label wildcard. Failures are reported mostly as
 * InvalidOperationException with messages meant for the user.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Linq;
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Models;

namespace DnsServerSentinel.Core.Validation;

public static class DnsRecordValidator
{
    /// <summary>
    /// The generic checks run before the type dispatch, so a value is parsed only after the name,
    /// value and TTL pass. Record types without a case here are rejected.
    /// </summary>
    public static void Validate(DnsRecord record)
    {
        if (record == null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        if (string.IsNullOrWhiteSpace(record.Name))
        {
            throw new InvalidOperationException("Record name is required.");
        }

        if (record.Value == null)
        {
            throw new InvalidOperationException("Record value is required.");
        }

        // A TTL of zero is allowed; only negative values fail.
        if (record.Ttl < 0)
        {
            throw new InvalidOperationException("TTL cannot be negative.");
        }

        // Owner names use the looser rules, so names such as _sip._tcp.example or *.example pass.
        ValidateOwnerName(record.Name);

        switch (record.Type)
        {
            case DnsRecordType.A:
                ValidateIPv4(record.Value);
                break;
            case DnsRecordType.AAAA:
                ValidateIPv6(record.Value);
                break;
            // CNAME, NS and PTR targets all get the stricter host-name check, so underscores and
            // wildcards are rejected there.
            case DnsRecordType.CNAME:
                ValidateHostName(record.Value);
                break;
            case DnsRecordType.NS:
                ValidateHostName(record.Value);
                break;
            case DnsRecordType.SOA:
                ValidateSoa(record.Value);
                break;
            case DnsRecordType.PTR:
                ValidateHostName(record.Value);
                break;
            case DnsRecordType.MX:
                ValidateMx(record.Value);
                break;
            case DnsRecordType.SRV:
                ValidateSrv(record.Value);
                break;
            case DnsRecordType.TXT:
                ValidateTxt(record.Value);
                break;
            case DnsRecordType.CAA:
                ValidateCaa(record.Value);
                break;
            // DS, DNSKEY and RRSIG are validated by parsing alone: the outputs are discarded, and
            // any malformed field throws from inside the parser.
            case DnsRecordType.DS:
                ParseDsValue(record.Value, out _, out _, out _, out _);
                break;
            case DnsRecordType.DNSKEY:
                ParseDnsKeyValue(record.Value, out _, out _, out _, out _);
                break;
            case DnsRecordType.RRSIG:
                ParseRrsigValue(record.Value, out _, out _, out _, out _, out _, out _, out _, out _, out _);
                break;
            case DnsRecordType.NSEC:
                // Type names after the next domain name are parsed, so an unknown mnemonic fails
                // here too. The next name is another owner name, so owner-name rules apply.
                ParseNsecValue(record.Value, out var nextDomainName, out _);
                ValidateOwnerName(nextDomainName);
                break;
            case DnsRecordType.NAPTR:
                ValidateNaptr(record.Value);
                break;
            default:
                throw new InvalidOperationException("Unsupported DNS record type.");
        }
    }

    /// <summary>
    /// Trims leading and trailing dots, then requires every label to be non-empty, at most 63
    /// characters, made only of letters, digits or hyphens, and not to start or end with a hyphen.
    /// For example, "mail.example.com." passes, "a..b" fails on the empty label, and "_sip.example"
    /// fails on the underscore. char.IsLetterOrDigit also admits non-ASCII letters.
    /// </summary>
    public static void ValidateHostName(string hostName)
    {
        if (string.IsNullOrWhiteSpace(hostName))
        {
            throw new InvalidOperationException("Host name is required.");
        }

        // Input made only of dots, such as "...", becomes empty here and fails.
        var normalized = hostName.Trim().Trim('.');
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("Host name is invalid.");
        }

        var parts = normalized.Split('.');
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
            {
                throw new InvalidOperationException("Host name format is invalid. Use labels separated by single dots.");
            }

            // 63 is the DNS limit for a single label.
            if (part.Length > 63)
            {
                throw new InvalidOperationException("Host name is invalid: each label must be 63 characters or fewer.");
            }

            if (!part.All(ch => char.IsLetterOrDigit(ch) || ch == '-'))
            {
                throw new InvalidOperationException("Host name contains invalid characters. Use letters, numbers, dashes, and dots.");
            }

            if (part.StartsWith("-") || part.EndsWith("-"))
            {
                throw new InvalidOperationException("Host name labels cannot start or end with '-'.");
            }
        }
    }

    /// <summary>
    /// Uses the same label rules as ValidateHostName, but also allows '_' and '*', where '*' must
    /// form a whole label.
    /// </summary>
    public static void ValidateOwnerName(string ownerName)
    {
        if (string.IsNullOrWhiteSpace(ownerName))
        {
            throw new InvalidOperationException("Record name is required.");
        }

        var normalized = ownerName.Trim().Trim('.');
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("Record name is invalid.");
        }

        var parts = normalized.Split('.');
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part))
            {
                throw new InvalidOperationException("Record name format is invalid. Use labels separated by single dots.");
            }

            if (part.Length > 63)
            {
                throw new InvalidOperationException("Record name is invalid: each label must be 63 characters or fewer.");
            }

            if (!part.All(ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '*'))
            {
                throw new InvalidOperationException("Record name contains invalid characters. Use letters, numbers, dashes, underscores, dots, or wildcard '*'.");
            }

            if (part.StartsWith("-") || part.EndsWith("-"))
            {
                throw new InvalidOperationException("Record name labels cannot start or end with '-'.");
            }

            // For example, "*.example.com" passes, while "a*.example.com" and "**" fail.
            if (part.Contains('*') && part != "*")
            {
                throw new InvalidOperationException("Record wildcard is invalid. Use '*' as the whole label, for example '*' or '*.wild'.");
            }
        }
    }

    public static void ValidateIPv4(string ipAddress)
    {
        if (!IPAddress.TryParse(ipAddress, out var address))
        {
            throw new InvalidOperationException("Invalid IP address.");
        }

        // TryParse accepts both families, so the byte length is what separates them: 4 bytes for
        // IPv4, 16 for IPv6. It also reads "10.1" as 10.0.0.1, so all four parts must be written.
        if (address.GetAddressBytes().Length != 4 || ipAddress.Split('.').Length != 4)
        {
            throw new InvalidOperationException("The IP address is not a valid IPv4 address.");
        }
    }

    public static void ValidateIPv6(string ipAddress)
    {
        if (!IPAddress.TryParse(ipAddress, out var address))
        {
            throw new InvalidOperationException("Invalid IP address.");
        }

        if (address.GetAddressBytes().Length != 16)
        {
            throw new InvalidOperationException("The IP address is not a valid IPv6 address.");
        }
    }

    /// <summary>
    /// The limit counts UTF-8 bytes, not characters: 2048 two-byte characters come to exactly 4096
    /// bytes and pass. Validate has already ruled out a null value.
    /// </summary>
    public static void ValidateTxt(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length > 4096)
        {
            throw new InvalidOperationException("TXT record is too long.");
        }
    }

    /// <summary>
    /// Parsing checks the format and the preference; only the exchange then needs the host-name
    /// check.
    /// </summary>
    public static void ValidateMx(string value)
    {
        ParseMxValue(value, out _, out var exchange);
        ValidateHostName(exchange);
    }

    /// <summary>
    /// Splits on spaces and tabs into at most two parts, so "10 mail.example.com" gives preference
    /// 10 and exchange "mail.example.com". Any extra words stay in the exchange, where ValidateMx's
    /// host-name check rejects the spaces. Quotes have no special meaning here because SplitTokens
    /// is not used.
    /// </summary>
    public static void ParseMxValue(string value, out ushort preference, out string exchange)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("MX record value is required.");
        }

        var parts = value.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
        {
            throw new InvalidOperationException("MX record value must use the format '<preference> <exchange>'.");
        }

        // ushort.TryParse rejects negative values and values above 65535, such as "70000".
        if (!ushort.TryParse(parts[0], out preference))
        {
            throw new InvalidOperationException("MX preference must be between 0 and 65535.");
        }

        exchange = parts[1].Trim();
        if (string.IsNullOrWhiteSpace(exchange))
        {
            throw new InvalidOperationException("MX exchange host is required.");
        }
    }

    /// <summary>
    /// The mailbox is checked as a host name, so it must be written in dotted form such as
    /// "hostmaster.example.com".
    /// </summary>
    public static void ValidateSoa(string value)
    {
        ParseSoaValue(value, out var primaryNameServer, out var responsibleMailbox, out _, out _, out _, out _, out _);
        ValidateHostName(primaryNameServer);
        ValidateHostName(responsibleMailbox);
    }

    public static void ParseSoaValue(
        string value,
        out string primaryNameServer,
        out string responsibleMailbox,
        out uint serial,
        out uint refresh,
        out uint retry,
        out uint expire,
        out uint minimumTtl)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("SOA record value is required.");
        }

        // Needs exactly seven space- or tab-separated fields, for example "ns1.example.com
        // hostmaster.example.com 2024010101 7200 3600 1209600 300".
        var parts = value.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 7)
        {
            throw new InvalidOperationException("SOA record value must use the format '<primary-ns> <mailbox> <serial> <refresh> <retry> <expire> <minimum-ttl>'.");
        }

        primaryNameServer = parts[0].Trim();
        responsibleMailbox = parts[1].Trim();
        if (!uint.TryParse(parts[2], out serial))
        {
            throw new InvalidOperationException("SOA serial must be between 0 and 4294967295.");
        }

        if (!uint.TryParse(parts[3], out refresh))
        {
            throw new InvalidOperationException("SOA refresh must be between 0 and 4294967295.");
        }

        if (!uint.TryParse(parts[4], out retry))
        {
            throw new InvalidOperationException("SOA retry must be between 0 and 4294967295.");
        }

        if (!uint.TryParse(parts[5], out expire))
        {
            throw new InvalidOperationException("SOA expire must be between 0 and 4294967295.");
        }

        if (!uint.TryParse(parts[6], out minimumTtl))
        {
            throw new InvalidOperationException("SOA minimum TTL must be between 0 and 4294967295.");
        }

        if (string.IsNullOrWhiteSpace(primaryNameServer))
        {
            throw new InvalidOperationException("SOA primary name server is required.");
        }

        if (string.IsNullOrWhiteSpace(responsibleMailbox))
        {
            throw new InvalidOperationException("SOA responsible mailbox is required.");
        }
    }

    public static void ValidateSrv(string value)
    {
        ParseSrvValue(value, out _, out _, out _, out var target);
        ValidateHostName(target);
    }

    /// <summary>
    /// SplitRequired demands at least four tokens, and the fields are read from the first four. The
    /// target is returned unchecked; ValidateSrv applies the host-name rules to it.
    /// </summary>
    public static void ParseSrvValue(string value, out ushort priority, out ushort weight, out ushort port, out string target)
    {
        var parts = SplitRequired(value, 4, "SRV record value must use the format '<priority> <weight> <port> <target>'.");
        if (!ushort.TryParse(parts[0], out priority))
        {
            throw new InvalidOperationException("SRV priority must be between 0 and 65535.");
        }

        if (!ushort.TryParse(parts[1], out weight))
        {
            throw new InvalidOperationException("SRV weight must be between 0 and 65535.");
        }

        if (!ushort.TryParse(parts[2], out port))
        {
            throw new InvalidOperationException("SRV port must be between 0 and 65535.");
        }

        target = parts[3];
    }

    /// <summary>
    /// The tag must be non-empty and alphanumeric, so "issue" passes while "issue-wild" fails. The
    /// CAA value itself is not checked.
    /// </summary>
    public static void ValidateCaa(string value)
    {
        ParseCaaValue(value, out _, out var tag, out _);
        if (string.IsNullOrWhiteSpace(tag) || !tag.All(ch => char.IsLetterOrDigit(ch)))
        {
            throw new InvalidOperationException("CAA tag must contain only letters and digits.");
        }
    }

    /// <summary>
    /// Quotes are removed by the tokenizer, so "0 issue \"ca.example\"" gives flags 0, tag "issue"
    /// and value "ca.example". A value containing spaces must be quoted to stay a single token.
    /// </summary>
    public static void ParseCaaValue(string value, out byte flags, out string tag, out string caaValue)
    {
        var parts = SplitRequired(value, 3, "CAA record value must use the format '<flags> <tag> <value>'.");
        if (!byte.TryParse(parts[0], out flags))
        {
            throw new InvalidOperationException("CAA flags must be between 0 and 255.");
        }

        tag = parts[1];
        caaValue = parts[2];
    }

    /// <summary>
    /// For example, "12345 8 2 ABCD" gives key tag 12345, algorithm 8, digest type 2 and digest
    /// bytes 0xAB 0xCD.
    /// </summary>
    public static void ParseDsValue(string value, out ushort keyTag, out byte algorithm, out byte digestType, out byte[] digest)
    {
        var parts = SplitRequired(value, 4, "DS record value must use the format '<key-tag> <algorithm> <digest-type> <digest-hex>'.");
        if (!ushort.TryParse(parts[0], out keyTag))
        {
            throw new InvalidOperationException("DS key tag must be between 0 and 65535.");
        }

        if (!byte.TryParse(parts[1], out algorithm))
        {
            throw new InvalidOperationException("DS algorithm must be between 0 and 255.");
        }

        if (!byte.TryParse(parts[2], out digestType))
        {
            throw new InvalidOperationException("DS digest type must be between 0 and 255.");
        }

        digest = ParseHex(parts[3], "DS digest");
    }

    /// <summary>
    /// The tokenizer splits on whitespace, so a Base64 key written with spaces must be quoted or it
    /// becomes extra tokens and only its first chunk is decoded.
    /// </summary>
    public static void ParseDnsKeyValue(string value, out ushort flags, out byte protocol, out byte algorithm, out byte[] publicKey)
    {
        var parts = SplitRequired(value, 4, "DNSKEY record value must use the format '<flags> <protocol> <algorithm> <public-key-base64>'.");
        if (!ushort.TryParse(parts[0], out flags))
        {
            throw new InvalidOperationException("DNSKEY flags must be between 0 and 65535.");
        }

        if (!byte.TryParse(parts[1], out protocol))
        {
            throw new InvalidOperationException("DNSKEY protocol must be between 0 and 255.");
        }

        if (!byte.TryParse(parts[2], out algorithm))
        {
            throw new InvalidOperationException("DNSKEY algorithm must be between 0 and 255.");
        }

        publicKey = ParseBase64(parts[3], "DNSKEY public key");
    }

    /// <summary>
    /// Needs at least nine tokens. The expiration and inception times must be plain unsigned
    /// numbers, so a 14-digit date form exceeds uint and fails. The signer name must pass the
    /// host-name rules.
    /// </summary>
    public static void ParseRrsigValue(
        string value,
        out DnsRecordType typeCovered,
        out byte algorithm,
        out byte labels,
        out uint originalTtl,
        out uint expiration,
        out uint inception,
        out ushort keyTag,
        out string signerName,
        out byte[] signature)
    {
        var parts = SplitRequired(value, 9, "RRSIG record value must use the format '<type-covered> <algorithm> <labels> <original-ttl> <expiration> <inception> <key-tag> <signer-name> <signature-base64>'.");
        // The covered type can be a mnemonic such as "A" or a number such as "1".
        typeCovered = ParseRecordType(parts[0]);
        if (!byte.TryParse(parts[1], out algorithm))
        {
            throw new InvalidOperationException("RRSIG algorithm must be between 0 and 255.");
        }

        if (!byte.TryParse(parts[2], out labels))
        {
            throw new InvalidOperationException("RRSIG labels must be between 0 and 255.");
        }

        if (!uint.TryParse(parts[3], out originalTtl))
        {
            throw new InvalidOperationException("RRSIG original TTL must be between 0 and 4294967295.");
        }

        if (!uint.TryParse(parts[4], out expiration))
        {
            throw new InvalidOperationException("RRSIG expiration must be a numeric DNSSEC timestamp.");
        }

        if (!uint.TryParse(parts[5], out inception))
        {
            throw new InvalidOperationException("RRSIG inception must be a numeric DNSSEC timestamp.");
        }

        if (!ushort.TryParse(parts[6], out keyTag))
        {
            throw new InvalidOperationException("RRSIG key tag must be between 0 and 65535.");
        }

        signerName = parts[7];
        ValidateHostName(signerName);
        signature = ParseBase64(parts[8], "RRSIG signature");
    }

    /// <summary>
    /// At least one type is required. For example, "host.example.com A MX RRSIG" gives the next
    /// name "host.example.com" and the types A, MX and RRSIG; an unknown mnemonic throws.
    /// </summary>
    public static void ParseNsecValue(string value, out string nextDomainName, out List<DnsRecordType> types)
    {
        var parts = SplitRequired(value, 2, "NSEC record value must use the format '<next-domain-name> <type> [type...]'.");
        nextDomainName = parts[0];
        types = new List<DnsRecordType>();
        for (var i = 1; i < parts.Length; i++)
        {
            types.Add(ParseRecordType(parts[i]));
        }
    }

    public static void ValidateNaptr(string value)
    {
        ParseNaptrValue(value, out _, out _, out _, out _, out _, out var replacement);
        // A single "." is accepted as the replacement without name checks, since it would fail
        // them. Other replacements usually name a service such as _sip._udp, so owner-name rules
        // apply.
        if (replacement != ".")
        {
            ValidateOwnerName(replacement);
        }
    }

    /// <summary>
    /// Requires exactly six tokens, not a minimum, so flags, services and regexp that contain
    /// spaces must be quoted. An empty field written as "" still counts, so "100 10 \"S\"
    /// \"SIP+D2U\" \"\" _sip._udp.example.com" gives six tokens with an empty regexp.
    /// </summary>
    public static void ParseNaptrValue(string value, out ushort order, out ushort preference, out string flags, out string services, out string regexp, out string replacement)
    {
        var parts = SplitTokens(value).ToArray();
        if (parts.Length != 6)
        {
            throw new InvalidOperationException("NAPTR record value must use the format '<order> <preference> <flags> <services> <regexp> <replacement>'.");
        }

        if (!ushort.TryParse(parts[0], out order))
        {
            throw new InvalidOperationException("NAPTR order must be between 0 and 65535.");
        }

        if (!ushort.TryParse(parts[1], out preference))
        {
            throw new InvalidOperationException("NAPTR preference must be between 0 and 65535.");
        }

        flags = parts[2];
        services = parts[3];
        regexp = parts[4];
        replacement = parts[5];
    }

    /// <summary>
    /// Enforces a minimum token count, not an exact one; callers read only the positions they need.
    /// </summary>
    private static string[] SplitRequired(string value, int minimumParts, string errorMessage)
    {
        // ToArray runs the iterator to the end, so an unclosed-quote error surfaces here, before
        // the count check.
        var parts = SplitTokens(value).ToArray();
        if (parts.Length < minimumParts)
        {
            throw new InvalidOperationException(errorMessage);
        }

        return parts;
    }

    /// <summary>
    /// Splits on whitespace outside double quotes; the quote characters are dropped, and an empty
    /// pair "" adds an empty token. Because this is an iterator, the unclosed-quote error is thrown
    /// only when enumeration reaches the end.
    /// </summary>
    private static IEnumerable<string> SplitTokens(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        var token = new StringBuilder();
        var inQuotes = false;
        var quoted = false;
        // For example, 0 issue "a b" gives "0", "issue" and "a b"; a quote inside a token joins
        // across spaces, so ab"c d"e gives "abc de".
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                // The quoted flag lets a "" pair produce an empty token even though the builder
                // holds no text.
                quoted = true;
                continue;
            }

            if (char.IsWhiteSpace(ch) && !inQuotes)
            {
                if (token.Length > 0 || quoted)
                {
                    yield return token.ToString();
                    token.Clear();
                    quoted = false;
                }

                continue;
            }

            token.Append(ch);
        }

        if (inQuotes)
        {
            throw new InvalidOperationException("Quoted DNS record value is not closed.");
        }

        if (token.Length > 0 || quoted)
        {
            yield return token.ToString();
        }
    }

    /// <summary>
    /// Numbers are tried first, so "99" becomes type 99 even if no enum member has that value.
    /// Otherwise the text is matched to a member name, ignoring case.
    /// </summary>
    private static DnsRecordType ParseRecordType(string value)
    {
        if (ushort.TryParse(value, out var numeric))
        {
            return (DnsRecordType)numeric;
        }

        if (Enum.TryParse<DnsRecordType>(value, ignoreCase: true, out var parsed))
        {
            return parsed;
        }

        throw new InvalidOperationException($"Unsupported DNS record type: {value}");
    }

    /// <summary>
    /// For example, "ab12" gives 0xAB and 0x12, and "abc" fails on odd length. Uri.IsHexDigit
    /// accepts both upper and lower case.
    /// </summary>
    private static byte[] ParseHex(string value, string name)
    {
        var normalized = value.Trim();
        if (normalized.Length == 0 || normalized.Length % 2 != 0 || normalized.Any(ch => !Uri.IsHexDigit(ch)))
        {
            throw new InvalidOperationException($"{name} must be an even-length hexadecimal string.");
        }

        var bytes = new byte[normalized.Length / 2];
        for (var i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(normalized.Substring(i * 2, 2), 16);
        }

        return bytes;
    }

    /// <summary>
    /// Only a FormatException is wrapped, with the original kept as the inner exception so the
    /// detail is not lost.
    /// </summary>
    private static byte[] ParseBase64(string value, string name)
    {
        try
        {
            return Convert.FromBase64String(value);
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException($"{name} must be valid Base64.", ex);
        }
    }
}
