/*
 * Chooses whether a .bak restore overwrites the existing database or creates a new, dated one.
 */
namespace BackupClient.Core.Sql;

public enum SqlBakRestoreTargetMode
{
    OverwriteExisting = 0,
    DatedNewDatabase = 1,
}
