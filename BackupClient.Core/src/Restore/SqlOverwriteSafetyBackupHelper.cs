/*
 * Plans and runs a full database backup to disk before a restore overwrites that database.
 * Planning and execution are separate steps: BuildSessionPaths or BuildSessionPathsUnderRoot
 * produce a per-run folder and a .bak path from the database name and a timestamp, and
 * ExecuteSafetyBackupToDiskAsync then issues BACKUP DATABASE to that path on an open connection.
 * Nothing here creates the session folder.
 */
using System.Globalization;
using BackupClient.Core.Sql;
using Microsoft.Data.SqlClient;
using Shared.Contracts;

namespace BackupClient.Core.Restore;

/// <summary>SQL üzerine yazma öncesi Windows diskine Full yedek (SQL Server BACKUP DATABASE … TO DISK). Her işlemde yeni zaman damgalı alt klasör.</summary>
public static class SqlOverwriteSafetyBackupHelper
{
    public const string SafetyBackupsFolderName = "SqlOverwriteSafetyBackups";

    public static string GetRootPath() =>
        Path.Combine(JalriDexEnvironment.ProgramDataRoot(), SafetyBackupsFolderName);

    /// <param name="sanitizedDatabaseName">Güvenli DB adı (<see cref="SqlBakRestoreHelper.SanitizeDbIdentifier"/>).</param>
    public static (string SessionFolder, string SafetyBackupWindowsPath) BuildSessionPaths(
        string sanitizedDatabaseName,
        DateTime timestamp)
    {
        return BuildSessionPathsUnderRoot(GetRootPath(), sanitizedDatabaseName, timestamp);
    }

    /// <summary>
    /// Oturum klasörü ve bak yolu:
    /// <c>&lt;rootPath&gt;\&lt;DbAdı&gt;_&lt;yyyyMMdd_HHmmss&gt;</c> (veya verilen başlangıç zamanı) içinde <c>&lt;DbAdı&gt;_before_overwrite_&lt;stamp&gt;.bak</c>.
    /// </summary>
    public static (string SessionFolder, string SafetyBackupWindowsPath) BuildSessionPathsUnderRoot(
        string rootPath,
        string sanitizedDatabaseName,
        DateTime timestamp)
    {
        // The name passes through SanitizeDbIdentifier, capped at 80 characters, and then
        // SanitizeWindowsFileNameSegment, with RestoreDb as the fallback.
        var nameSeg = SqlBakRestoreHelper.SanitizeWindowsFileNameSegment(
            SqlBakRestoreHelper.SanitizeDbIdentifier(sanitizedDatabaseName, maxLength: 80),
            fallback: "RestoreDb");
        var stamp = timestamp.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        // A blank root falls back to GetRootPath.
        var trimmedRoot = (rootPath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedRoot))
            trimmedRoot = GetRootPath();

        // The same stamp names both the folder and the file. With name Sales and stamp S, the path
        // is root\Sales_S\Sales_before_overwrite_S.bak, so two calls within the same second give
        // the same paths.
        var sessionFolder = Path.Combine(trimmedRoot, nameSeg + "_" + stamp);
        var fileName = nameSeg + "_before_overwrite_" + stamp + ".bak";
        var path = Path.Combine(sessionFolder, fileName);
        return (sessionFolder, path);
    }

    /// <summary>Diske T-SQL ile tam veritabanı yedeği alır (overwrite öncesi güvenlik).</summary>
    public static async Task ExecuteSafetyBackupToDiskAsync(
        SqlConnection connection,
        string targetDatabaseSanitized,
        string windowsPhysicalBackupPath,
        Action<string>? log,
        CancellationToken ct = default)
    {
        var db = SqlBakRestoreHelper.BracketQuotedIdentifier(targetDatabaseSanitized);
        var bakLit = SqlBakRestoreHelper.EscapeSqlLiteral(windowsPhysicalBackupPath);
        // WITH INIT overwrites any backup set already in that file, CHECKSUM verifies pages during
        // the backup, and STATS = 10 reports progress every ten percent. The path is read by the
        // SQL Server instance, so it must be valid on the server machine.
        var sql =
            $"BACKUP DATABASE {db} TO DISK = N'{bakLit}' WITH INIT, CHECKSUM, STATS = 10";
        log?.Invoke("safety backup: BACKUP DATABASE executing");

        // CommandTimeout is in seconds, which allows up to two hours; ct can cancel earlier.
        await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 7200 };
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        log?.Invoke("safety backup: BACKUP DATABASE completed");
    }
}
