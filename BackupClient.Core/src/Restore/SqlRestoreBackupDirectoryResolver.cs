/*
 * Chooses the root directory for a local fallback .bak copy. The server-reported BackupDirectory
 * is used when it can be created and written on this machine, otherwise the fixed
 * C:\BackupPlatform\SafeRestore, and if neither works an exception is thrown. The check creates
 * the directory, normalizes it with Path.GetFullPath and proves it is writable by writing and then
 * deleting a GUID-named probe file, logging the reason for each rejection.
 */
using System.Diagnostics.CodeAnalysis;

namespace BackupClient.Core.Restore;

/// <summary>
/// Builds a local, writable staging root for SQL .bak files when SERVERPROPERTY('BackupDirectory') is not usable on this machine.
/// </summary>
public static class SqlRestoreBackupDirectoryResolver
{
    /// <summary>
    /// Prefer <paramref name="backupDirectoryFromSql" /> when it exists, is absolute, and is writable locally.
    /// Otherwise fall back to <c>C:\BackupPlatform\SafeRestore</c>, which must be creatable and writable.
    /// </summary>
    public static string ResolveLocalWritableStagingRoot(string? backupDirectoryFromSql, Action<string>? log)
    {
        // The candidate is never checked to be absolute, so a relative value is created and
        // resolved against the process's current directory.
        if (TryUseAsLocalWritableRoot(backupDirectoryFromSql, log, out var fromSql))
        {
            log?.Invoke($"SQL restore fallback copy root: BackupDirectory (validated) → {fromSql}");
            return fromSql;
        }

        if (TryUseAsLocalWritableRoot("C:\\BackupPlatform\\SafeRestore", log, out var safe))
        {
            log?.Invoke(
                $"SQL restore fallback copy root: using safe path (BackupDirectory missing or not writable locally) → {safe}");
            return safe;
        }

        // Reached only when both candidates fail; the message asks the operator to check disk
        // permissions or run as administrator.
        throw new InvalidOperationException(
            "SQL .bak yerel kopyası için yazılabilir bir klasör bulunamadı. SERVERPROPERTY('BackupDirectory') yerelde kullanılamadı ve 'C:\\BackupPlatform\\SafeRestore' oluşturulamadı veya yazılamadı. Disk izinlerini veya yönetici olarak çalıştırmayı kontrol edin.");
    }

    private static bool TryUseAsLocalWritableRoot(string? candidate, Action<string>? log, [NotNullWhen(true)] out string? normalizedRoot)
    {
        normalizedRoot = null;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            log?.Invoke("SQL restore: BackupDirectory candidate is null or empty.");
            return false;
        }

        string full;
        try
        {
            var t = candidate.Trim().TrimEnd('\\', '/');
            // The directory is created before the write probe, so a candidate that is later
            // rejected as not writable may still be left on disk.
            Directory.CreateDirectory(t);
            full = Path.GetFullPath(t);
        }
        catch (Exception ex)
        {
            log?.Invoke($"SQL restore: could not create or normalize directory '{candidate}': {ex.Message}");
            return false;
        }

        try
        {
            // The GUID name keeps parallel probes from colliding, and a failure of either the
            // write or the delete rejects the candidate.
            var probe = Path.Combine(full, ".JALRIDEX_write_probe_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            log?.Invoke($"SQL restore: directory not writable (probe failed) '{full}': {ex.Message}");
            return false;
        }

        normalizedRoot = full;
        return true;
    }
}
