/*
 * Tries to schedule a full SQL backup for one server and database, returning whether it succeeded.
 */
namespace Shared.Contracts.Interfaces;

public interface IMirrorAlertAutoRecoveryHandler
{
    bool TryScheduleFullSqlBackupForMirror(
        string serverName,
        string databaseName,
        string reasonTag);
}
