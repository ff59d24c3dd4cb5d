/*
 * Backs one editable DNS record row: four fields that raise change notifications, and an
 * IDataErrorInfo indexer that turns each field into a validation message, empty when valid. Every
 * setter also re-announces HasValidationError, which walks the fields in a fixed order and reports
 * the first message. Value checks branch on the parsed record type. Address types use IPAddress
 * parsing, and name-bearing types share one owner-name checker. MX, SRV and CAA get field-by-field
 * checks, and several other types only need a minimum count of space-separated fields. Validation
 * is recomputed on every read; nothing is cached.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using DnsServerSentinel.Core.Enums;

namespace DnsServerSentinel.Admin.Models;

public class EditableDnsRecord : INotifyPropertyChanged, IDataErrorInfo
{
    private string _name;
    private string _type;
    private string _value;
    private int _ttl;

    public string Name
    {
        get => _name;
        set
        {
            if (_name == value) return;
            _name = value;
            OnPropertyChanged();
            // HasValidationError is re-announced because it is computed from every field, so a
            // bound error indicator refreshes after each edit.
            OnPropertyChanged(nameof(HasValidationError));
        }
    }

    public string Type
    {
        get => _type;
        set
        {
            if (_type == value) return;
            _type = value;
            OnPropertyChanged();
            // Value is re-announced because its rules depend on Type: switching A to AAAA can make
            // an unchanged value invalid.
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(HasValidationError));
        }
    }

    public string Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasValidationError));
        }
    }

    public int Ttl
    {
        get => _ttl;
        set
        {
            if (_ttl == value) return;
            _ttl = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasValidationError));
        }
    }

    /// <summary>
    /// A new record is type A with TTL 60 and an empty name and value, so it starts invalid, with
    /// "Record name is required.", until a name is set.
    /// </summary>
    public EditableDnsRecord()
    {
        _name = string.Empty;
        _type = nameof(DnsRecordType.A);
        _value = string.Empty;
        _ttl = 60;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// There is no record-level message; errors are reported per property through the indexer.
    /// </summary>
    public string Error => string.Empty;

    public bool HasValidationError => !string.IsNullOrWhiteSpace(GetValidationError());

    /// <summary>
    /// A valid field or an unknown column name yields an empty string.
    /// </summary>
    public string this[string columnName] => GetPropertyError(columnName);

    /// <summary>
    /// The copy goes through the setters, but the new object has no PropertyChanged subscribers
    /// yet, so the events reach no one.
    /// </summary>
    public EditableDnsRecord Clone()
    {
        return new EditableDnsRecord
        {
            Name = Name,
            Type = Type,
            Value = Value,
            Ttl = Ttl
        };
    }

    /// <summary>
    /// Name is normalized first so the apex shorthand "@" is checked as an ordinary name. A TTL of
    /// 0 passes; only negatives fail.
    /// </summary>
    private string GetPropertyError(string propertyName)
    {
        return propertyName switch
        {
            nameof(Name) => ValidateOwnerName(NormalizeOwnerName(Name), "Record name"),
            nameof(Type) => TryParseRecordType(Type, out _) ? string.Empty : $"Unsupported DNS record type: {Type}",
            nameof(Value) => ValidateValue(),
            nameof(Ttl) => Ttl < 0 ? "TTL cannot be negative." : string.Empty,
            _ => string.Empty
        };
    }

    private string ValidateValue()
    {
        // Type is checked again because Value's rules depend on it; an unparseable type makes the
        // Type and Value columns report the same message.
        if (!TryParseRecordType(Type, out var recordType))
        {
            return $"Unsupported DNS record type: {Type}";
        }

        // Surrounding whitespace is ignored, so a value of only spaces counts as empty.
        var value = Value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Record value is required.";
        }

        // TXT and any type without its own case accept any non-empty text.
        return recordType switch
        {
            DnsRecordType.A => ValidateIp(value, AddressFamily.InterNetwork, "IPv4"),
            DnsRecordType.AAAA => ValidateIp(value, AddressFamily.InterNetworkV6, "IPv6"),
            DnsRecordType.CNAME => ValidateOwnerName(value, "CNAME target"),
            DnsRecordType.NS => ValidateOwnerName(value, "NS host"),
            DnsRecordType.PTR => ValidateOwnerName(value, "PTR host"),
            DnsRecordType.MX => ValidateMx(value),
            DnsRecordType.SRV => ValidateSrv(value),
            DnsRecordType.CAA => ValidateCaa(value),
            DnsRecordType.SOA => ValidateTokenCount(value, 7, "SOA value must use: primary-ns mailbox serial refresh retry expire minimum-ttl."),
            DnsRecordType.DS => ValidateTokenCount(value, 4, "DS value must use: key-tag algorithm digest-type digest."),
            DnsRecordType.DNSKEY => ValidateTokenCount(value, 4, "DNSKEY value must use: flags protocol algorithm public-key."),
            DnsRecordType.RRSIG => ValidateTokenCount(value, 9, "RRSIG value must use 9 fields."),
            DnsRecordType.NSEC => ValidateTokenCount(value, 2, "NSEC value must use: next-domain-name type [type...]."),
            DnsRecordType.NAPTR => ValidateTokenCount(value, 6, "NAPTR value must use 6 fields."),
            DnsRecordType.TXT => string.Empty,
            _ => string.Empty
        };
    }

    private static string ValidateMx(string value)
    {
        // Capping at 2 parts keeps any extra text in the exchange. "10 mail.example.com extra"
        // gives ["10", "mail.example.com extra"], which then fails the owner-name check on the
        // space.
        var parts = SplitTokens(value, 2);
        if (parts.Length != 2)
        {
            return "MX value must use: preference exchange.";
        }

        // Parsing as ushort bounds the preference to 0..65535, so "70000" and "-1" fail.
        if (!ushort.TryParse(parts[0], out _))
        {
            return "MX preference must be a whole number between 0 and 65535.";
        }

        return ValidateOwnerName(parts[1], "MX exchange");
    }

    private static string ValidateSrv(string value)
    {
        var parts = SplitTokens(value, 4);
        if (parts.Length != 4)
        {
            return "SRV value must use: priority weight port target.";
        }

        if (!ushort.TryParse(parts[0], out _))
        {
            return "SRV priority must be a whole number between 0 and 65535.";
        }

        if (!ushort.TryParse(parts[1], out _))
        {
            return "SRV weight must be a whole number between 0 and 65535.";
        }

        if (!ushort.TryParse(parts[2], out _))
        {
            return "SRV port must be a whole number between 0 and 65535.";
        }

        return ValidateOwnerName(parts[3], "SRV target");
    }

    private static string ValidateCaa(string value)
    {
        // With 3 parts the CAA value may contain spaces: "0 issue ca.example" gives flags 0, tag
        // "issue" and value "ca.example". The value part itself is not checked.
        var parts = SplitTokens(value, 3);
        if (parts.Length != 3)
        {
            return "CAA value must use: flags tag value.";
        }

        if (!byte.TryParse(parts[0], out _))
        {
            return "CAA flags must be a whole number between 0 and 255.";
        }

        if (parts[1].Length == 0 || parts[1].Any(static ch => !char.IsLetterOrDigit(ch)))
        {
            return "CAA tag must contain only letters and digits.";
        }

        return string.Empty;
    }

    /// <summary>
    /// SplitTokens caps the count at minimumParts, so extra tokens fold into the last one and only
    /// a shortfall fails. NSEC "next.example. A AAAA" yields ["next.example.", "A AAAA"] and
    /// passes.
    /// </summary>
    private static string ValidateTokenCount(string value, int minimumParts, string message)
    {
        return SplitTokens(value, minimumParts).Length < minimumParts ? message : string.Empty;
    }

    private static string ValidateIp(string value, AddressFamily addressFamily, string label)
    {
        // The family check makes A reject an IPv6 literal and AAAA reject an IPv4 one. IPv4 also
        // needs all four parts, since TryParse reads "10.1" or "167772161" as 10.0.0.1.
        return IPAddress.TryParse(value, out var address) && address.AddressFamily == addressFamily
            && (addressFamily != AddressFamily.InterNetwork || value.Split('.').Length == 4)
            ? string.Empty
            : $"Value must be a valid {label} address.";
    }

    /// <summary>
    /// Whitespace and leading or trailing dots are removed first, so the fully qualified
    /// "host.example.com." passes. An inner ".." leaves an empty label and fails.
    /// char.IsLetterOrDigit also admits non-ASCII letters.
    /// </summary>
    private static string ValidateOwnerName(string name, string fieldName)
    {
        var value = (name ?? string.Empty).Trim().Trim('.');
        if (string.IsNullOrWhiteSpace(value))
        {
            return $"{fieldName} is required.";
        }

        var labels = value.Split('.');
        foreach (var label in labels)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return $"{fieldName} format is invalid. Use labels separated by single dots.";
            }

            if (label.Length > 63)
            {
                return $"{fieldName} is invalid: each label must be 63 characters or fewer.";
            }

            if (!label.All(static ch => char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '*'))
            {
                return $"{fieldName} contains invalid characters.";
            }

            if (label.StartsWith("-", StringComparison.Ordinal) || label.EndsWith("-", StringComparison.Ordinal))
            {
                return $"{fieldName} labels cannot start or end with '-'.";
            }

            // "*.example.com" passes, while "a*.example.com" fails.
            if (label.Contains('*') && label != "*")
            {
                return $"{fieldName} wildcard is invalid. Use '*' as the whole label.";
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Splits on spaces and tabs and drops empty entries from repeated separators. The last of the
    /// maximumParts tokens keeps the remaining text unsplit.
    /// </summary>
    private static string[] SplitTokens(string value, int maximumParts)
    {
        return (value ?? string.Empty)
            .Trim()
            .Split(new[] { ' ', '\t' }, maximumParts, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Fields are checked in the order Name, Type, Value, Ttl, and the first message is returned,
    /// so later errors stay hidden until earlier ones are cleared.
    /// </summary>
    private string GetValidationError()
    {
        var fields = new[] { nameof(Name), nameof(Type), nameof(Value), nameof(Ttl) };
        foreach (var field in fields)
        {
            var error = this[field];
            if (!string.IsNullOrWhiteSpace(error))
            {
                return error;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " mx " parses as MX, and a blank type is
    /// read as A. ANY is refused even though it parses.
    /// </summary>
    private static bool TryParseRecordType(string type, out DnsRecordType recordType)
    {
        return Enum.TryParse(string.IsNullOrWhiteSpace(type) ? nameof(DnsRecordType.A) : type.Trim(), true, out recordType)
            && recordType != DnsRecordType.ANY;
    }

    /// <summary>
    /// "@" is swapped for a fixed valid name only for validation; the stored Name keeps "@".
    /// </summary>
    private static string NormalizeOwnerName(string name)
    {
        var value = (name ?? string.Empty).Trim();
        return value == "@" ? "zone.local" : value;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
