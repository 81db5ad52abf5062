using System;

namespace JalriDex.UninstallForceCleanup;

/// <summary>
/// Options selecting which forced uninstall cleanup steps run.
/// </summary>
public sealed record UninstallForceCleanupOptions(
    bool PurgeProgramData = true,
    bool PurgeUserProfileFolders = true,
    bool RemoveInstallFolders = true,
    bool RemoveServices = true,
    bool KillNamedProcesses = true,
    bool TryQuietMsiexecPerGuid = true,
    bool RemoveScheduledTasks = true,
    bool CleanupInstallerProductsCache = true,
    bool KillListenersOnPorts = true,
    bool RemoveBackupPlatformRegistryTrees = true,
    Action<string>? Log = null
);
