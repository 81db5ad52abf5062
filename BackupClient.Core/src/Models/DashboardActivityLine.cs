namespace BackupClient.Core.Models;

/// <summary>One line of the dashboard activity stream (a running job or a recent result).</summary>
public sealed class DashboardActivityLine
{
    /// <summary>backup, sync, upload, error, success, warning or neutral.</summary>
    public string CategoryKey { get; set; } = string.Empty;
    public string IconGlyph { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}
