/*
 * Appends one tab-separated line per call to a daily file under the client data root, holding the
 * local timestamp with its offset, the session id and the message, and ignores any failure.
 */
#nullable enable

using System.Globalization;
using Shared.Contracts;

namespace BackupClient.SqlBackup;

/// <summary>
/// Aynı oturum kimliği ile tam SQL Server yedeği alma adımlarını tek bir metin dosyasına yazar
/// (<c>clientdata/logs/mdf/mdf-aaaaMMgg.log</c>).
/// </summary>
public static class MdfBackupSessionFileLog
{
    private static readonly object Gate = new();

    /// <summary>Hataları yoksayar.</summary>
    public static void TryAppend(string sessionId, string message)
    {
        // A blank session id or message writes nothing, so no entry without an owner or text
        // reaches the log.
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(message))
            return;
        try
        {
            var dir = Path.Combine(JalriDexEnvironment.SqlClientDataRoot(), "logs", "mdf");
            Directory.CreateDirectory(dir);
            var f = Path.Combine(dir, $"mdf-{DateTime.Now:yyyyMMdd}.log");
            var line = $"{DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)}\t[{sessionId}]\t{message}{Environment.NewLine}";
            // The lock only orders appends from threads inside this process.
            lock (Gate)
                File.AppendAllText(f, line, System.Text.Encoding.UTF8);
        }
        catch { }
    }
}
