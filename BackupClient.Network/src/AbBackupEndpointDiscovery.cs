/*
 * Fetches a JSON document that describes the API and update base URLs and keeps the last good
 * result in memory for 15 minutes. TryFetchAsync returns the cached copy while it is fresh.
 * Otherwise it downloads and checks that ApiBaseUrl is present, then replaces the cache under
 * Gate. TryGetCachedOrFetchBlocking runs the same path for synchronous callers with its own
 * deadline. Failures yield null rather than an exception, and a failed fetch leaves any earlier
 * cached document in place.
 */
using BackupClient.Network;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Shared.Contracts;

namespace BackupClient.Network;

/// <summary>
/// Backup→NEXUS cutover için merkezî endpoint keşfi: discovery JSON'u URL'den çeker ve önbellekler.
/// TLS sertifikası gerektirmez.
/// </summary>
public static class AbBackupEndpointDiscovery
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(AbBackupEndpointDiscovery));

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Guards _cached and _cachedAtUtc together so a reader never pairs one document with another
    /// fetch's timestamp.
    /// </summary>
    private static readonly object Gate = new();

    private static DiscoveryDocument? _cached;

    private static DateTime _cachedAtUtc = DateTime.MinValue;

    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(15);

    public sealed class DiscoveryDocument
    {
        public string ApiBaseUrl { get; set; }

        public string UpdateBaseUrl { get; set; }

        public string NexusLicenseHint { get; set; }

        public string UpdatedAt { get; set; }
    }

    /// <summary>
    /// Discovery JSON çek; verilen URL yoksa EndpointDiscoveryUrl kullanılır, sonuç önbelleklenir.
    /// </summary>
    public static async Task<DiscoveryDocument?> TryFetchAsync(CancellationToken ct = default, string? discoveryUrl = null)
    {
        // The cache isn't keyed by URL, so a fresh entry is returned even when a different
        // discoveryUrl is passed. For example, a document cached at 10:00 is served at 10:14, and
        // a new fetch starts from 10:15.
        lock (Gate)
        {
            if (_cached != null && DateTime.UtcNow - _cachedAtUtc < CacheTtl)
                return _cached;
        }

        var url = string.IsNullOrWhiteSpace(discoveryUrl)
            ? JalriDexEnvironment.EndpointDiscoveryUrl
            : discoveryUrl.Trim();

        try
        {
            // The lock is not held here, so two callers that both find a stale cache may both
            // download; the later write replaces the earlier one.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var res = await http.GetAsync(url, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                Log.Debug("Discovery HTTP {Status} from {Url}", (int)res.StatusCode, url);
                return null;
            }

            var doc = await res.Content.ReadFromJsonAsync<DiscoveryDocument>(JsonOpts, ct).ConfigureAwait(false);
            // A document without ApiBaseUrl counts as a failure and is not cached, so the next
            // call tries again.
            if (doc == null || string.IsNullOrWhiteSpace(doc.ApiBaseUrl))
                return null;

            lock (Gate)
            {
                _cached = doc;
                _cachedAtUtc = DateTime.UtcNow;
            }

            Log.Information("Discovery yüklendi: api={Api} update={Update}", doc.ApiBaseUrl, doc.UpdateBaseUrl);
            return doc;
        }
        catch (Exception ex)
        {
            // Timeouts, cancellation, HTTP transport errors and malformed JSON all end here,
            // logged only at debug level.
            Log.Debug(ex, "Discovery alınamadı: {Url}", url);
            return null;
        }
    }

    /// <summary>
    /// Önbelleği (senkron bağlam) kullanır; boşsa bloklayıcı bir deneme (startup).
    /// </summary>
    public static DiscoveryDocument? TryGetCachedOrFetchBlocking(TimeSpan? timeout = null)
    {
        lock (Gate)
        {
            if (_cached != null && DateTime.UtcNow - _cachedAtUtc < CacheTtl)
                return _cached;
        }

        try
        {
            // With the default 4 seconds, this token ends the request before the HttpClient's own
            // 8-second timeout can.
            using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(4));
            return TryFetchAsync(cts.Token, null).GetAwaiter().GetResult();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resetting both fields forces the next call to download.
    /// </summary>
    public static void ClearCacheForTests()
    {
        lock (Gate)
        {
            _cached = null;
            _cachedAtUtc = DateTime.MinValue;
        }
    }
}
