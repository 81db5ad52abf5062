/*
 * Holds the fixed local root directory used for safe restores.
 */
namespace BackupClient.Core.Restore;

public static class SqlRestoreLocalFallbackPaths
{
    public const string SafeRestoreRoot = @"C:\BackupPlatform\SafeRestore";
}
