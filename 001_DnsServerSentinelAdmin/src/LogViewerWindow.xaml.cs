using System.Windows;
using DnsServerSentinel.Admin.Services;

namespace DnsServerSentinel.Admin;

/// <summary>
/// Shows the latest lines of the newest service log in the given folder.
/// </summary>
public partial class LogViewerWindow : Window
{
    private const int LineCount = 1000;
    private readonly string? _logDirectory;
    private readonly LogReaderService _logReaderService = new();

    public LogViewerWindow(string? logDirectory)
    {
        _logDirectory = logDirectory;
        InitializeComponent();
        LoadLog();
    }

    private void LoadLog()
    {
        LogPathText.Text = "Log: " + (_logReaderService.GetLatestLogPath(_logDirectory) ?? "not found");
        LogText.Text = string.Join(Environment.NewLine, _logReaderService.ReadLatestLines(LineCount, _logDirectory));
        LogText.ScrollToEnd();
    }

    private void RefreshClick(object sender, RoutedEventArgs e) => LoadLog();

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
}
