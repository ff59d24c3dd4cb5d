/*
 * Applies a fixed one-minute request quota per client IP address. Each address text maps to a
 * window holding its start time, last-seen time and count, and a single lock guards the map and
 * the cleanup timestamp. Every call may first run a sweep, at most every 30 seconds, that drops
 * clients idle for a minute. When a new client arrives and the map is at the configured cap, the
 * least recently seen client is evicted to make room.
 */
using System.Collections.Concurrent;
using System.Net;
using DnsServerSentinel.Service.Models;

namespace DnsServerSentinel.Service.Services;

public class DnsRateLimiter
{
    private readonly ServiceRuntimeOptions _options;
    private readonly object _syncRoot = new();
    /// <summary>
    /// Keys are address.ToString() text. Case-insensitive comparison makes IPv6 hex digits in
    /// either case share one window.
    /// </summary>
    private readonly Dictionary<string, ClientWindow> _windows =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan WindowDuration = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ClientExpiration = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromSeconds(30);
    private DateTimeOffset _lastCleanupAt = DateTimeOffset.MinValue;

    public DnsRateLimiter(ServiceRuntimeOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public bool IsAllowed(IPAddress address)
    {
        // The limit is read on every call, so a changed option takes effect on the next request.
        var maxRequests = _options.RateLimitPerMinute;
        var now = DateTimeOffset.UtcNow;
        lock (_syncRoot)
        {
            // A non-positive limit disables limiting and discards all tracked state.
            if (maxRequests <= 0)
            {
                _windows.Clear();
                _lastCleanupAt = now;
                return true;
            }

            CleanupExpiredClients(now);

            var key = address.ToString();
            // A window begins at a client's first request and is replaced, not slid, once a minute
            // has passed. With a limit of 3, requests one to three pass, and further ones fail
            // until a minute after the first.
            if (!_windows.TryGetValue(key, out var window) || now - window.StartedAt >= WindowDuration)
            {
                // This is also reached for an existing key whose window expired. In that case the
                // cap check returns early because the entry is replaced in place.
                EnforceTrackedClientLimit(key);
                _windows[key] = new ClientWindow
                {
                    StartedAt = now,
                    LastSeenAt = now,
                    Count = 1
                };
                return true;
            }

            // Rejected requests still refresh LastSeenAt, so a client that keeps sending stays
            // tracked and is not swept.
            window.LastSeenAt = now;
            if (window.Count >= maxRequests)
            {
                return false;
            }

            window.Count++;
            return true;
        }
    }

    private void CleanupExpiredClients(DateTimeOffset now)
    {
        if (now - _lastCleanupAt < CleanupInterval)
        {
            return;
        }

        _lastCleanupAt = now;
        List<string>? expired = null;
        foreach (var pair in _windows)
        {
            if (now - pair.Value.LastSeenAt < ClientExpiration)
            {
                continue;
            }

            expired ??= new List<string>();
            expired.Add(pair.Key);
        }

        if (expired == null)
        {
            return;
        }

        for (var i = 0; i < expired.Count; i++)
        {
            _windows.Remove(expired[i]);
        }
    }

    /// <summary>
    /// A non-positive cap means no limit on tracked clients.
    /// </summary>
    private void EnforceTrackedClientLimit(string newKey)
    {
        var maxClients = _options.MaxTrackedRateLimitClients;
        if (maxClients <= 0 || _windows.ContainsKey(newKey) || _windows.Count < maxClients)
        {
            return;
        }

        var oldestKey = (string?)null;
        var oldestSeen = DateTimeOffset.MaxValue;
        // This is a linear scan for the smallest LastSeenAt. It costs O(n) each time a new client
        // arrives while the map is full.
        foreach (var pair in _windows)
        {
            if (pair.Value.LastSeenAt >= oldestSeen)
            {
                continue;
            }

            oldestSeen = pair.Value.LastSeenAt;
            oldestKey = pair.Key;
        }

        if (oldestKey != null)
        {
            _windows.Remove(oldestKey);
        }
    }

    private sealed class ClientWindow
    {
        public DateTimeOffset StartedAt { get; set; }

        public DateTimeOffset LastSeenAt { get; set; }

        public int Count { get; set; }
    }
}
