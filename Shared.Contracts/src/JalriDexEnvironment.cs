/*
 * Holds the listen ports, public endpoint strings and builders for well-known file paths. The port
 * normalizers map unset or legacy ports to the current ones. Most data paths hang off
 * ProgramDataRoot (machine-wide CommonApplicationData plus the product folder), while per-license
 * branding caches hang off the roaming AppData root. Each path method recomputes from Environment
 * on every call and creates no directories, so callers must create folders before writing.
 */
namespace Shared.Contracts;

/// <summary>
/// Single source of truth for API port naming and well-known data paths.
/// </summary>
public static class JalriDexEnvironment
{
    /// <summary>Folder name under CommonApplicationData\JalriDex.</summary>
    public const string ProgramDataFolderName = "JalriDex";

    /// <summary>Server-side client log folder name under %AppData% (ingest target root).</summary>
    public const string ServerClientLogsAppDataFolderName = "Backup";

    /// <summary>Legacy server-side ingest folder name under %AppData%.</summary>
    public const string LegacyServerClientLogsAppDataFolderName = "JalriDex";

    /// <summary>Public HTTPS backup API port.</summary>
    public const int ApiHttpsListenPort = 6443;

    /// <summary>Public HTTP backup API port.</summary>
    public const int ApiHttpListenPort = 6442;

    /// <summary>Remote Agent job listener TCP port.</summary>
    public const int RemoteAgentTcpPort = 26162;

    /// <summary>Public backup API base URL.</summary>
    public const string ProductionApiBaseUrl = "https://203.0.113.10:6443";

    /// <summary>Public website base URL used for client endpoint discovery.</summary>
    public const string ProductionWwwBaseUrl = "https://www.vendor-portal.example";

    /// <summary>Site-relative JSON file published by the public website.</summary>
    public const string EndpointDiscoveryRelativePath = "/.well-known/jalridex/endpoints.json";

    /// <summary>Public Nexus Control Plane base URL.</summary>
    public const string ProductionNexusApiBaseUrl = "https://nexus.studio-hub.example";

    /// <summary>Current Nexus Control Plane base URL.</summary>
    public const string CurrentNexusApiBaseUrl = "https://nexus.vendor-portal.example";

    /// <summary>Legacy backup API listen ports.</summary>
    public const int LegacyApiHttpsListenPort = 5443;
    /// <summary>
    /// NormalizeApiHttpListenPort remaps this port to the current HTTP port.
    /// </summary>
    public const int LegacyApiHttpListenPort = 5442;

    /// <summary>
    /// Control Center coordinator TCP listen port.
    /// </summary>
    public const int ControlCenterCoordinatorListenPort = 26163;

    /// <summary>Backup root subfolder on the server destination path.</summary>
    public const string ServerBackupRelativeFolder = "JalriDex";

    /// <summary>
    /// A port of zero or below, or the legacy port, becomes the current HTTPS port; any other value
    /// passes through. For example, 0 and 5443 both give 6443, and 8443 stays 8443.
    /// </summary>
    public static int NormalizeApiHttpsListenPort(int port) =>
        port <= 0 ? ApiHttpsListenPort : port == LegacyApiHttpsListenPort ? ApiHttpsListenPort : port;

    /// <summary>
    /// TrimEnd('/') avoids a double slash, because the relative path already starts with '/'.
    /// </summary>
    public static string EndpointDiscoveryUrl => $"{ProductionWwwBaseUrl.TrimEnd('/')}{EndpointDiscoveryRelativePath}";

    /// <summary>
    /// Same rule as the HTTPS variant: for example, -1 and 5442 give 6442, and 7000 stays 7000.
    /// </summary>
    public static int NormalizeApiHttpListenPort(int port) =>
        port <= 0 ? ApiHttpListenPort : port == LegacyApiHttpListenPort ? ApiHttpListenPort : port;

