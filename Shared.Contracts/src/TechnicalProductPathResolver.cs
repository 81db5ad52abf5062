namespace Shared.Contracts;

/// <summary>
/// Cross-client filesystem and launch discovery: Program Files, ProgramData logs, Control Center EXE hints.
/// </summary>
public static class TechnicalProductPathResolver
{
    /// <summary>
    /// Defaults to the x86 Program Files hive.
    /// </summary>
    public static string PreferredProgramFilesInstallRoot(bool preferX86 = true) =>
        Path.Combine(
            Environment.GetFolderPath(preferX86 ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles),
            InstalledProductNames.ProgramFilesProductFolderName);

    /// <summary>Client logs under %ProgramData%.</summary>
    public static string ProgramDataClientLogsDirectory() =>
        Path.Combine(JalriDexEnvironment.ProgramDataRoot(), "Logs");

    public static string ProgramDataSetupLogsDirectory() =>
        Path.Combine(ProgramDataClientLogsDirectory(), "Setup");

    /// <summary>Legacy: next to Control&#160;Center EXE in Program Files (migration merge source).</summary>
    public static string LegacyExeAdjacentLogDirectory(string? exeDirectory = null) =>
        Path.Combine(string.IsNullOrWhiteSpace(exeDirectory) ? AppContext.BaseDirectory : exeDirectory, "logs");

    /// <summary>First existing Control Center executable under Program Files, or null.</summary>
    public static string? TryFindInstalledControlCenterExe()
    {
        // Returns the first existing file in the candidate order, so current names under x86 win.
        foreach (var candidate in InstalledProductNames.EnumerateControlCenterExeCandidates())
        {
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Legacy <c>client_config.json</c> locations under %ProgramData%.
    /// </summary>
    public static IEnumerable<string> EnumerateLegacyProgramDataClientConfigCandidates()
    {
        // The legacy "Backup" folder is listed before the current one.
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        yield return Path.Combine(common, InstalledProductNames.LegacyProgramFilesProductFolderName, "client_config.json");
        yield return Path.Combine(common, InstalledProductNames.ProgramFilesProductFolderName, "client_config.json");
    }

    public static IEnumerable<string> EnumerateLegacyRoamingClientConfigCandidates()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Path.Combine(appData, InstalledProductNames.LegacyProgramFilesProductFolderName, "client_config.json");
        yield return Path.Combine(appData, InstalledProductNames.ProgramFilesProductFolderName, "client_config.json");
    }
}
