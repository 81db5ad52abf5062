namespace BackupClient.UI.ViewModels;

public enum LinkedBackupsFilter
{
    /// <summary>
    /// Explicit numbers keep each filter's value fixed if members are reordered.
    /// </summary>
    All = 0,
    Online = 1,
    Offline = 2,
    Failed = 3,
    /// <summary>Bugün (yerel takvim) için günlük işlemi kayıtlı sayılmayan; bağlı olanlar.</summary>
    NotBackedUpToday = 4
}
