/*
 * Holds the branding currently in use as a profile and local logo path, guarded by one lock. The
 * constructor fills them from disk: the sealed envelope first, then the newest licence cache, then
 * the built-in default. A server refresh looks the branding up by licence key, downloads the logo,
 * writes a cache envelope and then swaps the state through SetCurrent, which updates the text
 * overrides and raises BrandingChanged. Sealing copies the current branding and logo into a locked
 * envelope. From then on, the plain refresh skips the server unless it is forced.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using BackupClient.Core.Services;
using BackupClient.UI.Helpers;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.DTOs;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Licensing;
using Shared.Contracts.Models;

namespace BackupClient.UI.Services;

/// <summary>
/// Bayi markası (ad, logo, renkler, destek bilgileri, metin üzerine yazmaları). Açılışta diskten
/// (mühürlü marka → lisans önbelleği → varsayılan) okunur, sunucudan lisans anahtarıyla yenilenir ve
/// uygun olduğunda ProgramData altında mühürlenir; mühürlü marka oturum yenilemesiyle değişmez.
/// </summary>
public sealed class BrandingService
{
    /// <summary>
    /// Shared by reads and writes of every envelope; case-insensitive names let a file written with
    /// other casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly IBackupApiClient _api;
    private readonly LicenseService _licenseService;
    private readonly UiLanguageService _language;
    private readonly ClientConfiguration _config;
    /// <summary>
    /// Guards _current and _localLogoPath together, so a reader never pairs one branding's profile
    /// with another's logo.
    /// </summary>
    private readonly object _gate = new();
    private ClientBrandingDto _current;
    private string? _localLogoPath;

    public BrandingService(IBackupApiClient api, LicenseService licenseService, UiLanguageService language, ClientConfiguration config)
    {
        _api = api;
        _licenseService = licenseService;
        _language = language;
        _config = config;
        (_current, _localLogoPath) = LoadFromDisk();
        _language.SetBrandingTextOverrides(_current.TranslationOverrides);
    }

    /// <summary>Şu an uygulanan marka; hiç marka yoksa yerleşik varsayılan.</summary>
    public ClientBrandingDto Current
    {
        get
        {
            lock (_gate)
                return _current;
        }
    }

    /// <summary>Marka değiştiğinde; arka plan iş parçacığından da yükselebilir.</summary>
    public event EventHandler? BrandingChanged;

    /// <summary>Kurulumdan çevrimdışı etkinleştirilmiş ve mühürlenmiş kurulum: sunucuya gidilmez.</summary>
    public static bool IsProvisionedSealedInstallerOfflineMode() => LicenseService.IsProvisionedSealedInstallerOfflineMode();

    /// <summary>
    /// Only the sealed file's existence counts as the lock; its contents are not checked here.
    /// </summary>
    public bool IsBrandingLockedOnDisk() => File.Exists(JalriDexEnvironment.SealedBrandingJsonPath());

    /// <summary>
    /// Fetches the branding for the current licence unless it is sealed on disk (or the install is
    /// sealed offline); <paramref name="force"/> refreshes a sealed branding too. Failures are logged.
    /// </summary>
    public async Task RefreshFromServerBestEffortAsync(CancellationToken ct = default, bool force = false)
    {
        // A sealed offline install never reaches the server, not even with force set.
        if (IsProvisionedSealedInstallerOfflineMode())
            return;
        // force only bypasses the disk lock, not the offline check above.
        if (!force && IsBrandingLockedOnDisk())
            return;
        try
        {
            // A false result (no profile from the server) is ignored here; only exceptions are
            // logged.
            await RefreshCoreAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Marka bilgisi sunucudan alınamadı; mevcut marka kullanılıyor.");
        }
    }

    /// <summary>Fetches the branding even when it is sealed; true when the server answered.</summary>
    public async Task<bool> RefreshBrandingFromServerIgnoringDiskLockAsync(CancellationToken ct)
    {
        try
        {
            // Exceptions from the branding lookup or the logo download end up here as false; cache
            // write failures are handled inside RefreshCoreAsync and still count as success.
            return await RefreshCoreAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Marka bilgisi sunucudan alınamadı (kilit yok sayıldı).");
            return false;
        }
    }

    /// <summary>
    /// Seals a dealer branding on disk. A session refresh seals only when nothing is sealed yet or
    /// the sealed logo version is older; an explicit activation always writes the current branding.
    /// </summary>
    public async Task TrySealBrandingIfEligibleAsync(BrandingSealMode mode, CancellationToken ct = default)
    {
        ClientBrandingDto profile;
        string? logo;
        // Snapshot under the lock, then do the file work and awaits outside it; an await cannot
        // sit inside a lock.
        lock (_gate)
        {
            profile = _current;
            logo = _localLogoPath;
        }

        // The default branding, with no dealer profile, is never sealed.
        if (!profile.HasDealerProfile)
            return;

        if (mode == BrandingSealMode.SessionBrandingRefresh)
        {
            // Example: sealed logo version 3 and current version 3 returns early; current version
            // 4 reseals. An unreadable sealed file reads as null and is overwritten.
            var sealedProfile = ReadEnvelope(JalriDexEnvironment.SealedBrandingJsonPath())?.Profile;
            if (sealedProfile is not null && sealedProfile.LogoAssetVersion >= profile.LogoAssetVersion)
                return;
        }

        try
        {
            Directory.CreateDirectory(JalriDexEnvironment.SealedBrandingDirectory());
            string? sealedLogo = null;
            // With no cached logo on disk, the sealed envelope gets a null logo path, and
            // ApplyToWindow then falls back to the embedded icon.
            if (!string.IsNullOrWhiteSpace(logo) && File.Exists(logo))
            {
                sealedLogo = JalriDexEnvironment.SealedBrandingLogoPngPath();
                // The logo is copied into the sealed folder, so the sealed branding does not
                // depend on the cache file staying in place.
                File.Copy(logo, sealedLogo, overwrite: true);
            }

            var envelope = new BrandingCacheEnvelope
            {
                Profile = profile,
                LocalLogoPath = sealedLogo,
                CachedAtUtc = DateTime.UtcNow,
                BrandingLocked = true,
                LicenseKeyHashPrefix = await TryGetLicenseHashPrefixAsync().ConfigureAwait(false),
                BoundDealerId = profile.DealerId
            };
            // Written in place rather than through a temp file; any failure, including
            // cancellation, is only logged.
            await File.WriteAllTextAsync(JalriDexEnvironment.SealedBrandingJsonPath(), JsonSerializer.Serialize(envelope, JsonOptions), ct)
                .ConfigureAwait(false);
            Log.Information("Marka mühürlendi ({Mode}): {Name}", mode, profile.AppDisplayName);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Marka mühürlenemedi ({Mode}).", mode);
        }
    }

    public Task SealBrandingAfterSuccessfulActivationAsync(CancellationToken ct) =>
        TrySealBrandingIfEligibleAsync(BrandingSealMode.ExplicitActivation, ct);

    /// <summary>Sets the window icon and any <c>ImgBrandingLogo</c> image to the brand logo and applies the brand colours.</summary>
    public void ApplyToWindow(Window window)
    {
        ClientBrandingDto profile;
        string? logoPath;
        lock (_gate)
        {
            profile = _current;
            logoPath = _localLogoPath;
        }

        System.Windows.Media.ImageSource? logo = null;
        // If the logo fails to load, the embedded icon is used; if that is null too, the window
        // keeps its current icon.
        if (!string.IsNullOrWhiteSpace(logoPath) && SafeBitmapLoader.TryLoadBitmapSource(logoPath, out var branded))
            logo = branded;
        logo ??= AbBackupEmbeddedBrandingAssets.TryGetWindowIcon();

        if (logo is not null)
        {
            window.Icon = logo;
            // Only windows that declare an element named ImgBrandingLogo get the image.
            if (window.FindName("ImgBrandingLogo") is Image image)
                image.Source = logo;
        }

        // Brand colours are applied only for a dealer profile; the default branding leaves the
        // theme colours as they are.
        if (profile.HasDealerProfile)
            ThemeManager.ApplyBrandColorHints(_config, profile.PrimaryColor, profile.SecondaryColor);
    }

    /// <summary>Asks the server for the licence's branding; false when there is no answer.</summary>
    private async Task<bool> RefreshCoreAsync(CancellationToken ct)
    {
        // A missing key becomes an empty string, and the server is still asked with it.
        var key = (await _licenseService.GetCurrentLicenseKeyAsync().ConfigureAwait(false) ?? string.Empty).Trim();
        var profile = await _api.GetClientBrandingAsync(key, ct).ConfigureAwait(false);
        if (profile is null)
            return false;

        string? logoPath = null;
        // The file name carries the version, e.g. logo-v7.png, so each logo version gets its own
        // file in the cache folder.
        if (profile.LogoAssetVersion > 0 && key.Length > 0)
        {
            var bytes = await _api.DownloadClientBrandingLogoAsync(key, profile.LogoAssetVersion, ct).ConfigureAwait(false);
            // An empty or missing download leaves logoPath null, so the new branding has no local
            // logo even if an older file exists.
            if (bytes is { Length: > 0 })
            {
                Directory.CreateDirectory(JalriDexEnvironment.ClientBrandingLogoCacheDirectory());
                logoPath = Path.Combine(JalriDexEnvironment.ClientBrandingLogoCacheDirectory(), $"logo-v{profile.LogoAssetVersion}.png");
                await File.WriteAllBytesAsync(logoPath, bytes, ct).ConfigureAwait(false);
            }
        }

        var hashPrefix = key.Length > 0 ? LicenseKeyIdentifiers.HashPrefix16(key) : null;
        var envelope = new BrandingCacheEnvelope
        {
            Profile = profile,
            LocalLogoPath = logoPath,
            CachedAtUtc = DateTime.UtcNow,
            LicenseKeyHashPrefix = hashPrefix,
            BoundDealerId = profile.DealerId
        };
        // Each licence gets its own cache file, chosen by hash prefix; without a key, one shared
        // unlicensed path is used.
        var cachePath = hashPrefix is null
            ? JalriDexEnvironment.ClientBrandingJsonPathUnlicensed()
            : JalriDexEnvironment.ClientBrandingJsonPathForLicense(hashPrefix);
        // A failed cache write does not stop the new branding from taking effect below.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            await File.WriteAllTextAsync(cachePath, JsonSerializer.Serialize(envelope, JsonOptions), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Marka önbelleği yazılamadı: {Path}", cachePath);
        }

        // After ConfigureAwait(false) this can run on a pool thread, which is why BrandingChanged
        // may fire off the UI thread.
        SetCurrent(profile, logoPath);
        return true;
    }

    private void SetCurrent(ClientBrandingDto profile, string? logoPath)
    {
        lock (_gate)
        {
            _current = profile;
            _localLogoPath = logoPath;
        }

        // Cleared so the embedded assets are loaded again for the new branding.
        AbBackupEmbeddedBrandingAssets.InvalidateCache();
        _language.SetBrandingTextOverrides(profile.TranslationOverrides);
        // Raised after the lock is released, so handlers may read Current without contending.
        BrandingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sealed branding first, then the newest licence cache, then the built-in default.</summary>
    private static (ClientBrandingDto Profile, string? LogoPath) LoadFromDisk()
    {
        var sealedEnvelope = ReadEnvelope(JalriDexEnvironment.SealedBrandingJsonPath());
        // A sealed branding wins even when a licence cache is newer.
        if (sealedEnvelope?.Profile is not null)
            return (sealedEnvelope.Profile, sealedEnvelope.LocalLogoPath);

        var cacheRoot = Path.Combine(JalriDexEnvironment.AppDataRoamingRoot(), "Cache", "Branding");
        try
        {
            if (Directory.Exists(cacheRoot))
            {
                // Scans every subfolder for files named branding.json and keeps the one with the
                // latest CachedAtUtc; files that cannot be read or have no profile drop out as
                // null.
                var newest = Directory.EnumerateFiles(cacheRoot, "branding.json", SearchOption.AllDirectories)
                    .Select(ReadEnvelope)
                    .Where(e => e?.Profile is not null)
                    .OrderByDescending(e => e!.CachedAtUtc)
                    .FirstOrDefault();
                if (newest is not null)
                    return (newest.Profile!, newest.LocalLogoPath);
            }
        }
        catch (Exception ex)
        {
            // Scan errors are only debug-logged, and loading falls through to the default.
            Log.Debug(ex, "Marka önbelleği taranamadı: {Path}", cacheRoot);
        }

        return (ClientBrandingDto.CreateDefault(), null);
    }

    private static BrandingCacheEnvelope? ReadEnvelope(string path)
    {
        try
        {
            // A missing file and malformed JSON both come back as null, so callers treat them
            // alike.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<BrandingCacheEnvelope>(File.ReadAllText(path), JsonOptions)
                : null;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Marka dosyası okunamadı: {Path}", path);
            return null;
        }
    }

    private async Task<string?> TryGetLicenseHashPrefixAsync()
    {
        // The key is trimmed the same way as in RefreshCoreAsync, so the sealed prefix matches the
        // one used to name the licence cache.
        var key = (await _licenseService.GetCurrentLicenseKeyAsync().ConfigureAwait(false) ?? string.Empty).Trim();
        return key.Length > 0 ? LicenseKeyIdentifiers.HashPrefix16(key) : null;
    }
}
