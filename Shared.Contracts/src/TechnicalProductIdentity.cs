namespace Shared.Contracts;

/// <summary>
/// Shared, non-customer technical identity strings used by client/installer paths and service names.
/// This is intentionally limited to non-branding contract identifiers.
/// </summary>
public static class TechnicalProductIdentity
{
    /// <summary>
    /// Install, ProgramData and AppData folders share this name; changing one separately breaks
    /// detection between them.
    /// </summary>
    public const string TechnicalProductName = "JalriDex";

    /// <summary>Primary client install folder name under Program Files.</summary>
    public const string InstallFolderName = "JalriDex";

    /// <summary>Legacy install folder name (kept for migration/detection and uninstall compatibility).</summary>
    public const string LegacyInstallFolderName = "Backup";

    /// <summary>Older BP MSI bundle folder under Program Files (pre <c>Backup</c>); migration/uninstall compatibility.</summary>
    public const string LegacyInstallFolderNameBackupPlatform = "BackupPlatform";

    /// <summary>Machine-wide data folder under ProgramData.</summary>
    public const string ProgramDataFolderName = "JalriDex";

    /// <summary>Per-user AppData folder name for local/CC-managed data.</summary>
    public const string AppDataFolderName = "JalriDex";

    /// <summary>Windows Service name for Control Center background service.</summary>
    public const string ControlCenterWindowsServiceName = "JalriDexControlCenterService";

    /// <summary>Older service name for migration/uninstall detection.</summary>
    public const string LegacyControlCenterWindowsServiceName = "BackupControlCenterService";

    /// <summary>BP-era Control Center service id (shorter than <c>AdminCenter</c> optics); migration compatibility.</summary>
    public const string LegacyControlCenterWindowsServiceNameBp = "BackupPlatformControlCenterService";

    /// <summary>Very old branding-era short service name; migration compatibility.</summary>
    public const string LegacyControlCenterWindowsServiceNameAbShort = "JalriDex Service";

    /// <summary>Installer support registry root (current JalriDex root).</summary>
    public const string InstallerRegistryKey = @"SOFTWARE\MimeVik\JalriDex";

    /// <summary>Legacy installer registry root kept for migration/uninstall compatibility (c=1).</summary>
    public const string LegacyInstallerRegistryKey = @"Software\MimeVik\JalriDex";

    /// <summary>Installer pending install license handoff value name under <see cref="InstallerRegistryKey"/>.</summary>
    public const string PendingInstallLicenseValueName = "PendingInstallLicenseKey";

    /// <summary>Generated installer-private seed content folder under <c>installer/Branding/&lt;package&gt;</c> (not installed).</summary>
    public const string SetupSubfolderName = "Setup";
}
