/*
 * Reads and removes a license key that setup leaves in an HKLM registry value. Both methods
 * swallow every exception, so callers get null or no effect rather than an error.
 */
using Microsoft.Win32;

namespace BackupClient.Core.Installation;

/// <summary>
/// Kurulum sırasında kayıt defterine bırakılan bekleyen lisans anahtarını okur ve temizler.
/// </summary>
public static class InstallerPendingLicenseReader
{
    private const string RegistryPath = @"SOFTWARE\MimeVik\JalriDex";
    private const string PendingValueName = "PendingInstallLicenseKey";

    public static string? TryReadPendingLicenseKey()
    {
        try
        {
            // The key is opened read-only. A missing key yields null through the null-conditional
            // call below.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryPath, false);
            var value = key?.GetValue(PendingValueName) as string;
            // Non-string values, missing values and blank strings all yield null.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch
        {
            return null;
        }
    }

    public static void TryClearPendingLicenseKey()
    {
        try
        {
            // Write access is needed to delete the value. Passing false means a value that is
            // already gone does not throw.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryPath, true);
            key?.DeleteValue(PendingValueName, false);
        }
        catch
        {
            // kayıt silinemezse sessizce geç
        }
    }
}
