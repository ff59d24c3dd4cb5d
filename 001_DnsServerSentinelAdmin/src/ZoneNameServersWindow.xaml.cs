/*
 * Edits a zone's SOA values and its list of authoritative name servers. Host and mailbox names are
 * shown relative to the zone and checked before they are written back. The constructor normalizes
 * the zone name, and LoadZone fills the boxes with short labels such as ns1 by stripping the zone
 * suffix. SaveClick converts each box back through ComposeHostName, ComposeResponsibleMailbox and
 * the Parse helpers. Any exception they throw is caught and its message shown in ValidationText,
 * which keeps the dialog open. Help icons show their Tag text in a shared popup, either after a
 * 1.2-second hover or at once on a click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DnsServerSentinel.Admin.Models;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DnsServerSentinel.Core.Validation;

namespace DnsServerSentinel.Admin;

public partial class ZoneNameServersWindow : Window
{
    private readonly EditableDnsZone _zone;
    private readonly string _zoneName;
    private readonly string _zoneSuffix;
    private readonly DispatcherTimer _helpPopupTimer;
    private TextBlock? _pendingHelpIcon;
    /// <summary>
    /// Matches one DNS label of 1 to 63 characters: letters, digits and inner hyphens, with no
    /// leading or trailing hyphen.
    /// </summary>
    private static readonly Regex SimpleLabelRegex = new("^[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?$", RegexOptions.Compiled);
    /// <summary>
    /// Like the label pattern, but dots and underscores are also allowed inside. The length can
    /// reach 64 characters (1 + 62 + 1).
    /// </summary>
    private static readonly Regex MailboxLocalPartRegex = new("^[A-Za-z0-9](?:[A-Za-z0-9._-]{0,62}[A-Za-z0-9])?$", RegexOptions.Compiled);

    public ZoneNameServersWindow(EditableDnsZone zone)
    {
        InitializeComponent();
        _zone = zone ?? throw new ArgumentNullException(nameof(zone));
        // The delay between the mouse entering a help icon and its popup opening.
        _helpPopupTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        _helpPopupTimer.Tick += HelpPopupTimerTick;
        _zoneName = NormalizeZoneName(_zone.Name);
        // With no zone name the suffix stays empty, so the suffix labels beside the boxes show
        // nothing.
        _zoneSuffix = string.IsNullOrWhiteSpace(_zoneName) ? string.Empty : "." + _zoneName;
        LoadZone();
    }

    private void LoadZone()
    {
        ZoneNameText.Text = "Zone: " + (_zoneName.Length == 0 ? "(unnamed)" : _zoneName);
        PrimaryNsSuffixText.Text = _zoneSuffix;
        AdminMailboxSuffixText.Text = string.IsNullOrWhiteSpace(_zoneName) ? string.Empty : "@" + _zoneName;
        NameServersSuffixText.Text = _zoneSuffix;
        // "ns1" and "admin" are offered as defaults when the SOA holds no value.
        PrimaryNsText.Text = ToZoneLocalHostPart(_zone.Soa.PrimaryNameServer, "ns1");
        AdminMailboxText.Text = ToZoneLocalMailboxPart(_zone.Soa.ResponsibleMailbox, "admin");
        SerialText.Text = _zone.Soa.Serial.ToString();
        RefreshText.Text = _zone.Soa.Refresh.ToString();
        RetryText.Text = _zone.Soa.Retry.ToString();
        ExpireText.Text = _zone.Soa.Expire.ToString();
        MinimumTtlText.Text = _zone.Soa.MinimumTtl.ToString();
        TtlText.Text = _zone.Soa.Ttl.ToString();
        // This must run after PrimaryNsText is filled, because BuildNameServersText falls back to
        // that box's text.
        NameServersText.Text = BuildNameServersText();
    }

    private string BuildNameServersText()
    {
        // With zone example.com, the stored text "ns1.example.com., ns2.example.com" becomes the
        // lines "ns1" and "ns2".
        var names = SplitNameServers(_zone.NameServersText)
            .Select(x => ToZoneLocalHostPart(x, string.Empty))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        // A zone with no saved name servers is seeded with the primary NS, so the check in
        // SaveClick that the list contains the primary can pass.
        if (names.Count == 0 && !string.IsNullOrWhiteSpace(PrimaryNsText.Text))
            names.Add(PrimaryNsText.Text.Trim());

        return string.Join(Environment.NewLine, names);
    }

    private void SaveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            ValidationText.Text = string.Empty;
            // Relative labels are validated and expanded against the zone name, so the zone name
            // must be present and valid before any other field is checked.
            if (string.IsNullOrWhiteSpace(_zoneName))
                throw new InvalidOperationException("Zone name is required before editing name servers.");

            DnsRecordValidator.ValidateHostName(_zoneName);

            var primaryNameServer = ComposeHostName(PrimaryNsText.Text, "Primary NS");
            var responsibleMailbox = ComposeResponsibleMailbox(AdminMailboxText.Text);
            var nameServers = BuildNameServerList();
            if (nameServers.Count == 0)
                throw new InvalidOperationException("Add at least one authoritative name server.");

            // Names are compared in expanded form, ignoring case, so "ns1" and "NS1.example.com."
            // both count as the primary ns1.example.com.
            if (!nameServers.Any(x => string.Equals(ExpandHostName(x), ExpandHostName(primaryNameServer), StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Name Servers should include the Primary NS.");

            _zone.Soa.PrimaryNameServer = primaryNameServer;
            _zone.Soa.ResponsibleMailbox = responsibleMailbox;
            _zone.Soa.Serial = ParseUInt(SerialText.Text, "Serial");
            _zone.Soa.Refresh = ParseNonNegativeInt(RefreshText.Text, "Refresh");
            _zone.Soa.Retry = ParseNonNegativeInt(RetryText.Text, "Retry");
            _zone.Soa.Expire = ParseNonNegativeInt(ExpireText.Text, "Expire");
            _zone.Soa.MinimumTtl = ParseNonNegativeInt(MinimumTtlText.Text, "Minimum TTL");
            _zone.Soa.Ttl = ParsePositiveInt(TtlText.Text, "TTL");
            // Saved as a comma-separated list, which SplitNameServers reads back when the dialog
            // is opened again.
            _zone.NameServersText = string.Join(", ", nameServers);

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            ValidationText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Duplicates are detected by expanded name, and the first spelling wins. With zone
    /// example.com, the entries "ns1" and "ns1.example.com" keep only "ns1".
    /// </summary>
    private List<string> BuildNameServerList()
    {
        var result = new List<string>();
        foreach (var raw in SplitNameServers(NameServersText.Text))
        {
            var normalized = ComposeHostName(raw, "Name Server");
            var expanded = ExpandHostName(normalized);
            if (!result.Any(x => string.Equals(ExpandHostName(x), expanded, StringComparison.OrdinalIgnoreCase)))
                result.Add(normalized);
        }

        return result;
    }

    /// <summary>
    /// Accepts three forms. A trailing dot marks an absolute name, which is kept with its dot. Any
    /// other dotted text is also treated as absolute, with its dots trimmed, so "ns1.dns" stays
    /// "ns1.dns" rather than becoming ns1.dns.example.com. A single label is relative and is
    /// validated with the zone appended.
    /// </summary>
    private string ComposeHostName(string text, string fieldName)
    {
        var value = text.Trim();
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException(fieldName + " is required.");

        if (value.EndsWith(".", StringComparison.Ordinal))
        {
            DnsRecordValidator.ValidateHostName(value.Trim('.'));
            return value;
        }

        if (value.Contains("."))
        {
            DnsRecordValidator.ValidateHostName(value.Trim('.'));
            return value.Trim('.');
        }

        if (!SimpleLabelRegex.IsMatch(value))
            throw new InvalidOperationException(fieldName + " must be a valid DNS label, for example ns1.");

        DnsRecordValidator.ValidateHostName(value + "." + _zoneName);
        return value;
    }

    private string ComposeResponsibleMailbox(string text)
    {
        var value = text.Trim();
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("Admin Mailbox is required.");

        if (value.Contains("@"))
        {
            var parts = value.Split('@');
            if (parts.Length != 2 || !string.Equals(parts[1].Trim().Trim('.'), _zoneName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Admin Mailbox must belong to this zone, for example admin@" + _zoneName + ".");
            value = parts[0].Trim();
        }

        if (value.EndsWith("." + _zoneName, StringComparison.OrdinalIgnoreCase))
            value = value.Substring(0, value.Length - _zoneName.Length - 1);

        if (!MailboxLocalPartRegex.IsMatch(value))
            throw new InvalidOperationException("Admin Mailbox can contain letters, numbers, dot, dash, and underscore.");

        DnsRecordValidator.ValidateHostName(value.Replace("@", ".") + "." + _zoneName);
        return value;
    }

    /// <summary>
    /// Expands a name by the same rules ComposeHostName uses: "ns1" becomes "ns1.example.com", and
    /// "ns1.example.com." becomes "ns1.example.com".
    /// </summary>
    private string ExpandHostName(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.EndsWith(".", StringComparison.Ordinal))
            return trimmed.Trim('.');
        if (trimmed.Contains("."))
            return trimmed.Trim('.');
        return trimmed + "." + _zoneName;
    }

    private string ToZoneLocalHostPart(string value, string fallback)
    {
        var trimmed = (value ?? string.Empty).Trim().Trim('.');
        if (string.IsNullOrWhiteSpace(trimmed))
            return fallback;

        // Only a single label is shown relative to the zone: ComposeHostName saves a dotted
        // remainder such as "ns1.dns" as an absolute name, so the full name is kept instead.
        if (!string.IsNullOrWhiteSpace(_zoneName) && trimmed.EndsWith("." + _zoneName, StringComparison.OrdinalIgnoreCase)
            && !trimmed.Substring(0, trimmed.Length - _zoneName.Length - 1).Contains('.'))
            return trimmed.Substring(0, trimmed.Length - _zoneName.Length - 1);

        return trimmed;
    }

    private string ToZoneLocalMailboxPart(string value, string fallback)
    {
        var trimmed = (value ?? string.Empty).Trim().Trim('.');
        if (string.IsNullOrWhiteSpace(trimmed))
            return fallback;

        if (trimmed.Contains("@"))
        {
            var parts = trimmed.Split('@');
            if (parts.Length == 0)
                return fallback;
            return parts[0];
        }

        if (!string.IsNullOrWhiteSpace(_zoneName) && trimmed.EndsWith("." + _zoneName, StringComparison.OrdinalIgnoreCase))
            return trimmed.Substring(0, trimmed.Length - _zoneName.Length - 1);

        return trimmed;
    }

    /// <summary>
    /// Commas, semicolons and line breaks all separate entries, so both the saved comma list and
    /// the one-per-line box text parse the same way.
    /// </summary>
    private static List<string> SplitNameServers(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<string>();

        return text.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
    }

    /// <summary>
    /// For example, " Example.COM. " becomes "example.com".
    /// </summary>
    private static string NormalizeZoneName(string? value) => (value ?? string.Empty).Trim().Trim('.').ToLowerInvariant();

    /// <summary>
    /// Serial is unsigned, so 0 through 4294967295 are accepted. A negative or overflowing value
    /// fails to parse.
    /// </summary>
    private static uint ParseUInt(string text, string fieldName)
    {
        if (!uint.TryParse(text.Trim(), out var value))
            throw new InvalidOperationException(fieldName + " must be a whole number.");
        return value;
    }

    /// <summary>
    /// Refresh, Retry, Expire and Minimum TTL may be zero.
    /// </summary>
    private static int ParseNonNegativeInt(string text, string fieldName)
    {
        if (!int.TryParse(text.Trim(), out var value) || value < 0)
            throw new InvalidOperationException(fieldName + " cannot be negative.");
        return value;
    }

    /// <summary>
    /// TTL must be at least 1.
    /// </summary>
    private static int ParsePositiveInt(string text, string fieldName)
    {
        if (!int.TryParse(text.Trim(), out var value) || value <= 0)
            throw new InvalidOperationException(fieldName + " must be greater than zero.");
        return value;
    }

    private void CancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void HelpIconMouseEnter(object sender, MouseEventArgs e)
    {
        _pendingHelpIcon = sender as TextBlock;
        _helpPopupTimer.Stop();
        // Stopping and restarting the timer makes the delay count from the most recently entered
        // icon.
        _helpPopupTimer.Start();
    }

    private void HelpIconMouseLeave(object sender, MouseEventArgs e)
    {
        // The pending icon is cleared only when the mouse leaves that same icon, so a leave event
        // from some other icon cannot drop it.
        if (ReferenceEquals(_pendingHelpIcon, sender))
            _pendingHelpIcon = null;

        _helpPopupTimer.Stop();
    }

    /// <summary>
    /// A click cancels any pending hover and opens the popup immediately. Marking the event handled
    /// stops it from bubbling further.
    /// </summary>
    private void HelpIconMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _pendingHelpIcon = null;
        _helpPopupTimer.Stop();
        ShowHelpPopup(sender);
        e.Handled = true;
    }

    private void HelpPopupTimerTick(object? sender, EventArgs e)
    {
        // Stopping the timer makes each hover fire once. IsMouseOver is checked again because the
        // pointer may have moved off the icon during the delay.
        _helpPopupTimer.Stop();
        if (_pendingHelpIcon is null || !_pendingHelpIcon.IsMouseOver)
            return;

        ShowHelpPopup(_pendingHelpIcon);
    }

    private void HelpPopupMouseLeave(object sender, MouseEventArgs e)
    {
        HelpPopup.IsOpen = false;
    }

    private void ShowHelpPopup(object? sender)
    {
        if (sender is not TextBlock helpIcon)
            return;

        var helpText = helpIcon.Tag?.ToString() ?? string.Empty;
        // An icon with an empty or missing Tag opens no popup.
        if (string.IsNullOrWhiteSpace(helpText))
            return;

        HelpPopupText.Text = helpText;
        HelpPopup.PlacementTarget = helpIcon;
        HelpPopup.Placement = PlacementMode.Right;
        HelpPopup.HorizontalOffset = 8;
        HelpPopup.VerticalOffset = -12;
        // Closing the popup before reopening it makes an already open popup move to the new icon.
        HelpPopup.IsOpen = false;
        HelpPopup.IsOpen = true;
    }
}
