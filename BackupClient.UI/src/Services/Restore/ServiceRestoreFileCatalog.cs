/*
 * Fetches the restore-file list for this client from the first service API base and caches it
 * under a key made of that base and the client id. Calls are serialized by a one-slot semaphore,
 * so concurrent callers wait and then reuse the list the first one stored.
 */
using System.Net.Http.Json;
using BackupClient.UI.Views.Pages;

namespace BackupClient.UI.Services;

/// <summary>
/// The service's restore-file list for the first service address and this client, kept after
/// the first load; a refresh loads it again.
/// </summary>
public sealed class ServiceRestoreFileCatalog
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _cachedFor;
    private IReadOnlyList<ServiceRestoreFileDto>? _cached;

    public async Task<IReadOnlyList<ServiceRestoreFileDto>> GetRestoreFilesCachedOrFetchAsync(bool refreshFirstPair, CancellationToken ct)
    {
        var config = ServiceRestoreClient.LoadClientConfiguration();
        // Missing configuration, a blank client id or no API bases return an empty array and leave
        // the cache untouched.
        if (config == null || string.IsNullOrWhiteSpace(config.ClientId))
            return Array.Empty<ServiceRestoreFileDto>();
        var bases = ServiceRestoreClient.BuildServiceApiBases(config);
        if (bases.Count == 0)
            return Array.Empty<ServiceRestoreFileDto>();

        // For example, base svc and client id c1 give the key svc|c1; if either changes, the cache
        // misses and the list is fetched again.
        var pair = bases[0] + "|" + config.ClientId;
        await _gate.WaitAsync(ct);
        try
        {
            if (!refreshFirstPair && _cached != null && _cachedFor == pair)
                return _cached;

            var clientName = string.IsNullOrWhiteSpace(config.ClientName) ? Environment.MachineName : config.ClientName;
            var url = $"{bases[0].TrimEnd('/')}/api/backup/restore-files?clientId={Uri.EscapeDataString(config.ClientId)}&clientName={Uri.EscapeDataString(clientName)}&take=10000";
            using var client = ServiceRestoreClient.CreateHttpClient(url, TimeSpan.FromSeconds(30));
            using var response = await client.GetAsync(url, ct);
            // A failed status throws before the fields are assigned, so the previous list and key
            // stay in place; the finally still frees the gate.
            response.EnsureSuccessStatusCode();
            _cached = await response.Content.ReadFromJsonAsync<List<ServiceRestoreFileDto>>(ct) ?? new List<ServiceRestoreFileDto>();
            _cachedFor = pair;
            return _cached;
        }
        finally
        {
            _gate.Release();
        }
    }
}
