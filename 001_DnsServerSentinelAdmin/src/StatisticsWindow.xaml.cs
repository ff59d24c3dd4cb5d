/*
 * Shows a read-only summary of the server log in a window. The constructor builds the summary text
 * once from the given log directory, and the window binds to its own StatisticsText property.
 * BuildStatisticsText reads recent lines through LogReaderService and turns them into counters and
 * latest-status lines using plain substring matches.
 */
using System;
using System.Linq;
using System.Windows;
using DnsServerSentinel.Admin.Services;

namespace DnsServerSentinel.Admin
{
    public partial class StatisticsWindow : Window
    {
        private readonly string? _logDirectory;

        public string StatisticsText { get; set; }

        public StatisticsWindow(string? logDirectory = null)
        {
            _logDirectory = logDirectory;
            InitializeComponent();
            StatisticsText = BuildStatisticsText();
            // StatisticsText is filled before DataContext is set, so the bindings read the
            // finished text. The property raises no change notice, so assigning it later would not
            // refresh the view.
            DataContext = this;
        }

        private string BuildStatisticsText()
        {
            var reader = new LogReaderService();
            var lines = reader.ReadLatestLines(500, _logDirectory);
            var text = new System.Text.StringBuilder();
            text.AppendLine("Log: " + (reader.GetLatestLogPath(_logDirectory) ?? "not found"));
            text.AppendLine();
            // Each counter counts the lines that contain its marker text, so a line holding two
            // markers counts under both.
            text.AppendLine("Queries: " + lines.Count(x => x.Contains(" query from ")));
            text.AppendLine("Forwarding attempts: " + lines.Count(x => x.Contains("Forwarding attempt")));
            text.AppendLine("Forwarding successes: " + lines.Count(x => x.Contains("Forwarding success")));
            text.AppendLine("Forwarding failures: " + lines.Count(x => x.Contains("Forwarding failed")));
            text.AppendLine("Cache hits: " + lines.Count(x => x.Contains("cache HIT")));
            text.AppendLine("Cache misses: " + lines.Count(x => x.Contains("cache MISS")));
            text.AppendLine("Cache stores: " + lines.Count(x => x.Contains("cache STORE")));
            text.AppendLine("Cache expired: " + lines.Count(x => x.Contains("cache EXPIRED")));
            text.AppendLine("Rate limited: " + lines.Count(x => x.Contains("rejected by rate limit")));
            // LastOrDefault picks the last matching line among those read. When no line matches,
            // the fallback text after ?? is shown instead.
            text.AppendLine("UDP listener status: " + (lines.LastOrDefault(x => x.Contains("UDP listener")) ?? "unknown"));
            text.AppendLine("TCP listener status: " + (lines.LastOrDefault(x => x.Contains("TCP listener")) ?? "unknown"));
            text.AppendLine("Last error: " + (lines.LastOrDefault(x => x.Contains("[ERROR]")) ?? "-"));
            text.AppendLine();
            text.AppendLine("Last statistics snapshot:");
            text.AppendLine(lines.LastOrDefault(x => x.Contains("Stats:") || x.Contains("Forwarding statistics snapshot")) ?? "-");
            return text.ToString();
        }

        private void CloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
