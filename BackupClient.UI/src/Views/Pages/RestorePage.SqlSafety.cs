/*
 * Handles the SQL Server side of the restore page. It picks a new database name that does not yet
 * exist on the server and cleans identifiers and literals. It also turns a failed pre-overwrite
 * safety backup into a classified, localized explanation. Error text is sorted into a failure
 * kind, then combined with whether the server looks remote and which backup attempts failed,
 * giving a short status and a long user message. Both messages are stored in an exception's Data
 * dictionary so a caller can recognize the failure and read the text back, while a button handler
 * tests connections and small DTOs describe Google OAuth and Drive JSON.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.SqlClient;
using FluentFTP;
using BackupClient.BackupEngine;
using BackupClient.UI.Services;
using Shared.Contracts.Models;
using Shared.Contracts;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Management;
using System.ServiceProcess;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace BackupClient.UI.Views.Pages;

public partial class RestorePage : UserControl
{
    /// <summary>
    /// Cleans the base name, caps it at 80 characters and appends a compact GUID after the fixed
    /// prefix, then checks sys.databases on the already open connection. On a clash it appends _1,
    /// _2 and so on until DatabaseExistsAsync finds no match. Example: base "Sales-2023" becomes
    /// "Sales_2023", so the candidate is the prefix, "_Sales_2023_" and 32 hex digits.
    /// </summary>
    private static async Task<string> BuildNextRestoreDatabaseNameAsync(SqlConnection connection, string baseName, CancellationToken ct = default)
    {
        var safeBase = BuildSafeSqlIdentifier(baseName);
        if (string.IsNullOrWhiteSpace(safeBase))
            safeBase = "RestoreDb";

        // With a GUID in every name a clash is very unlikely, so the loop below normally runs zero
        // times. The 80-character cap plus the prefix and 32 hex digits keeps the name within SQL
        // Server's 128-character identifier limit.
        var normalizedPrefix = $"JalriDex_{safeBase.Substring(0, Math.Min(safeBase.Length, 80))}_{Guid.NewGuid():N}";
        var candidate = normalizedPrefix;
        var suffix = 1;
        while (await DatabaseExistsAsync(connection, candidate, ct))
        {
            candidate = $"{normalizedPrefix}_{suffix}";
            suffix++;
        }

        return candidate;
    }

    private static async Task<bool> DatabaseExistsAsync(SqlConnection connection, string databaseName, CancellationToken ct = default)
    {
        // The name is passed as a parameter rather than spliced into the SQL text. COUNT(1)
        // returns 0 for no match, so the scalar always holds a number.
        await using var cmd = new SqlCommand("SELECT COUNT(1) FROM sys.databases WHERE name = @name", connection);
        cmd.Parameters.AddWithValue("@name", databaseName);
        var scalar = await cmd.ExecuteScalarAsync(ct);
        var count = Convert.ToInt32(scalar);
        return count > 0;
    }

    /// <summary>
    /// Replaces, one for one, every character outside ASCII letters, digits and underscore with an
    /// underscore, so the length stays the same. Non-ASCII letters are replaced too. Example: "My
    /// Db.1" becomes "My_Db_1". Null input becomes "Database".
    /// </summary>
    private static string BuildSafeSqlIdentifier(string input)
    {
        var sanitized = Regex.Replace(input ?? "Database", "[^a-zA-Z0-9_]", "_");
        return string.IsNullOrWhiteSpace(sanitized) ? "Database" : sanitized;
    }

    /// <summary>
    /// Each kind selects a different reason line in BuildSqlSafetyBackupFailureMessages, and
    /// PathAccess also depends on whether the server looks remote.
    /// </summary>
    private enum SqlSafetyBackupFailureKind
    {
        PathAccess,
        PermissionDenied,
        DiskFull,
        GeneralSql
    }

    /// <summary>
    /// Lowercases the text and tests substrings in a fixed order: disk-full markers, then
    /// permission markers, then path markers, and otherwise GeneralSql. Each group holds English
    /// SQL Server phrases and Turkish equivalents. Order decides the result when a message holds
    /// markers from several groups. For example, "operating system error 5 ... access is denied ...
    /// path" is classified as PermissionDenied because that check runs before the path check. Null
    /// or empty text yields GeneralSql.
    /// </summary>
    private static SqlSafetyBackupFailureKind ClassifySqlSafetyBackupFailure(string errorText)
    {
        var text = (errorText ?? string.Empty).ToLowerInvariant();
        if (text.Contains("operating system error 112", StringComparison.Ordinal) ||
            text.Contains("disk full", StringComparison.Ordinal) ||
            text.Contains("not enough space", StringComparison.Ordinal) ||
            text.Contains("there is not enough space", StringComparison.Ordinal) ||
            text.Contains("yeterli alan", StringComparison.Ordinal) ||
            text.Contains("disk dolu", StringComparison.Ordinal))
        {
            return SqlSafetyBackupFailureKind.DiskFull;
        }

        if (text.Contains("operating system error 5", StringComparison.Ordinal) ||
            text.Contains("access is denied", StringComparison.Ordinal) ||
            text.Contains("permission denied", StringComparison.Ordinal) ||
            text.Contains("erişim engellendi", StringComparison.Ordinal) ||
            text.Contains("erişim reddedildi", StringComparison.Ordinal) ||
            text.Contains("yetki", StringComparison.Ordinal))
        {
            return SqlSafetyBackupFailureKind.PermissionDenied;
        }

        // The bare words "path" and "directory" match widely, so any remaining text containing
        // either one is classed as PathAccess.
        if (text.Contains("cannot open backup device", StringComparison.Ordinal) ||
            text.Contains("operating system error 3", StringComparison.Ordinal) ||
            text.Contains("path", StringComparison.Ordinal) ||
            text.Contains("directory", StringComparison.Ordinal) ||
            text.Contains("network path", StringComparison.Ordinal) ||
            text.Contains("bulunamadı", StringComparison.Ordinal))
        {
            return SqlSafetyBackupFailureKind.PathAccess;
        }

        return SqlSafetyBackupFailureKind.GeneralSql;
    }

    private static bool IsLikelyRemoteSqlDataSource(string dataSource)
    {
        var text = (dataSource ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // tcp:host,port formatını normalize et
        if (text.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase))
            text = text.Substring(4).Trim();

        // port ve instance kısımlarını ayıkla
        var commaIndex = text.IndexOf(',');
        if (commaIndex >= 0)
            text = text.Substring(0, commaIndex);
        var slashIndex = text.IndexOf('\\');
        if (slashIndex >= 0)
            text = text.Substring(0, slashIndex);

        // Trimming '.' turns the "." shorthand for a local instance (".\SQLEXPRESS" becomes ".")
        // into an empty string, which counts as local. Trimming the brackets lets "[::1]" match
        // ::1.
        text = text.Trim().Trim('[', ']', '.');
        if (string.IsNullOrWhiteSpace(text))
            return false;

        if (text.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("::1", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only the bare machine name matches here. A fully qualified name or an IP address of this
        // machine falls through and counts as remote.
        var machineName = Environment.MachineName?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(machineName) &&
            text.Equals(machineName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each text is fetched by key through _uiLanguageService.T, with a Turkish default. The user
    /// message has these sections in order: reason, attempt detail, fixed solutions, risk warning,
    /// and the last error, shown as "-" when blank.
    /// </summary>
    private (string ShortMessage, string UserMessage) BuildSqlSafetyBackupFailureMessages(
        SqlSafetyBackupFailureKind kind,
        bool isRemoteSql,
        bool localAttemptFailed,
        bool uncAttemptFailed,
        bool uncConfigured,
        string uncPath,
        string finalError)
    {
        var shortMessage = _uiLanguageService.T(
            "restore.operation.sqlSafetyBackupFailedStoppedShort",
            "Güvenlik yedeği alınamadı - işlem durduruldu");

        var reasonText = kind switch
        {
            SqlSafetyBackupFailureKind.PathAccess => _uiLanguageService.T(
                "restore.sql.safetyBackupReason.pathAccess",
                "SQL Server yedekleme yoluna erişemedi."),
            SqlSafetyBackupFailureKind.PermissionDenied => _uiLanguageService.T(
                "restore.sql.safetyBackupReason.permissionDenied",
                "SQL Server hesabının yedekleme klasörüne yazma izni yok."),
            SqlSafetyBackupFailureKind.DiskFull => _uiLanguageService.T(
                "restore.sql.safetyBackupReason.diskFull",
                "Yedekleme hedefinde yeterli boş alan yok."),
            _ => _uiLanguageService.T(
                "restore.sql.safetyBackupReason.general",
                "SQL Server güvenlik yedeği komutu sırasında hata aldı.")
        };

        // For a remote server, the generic path reason is replaced because the backup folder on
        // this computer is what the server cannot reach.
        if (kind == SqlSafetyBackupFailureKind.PathAccess && isRemoteSql)
        {
            reasonText = _uiLanguageService.T(
                "restore.sql.safetyBackupReason.remotePathAccess",
                "SQL Server bu bilgisayardaki yedekleme klasörüne erişemiyor.");
        }

        string attemptDetailText;
        // Chooses one of three detail texts: both the local and the UNC attempts failed; the local
        // attempt failed while UNC is configured; or otherwise the local-only line, which also
        // covers localAttemptFailed being false. An empty UNC path is shown as "-".
        if (localAttemptFailed && uncConfigured && uncAttemptFailed)
        {
            attemptDetailText = string.Format(
                _uiLanguageService.T(
                    "restore.sql.safetyBackupAttemptDetail.localAndUncFailed",
                    "- Önce yerel klasöre yedek alınmaya çalışıldı ancak başarısız oldu.\n- Ağ yolu üzerinden yedek alınmaya çalışıldı ancak bu da başarısız oldu. (UNC: {0})"),
                string.IsNullOrWhiteSpace(uncPath) ? "-" : uncPath);
        }
        else if (localAttemptFailed && uncConfigured)
        {
            attemptDetailText = string.Format(
                _uiLanguageService.T(
                    "restore.sql.safetyBackupAttemptDetail.localFailedUncConfigured",
                    "- Önce yerel klasöre yedek alınmaya çalışıldı ancak başarısız oldu.\n- Ağ yolu fallback tanımlı ancak güvenlik yedeği tamamlanamadı. (UNC: {0})"),
                string.IsNullOrWhiteSpace(uncPath) ? "-" : uncPath);
        }
        else
        {
            attemptDetailText = _uiLanguageService.T(
                "restore.sql.safetyBackupAttemptDetail.localOnlyFailed",
                "- Önce yerel klasöre yedek alınmaya çalışıldı ancak başarısız oldu.");
        }

        var solutionsText =
            _uiLanguageService.T(
                "restore.sql.safetyBackupSolutions",
                "- SQL Server ile aynı makinede restore işlemini çalıştırın\nveya\n- SQL Server’ın erişebileceği bir ağ paylaşımı (UNC path) tanımlayın\n- Gerekirse SQL Server servis hesabına klasör erişim izni verin");

        var riskWarningText =
            _uiLanguageService.T(
                "restore.sql.safetyBackupRiskWarning",
                "Once mevcut veritabanını yedekle seçeneği işaretli olduğu için işlem güvenlik amacıyla durduruldu.\n\nBu seçeneği kaldırarak devam edebilirsiniz, ancak bu durumda mevcut veritabanı üzerine yazılacak ve veri kaybı riski oluşacaktır.");

        // Placeholders {0} to {4} map to the arguments in the order below. A translation using an
        // index of 5 or higher makes string.Format throw a FormatException.
        var userMessage = string.Format(
            _uiLanguageService.T(
                "restore.sql.safetyBackupFailedDetailedUser",
                "Üzerine yazma işleminden önce mevcut veritabanı için güvenlik yedeği alınması gerekiyordu, ancak bu işlem başarısız oldu.\n\nSebep:\n{0}\n\nDetay:\n{1}\n\nÇözüm önerileri:\n{2}\n\n⚠️ ÖNEMLİ:\n{3}\n\nSon hata:\n{4}"),
            reasonText,
            attemptDetailText,
            solutionsText,
            riskWarningText,
            string.IsNullOrWhiteSpace(finalError) ? "-" : finalError);

        return (shortMessage, userMessage);
    }

    /// <summary>
    /// The exception's Message is the short status. The Data entries hold a true flag plus both
    /// messages. TryGetSqlSafetyBackupErrorMessages reads the same three keys, so the key strings
    /// must stay identical in both methods.
    /// </summary>
    private InvalidOperationException CreateSqlSafetyBackupFailureException(string shortStatus, string userMessage, Exception? inner = null)
    {
        var ex = new InvalidOperationException(shortStatus, inner);
        ex.Data["sql_safety_backup_failure"] = true;
        ex.Data["sql_safety_backup_short"] = shortStatus;
        ex.Data["sql_safety_backup_user"] = userMessage;
        return ex;
    }

    private static bool TryGetSqlSafetyBackupErrorMessages(Exception ex, out string shortMessage, out string userMessage)
    {
        shortMessage = string.Empty;
        userMessage = string.Empty;
        // Only a boxed true passes this check. A missing key reads as null and returns false with
        // both out values empty. A missing message entry falls back to ex.Message.
        if (ex.Data["sql_safety_backup_failure"] is not true)
            return false;
        shortMessage = ex.Data["sql_safety_backup_short"] as string ?? ex.Message;
        userMessage = ex.Data["sql_safety_backup_user"] as string ?? ex.Message;
        return true;
    }

    /// <summary>
    /// Doubles single quotes so the value can sit inside a '...' T-SQL literal, so "it's" becomes
    /// "it''s". The value must not be null, because calling Replace on null throws.
    /// </summary>
    private static string EscapeSqlLiteral(string value)
    {
        return value.Replace("'", "''", StringComparison.Ordinal);
    }

    /// <summary>
    /// Unspecified values are treated as UTC. For example, 12:00 Unspecified reads as 15:00 on a
    /// machine at UTC+3.
    /// </summary>
    private static DateTime NormalizeServerTimeToLocal(DateTime value)
    {
        return value.Kind switch
        {
            DateTimeKind.Utc => value.ToLocalTime(),
            DateTimeKind.Local => value,
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime()
        };
    }

    #region SQL Restore Event Handlers

    /// <summary>
    /// Checks the inputs, opens a connection and runs SELECT DB_NAME() to show which database the
    /// login lands in. Because this is an async void WPF handler, every exception is caught and
    /// shown here rather than escaping.
    /// </summary>
    private async void BtnTestSqlConnection_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var server = TxtSqlServer.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(server))
            {
                LocalizedMessageBox.Show("SQL Server/IP alanı boş bırakılamaz.", "Backup",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A blank or non-numeric port falls back to 1433, the SQL Server default.
            var port = int.TryParse(TxtSqlPort.Text, out var p) ? p : 1433;
            var useSqlAuth = RbSqlAuth.IsChecked == true;
            var username = TxtSqlUsername.Text?.Trim() ?? string.Empty;
            var password = PwdSqlPassword.Password ?? string.Empty;

            if (useSqlAuth && string.IsNullOrWhiteSpace(username))
            {
                LocalizedMessageBox.Show("SQL Auth seçiliyse kullanıcı adı girilmelidir.", "Backup",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var connectionString = BuildSqlConnectionString(server, port, useSqlAuth, username, password);
            await using var conn = new SqlConnection(connectionString);
            await conn.OpenAsync();
            await using var cmd = new SqlCommand("SELECT DB_NAME()", conn);
            var currentDb = Convert.ToString(await cmd.ExecuteScalarAsync()) ?? "master";
            LocalizedMessageBox.ShowRaw(
                $"SQL bağlantısı başarılı.\nSunucu: {TxtSqlServer.Text}:{port}\nDB: {currentDb}",
                "Backup", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LocalizedMessageBox.ShowRaw($"SQL bağlantı testi başarısız:\n{ex.Message}",
                "Backup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    #endregion

    /// <summary>
    /// Both paths sit under the AbClientPaths.AppDataAbRoot folder and are computed once, when the
    /// type is initialized.
    /// </summary>
    private static readonly string RestoreHistoryPath = Path.Combine(AbClientPaths.AppDataAbRoot(), "restore_history.json");

    private static readonly string RestoreOperationLogPath = Path.Combine(AbClientPaths.AppDataAbRoot(), "Logs", "restore_operations.log");

    /// <summary>
    /// Maps a Google OAuth token response through snake_case JSON names. A missing access_token
    /// leaves an empty string, while a missing refresh_token leaves null.
    /// </summary>
    private sealed class GoogleOAuthTokenPayload
    {
        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }

        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// One page of a Google Drive files list. A non-null NextPageToken means another page can be
    /// requested with it.
    /// </summary>
    private sealed class GoogleDriveFilesListResponse
    {
        [JsonPropertyName("files")]
        public List<GoogleDriveFileItem>? Files { get; set; }

        [JsonPropertyName("nextPageToken")]
        public string? NextPageToken { get; set; }
    }

    private sealed class GoogleDriveFileItem
    {
        [JsonPropertyName("modifiedTime")]
        public string? ModifiedTime { get; set; }

        /// <summary>
        /// Drive sends size as a JSON string, so it stays a string here, just like ModifiedTime.
        /// Any conversion to a number happens outside this class.
        /// </summary>
        [JsonPropertyName("size")]
        public string? Size { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("mimeType")]
        public string MimeType { get; set; } = string.Empty;
    }
}
