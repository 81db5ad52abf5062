/*
 * Enumerates the five display states a backup stage can be in.
 */
namespace BackupClient.UI.ViewModels;

public enum BackupStageUiState
{
    Pending,
    Active,
    Completed,
    Failed,
    Skipped
}
