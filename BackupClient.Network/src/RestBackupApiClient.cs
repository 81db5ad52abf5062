/*
 * Wraps the server's REST API under /api/ for login, chunked backup upload and completion,
 * restore, update checks, licensing, support tickets, share links and support package upload, all
 * over one HttpClient. Most requests pass through SendWithRetryAsync, which retries transport
 * failures and 5xx or 429 replies with a growing delay. Update checks and ticket calls also walk
 * alternate URLs built from the server host, local config files, environment variables and
 * endpoint discovery. UploadChunkAsync records a receipt for each accepted chunk, and
 * CompleteBackupAsync builds the manifest hash from those receipts, so a job's chunks must go
 * through the same instance before completion.
 */
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Diagnostics;
using Serilog;
using Shared.Contracts.DTOs;
using Shared.Contracts;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using Shared.Contracts.Security;
using Shared.Contracts.Support;

namespace BackupClient.Network;

/// <summary>
/// REST API ile sunucuya baglanan istemci
/// </summary>
public sealed class RestBackupApiClient : IBackupApiClient, IDisposable
{
    private readonly ILogger _logger = Log.ForContext<RestBackupApiClient>();
    private readonly HttpClient _httpClient;
    private readonly string _serverHost;
    private readonly int _serverPort;
    private readonly bool _useTls;
    /// <summary>
    /// Falls back to the shared coordinator, so several instances can use one coordinator; every
    /// coalesce key built in this class starts with ApiInstanceScope, which keeps keys for
    /// different servers apart.
    /// </summary>
    private readonly ClientEndpointRequestCoordinator _requestCoordinator;
    /// <summary>
    /// When true, BuildHostCandidates adds no loopback or machine-name aliases, and any URL whose
    /// host the resolver reports as prohibited is dropped from the fallback and configured URL
    /// lists.
    /// </summary>
    private readonly bool _forbidLocalHostEndpointFanout;

    /// <summary>
    /// Written only in AuthenticateAsync, after a successful login that returned a token.
    /// </summary>
    private string? _authToken;
    /// <summary>
    /// This handler is the one _httpClient was built on. ClientId is assigned on it before login,
    /// password change and backup authorization, and after a successful registration.
    /// </summary>
    private readonly ClientApiCredentialHandler _credentials;

    /// <summary>
    /// Bu oturumda başarıyla yüklenen parçaların makbuzları (iş kimliğine göre).
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, TransferChunkReceipt>> _uploadedReceipts = new(StringComparer.Ordinal);

    public RestBackupApiClient(
        ServerConnection server,
        X509Certificate2? clientCertificate = null,
        ClientEndpointRequestCoordinator? requestCoordinator = null,
        bool forbidLocalHostEndpointFanout = false
        )
    {
        _serverHost = server.Host;
        _serverPort = server.Port;
        _useTls = server.UseTls;
        _requestCoordinator = requestCoordinator ?? ClientEndpointRequestCoordinator.Shared;
        _forbidLocalHostEndpointFanout = forbidLocalHostEndpointFanout;
        // The TLS handler is built from the server settings and the optional client certificate
        // and is then wrapped by the credential handler, so every request passes through both.
        var handler = PinnedTlsHttpClientFactory.CreateHttpClientHandler(server, clientCertificate);
        var scheme = server.UseTls ? "https" : "http";

        _credentials = new ClientApiCredentialHandler(handler);
        // The trailing slash after /api matters: a relative path such as auth/login resolves to
        // /api/auth/login. The 10-minute Timeout bounds every request; a per-attempt timeout given
        // to SendWithRetryAsync can only shorten it.
        _httpClient = new HttpClient(_credentials)
        {
            BaseAddress = new Uri($"{scheme}://{server.Host}:{server.Port}/api/"),
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    /// <summary>
    /// Identifies the target server inside coalesce keys. For example, host srv01, port 5001 and
    /// TLS on give srv01:5001:tls=True.
    /// </summary>
    private string ApiInstanceScope => $"{_serverHost}:{_serverPort}:tls={_useTls}";

    /// <summary>
    /// Telemetry metinleri icin goreli URL'leri (ornek <c>update/check</c>) mutlak URL'ye cevirir.
    /// </summary>
    private string ToAbsoluteTelemetryUrl(string url)
    {
        // An absolute URL, such as one built from config, is returned unchanged.
        if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
        {
            return url;
        }

        if (_httpClient.BaseAddress is not null && Uri.TryCreate(_httpClient.BaseAddress, url, out var combined))
        {
            return combined.ToString();
        }

        return url;
    }

    public async Task<AuthenticationResponse> AuthenticateAsync(
        AuthenticationRequest request,
        CancellationToken ct = default)
    {
        _logger.Information("Kimlik doğrulama yapılıyor: {User}", request.Username);
        // The client id is placed on the credential handler before the HTTPS check, so it is set
        // even when EnsureSecureEndpoint then throws.
        _credentials.ClientId = request.ClientId;
        EnsureSecureEndpoint();

        var response = await _httpClient.PostAsJsonAsync("auth/login", request, ct);
        // A non-success status throws HttpRequestException here, so only a 2xx body is parsed.
        response.EnsureSuccessStatusCode();

        var result = await response.Content.ReadFromJsonAsync<AuthenticationResponse>(ct);

        // Nothing is stored unless the server reports success and sends a token. When ExpiresAt is
        // missing, the saved token gets an expiry eight hours from now in UTC.
        if (result?.IsAuthenticated == true && result.Token != null)
        {
            _authToken = result.Token;
            // Token'i sonraki oturumlarda tekrar kullanmak icin sakla.
            ClientApiCredentials.Save(_httpClient.BaseAddress, request.ClientId, result.Token, result.ExpiresAt ?? DateTime.UtcNow.AddHours(8));
        }

        // A body holding the JSON literal null gives a null result here.
        return result!;
    }

    public async Task<bool> ChangePasswordAsync(ChangePasswordRequest request, CancellationToken ct = default)
    {
        _logger.Information("Şifre değiştirme isteği gönderiliyor: {User}", request.Username);

        _credentials.ClientId = request.ClientId;
        // PostWithFallbackAsync requires HTTPS or loopback and then posts to the base address with
        // up to three attempts; no alternate host is tried.
        var response = await PostWithFallbackAsync("auth/change-password", request, ct);
        if (response.IsSuccessStatusCode)
        {
            // The body is read as raw JSON rather than as a typed response. TryGetProperty is
            // case-sensitive, so only the names token and expiresAt in exactly that casing are
            // found.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // Yanıtta yeni token varsa kayıtlı kimlik bilgisini güncelle.
            if (doc.RootElement.TryGetProperty("token", out var tokenElem))
            {
                // The new token is saved only when an expiry is also present and the request
                // carries a non-blank client id. Otherwise true is still returned and the stored
                // credential stays as it was.
                if (doc.RootElement.TryGetProperty("expiresAt", out var expiresElem) &&
                          !string.IsNullOrWhiteSpace(request.ClientId))
                {
                    ClientApiCredentials.Save(_httpClient.BaseAddress, request.ClientId, tokenElem.GetString(), expiresElem.GetDateTime());
                }
            }
            return true;
        }

        // Any non-success status ends in a plain Exception whose message carries the raw response
        // body.
        var error = await response.Content.ReadAsStringAsync(ct);
        throw new Exception($"Şifre değiştirme başarısız: {error}");
    }

    public async Task<BackupAuthorizationResponse> AuthorizeBackupAsync(
        BackupAuthorizationRequest request,
        CancellationToken ct = default)
    {
        _logger.Information("Ön yetkilendirme isteniyor: {BackupSet}", request.BackupSetName);
        EnsureSecureEndpoint();

        _credentials.ClientId = request.ClientId;

        // Posted directly rather than through the retry helper, so a transport failure or a 5xx
        // reply surfaces on the first try.
        var response = await _httpClient.PostAsJsonAsync("backup/authorize", request, ct);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<BackupAuthorizationResponse>(ct)!;
    }

    public async Task<ChunkUploadResponse> UploadChunkAsync(
        ChunkUploadRequest metadata,
        byte[] chunkData,
        CancellationToken ct = default)
    {
        EnsureSecureEndpoint();
        // The caller's path, size and hash are replaced with values taken from the actual bytes: a
        // normalized path, the real length of chunkData and its SHA-256 as uppercase hex.
        metadata = metadata with
        {
            FileRelativePath = BackupTransferIntegrity.NormalizePath(metadata.FileRelativePath),
            ChunkSize = chunkData.Length,
            ChunkHash = Convert.ToHexString(SHA256.HashData(chunkData))
        };
        // The HMAC is computed in a second step so that ChunkHmac receives the record from the
        // first step, with the normalized path, size and hash already set. Merging the two steps
        // would pass the caller's original values instead.
        metadata = metadata with { HmacSignature = BackupTransferIntegrity.ChunkHmac(metadata) };

        using var content = new MultipartFormDataContent();

        // Metadata is sent as JSON in a form part named metadata. The bytes follow as an
        // octet-stream part named chunk, with a file name such as chunk_7 for index 7.
        content.Add(JsonContent.Create(metadata), "metadata");

        var chunkContent = new ByteArrayContent(chunkData);
        chunkContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        content.Add(chunkContent, "chunk", $"chunk_{metadata.ChunkIndex}");

        var response = await _httpClient.PostAsync("backup/upload-chunk", content, ct);
        // Bytes are counted in the transfer metrics only after a 2xx status.
        response.EnsureSuccessStatusCode();
        UploadTransferMetrics.RecordBytes(chunkData.Length);

        var parsed = await response.Content.ReadFromJsonAsync<ChunkUploadResponse>(ct)!;
        if (parsed.IsSuccess)
        {
            // A receipt is kept only when the server reports success. Its key joins the normalized
            // path and the index, for example docs/a.txt|3, so uploading the same chunk again
            // overwrites the earlier receipt rather than adding a second one.
            _uploadedReceipts.GetOrAdd(metadata.BackupJobId, _ => new ConcurrentDictionary<string, TransferChunkReceipt>())[
                metadata.FileRelativePath + "|" + metadata.ChunkIndex] = BackupTransferIntegrity.Receipt(metadata);
        }
        return parsed;
    }

    public async Task<BackupCompleteResponse> CompleteBackupAsync(
        BackupCompleteRequest request,
        CancellationToken ct = default)
    {
        _logger.Information("Yedekleme tamamlanıyor: {JobId}", request.BackupJobId);
        EnsureSecureEndpoint();
        // The manifest hash is recomputed from the chunk receipts recorded in this session.
        if (!_uploadedReceipts.TryGetValue(request.BackupJobId, out var localReceipts))
        {
            // Receipts exist only in this instance's memory. A job whose chunks were sent by
            // another instance, or before a restart, cannot be completed here.
            throw new InvalidOperationException("Tamamlama için bu oturumun doğrulanmış parça manifesti bulunamadı.");
        }
        // Any ManifestHash the caller set is replaced by one computed from every receipt recorded
        // for this job.
        request = request with { ManifestHash = BackupTransferIntegrity.ManifestHash(localReceipts.Values) };

        var response = await _httpClient.PostAsJsonAsync("backup/complete", request, ct);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<BackupCompleteResponse>(ct)!;
    }

    /// <summary>
    /// Completes the backup within <paramref name="timeout"/>. After a dropped connection, a timeout
    /// or a server error the request may already have been applied, so the job status is asked
    /// first and the request is sent again only while the job is not completed.
    /// </summary>
    public async Task<BackupCompleteResponse> CompleteBackupWithNetworkRecoveryAsync(
        BackupCompleteRequest request,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        // The linked source fires when the caller cancels or when timeout elapses. Either case
        // makes both catch filters false, so the exception escapes to the caller.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        // The loop has no attempt limit. It ends only on success, a Completed status, an exception
        // the filters reject, or the deadline. Waits between rounds are 250, 500 and 1000 ms, then
        // 2000 ms each.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await CompleteBackupAsync(request, deadline.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!deadline.IsCancellationRequested &&
                                       ex is HttpRequestException { StatusCode: null or >= System.Net.HttpStatusCode.InternalServerError } or IOException or TaskCanceledException)
            {
                // Only transport failures, HttpRequestExceptions with no status or a 5xx status,
                // IO errors and timeouts reach this log. A 4xx reply or a missing manifest
                // propagates to the caller at once.
                _logger.Warning(ex, "Yedekleme tamamlama isteği yanıtsız kaldı: {JobId} (deneme {Attempt}); iş durumu sorgulanıyor.", request.BackupJobId, attempt);
            }

            try
            {
                // The status probe shows whether the earlier request was already applied. If the
                // job's status matches Completed, compared case-insensitively, a success result is
                // built locally and nothing is resent.
                var status = await GetBackupStatusAsync(request.BackupJobId, deadline.Token).ConfigureAwait(false);
                if (string.Equals(status?.Status, nameof(BackupJobStatus.Completed), StringComparison.OrdinalIgnoreCase))
                    return new BackupCompleteResponse { IsSuccess = true, ErrorMessage = string.Empty };
            }
            catch (Exception ex) when (!deadline.IsCancellationRequested && ex is HttpRequestException or IOException or TaskCanceledException)
            {
                // A failed probe is only logged; the loop then waits and sends the completion
                // request again.
                _logger.Debug(ex, "Yedekleme durumu alınamadı: {JobId}", request.BackupJobId);
            }

            // Task.Delay takes the deadline token, so once timeout passes the wait throws
            // TaskCanceledException out of the method.
            await Task.Delay(GetRetryDelay(attempt), deadline.Token).ConfigureAwait(false);
        }
    }

