/*
 * Loads the branding images shown in the UI, trying the packed application resource first and then
 * image files probed around the application's base directory. The sidebar logo is kept in a static
 * cache after its first successful load until InvalidateCache clears it, while the window icon is
 * looked up again on every call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BackupClient.Core.Branding;

namespace BackupClient.UI.Helpers;

/// <summary>
/// Embedded resource marka görselleri.
/// Öncelik: pack URI → derleme / çıktı dizini yedekleri (<see cref="ClientBrandingAssetPaths.GetDefaultLogoImageProbePaths"/>).
/// </summary>
public static class AbBackupEmbeddedBrandingAssets
{
    private static ImageSource? _cachedLogo;

    public static ImageSource? TryGetSidebarLogo()
    {
        // Only a successful load is cached, so while no image can be found every call probes the
        // pack resource and all file paths again.
        if (_cachedLogo is not null)
            return _cachedLogo;

        if (SafeBitmapLoader.TryLoadBitmapSource("pack://application:,,,/Assets/SelbeNex.png", out var pack))
        {
            _cachedLogo = pack;
            return _cachedLogo;
        }

        var baseDir = AppContext.BaseDirectory;
        foreach (var path in ClientBrandingAssetPaths.GetDefaultLogoImageProbePaths(baseDir))
        {
            if (SafeBitmapLoader.TryLoadBitmapSource(path, out var file))
            {
                _cachedLogo = file;
                return _cachedLogo;
            }
        }

        return null;
    }

    /// <summary>
    /// Pencere simgesi: önce PNG (şeffaf arka plan), sonra ICO çok boyutlu yedek.
    /// pack:// yalnızca UI iş parçacığındayken denenir — arka plan iş parçacığında Application.Current null dönebilir.
    /// </summary>
    public static ImageSource? TryGetWindowIcon()
    {
        // Returns null only when an application exists and the caller is off its dispatcher
        // thread; with no Application.Current the comparison yields null, not false, so probing
        // continues.
        if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == false)
            return null;

        if (SafeBitmapLoader.TryLoadBitmapSource("pack://application:,,,/Assets/SelbeNex.png", out var png))
            return png;

        var baseDir = AppContext.BaseDirectory;
        foreach (var path in ClientBrandingAssetPaths.GetDefaultLogoImageProbePaths(baseDir))
        {
            if (SafeBitmapLoader.TryLoadBitmapSource(path, out var img))
                return img;
        }

        // The ICO fallbacks come last, after every PNG source has failed.
        var ico = ClientBrandingAssetPaths.TryResolveBundledSelbenexIco(baseDir);
        if (!string.IsNullOrEmpty(ico) && SafeBitmapLoader.TryLoadBitmapSource(ico, out var iconSrc))
            return iconSrc;

        if (SafeBitmapLoader.TryLoadBitmapSource("pack://application:,,,/Assets/SelbeNex.ico", out var packIco))
            return packIco;

        return null;
    }

    public static void InvalidateCache() => _cachedLogo = null;
}
