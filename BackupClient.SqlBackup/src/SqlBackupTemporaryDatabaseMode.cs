/*
 * MdfRecoveryState holds what one backup operation records about the database and service it
 * touches: the connection, the database, whether a database change or service stop was requested,
 * the prior user access mode and the dependent services. MdfRecoveryJournal keeps each state as
 * one machine-encrypted .pending file named by its operation id. Save writes a state, ReadPending
 * loads every one still present, and Complete removes one. SqlBackupDatabaseActivityProbe
 * separately reads a database's latest user-object modify time in UTC and its total file size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BackupClient.Core.Sql;
using Shared.Contracts;
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

internal sealed class MdfRecoveryState
{
    /// <summary>
    /// The default is a 32-hex-digit "N" GUID, the only form PathFor accepts, so it also names the
    /// journal file.
    /// </summary>
    public string OperationId { get; set; } = Guid.NewGuid().ToString("N");
    public string ConnectionString { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public bool DatabaseChangeRequested { get; set; }
    public bool ServiceStopRequested { get; set; }
    public string ServiceName { get; set; } = "";
    /// <summary>
    /// Holds a SQL Server user access mode; it defaults to MULTI_USER when nothing else is set.
    /// </summary>
    public string OriginalUserAccess { get; set; } = "MULTI_USER";
    public string[] DependentServices { get; set; } = Array.Empty<string>();
    public DateTime StartedUtc { get; set; } = DateTime.UtcNow;
}

internal static class MdfRecoveryJournal
{
    /// <summary>
    /// The state is serialized to JSON and encrypted with DPAPI at LocalMachine scope. It is
    /// written to a uniquely named temp file, flushed to disk and then moved over the target, so
    /// the .pending file is replaced by a whole new copy.
    /// </summary>
    internal static void Save(MdfRecoveryState state)
    {
        SqlBackupOperationLock.EnsureRecoveryDirectory();
        byte[] plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state));
        byte[] cipher = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
        string path = PathFor(state.OperationId);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(cipher);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // The temp file only remains when the write or move failed; the plaintext JSON bytes
            // are zeroed on every path.
            if (File.Exists(temp)) File.Delete(temp);
            CryptographicOperations.ZeroMemory(plain);
        }
    }


    /// <summary>
    /// A missing directory yields an empty list. A file that fails to decrypt, parse or match its
    /// own id throws and ends the whole read instead of being skipped.
    /// </summary>
    internal static IReadOnlyList<MdfRecoveryState> ReadPending()
    {
        if (!Directory.Exists(SqlBackupOperationLock.RecoveryDirectory)) return Array.Empty<MdfRecoveryState>();
        var list = new List<MdfRecoveryState>();
        foreach (string file in Directory.EnumerateFiles(SqlBackupOperationLock.RecoveryDirectory, "*.pending"))
        {
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.LocalMachine);
            try
            {
                var state = JsonSerializer.Deserialize<MdfRecoveryState>(plain)
                    ?? throw new InvalidDataException("SQL kurtarma günlüğü okunamadı.");
                // Günlük dosya adı kesin işlem kimliğiyle eşleşmeli; bozulmuş gölge
                // dosyalar başka bir veritabanının kurtarma kaydını gizleyemesin.
                if (!Guid.TryParseExact(state.OperationId, "N", out _)
                    || !string.Equals(Path.GetFileName(file),
                        state.OperationId + ".pending", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("SQL kurtarma günlüğü kimliği geçersiz.");
                list.Add(state);
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        return list;
    }

    /// <summary>
    /// The id goes through the same check as Save, so an invalid id throws before anything is
    /// deleted.
    /// </summary>
    internal static void Complete(MdfRecoveryState state) => File.Delete(PathFor(state.OperationId));

    private static string PathFor(string operationId)
    {
        // Only the "N" GUID form passes, so an id can never carry separators or dots that point
        // outside the recovery directory.
        if (!Guid.TryParseExact(operationId, "N", out _))
            throw new InvalidDataException("Geçersiz SQL işlem kimliği.");
        return Path.Combine(SqlBackupOperationLock.RecoveryDirectory, operationId + ".pending");
    }
}

/// <summary>
/// En hafif MDF zaman damgası okuyucusu: tüm user objelerinin MAX(modify_date)'i
/// ve dosya boyutlarının toplamı.
/// </summary>
public static class SqlBackupDatabaseActivityProbe
{
    /// <summary>
    /// MaxMod subtracts the server's current offset from modify_date to give UTC, and falls back to
    /// 1970-01-01 when there are no user objects. SizeMb counts 8 KB pages, so 1280 pages × 8 /
    /// 1024 = 10 MB.
    /// </summary>
    private const string Sql = """
        SELECT
            (SELECT CAST(ISNULL(DATEADD(minute, -DATEPART(TZOFFSET, SYSDATETIMEOFFSET()), MAX(o.modify_date)), '1970-01-01') AS datetime2(3))
             FROM sys.objects o WITH (NOLOCK)
             WHERE o.is_ms_shipped = 0) AS MaxMod,
            (SELECT CAST(SUM(CAST(df.size AS bigint)) * 8.0 / 1024.0 AS float)
             FROM sys.database_files df) AS SizeMb;
        """;

    public sealed record ActivityProbeResult(DateTime? MaxModifyUtc, double? SizeMb, string? ErrorMessage);

    public static async Task<ActivityProbeResult> TryQueryAsync(
        SqlBackupConfig config, string databaseName, CancellationToken ct)
    {
        // A null or whitespace name returns an error without opening a connection.
        string db = (databaseName ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(db))
            return new ActivityProbeResult(null, null, "empty_database_name");
        try
        {
            var b = new SqlConnectionStringBuilder(SqlBackupConnectionStringHelper.Resolve(config))
            {
                InitialCatalog = db
            };
            // The timeout is raised to at least 8 seconds, and larger configured values are kept.
            if (b.ConnectTimeout < 8) b.ConnectTimeout = 8;
            await using var conn = new SqlConnection(b.ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = new SqlCommand(Sql, conn);
            cmd.CommandTimeout = 60;
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            if (!await reader.ReadAsync(ct).ConfigureAwait(false))
                return new ActivityProbeResult(null, null, "no_result_row");
            DateTime? mx = null;
            if (!reader.IsDBNull(0))
            {
                DateTime raw = reader.GetDateTime(0);
                // A value of Unspecified kind is stamped as UTC because the query already
                // converted it, while a Local value is converted.
                mx = (raw.Kind == DateTimeKind.Utc)
                    ? raw
                    : (raw.Kind == DateTimeKind.Local ? raw.ToUniversalTime() : DateTime.SpecifyKind(raw, DateTimeKind.Utc));
            }
            double? size = reader.IsDBNull(1) ? null : Convert.ToDouble(reader.GetValue(1));
            return new ActivityProbeResult(mx, size, null);
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, comes back as the message rather than being
            // thrown.
            return new ActivityProbeResult(null, null, ex.Message);
        }
    }
}
