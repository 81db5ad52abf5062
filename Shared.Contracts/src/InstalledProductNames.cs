namespace Shared.Contracts;

/// <summary>
/// Canonical on-disk / SCM names for installed products.
/// New work must use JalriDex* names; legacy names remain only for migration, discovery, and uninstall cleanup.
/// </summary>
public static class InstalledProductNames
{
    /// <summary>Default product folder under each Program Files hive (native x64, WOW, etc.).</summary>
    public const string ProgramFilesProductFolderName = "JalriDex";

    /// <summary>Historical product folder next to a Program Files install (migration / discovery).</summary>
    public const string LegacyProgramFilesProductFolderName = "Backup";

    /// <summary>Historical product folder used before the product rename; discovery only.</summary>
    public const string LegacyProgramFilesProductFolderNameBackupPlatform = "BackupPlatform";

    /// <summary>Control Center executable.</summary>
    public const string ControlCenterExeFileName = "JalriDex.ControlCenter.exe";

    /// <summary>Historical Control Center executable name.</summary>
    public const string LegacyControlCenterExeFileName = "Backup.ControlCenter.exe";

    /// <summary>Transitional Control Center executable name; never primary.</summary>
    public const string LegacyControlCenterExeFileNameBackupPlatform = "BackupPlatform.ControlCenter.exe";

    /// <summary>Standalone Recovery Updater shipped in Control Center package.</summary>
    public const string RecoveryUpdaterExeFileName = "JalriDex.RecoveryUpdater.exe";

    /// <summary>Historical Recovery Updater name.</summary>
    public const string LegacyRecoveryUpdaterExeFileName = "Backup.RecoveryUpdater.exe";

    /// <summary>Transitional Recovery Updater name.</summary>
    public const string LegacyRecoveryUpdaterExeFileNameBackupPlatform = "BackupPlatform.RecoveryUpdater.exe";

    /// <summary>Remote Agent service EXE.</summary>
    public const string RemoteAgentServiceExeFileName = "JalriDex.RemoteAgent.Service.exe";

    /// <summary>Historical SQL Client service EXE; Program Files candidates only.</summary>
    public const string LegacyRemoteAgentServiceExeFileName = "JALRIDEX_SQL_Client.Service.exe";

    /// <summary>Transitional Remote Agent service EXE; Program Files discovery only.</summary>
    public const string AlternateRemoteAgentServiceExeFileName = "Backup.RemoteAgent.Service.exe";

    /// <summary>SQL Client service EXE without a product prefix; Program Files candidates only.</summary>
    public const string SqlClientServiceExeNoSuffixFileName = "SQLClient.Service.exe";

    /// <summary>Remote Agent settings UI EXE.</summary>
    public const string RemoteAgentSettingsExeFileName = "JalriDex.RemoteAgent.Settings.exe";

    /// <summary>Historical settings UI EXE; legacy candidates only.</summary>
    public const string LegacyRemoteAgentSettingsExeFileName = "BackupPlatform.SQLClient.Settings.exe";

    /// <summary>Optional manual Remote Agent updater.</summary>
    public const string RemoteAgentManualUpdaterExeFileName = "JalriDex-RemoteAgent-Updater.exe";

    /// <summary>Historical Remote Agent updater name.</summary>
    public const string LegacyRemoteAgentManualUpdaterExeFileName = "BackupPlatform-RemoteAgent-Updater.exe";

    /// <summary>Remote Agent MSI or setup EXE asset prefix.</summary>
    public const string RemoteAgentSetupMsiPublishedPrefix = "JalriDex-RemoteAgent-Setup";

    /// <summary>Recovery Updater MSI asset prefix.</summary>
    public const string RecoveryUpdaterSetupMsiPublishedPrefix = "JalriDex-RecoveryUpdater-Setup";

    /// <summary>Control Center setup bundle asset prefix.</summary>
    public const string ControlCenterSetupBundlePublishedPrefix = "JalriDex-ControlCenter-Setup";

    /// <summary>Recovery Updater folder inside <see cref="ProgramFilesProductFolderName"/>.</summary>
    public const string RecoveryUpdaterProgramFilesSubfolderName = "Recovery Updater";

    /// <summary>
    /// Subfolder names inside the product folder for the service and uninstall helper.
    /// </summary>
    public const string ServiceProgramFilesSubfolderName = "Service";

    public const string UninstallProgramFilesSubfolderName = "Uninstall";

    /// <summary>Backup client Windows service executable.</summary>
    public const string ServiceExeFileName = "BackupClient.Service.exe";

    /// <summary>Optional uninstall/helper EXE.</summary>
    public const string UninstallExeFileName = "Backup.Uninstall.exe";

    /// <summary>Historical standalone Recovery Updater folder name (discovery only).</summary>
    public const string LegacyRecoveryUpdaterStandaloneFolderName =
        "AJalriDex Control Center Recovery Updater";

