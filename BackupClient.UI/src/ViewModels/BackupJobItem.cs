/*
 * Holds one backup run as plain string fields that can be stored as JSON, plus computed display
 * properties marked JsonIgnore so they are derived from those fields on each read rather than
 * stored. Status drives IsSuccess, the visual status and the result badge key. DashboardState
 * groups a last-backup time text with a list of these rows.
 */
using System.Text.Json.Serialization;
using BackupClient.Core.Dashboard;
using BackupClient.Core.Services;
using BackupClient.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BackupClient.UI.ViewModels;

public sealed class BackupJobItem
{
    public string JobId { get; set; } = string.Empty;
    public string SetName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Size { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
    public string Duration { get; set; } = "—";
    public string Source { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string JobType { get; set; } = string.Empty;
    public string? LogFilePath { get; set; }

    /// <summary>
    /// True only when the whole Status equals the literal, ignoring case; a status that merely
    /// contains it gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsSuccess =>
        string.Equals(Status, "Tamamlandı", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public BackupJobRunVisualStatus RunVisualStatus => BackupJobVisualStatusHelper.FromStatus(Status);

    [JsonIgnore]
    public string RunVisualStatusKey => RunVisualStatus.ToString();

    [JsonIgnore]
    public string TimeDisplay => DashboardTimeFormatter.TryExtractClockTime(Date);

    /// <summary>
    /// Falls back to SetName when Source is null, empty or whitespace.
    /// </summary>
    [JsonIgnore]
    public string SourceDisplay => string.IsNullOrWhiteSpace(Source) ? SetName : Source;

    [JsonIgnore]
    public string TargetDisplay => string.IsNullOrWhiteSpace(Target) ? "—" : Target;

    [JsonIgnore]
    public string ResultBadgeKey
    {
        get
        {
            // Guards against a null Status, which JSON deserialization can still assign, so the
            // Contains calls below do not throw.
            var s = Status ?? string.Empty;
            // These substring checks run before the visual status mapping and in this order, so a
            // Status containing both "Cancel" and "Running" yields "Running".
            if (s.Contains("Çalış", StringComparison.OrdinalIgnoreCase)
                || s.Contains("Running", StringComparison.OrdinalIgnoreCase)
                || s.Contains("Devam", StringComparison.OrdinalIgnoreCase))
            {
                return "Running";
            }

            if (s.Contains("İptal", StringComparison.OrdinalIgnoreCase)
                || s.Contains("Cancel", StringComparison.OrdinalIgnoreCase))
            {
                return "Cancelled";
            }

            // Statuses not caught above go through RunVisualStatus; any visual status other than
            // the three listed yields "Unknown".
            return RunVisualStatus switch
            {
                BackupJobRunVisualStatus.Success => "Success",
                BackupJobRunVisualStatus.Error => "Error",
                BackupJobRunVisualStatus.Warning => "Warning",
                _ => "Unknown"
            };
        }
    }
}

public sealed class DashboardState
{
    /// <summary>
    /// Default text used when no last backup time has been set.
    /// </summary>
    public string LastBackupTime { get; set; } = "Henüz yok";
    public List<BackupJobItem> RecentJobs { get; set; } = new();
}