    public async Task<BackupStatusResponse> GetBackupStatusAsync(
        string backupJobId,
        CancellationToken ct = default)
    {
        // Sent straight through _httpClient, with no HTTPS check and no retry.
        var response = await _httpClient.GetAsync($"backup/status/{backupJobId}", ct);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<BackupStatusResponse>(ct)!;
    }

    public async Task<RestoreResponse> RequestRestoreAsync(
        RestoreRequest request,
        CancellationToken ct = default)
    {
        // Posted directly, without EnsureSecureEndpoint or the retry helper.
        var response = await _httpClient.PostAsJsonAsync("restore/request", request, ct);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<RestoreResponse>(ct)!;
    }

    public async Task<UpdateCheckResponse> CheckForUpdatesAsync(
        UpdateCheckRequest request,
        CancellationToken ct = default)
    {
        _logger.Information("Güncelleme kontrol ediliyor. Mevcut Sürüm: {Version}", request.CurrentVersion);
        UpdateCheckTelemetry.Set("Kontrol başlatıldı...");

        // overallSw and totalAttemptCount cover every URL tried here. They are passed on to the
        // status fallback, so its telemetry continues the same count and total time.
        var overallSw = Stopwatch.StartNew();
        var totalAttemptCount = 0;

        Exception? lastError = null;
        var attemptedUrls = new List<string>();
        // URLs are tried in this order: the relative path against the base address, then URLs from
        // local config, then host candidates and discovery URLs. Distinct compares whole strings
        // case-insensitively, so the relative entry and an absolute URL for the same server are
        // both kept.
        var checkUrls = new[] { "update/check" }
            .Concat(BuildConfiguredApiUrls("update/check"))
            .Concat(BuildUpdateFallbackUrls("update/check"))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var url in checkUrls)
        {
            attemptedUrls.Add(url);
            totalAttemptCount++;
            var sw = Stopwatch.StartNew();
            try
            {
                // Each URL gets a single attempt capped at four seconds, so an endpoint that does
                // not answer delays the next URL by about four seconds at most.
                var response = await PostJsonWithRetryAsync(
                    url,
                    request,
                    ct,
                    maxAttempts: 1,
                    perAttemptTimeout: TimeSpan.FromSeconds(4));
                // A non-success status throws HttpRequestException, which the filter below catches
                // in the same way as a connection failure.
                response.EnsureSuccessStatusCode();
                var payload = await response.Content.ReadFromJsonAsync<UpdateCheckResponse>(ct);

                // A null body moves on to the next URL without recording an error.
                if (payload is not null)
                {
                    // Before the payload is returned, the server's update flag is checked against
                    // a local version comparison.
                    ReconcileUpdateCheckResponse(payload, request.CurrentVersion, url);
                    UpdateCheckTelemetry.Set(
                        $"Endpoint: {url} | Süre: {sw.ElapsedMilliseconds} ms | Sonuç: OK | Deneme: {totalAttemptCount} | Toplam: {overallSw.ElapsedMilliseconds} ms");
                    return payload;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException or TaskCanceledException)
            {
                // Only these three exception types are caught. A JsonException from a malformed
                // body leaves the method.
                lastError = ex;
                _logger.Debug(ex, "Update check denemesi başarısız: {Url}", url);
                UpdateCheckTelemetry.RecordConnectivityFailureAttempt(ToAbsoluteTelemetryUrl(url), ex, 4);
                UpdateCheckTelemetry.Set(
                    $"Endpoint: {url} | Süre: {sw.ElapsedMilliseconds} ms | Sonuç: Hata ({ex.GetType().Name}) | Deneme: {totalAttemptCount} | Toplam: {overallSw.ElapsedMilliseconds} ms");
            }
        }

        // Reached when every check URL failed or returned a null body. The status endpoints are
        // then asked for the latest version.
        var fallback = await TryBuildUpdateResponseFromStatusAsync(request.CurrentVersion, ct, overallSw, totalAttemptCount);
        if (fallback is not null)
        {
            return fallback;
        }

        _logger.Warning(
            lastError,
            "Güncelleme kontrolü başarısız oldu. Denenen adresler: {Urls}",
            string.Join(", ", attemptedUrls));
        UpdateCheckTelemetry.Set($"Başarısız | Denenen endpoint sayısı: {attemptedUrls.Count} | Toplam süre: {overallSw.ElapsedMilliseconds} ms");
        // lastError holds the exception from the last failing URL. When no URL threw, for example
        // because all returned null bodies, a new HttpRequestException is raised.
        throw lastError ?? new HttpRequestException("Güncelleme kontrolü için hiçbir endpoint'e bağlanılamadı.");
    }

    public async Task<LicenseActivationResponse> ActivateLicenseAsync(
        LicenseActivationRequest request,
        CancellationToken ct = default)
    {
        // The key itself never reaches the log; a fixed placeholder is logged instead.
        _logger.Information("Lisans aktivasyonu isteniyor: {LicenseKey}", "[REDACTED]");

        // Two attempts of up to 25 seconds each. A 5xx or 429 on the first attempt is retried
        // after 250 ms.
        var response = await PostJsonWithRetryAsync(
            "license/activate",
            request,
            ct,
            maxAttempts: 2,
            perAttemptTimeout: TimeSpan.FromSeconds(25));
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<LicenseActivationResponse>(ct)!;
    }

