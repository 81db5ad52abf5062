using System.Text.Json.Serialization;

namespace Shared.Contracts.Models;

/// <summary>
/// <c>ClientServerDatabases.BackupSelectionMode</c> — çok-SQL yetkilendirmesinde neyin yedekleneceği.
///
/// <c>All</c>: Bilinçli veya geriye dönük uyumluluk — sunucudaki TÜM eligible DB'ler (eski davranış).
///             Sistem/template DB'leri (master/model/msdb/tempdb/ReportServer/Distribution) daima hariç.
/// <c>Selected</c>: SADECE <c>SelectedDatabaseNamesJson</c>'da isimlendirilen DB'ler.
/// <c>ChangedSinceLastBackup</c>: Aktivite analizi yapılır; sadece değişen DB'ler yedeklenir.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SqlBackupSelectionMode
{
    /// <summary>
    /// All = 0 is the default when no mode is set, which means every eligible database is backed
    /// up. System databases are still excluded. Serialized as a name.
    /// </summary>
    All = 0,
    Selected = 1,
    ChangedSinceLastBackup = 2
}
