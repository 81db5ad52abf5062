/*
 * Opens a short-lived connection aimed at the named database and runs one scalar query over its
 * user objects. A blank name, any exception or a result that is not a DateTime yields null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Shared.Contracts.Models;
using BackupClient.Core.Sql;

namespace BackupClient.SqlBackup;

/// <summary>
/// Hafif bir prob: kullanıcı nesnelerinin sistem kataloğundaki max(modify_date) değeri
/// delta seçimine dahil edilebilsin diye UTC olarak döndürülür.
/// Tam içerik hash'i yerine bir meta-marker kullanılıyor; 45 sn limit, sessiz hata (hiç atmaz).
/// </summary>
public static class SqlBackupObjectModifyDateProbe
{
    /// <summary>
    /// Server local time is shifted to UTC by subtracting the server's current offset in minutes,
    /// so at +180, 12:00 becomes 09:00. With no user objects, MAX is NULL and 1970-01-01 is
    /// returned instead, so an empty database still yields a value.
    /// </summary>
    private const string Sql =
@"SELECT CAST(ISNULL(DATEADD(MINUTE, -DATEPART(TZOFFSET, SYSDATETIMEOFFSET()), MAX(o.modify_date)), '1970-01-01') AS datetime2(3)) AS MaxMod
FROM sys.objects o WITH (NOLOCK)
WHERE o.is_ms_shipped = 0;";

    public static async Task<DateTime?> TryQueryMaxModifyDateUtcAsync(
        SqlBackupConfig config,
        string databaseName,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(databaseName))
            return null;

        var db = databaseName.Trim();

        try
        {
            // InitialCatalog is overridden so the query reads this database's sys.objects,
            // whatever catalog the configured string names.
            var builder = new SqlConnectionStringBuilder(SqlBackupConnectionStringHelper.Resolve(config))
            {
                InitialCatalog = db
            };

            // A shorter connect timeout is raised to 8 seconds: 5 becomes 8, while 15 stays.
            if (builder.ConnectTimeout < 8)
                builder.ConnectTimeout = 8;

            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);

            await using var cmd = new SqlCommand(Sql, conn)
            {
                CommandTimeout = 45
            };

            var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            
            // A value of unspecified kind is marked as UTC, since the query already converted it.
            return scalar is DateTime dt
                ? dt.Kind switch
                {
                    DateTimeKind.Utc => dt,
                    DateTimeKind.Local => dt.ToUniversalTime(),
                    _ => DateTime.SpecifyKind(dt, DateTimeKind.Utc)
                }
                : null;
        }
        catch
        {
            return null;
        }
    }
}
