/*
 * Positional record holding one database's skip or full-backup decision, reason and timestamps.
 */
namespace BackupClient.SqlBackup;

public sealed record SqlSmartSelectionPlanItem(
    string DatabaseName,
    bool Skip,
    string Reason,
    bool ForceFullBackup,
    DateTime? MaxObjectModifyDateUtc,
    DateTime? LastBackupTimestampUtc);
