/*
 * Hosts the admin settings window, which shows one of six panels picked from a section list. The
 * Config, License and Log panels bind to the shared main view model. The window binds to itself
 * for the Forwarding object, which is loaded from the view model's config file and edited on the
 * Forwarding and Protections panels. Each save runs three steps in order: numeric binding checks,
 * client-side range and format checks, then writes of the forwarding and logging settings; the
 * first exception stops the chain and is reported inline and in a dialog. The Stats and Log panels
 * are rebuilt from the newest log lines by substring counting and filtering, and help icons open a
 * shared popup after a hover delay or at once on click.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DnsServerSentinel.Admin.Models;
using DnsServerSentinel.Admin.Services;
using DnsServerSentinel.Admin.ViewModels;
using DnsServerSentinel.Configuration.Services;

namespace DnsServerSentinel.Admin
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Shared view model; its ConfigFilePath is the file that every load and save in this
        /// window uses, and three panels bind to it directly.
        /// </summary>
        private readonly MainWindowViewModel _mainViewModel;
        private readonly ConfigEditorService _configEditorService;
        private readonly LogReaderService _logReaderService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// One-shot hover delay for help popups: each mouse enter restarts it, and the tick stops
        /// it again before acting.
        /// </summary>
        private readonly DispatcherTimer _helpPopupTimer;
        /// <summary>
        /// Help icon the pointer most recently entered; the timer tick opens a popup only if this
        /// is still set and still under the mouse.
        /// </summary>
        private TextBlock? _pendingHelpIcon;

        /// <summary>
        /// Object bound by the Forwarding and Protections panels; both save paths validate and
        /// write this instance.
        /// </summary>
        public EditableForwardingSettings Forwarding { get; set; }

        /// <summary>
        /// Opens on the Forwarding section when no section is requested.
        /// </summary>
        public SettingsWindow(MainWindowViewModel mainViewModel)
            : this(mainViewModel, "Forwarding")
        {
        }

        public SettingsWindow(MainWindowViewModel mainViewModel, string initialSection)
        {
            _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
            _configEditorService = new ConfigEditorService(new JsonConfigManager());
            _logReaderService = new LogReaderService();
            _dialogService = new DialogService();
            // Forwarding is loaded before the window becomes its own DataContext, so the first
            // binding pass already sees the loaded values.
            Forwarding = _configEditorService.LoadForwardingSettings(_mainViewModel.ConfigFilePath);
            _helpPopupTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1200)
            };
            _helpPopupTimer.Tick += HelpPopupTimerTick;

            InitializeComponent();
            // The window itself is the default binding source; the next three lines point the
            // view-model panels back at the main view model.
            DataContext = this;
            ConfigPanel.DataContext = _mainViewModel;
            LicensePanel.DataContext = _mainViewModel;
            LogPanel.DataContext = _mainViewModel;
            // Selecting a section also sets panel visibility; Stats and Log are then filled up
            // front so they have content even if shown without reselecting.
            SelectSection(initialSection);
            LoadStats();
            LoadLog();
        }

        public string ConfigFilePath => _mainViewModel.ConfigFilePath;

        private void SectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no selected item or no Tag, the handler falls back to "Config".
            var section = (SectionList.SelectedItem as ListBoxItem)?.Tag?.ToString() ?? "Config";
            ShowSection(section);
        }

        private void ShowSection(string section)
        {
            // The selection handler can run while named elements are still unassigned (for example
            // during InitializeComponent), so nothing happens until all six panels exist.
            if (ConfigPanel == null || ForwardingPanel == null || ProtectionsPanel == null || LicensePanel == null || StatsPanel == null || LogPanel == null)
            {
                return;
            }

            // Exactly one panel becomes visible for a known name; an unknown name collapses all
            // six.
            ConfigPanel.Visibility = section == "Config" ? Visibility.Visible : Visibility.Collapsed;
            ForwardingPanel.Visibility = section == "Forwarding" ? Visibility.Visible : Visibility.Collapsed;
            ProtectionsPanel.Visibility = section == "Protections" ? Visibility.Visible : Visibility.Collapsed;
            LicensePanel.Visibility = section == "License" ? Visibility.Visible : Visibility.Collapsed;
            StatsPanel.Visibility = section == "Stats" ? Visibility.Visible : Visibility.Collapsed;
            LogPanel.Visibility = section == "Log" ? Visibility.Visible : Visibility.Collapsed;

            // Stats and Log are reread on every display so they reflect the current log file.
            if (section == "Stats")
            {
                LoadStats();
            }
            else if (section == "Log")
            {
                LoadLog();
            }
        }

        private void SelectSection(string section)
        {
            // The Tag match ignores case, so "log" selects the Log item; when nothing matches, the
            // first list item is used instead.
            SectionList.SelectedItem = SectionList.Items.OfType<ListBoxItem>()
                .FirstOrDefault(x => string.Equals(x.Tag?.ToString(), section, StringComparison.OrdinalIgnoreCase))
                ?? SectionList.Items.OfType<ListBoxItem>().FirstOrDefault();

            // The selection change also raises SectionChanged; calling ShowSection directly covers
            // the case where the selection did not change and no event fired.
            var selectedSection = (SectionList.SelectedItem as ListBoxItem)?.Tag?.ToString() ?? "Forwarding";
            ShowSection(selectedSection);
        }

        private void SaveForwardingClick(object sender, RoutedEventArgs e)
        {
            // All three save buttons write both forwarding and protection settings; they differ
            // only in where errors appear, the success message, and whether the window closes.
            SaveForwardingAndProtectionSettings(ForwardingValidationText, "Forwarding and cache settings saved.");
        }

        private void SaveProtectionsClick(object sender, RoutedEventArgs e)
        {
            SaveForwardingAndProtectionSettings(ProtectionsValidationText, "Protection settings saved.");
        }

        private void SaveSettingsClick(object sender, RoutedEventArgs e)
        {
            SaveForwardingAndProtectionSettings(ForwardingValidationText, null, closeOnSuccess: true);
        }

        /// <summary>
        /// Steps run in order and any throw skips the rest, so nothing is written while validation
        /// fails; if the forwarding save succeeds and the logging save throws, the forwarding
        /// change stays written.
        /// </summary>
        private void SaveForwardingAndProtectionSettings(TextBlock validationText, string? message, bool closeOnSuccess = false)
        {
            try
            {
                // Both panels' messages are cleared, so a stale error from the other panel does
                // not linger after a save from this one.
                ForwardingValidationText.Text = string.Empty;
                ProtectionsValidationText.Text = string.Empty;
                validationText.Text = string.Empty;
                // Runs before the range checks, so a failure here reaches the same catch as a
                // client-side error.
                InputValidationHelper.ValidateNumericTextBindings(this);
                ValidateForwardingClientSide();
                _configEditorService.SaveForwardingSettings(_mainViewModel.ConfigFilePath, Forwarding);
                _configEditorService.SaveLoggingSettings(_mainViewModel.ConfigFilePath, _mainViewModel.LoggingEnabled);
                if (closeOnSuccess)
                {
                    // Save-and-close passes no message, so the window closes without a success
                    // dialog.
                    Close();
                    return;
                }
                if (!string.IsNullOrWhiteSpace(message))
                {
                    _dialogService.ShowInfo(message, "Settings");
                }
            }
            catch (Exception ex)
            {
                // The exception text is shown both inline on the calling panel and in an error
                // dialog.
                validationText.Text = ex.Message;
                _dialogService.ShowError(ex.Message, "Settings error");
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws an InvalidOperationException
        /// with a user-facing message; for most counters and timeouts, zero is allowed and means
        /// unlimited or disabled.
        /// </summary>
        private void ValidateForwardingClientSide()
        {
            if (Forwarding.ForwardTimeoutMs < 0)
            {
                throw new InvalidOperationException("Forward Timeout cannot be negative.");
            }

            if (Forwarding.MaxConcurrentForwardingQueries < 0)
            {
                throw new InvalidOperationException("Max Concurrent Forwarding cannot be negative. Use 0 to disable this limit.");
            }

            if (Forwarding.CacheMaxEntries < 0)
            {
                throw new InvalidOperationException("Cache Max Entries cannot be negative.");
            }

            // Zero disables the limit; otherwise the size must be at least the 12-byte DNS header
            // and at most 65535. For example, 11 is rejected while 0 and 512 pass.
            if (Forwarding.MaxUdpQuerySize != 0 && (Forwarding.MaxUdpQuerySize < 12 || Forwarding.MaxUdpQuerySize > 65535))
            {
                throw new InvalidOperationException("Max UDP Query must be 0 or between 12 and 65535 bytes.");
            }

            if (Forwarding.MaxTcpQuerySize != 0 && (Forwarding.MaxTcpQuerySize < 12 || Forwarding.MaxTcpQuerySize > 65535))
            {
                throw new InvalidOperationException("Max TCP Query must be 0 or between 12 and 65535 bytes.");
            }

            if (Forwarding.MaxConcurrentUdpQueries < 0)
            {
                throw new InvalidOperationException("Max Concurrent UDP cannot be negative. Use 0 to disable this limit.");
            }

            if (Forwarding.MaxConcurrentTcpClients < 0)
            {
                throw new InvalidOperationException("Max Concurrent TCP Clients cannot be negative. Use 0 to disable this limit.");
            }

            if (Forwarding.TcpIdleTimeoutMs < 0)
            {
                throw new InvalidOperationException("TCP Idle Timeout cannot be negative. Use 0 to disable this timeout.");
            }

            if (Forwarding.MaxTcpQueriesPerConnection < 0)
            {
                throw new InvalidOperationException("Max TCP Queries / Connection cannot be negative. Use 0 to disable this limit.");
            }

            if (Forwarding.RateLimitPerMinute < 0)
            {
                throw new InvalidOperationException("Rate / Minute cannot be negative. Use 0 for no limit.");
            }

            if (Forwarding.MaxTrackedRateLimitClients < 0)
            {
                throw new InvalidOperationException("Max Tracked Rate Clients cannot be negative. Use 0 to disable this cap.");
            }

            // Fallback addresses are checked only when enabled, and the address family must match,
            // so "::1" fails the A check even though it parses.
            if (Forwarding.GlobalFallbackAEnabled && !IsValidAddressFamily(Forwarding.GlobalFallbackAAddress, AddressFamily.InterNetwork))
            {
                throw new InvalidOperationException("Fallback A must be a valid IPv4 address.");
            }

            if (Forwarding.GlobalFallbackAaaaEnabled && !IsValidAddressFamily(Forwarding.GlobalFallbackAaaaAddress, AddressFamily.InterNetworkV6))
            {
                throw new InvalidOperationException("Fallback AAAA must be a valid IPv6 address.");
            }

            // Upstreams are validated even when forwarding is off; an empty list is an error only
            // when forwarding is enabled.
            var upstreams = SplitList(Forwarding.UpstreamServersText);
            if (Forwarding.AllowForwarding && upstreams.Length == 0)
            {
                throw new InvalidOperationException("At least one upstream DNS server is required when forwarding is enabled.");
            }
            foreach (var upstream in upstreams)
            {
                if (!IsValidIpOrIpPort(upstream))
                {
                    throw new InvalidOperationException("Invalid upstream DNS server: " + upstream);
                }
            }

            foreach (var allowed in SplitList(Forwarding.RecursionAllowlistText))
            {
                if (!IPAddress.TryParse(allowed, out _))
                {
                    throw new InvalidOperationException("Invalid recursion allowlist IP: " + allowed);
                }
            }

            foreach (var ignored in SplitList(Forwarding.IgnoredDomainsText))
            {
                if (!IsValidIgnoredDomain(ignored))
                {
                    throw new InvalidOperationException("Invalid ignored domain: " + ignored);
                }
            }
        }

        private static string[] SplitList(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return Array.Empty<string>();
            }

            return text
                .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();
        }

        private static bool IsValidIpOrIpPort(string value)
        {
            var input = value.Trim();
            var colon = input.LastIndexOf(':');
            if (colon > 0 && input.IndexOf(':') == colon)
            {
                if (!int.TryParse(input[(colon + 1)..], out var port) || port < 1 || port > 65535)
                {
                    return false;
                }

                input = input[..colon];
            }

            return IPAddress.TryParse(input, out _);
        }

        private static bool IsValidAddressFamily(string? value, AddressFamily addressFamily)
        {
            // A null value is treated as empty, which never parses, so a missing address is
            // invalid.
            return IPAddress.TryParse((value ?? string.Empty).Trim(), out var address) && address.AddressFamily == addressFamily;
        }

        private static bool IsValidIgnoredDomain(string value)
        {
            // Outer dots are trimmed before the "*." prefix is removed, so "*.Example.com."
            // reduces to "Example.com" and passes. Only one wildcard prefix is removed.
            var input = (value ?? string.Empty).Trim().Trim('.');
            if (input.StartsWith("*.", StringComparison.Ordinal))
            {
                input = input[2..];
            }

            // The 253-character limit applies after the wildcard and outer dots are removed.
            if (string.IsNullOrWhiteSpace(input) || input.Length > 253)
            {
                return false;
            }

            foreach (var label in input.Split('.'))
            {
                // An empty label rejects inner double dots, such as "a..b".
                if (label.Length == 0 || label.Length > 63)
                {
                    return false;
                }

                if (label.StartsWith("-", StringComparison.Ordinal) || label.EndsWith("-", StringComparison.Ordinal))
                {
                    return false;
                }

                for (var index = 0; index < label.Length; index++)
                {
                    var ch = label[index];
                    // Only ASCII letters, digits and hyphens are accepted, so underscores and
                    // non-ASCII names fail.
                    var valid = (ch >= 'a' && ch <= 'z')
                        || (ch >= 'A' && ch <= 'Z')
                        || (ch >= '0' && ch <= '9')
                        || ch == '-';

                    if (!valid)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private void RefreshStatsClick(object sender, RoutedEventArgs e)
        {
            LoadStats();
        }

        private void RefreshLogClick(object sender, RoutedEventArgs e)
        {
            LoadLog();
        }

        private void LogFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo box can raise this before LogText exists during initialization, so the
            // reload waits until it does.
            if (LogText != null)
            {
                LoadLog();
            }
        }

        /// <summary>
        /// The counts cover only the newest 1000 log lines, matched by substring, so they describe
        /// recent activity rather than the whole log.
        /// </summary>
        private void LoadStats()
        {
            var logDir = ConfigPathProvider.GetLogDirectoryForConfigFile(_mainViewModel.ConfigFilePath);
            var lines = _logReaderService.ReadLatestLines(1000, logDir);
            var text = new System.Text.StringBuilder();
            text.AppendLine("Log: " + (_logReaderService.GetLatestLogPath(logDir) ?? "not found"));
            text.AppendLine();
            // The spaces around "query from" keep the match to that phrase.
            text.AppendLine("Queries: " + lines.Count(x => x.Contains(" query from ")));
            text.AppendLine("Forwarding attempts: " + lines.Count(x => x.Contains("Forwarding attempt")));
            text.AppendLine("Forwarding successes: " + lines.Count(x => x.Contains("Forwarding success")));
            text.AppendLine("Forwarding failures: " + lines.Count(x => x.Contains("Forwarding failed")));
            text.AppendLine("Cache hits: " + lines.Count(x => x.Contains("cache HIT")));
            text.AppendLine("Cache misses: " + lines.Count(x => x.Contains("cache MISS")));
            text.AppendLine("Cache stores: " + lines.Count(x => x.Contains("cache STORE")));
            text.AppendLine("Cache expired: " + lines.Count(x => x.Contains("cache EXPIRED")));
            text.AppendLine("Rate limited: " + lines.Count(x => x.Contains("rejected by rate limit")));
            // Status lines show the newest matching line, with "unknown" or "-" when no line in
            // the window matches.
            text.AppendLine("UDP listener status: " + (lines.LastOrDefault(x => x.Contains("UDP listener")) ?? "unknown"));
            text.AppendLine("TCP listener status: " + (lines.LastOrDefault(x => x.Contains("TCP listener")) ?? "unknown"));
            text.AppendLine("Last error: " + (lines.LastOrDefault(x => x.Contains("[ERROR]")) ?? "-"));
            text.AppendLine();
            text.AppendLine("Last statistics snapshot:");
            // The snapshot is the newest line carrying either statistics marker.
            text.AppendLine(lines.LastOrDefault(x => x.Contains("Stats:") || x.Contains("Forwarding statistics snapshot")) ?? "-");
            StatsText.Text = text.ToString();
        }

        /// <summary>
        /// Up to 1500 newest lines are read and then filtered, so a narrow filter may show far
        /// fewer lines. The filter is chosen by the item's displayed text, and any unknown text
        /// shows everything.
        /// </summary>
        private void LoadLog()
        {
            var logDir = ConfigPathProvider.GetLogDirectoryForConfigFile(_mainViewModel.ConfigFilePath);
            var lines = _logReaderService.ReadLatestLines(1500, logDir);
            var filter = (LogFilterBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All";
            if (filter == "Local queries")
            {
                // Local queries are query lines that do not mention forwarding.
                lines = lines.Where(x => x.Contains(" query from ") && !x.Contains("Forwarding")).ToArray();
            }
            else if (filter == "Forwarding")
            {
                lines = lines.Where(x => x.Contains("Forwarding")).ToArray();
            }
            else if (filter == "Cache")
            {
                // Only the cache filter ignores case, so "Cache" and "cache" both match.
                lines = lines.Where(x => x.Contains("cache", StringComparison.OrdinalIgnoreCase)).ToArray();
            }
            else if (filter == "Errors")
            {
                // The Errors view also includes warnings.
                lines = lines.Where(x => x.Contains("[ERROR]") || x.Contains("[WARN]")).ToArray();
            }

            LogText.Text = string.Join(Environment.NewLine, lines);
            // Scrolls to the newest entries at the bottom.
            LogText.ScrollToEnd();
        }

        private void ReloadForwardingSettings()
        {
            Forwarding = _configEditorService.LoadForwardingSettings(_mainViewModel.ConfigFilePath);

            ForwardingPanel.DataContext = null;
            ForwardingPanel.DataContext = this;
            ProtectionsPanel.DataContext = null;
            ProtectionsPanel.DataContext = this;
        }

        private void InstallLicenseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // An invalid result keeps the entered key so it can be corrected; the box is
                // cleared only on success.
                var result = _mainViewModel.InstallLicense(LicenseKeyBox.Text);
                if (!result.IsValid)
                {
                    _dialogService.ShowError(result.Message, "License error");
                    return;
                }

                LicenseKeyBox.Text = string.Empty;
                _dialogService.ShowInfo("License installed successfully.", "License");
            }
            catch (Exception ex)
            {
                _dialogService.ShowError(ex.Message, "License error");
            }
        }

        private void RemoveLicenseClick(object sender, RoutedEventArgs e)
        {
            // Cancelling the confirmation leaves the license untouched.
            if (!_dialogService.Confirm("Remove the installed license?", "Remove license"))
            {
                return;
            }

            try
            {
                _mainViewModel.RemoveLicense();
                LicenseKeyBox.Text = string.Empty;
            }
            catch (Exception ex)
            {
                _dialogService.ShowError(ex.Message, "License error");
            }
        }

        private void BuyLicenseClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var url = ProductLinks.BuildPurchaseLicenseUrl(_mainViewModel.MachineId);
                // UseShellExecute is required for Process.Start to open a URL with the system's
                // default handler.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _dialogService.ShowError(ex.Message, "Purchase link error");
            }
        }

        private void CloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void HelpIconMouseEnter(object sender, MouseEventArgs e)
        {
            // Stop then Start restarts the full 1200 ms delay from this latest enter.
            _pendingHelpIcon = sender as TextBlock;
            _helpPopupTimer.Stop();
            _helpPopupTimer.Start();
        }

        private void HelpIconMouseLeave(object sender, MouseEventArgs e)
        {
            // The pending icon is cleared only if the pointer is leaving that same icon; the timer
            // is stopped on any leave.
            if (ReferenceEquals(_pendingHelpIcon, sender))
            {
                _pendingHelpIcon = null;
            }

            _helpPopupTimer.Stop();
        }

        /// <summary>
        /// A click shows the popup at once, cancels any pending hover, and marks the event handled
        /// so it does not travel further.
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
            _helpPopupTimer.Stop();
            // The IsMouseOver check guards against the pointer having left without the leave
            // handler clearing the pending icon.
            if (_pendingHelpIcon == null || !_pendingHelpIcon.IsMouseOver)
            {
                return;
            }

            ShowHelpPopup(_pendingHelpIcon);
        }

        private void HelpPopupMouseLeave(object sender, MouseEventArgs e)
        {
            // The popup closes as soon as the pointer leaves it.
            HelpPopup.IsOpen = false;
        }

        private void ShowHelpPopup(object? sender)
        {
            if (sender is not TextBlock helpIcon)
            {
                return;
            }

            // The help text comes from the icon's Tag; an icon with an empty Tag opens nothing.
            var helpText = helpIcon.Tag?.ToString() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(helpText))
            {
                return;
            }

            HelpPopupText.Text = helpText;
            HelpPopup.PlacementTarget = helpIcon;
            HelpPopup.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
            HelpPopup.HorizontalOffset = 8;
            HelpPopup.VerticalOffset = -12;
            // Closing and then reopening makes an already-open popup reappear next to the new
            // icon.
            HelpPopup.IsOpen = false;
            HelpPopup.IsOpen = true;
        }
    }
}
