/*
 * Sends each restore message to Serilog and appends a line to the given file, with a local
 * timestamp and an INF or ERR tag. I/O and access failures on the file are logged as a warning
 * instead of thrown.
 */
using System.IO;
using Serilog;

namespace BackupClient.UI.Services;

/// <summary>
/// The restore operations log: every line goes to Serilog and, time-stamped, to the restore
/// log file beside the other Control Center logs.
/// </summary>
public sealed class RestoreOperationLog(string logFilePath)
{
    private readonly object _gate = new();

    public void Info(string message)
    {
        Log.Information("[Restore] {Message}", message);
        Append("INF", message);
    }

    public void Error(string message, Exception? ex = null)
    {
        Log.Error(ex, "[Restore] {Message}", message);
        // The file line gets only the exception's message, while Serilog receives the whole
        // exception.
        Append("ERR", ex == null ? message : message + " | " + ex.Message);
    }

    private void Append(string level, string message)
    {
        try
        {
            // The lock keeps lines from concurrent callers on this instance from interleaving.
            lock (_gate)
            {
                var folder = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrWhiteSpace(folder))
                    Directory.CreateDirectory(folder);
                File.AppendAllText(logFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "[Restore] Geri yükleme günlüğü yazılamadı: {Path}", logFilePath);
        }
    }
}
