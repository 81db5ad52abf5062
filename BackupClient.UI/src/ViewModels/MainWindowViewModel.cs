namespace BackupClient.UI.ViewModels;

/// <summary>
/// Window-wide choices shared between the views: the restore target the restore flow works
/// towards ("SQL Database", "File System" or "Other").
/// </summary>
public static class MainWindowViewModel
{
    public static string SelectedRestoreTarget { get; set; } = "File System";
}
