using System.Net.Http;
using System.Net.Http.Json;
using DnsServerSentinel.Admin.Models;

namespace DnsServerSentinel.Admin.Services;

/// <summary>
/// Reads the update feed (ProductLinks.UpdateFeedUrl), a JSON UpdateInfo of the latest release.
/// </summary>
public class UpdateService
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// The feed's release when it is newer than currentVersion, else null.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync(string currentVersion, CancellationToken cancellationToken)
    {
        var latest = await HttpClient.GetFromJsonAsync<UpdateInfo>(ProductLinks.UpdateFeedUrl, cancellationToken);
        if (latest == null || !TryParseVersion(latest.Version, out var latestVersion) || !TryParseVersion(currentVersion, out var installedVersion))
        {
            return null;
        }

        return latestVersion > installedVersion ? latest : null;
    }

    /// <summary>
    /// Accepts "v1.2.3" and informational versions such as "1.2.3+abc" or "1.2.3-beta".
    /// </summary>
    private static bool TryParseVersion(string? text, out Version version)
    {
        var core = (text ?? string.Empty).Trim().TrimStart('v', 'V').Split('+', '-')[0];
        return Version.TryParse(core, out version!);
    }
}
