/*
 * Appends single audit lines to a log file under ProgramData. Each line is prefixed with the UTC
 * time in round-trip "O" format, and the directory is created when needed. Any failure is
 * swallowed, so logging never throws to the caller.
 */
using System.IO;

namespace Shared.Contracts.RemoteAgentUpdate;

/// <summary>ControlCenter + MSI güncelleme bütünlüğü için tek satırlık denetim (ProgramData).</summary>
public static class RemoteAgentUpdateSecurityLog
{
    public static string FilePath
        => Path.Combine(JalriDexEnvironment.ProgramDataRoot(), "SQLClient", "logs", "remote-agent-update.log");

    public static void AppendLine(string line)
    {
        try
        {
            var path = FilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.AppendAllText(path, $"{DateTime.UtcNow:O} {line}{Environment.NewLine}");
        }
        catch
        {
            /* best-effort */
        }
    }
}
