using System;
using System.IO;
using Shared.Contracts;
using Shared.Win32Icons;

namespace BackupClient.Core.Win32;

/// <summary>Icon helpers for install payload executables — patching distributed installer/service/uninstall PE corrupts single-file apphosts, so no PE icon patch is applied.</summary>
public static class ExecutableIconResources
{
    /// <summary>
    /// The parameters are accepted but unused. The method only logs when a sink is given.
    /// </summary>
    public static void TrySyncInstallFolderExes(string installFolder, string icoPath, Action<string>? log = null)
    {
        // POST-SEAL PE PATCH HAZARD — deliberately disabled product rule:
        // Patching distributed .exe corrupts native single-file AppHosts (bundle tail); do not revive silently.
        if (log != null)
            log("[ExeIcon.Sync] skipped: install payload PE icon patch disabled");
    }

    /// <summary>Productizzati self-contained single-file / payload noto — mai patch PE wholesale (footer/bundle tail corrotta).</summary>
    public static bool MustNotPatchInstallPayloadExe(string exePath)
    {
        // Empty input counts as "must not patch", so unknown or blank paths are never treated as
        // patchable.
        if (string.IsNullOrWhiteSpace(exePath))
            return true;
        var fileName = Path.GetFileName(exePath);
        if (string.IsNullOrEmpty(fileName))
            return true;

        // Only file names are compared, not folders, so a file with the same name in any location
        // is protected.
        foreach (var candidate in InstalledProductNames.EnumerateControlCenterExeCandidates())
        {
            if (string.Equals(Path.GetFileName(candidate), fileName, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        if (string.Equals(fileName, "BackupClient.Service.exe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "Backup.Uninstall.exe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "JalriDex.RecoveryUpdater.exe", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "Backup.RecoveryUpdater.exe", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // As a last check, a file not named above is still protected if it carries a .NET
        // single-file bundle tail.
        return PeIconResourcePatcher.HasNetSingleFileBundleTail(exePath);
    }

    /// <summary>Post-check: il payload single-file deve restare invariato dopo scritture PE (best-effort).</summary>
    public static bool VerifySingleFilePayloadIntact(string exePath, byte[] tailBefore) =>
        PeIconResourcePatcher.VerifySingleFilePayloadIntact(exePath, tailBefore);

    public static void NotifyShellIconsChanged()
    {
        PeIconResourcePatcher.NotifyShellIconsChanged();
    }

    /// <summary>Self-contained .NET single-file apphost — non patchare il PE (corruzione aggressiva).</summary>
    public static bool IsProbablyNetSingleFileBundle(string exePath) =>
        PeIconResourcePatcher.HasNetSingleFileBundleTail(exePath);
}
