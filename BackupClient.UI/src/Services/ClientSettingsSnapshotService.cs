/*
 * Keeps the client configuration in sync between a local JSON file and one or more settings API
 * hosts, and keeps a local per-host store of server certificate thumbprints. Saving writes the
 * config to disk and mirrors it. Pushing turns it into a snapshot request and posts it to each
 * candidate host in turn; when every host fails, one pending snapshot file is spooled and retried
 * with growing delays. Pulling first asks the server through bootstrap whether a newer snapshot
 * exists and falls back to a direct GET. Sync status, pins and unapproved thumbprint changes live
 * in sibling JSON files, and sync status is always rewritten through one load-mutate-save helper.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using BackupClient.Network;
using BackupClient.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Shared.Contracts;
using Shared.Contracts.DTOs;
using Shared.Contracts.Models;
using Shared.Contracts.Security;

namespace BackupClient.UI.Services;

internal static partial class ClientSettingsSnapshotService
{
    /// <summary>
    /// Used for every JSON file this class writes and for the configuration JSON embedded in
    /// snapshot requests; the reads in this class call Deserialize without these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// On-disk shape of the spooled snapshot. Only one can exist at a time, because every save
    /// overwrites the same file.
    /// </summary>
    private sealed class PendingSnapshotEnvelope
    {
        public ClientSettingsSnapshotRequest Request { get; set; } = new();
        /// <summary>
        /// Number of failed flush attempts, which drives the delay from CalculateNextRetryUtc; a
        /// fresh failure in PushSnapshotAsync resets it to 0.
        /// </summary>
        public int RetryCount { get; set; }
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Null means the next flush may post immediately.
        /// </summary>
        public DateTime? NextAttemptUtc { get; set; }
        public string LastError { get; set; } = string.Empty;
    }

    /// <summary>
    /// Persisted status for the UI. PendingCount is only ever set to 0 or 1, following whether the
    /// pending snapshot file is present.
    /// </summary>
    public sealed class ClientSettingsSyncState
    {
        public DateTime? LastSuccessfulSyncAtUtc { get; set; }
        /// <summary>
        /// Id the server returned for the latest snapshot, sent back in the bootstrap request on
        /// the next sync.
        /// </summary>
        public long LastKnownSnapshotId { get; set; }
        public DateTime? LastKnownSnapshotUpdatedAtUtc { get; set; }
        public bool IsOfflineMode { get; set; }
        public int PendingCount { get; set; }
        public bool ConflictDetected { get; set; }
        public string LastConflictMessage { get; set; } = string.Empty;
        public string LastSyncError { get; set; } = string.Empty;
    }

    /// <summary>
    /// One pinned thumbprint per host; host names are compared ignoring case everywhere in this
    /// class.
    /// </summary>
    private sealed class ServerCertPinEntry
    {
        public string Host { get; set; } = string.Empty;
        public string Thumbprint { get; set; } = string.Empty;
        public string Sha256Fingerprint { get; set; } = string.Empty;
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// A thumbprint seen for a host that differs from its pin, held until approved;
    /// AddOrUpdatePendingServerPinChange keeps at most one per host.
    /// </summary>
    public sealed class PendingServerCertPinChange
    {
        public string Host { get; set; } = string.Empty;
        public string OldThumbprint { get; set; } = string.Empty;
        public string NewThumbprint { get; set; } = string.Empty;
        public string NewSha256Fingerprint { get; set; } = string.Empty;
        public DateTime DetectedAtUtc { get; set; } = DateTime.UtcNow;
        public string Message { get; set; } = string.Empty;
    }

    public static string GetClientConfigPath() => AbClientPaths.ClientConfigPath();

    /// <summary>
    /// Returns false with the exception message when the directory or the main file cannot be
    /// written; the mirror copy never affects the result.
    /// </summary>
    public static bool SaveLocal(ClientConfiguration config, out string error)
    {
        try
        {
            var configPath = GetClientConfigPath();
            var dir = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(config, JsonOptions);
            // The main file is written before the mirror, so the mirror only receives JSON that
            // was already saved locally.
            File.WriteAllText(configPath, json);
            TryMirrorConfigToProgramData(json);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes a second copy of the same config JSON under the machine-wide application data folder.
    /// </summary>
    private static void TryMirrorConfigToProgramData(string configJson)
    {
        try
        {
            var programDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "JalriDex",
                "client_config.json");

            // When the client config path already resolves to the mirror location (compared as
            // full paths, ignoring case), a second write would only rewrite the same file, so it
            // returns early.
            if (string.Equals(
                    Path.GetFullPath(GetClientConfigPath()),
                    Path.GetFullPath(programDataPath),
                    StringComparison.OrdinalIgnoreCase))
                return;

            var dir = Path.GetDirectoryName(programDataPath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(programDataPath, configJson);
        }
        catch
        {
            // Best-effort mirror only.
        }
    }

    /// <summary>
    /// All four sync-side files sit in the directory of the client config; GetDirectoryName returns
    /// null for a root path, and the current directory is used then.
    /// </summary>
    private static string GetPendingSnapshotPath()
    {
        var dir = Path.GetDirectoryName(GetClientConfigPath()) ?? Environment.CurrentDirectory;
        return Path.Combine(dir, "settings_snapshot_pending.json");
    }

    private static string GetSyncStatePath()
    {
        var dir = Path.GetDirectoryName(GetClientConfigPath()) ?? Environment.CurrentDirectory;
        return Path.Combine(dir, "settings_sync_state.json");
    }

    private static string GetServerPinsPath()
    {
        var dir = Path.GetDirectoryName(GetClientConfigPath()) ?? Environment.CurrentDirectory;
        return Path.Combine(dir, "settings_server_cert_pins.json");
    }

    private static string GetPendingServerPinChangesPath()
    {
        var dir = Path.GetDirectoryName(GetClientConfigPath()) ?? Environment.CurrentDirectory;
        return Path.Combine(dir, "settings_server_cert_pin_changes.json");
    }

    /// <summary>
    /// Flushes any spooled snapshot, then posts the current configuration. On success the spool is
    /// deleted and the sync state records the new snapshot id; on failure the current request
    /// replaces whatever was spooled.
    /// </summary>
    public static async Task<(bool Success, string Error)> PushSnapshotAsync(ClientConfiguration config, CancellationToken ct = default)
    {
        var baseUrls = ResolveApiBaseUrls(config);
        if (baseUrls.Count == 0)
        {
            MarkSyncOffline("Snapshot gönderimi için API endpoint bulunamadı.");
            return (false, "Snapshot gönderimi için API endpoint bulunamadı.");
        }

        // Serialized with the same indented options as SaveLocal, so the server receives the text
        // that is written to disk.
        var configJson = JsonSerializer.Serialize(config, JsonOptions);
        // Client name falls back to the machine name and the version to "unknown" when the
        // assembly carries none.
        var request = new ClientSettingsSnapshotRequest
        {
            ClientId = config.ClientId ?? string.Empty,
            ClientName = config.ClientName ?? Environment.MachineName,
            MachineName = Environment.MachineName,
            AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
            ConfigurationJson = configJson
        };

        try
        {
            var licenseService = App.ServiceProvider.GetService<LicenseService>();
            if (licenseService is not null)
                request.LicenseKey = await licenseService.GetCurrentLicenseKeyAsync().ConfigureAwait(false);
        }
        catch
        {
            // License read is best-effort; snapshot still continues without it.
        }

        // The flush result is ignored. It runs first so that an older spooled snapshot is posted
        // before the current one rather than after it; while its delay is still running it returns
        // without posting.
        await TryFlushPendingSnapshotAsync(config, ct);
        var (postOk, lastError, savedSnapshotId, updatedAtUtc) =
            await TryPostSnapshotAsync(baseUrls, request, ct);
        if (postOk)
        {
            // Deleting here also drops a spooled snapshot the flush could not send, since the
            // current configuration was just accepted.
            DeletePendingSnapshot();
            UpdateSyncState(state =>
            {
                state.IsOfflineMode = false;
                state.PendingCount = 0;
                state.LastSyncError = string.Empty;
                state.LastSuccessfulSyncAtUtc = DateTime.UtcNow;
                state.LastKnownSnapshotId = savedSnapshotId;
                state.LastKnownSnapshotUpdatedAtUtc = updatedAtUtc ?? DateTime.UtcNow;
            });
            return (true, "Snapshot gönderildi.");
        }

        // retryCount 0 and no next-attempt time mean the next TryFlushPendingSnapshotAsync call
        // posts right away.
        SavePendingSnapshot(request, lastError, retryCount: 0);
        MarkSyncOffline(lastError);
        return (false, "Snapshot gönderilemedi: " + lastError);
    }

    /// <summary>
    /// Posts the spooled snapshot if one exists and its delay has passed; having nothing to send
    /// counts as success. On failure the envelope keeps its CreatedAtUtc, gains one retry and gets
    /// a later allowed attempt time.
    /// </summary>
    public static async Task<(bool Success, string Message)> TryFlushPendingSnapshotAsync(
        ClientConfiguration referenceConfig,
        CancellationToken ct = default)
    {
        if (!TryLoadPendingSnapshot(out var pending))
            return (true, "Bekleyen snapshot yok.");

        // Delay gate: a NextAttemptUtc still in the future skips the network entirely.
        if (pending.NextAttemptUtc.HasValue && pending.NextAttemptUtc.Value > DateTime.UtcNow)
            return (false, "Bekleyen snapshot için backoff süresi devam ediyor.");

        var baseUrls = ResolveApiBaseUrls(referenceConfig);
        if (baseUrls.Count == 0)
        {
            MarkSyncOffline("Bekleyen snapshot için API endpoint bulunamadı.");
            return (false, "Bekleyen snapshot için API endpoint bulunamadı.");
        }

        var (postOk, lastError, savedSnapshotId, updatedAtUtc) =
            await TryPostSnapshotAsync(baseUrls, pending.Request, ct);
        if (postOk)
        {
            DeletePendingSnapshot();
            UpdateSyncState(state =>
            {
                state.IsOfflineMode = false;
                state.PendingCount = 0;
                state.LastSyncError = string.Empty;
                state.LastSuccessfulSyncAtUtc = DateTime.UtcNow;
                state.LastKnownSnapshotId = savedSnapshotId;
                state.LastKnownSnapshotUpdatedAtUtc = updatedAtUtc ?? DateTime.UtcNow;
                // Unlike PushSnapshotAsync, a successful flush also clears any recorded conflict.
                state.ConflictDetected = false;
                state.LastConflictMessage = string.Empty;
            });
            return (true, "Bekleyen snapshot gönderildi.");
        }

        pending.LastError = lastError;
        pending.RetryCount++;
        // Example: after the third failure RetryCount is 3, so the next attempt is allowed 8
        // minutes from now.
        pending.NextAttemptUtc = CalculateNextRetryUtc(pending.RetryCount);
        SavePendingSnapshot(pending.Request, pending.LastError, pending.RetryCount, pending.CreatedAtUtc, pending.NextAttemptUtc);
        // pendingCount 1 because the envelope was just rewritten above.
        MarkSyncOffline(lastError, pendingCount: 1);
        return (false, "Bekleyen snapshot gönderilemedi: " + lastError);
    }

    /// <summary>
    /// Aynı istek için birden fazla API host'unu dener. İlk başarılı yanıtta durur.
    /// Başarı olursa <c>(true, "", snapshotId, updatedAtUtc)</c>; aksi takdirde
    /// <c>(false, errorMessage, 0, null)</c> döner.
    /// </summary>
    private static async Task<(bool Ok, string Error, long SnapshotId, DateTime? UpdatedAtUtc)> TryPostSnapshotAsync(
        List<string> baseUrls,
        ClientSettingsSnapshotRequest request,
        CancellationToken ct)
    {
        // Only the last host's error is reported; each failure overwrites the previous one.
        Exception? lastEx = null;

        foreach (var url in baseUrls)
        {
            try
            {
                // A new client per URL, disposed after the attempt. Its URL check throws for
                // non-HTTPS, non-loopback URLs, and the catch records that as this host's error.
                using var http = CreateHttpClientForUrl(url);
                var response = await http.PostAsJsonAsync($"{url}/api/client-settings/snapshot", request, ct);
                if (!response.IsSuccessStatusCode)
                {
                    // The "HTTP <code>" text lets NormalizeNetworkError label it as a server
                    // error.
                    lastEx = new HttpRequestException($"HTTP {(int)response.StatusCode}");
                    continue;
                }

                var payload = await response.Content.ReadFromJsonAsync<ClientSettingsSnapshotSaveResponse>(ct);
                // A success status whose body is JSON null still counts as success, reporting
                // snapshot id 0 and no update time.
                return (true, string.Empty, payload?.SnapshotId ?? 0L, payload?.UpdatedAtUtc);
            }
            catch (Exception ex)
            {
                lastEx = ex;
            }
        }

        var lastMessage = lastEx?.Message ?? "bilinmeyen hata";
        return (false, NormalizeNetworkError(lastMessage), 0L, null);
    }

    /// <summary>
    /// Fetches the server's configuration without applying it to any local object. Bootstrap
    /// decides whether to pull at all; when its embedded JSON deserializes, that result is
    /// returned, and only a null result leads to the direct GET against each host.
    /// </summary>
    public static async Task<(bool Success, ClientConfiguration? Config, string Message)> PullSnapshotAsync(
        ClientConfiguration referenceConfig,
        CancellationToken ct = default)
    {
        var (bootstrapSuccess, bootstrap, bootstrapError) = await BootstrapAsync(referenceConfig, ct);
        // BootstrapAsync has already marked the state offline on network failure, so nothing more
        // is recorded here.
        if (!bootstrapSuccess || bootstrap is null)
            return (false, null, bootstrapError);

        if (!bootstrap.ShouldPullSnapshot || string.IsNullOrWhiteSpace(bootstrap.ConfigurationJson))
            return (false, null, "Sunucuda daha yeni snapshot bulunamadı.");

        // Conflict details are saved before the configuration is read, so they stay in the sync
        // state even if the JSON below fails to deserialize.
        if (bootstrap.ConflictDetected)
        {
            UpdateSyncState(state =>
            {
                state.ConflictDetected = true;
                state.LastConflictMessage = bootstrap.ConflictMessage;
                state.LastKnownSnapshotId = bootstrap.SnapshotId;
                state.LastKnownSnapshotUpdatedAtUtc = bootstrap.UpdatedAtUtc;
            });
        }

        // Deserialized with default options, so property names must match case; JSON text "null"
        // yields null and falls through to the direct GET, while malformed JSON throws out of this
        // method.
        var fromBootstrap = JsonSerializer.Deserialize<ClientConfiguration>(bootstrap.ConfigurationJson);
        if (fromBootstrap is not null)
        {
            UpdateSyncState(state =>
            {
                state.LastKnownSnapshotId = bootstrap.SnapshotId;
                state.LastKnownSnapshotUpdatedAtUtc = bootstrap.UpdatedAtUtc;
                state.LastSuccessfulSyncAtUtc = DateTime.UtcNow;
                state.IsOfflineMode = false;
                state.LastSyncError = string.Empty;
            });
            return (true, fromBootstrap, "Ayarlar bootstrap ile sunucudan alındı.");
        }

        var baseUrls = ResolveApiBaseUrls(referenceConfig);
        if (baseUrls.Count == 0)
        {
            MarkSyncOffline("Snapshot geri yükleme için API endpoint bulunamadı.");
            return (false, null, "Snapshot geri yükleme için API endpoint bulunamadı.");
        }

        Exception? lastEx = null;
        foreach (var url in baseUrls)
        {
            try
            {
                using var http = CreateHttpClientForUrl(url);
                // Both values are URL-escaped; a missing name falls back to the machine name, as
                // in the push request.
                var query = "clientId=" + Uri.EscapeDataString(referenceConfig.ClientId ?? string.Empty)
                             + "&clientName=" + Uri.EscapeDataString(referenceConfig.ClientName ?? Environment.MachineName);
                var response = await http.GetAsync($"{url}/api/client-settings/snapshot?{query}", ct);

                if (!response.IsSuccessStatusCode)
                {
                    lastEx = new HttpRequestException($"HTTP {(int)response.StatusCode}");
                    continue;
                }

                var payload = await response.Content.ReadFromJsonAsync<ClientSettingsSnapshotResponse>(ct);
                // A host with no stored snapshot is skipped without recording an error.
                if (payload?.Found != true || string.IsNullOrWhiteSpace(payload.ConfigurationJson))
                    continue;

                var restored = JsonSerializer.Deserialize<ClientConfiguration>(payload.ConfigurationJson);
                if (restored is null) continue;
                UpdateSyncState(state =>
                {
                    state.LastKnownSnapshotId = payload.SnapshotId;
                    state.LastKnownSnapshotUpdatedAtUtc = payload.UpdatedAtUtc;
                    state.LastSuccessfulSyncAtUtc = DateTime.UtcNow;
                    state.IsOfflineMode = false;
                    state.LastSyncError = string.Empty;
                });
                return (true, restored, "Ayarlar sunucudan alındı (" + url + ")");
            }
            catch (Exception ex)
            {
                lastEx = ex;
            }
        }

        // lastEx is null only when no host failed outright, for example when every host answered
        // without a snapshot.
        var msg = NormalizeNetworkError(lastEx?.Message ?? "kayıt bulunamadı");
        MarkSyncOffline(msg);
        return (false, null, "Sunucudan ayarlar alınamadı: " + msg);
    }

    /// <summary>
    /// Sends the last known snapshot id, the last successful sync time and whether a local snapshot
    /// is still spooled to each host in turn. The first non-null response is returned, and its
    /// conflict fields are copied into the sync state.
    /// </summary>
    public static async Task<(bool Success, ClientSettingsBootstrapResponse? Bootstrap, string Message)> BootstrapAsync(
        ClientConfiguration referenceConfig,
        CancellationToken ct = default)
    {
        var baseUrls = ResolveApiBaseUrls(referenceConfig);
        if (baseUrls.Count == 0)
            return (false, null, "Bootstrap için API endpoint bulunamadı.");

        // Read before the request so the server sees the values stored by the previous sync.
        var state = LoadSyncState();
        var hasPending = TryLoadPendingSnapshot(out _);
        var request = new ClientSettingsBootstrapRequest
        {
            ClientId = referenceConfig.ClientId ?? string.Empty,
            ClientName = referenceConfig.ClientName ?? Environment.MachineName,
            LastKnownSnapshotId = state.LastKnownSnapshotId,
            LastSyncAtUtc = state.LastSuccessfulSyncAtUtc,
            HasPendingLocalChanges = hasPending
        };

        Exception? lastEx = null;
        foreach (var url in baseUrls)
        {
            try
            {
                using var http = CreateHttpClientForUrl(url);
                var response = await http.PostAsJsonAsync($"{url}/api/client-settings/bootstrap", request, ct);
                if (!response.IsSuccessStatusCode)
                {
                    lastEx = new HttpRequestException($"HTTP {(int)response.StatusCode}");
                    continue;
                }

                var payload = await response.Content.ReadFromJsonAsync<ClientSettingsBootstrapResponse>(ct);
                if (payload is null) continue;

                UpdateSyncState(s =>
                {
                    s.IsOfflineMode = false;
                    // Pending count comes from the spool check made before the request.
                    s.PendingCount = hasPending ? 1 : 0;
                    s.LastSyncError = string.Empty;
                    s.ConflictDetected = payload.ConflictDetected;
                    s.LastConflictMessage = payload.ConflictMessage ?? string.Empty;
                    // A snapshot id of 0 or less leaves the previously known id and time
                    // untouched.
                    if (payload.SnapshotId > 0)
                    {
                        s.LastKnownSnapshotId = payload.SnapshotId;
                        s.LastKnownSnapshotUpdatedAtUtc = payload.UpdatedAtUtc;
                    }
                });

                return (true, payload, "Bootstrap tamamlandı.");
            }
            catch (Exception ex)
            {
                lastEx = ex;
            }
        }

        var msg = NormalizeNetworkError(lastEx?.Message ?? "bilinmeyen hata");
        MarkSyncOffline(msg, pendingCount: hasPending ? 1 : 0);
        return (false, null, "Bootstrap başarısız: " + msg);
    }

    /// <summary>
    /// Overwrites any previous spool with this envelope and then marks one pending item; if the
    /// write throws, the sync state is not touched.
    /// </summary>
    private static void SavePendingSnapshot(
        ClientSettingsSnapshotRequest request,
        string lastError,
        int retryCount = 0,
        DateTime? createdAtUtc = null,
        DateTime? nextAttemptUtc = null)
    {
        try
        {
            var pendingPath = GetPendingSnapshotPath();
            var dir = Path.GetDirectoryName(pendingPath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // A passed CreatedAtUtc is kept, so retries preserve the time of the first failure.
            var envelope = new PendingSnapshotEnvelope
            {
                Request = request,
                RetryCount = retryCount,
                CreatedAtUtc = createdAtUtc ?? DateTime.UtcNow,
                LastError = lastError,
                NextAttemptUtc = nextAttemptUtc
            };

            var json = JsonSerializer.Serialize(envelope, JsonOptions);
            File.WriteAllText(pendingPath, json);
            UpdateSyncState(state =>
            {
                state.PendingCount = 1;
            });
        }
        catch
        {
            // Contract: pending snapshot spool is best-effort; never blocks caller.
        }
    }

    /// <summary>
    /// Returns true only for a readable envelope whose request carries non-blank configuration
    /// JSON. A missing, corrupt or empty file counts as no pending snapshot, and pending is then a
    /// fresh empty envelope rather than null.
    /// </summary>
    private static bool TryLoadPendingSnapshot(out PendingSnapshotEnvelope pending)
    {
        pending = new PendingSnapshotEnvelope();
        try
        {
            var path = GetPendingSnapshotPath();
            if (!File.Exists(path))
                return false;

            var json = File.ReadAllText(path);
            var env = JsonSerializer.Deserialize<PendingSnapshotEnvelope>(json);
            if (env?.Request is null || string.IsNullOrWhiteSpace(env.Request.ConfigurationJson))
                return false;

            pending = env;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void DeletePendingSnapshot()
    {
        try
        {
            var path = GetPendingSnapshotPath();
            if (File.Exists(path))
                File.Delete(path);

            // PendingCount is reset even when no file existed.
            UpdateSyncState(state =>
            {
                state.PendingCount = 0;
            });
        }
        catch
        {
            // Contract: pending snapshot file removal is best-effort; never blocks caller.
        }
    }

    /// <summary>
    /// PendingCount is recomputed from the spool file on every read, so it follows the file even if
    /// an earlier state write failed.
    /// </summary>
    public static ClientSettingsSyncState GetSyncState()
    {
        var state = LoadSyncState();
        state.PendingCount = TryLoadPendingSnapshot(out _) ? 1 : 0;
        return state;
    }

    /// <summary>
    /// Returns the most recently detected pending change; an empty list, or a newest entry without
    /// a host, returns false.
    /// </summary>
    public static bool TryGetPendingServerCertificateChange(out PendingServerCertPinChange change)
    {
        change = new PendingServerCertPinChange();
        try
        {
            var path = GetPendingServerPinChangesPath();
            if (!File.Exists(path))
                return false;

            var items = JsonSerializer.Deserialize<List<PendingServerCertPinChange>>(File.ReadAllText(path)) ?? new();
            var latest = items.OrderByDescending(x => x.DetectedAtUtc).FirstOrDefault();
            if (latest is null || string.IsNullOrWhiteSpace(latest.Host))
                return false;

            change = latest;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Entries without a host are dropped and the rest sorted newest first.
    /// </summary>
    public static IReadOnlyList<PendingServerCertPinChange> GetPendingServerCertificateChanges()
    {
        try
        {
            return LoadPendingServerPinChanges()
                .Where(x => !string.IsNullOrWhiteSpace(x.Host))
                .OrderByDescending(x => x.DetectedAtUtc)
                .ToList();
        }
        catch
        {
            return Array.Empty<PendingServerCertPinChange>();
        }
    }

    /// <summary>
    /// Replaces the host's pin with the pending new thumbprint and removes the pending entry. Fails
    /// when the host is blank or no pending change with a new thumbprint exists for it.
    /// </summary>
    public static bool ApprovePendingServerCertificateChange(string host, out string message)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                message = "Geçersiz host.";
                return false;
            }

            var pins = LoadServerPins();
            var pending = LoadPendingServerPinChanges();
            // Takes the first match; AddOrUpdatePendingServerPinChange keeps one entry per host,
            // so normally only one exists.
            var change = pending.FirstOrDefault(x => string.Equals(x.Host, host, StringComparison.OrdinalIgnoreCase));
            if (change is null || string.IsNullOrWhiteSpace(change.NewThumbprint))
            {
                message = "Onay bekleyen sertifika değişikliği bulunamadı.";
                return false;
            }

            // RemoveAll before Add leaves exactly one pin for the host even if the file held
            // duplicates.
            pins.RemoveAll(x => string.Equals(x.Host, host, StringComparison.OrdinalIgnoreCase));
            pins.Add(new ServerCertPinEntry
            {
                Host = host,
                Thumbprint = change.NewThumbprint,
                Sha256Fingerprint = change.NewSha256Fingerprint ?? string.Empty,
                UpdatedAtUtc = DateTime.UtcNow
            });
            SaveServerPins(pins);

            pending.RemoveAll(x => string.Equals(x.Host, host, StringComparison.OrdinalIgnoreCase));
            SavePendingServerPinChanges(pending);
            message = $"{host} için yeni sertifika onaylandı.";
            return true;
        }
        catch (Exception ex)
        {
            message = "Sertifika onayı başarısız: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Copies settings from source into target member by member, so existing references to target
    /// see the new values. Null collections become empty ones; every other member, including
    /// nullable objects, is copied as it is. Properties not assigned here keep the target's values.
    /// </summary>
    public static void OverwriteInPlace(ClientConfiguration target, ClientConfiguration source)
    {
        target.ClientId                     = source.ClientId;
        target.ClientSerialNumber           = source.ClientSerialNumber;
        target.ClientName                   = source.ClientName;
        target.Servers                      = source.Servers ?? new();
        target.BackupSets                   = source.BackupSets ?? new();
        target.SqlBackups                   = source.SqlBackups ?? new();
        target.ApiEndpointServers           = source.ApiEndpointServers ?? new();
        target.OutlookBackup                = source.OutlookBackup;
        target.OutlookBackups               = source.OutlookBackups ?? new();
        target.ChunkSizeKb                  = source.ChunkSizeKb;
        target.MaxParallelUploads           = source.MaxParallelUploads;
        target.BandwidthLimitKbps           = source.BandwidthLimitKbps;
        target.RetryCount                   = source.RetryCount;
        target.RetryDelaySeconds            = source.RetryDelaySeconds;
        target.UseAsyncBackup               = source.UseAsyncBackup;
        target.BackupPerformanceProfile     = source.BackupPerformanceProfile;
        target.SchedulerTriggerMode         = source.SchedulerTriggerMode;
        target.AutoDeleteBackupsEnabled     = source.AutoDeleteBackupsEnabled;
        target.AutoDeleteBackupsAfterDays   = source.AutoDeleteBackupsAfterDays;
        target.AutoDeleteLocalBackupsEnabled        = source.AutoDeleteLocalBackupsEnabled;
        target.AutoDeleteLocalBackupsAfterDays      = source.AutoDeleteLocalBackupsAfterDays;
        target.AutoDeleteServiceBackupsEnabled      = source.AutoDeleteServiceBackupsEnabled;
        target.AutoDeleteServiceBackupsAfterDays    = source.AutoDeleteServiceBackupsAfterDays;
        target.AutoDeleteFtpBackupsEnabled          = source.AutoDeleteFtpBackupsEnabled;
        target.AutoDeleteFtpBackupsAfterDays        = source.AutoDeleteFtpBackupsAfterDays;
        target.LogLevel                     = source.LogLevel;
        target.SendTicketToAllApiServers    = source.SendTicketToAllApiServers;
        target.SmtpSettings                 = source.SmtpSettings;
    }

    // --------------------------------------------------------------------------
    // Private helpers
    // --------------------------------------------------------------------------

    private static List<string> ResolveApiBaseUrls(ClientConfiguration config)
    {
        // Builds candidate base URLs in priority order: enabled endpoint servers with a host; if
        // none, servers whose destination is Server; if none of those, any server with a host; if
        // still nothing, localhost on the HTTPS listen port.
        var urls = new List<string>();

        foreach (var ep in config.ApiEndpointServers.Where(x => x.IsEnabled && !string.IsNullOrWhiteSpace(x.Host)))
        {
            if (ep.UseTls)
            {
                urls.Add($"https://{ep.Host}:{ep.Port}");
            }
            else
            {
                urls.Add($"https://{ep.Host}:{ep.Port}");
            }
        }

        if (urls.Count == 0)
        {
            var servers = config.Servers
                .Where(s => s.BackupDestination == Shared.Contracts.Enums.BackupDestinationType.Server && !string.IsNullOrWhiteSpace(s.Host))
                .ToList();
            if (servers.Count == 0)
                servers = config.Servers.Where(s => !string.IsNullOrWhiteSpace(s.Host)).ToList();

            foreach (var s in servers)
            {
                if (s.UseTls)
                {
                    urls.Add($"https://{s.Host}:{s.Port}");
                }
                else
                {
                    urls.Add($"https://{s.Host}:{s.Port}");
                }
            }
        }

        // Fallback used only when the configuration names no host at all.
        if (urls.Count == 0)
            urls.Add($"https://localhost:{JalriDexEnvironment.ApiHttpsListenPort}");

        return urls
            .Where(u => Uri.TryCreate(u, UriKind.Absolute, out var uri)
                        && (uri!.Scheme == Uri.UriSchemeHttps || uri.IsLoopback))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Throws InvalidOperationException for any URL that is not HTTPS unless it points at loopback;
    /// the callers' loops record that as the host's error.
    /// </summary>
    private static HttpClient CreateHttpClientForUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttps && !u.IsLoopback))
            throw new InvalidOperationException("Ayar eşitlemesi için HTTPS gereklidir.");

        // Each client wraps a new transport handler in the credential handler and gets a 12-second
        // timeout.
        var handler = new ClientApiCredentialHandler(
            TransportSecurity.CreateHttpHandler(null));
        var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        ClientApiCredentials.Apply(http, u, null);
        return http;
    }

    /// <summary>
    /// Certificate callback: a certificate without policy errors passes. Otherwise the request host
    /// must have a stored pin whose thumbprint equals the presented certificate's normalized
    /// thumbprint; no host, no pin or no thumbprint rejects.
    /// </summary>
    private static bool ValidatePinnedServerCertificate(
        HttpRequestMessage message,
        System.Security.Cryptography.X509Certificates.X509Certificate2? certificate,
        System.Net.Security.SslPolicyErrors sslErrors)
    {
        if (sslErrors == System.Net.Security.SslPolicyErrors.None)
            return true;

        var host = message.RequestUri?.Host ?? string.Empty;
        if (string.IsNullOrWhiteSpace(host))
            return false;

        var pins = LoadServerPins();
        var pin = pins.FirstOrDefault(x => string.Equals(x.Host, host, StringComparison.OrdinalIgnoreCase));
        var incomingThumbprint = NormalizeThumbprint(certificate?.Thumbprint);
        if (pin is null || string.IsNullOrWhiteSpace(pin.Thumbprint) || string.IsNullOrWhiteSpace(incomingThumbprint))
            return false;

        return string.Equals(pin.Thumbprint, incomingThumbprint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records the first thumbprint seen for a host as its pin. A later, different thumbprint is
    /// stored as a pending change and the call throws, so the caller stops until the change is
    /// approved. When no certificate info can be fetched it returns without checking anything.
    /// </summary>
    private static async Task EnsurePinnedCertificateAsync(Uri httpsUri, CancellationToken ct)
    {
        var pins = LoadServerPins();
        var info = await TryFetchServerCertificateInfoAsync(httpsUri, ct);
        if (info is null || !info.Found || string.IsNullOrWhiteSpace(info.Thumbprint))
            return;

        // Normalized so this comparison and ValidatePinnedServerCertificate match thumbprints
        // regardless of spaces and case.
        var incomingThumbprint = NormalizeThumbprint(info.Thumbprint) ?? string.Empty;
        var existing = pins.FirstOrDefault(x => string.Equals(x.Host, httpsUri.Host, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            pins.Add(new ServerCertPinEntry
            {
                Host = httpsUri.Host,
                Thumbprint = incomingThumbprint,
                Sha256Fingerprint = info.Sha256Fingerprint ?? string.Empty,
                UpdatedAtUtc = DateTime.UtcNow
            });
            SaveServerPins(pins);
            return;
        }

        // Same thumbprint as the pin: nothing to record.
        if (string.Equals(existing.Thumbprint, incomingThumbprint, StringComparison.OrdinalIgnoreCase))
            return;

        AddOrUpdatePendingServerPinChange(new PendingServerCertPinChange
        {
            Host = httpsUri.Host,
            OldThumbprint = existing.Thumbprint,
            NewThumbprint = incomingThumbprint,
            NewSha256Fingerprint = info.Sha256Fingerprint ?? string.Empty,
            DetectedAtUtc = DateTime.UtcNow,
            Message = "Sunucu sertifikası değişti. Devam etmek için kullanıcı onayı gerekli."
        });

        throw new InvalidOperationException("Sunucu sertifikası değişti. Ayarlar ekranından yeni sertifikayı onaylayın.");
    }

    /// <summary>
    /// Tries each candidate URL and returns the first found certificate info. A cached found result
    /// for a URL is used without a request, and fetched results go through RememberIfSuccess.
    /// Returns null when no URL yields a found result; errors are not reported.
    /// </summary>
    private static async Task<ServerCertificateInfoResponse?> TryFetchServerCertificateInfoAsync(Uri targetUri, CancellationToken ct)
    {
        Exception? lastEx = null;
        foreach (var baseUrl in BuildCertificateInfoUrls(targetUri))
        {
            try
            {
                if (ServerCertificateInfoSessionCache.TryGet(baseUrl, out var cached) && cached is { Found: true })
                    return cached;

                using var http = CreateInsecureHttpClientForBootstrap(baseUrl);
                var response = await http.GetAsync($"{baseUrl}/api/client-settings/server-certificate", ct);
                if (!response.IsSuccessStatusCode)
                    continue;

                var payload = await response.Content.ReadFromJsonAsync<ServerCertificateInfoResponse>(ct);
                ServerCertificateInfoSessionCache.RememberIfSuccess(baseUrl, payload);
                if (payload?.Found == true)
                    return payload;
            }
            catch (Exception ex)
            {
                lastEx = ex;
            }
        }

        return null;
    }

    private static List<string> BuildCertificateInfoUrls(Uri targetUri)
    {
        var urls = new List<string>();
        if (targetUri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
        {
            urls.Add($"https://{targetUri.Host}:{targetUri.Port}");
        }
        else
        {
            urls.Add($"{targetUri.Scheme}://{targetUri.Host}:{targetUri.Port}");
            urls.Add($"https://{targetUri.Host}:{targetUri.Port}");
        }

        return urls
            .Where(u => Uri.TryCreate(u, UriKind.Absolute, out var uri)
                        && (uri!.Scheme == Uri.UriSchemeHttps || uri.IsLoopback))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Same URL check and handlers as CreateHttpClientForUrl, with the timeout cut to 6 seconds.
    /// </summary>
    private static HttpClient CreateInsecureHttpClientForBootstrap(string baseUrl)
    {
        var http = CreateHttpClientForUrl(baseUrl);
        http.Timeout = TimeSpan.FromSeconds(6);
        return http;
    }

    /// <summary>
    /// A missing or unreadable pin file yields an empty list, so EnsurePinnedCertificateAsync
    /// treats every host as seen for the first time.
    /// </summary>
    private static List<ServerCertPinEntry> LoadServerPins()
    {
        try
        {
            var path = GetServerPinsPath();
            if (!File.Exists(path))
                return new List<ServerCertPinEntry>();

            return JsonSerializer.Deserialize<List<ServerCertPinEntry>>(File.ReadAllText(path)) ?? new();
        }
        catch
        {
            return new List<ServerCertPinEntry>();
        }
    }

    private static void SaveServerPins(List<ServerCertPinEntry> pins)
    {
        try
        {
            var path = GetServerPinsPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(pins, JsonOptions);
            File.WriteAllText(path, json);
        }
        catch
        {
            // Contract: pin store persist is best-effort; never blocks caller.
        }
    }

    /// <summary>
    /// Removes spaces, trims and upper-cases: "ab cd 12" becomes "ABCD12". Blank input gives null,
    /// which callers treat as no thumbprint.
    /// </summary>
    private static string? NormalizeThumbprint(string? thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
            return null;

        return thumbprint.Replace(" ", string.Empty)
                         .Trim()
                         .ToUpperInvariant();
    }

    /// <summary>
    /// Same rule as LoadServerPins: a missing or corrupt file means an empty list.
    /// </summary>
    private static List<PendingServerCertPinChange> LoadPendingServerPinChanges()
    {
        try
        {
            var path = GetPendingServerPinChangesPath();
            if (!File.Exists(path))
                return new List<PendingServerCertPinChange>();

            return JsonSerializer.Deserialize<List<PendingServerCertPinChange>>(File.ReadAllText(path)) ?? new();
        }
        catch
        {
            return new List<PendingServerCertPinChange>();
        }
    }

    private static void SavePendingServerPinChanges(List<PendingServerCertPinChange> changes)
    {
        try
        {
            var path = GetPendingServerPinChangesPath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(changes, JsonOptions);
            File.WriteAllText(path, json);
        }
        catch
        {
            // Contract: pending pin store persist is best-effort; never blocks caller.
        }
    }

    /// <summary>
    /// Keeps one pending change per host; an older entry for the same host, in any case, is
    /// replaced by the new one.
    /// </summary>
    private static void AddOrUpdatePendingServerPinChange(PendingServerCertPinChange change)
    {
        var items = LoadPendingServerPinChanges();
        items.RemoveAll(x => string.Equals(x.Host, change.Host, StringComparison.OrdinalIgnoreCase));
        items.Add(change);
        SavePendingServerPinChanges(items);
    }

    /// <summary>
    /// Maps common transport messages to short Turkish user texts, checked in order, so a message
    /// mentioning both a certificate and a timeout gets the SSL text. Example: "HTTP 503" from the
    /// posting loops lowercases to "http 503", matches the prefix and becomes "Sunucu hatası: HTTP
    /// 503". Anything else is returned trimmed.
    /// </summary>
    private static string NormalizeNetworkError(string? rawError)
    {
        if (string.IsNullOrWhiteSpace(rawError))
            return "Bilinmeyen bağlantı hatası.";

        var raw = rawError.Trim();
        var lower = raw.ToLowerInvariant();

        if (lower.Contains("ssl connection could not be established")
            || lower.Contains("authentication failed because the remote party has closed the transport stream")
            || lower.Contains("certificate"))
        {
            return "SSL bağlantısı kurulamadı. Sertifika/TLS ayarını kontrol edin (otomatik HTTP fallback denendi).";
        }

        if (lower.Contains("actively refused") || lower.Contains("connection refused"))
            return "Sunucu bağlantıyı reddetti. Host/port bilgisini kontrol edin.";

        if (lower.Contains("timed out") || lower.Contains("timeout"))
            return "Sunucuya bağlanma zaman aşımına uğradı.";

        if (lower.StartsWith("http "))
            return "Sunucu hatası: " + raw;

        return raw;
    }

    /// <summary>
    /// Doubling delay capped at 60 minutes: retryCount 1 gives 2, 3 gives 8, 5 gives 32, and 6
    /// gives 64, capped to 60. Clamping to 10 keeps Math.Pow small before the int cast, and
    /// Math.Max ensures at least one minute.
    /// </summary>
    private static DateTime CalculateNextRetryUtc(int retryCount)
    {
        var minutes = Math.Min(60, (int)Math.Pow(2, Math.Clamp(retryCount, 0, 10)));
        return DateTime.UtcNow.AddMinutes(Math.Max(1, minutes));
    }

    /// <summary>
    /// PendingCount changes only when a count is passed; otherwise the stored value stays.
    /// </summary>
    private static void MarkSyncOffline(string error, int? pendingCount = null)
    {
        UpdateSyncState(state =>
        {
            state.IsOfflineMode = true;
            state.LastSyncError = error;
            if (pendingCount.HasValue)
                state.PendingCount = pendingCount.Value;
        });
    }

    /// <summary>
    /// A missing or corrupt state file yields a default state with every field cleared.
    /// </summary>
    private static ClientSettingsSyncState LoadSyncState()
    {
        try
        {
            var path = GetSyncStatePath();
            if (!File.Exists(path))
                return new ClientSettingsSyncState();

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<ClientSettingsSyncState>(json) ?? new ClientSettingsSyncState();
        }
        catch
        {
            return new ClientSettingsSyncState();
        }
    }

    /// <summary>
    /// Re-reads the file before each change, so a caller only alters the fields it sets and others
    /// keep their last saved values. If the read fails, the change is applied to a default state,
    /// and that state is what gets written.
    /// </summary>
    private static void UpdateSyncState(Action<ClientSettingsSyncState> mutate)
    {
        try
        {
            var state = LoadSyncState();
            mutate(state);
            var path = GetSyncStatePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(state, JsonOptions);
            File.WriteAllText(path, json);
        }
        catch
        {
            // Contract: sync-state persist is best-effort; UI shows stale data at worst.
        }
    }
}
