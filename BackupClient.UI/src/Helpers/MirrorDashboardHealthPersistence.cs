/*
 * Keeps one snapshot of the most recent SQL mirror run on disk as indented JSON and reads it back
 * for the dashboard. Each TryWrite replaces the whole file, and both methods swallow every
 * exception, so a failed write leaves the previous snapshot in place and a failed read returns
 * null.
 */
using System;
using System.IO;
using System.Text.Json;
using Shared.Contracts.Models;
using Shared.Logging;

namespace BackupClient.UI.Helpers;

/// <summary>Last SQL mirror run (ControlCenter-side; not SQL Server). File: mirror-health.json</summary>
public sealed class MirrorHealthDiskDto
{
    public DateTime LastUpdateUtc { get; set; }
    public string ServerName { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public Guid JobId { get; set; }
    public string Mode { get; set; } = string.Empty;
    public string BackupType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool ValidationSucceeded { get; set; }
    public string UserMessage { get; set; } = string.Empty;
    public string TechnicalDetail { get; set; } = string.Empty;
    public long RestorePhaseMs { get; set; }
    public long ValidationPhaseMs { get; set; }
}

public static class MirrorDashboardHealthPersistence
{
    /// <summary>
    /// Resolved once, when the type is first used, under the client log directory in a SqlMirror
    /// subfolder.
    /// </summary>
    private static readonly string HealthPath = Path.Combine(
        ClientLogPath.GetLogDirectory(),
        "SqlMirror",
        "mirror-health.json");

    public static void TryWrite(string serverName, MirrorExecutionResult result)
    {
        try
        {
            // The folder is ensured on every write; CreateDirectory does nothing if it already
            // exists.
            var dir = Path.GetDirectoryName(HealthPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            // LastUpdateUtc records when the snapshot was written, not when the run happened; the
            // remaining fields are copied from the result.
            var dto = new MirrorHealthDiskDto
            {
                LastUpdateUtc = DateTime.UtcNow,
                ServerName = serverName,
                DatabaseName = result.DatabaseName,
                JobId = result.JobId,
                Mode = result.Mode,
                BackupType = result.BackupType,
                Status = result.Status,
                ValidationSucceeded = result.ValidationSucceeded,
                UserMessage = result.UserMessage,
                TechnicalDetail = result.TechnicalDetail,
                RestorePhaseMs = result.RestorePhaseMs,
                ValidationPhaseMs = result.ValidationPhaseMs
            };
            File.WriteAllText(HealthPath, JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // ignore
        }
    }

    public static MirrorHealthDiskDto? TryRead()
    {
        try
        {
            if (!File.Exists(HealthPath))
                return null;
            // A missing file, unreadable text or malformed JSON all yield null, as does a file
            // holding the JSON literal null.
            return JsonSerializer.Deserialize<MirrorHealthDiskDto>(File.ReadAllText(HealthPath));
        }
        catch
        {
            return null;
        }
    }
}
