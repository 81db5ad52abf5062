/*
 * Sends a notification when a named backup set completes, with its total size and file count, or
 * when it fails, with an error message.
 */
namespace Shared.Contracts.Interfaces;

public interface INotificationService
{
    Task SendBackupCompletedAsync(string backupSetName, long totalSize, int fileCount, CancellationToken ct = default);
    Task SendBackupFailedAsync(string backupSetName, string errorMessage, CancellationToken ct = default);
}
