/*
 * Keeps eight running 64-bit counts of cache and upstream forwarding events. They are written
 * through the Increment methods and read through the matching properties, and Snapshot joins them
 * into one key=value line for logging.
 */
using System.Threading;

namespace DnsServerSentinel.Service.Models;

/// <summary>
/// Contadores de rendimiento del forwarder DNS (cache hits, forwards, etc.).
/// 
/// Los contadores usan Interlocked para ser thread-safe
/// ya que múltiples tasks los incrementan concurrentemente.
/// </summary>
public class DnsForwardingStatistics
{
    /// <summary>
    /// Each field starts at zero and only grows by one per call, since nothing in this class resets
    /// them. A long-lived instance therefore reports totals since it was constructed.
    /// </summary>
    private long _cacheHits;
    private long _cacheMisses;
    private long _cacheStores;
    private long _cacheExpired;
    private long _cacheEvictions;
    private long _forwardAttempts;
    private long _forwardSuccesses;
    private long _forwardFailures;

    /// <summary>
    /// Interlocked.Read keeps a 64-bit read whole even on 32-bit platforms, where a plain long read
    /// could see half of a concurrent update.
    /// </summary>
    public long CacheHits => Interlocked.Read(ref _cacheHits);

    public long CacheMisses => Interlocked.Read(ref _cacheMisses);

    public long CacheStores => Interlocked.Read(ref _cacheStores);

    public long CacheExpired => Interlocked.Read(ref _cacheExpired);

    public long CacheEvictions => Interlocked.Read(ref _cacheEvictions);

    public long ForwardAttempts => Interlocked.Read(ref _forwardAttempts);

    public long ForwardSuccesses => Interlocked.Read(ref _forwardSuccesses);

    public long ForwardFailures => Interlocked.Read(ref _forwardFailures);

    public void IncrementCacheHits() => Interlocked.Increment(ref _cacheHits);

    public void IncrementCacheMisses() => Interlocked.Increment(ref _cacheMisses);

    public void IncrementCacheStores() => Interlocked.Increment(ref _cacheStores);

    public void IncrementCacheExpired() => Interlocked.Increment(ref _cacheExpired);

    public void IncrementCacheEvictions() => Interlocked.Increment(ref _cacheEvictions);

    public void IncrementForwardAttempts() => Interlocked.Increment(ref _forwardAttempts);

    public void IncrementForwardSuccesses() => Interlocked.Increment(ref _forwardSuccesses);

    public void IncrementForwardFailures() => Interlocked.Increment(ref _forwardFailures);

    public string Snapshot()
    {
        // Each property is read separately, so the line is not one atomic view. With concurrent
        // writers, counters can move between reads, and totals such as successes plus failures
        // need not match attempts exactly.
        return
            $"cacheHits={CacheHits}, cacheMisses={CacheMisses}, cacheStores={CacheStores}, " +
            $"cacheExpired={CacheExpired}, cacheEvictions={CacheEvictions}, " +
            $"forwardAttempts={ForwardAttempts}, forwardSuccesses={ForwardSuccesses}, " +
            $"forwardFailures={ForwardFailures}";
    }
}
