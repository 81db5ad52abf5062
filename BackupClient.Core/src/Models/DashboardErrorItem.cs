namespace BackupClient.Core.Models;

/// <summary>A failed or warned job shown in the dashboard's recent errors list.</summary>
public sealed class DashboardErrorItem
{
    public string Time { get; set; } = string.Empty;
    /// <summary>The job's own status text, shown first in the detail dialog.</summary>
    public string? UserMessage { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string? LogFilePath { get; set; }
    /// <summary>Error or Warning.</summary>
    public string Severity { get; set; } = "Error";
}
