/*
 * Builds and runs T-SQL to back up a database, verify a backup file and check that a full and a
 * differential backup form a restorable chain. BuildBackupCommand produces the BACKUP DATABASE
 * text, and both ExecuteBackupCommandWithCompatibilityAsync overloads run it, retrying once
 * without COMPRESSION when the server rejects that option. ValidateRestoreChainAsync reads each
 * file's RESTORE HEADERONLY row through ReadHeaderAsync and passes the results to
 * ValidateRestoreChainHeaders, which can also be called directly with header dictionaries.
 */
using Microsoft.Data.SqlClient;
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

public static class SqlBackupEngine
{
    /// <summary>
    /// Doubles each single quote so the value can sit inside an N'...' literal; for example,
    /// O'Brien becomes O''Brien.
    /// </summary>
    public static string EscapeSqlLiteral(string value)
    {
        return value.Replace("'", "''", StringComparison.Ordinal);
    }

    public static string BuildBackupCommand(
        string databaseName,
        string backupPath,
        bool useCompression,
        bool useCopyOnly,
        bool useChecksum,
        string backupType)
    {
        // Backup types match regardless of case, and an unknown type throws before any text is
        // built.
        if (!string.Equals(backupType, "Full", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(backupType, "Differential", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Desteklenmeyen SQL yedek türü.", nameof(backupType));
        }

        if (useCopyOnly && string.Equals(backupType, "Differential", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Copy-Only ile diferansiyel yedek alınamaz.");
        }

        var safeBackupPath = EscapeSqlLiteral(backupPath);
        var bracketedDatabaseName = BracketDatabaseName(databaseName);

        // Options keep a fixed order: COMPRESSION, COPY_ONLY, CHECKSUM, DIFFERENTIAL. A full
        // backup with compression and checksum gets "WITH COMPRESSION, CHECKSUM"; with no flags
        // the clause is empty and the statement ends after TO DISK.
        var options = new List<string>();

        if (useCompression)
            options.Add("COMPRESSION");

        if (useCopyOnly)
            options.Add("COPY_ONLY");

        if (useChecksum)
            options.Add("CHECKSUM");

        if (string.Equals(backupType, "Differential", StringComparison.OrdinalIgnoreCase))
            options.Add("DIFFERENTIAL");

        var withClause = options.Count > 0
            ? "WITH " + string.Join(", ", options)
            : string.Empty;

        return $@"
            BACKUP DATABASE {bracketedDatabaseName}
            TO DISK = N'{safeBackupPath}'
            {withClause}";
    }

    /// <summary>
    /// Closing brackets are doubled before wrapping, so a]b becomes [a]]b].
    /// </summary>
    private static string BracketDatabaseName(string databaseName)
    {
        var safe = databaseName.Replace("]", "]]", StringComparison.Ordinal);
        return $"[{safe}]";
    }

    /// <summary>
    /// Takes the three option flags from the config and forwards them to the flag-based overload.
    /// </summary>
    public static async Task ExecuteBackupCommandWithCompatibilityAsync(
        SqlConnection connection,
        string databaseName,
        string backupPath,
        SqlBackupConfig config,
        string backupType,
        Action<string>? logWarning,
        CancellationToken ct)
    {
        await ExecuteBackupCommandWithCompatibilityAsync(
            connection,
            databaseName,
            backupPath,
            config.UseCompression,
            config.UseCopyOnly,
            config.UseChecksum,
            backupType,
            logWarning,
            ct)
            .ConfigureAwait(false);
    }

    public static async Task ExecuteBackupCommandWithCompatibilityAsync(
        SqlConnection connection,
        string databaseName,
        string backupPath,
        bool useCompression,
        bool useCopyOnly,
        bool useChecksum,
        string backupType,
        Action<string>? logWarning,
        CancellationToken ct)
    {
        var sql = BuildBackupCommand(
            databaseName,
            backupPath,
            useCompression,
            useCopyOnly,
            useChecksum,
            backupType);

        try
        {
            // CommandTimeout is in seconds, so the client waits up to an hour for the backup.
            await using var command = new SqlCommand(sql, connection)
            {
                CommandTimeout = 3600
            };

            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (SqlException sqlEx) when (useCompression && IsCompressionNotSupported(sqlEx))
        {
            // Reached only when compression was requested and the error text reads as unsupported
            // compression; any other failure propagates. The retry keeps the other options, reuses
            // the same connection and is not caught if it fails.
            logWarning?.Invoke(
                "SQL Server COMPRESSION desteklemiyor, sıkıştırmasız tekrar deneniyor. DB: " +
                databaseName + ", Yol: " + backupPath);

            var sqlWithoutCompression = BuildBackupCommand(
                databaseName,
                backupPath,
                useCompression: false,
                useCopyOnly,
                useChecksum,
                backupType);

            await using var fallbackCommand = new SqlCommand(sqlWithoutCompression, connection)
            {
                CommandTimeout = 3600
            };

            await fallbackCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Decides by message text alone, ignoring case: either the exact phrase appears, or both
    /// "compression" and "not supported" appear anywhere.
    /// </summary>
    public static bool IsCompressionNotSupported(SqlException sqlEx)
    {
        return sqlEx.Message.Contains("WITH COMPRESSION is not supported", StringComparison.OrdinalIgnoreCase) ||
               (sqlEx.Message.Contains("compression", StringComparison.OrdinalIgnoreCase) &&
                sqlEx.Message.Contains("not supported", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Opens its own connection from the given string and runs RESTORE VERIFYONLY with a 30-minute
    /// timeout. A failed verification surfaces as the thrown exception.
    /// </summary>
    public static async Task VerifyBackupAsync(string connectionString, string backupPath, CancellationToken ct)
    {
        await using var verifyConnection = new SqlConnection(connectionString);
        await verifyConnection.OpenAsync(ct).ConfigureAwait(false);

        var verifySql = $@"RESTORE VERIFYONLY FROM DISK = N'{EscapeSqlLiteral(backupPath)}';";

        await using var verifyCmd = new SqlCommand(verifySql, verifyConnection)
        {
            CommandTimeout = 1800
        };

        await verifyCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public static async Task ValidateRestoreChainAsync(SqlConnection connection, string fullPath, string? diffPath, CancellationToken ct)
    {
        // Both headers are read in turn on the shared connection. Each reader is disposed before
        // the next command starts, because a connection serves one open reader at a time unless
        // MARS is enabled.
        var full = await ReadHeaderAsync(
            connection,
            fullPath,
            ct).ConfigureAwait(false);

        var diff = string.IsNullOrWhiteSpace(diffPath)
            ? null
            : await ReadHeaderAsync(
                connection,
                diffPath,
                ct).ConfigureAwait(false);

        ValidateRestoreChainHeaders(full, diff);
    }

    /// <summary>
    /// Expects dictionaries keyed by RESTORE HEADERONLY column names; a missing required key such
    /// as BackupType throws KeyNotFoundException. The full header is checked first, then the diff
    /// header only when one is given.
    /// </summary>
    public static void ValidateRestoreChainHeaders(
        IReadOnlyDictionary<string, object> full,
        IReadOnlyDictionary<string, object>? diff)
    {
        if (Convert.ToInt32(full["BackupType"]) != 1)
            throw new InvalidDataException("Seçilen tam yedek dosyası bir full database backup değil.");

        // A missing or DBNull IsDamaged column counts as undamaged.
        if (full.TryGetValue("IsDamaged", out var fullDamaged) &&
            fullDamaged is not DBNull &&
            Convert.ToBoolean(fullDamaged))
        {
            throw new InvalidDataException("Tam yedek SQL tarafından hasarlı olarak işaretlenmiş.");
        }

        if (diff is null)
            return;

        if (diff.TryGetValue("IsDamaged", out var diffDamaged) &&
            diffDamaged is not DBNull &&
            Convert.ToBoolean(diffDamaged))
        {
            throw new InvalidDataException("Fark yedeği SQL tarafından hasarlı olarak işaretlenmiş.");
        }

        // The diff must have BackupType 5, and a copy-only full is refused because it cannot serve
        // as a differential base.
        if (Convert.ToInt32(diff["BackupType"]) != 5 || Convert.ToBoolean(full["IsCopyOnly"]))
        {
            throw new InvalidDataException("Fark zinciri için normal full + differential yedek gerekli.");
        }

        // The diff must point at this exact full: its DifferentialBaseGUID must equal the full's
        // BackupSetGUID, and its DifferentialBaseLSN must equal the full's CheckpointLSN, compared
        // as decimals. A value that is not a Guid, or an LSN that is DBNull, fails the check
        // instead of causing a cast error.
        if (full["BackupSetGUID"] is not Guid fullBackupSetGuid ||
            diff["DifferentialBaseGUID"] is not Guid diffBaseGuid ||
            fullBackupSetGuid != diffBaseGuid ||
            full["CheckpointLSN"] is DBNull ||
            diff["DifferentialBaseLSN"] is DBNull ||
            Convert.ToDecimal(full["CheckpointLSN"]) != Convert.ToDecimal(diff["DifferentialBaseLSN"]))
        {
            throw new InvalidDataException("SQL tam/fark zinciri LSN/GUID uyuşmuyor. Hedef değiştirilmedi; yeni normal tam yedek alın.");
        }
    }

    /// <summary>
    /// Requires exactly one header row; zero rows and media holding several backup sets both throw
    /// InvalidDataException. Column names become case-insensitive keys, and values, including
    /// DBNull, are stored as returned.
    /// </summary>
    private static async Task<Dictionary<string, object>> ReadHeaderAsync(SqlConnection connection, string path, CancellationToken ct)
    {
        await using var command = new SqlCommand("RESTORE HEADERONLY FROM DISK = N'" + EscapeSqlLiteral(path) + "';", connection)
        { CommandTimeout = 120 };

        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            throw new InvalidDataException("SQL yedek başlığı boş.");

        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < reader.FieldCount; i++)
            values[reader.GetName(i)] = reader.GetValue(i);

        if (await reader.ReadAsync(ct).ConfigureAwait(false))
            throw new InvalidDataException("Birden fazla yedek seti içeren medya otomatik restore için desteklenmiyor.");

        return values;
    }
}