    public async Task<LicenseValidationResponse> ValidateLicenseAsync(
        LicenseValidationRequest request,
        CancellationToken ct = default,
        bool forceRefresh = false)
    {
        _logger.Debug("Lisans doğrulama isteniyor: {LicenseKey}", "[REDACTED]");

        var key = (request.LicenseKey ?? string.Empty).Trim();
        var cid = (request.ClientId ?? string.Empty).Trim();
        // Key and client id are trimmed and joined with U+001F after the server scope and an
        // operation tag. For example, key " ABC " with client "c1 " gives the same coalesce key as
        // "ABC" with "c1".
        var coalesceKey = $"{ApiInstanceScope}\u001flicense-validate\u001f{key}\u001f{cid}";
        // The coordinator receives the caller's forceRefresh, a 90-second success TTL, and a
        // predicate that accepts only non-null responses with IsValid set.
        return await _requestCoordinator.ExecuteAsync(
            coalesceKey,
            forceRefresh: forceRefresh,
            useSessionCacheOnSuccess: false,
            successTtl: TimeSpan.FromSeconds(90),
            shouldCacheSuccess: r => r is not null && r.IsValid,
            load: async () =>
            {
                // One attempt capped at eight seconds. A non-2xx status throws inside the loader.
                var response = await PostJsonWithRetryAsync(
                    "license/validate",
                    request,
                    ct,
                    maxAttempts: 1,
                    perAttemptTimeout: TimeSpan.FromSeconds(8));
                response.EnsureSuccessStatusCode();

                return await response.Content.ReadFromJsonAsync<LicenseValidationResponse>(ct)!;
            },
            ct: ct).ConfigureAwait(false);
    }

    public async Task<LicenseDeactivateResponse> DeactivateLicenseAsync(
        LicenseDeactivateRequest request,
        CancellationToken ct = default)
    {
        _logger.Information("Lisans pasife alma isteği gönderiliyor: {LicenseKey}", "[REDACTED]");

        // Goes through PostWithFallbackAsync, which requires HTTPS or loopback and allows three
        // attempts.
        var response = await PostWithFallbackAsync("license/deactivate", request, ct);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<LicenseDeactivateResponse>(ct)!;
    }

    public async Task<LicenseRecoveryResponse> RecoverLicenseAsync(
        LicenseRecoveryRequest request,
        CancellationToken ct = default)
    {
        _logger.Information("Lisans hatirlatma istegi gonderiliyor: {Email}", request.Email);

        var response = await PostWithFallbackAsync("license/recover", request, ct);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<LicenseRecoveryResponse>(ct)!;
    }

    public async Task<ResolveLicenseTokenResponse> ResolveLicenseTokenAsync(ResolveLicenseTokenRequest request, CancellationToken ct = default)
    {
        try
        {
            // Any exception is logged and turned into the generic failure below, including a
            // failed HTTPS check, a transport error or bad JSON.
            var response = await PostWithFallbackAsync("public/resolve-license-token", request, ct);
            // The status code is not checked: whatever body the server sends is deserialized, so
            // an error reply with a JSON body reaches the caller as sent.
            var payload = await response.Content.ReadFromJsonAsync<ResolveLicenseTokenResponse>(ct);
            if (payload is not null)
            {
                return payload;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "resolve-license-token failed");
        }

        // Reached on an exception or on a null body.
        return new ResolveLicenseTokenResponse
        {
            Success = false,
            ErrorCode = "NETWORK_OR_SERVER",
            ErrorMessage = "Token could not be resolved."
        };
    }

    public async Task<ClientRegistrationResponse> RegisterClientAsync(
        ClientRegistrationRequest request,
        CancellationToken ct = default)
    {
        try
        {
            // A failed HTTPS check throws InvalidOperationException, which lands in the last catch
            // and is reported as UNKNOWN_ERROR rather than NETWORK_ERROR.
            EnsureSecureEndpoint();

            var response = await PostJsonWithRetryAsync(
                "client/register",
                request,
                ct,
                maxAttempts: 2,
                perAttemptTimeout: TimeSpan.FromSeconds(25));
            response.EnsureSuccessStatusCode();

            // A null body becomes a failure result instead of an exception.
            var result = await response.Content.ReadFromJsonAsync<ClientRegistrationResponse>(ct)
                         ?? new ClientRegistrationResponse
                         {
                             IsSuccess = false,
                             ErrorMessage = "Yanıt alınamadı"
                         };

            // Token'i sakla
            if (result.IsSuccess)
            {
                // Credentials are saved only when both a client id and a token come back. The id
                // is written as hyphenated 36-character text (format D), and the expiry defaults
                // to eight hours from now in UTC.
                if (result.ClientId.HasValue && !string.IsNullOrWhiteSpace(result.Token))
                {
                    // Donen id+token diske kaydedilir.
                    _credentials.ClientId = result.ClientId.Value.ToString("D");
                    ClientApiCredentials.Save(
                        _httpClient.BaseAddress,
                        _credentials.ClientId,
                        result.Token,
                        result.TokenExpiry ?? DateTime.UtcNow.AddHours(8));
                }
            }

            return result;
        }
        catch (HttpRequestException ex)
        {
            _logger.Error(ex, "Client kayıt hatası");
            // The inner exception's message is appended, so socket or TLS details carried there
            // appear in the user message.
            var detail = ex.Message;
            if (ex.InnerException is { } inner)
                detail += " (" + inner.Message + ")";
            // The TLS hint is prefixed when the combined text contains SSL,
            // AuthenticationException or certificate, compared case-insensitively.
            if (detail.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("AuthenticationException", StringComparison.OrdinalIgnoreCase) ||
                detail.Contains("certificate", StringComparison.OrdinalIgnoreCase))
                detail = "TLS/SSL bağlantısı kurulamadı. Sunucuda HTTPS yerine HTTP açık olabilir veya sertifika uyumsuzluğu olabilir. " + detail;
            var scheme = _useTls ? "https" : "http";
            var hostPortHint =
                $" Hedef: {scheme}://{_serverHost}:{_serverPort}/ — Sunucu çalışıyor mu, port açık mı ve istemci ayarlarında " +
                "Host/Port ile TLS (HTTPS) seçimi sunucuyla uyumlu mu kontrol edin. Güvenilen sertifika veya açıkça doğrulanmış sertifika parmak izi kullanın.";
            return new ClientRegistrationResponse
            {
                IsSuccess = false,
                ErrorMessage = "Sunucuya bağlanılamadı: " + detail + hostPortHint,
                ErrorCode = "NETWORK_ERROR"
            };
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Client kayıt hatası");
            return new ClientRegistrationResponse
            {
                IsSuccess = false,
                ErrorMessage = "Beklenmeyen hata: " + ex.Message,
                ErrorCode = "UNKNOWN_ERROR"
            };
        }
    }

