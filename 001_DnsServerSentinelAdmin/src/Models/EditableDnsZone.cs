/*
 * Holds one editable DNS zone: its name, free-form name-server text, an SOA settings object and an
 * observable list of editable records. Name and NameServersText raise change notifications, and
 * only the zone name is checked through IDataErrorInfo. Clone builds an independent copy by
 * copying the SOA values one by one and cloning each record.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DnsServerSentinel.Admin.Models;

public class EditableDnsZone : INotifyPropertyChanged, IDataErrorInfo
{
    private string _name;
    private string _nameServersText;

    public EditableDnsZone()
    {
        _name = string.Empty;
        _nameServersText = string.Empty;
        // Soa and Records are get-only and created here, so they are never null, and Clone fills
        // them instead of replacing them.
        Soa = new EditableSoaSettings();
        Records = new ObservableCollection<EditableDnsRecord>();
    }

    public string Name
    {
        get => _name;
        set
        {
            if (_name == value) return;
            _name = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<EditableDnsRecord> Records { get; }

    public EditableSoaSettings Soa { get; }

    public string NameServersText
    {
        get => _nameServersText;
        set
        {
            if (_nameServersText == value) return;
            _nameServersText = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Error => string.Empty;

    /// <summary>
    /// Only Name is validated here. NameServersText, Soa and Records report no error through this
    /// indexer, and each record carries its own validation.
    /// </summary>
    public string this[string columnName]
    {
        get
        {
            if (columnName != nameof(Name))
            {
                return string.Empty;
            }

            return ValidateName(Name);
        }
    }

    public EditableDnsZone Clone()
    {
        var clone = new EditableDnsZone
        {
            Name = Name,
            NameServersText = NameServersText
        };

        // Soa cannot be reassigned, so its values are copied one at a time; Clone copies only the
        // eight SOA values named here.
        clone.Soa.PrimaryNameServer = Soa.PrimaryNameServer;
        clone.Soa.ResponsibleMailbox = Soa.ResponsibleMailbox;
        clone.Soa.Serial = Soa.Serial;
        clone.Soa.Refresh = Soa.Refresh;
        clone.Soa.Retry = Soa.Retry;
        clone.Soa.Expire = Soa.Expire;
        clone.Soa.MinimumTtl = Soa.MinimumTtl;
        clone.Soa.Ttl = Soa.Ttl;

        // Each record is cloned, so edits to the copy leave the original's records untouched.
        foreach (var record in Records)
        {
            clone.Records.Add(record.Clone());
        }

        return clone;
    }

    /// <summary>
    /// Stricter than record owner names: only letters, digits and '-' are allowed, so '_' and '*'
    /// fail. Leading and trailing dots are stripped, so "example.com." passes.
    /// </summary>
    private static string ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Zone name is required.";
        }

        var labels = name.Trim().Trim('.').Split('.');
        foreach (var label in labels)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return "Zone name format is invalid. Use labels separated by single dots.";
            }

            if (label.Length > 63)
            {
                return "Zone name is invalid: each label must be 63 characters or fewer.";
            }

            if (!label.All(static ch => char.IsLetterOrDigit(ch) || ch == '-'))
            {
                return "Zone name contains invalid characters. Use letters, numbers, dashes, and dots.";
            }

            if (label.StartsWith("-", StringComparison.Ordinal) || label.EndsWith("-", StringComparison.Ordinal))
            {
                return "Zone name labels cannot start or end with '-'.";
            }
        }

        return string.Empty;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