    /// <summary>Control Center background service SCM name.</summary>
    public const string ControlCenterWindowsServiceName = "JalriDexControlCenterService";

    /// <summary>Historical Control Center SCM service name (migration / stop-remove old installs).</summary>
    public const string LegacyControlCenterWindowsServiceName = "BackupControlCenterService";

    /// <summary>Older MSI service internal name; legacy teardown only.</summary>
    public const string LegacyControlCenterWindowsServiceInternalName2 = "JalriDex Service";

    /// <summary>Display-name match for previous Control Center registrations.</summary>
    public const string LegacyControlCenterWindowsServiceDisplayLookup = "AJalriDex Control Center Service";

    /// <summary>Remote Agent host service SCM name.</summary>
    public const string RemoteAgentWindowsServiceName = "JalriDexRemoteAgentService";

    /// <summary>Transitional Remote Agent host service SCM name; teardown and migration only.</summary>
    public const string LegacyRemoteAgentWindowsServiceName = "BackupPlatformRemoteAgentService";

    /// <summary>All Program Files install roots (x86 first, then native), current and legacy product folders.</summary>
    public static IEnumerable<(string ProgramFilesRoot, string ProductFolderName)> EnumerateProgramFilesRootBases()
    {
        // Order matters: x86 before native, and current before legacy folders, so "first match"
        // finders prefer current installs.
        foreach (var useX86 in new[] { true, false })
        {
            var pf = Environment.GetFolderPath(
                useX86 ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
            // Each Program Files root is paired with all three product folder names, giving six
            // bases in total.
            yield return (pf, ProgramFilesProductFolderName);
            yield return (pf, LegacyProgramFilesProductFolderName);
            yield return (pf, LegacyProgramFilesProductFolderNameBackupPlatform);
        }
    }

    /// <summary>Remote Agent service EXE (current name plus legacy candidate paths).</summary>
    public static IEnumerable<string> EnumerateRemoteAgentServiceExeCandidates()
    {
        // Yields every candidate without checking existence; callers must test the files
        // themselves.
        foreach (var (pf, prod) in EnumerateProgramFilesRootBases())
        {
            var root = Path.Combine(pf, prod);
            // The current name comes first so it wins when several files exist in one root.
            yield return Path.Combine(root, RemoteAgentServiceExeFileName);
            yield return Path.Combine(root, LegacyRemoteAgentServiceExeFileName);
            yield return Path.Combine(root, AlternateRemoteAgentServiceExeFileName);
            yield return Path.Combine(root, SqlClientServiceExeNoSuffixFileName);
        }
    }

    /// <summary>Remote Agent updater next to the service EXE.</summary>
    public static IEnumerable<string> EnumerateRemoteAgentUpdaterExeCandidates()
    {
        foreach (var (pf, prod) in EnumerateProgramFilesRootBases())
        {
            var root = Path.Combine(pf, prod);
            yield return Path.Combine(root, RemoteAgentManualUpdaterExeFileName);
            yield return Path.Combine(root, LegacyRemoteAgentManualUpdaterExeFileName);
        }
    }

    /// <summary>Control Center process executable when installed under Program Files (covers 64-bit &amp; WOW32).</summary>
    public static IEnumerable<string> EnumerateControlCenterExeCandidates()
    {
        foreach (var (pf, prod) in EnumerateProgramFilesRootBases())
        {
            var root = Path.Combine(pf, prod);
            yield return Path.Combine(root, ControlCenterExeFileName);
            // The BackupPlatform name is listed before the older Backup name.
            yield return Path.Combine(root, LegacyControlCenterExeFileNameBackupPlatform);
            yield return Path.Combine(root, LegacyControlCenterExeFileName);
        }
    }

    /// <summary>Legacy SQL_Client_Settings.json locations under Program Files install roots.</summary>
    public static IEnumerable<string> EnumerateSqlClientSettingsJsonInProgramFiles()
    {
        foreach (var (pf, prod) in EnumerateProgramFilesRootBases())
        {
            var root = Path.Combine(pf, prod);
            // Both the flat and SQLClient-subfolder layouts are probed under each root.
            yield return Path.Combine(root, "SQL_Client_Settings.json");
            yield return Path.Combine(root, "SQLClient", "SQL_Client_Settings.json");
        }
    }

    /// <summary>Control Center SCM service names in the order they are stopped.</summary>
    public static readonly string[] ControlCenterWindowsServiceStopOrder =
    {
        ControlCenterWindowsServiceName,
        "BackupPlatformControlCenterService",
        LegacyControlCenterWindowsServiceName,
        LegacyControlCenterWindowsServiceInternalName2,
        "JalriDex Service",
        LegacyControlCenterWindowsServiceDisplayLookup
    };
}
