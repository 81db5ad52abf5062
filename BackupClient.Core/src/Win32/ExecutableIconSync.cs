using System;
using System.IO;
using Shared.Contracts;

namespace BackupClient.Core.Win32;

/// <summary>Sincronizza l'identità icona dalla source <c>app.ico</c> ai percorsi di installazione validi senza corrompere bundle .NET apphost.</summary>
public static class ExecutableIconSync
{
    /// <summary>
    /// The result is a fixed location under ProgramData. It does not depend on the user or the
    /// install folder.
    /// </summary>
    public static string ResolveSealedAppIcoPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JalriDex", "Branding", "sealed", "app.ico");

    /// <summary>Allinea la cartella installazione tecnica e ARP (nessun patch PE dei PAYLOAD — vedi <see cref="ExecutableIconResources"/>).</summary>
    public static void TrySyncFromSealedAppIco(Action<string>? log = null)
    {
        var ico = ResolveSealedAppIcoPath();
        if (!File.Exists(ico))
        {
            log?.Invoke("[ExeIcon.Sync] skipped: sealed app.ico missing");
            return;
        }

        // The x86 Program Files root is tried first, and the native one is used only when that
        // folder is missing. If neither exists, the folder step is skipped but ARP is still
        // synced.
        var installFolder = TechnicalProductPathResolver.PreferredProgramFilesInstallRoot(preferX86: true);
        if (!Directory.Exists(installFolder))
            installFolder = TechnicalProductPathResolver.PreferredProgramFilesInstallRoot(preferX86: false);
        if (Directory.Exists(installFolder))
            ExecutableIconResources.TrySyncInstallFolderExes(installFolder, ico, log);

        ArpRegistrySync.TrySyncFromSealedAppIco(log);
        // Shell icons are refreshed last, after the registry writes, so Explorer picks up the new
        // DisplayIcon values.
        ExecutableIconResources.NotifyShellIconsChanged();
    }
}
