/*
 * Caches upstream DNS responses keyed by the first question's normalized name, type and class.
 * Each entry lives for the smallest record TTL in the response. A hit returns a fresh copy with
 * the caller's transaction ID and TTLs reduced by the time spent in cache. Capacity is kept by
 * FIFO eviction through a queue of key/version pairs. A version that no longer matches the stored
 * entry marks a replaced or removed key, and that item is skipped. State sits in concurrent
 * collections without a lock, so removals go through TryRemoveExact, which deletes only if the key
 * still maps to the same entry object.
 */
using System.Collections.Concurrent;
using DnsServerSentinel.Core.Models;
using DnsServerSentinel.Core.Services;
using DnsServerSentinel.Service.Models;

namespace DnsServerSentinel.Service.Services;

public class DnsResponseCache
{
    private readonly ServiceRuntimeOptions _options;
    private readonly FileLogger _logger;
    private readonly DnsForwardingStatistics _statistics;
    private readonly ConcurrentDictionary<string, CacheEntry> _entries;
    private readonly ConcurrentQueue<CacheQueueItem> _evictionQueue;
    /// <summary>
    /// Increased with Interlocked so every stored entry gets a unique, growing version that its
    /// queue item can be matched against.
    /// </summary>
    private long _nextVersion;

    public DnsResponseCache(
        ServiceRuntimeOptions options,
        FileLogger logger,
        DnsForwardingStatistics statistics)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _statistics = statistics ?? throw new ArgumentNullException(nameof(statistics));
        _entries = new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        _evictionQueue = new ConcurrentQueue<CacheQueueItem>();
    }

    public bool TryGet(
        DnsRequest request,
        out byte[] responseBytes,
        out CacheLookupInfo lookupInfo)
    {
        responseBytes = Array.Empty<byte>();
        lookupInfo = new CacheLookupInfo();
        // Caching is bypassed when disabled or when the request carries no question to key on.
        if (!_options.CacheEnabled || request.Questions.Count == 0)
        {
            lookupInfo.Status = "disabled";
            return false;
        }

        var key = BuildKey(request.Questions[0]);
        lookupInfo.Key = key;
        if (!_entries.TryGetValue(key, out var entry))
        {
            _statistics.IncrementCacheMisses();
            lookupInfo.Status = "miss";
            lookupInfo.EntryCount = _entries.Count;
            if (_logger.IsEnabled)
            {
                _logger.Info($"Forwarding cache MISS key={key}, entries={_entries.Count}. Stats: {_statistics.Snapshot()}.");
            }
            return false;
        }

        // Elapsed time is truncated to whole seconds. With a 60-second TTL, 59.9 seconds gives a
        // hit with 1 second left, and 60 seconds gives expired.
        var elapsedSeconds = (int)Math.Max(0, (DateTimeOffset.UtcNow - entry.StoredAt).TotalSeconds);
        if (elapsedSeconds >= entry.TtlSeconds)
        {
            // Exact removal keeps a newer entry stored concurrently under the same key from being
            // deleted.
            TryRemoveExact(key, entry);
            _statistics.IncrementCacheExpired();
            _statistics.IncrementCacheMisses();
            lookupInfo.Status = "expired";
            lookupInfo.EntryCount = _entries.Count;
            if (_logger.IsEnabled)
            {
                _logger.Info($"Forwarding cache EXPIRED key={key}, originalTtl={entry.TtlSeconds}, elapsed={elapsedSeconds}, entries={_entries.Count}. Stats: {_statistics.Snapshot()}.");
            }
            return false;
        }

        var remainingTtl = entry.TtlSeconds - elapsedSeconds;
        responseBytes = DnsPacketUtility.WithTransactionIdAndRemainingTtl(
            entry.ResponseBytes,
            request.Header.TransactionId,
            elapsedSeconds);
        _statistics.IncrementCacheHits();
        lookupInfo.Status = "hit";
        lookupInfo.OriginalTtlSeconds = entry.TtlSeconds;
        lookupInfo.RemainingTtlSeconds = remainingTtl;
        lookupInfo.EntryCount = _entries.Count;
        if (_logger.IsEnabled)
        {
            _logger.Info($"Forwarding cache HIT key={key}, ttlRemaining={remainingTtl}, originalTtl={entry.TtlSeconds}, entries={_entries.Count}. Stats: {_statistics.Snapshot()}.");
        }
        return true;
    }

    public void Store(DnsRequest request, byte[] responseBytes)
    {
        // A non-positive CacheMaxEntries turns storing off while lookups of existing entries still
        // work.
        if (!_options.CacheEnabled || _options.CacheMaxEntries <= 0 || request.Questions.Count == 0)
        {
            return;
        }

        if (responseBytes == null || responseBytes.Length < 12)
        {
            return;
        }

        var ttl = DnsPacketUtility.GetMinimumCacheTtl(responseBytes);
        // A zero TTL covers responses without records, zero-TTL records and ones
        // GetMinimumCacheTtl could not parse.
        if (ttl <= 0)
        {
            if (_logger.IsEnabled)
            {
                _logger.Info("Forwarding cache SKIP store because response has no positive TTL.");
            }
            return;
        }

        var key = BuildKey(request.Questions[0]);
        var maxEntries = _options.CacheMaxEntries;
        // Only a key not yet present needs room. Replacing an existing key keeps the count
        // unchanged.
        var addsNewEntry = !_entries.ContainsKey(key);
        if (addsNewEntry)
        {
            // Trimming to one below capacity before inserting frees a slot. With CacheMaxEntries
            // of 1 this becomes TrimToCapacity(0), which clears everything before the single new
            // entry goes in.
            TrimToCapacity(maxEntries - 1);
        }

        var version = Interlocked.Increment(ref _nextVersion);
        var newEntry = new CacheEntry
        {
            ResponseBytes = (byte[])responseBytes.Clone(),
            StoredAt = DateTimeOffset.UtcNow,
            TtlSeconds = ttl,
            Version = version
        };
        _entries[key] = newEntry;
        _evictionQueue.Enqueue(new CacheQueueItem(key, version));
        // Replaced and expired keys leave stale items behind that eviction below capacity never
        // reaches, so once the queue holds twice the maximum it keeps only its current items.
        if (_evictionQueue.Count > 2 * maxEntries)
        {
            // The loop is bounded by the starting count, so items re-enqueued here are not visited
            // again in the same pass.
            for (var count = _evictionQueue.Count; count > 0 && _evictionQueue.TryDequeue(out var item); count--)
            {
                if (_entries.TryGetValue(item.Key, out var entry) && entry.Version == item.Version)
                {
                    _evictionQueue.Enqueue(item);
                }
            }
        }
        // Trimming again after the insert catches entries added by other threads between the first
        // trim and the write.
        if (addsNewEntry)
        {
            TrimToCapacity(maxEntries);
        }

        _statistics.IncrementCacheStores();
        if (_logger.IsEnabled)
        {
            var kind = DnsPacketUtility.HasAnswerRecords(responseBytes) ? "positive" : "negative";
            _logger.Info($"Forwarding cache STORE kind={kind}, key={key}, ttl={ttl}, entries={_entries.Count}. Stats: {_statistics.Snapshot()}.");
        }
    }

    private void TrimToCapacity(int maxEntries)
    {
        if (maxEntries <= 0)
        {
            ClearEntries();
            return;
        }

        // The oldest queue items go first. An item whose version differs from the stored entry is
        // discarded without evicting anything.
        while (_entries.Count > maxEntries && _evictionQueue.TryDequeue(out var item))
        {
            if (_entries.TryGetValue(item.Key, out var entry) &&
                entry.Version == item.Version &&
                TryRemoveExact(item.Key, entry))
            {
                LogEviction(item.Key);
            }
        }

        // This fallback runs when the queue ran dry while still over capacity. It removes entries
        // in dictionary enumeration order and stops if a pass removes nothing.
        while (_entries.Count > maxEntries)
        {
            var removedFallback = false;
            foreach (var pair in _entries)
            {
                if (!TryRemoveExact(pair.Key, pair.Value))
                {
                    continue;
                }

                LogEviction(pair.Key);
                removedFallback = true;
                break;
            }

            if (!removedFallback)
            {
                break;
            }
        }
    }

    private void ClearEntries()
    {
        foreach (var pair in _entries)
        {
            if (TryRemoveExact(pair.Key, pair.Value))
            {
                LogEviction(pair.Key);
            }
        }
    }

    private bool TryRemoveExact(string key, CacheEntry entry)
    {
        return _entries.TryRemove(new KeyValuePair<string, CacheEntry>(key, entry));
    }

    private void LogEviction(string key)
    {
        _statistics.IncrementCacheEvictions();
        if (_logger.IsEnabled)
        {
            _logger.Info($"Forwarding cache EVICT key={key}, entries={_entries.Count}. Stats: {_statistics.Snapshot()}.");
        }
    }

    private static string BuildKey(DnsQuestion question)
    {
        // Example key: "example.com|A|IN". The name is normalized, so differently cased
        // names share one entry.
        return DnsNameHelper.Normalize(question.Name) + "|" + question.Type + "|" + question.Class;
    }

    private sealed class CacheEntry
    {
        public byte[] ResponseBytes { get; set; } = Array.Empty<byte>();

        public DateTimeOffset StoredAt { get; set; }

        public int TtlSeconds { get; set; }

        public long Version { get; set; }
    }

    private readonly struct CacheQueueItem
    {
        public CacheQueueItem(string key, long version)
        {
            Key = key;
            Version = version;
        }

        public string Key { get; }

        public long Version { get; }
    }

    /// <summary>
    /// Filled by TryGet for logging. Status is "disabled", "miss", "expired" or "hit", and only a
    /// hit sets the two TTL fields.
    /// </summary>
    public sealed class CacheLookupInfo
    {
        public string Key { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public int OriginalTtlSeconds { get; set; }

        public int RemainingTtlSeconds { get; set; }

        public int EntryCount { get; set; }
    }
}
