namespace BackupClient.UI.ViewModels;

/// <summary>One line of the SQL Mirror report file (JSON list) the Servers screen appends and the reports page reads.</summary>
public sealed class SqlMirrorReportEntry
{
    public DateTime CreatedAtUtc { get; set; }
    public string RunKind { get; set; } = string.Empty;
    public Guid? SchedulerTaskId { get; set; }
    public string ServerName { get; set; } = string.Empty;
    public string SqlBackupName { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string BackupType { get; set; } = string.Empty;
    public bool IsSuccess { get; set; }
    public string Message { get; set; } = string.Empty;
    public string FullBackupPath { get; set; } = string.Empty;
    public string DifferentialBackupPath { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public string? MirrorExecutionStatus { get; set; }
    public bool? MirrorValidationSucceeded { get; set; }
    public string? MirrorJobId { get; set; }
}