    /// <summary>
    /// Lisans tabanli dagitim markasi (anonim). Lisans anahtari bossa varsayilan marka; sunucu hatasi, ag hatasi veya gecersiz JSON'da null.
    /// </summary>
    public async Task<ClientBrandingDto?> GetClientBrandingAsync(string licenseKey, CancellationToken ct = default)
    {
        var key = (licenseKey ?? string.Empty).Trim();
        // A blank or whitespace key returns the default branding without any request.
        if (key.Length == 0)
            return ClientBrandingDto.CreateDefault();
        // The key is percent-escaped so characters such as / or spaces stay inside one path
        // segment.
        var escaped = Uri.EscapeDataString(key);
        try
        {
            var response = await _httpClient.GetAsync($"client/branding/{escaped}", ct);
            // Every failure ends in null: a non-2xx status, a transport error, a timeout, bad JSON
            // or any other exception. Callers cannot tell these cases apart.
            if (!response.IsSuccessStatusCode)
                return null;
            return await response.Content.ReadFromJsonAsync<ClientBrandingDto>(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _logger.Debug(ex, "Branding isteği ağ veya zaman aşımı");
            return null;
        }
        catch (JsonException ex)
        {
            _logger.Warning(ex, "Branding yanıtı geçersiz JSON");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Branding isteği beklenmeyen hata");
            return null;
        }
    }

    /// <summary>
    /// <c>v&gt;0</c> ise <c>?v=</c> ile sunucudaki önbelleği aşarız; 404'te <see langword="null"/>.
    /// </summary>
    public async Task<byte[]?> DownloadClientBrandingLogoAsync(string licenseKey, int version, CancellationToken ct = default)
    {
        var key = (licenseKey ?? string.Empty).Trim();
        // A blank key, or a version of zero or less, returns null without a request. The version
        // becomes the v query value, so version 3 requests ...?v=3.
        if (key.Length == 0 || version <= 0)
            return null;
        var escaped = Uri.EscapeDataString(key);
        try
        {
            var response = await _httpClient.GetAsync($"client/branding-logo/{escaped}?v={version}", ct);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;
            if (!response.IsSuccessStatusCode)
                return null;
            // The bytes are returned as read; their format is not checked here.
            return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _logger.Debug(ex, "Branding logo indirme ağ veya zaman aşımı");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Branding logo indirme hatası");
            return null;
        }
    }

    /// <summary>
    /// Lisans profil bilgisi; 404 (eski API) veya hata durumunda <c>null</c>.
    /// </summary>
    public async Task<ClientLicenseProfileDto?> GetClientLicenseProfileAsync(string licenseKey, CancellationToken ct = default, bool forceRefresh = false)
    {
        var key = (licenseKey ?? string.Empty).Trim();
        if (key.Length == 0)
            return null;
        var encoded = Uri.EscapeDataString(key);
        // The profile key has no client-id part, so every client asking about the same license key
        // on the same server uses the same coalesce key.
        var coalesceKey = $"{ApiInstanceScope}\u001flicense-profile\u001f{key}";
        // Non-null results are marked cacheable with a four-minute TTL. The loader itself never
        // throws, because every failure path inside it returns null.
        return await _requestCoordinator.ExecuteAsync(
            coalesceKey,
            forceRefresh: forceRefresh,
            useSessionCacheOnSuccess: false,
            successTtl: TimeSpan.FromMinutes(4),
            shouldCacheSuccess: r => r is not null,
            load: async () =>
            {
                try
                {
                    var response = await _httpClient.GetAsync("client/license-profile/" + encoded, ct);
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        return null;
                    if (!response.IsSuccessStatusCode)
                        return null;
                    return await response.Content.ReadFromJsonAsync<ClientLicenseProfileDto>(ct);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
                {
                    _logger.Debug(ex, "License profile isteği ağ veya zaman aşımı");
                    return null;
                }
                catch (JsonException ex)
                {
                    _logger.Warning(ex, "License profile yanıtı geçersiz JSON");
                    return null;
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "License profile isteği beklenmeyen hata");
                    return null;
                }
            },
            ct: ct).ConfigureAwait(false);
    }

    public async Task<ClientConcurrencyReserveResponse> ReserveLicenseConcurrencyAsync(
        ClientConcurrencyReserveRequest request,
        CancellationToken ct = default)
    {
        const string msgConn = LicenseConcurrencyReserveMessages.Connection;
        // Case-insensitive property names let both error bodies and success bodies be read
        // whatever the casing of their field names.
        var jsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        try
        {
            // Only one attempt, so a 5xx reply is not retried and goes to the non-success branch
            // below.
            var response = await PostJsonWithRetryAsync(
                "client/license-concurrency/reserve",
                request,
                ct,
                maxAttempts: 1,
                perAttemptTimeout: TimeSpan.FromSeconds(25)).ConfigureAwait(false);

            // On a non-2xx status, the raw body is kept for the log and for TechnicalDetail. It is
            // also parsed separately, so a real limit response can be told apart from other
            // errors.
            if (!response.IsSuccessStatusCode)
            {
                var rawErr = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                _logger.Warning("Lisans eşzamanlılık reserve HTTP {Status}: {Body}", (int)response.StatusCode, rawErr);
                ClientConcurrencyReserveResponse? partial = null;
                // A body that is not valid JSON is ignored here and falls through to the generic
                // unavailable result.
                try
                {
                    partial = JsonSerializer.Deserialize<ClientConcurrencyReserveResponse>(rawErr, jsonOpts);
                }
                catch
                {
                }

                // Only a parsed reply with Allowed false and the error code
                // LicenseConcurrencyLimitReached passes through unchanged. Every other failure
                // status becomes LicenseConcurrencyUnavailable with the connection message.
                if (partial is not null && !partial.Allowed &&
                    string.Equals(partial.ErrorCode, "LicenseConcurrencyLimitReached", StringComparison.OrdinalIgnoreCase))
                {
                    return partial;
                }

                return new ClientConcurrencyReserveResponse
                {
                    Allowed = false,
                    ErrorCode = "LicenseConcurrencyUnavailable",
                    UserMessage = msgConn,
                    TechnicalDetail = rawErr,
                    Suggestion = null,
                };
            }

            var r = await response.Content.ReadFromJsonAsync<ClientConcurrencyReserveResponse>(jsonOpts, ct).ConfigureAwait(false);
            // A 2xx denial with no code, message or detail gets the unavailable code and the
            // connection message, so the caller has text to show.
            if (r is not null && !r.Allowed && string.IsNullOrWhiteSpace(r.ErrorCode) &&
                string.IsNullOrWhiteSpace(r.UserMessage) && string.IsNullOrWhiteSpace(r.TechnicalDetail))
            {
                r.ErrorCode = "LicenseConcurrencyUnavailable";
                r.UserMessage = msgConn;
                return r;
            }

            // A denial with no code but with message text in the older server wording is
            // relabelled as the limit error.
            if (r is not null && !r.Allowed && string.IsNullOrWhiteSpace(r.ErrorCode) &&
                LooksLikeLegacyServerConcurrencyCapMessage(r.UserMessage))
            {
                r.ErrorCode = "LicenseConcurrencyLimitReached";
            }

            // A null body is returned as null.
            return r!;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or
                                   System.Net.Sockets.SocketException)
        {
            // Network errors, timeouts and any other exception all return the same unavailable
            // result, with the full exception text as TechnicalDetail, so this method does not
            // throw for them.
            _logger.Debug(ex, "Lisans eşzamanlılık reserve ağ veya zaman aşımı");
            return new ClientConcurrencyReserveResponse
            {
                Allowed = false,
                ErrorCode = "LicenseConcurrencyUnavailable",
                UserMessage = msgConn,
                TechnicalDetail = ex.ToString(),
                Suggestion = null,
            };
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Lisans eşzamanlılık reserve hatası");
            return new ClientConcurrencyReserveResponse
            {
                Allowed = false,
                ErrorCode = "LicenseConcurrencyUnavailable",
                UserMessage = msgConn,
                TechnicalDetail = ex.ToString(),
                Suggestion = null,
            };
        }
    }

    /// <summary>Eski sunucu build'leri UserMessage alanina ham metni koyuyordu; dogrudan o metin kalmıssa hatayi limite esitle.</summary>
    private static bool LooksLikeLegacyServerConcurrencyCapMessage(string? um)
    {
        // Both phrases are matched case-insensitively anywhere in the message; a null or blank
        // message never matches.
        return !string.IsNullOrWhiteSpace(um) &&
               (um.Contains("aynı anda en fazla", StringComparison.OrdinalIgnoreCase) ||
                um.Contains("client işlemi çalıştırabilirsiniz", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Hata / iptal: slot bırakma birkaç kez denenir (timeout sonrası POST sunucuya ulaşmamış olabilir).
    /// </summary>
    public async Task ReleaseLicenseConcurrencyAsync(
        ClientConcurrencyReleaseRequest request,
        CancellationToken ct = default)
    {
        try
        {
            // Three attempts with no per-attempt cap, so each attempt is bounded only by the
            // client's 10-minute timeout and by ct. The waits between attempts are 250 ms and 500
            // ms.
            var release = await PostJsonWithRetryAsync(
                "client/license-concurrency/release",
                request,
                ct,
                maxAttempts: 3);
            // A non-2xx reply after the retries is only logged, and the method returns normally.
            if (!release.IsSuccessStatusCode)
            {
                _logger.Warning("Lisans eşzamanlılık release HTTP {Status}", (int)release.StatusCode);
            }
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, is swallowed, so the caller never sees a
            // failure from release.
            _logger.Debug(ex, "Lisans eşzamanlılık release isteği başarısız (yoksayıldı)");
        }
    }

    public async Task<bool> TouchLicenseConcurrencyJobAsync(
        ClientConcurrencyTouchRequest request,
        CancellationToken ct = default)
    {
        try
        {
            // Sent once without retry; the response is disposed when the method leaves this block.
            using var response = await _httpClient
                .PostAsJsonAsync("client/license-concurrency/touch", request, ct)
                .ConfigureAwait(false);
            // false covers both a non-2xx reply and any exception, so the caller learns only
            // whether the touch was accepted.
            if (!response.IsSuccessStatusCode)
            {
                _logger.Debug("Lisans eşzamanlılık touch HTTP {Status}", (int)response.StatusCode);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Lisans eşzamanlılık touch yoksayıldı");
            return false;
        }
    }

    public async Task<ClientLimitSummaryDto?> GetLicenseClientLimitSummaryAsync(string licenseKey, CancellationToken ct = default)
    {
        var key = (licenseKey ?? string.Empty).Trim();
        if (key.Length == 0)
            return null;
        var escaped = Uri.EscapeDataString(key);
        try
        {
            var response = await _httpClient
                .GetAsync("client/license-concurrency/summary/" + escaped, ct)
                .ConfigureAwait(false);
            // A 404, any other non-2xx reply and every exception all give null, the same result as
            // a blank key.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;
            if (!response.IsSuccessStatusCode)
                return null;
            return await response.Content.ReadFromJsonAsync<ClientLimitSummaryDto>(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _logger.Debug(ex, "Lisans client limit özeti ağ veya zaman aşımı");
            return null;
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Lisans client limit özeti okunamadı");
            return null;
        }
    }

    public async Task<SupportTicketOperationResponse> CreateSupportTicketAsync(
        CreateSupportTicketRequest request,
        CancellationToken ct = default)
    {
        var successResponses = new List<SupportTicketOperationResponse>();
        var errors = new List<string>();
        // Decides between returning after the first server that accepts the ticket and sending the
        // ticket to every distinct server.
        var fanoutAll = IsTicketFanoutEnabled();
        var urls = BuildConfiguredApiUrls("support-tickets")
            .Concat(new[] { "support-tickets" })
            .Concat(BuildTicketFallbackUrls("support-tickets"))
            .Select(ToAbsoluteTelemetryUrl)
            .DistinctBy(u => fanoutAll ? TicketTargetKey(u) : u, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var url in urls)
        {
            try
            {
                // Each target gets up to three attempts through SendWithRetryAsync.
                var response = await PostJsonWithRetryAsync(url, request, ct);
                response.EnsureSuccessStatusCode();
                var payload = await response.Content.ReadFromJsonAsync<SupportTicketOperationResponse>(ct);
                // With fanout off, the first successful reply is returned at once; with fanout on,
                // the loop goes on to every target.
                if (payload?.IsSuccess == true)
                {
                    successResponses.Add(payload);
                    if (!fanoutAll)
                        return payload;
                }
                else
                {
                    // A reply without success adds its own error message, or a text naming the URL
                    // when the payload is null.
                    errors.Add(payload?.ErrorMessage ?? $"Yanıt başarısız ({url})");
                }
            }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                errors.Add("Ticket modulu sunucuda aktif degil (404).");
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
                _logger.Debug(ex, "Ticket gönderim denemesi başarısız: {Url}", url);
            }
        }

        if (successResponses.Count > 0)
        {
            // The first successful target's ticket is returned. When more than one target accepted
            // it, ErrorMessage states the count, for example 3 servers, even though IsSuccess is
            // true.
            var first = successResponses[0];
            return new SupportTicketOperationResponse
            {
                IsSuccess = true,
                Ticket = first.Ticket,
                ErrorMessage = successResponses.Count > 1
                    ? $"Ticket {successResponses.Count} sunucuya gonderildi."
                    : null
            };
        }

        // All failure texts are joined with " | " after case-insensitive duplicates are removed.
        return new SupportTicketOperationResponse
        {
            IsSuccess = false,
            ErrorMessage = string.Join(" | ", errors.Distinct(StringComparer.OrdinalIgnoreCase))
        };
    }

    /// <summary>
    /// Groups URLs that reach the same server; loopback names and the local machine name count as one host.
    /// </summary>
    private static string TicketTargetKey(string url)
    {
        // A URL that does not parse as absolute is used as its own key.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            return url;
        var host = u.IsLoopback || u.Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            ? "localhost"
            : u.Host;
        return $"{u.Scheme}://{host}:{u.Port}{u.AbsolutePath}";
    }

    private static bool IsTicketFanoutEnabled()
    {
        // The setting is read from a fixed file under the roaming application data folder on every
        // call; it is not cached.
        var configPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JalriDex",
            "client_config.json");

        // A missing file, a read or parse failure, or an unset setting all mean fanout is on.
        if (!File.Exists(configPath))
            return true;

        try
        {
            var json = File.ReadAllText(configPath);
            var config = JsonSerializer.Deserialize<ClientConfiguration>(json);
            return config?.SendTicketToAllApiServers ?? true;
        }
        catch
        {
            return true;
        }
    }

    public async Task<SupportTicketListResponse> GetSupportTicketsAsync(string clientId, CancellationToken ct = default)
    {
        var cid = (clientId ?? string.Empty).Trim();
        // The client id is trimmed and then escaped, both in the coalesce key and in the request
        // path.
        var coalesceKey = $"{ApiInstanceScope}\u001fsupport-tickets-client\u001f{Uri.EscapeDataString(cid)}";
        // DedupeInFlightAsync receives a key made of server scope, operation tag and client id, so
        // concurrent calls for the same client and server pass the same key.
        return await _requestCoordinator.DedupeInFlightAsync(
            coalesceKey,
            async () =>
            {
                try
                {
                    // GetWithFallbackAsync tries the base address first and moves to the ticket
                    // fallback hosts only after a transport failure or timeout.
                    var response = await GetWithFallbackAsync($"support-tickets/client/{Uri.EscapeDataString(cid)}", ct);
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadFromJsonAsync<SupportTicketListResponse>(ct)!;
                }
                catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // A 404 from EnsureSuccessStatusCode is turned into a failure result with an
                    // empty ticket list; other failure statuses propagate.
                    return new SupportTicketListResponse
                    {
                        IsSuccess = false,
                        ErrorMessage = "Ticket modulu sunucuda aktif degil (404).",
                        Tickets = new List<SupportTicketInfo>()
                    };
                }
            },
            ct: ct).ConfigureAwait(false);
    }

    public async Task<SupportTicketListResponse> GetAllSupportTicketsAsync(CancellationToken ct = default)
    {
        var coalesceKey = $"{ApiInstanceScope}\u001fsupport-tickets-all";
        return await _requestCoordinator.DedupeInFlightAsync(
            coalesceKey,
            async () =>
            {
                try
                {
                    // Same rules as GetSupportTicketsAsync, without a client filter.
                    var response = await GetWithFallbackAsync("support-tickets", ct);
                    response.EnsureSuccessStatusCode();
                    SupportTicketListResponse listPayload = await response.Content.ReadFromJsonAsync<SupportTicketListResponse>(ct)!;
                    return listPayload;
                }
                catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return new SupportTicketListResponse
                    {
                        IsSuccess = false,
                        ErrorMessage = "Ticket modulu sunucuda aktif degil (404).",
                        Tickets = new List<SupportTicketInfo>()
                    };
                }
            },
            ct: ct).ConfigureAwait(false);
    }

    public async Task<SupportTicketOperationResponse> RespondSupportTicketAsync(
        UpdateSupportTicketResponseRequest request,
        CancellationToken ct = default)
    {
        try
        {
            // Any failure status other than 404 throws from EnsureSuccessStatusCode to the caller.
            var response = await PostWithFallbackAsync("support-tickets/respond", request, ct);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<SupportTicketOperationResponse>(ct)!;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return new SupportTicketOperationResponse
            {
                IsSuccess = false,
                ErrorMessage = "Ticket modulu sunucuda aktif degil (404)."
            };
        }
    }

    // ==========================================================
    // FILE SHARING OPERATIONS
    // Backup dosyalarını paylaşma ve link yönetimi
    // ==========================================================

    public async Task<CreateFileShareLinkResponse> CreateFileShareLinkAsync(
        Guid fileId,
        CreateFileShareLinkRequest request,
        CancellationToken ct = default)
    {
        // The file id is written as hyphenated text (format D). The request needs HTTPS or
        // loopback and gets up to three attempts.
        var response = await PostWithFallbackAsync($"backup/restore-files/{fileId:D}/share-links", request, ct);

        // Non-2xx replies do not throw. The body text becomes the error, or HTTP plus the numeric
        // status, such as HTTP 403, when the body is blank.
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct);
            return new CreateFileShareLinkResponse
            {
                IsSuccess = false,
                ErrorMessage = string.IsNullOrWhiteSpace(detail)
                    ? $"HTTP {(int)response.StatusCode}"
                    : detail
            };
        }

        var result = await response.Content.ReadFromJsonAsync<CreateFileShareLinkResponse>(ct);
        return result ?? new CreateFileShareLinkResponse
        {
            IsSuccess = false,
            ErrorMessage = "Yanıt alınamadı."
        };
    }

