using JalriDex.ControlCenter.Helpers;
using Serilog;
using Shared.Contracts.Models;

namespace BackupClient.UI.Services;

/// <summary>
/// Control Center dil paketinin disk önbelleğini denetler ve geçerli dili sunucuyla eşitler.
/// Paket <see cref="LanguageTranslationDiskCache"/> içinde, eşitleme <see cref="UiLanguageService"/> üzerinden yapılır.
/// </summary>
public sealed class ControlCenterLocalizationService
{
    private readonly UiLanguageService _language;
    private readonly ClientConfiguration _config;

    public ControlCenterLocalizationService(UiLanguageService language, ClientConfiguration config)
    {
        _language = language;
        _config = config;
    }

    /// <summary>
    /// The language's disk pack reads as a translation object holding at least the configured
    /// minimum number of keys; a missing, corrupt or short pack is not valid.
    /// </summary>
    public bool IsPackageObjectValid(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return false;
        }

        var read = LanguageTranslationDiskCache
            .TryLoadTranslationsAsync(languageCode.Trim(), _config.Localization?.MinimumTranslationKeysForValidCache)
            .GetAwaiter()
            .GetResult();
        return read.SkipServerBecauseOfValidCache;
    }

    /// <summary>
    /// Reloads the current language with a server sync; without <paramref name="force"/> a valid
    /// disk pack is kept and the server is not asked. Failures are logged and give false.
    /// </summary>
    public async Task<bool> TryServerSyncAsync(bool force, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            await _language.SetLanguageAsync(_config, _language.CurrentLanguageCode, tryServerSync: true, persist: false, forceServerRefresh: force).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Dil paketi sunucu eşitlemesi başarısız (dil={LanguageCode})", _language.CurrentLanguageCode);
            return false;
        }
    }
}
