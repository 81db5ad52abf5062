using JalriDex.UninstallForceCleanup;

namespace BackupClient.Uninstall;

/// <summary>
/// Thin wrapper so the launcher resolves the product code the same way as the force-cleanup
/// library.
/// </summary>
internal static class InstallInfoReader
{
    /// <summary>InstallRoot/install_info.json — MSI ile aynı ürün kodu (süslü parantezli, büyük harf trim).</summary>
    internal static string? TryReadProductCodeWithBraces() =>
        MsiProductCodeDiscovery.TryReadProductCodeFromInstallInfoJson();
}
