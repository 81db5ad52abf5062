/*
 * Visual outcome of a backup job run; Unknown is the zero default.
 */
namespace BackupClient.Core.Dashboard;

public enum BackupJobRunVisualStatus
{
    Unknown = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
}
