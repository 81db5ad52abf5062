/*
 * Keeps one client license profile in memory, guarded by a lock, and mirrors it to a JSON envelope
 * file under ProgramData. RefreshFromServerBestEffortAsync first reloads the disk cache, then asks
 * the API for a profile using the current license key; a returned profile replaces the in-memory
 * copy and is rewritten to disk. After install, EnsureInstallerProgramDataProfileCacheBestEffort
 * builds a fallback profile from the installer snapshot and sealed branding files, but only when
 * no cached profile could be loaded. GetResolvedUpdateFeed and IsModuleEnabled read whichever
 * profile is current at call time. Cache JSON that fails to parse is renamed aside so later loads
 * start clean.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Shared.Contracts;
using Shared.Contracts.DTOs;
using Shared.Contracts.Interfaces;
using Serilog;

namespace BackupClient.Core.Services;

public sealed class LicenseProfileClientService : ILicenseUpdateChannelProvider
{
    /// <summary>
    /// Used only for writing the cache envelope; camelCase naming makes the root key "profile",
    /// which TryGetProfileElement checks first on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly LicenseService _licenseService;
    private readonly IBackupApiClient _apiClient;
    private readonly ILogger _logger = Log.ForContext<LicenseProfileClientService>();
    /// <summary>
    /// Every read and write of _current takes this lock; only the reference swap is locked, while
    /// file I/O runs outside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null means no profile is known; set by disk load, server refresh or persistence, and cleared
    /// only when the license key is blank.
    /// </summary>
    private ClientLicenseProfileDto? _current;

    public LicenseProfileClientService(LicenseService licenseService, IBackupApiClient apiClient)
    {
        _licenseService = licenseService;
        _apiClient = apiClient;
    }

    public ClientLicenseProfileDto? CurrentProfile
    {
        get
        {
            lock (_gate)
                return _current;
        }
    }

    /// <summary>Installer/bootstrap sonrası sunucu erişilemezken <c>ProgramData\License</c> altındaki snapshot ile önbelleği besler.</summary>
    public void EnsureInstallerProgramDataProfileCacheBestEffort(
        InstallerProgramDataLicenseJson snap,
        string resolvedLicenseKey,
        bool mirrorOn,
        bool cloudOn)
    {
        // Loading the disk cache first means a previously cached profile wins over the installer
        // fallback; the fallback is built only if nothing was loaded.
        TryLoadFromDisk();
        lock (_gate)
        {
            if (_current != null)
                return;
        }

        // Persisting makes the fallback the current profile and also writes it to the cache file,
        // so later offline starts find it.
        var profile = BuildInstallerProgramDataFallbackProfile(snap, resolvedLicenseKey, mirrorOn, cloudOn);
        PersistProfileCacheBestEffort(profile);
    }

    private static ClientLicenseProfileDto BuildInstallerProgramDataFallbackProfile(
        InstallerProgramDataLicenseJson snap,
        string resolvedLicenseKey,
        bool mirrorOn,
        bool cloudOn)
    {
        // Parse results are discarded on purpose: an empty or malformed id leaves Guid.Empty,
        // which the profile maps to null for both dealer and customer.
        _ = Guid.TryParse(snap.DealerId, out var dealerGuid);
        _ = Guid.TryParse(snap.CustomerId, out var customerGuid);

        var logoPng = JalriDexEnvironment.SealedBrandingLogoPngPath();
        var appIco = JalriDexEnvironment.SealedBrandingAppIcoPath();
        var (sealedAppDisplay, sealedShortcut, sealedSupport) = TryReadSealedBrandingStrings();

        var brand = ClientBrandingDto.CreateDefault();
        brand.HasDealerProfile = true;
        brand.DealerId = dealerGuid == Guid.Empty ? null : dealerGuid;
        // A blank or missing package id falls back to "default"; otherwise it is trimmed.
        brand.BrandingPackageId = string.IsNullOrWhiteSpace(snap.BrandingPackageId)
            ? "default"
            : snap.BrandingPackageId.Trim();
        brand.DisplayName = sealedAppDisplay;
        brand.AppDisplayName = sealedAppDisplay;
        brand.ShortcutName = sealedShortcut;
        brand.SupportEmail = sealedSupport;
        // Logo and icon paths are set only when the sealed files exist on disk, otherwise left
        // null.
        brand.LogoPath = File.Exists(logoPng) ? logoPng : null;
        brand.IconPath = File.Exists(appIco) ? appIco : null;

        // Fallback values: ClientLimit is the snapshot limit only when positive (null or 0 gives
        // 1, 5 gives 5), usage counters start at zero, the feed is "stable" with beta off, and the
        // status is Active with no end date, starting at activation time or now.
        var profile = new ClientLicenseProfileDto
        {
            LicenseKey = resolvedLicenseKey,
            LicenseKeyMasked = snap.LicenseKeyMasked,
            DealerId = brand.DealerId,
            CustomerId = customerGuid == Guid.Empty ? null : customerGuid,
            CustomerName = snap.CustomerName,
            PackageCode = snap.PackageCode,
            BrandingPackageId = brand.BrandingPackageId,
            IsOfflineActivated = snap.IsOfflineActivated,
            BrandingProfile = brand,
            ClientLimit = snap.ClientLimit is > 0 ? snap.ClientLimit.Value : 1,
            StorageLimitGb = snap.StorageLimitGb,
            MirrorLimitGb = null,
            CloudLimitGb = null,
            UsedClientCount = 0,
            UsedStorageGb = 0,
            UsedMirrorGb = 0,
            StoredUpdateChannel = null,
            ResolvedUpdateFeed = "stable",
            AdminBetaEnabled = false,
            UserBetaOptIn = false,
            EffectiveBetaEnabled = false,
            LicenseStartDate = snap.ActivatedAtUtc ?? DateTime.UtcNow,
            LicenseEndDate = null,
            LicenseStatus = Shared.Contracts.Models.LicenseStatus.Active,
            IsMirrorEnabled = mirrorOn,
            IsCloudEnabled = cloudOn,
            PublicBaseUrl = snap.PublicBaseUrl,
            UpdateBaseUrl = snap.UpdateBaseUrl
        };

        return profile;
    }

    /// <summary><c>appDisplayName</c>, <c>shortcutName</c>, <c>supportEmail</c> — Deploy-ClientLicenseProgramData ile tutarlı.</summary>
    private static (string appDisplay, string shortcut, string? support) TryReadSealedBrandingStrings()
    {
        // Any failure, including unreadable or malformed JSON, yields the same default triple as a
        // missing file.
        try
        {
            var jsonPath = JalriDexEnvironment.SealedBrandingJsonPath();
            if (!File.Exists(jsonPath))
                return ("JalriDex Control Center", "JalriDex Control Center", null);

            using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
            var root = doc.RootElement;
            // A property counts only when it is a JSON string; numbers, null or other kinds are
            // treated as absent.
            var appDisplay = root.TryGetProperty("appDisplayName", out var ad) && ad.ValueKind == JsonValueKind.String
                ? ad.GetString()
                : null;
            var shortcut = root.TryGetProperty("shortcutName", out var sn) && sn.ValueKind == JsonValueKind.String
                ? sn.GetString()
                : null;
            var support = root.TryGetProperty("supportEmail", out var se) && se.ValueKind == JsonValueKind.String
                ? se.GetString()
                : null;
            // Fallback chain: a blank display name becomes the default name, a blank shortcut
            // copies the display name (appDisplayName "X" with no shortcutName gives "X" for
            // both), and a blank support address becomes null.
            appDisplay = string.IsNullOrWhiteSpace(appDisplay) ? "JalriDex Control Center" : appDisplay.Trim();
            shortcut = string.IsNullOrWhiteSpace(shortcut) ? appDisplay : shortcut.Trim();
            return (appDisplay, shortcut, string.IsNullOrWhiteSpace(support) ? null : support.Trim());
        }
        catch
        {
            return ("JalriDex Control Center", "JalriDex Control Center", null);
        }
    }

    /// <summary>Son başarılı sunucu önbelleği (offline / başlangıç).</summary>
    public bool TryLoadFromDisk()
    {
        var path = JalriDexEnvironment.ClientLicenseProfileJsonPath();
        _logger.Information(
            "ControlCenter.License.ProfileTryLoad path={Path} exists={Exists}",
            path,
            File.Exists(path));
        try
        {
            if (!File.Exists(path))
            {
                _logger.Information("ControlCenter.License.TryLoadFromDiskSuccess = false reason=no_file");
                return false;
            }

            var json = File.ReadAllText(path);
            // Lenient reader settings: case-insensitive names, skipped comments, trailing commas,
            // and enums accepted as strings.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };
            options.Converters.Add(new JsonStringEnumConverter());

            // The document is parsed first so only the envelope's profile node is deserialized;
            // the cached timestamp is never read back.
            using var doc = JsonDocument.Parse(json);
            if (!TryGetProfileElement(doc.RootElement, out var profileEl))
            {
                _logger.Warning(
                    "ControlCenter.License.TryLoadFromDiskSuccess = false reason=no_profile_root path={Path}",
                    path);
                return false;
            }

            // A JSON null profile deserializes to null and leaves the current profile untouched.
            var dto = profileEl.Deserialize<ClientLicenseProfileDto>(options);
            if (dto != null)
            {
                lock (_gate)
                {
                    _current = dto;
                }

                _logger.Information(
                    "ControlCenter.License.TryLoadFromDiskSuccess = true profileNull=false path={Path}",
                    path);
                return true;
            }

            _logger.Warning(
                "ControlCenter.License.TryLoadFromDiskSuccess = false reason=profile_null path={Path}",
                path);
        }
        catch (JsonException ex)
        {
            _logger.Warning(
                ex,
                "ControlCenter.License.TryLoadFromDiskSuccess = false reason=json_exception path={Path}",
                path);
            // Only parse failures quarantine the file; I/O and permission errors leave it in place
            // so a later load can retry.
            TryQuarantineCorruptFile(path);
        }
        catch (IOException ex)
        {
            _logger.Warning(
                ex,
                "ControlCenter.License.TryLoadFromDiskSuccess = false reason=io path={Path}",
                path);
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.Warning(
                ex,
                "ControlCenter.License.TryLoadFromDiskSuccess = false reason=unauthorized path={Path}",
                path);
        }
        catch (Exception ex)
        {
            _logger.Warning(
                ex,
                "ControlCenter.License.TryLoadFromDiskSuccess = false reason=unknown path={Path}",
                path);
        }

        // Every failure path returns false without clearing the profile already in memory.
        return false;
    }

    /// <summary><c>profile</c> (önerilen) ve eski <c>Profile</c> zarf anahtarı.</summary>
    private static bool TryGetProfileElement(JsonElement root, out JsonElement profileEl)
    {
        // TryGetProperty matches case-sensitively, so the camelCase key written by this class is
        // tried first, then the PascalCase spelling.
        foreach (var name in new[] { "profile", "Profile" })
        {
            if (root.TryGetProperty(name, out profileEl))
                return true;
        }

        profileEl = default;
        return false;
    }

    private void TryQuarantineCorruptFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            // The backup name carries a UTC timestamp to the second; with overwrite off, a second
            // quarantine within the same second throws and is only logged at debug level.
            var bak = path + ".corrupt." +
                DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".bak";
            File.Move(path, bak, overwrite: false);
            _logger.Information("Bozuk lisans profili karantinaya alındı: {Quarantine}", bak);
        }
        catch (Exception ex)
        {
            _logger.Debug(ex, "Lisans profili karantinaya alınamadı: {Path}", path);
        }
    }

    /// <summary>
    /// Written as {"profile": ..., "cachedAtUtc": ...} through JsonOpts, which is the shape
    /// TryLoadFromDisk expects.
    /// </summary>
    private sealed class LicenseProfileCacheEnvelope
    {
        public ClientLicenseProfileDto? Profile { get; set; }
        public DateTime CachedAtUtc { get; set; }
    }

    public string? GetResolvedUpdateFeed()
    {
        // The feed is trimmed and lowercased, so " Beta " yields "beta"; a missing profile or a
        // blank feed yields null.
        var rf = CurrentProfile?.ResolvedUpdateFeed?.Trim().ToLowerInvariant();
        return !string.IsNullOrEmpty(rf) ? rf : null;
    }

    public bool IsModuleEnabled(string moduleCode)
    {
        var p = CurrentProfile;
        // A missing profile or an empty module list means no restrictions, so every module counts
        // as enabled.
        if (p?.EnabledModules == null || p.EnabledModules.Count == 0)
            return true;
        foreach (var m in p.EnabledModules)
        {
            // The first entry whose code matches case-insensitively decides; a module not listed
            // at all falls through to enabled.
            if (m?.ModuleCode != null && string.Equals(m.ModuleCode, moduleCode, StringComparison.OrdinalIgnoreCase))
                return m.IsEnabled;
        }
        return true;
    }

    /// <summary>Offline veya kısmi dosya — başarısız okuma önbelleği temizlemez; yalnızca ağdan profil dönerse günceller.</summary>
    public async Task RefreshFromServerBestEffortAsync(
        CancellationToken ct = default,
        bool forceRefresh = false)
    {
        // Loading from disk first keeps a usable profile in memory even if the key lookup or
        // network call below fails.
        TryLoadFromDisk();
        try
        {
            var key = await _licenseService.GetCurrentLicenseKeyAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(key))
            {
                // Only the in-memory profile is cleared; the cache file stays, so a later
                // TryLoadFromDisk can bring it back.
                lock (_gate) _current = null;
                return;
            }

            var dto = await _apiClient.GetClientLicenseProfileAsync(key, ct, forceRefresh).ConfigureAwait(false);
            // A null response keeps whatever profile was loaded from disk.
            if (dto == null)
                return;

            lock (_gate)
            {
                _current = dto;
            }

            try
            {
                // The in-memory profile is already updated, so a failed write only loses
                // persistence for the next start.
                Directory.CreateDirectory(JalriDexEnvironment.ProgramDataRoot());
                var envelope = new LicenseProfileCacheEnvelope { Profile = dto, CachedAtUtc = DateTime.UtcNow };
                File.WriteAllText(JalriDexEnvironment.ClientLicenseProfileJsonPath(), JsonSerializer.Serialize(envelope, JsonOpts));
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Lisans profili önbelleği yazılamadı");
            }
        }
        catch (Exception ex)
        {
            // Any failure from the key lookup or API call, including cancellation, is logged at
            // debug level and leaves the current profile as it was.
            _logger.Debug(ex, "Lisans profili sunucudan alınamadı");
        }
    }

    /// <summary>
    /// The in-memory profile is set before the write, so callers see it even if the disk write
    /// fails; the file uses the same envelope format as the server refresh.
    /// </summary>
    public void PersistProfileCacheBestEffort(ClientLicenseProfileDto profile)
    {
        lock (_gate)
        {
            _current = profile;
        }

        try
        {
            Directory.CreateDirectory(JalriDexEnvironment.ProgramDataRoot());
            var envelope = new LicenseProfileCacheEnvelope { Profile = profile, CachedAtUtc = DateTime.UtcNow };
            File.WriteAllText(JalriDexEnvironment.ClientLicenseProfileJsonPath(), JsonSerializer.Serialize(envelope, JsonOpts));
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Lisans profili önbelleği (offline) yazılamadı");
        }
    }
}
