/*
 * Decides whether this machine holds a usable licence and keeps one local record of the last
 * answer. Validation, activation, deactivation and offline payloads all run under a single gate,
 * so only one of them talks to the server or rewrites the record at a time. The record sits in
 * memory behind a separate lock and is loaded lazily from the encrypted shared mirror on first
 * use. Validation either answers from that record, asks the external authority when one manages
 * the licence, or calls the API. When the server says this machine is not bound, it re-activates
 * once, then stores the answer. Static helpers read the installer's license.json to tell whether
 * the install was provisioned and sealed for offline use.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BackupClient.Core.Installation;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.DTOs;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;

namespace BackupClient.Core.Services;

/// <summary>
/// İstemci lisans mantığı. Lisans yalnızca sunucu (veya Nexus otoritesi) kabul ettiğinde ya da imzası
/// doğrulanmış çevrimdışı paket uygulandığında geçerli sayılır; kabul edilen kayıt şifreli ortak aynaya
/// (<see cref="AbClientPaths.SharedLicenseMirrorPath"/>) yazılır ve çevrimdışı kullanım yalnızca o kayda dayanır.
/// </summary>
public sealed class LicenseService
{
    /// <summary>Server answers meaning this machine is not bound to the key; an activation binds it.</summary>
    private static readonly string[] RebindErrorCodes = { "CLIENT_NOT_REGISTERED_FOR_LICENSE", "LICENSE_NOT_ACTIVE_ON_CLIENT" };

    /// <summary>
    /// Case-insensitive names let both the installer's license.json and the mirror's JSON be read
    /// whatever casing their keys use.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IBackupApiClient _apiClient;
    private readonly string _clientId;
    private readonly IExternalLicenseAuthority? _externalAuthority;
    private readonly ILogger _logger = Log.ForContext<LicenseService>();
    /// <summary>
    /// Serialises validation, activation, deactivation and offline payloads. It is a semaphore
    /// rather than a lock because it is held across awaits. Private cores such as ActivateCoreAsync
    /// do not take it, which is why validation can call them while holding it without deadlocking.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards only _cached and _cacheLoaded and is never held across an await, so synchronous
    /// readers such as IsLicenseValid do not wait on a slow server call.
    /// </summary>
    private readonly object _cacheLock = new();
    private LocalLicenseInfo? _cached;
    /// <summary>
    /// Tells "mirror not read yet" apart from "read and found nothing": with this true and _cached
    /// null, LoadCached returns null without touching the disk again.
    /// </summary>
    private bool _cacheLoaded;

    public LicenseService(IBackupApiClient apiClient, string clientId, IExternalLicenseAuthority? externalAuthority = null)
    {
        _apiClient = apiClient;
        // A null id becomes empty, and ValidateLicenseAsync falls back to this value when no id is
        // passed.
        _clientId = (clientId ?? string.Empty).Trim();
        _externalAuthority = externalAuthority;
    }

    /// <summary>Lisans Zennenor Nexus tarafından yönetiliyorsa true.</summary>
    public bool IsNexusManaged => _externalAuthority?.IsManaged == true;

    /// <summary>Last accepted record, then the licence files on disk, the installer's license.json, then the key the installer left in the registry.</summary>
    public async Task<string?> GetCurrentLicenseKeyAsync()
    {
        // The first non-blank key wins, in the order below, and an installer file counts only when
        // it is marked activated.
        var local = LoadCached();
        if (!string.IsNullOrWhiteSpace(local?.LicenseKey))
            return local.LicenseKey.Trim();

        var fromFiles = await LocalLicenseFileReader.TryLoadBestCandidateAsync(_clientId).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(fromFiles?.LicenseKey))
            return fromFiles.LicenseKey.Trim();

        var installer = TryReadInstallerLicense();
        if (installer is { IsActivated: true } && !string.IsNullOrWhiteSpace(installer.LicenseKey))
            return installer.LicenseKey.Trim();

        // This may return null, which ValidateLicenseAsync turns into LICENSE_NOT_FOUND.
        return InstallerPendingLicenseReader.TryReadPendingLicenseKey();
    }

    /// <summary>The licence of the last accepted (or refused) validation; no server call.</summary>
    public Task<LicenseInfo?> GetCurrentLicenseAsync() => Task.FromResult(LoadCached()?.License);

    /// <summary>
    /// True while the last accepted licence is active and its server-given next validation date
    /// has not passed; this is what offline use rests on.
    /// </summary>
    public bool IsLicenseValid() => IsUsableOffline(LoadCached());

    /// <summary>Drops the in-memory record, so the next call reads the mirror again.</summary>
    public void ClearCache()
    {
        // Both fields reset together under the lock, so LoadCached cannot see a loaded flag paired
        // with a stale record.
        lock (_cacheLock)
        {
            _cached = null;
            _cacheLoaded = false;
        }
    }

    /// <summary>
    /// Validates against the server (or the Nexus authority when it manages the licence) and stores
    /// the answer. <paramref name="preferLocal"/> (and sealed offline installs) answer from the last
    /// accepted record while it is still usable; <paramref name="forceOnline"/> always asks the
    /// server. A network failure gives an invalid response, or is rethrown with
    /// <paramref name="throwOnNetworkOrInfrastructure"/>.
    /// </summary>
    public async Task<LicenseValidationResponse> ValidateLicenseAsync(
        string? licenseKey = null,
        string? clientId = null,
        bool silent = false,
        CancellationToken ct = default,
        IBackupApiClient? apiClient = null,
        bool forceOnline = false,
        bool preferLocal = false,
        bool skipLocalMachineRebind = false,
        bool throwOnNetworkOrInfrastructure = false)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The external authority goes online unless preferLocal is set without forceOnline;
            // for example, preferLocal true and forceOnline false pass online as false. Its result
            // bypasses the mirror entirely.
            if (IsNexusManaged)
                return await ValidateWithExternalAuthorityAsync(forceOnline || !preferLocal, ct).ConfigureAwait(false);

            var local = LoadCached();
            // A sealed offline install answers locally even when preferLocal is false, but
            // forceOnline still wins, and an expired or inactive record falls through to the
            // server.
            if (!forceOnline && (preferLocal || IsProvisionedSealedInstallerOfflineMode()) && IsUsableOffline(local))
            {
                LogInfo(silent, "ControlCenter.License.Validate yerel kayıt kullanıldı (çevrimdışı).");
                // A default NextValidationDate means the server gave none, so it is reported as
                // null rather than as year one.
                return new LicenseValidationResponse
                {
                    IsValid = true,
                    License = local!.License,
                    NextValidationDate = local.NextValidationDate == default ? null : local.NextValidationDate,
                    ValidationToken = local.ValidationToken,
                    TokenExpiryDate = local.TokenExpiryDate
                };
            }

            // An explicit key is trimmed and used as is; otherwise the same fallback chain as
            // GetCurrentLicenseKeyAsync applies.
            var key = string.IsNullOrWhiteSpace(licenseKey)
                ? await GetCurrentLicenseKeyAsync().ConfigureAwait(false)
                : licenseKey.Trim();
            if (string.IsNullOrWhiteSpace(key))
                return Invalid("LICENSE_NOT_FOUND", "Kayıtlı lisans anahtarı bulunamadı.");

            // An explicit client id and API client override the ones given at construction, for
            // this call only.
            var cid = string.IsNullOrWhiteSpace(clientId) ? _clientId : clientId.Trim();
            var api = apiClient ?? _apiClient;
            // forceOnline is passed to the API as its refresh flag.
            var response = await CallValidateAsync(api, key, cid, forceOnline, throwOnNetworkOrInfrastructure, ct).ConfigureAwait(false);
            // Nothing is stored when the server is unreachable, so a previously accepted record
            // keeps offline use alive.
            if (response is null)
                return Invalid("LICENSE_SERVER_UNREACHABLE", "Lisans sunucusuna ulaşılamadı.");

            // Rebinding happens once per call and only for the two codes in RebindErrorCodes,
            // compared ignoring case; a null code becomes empty and never matches.
            if (!response.IsValid && !skipLocalMachineRebind && RebindErrorCodes.Contains(response.ErrorCode ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                LogInfo(silent, "ControlCenter.License.Validate bu makine lisansa bağlı değil; yeniden etkinleştiriliyor.");
                // On success ActivateCoreAsync has already stored a record, which the revalidation
                // below then replaces.
                var activation = await ActivateCoreAsync(api, key, cid, ct).ConfigureAwait(false);
                if (activation.IsSuccess)
                    response = await CallValidateAsync(api, key, cid, true, throwOnNetworkOrInfrastructure, ct).ConfigureAwait(false) ?? response;
            }

            var now = DateTime.UtcNow;
            if (response.IsValid && response.License is not null)
            {
                // A missing NextValidationDate is stored as default, which IsUsableOffline treats
                // as having no deadline.
                Store(new LocalLicenseInfo
                {
                    LicenseKey = key,
                    ClientId = cid,
                    License = response.License,
                    LastValidationDate = now,
                    NextValidationDate = response.NextValidationDate ?? default,
                    ValidationToken = response.ValidationToken,
                    TokenExpiryDate = response.TokenExpiryDate
                });
                LogInfo(silent, "ControlCenter.License.Validate sunucu lisansı kabul etti.");
            }
            else
            {
                // A refusal replaces the accepted record, so offline use ends with it.
                Store(new LocalLicenseInfo
                {
                    LicenseKey = key,
                    ClientId = cid,
                    License = response.License ?? new LicenseInfo { LicenseKey = key, Status = LicenseStatus.Invalid, UpdatedAt = now },
                    LastValidationDate = now,
                    NextValidationDate = now
                });
                _logger.Warning("ControlCenter.License.Validate sunucu lisansı reddetti: {Code} {Message}", response.ErrorCode, response.ErrorMessage);
            }

            // The caller gets the server's response itself, including its error code, not the
            // stored record.
            return response;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Activates on <paramref name="apiClient"/> when given (an address the user has just entered), else on the service's client.</summary>
    public async Task<LicenseActivationResponse> ActivateLicenseAsync(string licenseKey, string clientId, CancellationToken ct = default, IBackupApiClient? apiClient = null)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A null key or id becomes empty and is sent that way; the server decides whether that
            // is acceptable.
            return await ActivateCoreAsync(apiClient ?? _apiClient, (licenseKey ?? string.Empty).Trim(), (clientId ?? string.Empty).Trim(), ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>On success the local record is removed, so the licence no longer counts here.</summary>
    public async Task<LicenseDeactivateResponse> DeactivateLicenseAsync(
        string licenseKey,
        string clientId,
        string? reason = null,
        bool requireActiveClientBinding = false,
        CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            LicenseDeactivateResponse? response;
            try
            {
                // Deactivation always uses the service's own API client; unlike activation, it has
                // no per-call override.
                response = await _apiClient.DeactivateLicenseAsync(new LicenseDeactivateRequest
                {
                    LicenseKey = (licenseKey ?? string.Empty).Trim(),
                    ClientId = (clientId ?? string.Empty).Trim(),
                    Reason = reason,
                    RequireActiveClientBinding = requireActiveClientBinding
                }, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Any failure except cancellation through ct counts as unreachable, including a
                // timeout that surfaces as OperationCanceledException.
                _logger.Warning(ex, "ControlCenter.License.Deactivate sunucuya ulaşılamadı.");
                response = null;
            }

            if (response is null)
                return new LicenseDeactivateResponse { IsSuccess = false, ErrorCode = "LICENSE_SERVER_UNREACHABLE", ErrorMessage = "Lisans sunucusuna ulaşılamadı." };

            if (response.IsSuccess)
            {
                try
                {
                    // A failed delete is only logged; the cache reset below still stops this
                    // process from using the record.
                    File.Delete(AbClientPaths.SharedLicenseMirrorPath());
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Lisans aynası silinemedi.");
                }

                lock (_cacheLock)
                {
                    _cached = null;
                    // Loaded stays true with a null record, so LoadCached will not read back a
                    // mirror whose delete failed.
                    _cacheLoaded = true;
                }

                _logger.Information("ControlCenter.License.Deactivate lisans bu cihazda pasife alındı.");
            }

            return response;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stores the licence of an offline activation payload whose signature the caller has verified.
    /// The payload must name this key (its LicenseKeyHash is the key's SHA-256); the record is
    /// written to the mirror or an exception is thrown.
    /// </summary>
    public async Task ApplyOfflineActivationPayloadAsync(OfflineActivationPayload payload, string licenseKey, string clientId, CancellationToken ct = default)
    {
        // The hash check runs before the gate, so a payload for another key throws without waiting
        // on other licence work.
        var key = (licenseKey ?? string.Empty).Trim();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        var payloadHash = (payload.LicenseKeyHash ?? string.Empty).Trim();
        // The payload hash may be hex in either case or exact Base64; for SHA-256 these are 64 and
        // 44 characters long.
        if (!string.Equals(payloadHash, Convert.ToHexString(hash), StringComparison.OrdinalIgnoreCase)
            && !string.Equals(payloadHash, Convert.ToBase64String(hash), StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Çevrimdışı aktivasyon paketi bu lisans anahtarına ait değil.");
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = DateTime.UtcNow;
            // No NextValidationDate is set, so IsUsableOffline applies no validation deadline here
            // and relies on IsActive alone. Limits are normalised: a client limit of 0 becomes 1,
            // a storage limit of 2.3 GB becomes 3, and zero or less means no limit.
            var info = new LocalLicenseInfo
            {
                LicenseKey = key,
                ClientId = (clientId ?? string.Empty).Trim(),
                License = new LicenseInfo
                {
                    LicenseKey = key,
                    Type = LicenseType.Custom,
                    Status = LicenseStatus.Active,
                    StartDate = now,
                    ExpiryDate = payload.ExpiresAtUtc,
                    MaxClients = Math.Max(1, payload.ClientLimit),
                    MaxStorageGb = payload.StorageLimitGb > 0 ? (long)Math.Ceiling(payload.StorageLimitGb) : null,
                    CustomerName = string.IsNullOrWhiteSpace(payload.CustomerName) ? null : payload.CustomerName.Trim(),
                    Notes = "Çevrimdışı aktivasyon",
                    CreatedAt = now,
                    UpdatedAt = now
                },
                LastValidationDate = now
            };
            // Unlike Store, a failed mirror write here throws before memory is updated, so the
            // caller learns that the offline licence was not kept.
            LicenseMirrorStorage.WriteEncryptedServiceMirrorAtomic(AbClientPaths.SharedLicenseMirrorPath(), info);
            lock (_cacheLock)
            {
                _cached = info;
                _cacheLoaded = true;
            }

            _logger.Information("ControlCenter.License.OfflineActivation lisans kaydı yazıldı.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// True when the installer left an activated ProgramData license.json with a key; the Control
    /// Center then opens on the dashboard and avoids local API hosts. The message says why.
    /// </summary>
    public static bool ShouldOpenDashboardFromProvisionedInstaller(out string message)
    {
        // Each call reads the installer file again; nothing from it is cached.
        var snap = TryReadInstallerLicense();
        if (snap is null)
        {
            message = "license.json bulunamadı veya okunamadı.";
            return false;
        }

        if (!snap.IsActivated)
        {
            message = "license.json etkinleştirilmemiş (isActivated=false).";
            return false;
        }

        // A masked key alone is enough here, although GetCurrentLicenseKeyAsync can only use the
        // full key.
        if (string.IsNullOrWhiteSpace(snap.LicenseKey) && string.IsNullOrWhiteSpace(snap.LicenseKeyMasked))
        {
            message = "license.json lisans anahtarı içermiyor.";
            return false;
        }

        message = "Kurulum tarafından etkinleştirilmiş lisans bulundu.";
        return true;
    }

    /// <summary>A provisioned install whose licence was activated offline.</summary>
    public static bool IsProvisionedSealedInstallerOfflineMode() =>
        ShouldOpenDashboardFromProvisionedInstaller(out _) && TryReadInstallerLicense()?.IsOfflineActivated == true;

    /// <summary>
    /// A blank or whitespace-only URL counts as absent.
    /// </summary>
    public static bool TryGetInstallerPublicBaseUrl(out string url)
    {
        url = TryReadInstallerLicense()?.PublicBaseUrl?.Trim() ?? string.Empty;
        return url.Length > 0;
    }

    /// <summary>
    /// Any read or parse error gives null, so callers cannot tell a broken file from a missing one.
    /// </summary>
    private static InstallerProgramDataLicenseJson? TryReadInstallerLicense()
    {
        try
        {
            var path = JalriDexEnvironment.InstallerLicenseJsonPath();
            return File.Exists(path)
                ? JsonSerializer.Deserialize<InstallerProgramDataLicenseJson>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for an unreachable server unless throwOnNetworkOrInfrastructure is set. In that
    /// case a null answer becomes HttpRequestException and other exceptions pass through unchanged.
    /// </summary>
    private async Task<LicenseValidationResponse?> CallValidateAsync(
        IBackupApiClient api,
        string key,
        string clientId,
        bool forceRefresh,
        bool throwOnNetworkOrInfrastructure,
        CancellationToken ct)
    {
        try
        {
            var response = await api.ValidateLicenseAsync(new LicenseValidationRequest
            {
                LicenseKey = key,
                ClientId = clientId,
                ClientName = Environment.MachineName,
                ClientVersion = TryGetClientVersion(),
                OperatingSystem = Environment.OSVersion.ToString()
            }, ct, forceRefresh).ConfigureAwait(false);
            if (response is null && throwOnNetworkOrInfrastructure)
                throw new HttpRequestException("Lisans sunucusundan yanıt alınamadı.");
            return response;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested by the caller always propagates, even when other failures are
            // swallowed.
            throw;
        }
        catch (Exception ex) when (!throwOnNetworkOrInfrastructure)
        {
            _logger.Warning(ex, "ControlCenter.License.Validate sunucuya ulaşılamadı.");
            return null;
        }
    }

    /// <summary>
    /// Callers must already hold _gate, since this writes the stored record.
    /// </summary>
    private async Task<LicenseActivationResponse> ActivateCoreAsync(IBackupApiClient api, string key, string clientId, CancellationToken ct)
    {
        LicenseActivationResponse? response;
        try
        {
            response = await api.ActivateLicenseAsync(new LicenseActivationRequest
            {
                LicenseKey = key,
                ClientId = clientId,
                ClientName = Environment.MachineName
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.Warning(ex, "ControlCenter.License.Activate sunucuya ulaşılamadı.");
            response = null;
        }

        if (response is null)
            return new LicenseActivationResponse { IsSuccess = false, ErrorCode = "LICENSE_SERVER_UNREACHABLE", ErrorMessage = "Lisans sunucusuna ulaşılamadı." };

        if (response.IsSuccess && response.License is not null)
        {
            // The activation record carries no next validation date, so it stays usable offline
            // for as long as the licence is active.
            Store(new LocalLicenseInfo
            {
                LicenseKey = key,
                ClientId = clientId,
                License = response.License,
                LastValidationDate = DateTime.UtcNow
            });
            // Clearing the pending key stops GetCurrentLicenseKeyAsync from falling back to the
            // installer's registry key later.
            InstallerPendingLicenseReader.TryClearPendingLicenseKey();
            _logger.Information("ControlCenter.License.Activate lisans etkinleştirildi.");
        }
        else
        {
            _logger.Warning("ControlCenter.License.Activate reddedildi: {Code} {Message}", response.ErrorCode, response.ErrorMessage);
        }

        return response;
    }

    /// <summary>
    /// This is only reached when IsNexusManaged is true, so the authority is set.
    /// </summary>
    private async Task<LicenseValidationResponse> ValidateWithExternalAuthorityAsync(bool online, CancellationToken ct)
    {
        var response = await _externalAuthority!.ValidateAsync(online, ct).ConfigureAwait(false);
        lock (_cacheLock)
        {
            // Nexus keeps its own signed cache, so its answer is held in memory only.
            _cached = response.IsValid && response.License is not null
                ? new LocalLicenseInfo
                {
                    LicenseKey = response.License.LicenseKey,
                    ClientId = _clientId,
                    License = response.License,
                    LastValidationDate = DateTime.UtcNow
                }
                : null;
            // An invalid answer leaves loaded true with a null record, so IsLicenseValid reports
            // false until the next validation.
            _cacheLoaded = true;
        }

        return response;
    }

    /// <summary>
    /// The mirror is read at most once per cache lifetime; under an external authority it is never
    /// read.
    /// </summary>
    private LocalLicenseInfo? LoadCached()
    {
        lock (_cacheLock)
        {
            if (_cacheLoaded)
                return _cached;
            _cached = IsNexusManaged
                ? null
                : LicenseMirrorStorage.TryReadLocalLicenseFromMirrorPath(AbClientPaths.SharedLicenseMirrorPath(), JsonOptions);
            _cacheLoaded = true;
            return _cached;
        }
    }

    /// <summary>Memory always takes the record; the mirror write is best effort (DPAPI may be unavailable).</summary>
    private void Store(LocalLicenseInfo info)
    {
        lock (_cacheLock)
        {
            _cached = info;
            _cacheLoaded = true;
        }

        try
        {
            LicenseMirrorStorage.WriteEncryptedServiceMirrorAtomic(AbClientPaths.SharedLicenseMirrorPath(), info);
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Lisans aynası yazılamadı: {Path}", AbClientPaths.SharedLicenseMirrorPath());
        }
    }

    /// <summary>
    /// Example: an active licence whose NextValidationDate is tomorrow is usable until then. A
    /// refusal stores now as that date, so it fails at once.
    /// </summary>
    private static bool IsUsableOffline(LocalLicenseInfo? info) =>
        info?.License is not null
        && info.License.IsActive()
        && (info.NextValidationDate == default || DateTime.UtcNow < info.NextValidationDate);

    private static LicenseValidationResponse Invalid(string code, string message) =>
        new() { IsValid = false, ErrorCode = code, ErrorMessage = message };

    /// <summary>
    /// The version lookup can throw, for example when the executable file is gone; returning null
    /// still lets the validation request go out.
    /// </summary>
    private static string? TryGetClientVersion()
    {
        try
        {
            return ClientApplicationVersion.GetForUpdateCheckAndDisplay();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Silent calls log at Debug instead of Information.
    /// </summary>
    private void LogInfo(bool silent, string message)
    {
        if (silent)
            _logger.Debug(message);
        else
            _logger.Information(message);
    }
}
