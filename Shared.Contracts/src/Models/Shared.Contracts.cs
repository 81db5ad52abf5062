using System.Text.Json.Serialization;
using Shared.Contracts.Enums;

namespace Shared.Contracts.Models;

public sealed class SchedulerTask
{
    private string? _linkedSqlBackupName;
    private string? _folderSyncJobId;

    public Guid Id { get; set; } = Guid.NewGuid();
    private string _setName = string.Empty;
    /// <summary>
    /// Trimmed and null-safe, so a null assignment stores an empty string.
    /// </summary>
    public string SetName
    {
        get => _setName;
        set => _setName = (value ?? string.Empty).Trim();
    }
    public string Frequency { get; set; } = "Günlük";
    public int IntervalMinutes { get; set; }
    public string Days { get; set; } = "Her gün";
    public string Time { get; set; } = "02:00";
    public string TargetServer { get; set; } = "localhost:6443";
    public string Status { get; set; } = "Aktif";
    public string Description { get; set; } = string.Empty;
    public string TriggerType { get; set; } = "Daily";
    public string TemplateTag { get; set; } = "Auto";
    public string TaskKind { get; set; } = "ServerBackup";
    /// <summary>
    /// true: SQL yedeği tam yedek olarak zorlanır.
    /// </summary>
    public bool ForceSqlFull { get; set; }
    /// <summary>Klasör eşitleme görevi: hangi iş tanımı (FolderSyncJobConfig) çalışacak?</summary>
    public string? FolderSyncJobId
    {
        get => _folderSyncJobId;
        // Blank input is stored as null rather than empty, so callers test for null to mean no
        // linked job.
        set => _folderSyncJobId = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>ServerBackup görevine bağlı SQL yedek adı (boşsa null).</summary>
    public string? LinkedSqlBackupName
    {
        get => _linkedSqlBackupName;
        // Same normalization as FolderSyncJobId: whitespace-only names become null.
        set => _linkedSqlBackupName = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Son zamanlayıcı çalıştırmasının zamanı (UTC).
    /// </summary>
    public DateTime? LastSchedulerRunUtc { get; set; }

    public DateTime? LastSuccessfulRunUtc { get; set; }

    /// <summary>Son zamanlayıcı çalıştırmasında hata olup olmadığı.</summary>
    public bool LastSchedulerRunHadErrors { get; set; }

    public string? LastBackupType { get; set; }

    /// <summary>Görüntüleme için sonraki SQL yedek planı; JSON’a yazılmaz.</summary>
    [JsonIgnore]
    public string? SqlNextBackupPlanDisplay { get; set; }
}
