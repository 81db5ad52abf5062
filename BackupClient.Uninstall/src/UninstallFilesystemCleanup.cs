using System.Text;
using Shared.Contracts;

namespace BackupClient.Uninstall;

/// <summary>Ürün veri kökü ve kısayolların dosya sistemi temizliği; her hata günlüğe yazılır, kaldırma sürer.</summary>
internal static class UninstallFilesystemCleanup
{
    /// <summary><c>%ProgramData%\JalriDex</c> with everything below it (configuration, license, logs, state).</summary>
    public static void PurgeEntireProgramDatjalriDexPlatformRoot() =>
        DeleteDirectory(JalriDexEnvironment.ProgramDataRoot());

    /// <summary>All-users Start Menu folder the installer created (<c>%ProgramData%\Microsoft\Windows\Start Menu\Programs</c>).</summary>
    public static void RemoveProgramDataStartMenuShortcutFolder()
    {
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        if (string.IsNullOrWhiteSpace(programs))
            return;
        DeleteDirectory(Path.Combine(programs, InstalledProductNames.ProgramFilesProductFolderName));
        DeleteDirectory(Path.Combine(programs, InstalledBackupUninstallLauncher.MsiDisplayName));
    }

    /// <summary>
    /// Public desktop <c>.lnk</c> files named after the product or pointing at a Control Center executable.
    /// </summary>
    public static void RemovePublicDesktopControlCenterShortcuts()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
            return;

        string[] exeNames =
        {
            InstalledProductNames.ControlCenterExeFileName,
            InstalledProductNames.LegacyControlCenterExeFileNameBackupPlatform,
            InstalledProductNames.LegacyControlCenterExeFileName,
        };
        foreach (var lnk in Directory.EnumerateFiles(desktop, "*.lnk"))
        {
            try
            {
                var ours = Path.GetFileName(lnk).Contains(TechnicalProductIdentity.TechnicalProductName, StringComparison.OrdinalIgnoreCase);
                if (!ours)
                {
                    // A shell link stores its target path both as ANSI (link info) and UTF-16 (string data, at
                    // any byte offset, so both alignments are decoded).
                    var bytes = File.ReadAllBytes(lnk);
                    var ansi = Encoding.Latin1.GetString(bytes);
                    var utf16 = Encoding.Unicode.GetString(bytes) + "\n" + Encoding.Unicode.GetString(bytes, 1, Math.Max(0, bytes.Length - 1));
                    ours = exeNames.Any(n => ansi.Contains(n, StringComparison.OrdinalIgnoreCase)
                                             || utf16.Contains(n, StringComparison.OrdinalIgnoreCase));
                }

                if (!ours)
                    continue;
                File.Delete(lnk);
                UninstallRunLog.Info("Masaüstü kısayolu silindi: " + lnk);
            }
            catch (Exception ex)
            {
                UninstallRunLog.Warning("Masaüstü kısayolu silinemedi: " + lnk, ex);
            }
        }
    }

    private static void DeleteDirectory(string dir)
    {
        try
        {
            if (!Directory.Exists(dir))
                return;
            Directory.Delete(dir, recursive: true);
            UninstallRunLog.Info("Klasör silindi: " + dir);
        }
        catch (Exception ex)
        {
            UninstallRunLog.Warning("Klasör silinemedi: " + dir, ex);
        }
    }
}
