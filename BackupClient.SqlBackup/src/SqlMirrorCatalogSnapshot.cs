/*
 * Reads a small fingerprint of a SQL Server database's catalog so a mirror can be compared with
 * its source. The fingerprint holds a checksum over each object's name, type and modify date, the
 * table and view counts, and the latest object modify date. It can also hold the maximum value of
 * one configured column. TryCaptureAsync opens a connection to the named database and runs the
 * catalog query. If a freshness spec is set, it runs the query built by TryBuildFreshnessSql on
 * the same connection. Dates are converted to UTC, and any failure yields null.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using BackupClient.Core.Sql;
using Microsoft.Data.SqlClient;
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

/// <summary>
/// Ayna bütünlük karşılaştırması: sys.objects üzerinden hafif teyit özetleri.
/// </summary>
public static class SqlMirrorCatalogSnapshot
{
    /// <summary>
    /// Returns one row. ISNULL turns the NULL that CHECKSUM_AGG gives over no rows into 0, while
    /// LatestMod stays NULL when no object has a modify date.
    /// </summary>
    private const string CaptureSql = """
SELECT
    ISNULL((SELECT CHECKSUM_AGG(BINARY_CHECKSUM(name, type, modify_date)) FROM sys.objects), 0) AS ObjectChecksum,
    (SELECT COUNT(*) FROM sys.tables) AS TableCnt,
    (SELECT COUNT(*) FROM sys.views) AS ViewCnt,
    (SELECT MAX(modify_date) FROM sys.objects WHERE modify_date IS NOT NULL) AS LatestMod;
""";

    /// <summary>
    /// A null snapshot, or one without a checksum, is not enough for a mirror comparison.
    /// </summary>
    public static bool IsSnapshotSufficientForMirror(MirrorSourceCatalogSnapshot? s) =>
        s?.ObjectChecksumAggregate is not null;

    public static async Task<MirrorSourceCatalogSnapshot?> TryCaptureAsync(
        SqlBackupConfig config,
        string databaseName,
        CancellationToken ct,
        MirrorDataFreshnessSpec? dataFreshness = null)
    {
        // Takes the connection string from the config and passes it, with the other arguments, to
        // the string-based overload.
        var conn = SqlBackupConnectionStringHelper.Resolve(config);
        return await TryCaptureAsync(conn, databaseName, ct, dataFreshness).ConfigureAwait(false);
    }

    public static async Task<MirrorSourceCatalogSnapshot?> TryCaptureAsync(
        string connectionString,
        string databaseName,
        CancellationToken ct,
        MirrorDataFreshnessSpec? dataFreshness = null)
    {
        // A null or blank name returns null without opening a connection.
        var name = (databaseName ?? string.Empty).Trim();
        if (name.Length == 0)
            return null;
        try
        {
            MirrorSourceCatalogSnapshot snap;
            // Overriding InitialCatalog makes both queries run against the named database,
            // whatever catalog the given string names.
            var b = new SqlConnectionStringBuilder(connectionString)
            {
                InitialCatalog = name,
                ConnectTimeout = 15
            };
            await using var conn = new SqlConnection(b.ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using (var cmd = new SqlCommand(CaptureSql, conn) { CommandTimeout = 60 })
            await using (var rdr = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                // No row means there is nothing to compare, so no snapshot is returned.
                if (!await rdr.ReadAsync(ct).ConfigureAwait(false))
                    return null;
                // DBNull counts become 0, while the checksum and date become null, so
                // IsSnapshotSufficientForMirror can tell a missing checksum apart.
                snap = new MirrorSourceCatalogSnapshot
                {
                    ObjectChecksumAggregate = rdr["ObjectChecksum"] is DBNull ? null : Convert.ToInt64(rdr["ObjectChecksum"]),
                    TableCount = rdr["TableCnt"] is DBNull ? 0 : Convert.ToInt32(rdr["TableCnt"]),
                    ViewCount = rdr["ViewCnt"] is DBNull ? 0 : Convert.ToInt32(rdr["ViewCnt"]),
                    LatestObjectModifyUtc = rdr["LatestMod"] is DBNull ? null : NormalizeToUtc(rdr["LatestMod"])
                };
            }
            // The reader block above has already been disposed, so this second command can use the
            // same connection. When the spec is missing or its names fail validation,
            // DataFreshnessMaxUtc is left unset.
            if (dataFreshness is not null && dataFreshness.IsConfigured &&
                TryBuildFreshnessSql(dataFreshness, out var freshSql))
            {
                await using var cmd2 = new SqlCommand(freshSql, conn) { CommandTimeout = 120 };
                var raw = await cmd2.ExecuteScalarAsync(ct).ConfigureAwait(false);
                snap.DataFreshnessMaxUtc = raw is DBNull or null ? null : NormalizeToUtc(raw);
            }
            return snap;
        }
        catch
        {
            // Connection errors, query errors and cancellation all end here as null, the same
            // result as an empty name.
            return null;
        }
    }

    /// <summary>Geçerli şema/tablo/kolon adlarıyla MAX sorgusu üretir; aksi halde <see langword="false"/>.</summary>
    public static bool TryBuildFreshnessSql(MirrorDataFreshnessSpec spec, out string sql)
    {
        sql = string.Empty;
        // A blank schema trims to empty and fails validation here, unlike
        // TryNormalizeFreshnessInputs, which turns it into dbo.
        var sch = (spec.Schema ?? "dbo").Trim();
        var tab = (spec.Table ?? string.Empty).Trim();
        var col = (spec.Column ?? string.Empty).Trim();
        // The pattern needs at least one letter, digit or underscore, so empty names fail. Names
        // with a ] or a space cannot close the bracket quoting below.
        if (!SafeIdentifier.IsMatch(sch) || !SafeIdentifier.IsMatch(tab) || !SafeIdentifier.IsMatch(col))
            return false;
        // For example, dbo, Orders and CreatedAt give SELECT MAX([CreatedAt]) AS m FROM
        // [dbo].[Orders].
        sql = $"SELECT MAX([{col}]) AS m FROM [{sch}].[{tab}]";
        return true;
    }

    /// <summary>Tablo boşken kolon ve şema varsayılanı; tabloyla birlikte kolon zorunlu.</summary>
    public static bool TryNormalizeFreshnessInputs(
        string? schemaInput,
        string? tableInput,
        string? columnInput,
        out MirrorDataFreshnessSpec? spec,
        out string? errorMessage)
    {
        spec = null;
        errorMessage = null;
        var table = (tableInput ?? string.Empty).Trim();
        var column = (columnInput ?? string.Empty).Trim();
        var schema = string.IsNullOrWhiteSpace(schemaInput) ? "dbo" : schemaInput.Trim();

        // An empty table means freshness is not configured. The method then succeeds with a null
        // spec and no error, unless a column was given.
        if (table.Length == 0)
        {
            if (column.Length > 0)
            {
                errorMessage = "Tablo boşken tarih/sıralama kolonu kullanılamaz.";
                return false;
            }
            return true;
        }

        if (column.Length == 0)
        {
            errorMessage = "Tablo doldurulduğunda tarih/sıralama kolonu zorunludur.";
            return false;
        }

        // Same check as TryBuildFreshnessSql, so an accepted spec will always build a query there.
        if (!SafeIdentifier.IsMatch(schema) || !SafeIdentifier.IsMatch(table) || !SafeIdentifier.IsMatch(column))
        {
            errorMessage = "Şema, tablo ve kolon yalnızca harf, rakam ve alt çizgi içerebilir.";
            return false;
        }

        spec = new MirrorDataFreshnessSpec
        {
            Schema = schema,
            Table = table,
            Column = column
        };
        return true;
    }

    /// <summary>Kaynak üzerinde <c>MAX([kolon])</c>; UTC normalize.</summary>
    public static async Task<(bool Ok, DateTime? MaxUtc, string? Error)> TryQueryDataFreshnessMaxAsync(
        string connectionString,
        string databaseName,
        MirrorDataFreshnessSpec freshness,
        CancellationToken ct)
    {
        // Names are checked before any connection is opened.
        if (!TryBuildFreshnessSql(freshness, out var sql))
            return (false, null, "Geçersiz şema, tablo veya kolon.");
        var name = (databaseName ?? string.Empty).Trim();
        if (name.Length == 0)
            return (false, null, "Veritabanı adı gerekli.");
        try
        {
            var b = new SqlConnectionStringBuilder(connectionString)
            {
                InitialCatalog = name,
                ConnectTimeout = 15
            };
            await using var conn = new SqlConnection(b.ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
            var raw = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // MAX over an empty table, or a column that is all NULL, is a success with no value.
            if (raw is DBNull || raw is null)
                return (true, null, null);
            return (true, NormalizeToUtc(raw), null);
        }
        catch (Exception ex)
        {
            // Unlike TryCaptureAsync, the exception message goes back to the caller.
            return (false, null, ex.Message);
        }
    }

    private static DateTime? NormalizeToUtc(object sqlDateTime)
    {
        try
        {
            var dt = Convert.ToDateTime(sqlDateTime, CultureInfo.InvariantCulture);
            // A value with Unspecified kind is read as local time on this machine. For example,
            // 12:00 on a UTC+3 machine becomes 09:00 UTC.
            return dt.Kind switch
            {
                DateTimeKind.Utc => dt,
                DateTimeKind.Local => dt.ToUniversalTime(),
                _ => DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime()
            };
        }
        catch
        {
            // A value that cannot be converted to DateTime gives null, not an exception.
            return null;
        }
    }

    private static readonly Regex SafeIdentifier = new(@"^[a-zA-Z0-9_]+$", RegexOptions.CultureInvariant);
}
