/*
 * Records each per-database backup selection decision twice: as a structured Serilog event and as
 * one JSON line in a daily file. The Serilog event is written first, so it is kept even when the
 * file step fails.
 */
using System.Text.Json;
using Shared.Contracts;
using Serilog;

namespace BackupClient.SqlBackup;

public static class SqlBackupSelectionLog
{
    private static readonly ILogger Logger = Log.ForContext("SourceContext", "SqlBackup.Selection");
    private static readonly object FileLock = new();

    public static void Write(
        string profileName,
        string serverName,
        string databaseName,
        DateTime? lastBackupTimeUtc,
        DateTime? modifyDateUtc,
        string decision,
        string reason)
    {
        Logger.Information(
            "Profile={Profile} Server={Server} Database={Database} LastBackupTimeUtc={LastBackupUtc} ModifyDateUtc={ModifyUtc} Decision={Decision} Reason={Reason}",
            profileName, serverName, databaseName, lastBackupTimeUtc, modifyDateUtc, decision, reason);

        try
        {
            var dir = JalriDexEnvironment.SqlBackupSelectionLogsDirectory();
            Directory.CreateDirectory(dir);
            // One file per UTC day, named from its yyyyMMdd date, with each line a self-contained
            // JSON object.
            var file = Path.Combine(dir, $"selection-{DateTime.UtcNow:yyyyMMdd}.jsonl");

            var payload = JsonSerializer.Serialize(new
            {
                ts = DateTime.UtcNow,
                profile = profileName,
                server = serverName,
                database = databaseName,
                lastBackupTimeUtc,
                modifyDateUtc,
                decision,
                reason
            });

            // The static lock keeps concurrent callers in this process from interleaving appends.
            // It does not coordinate with other processes.
            lock (FileLock)
            {
                File.AppendAllText(file, payload + Environment.NewLine);
            }
        }
        catch
        {
            // günlük dosyası yazılamazsa ana Serilog kaydı yeterli
        }
    }
}
