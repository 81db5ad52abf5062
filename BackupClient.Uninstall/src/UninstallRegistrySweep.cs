using BackupClient.Core.Win32;
using JalriDex.UninstallForceCleanup;
using Microsoft.Win32;
using Shared.Contracts;

namespace BackupClient.Uninstall;

/// <summary>
/// msiexec sonucundan bağımsız olarak «Programlar ve Özellikler» satırlarını ve Windows Installer ürün
/// kayıtlarını temizler; böylece başarısız bir kaldırmadan sonra da eski kayıt kalmaz.
/// </summary>
internal static class UninstallRegistrySweep
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Manufacturer = "MimeVik";

    /// <summary>Our ARP rows in HKLM (both views) and HKCU: MSI rows, bundle rows and legacy names.</summary>
    public static void RemoveOurProductUninstallRegistryEntries(Action<string> log)
    {
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(UninstallPath, writable: true);
                if (uninstall == null)
                    continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using (var sk = uninstall.OpenSubKey(name))
                    {
                        if (sk == null || !IsOurUninstallRow(sk))
                            continue;
                    }

                    uninstall.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
                    log($"Programlar listesi kaydı silindi: {hive}\\{UninstallPath}\\{name} ({view})");
                }
            }
            catch (Exception ex)
            {
                log($"Programlar listesi taranamadı ({hive}, {view}): {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Windows Installer product registrations (<c>Installer\Products</c>, features and per-SID <c>UserData</c>)
    /// whose product name is ours, so a failed msiexec does not block the next install. The forced
    /// cleanup's own installer-cache step.
    /// </summary>
    public static void RemoveOurProductInstallerProductsEntries(Action<string> log) =>
        UninstallForceCleanup.CleanupInstallerProductsCache(log);

    private static bool IsOurUninstallRow(RegistryKey sk)
    {
        // Bundles store BundleUpgradeCode as REG_MULTI_SZ of braced GUIDs.
        var upgrades = sk.GetValue("BundleUpgradeCode") switch
        {
            string s => new[] { s },
            string[] a => a,
            _ => Array.Empty<string>(),
        };
        if (upgrades.Any(u => u.Trim().Trim('{', '}').Equals(ArpRegistrySync.ControlCenterBundleUpgradeCode, StringComparison.OrdinalIgnoreCase)))
            return true;

        // Same publisher rule as the product-code discovery: a row without publisher is judged by its name.
        var publisher = ((sk.GetValue("Publisher") as string) ?? "").Trim();
        if (publisher.Length > 0 && !publisher.Equals(Manufacturer, StringComparison.OrdinalIgnoreCase))
            return false;
        return IsOurName(sk.GetValue("DisplayName") as string);
    }

    private static bool IsOurName(string? name) =>
        name != null && name.Contains(TechnicalProductIdentity.TechnicalProductName, StringComparison.OrdinalIgnoreCase);
}
