namespace DnsServerSentinel.Admin.Models;

/// <summary>
/// A newer release named by the update feed.
/// </summary>
public class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string ReleaseNotesUrl { get; set; } = string.Empty;
}