    public async Task<FileShareLinksResponse> GetFileShareLinksAsync(
        string clientId,
        CancellationToken ct = default)
    {
        // includeExpired=true ile süresi dolmuş paylaşımlar da istenir.
        var response = await GetWithFallbackAsync(
            $"backup/share-links?clientId={Uri.EscapeDataString(clientId)}&includeExpired=true",
            ct);

        // GetWithFallbackAsync returns non-2xx responses rather than throwing, so the status is
        // checked here.
        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct);
            return new FileShareLinksResponse
            {
                IsSuccess = false,
                ErrorMessage = string.IsNullOrWhiteSpace(detail)
                    ? $"HTTP {(int)response.StatusCode}"
                    : detail
            };
        }

        var result = await response.Content.ReadFromJsonAsync<FileShareLinksResponse>(ct);
        return result ?? new FileShareLinksResponse
        {
            IsSuccess = false,
            ErrorMessage = "Yanıt alınamadı."
        };
    }

    public async Task<bool> RevokeFileShareLinkAsync(
        Guid shareId,
        string clientId,
        CancellationToken ct = default)
    {
        // Sent directly through _httpClient, without the HTTPS check and retries that
        // PostWithFallbackAsync applies to the other share-link calls.
        var response = await _httpClient.DeleteAsync(
            $"backup/share-links/{shareId:D}?clientId={Uri.EscapeDataString(clientId)}", ct);

        if (response.IsSuccessStatusCode)
            return true;

        // A 404 counts as success, so revoking a link the server no longer has returns true.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return true;

        // Any other status throws a plain Exception carrying the body text, or a fixed message
        // when the body is blank.
        var detail = await response.Content.ReadAsStringAsync(ct);
        throw new Exception(string.IsNullOrWhiteSpace(detail) ? "Paylaşım linki iptal edilemedi." : detail);
    }

    public async Task<ExtendFileShareLinkResponse> ExtendFileShareLinkAsync(
        Guid shareId,
        ExtendFileShareLinkRequest request,
        CancellationToken ct = default)
    {
        var response = await PostWithFallbackAsync(
            $"backup/share-links/{shareId:D}/extend", request, ct);

        // The body is parsed before the status is checked, so a JSON error reply becomes the
        // result as sent. A body that is not valid JSON makes ReadFromJsonAsync throw out of the
        // method.
        var result = await response.Content.ReadFromJsonAsync<ExtendFileShareLinkResponse>(ct);
        // Only a null parse result is built from the status code; on failure, the body text is
        // added as the error message.
        if (result is null)
        {
            result = new ExtendFileShareLinkResponse
            {
                IsSuccess = response.IsSuccessStatusCode
            };

            if (!response.IsSuccessStatusCode)
            {
                result = result with { ErrorMessage = await response.Content.ReadAsStringAsync(ct) };
            }
        }

        return result;
    }

    public async Task<ReactivateFileShareLinkResponse> ReactivateFileShareLinkAsync(
        Guid shareId,
        ReactivateFileShareLinkRequest request,
        CancellationToken ct = default)
    {
        var response = await PostWithFallbackAsync(
            $"backup/share-links/{shareId:D}/reactivate", request, ct);

        // Same rules as ExtendFileShareLinkAsync: a parsed body wins over the status code, and a
        // null parse result is built from the status.
        var result = await response.Content.ReadFromJsonAsync<ReactivateFileShareLinkResponse>(ct);
        if (result is null)
        {
            result = new ReactivateFileShareLinkResponse
            {
                IsSuccess = response.IsSuccessStatusCode
            };

            if (!response.IsSuccessStatusCode)
            {
                result = result with { ErrorMessage = await response.Content.ReadAsStringAsync(ct) };
            }
        }

        return result;
    }

    /// <summary>
    /// Public verify-code endpoint.
    /// </summary>
    public async Task<FileShareCodeVerifyResponse> VerifyFileShareCodeAsync(
        string token,
        FileShareCodeVerifyRequest request,
        CancellationToken ct = default)
    {
        // The token goes into the path, and the call uses _httpClient directly, with no HTTPS
        // check and no retry.
        var response = await _httpClient.PostAsJsonAsync(
            $"backup/share-links/{token}/verify-code", request, ct);

        if (!response.IsSuccessStatusCode)
        {
            var detail = await response.Content.ReadAsStringAsync(ct);
            return new FileShareCodeVerifyResponse
            {
                IsSuccess = false,
                ErrorMessage = string.IsNullOrWhiteSpace(detail)
                    ? $"HTTP {(int)response.StatusCode}"
                    : detail
            };
        }

        var result = await response.Content.ReadFromJsonAsync<FileShareCodeVerifyResponse>(ct);
        return result ?? new FileShareCodeVerifyResponse
        {
            IsSuccess = false,
            ErrorMessage = "Yanıt alınamadı."
        };
    }

    public async Task<SupportPackageUploadResultDto> UploadSupportPackageAsync(
        string zipFilePath,
        SupportPackageClientUploadForm form,
        IProgress<double>? uploadProgress,
        CancellationToken ct = default)
    {
        // A blank path or a missing file returns a failure result before any network call.
        if (string.IsNullOrWhiteSpace(zipFilePath) || !File.Exists(zipFilePath))
        {
            return new SupportPackageUploadResultDto { Success = false, Message = "ZIP bulunamadı." };
        }

        const int bufferSize = 65536;
        // The share flags let other processes keep reading, writing or deleting the zip while it
        // streams. SequentialScan and Asynchronous match a single forward read with async I/O.
        await using var file = new FileStream(
            zipFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Kept at 1 or more so the progress stream always receives a positive total; a 0-byte zip
        // reports a total of 1.
        var totalLength = Math.Max(1L, file.Length);

        await using var progressStream = new SupportPackageUploadProgressStream(file, totalLength, uploadProgress);
        using var content = new MultipartFormDataContent();
        // LicenseKeyMasked is added as it is. The other text fields fall back to empty strings
        // when null, and the issue summary falls back to an empty JSON array [].
        content.Add(new StringContent(form.LicenseKeyMasked), "licenseKeyMasked");
        content.Add(new StringContent(form.DealerId ?? string.Empty), "dealerId");
        content.Add(new StringContent(form.CustomerName ?? string.Empty), "customerName");
        content.Add(new StringContent(form.MachineName ?? string.Empty), "machineName");
        content.Add(new StringContent(form.AppName ?? string.Empty), "appName");
        content.Add(new StringContent(form.AppVersion ?? string.Empty), "appVersion");
        content.Add(new StringContent(form.SourceType ?? string.Empty), "sourceType");
        content.Add(new StringContent(form.DetectedIssueSummaryJson ?? "[]"), "detectedIssueSummary");
        var streamContent = new StreamContent(progressStream);
        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
        content.Add(streamContent, "package", "support-package.zip");

        // A six-minute linked timeout covers both sending the zip and reading the reply, in
        // addition to the caller's token and the client's 10-minute limit.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromMinutes(6));

        // Building the HttpRequestMessage by hand lets the header below apply to this request
        // only, leaving the client's default headers unchanged.
        using var request = new HttpRequestMessage(HttpMethod.Post, "support/packages/upload");
        request.Content = content;
        // When the environment variable holds a non-blank value, it is sent trimmed as
        // X-Support-Upload-Key; otherwise no header is added.
        var uploadKeyForHttp = Environment.GetEnvironmentVariable("JALRIDEX_SUPPORT_PACKAGE_UPLOAD_KEY")?.Trim();
        if (!string.IsNullOrWhiteSpace(uploadKeyForHttp))
        {
            request.Headers.TryAddWithoutValidation("X-Support-Upload-Key", uploadKeyForHttp);
        }

        var response = await _httpClient.SendAsync(request, timeoutCts.Token).ConfigureAwait(false);
        // A failure status returns the body, or HTTP plus the numeric status, rather than
        // throwing.
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            return new SupportPackageUploadResultDto
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(errorBody) ? $"HTTP {(int)response.StatusCode}" : errorBody
            };
        }

        // A null body gives a null result despite the non-null assertion.
        return (await response.Content.ReadFromJsonAsync<SupportPackageUploadResultDto>(timeoutCts.Token).ConfigureAwait(false))!;
    }

    // ==========================================================
    // HELPER METHODS
    // ==========================================================

    private async Task<HttpResponseMessage> GetWithFallbackAsync(string relativePath, CancellationToken ct)
    {
        // The relative path is tried first with up to three attempts. A response with any status,
        // including a 5xx after the last attempt, is returned without fallback. Only a transport
        // failure or a timeout moves on to the alternate hosts.
        try
        {
            return await GetWithRetryAsync(relativePath, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.Warning(ex, "Ticket GET isteği başarısız, fallback deneniyor: {Path}", relativePath);

            // Each fallback URL also gets up to three attempts, and the first one that produces
            // any response is returned.
            foreach (var url in BuildTicketFallbackUrls(relativePath))
            {
                try
                {
                    return await GetWithRetryAsync(url, ct);
                }
                catch (Exception inner) when (inner is HttpRequestException or TaskCanceledException)
                {
                    _logger.Debug(inner, "Fallback GET başarısız: {Url}", url);
                }
            }

            // When every fallback fails, the exception from the primary attempt is rethrown, not
            // the last fallback error.
            throw;
        }
    }

    /// <summary>
    /// Requires HTTPS or loopback, then posts to the relative path with the default three attempts;
    /// no alternate URLs are tried.
    /// </summary>
    private Task<HttpResponseMessage> PostWithFallbackAsync<T>(string relativePath, T payload, CancellationToken ct)
    {
        EnsureSecureEndpoint();
        return PostJsonWithRetryAsync(relativePath, payload, ct);
    }

    private void EnsureSecureEndpoint()
    {
        // Loopback base addresses are exempt, so a local server over plain http passes. Any other
        // http base throws InvalidOperationException before a request is sent.
        var uri = _httpClient.BaseAddress!;
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !uri.IsLoopback)
        {
            throw new InvalidOperationException("Kimlik ve yedek işlemleri için HTTPS gereklidir.");
        }
    }

    private static bool IsSecureUrl(string url)
    {
        // A relative or unparseable URL counts as not secure.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
               && (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || uri.IsLoopback);
    }

    private IEnumerable<string> BuildTicketFallbackUrls(string relativePath)
    {
        // A leading slash is trimmed so the path joins after /api/ without a doubled slash. Any
        // query string stays attached.
        var clean = relativePath.TrimStart('/');
        var scheme = _useTls ? "https" : "http";
        var urls = new List<string>();

        foreach (var host in BuildHostCandidates())
        {
            var fallbackUrl = $"{scheme}://{host}:{_serverPort}/api/{clean}";
            if (!ShouldSkipFanoutUrl(fallbackUrl))
                urls.Add(fallbackUrl);
        }

        foreach (var url in BuildConfiguredApiUrls(clean))
        {
            if (!ShouldSkipFanoutUrl(url))
                urls.Add(url);
        }

        // Plain http URLs to non-loopback hosts are dropped, and duplicates are removed
        // case-insensitively.
        return urls.Where(IsSecureUrl).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private IEnumerable<string> BuildUpdateFallbackUrls(string relativePath)
    {
        var clean = relativePath.TrimStart('/');
        var scheme = _useTls ? "https" : "http";
        var urls = new List<string>();

        foreach (var host in BuildHostCandidates())
        {
            var fallbackUrl = $"{scheme}://{host}:{_serverPort}/api/{clean}";
            if (!ShouldSkipFanoutUrl(fallbackUrl))
                urls.Add(fallbackUrl);
        }

        foreach (var url in BuildConfiguredApiUrls(clean))
        {
            if (!ShouldSkipFanoutUrl(url))
                urls.Add(url);
        }

        try
        {
            // Discovery is called with a three-second limit. Any exception from it is swallowed,
            // and the URLs gathered so far are kept.
            var discovery = AbBackupEndpointDiscovery.TryGetCachedOrFetchBlocking(TimeSpan.FromSeconds(3));
            if (discovery is not null)
            {
                // The update base URL is added before the API base URL, and blank values are
                // skipped.
                foreach (var baseCandidate in new[] { discovery.UpdateBaseUrl, discovery.ApiBaseUrl })
                {
                    if (string.IsNullOrWhiteSpace(baseCandidate))
                        continue;
                    var trimmed = baseCandidate.Trim().TrimEnd('/');
                    var composed = trimmed.Contains("/api", StringComparison.OrdinalIgnoreCase)
                        ? trimmed.TrimEnd('/') + "/" + clean
                        : trimmed + "/api/" + clean;
                    if (!ShouldSkipFanoutUrl(composed))
                        urls.Add(composed);
                }
            }
        }
        catch
        {
        }

        // As with tickets, only https or loopback URLs survive, deduplicated case-insensitively.
        return urls.Where(IsSecureUrl).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private bool ShouldSkipFanoutUrl(string url)
    {
        // With the flag off nothing is skipped, and a URL that does not parse as absolute is never
        // skipped.
        if (!_forbidLocalHostEndpointFanout)
            return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            return false;
        return ClientApiServerResolver.IsProhibitedMerkezFallbackHost(u.Host);
    }

    private IEnumerable<string> BuildConfiguredApiUrls(string relativePath)
    {
        var clean = relativePath.TrimStart('/');
        var bootstrapPath = Shared.Contracts.Models.AbClientPaths.ClientConfigPath();
        var legacyHardCodedPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JalriDex",
            "client_config.json");
        // Two config locations are read: the path from AbClientPaths and a fixed file under the
        // roaming application data folder. When both resolve to the same path, the file is read
        // once.
        var configPaths = string.Equals(bootstrapPath, legacyHardCodedPath, StringComparison.OrdinalIgnoreCase)
            ? new[] { bootstrapPath }
            : new[] { bootstrapPath, legacyHardCodedPath };
        // unique spans both files, so a URL listed in each file is returned once.
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var urls = new List<string>();

        foreach (var configPath in configPaths)
        {
            if (!File.Exists(configPath))
                continue;

            try
            {
                var json = File.ReadAllText(configPath);
                var config = JsonSerializer.Deserialize<ClientConfiguration>(json);
                if (config is null)
                    continue;

                var epUrls = (config.ApiEndpointServers ?? new List<ApiEndpointServer>())
                    .Where(s => s.IsEnabled && !string.IsNullOrWhiteSpace(s.Host))
                    .Select(s => (s.UseTls ? "https" : "http") + $"://{s.Host}:{s.Port}/api/{clean}")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(u => !ShouldSkipFanoutUrl(u))
                    .ToList();
                foreach (var u in epUrls)
                {
                    if (unique.Add(u))
                        urls.Add(u);
                }

                // If any endpoint URL survives the skip filter, this file's legacy server lists
                // are ignored. If all endpoint URLs were filtered out, the legacy lists are used
                // instead.
                if (epUrls.Count > 0)
                    continue;

                // Second choice: servers whose BackupDestination is Server.
                var legacyPrimaryOnly = (config.Servers ?? new List<ServerConnection>())
                    .Where(s => s.BackupDestination == BackupDestinationType.Server
                                && !string.IsNullOrWhiteSpace(s.Host))
                    .Select(s => (s.UseTls ? "https" : "http") + $"://{s.Host}:{s.Port}/api/{clean}")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(u => !ShouldSkipFanoutUrl(u))
                    .ToList();
                foreach (var u in legacyPrimaryOnly)
                {
                    if (unique.Add(u))
                        urls.Add(u);
                }

                if (legacyPrimaryOnly.Count > 0)
                    continue;

                // Last choice: every server with a host, whatever its destination.
                var legacyAny = (config.Servers ?? new List<ServerConnection>())
                    .Where(s => !string.IsNullOrWhiteSpace(s.Host))
                    .Select(s => (s.UseTls ? "https" : "http") + $"://{s.Host}:{s.Port}/api/{clean}")
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(u => !ShouldSkipFanoutUrl(u))
                    .ToList();
                foreach (var u in legacyAny)
                {
                    if (unique.Add(u))
                        urls.Add(u);
                }
            }
            catch
            {
                // Ignore malformed local config.
            }
        }

        // Both files are read again on every call; nothing is cached.
        return urls;
    }

    private List<string> BuildHostCandidates()
    {
        var hosts = new List<string>();

        if (!string.IsNullOrWhiteSpace(_serverHost))
        {
            hosts.Add(_serverHost.Trim());
        }

        if (!_forbidLocalHostEndpointFanout)
        {
            if (_serverHost.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                hosts.Add("127.0.0.1");
                hosts.Add(Environment.MachineName);
            }
            else if (_serverHost.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                hosts.Add("localhost");
                hosts.Add(Environment.MachineName);
            }
        }

        // Extra hosts come from two environment variables. One holds a single host; the other
        // holds a list split on commas or semicolons, with entries trimmed and blanks dropped, so
        // "a, b;c" gives a, b and c.
        var envHost = Environment.GetEnvironmentVariable("JALRIDEX_SERVER_HOST");
        if (!string.IsNullOrWhiteSpace(envHost))
        {
            hosts.Add(envHost.Trim());
        }

        var envHosts = Environment.GetEnvironmentVariable("JALRIDEX_SERVER_HOSTS");
        if (!string.IsNullOrWhiteSpace(envHosts))
        {
            foreach (var host in envHosts.Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                hosts.Add(host);
            }
        }

        // Duplicates are removed case-insensitively. With the forbid flag set, the resolver's
        // prohibited hosts are also removed, including any that came from the environment.
        var distinct = hosts.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct(StringComparer.OrdinalIgnoreCase);
        if (_forbidLocalHostEndpointFanout)
            distinct = distinct.Where(h => !ClientApiServerResolver.IsProhibitedMerkezFallbackHost(h));
        return distinct.ToList();
    }

    private async Task<UpdateCheckResponse?> TryBuildUpdateResponseFromStatusAsync(
        string currentVersion,
        CancellationToken ct,
        Stopwatch overallSw,
        int previousAttemptCount)
    {
        // The relative update/status path is tried first, then the same alternates as the check,
        // each with one four-second attempt.
        var statusUrls = new[] { "update/status" }
            .Concat(BuildUpdateFallbackUrls("update/status"))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        var localAttempt = 0;
        foreach (var url in statusUrls)
        {
            var sw = Stopwatch.StartNew();
            localAttempt++;
            try
            {
                var statusResponse = await GetWithRetryAsync(url, ct, maxAttempts: 1, perAttemptTimeout: TimeSpan.FromSeconds(4));
                statusResponse.EnsureSuccessStatusCode();

                var statusPayload = await statusResponse.Content.ReadFromJsonAsync<UpdateStatusResponsePayload>(ct);
                // A null payload or a blank LatestVersion skips to the next URL.
                if (statusPayload is null || string.IsNullOrWhiteSpace(statusPayload.LatestVersion))
                {
                    continue;
                }

                // IsNewerVersion decides availability, so a pair that cannot be parsed counts as
                // newer whenever the two texts differ.
                var isUpdateAvailable = IsNewerVersion(statusPayload.LatestVersion!, currentVersion);
                UpdateCheckTelemetry.Set(
                    $"Endpoint: {url} (status) | Süre: {sw.ElapsedMilliseconds} ms | Sonuç: OK | Deneme: {previousAttemptCount + localAttempt} | Toplam: {overallSw.ElapsedMilliseconds} ms");

                // The mapped response is never mandatory and uses generated release notes;
                // DownloadUrl falls back to an empty string.
                var mapped = new UpdateCheckResponse
                {
                    IsUpdateAvailable = isUpdateAvailable,
                    LatestVersion = statusPayload.LatestVersion,
                    DownloadUrl = statusPayload.DownloadUrl ?? string.Empty,
                    ReleaseNotes = isUpdateAvailable
                        ? $"Yeni surum bulundu: {statusPayload.LatestVersion}"
                        : "Mevcut surum guncel.",
                    IsMandatory = false
                };
                mapped.ApplyClientOutcomeFromFlags();
                _logger.Information(
                    "Update.Check (status fallback) LatestVersion={Latest} DownloadUrl={Url}",
                    mapped.LatestVersion,
                    string.IsNullOrWhiteSpace(mapped.DownloadUrl) ? "(empty)" : mapped.DownloadUrl);

                return mapped;
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException or TaskCanceledException)
            {
                _logger.Debug(ex, "Update status fallback başarısız: {Url}", url);
                UpdateCheckTelemetry.RecordConnectivityFailureAttempt(ToAbsoluteTelemetryUrl(url), ex, 4);
                UpdateCheckTelemetry.Set(
                    $"Endpoint: {url} (status) | Süre: {sw.ElapsedMilliseconds} ms | Sonuç: Hata ({ex.GetType().Name}) | Deneme: {previousAttemptCount + localAttempt} | Toplam: {overallSw.ElapsedMilliseconds} ms");
            }
        }

        // null tells CheckForUpdatesAsync to raise its own error.
        return null;
    }

    private void ReconcileUpdateCheckResponse(UpdateCheckResponse payload, string currentVersion, string endpointUrl)
    {
        // When there is no latest version, or either version fails to normalize or parse, the
        // server's IsUpdateAvailable is kept as sent.
        if (string.IsNullOrWhiteSpace(payload.LatestVersion))
        {
            payload.ApplyClientOutcomeFromFlags();
            return;
        }

        if (!TryNormalizeVersionForCompare(payload.LatestVersion, out var latestNorm)
            || !TryNormalizeVersionForCompare(currentVersion, out var currentNorm))
        {
            payload.ApplyClientOutcomeFromFlags();
            return;
        }

        if (!Version.TryParse(latestNorm, out var latest) || !Version.TryParse(currentNorm, out var current))
        {
            payload.ApplyClientOutcomeFromFlags();
            return;
        }

        // Both versions are padded before comparing. For example, current v1.2 and latest
        // 1.2.1+build7 normalize to 1.2 and 1.2.1, so an update is available.
        var computedAvailable = UpdateCheckViaPublicBaseUrl.PadVersion(latest) > UpdateCheckViaPublicBaseUrl.PadVersion(current);
        // A disagreement is only logged; in every case the flag computed here replaces the
        // server's flag.
        if (computedAvailable != payload.IsUpdateAvailable)
        {
            _logger.Warning(
                "Güncelleme yanıtı uç={Endpoint}: sunucu IsUpdateAvailable={ServerFlag}, sürüm karşılaştırması={Computed} (mevcut={Current}, son={Latest}). İstemci bayrağı sürüm karşılaştırmasına göre ayarlandı.",
                endpointUrl,
                payload.IsUpdateAvailable,
                computedAvailable,
                currentNorm,
                latestNorm);
        }

        payload.IsUpdateAvailable = computedAvailable;
        // LatestVersion is rewritten in normalized form, without a leading v or build metadata.
        payload.LatestVersion = latestNorm;
        payload.ApplyClientOutcomeFromFlags();
    }

    private static bool TryNormalizeVersionForCompare(string? raw, out string normalized)
    {
        normalized = string.Empty;
        // Null or blank input returns false and leaves normalized empty.
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        var s = raw.Trim();
        // One leading v or V is removed, so v2.1.0 becomes 2.1.0.
        if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V'))
            s = s[1..].Trim();

        // Everything from the first + onward is dropped, so 2.1.0+abc becomes 2.1.0.
        var plus = s.IndexOf('+');
        if (plus >= 0)
            s = s[..plus].Trim();

        // Version.TryParse needs two to four numeric parts, so a single number such as 5, or a
        // suffix as in 2.1.0-beta, makes this return false.
        if (!Version.TryParse(s, out var v))
            return false;

        // Version.ToString keeps only the given parts, so "1.2" stays "1.2" while "1.02" becomes
        // "1.2". The comparison pads missing parts with zero, so "1.2" equals "1.2.0".
        normalized = v.ToString();
        return true;
    }

    private static bool IsNewerVersion(string latest, string current)
    {
        if (TryNormalizeVersionForCompare(latest, out var ln)
            && TryNormalizeVersionForCompare(current, out var cn)
            && Version.TryParse(ln, out var latestV)
            && Version.TryParse(cn, out var currentV))
        {
            return UpdateCheckViaPublicBaseUrl.PadVersion(latestV) > UpdateCheckViaPublicBaseUrl.PadVersion(currentV);
        }

        // When either side fails to parse, any textual difference after trimming counts as newer.
        // Latest 2.0-rc against current 1.9 gives true, and strings that are equal ignoring case
        // give false.
        return !string.Equals(latest?.Trim(), current?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads only these two fields of the update/status reply, by their camel-case JSON names; any
    /// other fields are ignored.
    /// </summary>
    private sealed class UpdateStatusResponsePayload
    {
        [JsonPropertyName("latestVersion")]
        public string LatestVersion { get; set; } = string.Empty;

        [JsonPropertyName("downloadUrl")]
        public string? DownloadUrl { get; set; }
    }

    /// <summary>
    /// url may be relative to the base address or absolute, and defaults to three attempts with no
    /// per-attempt cap.
    /// </summary>
    private Task<HttpResponseMessage> GetWithRetryAsync(string url, CancellationToken ct, int maxAttempts = 3, TimeSpan? perAttemptTimeout = null)
    {
        return SendWithRetryAsync(token => _httpClient.GetAsync(url, token), "GET", url, ct, maxAttempts, perAttemptTimeout);
    }

    private Task<HttpResponseMessage> PostJsonWithRetryAsync<T>(string url, T payload, CancellationToken ct, int maxAttempts = 3, TimeSpan? perAttemptTimeout = null)
    {
        // The lambda calls PostAsJsonAsync again on every attempt, so the payload is serialized
        // anew for each retry.
        return SendWithRetryAsync(token => _httpClient.PostAsJsonAsync(url, payload, token), "POST", url, ct, maxAttempts, perAttemptTimeout);
    }

    private async Task<HttpResponseMessage> SendWithRetryAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> send,
        string method,
        string url,
        CancellationToken ct,
        int maxAttempts = 3,
        TimeSpan? perAttemptTimeout = null)
    {
        // Only the latest failure is kept, and that exception is thrown once all attempts are used
        // up.
        Exception? lastException = null;
        var operationSw = Stopwatch.StartNew();

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            var attemptSw = Stopwatch.StartNew();
            try
            {
                // A fresh linked source per attempt makes perAttemptTimeout apply to that attempt
                // alone; a zero or negative timeout adds no limit.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                if (perAttemptTimeout is { } timeout && timeout > TimeSpan.Zero)
                {
                    linkedCts.CancelAfter(timeout);
                }

                var response = await send(linkedCts.Token);
                var statusCode = (int)response.StatusCode;

                // 5xx and 429 replies are retried while attempts remain. On the last attempt such
                // a response is returned, not thrown: with maxAttempts 3, a third 503 comes back
                // as a normal response.
                if ((statusCode >= 500 || statusCode == 429) && attempt < maxAttempts)
                {
                    response.Dispose();
                    var delay = GetRetryDelay(attempt);
                    _logger.Warning(
                        "{Method} {Url} geçici hata: {StatusCode}. Deneme {Attempt}/{MaxAttempts}. {Delay}ms sonra tekrar denenecek.",
                        method,
                        url,
                        statusCode,
                        attempt,
                        maxAttempts,
                        (int)delay.TotalMilliseconds);
                    // The wait uses the caller's token, not the attempt's token, so a caller
                    // cancellation during backoff throws TaskCanceledException at once.
                    await Task.Delay(delay, ct);
                    continue;
                }

                _logger.Debug(
                    "{Method} {Url} deneme {Attempt}/{MaxAttempts} tamamlandı. Status={StatusCode}, Süre={AttemptMs}ms, Toplam={TotalMs}ms",
                    method,
                    url,
                    attempt,
                    maxAttempts,
                    statusCode,
                    attemptSw.ElapsedMilliseconds,
                    operationSw.ElapsedMilliseconds);

                return response;
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Net.Sockets.SocketException or TaskCanceledException)
            {
                // A per-attempt timeout and a caller cancellation both surface as
                // TaskCanceledException and are handled alike. After a caller cancellation the
                // Task.Delay below throws, and on the last attempt the stored exception is
                // rethrown.
                lastException = ex;
                if (attempt >= maxAttempts)
                {
                    break;
                }

                var delay = GetRetryDelay(attempt);
                _logger.Warning(
                    ex,
                    "{Method} {Url} deneme {Attempt}/{MaxAttempts} başarısız. {Delay}ms sonra tekrar denenecek.",
                    method,
                    url,
                    attempt,
                    maxAttempts,
                    (int)delay.TotalMilliseconds);
                await Task.Delay(delay, ct);
            }
        }

        // The generated message is reached only when maxAttempts is zero or less, because every
        // failed attempt stores its exception.
        throw lastException ?? new HttpRequestException($"{method} {url} isteği tüm denemelerde başarısız oldu.");
    }

    /// <summary>
    /// Doubles from 250 ms per attempt and is capped at 2000 ms, so attempt 4 and every later
    /// attempt wait 2000 ms.
    /// </summary>
    private static TimeSpan GetRetryDelay(int attempt)
    {
        // 250ms, 500ms, 1000ms...
        return TimeSpan.FromMilliseconds(Math.Min(2000, 250 * (1 << (attempt - 1))));
    }

    /// <summary>
    /// Reserve isteği bağlantı hatalarında kullanıcıya gösterilen mesaj.
    /// </summary>
    private static class LicenseConcurrencyReserveMessages
    {
        internal const string Connection =
            "Lisans sunucusuna ulaşılamadı. İnternet / firewall / sunucu bağlantısını kontrol edin.";
    }

    public void Dispose()
    {
        // HttpClient disposes the handler passed to its constructor by default, so the credential
        // handler goes with it and the instance cannot be used afterwards.
        _httpClient.Dispose();
    }
}
