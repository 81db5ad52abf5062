using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;

namespace BackupClient.Core.Sql;

/// <summary>.bak geri yükleme için T-SQL adlandırma yardımcıları ve sunucu tarafı okuma denemeleri.</summary>
public static class SqlBakRestoreHelper
{
    private static readonly char[] WindowsInvalidFileNameChars = "<>:\"/\\|?*".ToCharArray();

    /// <summary>[name] with any closing bracket doubled, e.g. a]b becomes [a]]b].</summary>
    public static string BracketQuotedIdentifier(string name) =>
        "[" + (name ?? string.Empty).Replace("]", "]]", StringComparison.Ordinal) + "]";

    /// <summary>Only safe inside a single-quoted N'...' literal.</summary>
    public static string EscapeSqlLiteral(string value) =>
        (value ?? string.Empty).Replace("'", "''", StringComparison.Ordinal);

    /// <summary>
    /// Keeps letters, digits, '_', '-', '.' and spaces; anything else becomes '_'. The result is
    /// trimmed and cut to <paramref name="maxLength"/>, and may be empty.
    /// </summary>
    public static string SanitizeDbIdentifier(string? name, int maxLength = 128)
    {
        var sb = new StringBuilder();
        foreach (var ch in (name ?? string.Empty).Trim())
            sb.Append(char.IsLetterOrDigit(ch) || ch is '_' or '-' or '.' or ' ' ? ch : '_');
        var result = sb.ToString().Trim();
        if (maxLength > 0 && result.Length > maxLength)
            result = result[..maxLength].Trim();
        return result;
    }

    /// <summary>Windows-invalid and control characters become '_'; trailing dots and spaces go; empty gives the fallback.</summary>
    public static string SanitizeWindowsFileNameSegment(string? segment, string fallback)
    {
        var sb = new StringBuilder();
        foreach (var ch in segment ?? string.Empty)
            sb.Append(char.IsControl(ch) || Array.IndexOf(WindowsInvalidFileNameChars, ch) >= 0 ? '_' : ch);
        var result = sb.ToString().Trim().TrimEnd('.', ' ');
        return result.Length == 0 ? fallback : result;
    }

    /// <summary>RESTORE FILELISTONLY on the server; (false, message) when the server cannot read the file.</summary>
    public static Task<(bool Ok, string? Error)> TryVerifyFileListOnlyAsync(SqlConnection connection, string bakPath, CancellationToken ct = default) =>
        TryRunRestoreProbeAsync(connection, "RESTORE FILELISTONLY FROM DISK = @path;", bakPath, ct);

    /// <summary>RESTORE VERIFYONLY on the server; (false, message) when the backup is unreadable or damaged.</summary>
    public static Task<(bool Ok, string? Error)> TryVerifyOnlyAsync(SqlConnection connection, string bakPath, CancellationToken ct = default) =>
        TryRunRestoreProbeAsync(connection, "RESTORE VERIFYONLY FROM DISK = @path;", bakPath, ct);

    /// <summary>The instance's default backup folder, or null when the server does not report one.</summary>
    public static async Task<string?> GetServerBackupDirectoryAsync(SqlConnection connection, CancellationToken ct = default)
    {
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync(ct).ConfigureAwait(false);
        try
        {
            // InstanceDefaultBackupPath exists from SQL Server 2019; older servers keep it in the
            // instance registry key.
            await using var cmd = new SqlCommand(
                "DECLARE @dir nvarchar(4000) = CONVERT(nvarchar(4000), SERVERPROPERTY('InstanceDefaultBackupPath'));" +
                "IF @dir IS NULL EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'Software\\Microsoft\\MSSQLServer\\MSSQLServer', N'BackupDirectory', @dir OUTPUT;" +
                "SELECT @dir;",
                connection) { CommandTimeout = 60 };
            var value = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            var dir = value as string;
            return string.IsNullOrWhiteSpace(dir) ? null : dir.Trim();
        }
        catch (SqlException ex)
        {
            Serilog.Log.Warning(ex, "SQL Server yedek klasörü okunamadı.");
            return null;
        }
    }

    private static async Task<(bool Ok, string? Error)> TryRunRestoreProbeAsync(SqlConnection connection, string sql, string bakPath, CancellationToken ct)
    {
        try
        {
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = new SqlCommand(sql, connection) { CommandTimeout = 7200 };
            cmd.Parameters.Add(new SqlParameter("@path", SqlDbType.NVarChar, 4000) { Value = bakPath });
            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Errors raised by RESTORE surface while the results are read, so all of them are drained.
            do
            {
                while (await reader.ReadAsync(ct).ConfigureAwait(false))
                {
                }
            }
            while (await reader.NextResultAsync(ct).ConfigureAwait(false));

            return (true, null);
        }
        catch (SqlException ex)
        {
            return (false, ex.Message);
        }
    }
}
