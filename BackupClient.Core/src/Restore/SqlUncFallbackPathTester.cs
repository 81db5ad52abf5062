/*
 * Checks whether a UNC folder can serve as a location SQL Server can read. It validates the path
 * format, writes a small token-named temp file, reads it back, asks a caller-supplied SQL check
 * whether the server sees that file, then tries to delete it. Every file and SQL operation comes
 * in as a delegate, so the method itself touches neither disk nor database. The outcome is a
 * result record with a status, a reason code, Turkish detail text and flags.
 */
using System.Text;
using Microsoft.Data.SqlClient;

namespace BackupClient.Core.Restore;

public static class SqlUncFallbackPathTester
{
    /// <summary>
    /// A path must start with two backslashes and have non-empty server and share segments. For
    /// example, "\\srv\share" splits to ["srv","share"] and passes, while "\\srv" yields one
    /// segment and fails.
    /// </summary>
    public static bool IsValidUncPathFormat(string? path)
    {
        var p = (path ?? string.Empty).Trim();
        if (!p.StartsWith(@"\\", StringComparison.Ordinal))
            return false;
        var parts = p.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[0]) && !string.IsNullOrWhiteSpace(parts[1]);
    }

    public static async Task<SqlUncFallbackPathTestResult> TestAsync(
        string? uncPath,
        Func<string, bool> directoryExists,
        Func<string, Task> createDirectoryAsync,
        Func<string, byte[], Task> writeFileAsync,
        Func<string, Task<byte[]>> readFileAsync,
        Func<string, Task> deleteFileAsync,
        Func<string, Task<(bool Executed, bool Visible, string SqlMessage)>> sqlVisibilityCheckAsync,
        Func<string> tokenFactory,
        Action<string>? log = null,
        CancellationToken ct = default)
    {
        // Null is treated as an empty path. The early returns for empty or badly formatted paths
        // happen before the try block, so no file is written or deleted.
        var folder = (uncPath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(folder))
            return new SqlUncFallbackPathTestResult(SqlUncFallbackPathTestStatus.Failed, "empty_path", "UNC yolu tanımlı değil.", false, false, false, false, null);
        if (!IsValidUncPathFormat(folder))
            return new SqlUncFallbackPathTestResult(SqlUncFallbackPathTestStatus.Failed, "invalid_unc_format", "UNC yolu \\\\sunucu\\paylasim formatında olmalıdır.", false, false, false, false, null);

        // A blank token falls back to a 32-digit hex GUID. Otherwise tokenFactory is called a
        // second time, and that second value names the file.
        var token = string.IsNullOrWhiteSpace(tokenFactory()) ? Guid.NewGuid().ToString("N") : tokenFactory();

        // The file is hidden-style, for example ".bp_test_<token>.tmp", placed directly in the
        // tested folder.
        var testFile = Path.Combine(folder, $".bp_test_{token}.tmp");
        var payload = Encoding.UTF8.GetBytes($"JALRIDEX_unc_test|{DateTime.UtcNow:O}");
        var cleanupFailed = false;
        SqlUncFallbackPathTestResult result;
        try
        {
            // Cancellation is checked only here, before any I/O. The exception lands in the
            // general catch and is reported as "io_error", and the finally block still tries to
            // delete the file.
            ct.ThrowIfCancellationRequested();
            if (!directoryExists(folder))
                await createDirectoryAsync(folder).ConfigureAwait(false);

            await writeFileAsync(testFile, payload).ConfigureAwait(false);
            var readBack = await readFileAsync(testFile).ConfigureAwait(false);
            // Only the length of the read-back data is checked; the content is not compared with
            // the payload.
            if (readBack.Length == 0)
            {
                result = new SqlUncFallbackPathTestResult(SqlUncFallbackPathTestStatus.Failed, "write_read_failed", "Test dosyası okunamadı.", false, false, false, false, testFile);
            }
            else
            {
                // The SQL check runs only after the local write and read have worked.
                var sql = await sqlVisibilityCheckAsync(testFile).ConfigureAwait(false);
                if (sql.Executed && sql.Visible)
                {
                    // Executed and visible means full success.
                    result = new SqlUncFallbackPathTestResult(SqlUncFallbackPathTestStatus.Success, "ok", null, false, true, true, false, testFile);
                }
                else if (sql.Executed && !sql.Visible)
                {
                    // Executed but not visible is a failure. The SQL message is used when one is
                    // given.
                    result = new SqlUncFallbackPathTestResult(SqlUncFallbackPathTestStatus.Failed, "sql_not_visible", string.IsNullOrWhiteSpace(sql.SqlMessage) ? "SQL Server UNC test dosyasını göremedi." : sql.SqlMessage, false, true, false, false, testFile);
                }
                else
                {
                    // If the check could not execute, local access is proven but SQL visibility is
                    // unknown, hence PartialSuccess.
                    result = new SqlUncFallbackPathTestResult(SqlUncFallbackPathTestStatus.PartialSuccess, "sql_unknown", string.IsNullOrWhiteSpace(sql.SqlMessage) ? "SQL doğrulaması yapılamadı." : sql.SqlMessage, false, false, false, true, testFile);
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            result = new SqlUncFallbackPathTestResult(SqlUncFallbackPathTestStatus.Failed, "access_denied", ex.Message, false, false, false, false, testFile);
        }
        catch (DirectoryNotFoundException ex)
        {
            // This catch sits before the IOException one because DirectoryNotFoundException
            // derives from IOException and would otherwise be reported as "io_error".
            result = new SqlUncFallbackPathTestResult(SqlUncFallbackPathTestStatus.Failed, "path_not_found", ex.Message, false, false, false, false, testFile);
        }
        catch (IOException ex)
        {
            result = new SqlUncFallbackPathTestResult(SqlUncFallbackPathTestStatus.Failed, "io_error", ex.Message, false, false, false, false, testFile);
        }
        catch (Exception ex)
        {
            // Any other exception, including cancellation, is also reported as "io_error".
            result = new SqlUncFallbackPathTestResult(SqlUncFallbackPathTestStatus.Failed, "io_error", ex.Message, false, false, false, false, testFile);
        }
        finally
        {
            // Deletion runs in every case after the try, even when the write never happened. A
            // throw from the delegate marks cleanup as failed instead of escaping.
            try
            {
                await deleteFileAsync(testFile).ConfigureAwait(false);
                log?.Invoke("[SQL-RESTORE] UNC test cleanup success");
            }
            catch (Exception cleanupEx)
            {
                cleanupFailed = true;
                log?.Invoke($"[SQL-RESTORE] UNC test cleanup fail: {cleanupEx.Message}");
            }
        }

        if (cleanupFailed)
        {
            // Failed stays Failed and keeps its reason code. Success or PartialSuccess becomes
            // PartialSuccess with "cleanup_failed". For example, "ok" plus a failed delete gives
            // PartialSuccess, "cleanup_failed" and the detail "Test dosyası silinemedi.".
            var merged = result.Status == SqlUncFallbackPathTestStatus.Failed
                ? SqlUncFallbackPathTestStatus.Failed
                : SqlUncFallbackPathTestStatus.PartialSuccess;
            result = result with
            {
                Status = merged,
                CleanupFailed = true,
                ReasonCode = merged == SqlUncFallbackPathTestStatus.Failed ? result.ReasonCode : "cleanup_failed",
                Detail = string.IsNullOrWhiteSpace(result.Detail) ? "Test dosyası silinemedi." : $"{result.Detail}\nTest dosyası silinemedi."
            };
        }

        return result;
    }
}