    /// <summary>
    /// Picks the normalizer by scheme, so (5443, true) gives 6443 and (5443, false) stays 5443,
    /// because only the matching legacy port is remapped.
    /// </summary>
    public static int NormalizeBackupApiListenPort(int port, bool useTls) =>
        useTls ? NormalizeApiHttpsListenPort(port) : NormalizeApiHttpListenPort(port);

    /// <summary>Normalize stored/configured listen port for remote-agent job TCP.</summary>
    public static int NormalizeRemoteAgentListenPort(int port) =>
        port == 16162 ? RemoteAgentTcpPort : port;

    /// <summary>
    /// This is the machine-wide root that nearly every path below is built from.
    /// </summary>
    public static string ProgramDataRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProgramDataFolderName);

    /// <summary>
    /// Per-user roaming counterpart that reuses the same folder name; the branding caches keyed by
    /// license live here.
    /// </summary>
    public static string AppDataRoamingRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProgramDataFolderName);

    /// <summary>
    /// The temp root sits under the current user's temp path, so it can differ per account.
    /// </summary>
    public static string TempRoot() =>
        Path.Combine(Path.GetTempPath(), ProgramDataFolderName);

    /// <summary>
    /// SQL client settings live under ProgramData\…\SQLClient.
    /// </summary>
    public static string SqlClientDataRoot() =>
        Path.Combine(ProgramDataRoot(), "SQLClient");

    public static string SqlClientSettingsPath() =>
        Path.Combine(SqlClientDataRoot(), "SQL_Client_Settings.json");

    /// <summary>
    /// Agent status is kept as a single JSON file in its own folder.
    /// </summary>
    public static string AgentStatusDirectory() =>
        Path.Combine(ProgramDataRoot(), "AgentStatus");

    public static string AgentStatusJsonPath() =>
        Path.Combine(AgentStatusDirectory(), "agent-status.json");

    /// <summary>
    /// The backup selection state and its logs share one parent folder.
    /// </summary>
    public static string SqlBackupStateDirectory() =>
        Path.Combine(ProgramDataRoot(), "SqlBackupState");

    public static string SqlBackupSelectionStateJsonPath() =>
        Path.Combine(SqlBackupStateDirectory(), "state.json");

    public static string SqlBackupSelectionLogsDirectory() =>
        Path.Combine(SqlBackupStateDirectory(), "logs");

    /// <summary>
    /// Sealed branding files (json, logo, icon, manifest) all sit in one folder under ProgramData.
    /// </summary>
    public static string SealedBrandingDirectory() =>
        Path.Combine(ProgramDataRoot(), "Branding", "sealed");

    public static string SealedBrandingJsonPath() =>
        Path.Combine(SealedBrandingDirectory(), "branding.json");

    public static string SealedBrandingLogoPngPath() =>
        Path.Combine(SealedBrandingDirectory(), "logo.png");

    public static string SealedBrandingAppIcoPath() =>
        Path.Combine(SealedBrandingDirectory(), "app.ico");

    public static string SealedBrandingInstallManifestPath() =>
        Path.Combine(SealedBrandingDirectory(), "install-manifest.json");

    /// <summary>
    /// This branding file sits directly under the ProgramData root, separate from the sealed and
    /// per-license copies.
    /// </summary>
    public static string ClientBrandingJsonPath() =>
        Path.Combine(ProgramDataRoot(), "branding.json");

    /// <summary>
    /// The hash prefix is used as a folder name as given, with no validation.
    /// </summary>
    public static string ClientBrandingCacheDirectoryForLicense(string licenseKeyHashPrefix16) =>
        Path.Combine(AppDataRoamingRoot(), "Cache", "Branding", licenseKeyHashPrefix16);

    /// <summary>
    /// "_unlicensed" is the fixed cache folder used in place of a license hash prefix.
    /// </summary>
    public static string ClientBrandingCacheDirectoryUnlicensed() =>
        Path.Combine(AppDataRoamingRoot(), "Cache", "Branding", "_unlicensed");

    public static string ClientBrandingJsonPathForLicense(string licenseKeyHashPrefix16) =>
        Path.Combine(ClientBrandingCacheDirectoryForLicense(licenseKeyHashPrefix16), "branding.json");

    public static string ClientBrandingJsonPathUnlicensed() =>
        Path.Combine(ClientBrandingCacheDirectoryUnlicensed(), "branding.json");

    /// <summary>
    /// The logo cache stays under machine-wide ProgramData, while the per-license icon variants
    /// below go under roaming AppData.
    /// </summary>
    public static string ClientBrandingLogoCacheDirectory() =>
        Path.Combine(ProgramDataRoot(), "BrandingCache");

    public static string ClientShellBrandingIconPath() =>
        Path.Combine(ClientBrandingLogoCacheDirectory(), "control-center-shell.ico");

    public static string ClientShellBrandingIconPathForLicense(string licenseKeyHashPrefix16) =>
        Path.Combine(ClientBrandingCacheDirectoryForLicense(licenseKeyHashPrefix16), "control-center-shell.ico");

    public static string ClientShellBrandingIconPathUnlicensed() =>
        Path.Combine(ClientBrandingCacheDirectoryUnlicensed(), "control-center-shell.ico");

    /// <summary>
    /// For any id, this returns false and sets an empty directory.
    /// </summary>
    public static bool TryResolveEmbeddedBrandingPackageDirectory(string brandingPackageId, out string packageDirectory)
    {
        packageDirectory = "";
        return false;
    }

    /// <summary>
    /// Yields the application base directory first, then the x86 and native Program Files product
    /// folders. Entries are not de-duplicated, so the base directory can repeat one of the Program
    /// Files entries.
    /// </summary>
    public static IEnumerable<string> GetControlCenterInstallRoots()
    {
        // The null guard and the trimmed trailing separators keep this entry in the same form as
        // the Program Files entries.
        var baseDir = (AppContext.BaseDirectory ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (baseDir.Length > 0)
            yield return baseDir;
        foreach (var useX86 in new[] { true, false })
        {
            var pf = Environment.GetFolderPath(useX86 ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
            // Skips a hive that GetFolderPath reports as blank.
            if (!string.IsNullOrWhiteSpace(pf))
                yield return Path.Combine(pf.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), ProgramDataFolderName);
        }
    }

    /// <summary>
    /// license_profile.json and license.json are separate files under the same root.
    /// </summary>
    public static string ClientLicenseProfileJsonPath() =>
        Path.Combine(ProgramDataRoot(), "license_profile.json");

    public static string InstallerLicenseJsonPath() =>
        Path.Combine(ProgramDataRoot(), "license.json");

    /// <summary>
    /// Both the alert log and its rate-limit state live in the Alerts folder.
    /// </summary>
    public static string ClientMirrorAlertsDirectory() =>
        Path.Combine(ProgramDataRoot(), "Alerts");

    public static string ClientMirrorAlertsLogPath() =>
        Path.Combine(ClientMirrorAlertsDirectory(), "mirror-alerts.json");

    public static string ClientMirrorAlertRateLimitPath() =>
        Path.Combine(ClientMirrorAlertsDirectory(), "mirror-alert-rate.json");

    /// <summary>Server-side ClientLogs root under %AppData%.</summary>
    public static string ServerClientLogsRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ServerClientLogsAppDataFolderName, "ClientLogs");

    /// <summary>Legacy server-side ClientLogs root under %AppData%.</summary>
    public static string LegacyServerClientLogsRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalriDex", "ClientLogs");

    /// <summary>
    /// Pending and sent are sibling folders under SupportPackages.
    /// </summary>
    public static string ClientSupportPackagesPendingRoot() =>
        Path.Combine(ProgramDataRoot(), "SupportPackages", "pending");

    public static string ClientSupportPackagesSentRoot() =>
        Path.Combine(ProgramDataRoot(), "SupportPackages", "sent");

    /// <summary>
    /// This value is relative, not rooted; the server side supplies the base.
    /// </summary>
    public static string ServerSupportPackagesRelativeFolder => "SupportPackages";
}
