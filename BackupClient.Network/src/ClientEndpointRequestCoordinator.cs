/*
 * Lets concurrent callers for the same key share one load, and lets successful results be reused.
 * ExecuteAsync checks a session cache, then a time-limited cache, then joins or starts an
 * in-flight task stored under the full key, and finally records the result under a per-key lock.
 * ClearSessionAndTtlForPrefix evicts both caches for a key prefix. Shared exposes a single static
 * instance.
 */
using System.Collections.Concurrent;
using Serilog;

namespace BackupClient.Network;

/// <summary>
/// Windows servis / tray / maintenance aynı API güvenlik uç noktalarını eşyapımsız isteklerle
/// döngü üretmesin diye: oturum içi başarı önbelleği, kısa TTL önbelleği, aynı anahtarda paylaşılan
/// uçuşta istek (in-flight birleştirme) ve başarı tamamlanması için sıralı kilit.
/// </summary>
public sealed class ClientEndpointRequestCoordinator
{
    private static readonly ILogger Logger = Log.ForContext<ClientEndpointRequestCoordinator>();
    /// <summary>Oturum içi başarı önbelleği; <see cref="ClearSessionAndTtlForPrefix"/> ile temizlenir.</summary>
    private readonly ConcurrentDictionary<string, object> _session = new(StringComparer.Ordinal);
    /// <summary>
    /// Expiry is checked only on read; an expired entry stays until it is overwritten, forced out
    /// or cleared by prefix.
    /// </summary>
    private readonly ConcurrentDictionary<string, (object Body, DateTimeOffset UntilUtc)> _ttl = new(StringComparer.Ordinal);
    /// <summary>
    /// Callers arriving while a load runs await the same task. The entry is removed as soon as any
    /// caller awaiting it finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// One lock object per key, created on demand and never removed; it serializes the cache
    /// re-check and writes after a load completes.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _completionLocks = new(StringComparer.Ordinal);

    /// <summary>Oturum içi güvenlik satırlarını temizler (lisans/rol/client_config görünümü değişince).</summary>
    public void ClearSessionAndTtlForPrefix(string fullKeyPrefix)
    {
        // In-flight tasks are left alone, so a load already running can still store its result
        // after this clear.
        foreach (var k in _session.Keys.Where(x => x.StartsWith(fullKeyPrefix, StringComparison.Ordinal)))
            _session.TryRemove(k, out _);
        foreach (var k in _ttl.Keys.Where(x => x.StartsWith(fullKeyPrefix, StringComparison.Ordinal)))
            _ttl.TryRemove(k, out _);
    }

    public async Task<T> ExecuteAsync<T>(
        string fullKey,
        bool forceRefresh,
        bool useSessionCacheOnSuccess,
        TimeSpan? successTtl,
        Func<T, bool> shouldCacheSuccess,
        Func<Task<T>> load,
        CancellationToken ct)
        where T : class
    {
        // Eviction does not stop this call from joining a load already in flight for the key.
        if (forceRefresh)
        {
            _session.TryRemove(fullKey, out _);
            _ttl.TryRemove(fullKey, out _);
        }

        if (!forceRefresh && useSessionCacheOnSuccess && _session.TryGetValue(fullKey, out var cached) &&
            cached is T hit)
        {
            Logger.Debug("Client API önbellek (oturum) isabet: {Key}", SummarizeKey(fullKey));
            return hit;
        }

        if (!forceRefresh && successTtl.HasValue && _ttl.TryGetValue(fullKey, out var ttl) &&
            ttl.UntilUtc > DateTimeOffset.UtcNow && ttl.Body is T cachedTtl)
        {
            Logger.Debug("Client API önbellek (TTL) isabet: {Key}", SummarizeKey(fullKey));
            return cachedTtl;
        }

        // A key must always be used with the same T, because the stored task is cast to Task<T>.
        // load runs only when no task is stored for the key. WaitAsync lets ct cancel this
        // caller's wait without cancelling the shared load.
        var sharedTask = (Task<T>)_inFlight.GetOrAdd(fullKey, _ => load());
        try
        {
            var result = await sharedTask.WaitAsync(ct).ConfigureAwait(false);

            var complete = _completionLocks.GetOrAdd(fullKey, _ => new object());
            lock (complete)
            {
                // Re-checking inside the lock makes concurrent waiters on one load all return the
                // first stored object rather than overwrite it.
                if (!forceRefresh && useSessionCacheOnSuccess &&
                    _session.TryGetValue(fullKey, out var maybe) && maybe is T sessionHit)
                    return sessionHit;

                // Results rejected by shouldCacheSuccess are still returned, just not stored;
                // exceptions from load reach every waiter.
                if (shouldCacheSuccess(result))
                {
                    if (useSessionCacheOnSuccess)
                        _session[fullKey] = result;
                    if (successTtl.HasValue)
                        _ttl[fullKey] = (result, DateTimeOffset.UtcNow + successTtl.Value);
                }

                return result;
            }
        }
        finally
        {
            // Removing the entry lets the next call after completion start a fresh load instead of
            // getting the finished task.
            _inFlight.TryRemove(fullKey, out _);
        }
    }

    /// <summary>Ağır başarısız olmayan genel sonuçlar için uçuşta istek birleştirme (en az karmaşıklık).</summary>
    public Task<T> DedupeInFlightAsync<T>(string fullKey, Func<Task<T>> load, CancellationToken ct)
        where T : class =>
        ExecuteAsync(fullKey, false, false, null, _ => false, load, ct);

    /// <summary>
    /// Keys longer than 96 characters are cut to 96 and an ellipsis in debug logs; shorter keys are
    /// logged unchanged.
    /// </summary>
    private static string SummarizeKey(string fullKey)
    {
        if (fullKey.Length <= 96) return fullKey;
        return fullKey[..96] + "…";
    }

    /// <summary>
    /// Every caller using Shared works on the same caches and in-flight tasks.
    /// </summary>
    public static ClientEndpointRequestCoordinator Shared { get; } = new();
}
