/*
 * Classifies backup set types by case-insensitive substring and decides how a restored archive is
 * handled. The result is plain extraction unless SQL mode is selected; in SQL mode, a .bak inside
 * the archive is required.
 */
namespace BackupClient.Core.Restore;

public static class RestoreModeDecisionEngine
{
    public enum ArchiveDecision
    {
        ExtractToFolder = 0,
        SqlRestoreFromBak = 1,
        SqlArchiveMissingBakError = 2
    }

    /// <summary>
    /// Any type text that contains "sql" anywhere counts.
    /// </summary>
    public static bool IsSqlBackupSetType(string? backupSetType)
        => !string.IsNullOrWhiteSpace(backupSetType) && backupSetType.Contains("sql", StringComparison.OrdinalIgnoreCase);

    public static bool IsFileBackupSetType(string? backupSetType)
    {
        if (string.IsNullOrWhiteSpace(backupSetType))
            return false;
        var v = backupSetType.Trim();
        return v.Contains("file", StringComparison.OrdinalIgnoreCase)
            || v.Contains("folder", StringComparison.OrdinalIgnoreCase)
            || v.Contains("dosya", StringComparison.OrdinalIgnoreCase)
            || v.Contains("klas", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The archive contents matter only in SQL mode. Without SQL mode, extraction is chosen even
    /// when a .bak is present.
    /// </summary>
    public static ArchiveDecision DecideArchiveHandling(bool sqlModeSelected, bool archiveContainsBak)
    {
        if (!sqlModeSelected)
            return ArchiveDecision.ExtractToFolder;

        return archiveContainsBak
            ? ArchiveDecision.SqlRestoreFromBak
            : ArchiveDecision.SqlArchiveMissingBakError;
    }
}
