/*
 * Tracks whether the service may answer queries, combining a loaded license with a free runtime
 * window of 48 hours counted from construction. The state starts as a free license until Refresh
 * loads and validates the configured license file. A Pro license counts only until its payload
 * expiry passes, and once the free window ends only a valid Pro license keeps CanResolveQueries
 * true.
 */
using DnsServerSentinel.Configuration.Models;
using DnsServerSentinel.Configuration.Services;
using DnsServerSentinel.Service.Models;

namespace DnsServerSentinel.Service.Services;

public class RuntimeLicenseState
{
    public static readonly TimeSpan FreeRuntimeLimit = TimeSpan.FromHours(48);

    private readonly ServiceRuntimeOptions _options;
    private readonly LicenseService _licenseService;
    private LicenseValidationResult _license;

    public RuntimeLicenseState(
        ServiceRuntimeOptions options,
        LicenseService licenseService)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        StartedAtUtc = DateTimeOffset.UtcNow;
        _license = LicenseValidationResult.Free("No license installed.");
    }

    public DateTimeOffset StartedAtUtc { get; }

    public LicenseValidationResult License => _license;

    public bool IsPro => _license.IsPro && !IsLicenseExpired();

    /// <summary>
    /// Example: started at 10:00 UTC, the free window ends at 10:00 UTC two days later.
    /// </summary>
    public DateTimeOffset FreeExpiresAtUtc => StartedAtUtc.Add(FreeRuntimeLimit);

    public TimeSpan FreeRemaining
    {
        get
        {
            var remaining = FreeExpiresAtUtc - DateTimeOffset.UtcNow;
            // Clamped at zero so callers never see a negative remaining time after the window
            // ends.
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    public bool CanResolveQueries => IsPro || FreeRemaining > TimeSpan.Zero;

    public void Refresh()
    {
        // Replaces the whole result. IsPro and CanResolveQueries reflect it on their next read.
        _license = _licenseService.LoadAndValidate(_options.LicenseFilePath);
    }

    private bool IsLicenseExpired()
    {
        // A missing payload or a payload with no expiry counts as not expired, so only a past or
        // current expiry time disables Pro.
        return _license.Payload?.ExpiresAt is DateTimeOffset expiresAt
            && expiresAt <= DateTimeOffset.UtcNow;
    }
}
