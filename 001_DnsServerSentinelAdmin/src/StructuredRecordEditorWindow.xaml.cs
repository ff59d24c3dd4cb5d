/*
 * Dialog for editing one EditableDnsRecord. The selected type decides which input rows are shown:
 * MX, SRV, CAA and PTR get up to four labelled fields cut from the space-separated value, and
 * every other type gets a single Value box. ConfigureValueFields splits a value string into the
 * rows, and BuildValueFromFields joins the rows back into a string. Changing the type passes the
 * value through both, so the entered data carries over to the new layout. Save checks TTL, type
 * and the record through DnsRecordValidator before writing anything back. Help icons keep their
 * text in Tag and open one shared popup, either on click or after a hover delay.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using DnsServerSentinel.Admin.Models;
using DnsServerSentinel.Admin.Services;
using DnsServerSentinel.Core.Enums;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Validation;

namespace DnsServerSentinel.Admin
{
    public partial class StructuredRecordEditorWindow : Window
    {
        /// <summary>
        /// Items of the type combo. A stored type missing from this list leaves the combo with no
        /// selection, and the code then treats the type as A.
        /// </summary>
        private static readonly string[] RecordTypes = { "A", "AAAA", "CNAME", "TXT", "MX", "NS", "SOA", "PTR", "SRV", "CAA", "DS", "DNSKEY", "RRSIG", "NSEC", "NAPTR" };
        private readonly EditableDnsRecord _record;
        private readonly IDialogService _dialogService;
        private readonly DispatcherTimer _helpPopupTimer;
        /// <summary>
        /// Icon the mouse entered last, waiting for the hover timer. It is cleared on leave or
        /// click, so a late tick shows nothing.
        /// </summary>
        private TextBlock? _pendingHelpIcon;
        /// <summary>
        /// Set while LoadRecord fills the controls, so the SelectionChanged raised by setting the
        /// initial type does not rebuild the rows from still-empty boxes. LoadRecord lays the rows
        /// out itself.
        /// </summary>
        private bool _isLoading;

        public StructuredRecordEditorWindow(EditableDnsRecord record)
        {
            InitializeComponent();
            _record = record ?? throw new ArgumentNullException(nameof(record));
            _dialogService = new DialogService();
            // Hover delay before help appears. Clicking the icon skips the delay.
            _helpPopupTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
            _helpPopupTimer.Tick += HelpPopupTimerTick;
            LoadRecord();
        }

        private void LoadRecord()
        {
            _isLoading = true;
            TypeCombo.ItemsSource = RecordTypes;
            NameText.Text = _record.Name ?? string.Empty;
            // A blank type defaults to A. Other types are trimmed and uppercased so they match the
            // list entries exactly.
            TypeCombo.SelectedItem = string.IsNullOrWhiteSpace(_record.Type) ? "A" : _record.Type.Trim().ToUpperInvariant();
            TtlText.Text = _record.Ttl.ToString();
            // Must run after the type is selected, because ConfigureValueFields reads the layout
            // type from TypeCombo.
            ConfigureValueFields(_record.Value ?? string.Empty);
            UpdateTypeDescription();
            _isLoading = false;
        }

        private void TypeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoading)
                return;

            // The combo already holds the new type here, while the fields on screen still show the
            // old type's layout, so the value is read with the old type. No old selection means
            // the fields were laid out as A.
            var shownType = e.RemovedItems.Count > 0 ? e.RemovedItems[0]?.ToString() : null;
            // Example: "10 mail" shown as MX, then switched to SRV, gives Priority 10, Weight
            // "mail", the Port default "0" and an empty Target.
            ConfigureValueFields(BuildValueFromFields(shownType ?? "A"));
            UpdateTypeDescription();
        }

        private void ConfigureValueFields(string value)
        {
            var type = (TypeCombo.SelectedItem?.ToString() ?? "A").ToUpperInvariant();
            // Repeated spaces collapse because empty entries are dropped. ElementAtOrDefault
            // returns null for a missing part, which the per-type defaults below replace.
            var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Hides and clears every row first, so rows from the previous type never stay visible.
            // Each branch then shows only its own rows.
            HideStructuredFields();
            ValueText.Text = value;

            if (type == "MX")
            {
                SetFields("Preference", "Exchange", null, null, null,
                    "Lower numbers have higher priority. Use 10 for the first mail server, then 20, 30, and so on.",
                    "Mail server host. Type a relative name like mail for mail.your-zone, or a full host name ending with a dot.");
                // "20 mx2" gives Preference 20 and Exchange mx2. An empty value gives 10 and a
                // blank Exchange. Any parts after the second are dropped.
                Field1Text.Text = parts.ElementAtOrDefault(0) ?? "10";
                Field2Text.Text = parts.ElementAtOrDefault(1) ?? string.Empty;
                return;
            }

            if (type == "SRV")
            {
                SetFields("Priority", "Weight", "Port", "Target", null,
                    "Lower numbers are preferred first. Common value: 10.",
                    "Relative weight among records with the same priority. Use 0 when you do not need balancing.",
                    "TCP/UDP port in decimal form, for example 5060 or 25565.",
                    "Host that provides the service. Type sip for sip.your-zone, or a full host name ending with a dot.");
                // Parts after the fourth are dropped, so "10 0 5060 sip extra" loses "extra".
                Field1Text.Text = parts.ElementAtOrDefault(0) ?? "10";
                Field2Text.Text = parts.ElementAtOrDefault(1) ?? "0";
                Field3Text.Text = parts.ElementAtOrDefault(2) ?? "0";
                Field4Text.Text = parts.ElementAtOrDefault(3) ?? string.Empty;
                return;
            }

            if (type == "CAA")
            {
                SetFields("Flags", "Tag", "Value", null, null,
                    "Usually 0. Use 128 only when the tag is critical for clients that understand CAA.",
                    "CAA property. Common values: issue, issuewild, iodef.",
                    "CAA value. For example letsencrypt.org for issue, or mailto:admin@example.com for iodef.");
                Field1Text.Text = parts.ElementAtOrDefault(0) ?? "0";
                Field2Text.Text = parts.ElementAtOrDefault(1) ?? "issue";
                // Everything after the tag is rejoined with single spaces, so a value containing
                // spaces survives. "0 issue a  b" gives Value "a b".
                Field3Text.Text = string.Join(" ", parts.Skip(2));
                return;
            }

            if (type == "PTR")
            {
                SetFields("Hostname", null, null, null, null,
                    "Target host name for reverse DNS. Use a full host name ending with a dot, for example mail.example.com.");
                // PTR takes the whole value unsplit into its single Hostname row.
                Field1Text.Text = value;
                return;
            }

            // All remaining types show only the Value row, with help from GetGenericValueHelp.
            SetFields(null, null, null, null, "Value", null, null, null, null, GetGenericValueHelp(type));
            ValueText.Text = value;
        }

        /// <summary>
        /// Each of the five rows keeps a fixed position. A null or blank label hides that row
        /// together with its help icon.
        /// </summary>
        private void SetFields(string? first, string? second, string? third, string? fourth, string? value,
            string? firstHelp = null, string? secondHelp = null, string? thirdHelp = null, string? fourthHelp = null, string? valueHelp = null)
        {
            ConfigureField(Field1LabelPanel, Field1Label, Field1Help, Field1Text, first, firstHelp);
            ConfigureField(Field2LabelPanel, Field2Label, Field2Help, Field2Text, second, secondHelp);
            ConfigureField(Field3LabelPanel, Field3Label, Field3Help, Field3Text, third, thirdHelp);
            ConfigureField(Field4LabelPanel, Field4Label, Field4Help, Field4Text, fourth, fourthHelp);
            ConfigureField(ValueLabelPanel, ValueLabel, ValueHelp, ValueText, value, valueHelp);
        }

        private void HideStructuredFields()
        {
            // The boxes are cleared as well as hidden, so stale text in a hidden row cannot leak
            // into BuildValueFromFields.
            SetFields(null, null, null, null, null);
            Field1Text.Text = string.Empty;
            Field2Text.Text = string.Empty;
            Field3Text.Text = string.Empty;
            Field4Text.Text = string.Empty;
            ValueText.Text = string.Empty;
        }

        private static void ConfigureField(StackPanel labelPanel, TextBlock label, TextBlock helpIcon, TextBox textBox, string? text, string? helpText)
        {
            var visible = !string.IsNullOrWhiteSpace(text);
            label.Text = text ?? string.Empty;
            labelPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // ShowHelpPopup later reads the help text from Tag. The icon appears only when the row
            // has both a label and help text.
            helpIcon.Tag = helpText ?? string.Empty;
            helpIcon.Visibility = visible && !string.IsNullOrWhiteSpace(helpText) ? Visibility.Visible : Visibility.Collapsed;
            textBox.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateTypeDescription()
        {
            var type = (TypeCombo.SelectedItem?.ToString() ?? "A").ToUpperInvariant();
            TypeDescriptionTitle.Text = $"{type} record";
            TypeDescriptionText.Text = GetTypeDescription(type);
        }

        private static string GetTypeDescription(string type)
        {
            return type switch
            {
                "A" => "Maps a host name to an IPv4 address. Name can be @ for the zone apex, www for www.your-zone, or a wildcard. Wildcard examples: * = any direct name under the zone; *.wild = any direct name under wild.your-zone. Value example: 192.168.1.10.",
                "AAAA" => "Maps a host name to an IPv6 address. Name works like A records. Wildcard examples: * = any direct name under the zone; *.wild = any direct name under wild.your-zone. Value example: 2001:db8::10.",
                "CNAME" => "Creates an alias to another host name. The value is the canonical host, for example www or target.example.com. Do not mix CNAME with other records on the same name.",
                "TXT" => "Stores text data such as verification tokens or SPF policy. Type the text without extra DNS escaping; the server serializes it as a TXT record.",
                "MX" => "Mail exchange record. Preference controls priority; lower wins. Exchange is the mail server host, for example mail.",
                "NS" => "Authoritative name server record. Usually manage zone-level NS records from the zone name server window. Value example: ns1.",
                "SOA" => "Start of Authority record. Usually manage it from the zone name server window because it has multiple timing fields.",
                "PTR" => "Reverse DNS record. In a reverse zone such as 0.0.127.in-addr.arpa, Name is the reversed host part and Hostname is the target name.",
                "SRV" => "Service discovery record. Name is usually _service._protocol, for example _sip._tcp. Target points to the host that provides the service.",
                "CAA" => "Certificate Authority Authorization. Controls which certificate authorities may issue certificates for the domain.",
                "DS" => "DNSSEC delegation signer. Advanced DNSSEC metadata; value is key tag, algorithm, digest type, and digest.",
                "DNSKEY" => "DNSSEC public key record. Advanced DNSSEC metadata; value is flags, protocol, algorithm, and public key.",
                "RRSIG" => "DNSSEC signature record. Advanced DNSSEC metadata generated by a signing process.",
                "NSEC" => "DNSSEC denial-of-existence record. Advanced DNSSEC metadata for signed zones.",
                "NAPTR" => "Naming Authority Pointer. Used in SIP/ENUM and advanced discovery scenarios. Value contains order, preference, flags, services, regexp, and replacement.",
                _ => "Fill Name, Type, Value, and TTL. TTL is in seconds and controls how long resolvers cache the answer."
            };
        }

        /// <summary>
        /// Used only for types that fall through to the single Value row. MX, SRV, CAA and PTR get
        /// their help from their own SetFields calls.
        /// </summary>
        private static string GetGenericValueHelp(string type)
        {
            return type switch
            {
                "A" => "IPv4 address, for example 192.168.1.10. Wildcards go in Name: * or *.wild.",
                "AAAA" => "IPv6 address, for example 2001:db8::10. Wildcards go in Name: * or *.wild.",
                "CNAME" => "Canonical host name. Type a relative name like www or a full host name ending with a dot.",
                "TXT" => "Plain text content. Useful for verification records and SPF-like policies.",
                "NS" => "Name server host. Usually configured from the zone name server window.",
                "SOA" => "SOA value format: primary-ns admin-mailbox serial refresh retry expire minimum-ttl.",
                "DS" => "DS format: key-tag algorithm digest-type digest.",
                "DNSKEY" => "DNSKEY format: flags protocol algorithm public-key.",
                "RRSIG" => "RRSIG fields are DNSSEC-generated metadata; avoid manual editing unless you know the signing data.",
                "NSEC" => "NSEC format: next-domain-name followed by record types.",
                "NAPTR" => "NAPTR format: order preference flags services regexp replacement.",
                _ => "Record value for the selected type."
            };
        }

        /// <summary>
        /// Joins the trimmed rows with single spaces in the same order ConfigureValueFields splits
        /// them. A blank row still adds its separator, so MX with an empty Exchange yields "10 ",
        /// which is left to the validator.
        /// </summary>
        private string BuildValueFromFields(string? fieldsType = null)
        {
            // TypeChanged passes the type whose layout is still on screen. Without it, the combo's
            // current selection is used.
            var type = (fieldsType ?? TypeCombo.SelectedItem?.ToString() ?? "A").ToUpperInvariant();
            if (type == "MX")
                return Field1Text.Text.Trim() + " " + Field2Text.Text.Trim();
            if (type == "SRV")
                return Field1Text.Text.Trim() + " " + Field2Text.Text.Trim() + " " + Field3Text.Text.Trim() + " " + Field4Text.Text.Trim();
            if (type == "CAA")
                return Field1Text.Text.Trim() + " " + Field2Text.Text.Trim() + " " + Field3Text.Text.Trim();
            if (type == "PTR")
                return Field1Text.Text.Trim();
            return ValueText.Text.Trim();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            // All checks run before any field of _record is written, so a failure leaves the
            // record untouched and the dialog open with an error message.
            try
            {
                var name = NameText.Text.Trim();
                var typeText = (TypeCombo.SelectedItem?.ToString() ?? "A").Trim().ToUpperInvariant();
                var value = BuildValueFromFields();
                // "300" and "0" pass. "-1" and "5m" are rejected.
                if (!int.TryParse(TtlText.Text.Trim(), out var ttl) || ttl < 0)
                    throw new InvalidOperationException("TTL must be a whole number greater than or equal to zero.");
                // Parsing is case-insensitive, and the Unknown member is refused even though it
                // parses.
                if (!Enum.TryParse<DnsRecordType>(typeText, true, out var type) || type == DnsRecordType.Unknown)
                    throw new InvalidOperationException($"Unsupported DNS record type: {typeText}");
                // The validator sees the normalized owner name, while _record keeps the text as
                // typed, so "@" is stored as "@".
                DnsRecordValidator.Validate(new DnsRecord { Name = NormalizeEditorOwnerName(name), Type = type, Value = value, Ttl = ttl });
                _record.Name = name;
                _record.Type = typeText;
                _record.Value = value;
                _record.Ttl = ttl;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                _dialogService.ShowError(ex.Message, "Record validation error");
            }
        }

        private static string NormalizeEditorOwnerName(string name)
        {
            var text = name.Trim();
            // Only an exact "@" is replaced, with a fixed host name so validation has a concrete
            // owner. Names like "www" pass through unchanged.
            return text == "@" ? "zone.local" : text;
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void HelpIconMouseEnter(object sender, MouseEventArgs e)
        {
            _pendingHelpIcon = sender as TextBlock;
            // Stop before Start restarts the delay, so it counts from the latest icon entered.
            _helpPopupTimer.Stop();
            _helpPopupTimer.Start();
        }

        private void HelpIconMouseLeave(object sender, MouseEventArgs e)
        {
            // Clears the pending icon only when leaving that same icon, but stops the timer in
            // every case.
            if (ReferenceEquals(_pendingHelpIcon, sender))
                _pendingHelpIcon = null;
            _helpPopupTimer.Stop();
        }

        private void HelpIconMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A click shows help immediately and cancels any pending hover. Handled keeps the
            // click from reaching parent elements.
            _pendingHelpIcon = null;
            _helpPopupTimer.Stop();
            ShowHelpPopup(sender);
            e.Handled = true;
        }

        private void HelpPopupTimerTick(object? sender, EventArgs e)
        {
            // The timer is used as a one-shot. The mouse is checked again because it may have left
            // without a leave event clearing the icon.
            _helpPopupTimer.Stop();
            if (_pendingHelpIcon is null || !_pendingHelpIcon.IsMouseOver)
                return;

            ShowHelpPopup(_pendingHelpIcon);
        }

        private void HelpPopupMouseLeave(object sender, MouseEventArgs e)
        {
            HelpPopup.IsOpen = false;
        }

        private void ShowHelpPopup(object sender)
        {
            if (sender is not TextBlock icon)
                return;
            var text = icon.Tag?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
                return;
            HelpPopupText.Text = text;
            HelpPopup.PlacementTarget = icon;
            HelpPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
            HelpPopup.HorizontalOffset = 8;
            HelpPopup.VerticalOffset = -12;
            // Closing before reopening makes an already open popup move to the new placement
            // target.
            HelpPopup.IsOpen = false;
            HelpPopup.IsOpen = true;
        }
    }
}
