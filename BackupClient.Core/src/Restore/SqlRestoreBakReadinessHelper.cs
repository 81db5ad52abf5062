/*
 * Confirms that SQL Server itself can read a staged .bak before a restore is attempted. Non-.bak
 * paths pass straight through unprobed. The connection is opened if needed and RESTORE
 * FILELISTONLY then VERIFYONLY run through SqlBakRestoreHelper; when FILELISTONLY passes on the
 * staged path, that path is returned. When it fails, the file is copied into
 * "<root>\BackupPlatformSqlRestore\<guid>", where the root comes from the resolver fed with the
 * server's BackupDirectory, both probes run again on the copy, and the returned flag reports that
 * the copy is in use.
 */
using BackupClient.Core.Sql;
using Microsoft.Data.SqlClient;

namespace BackupClient.Core.Restore;

/// <summary>
/// After staging the .bak to a SQL-readable path, probes it with FILELISTONLY.
/// If FILELISTONLY fails, falls back to a local staging copy.
/// </summary>
public static class SqlRestoreBakReadinessHelper
{
    /// <summary>
    /// Returns a .bak path that passed FILELISTONLY and VERIFYONLY for the current SQL connection.
    /// </summary>
    public static async Task<(string Path, bool UsedLocalFallbackCopy)> EnsureBakReadableBySqlServerOrFallbackAsync(
        SqlConnection connection,
        string stagedBakPath,
        SqlRestoreBakDiagnostics? diagnostics,
        Action<string>? log,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(stagedBakPath))
            throw new ArgumentException("Backup path is empty.", nameof(stagedBakPath));

        // The test is case-insensitive and made on the path's ending, so a .sql file comes back as
        // (path, false) without any probing.
        if (!stagedBakPath.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
            return (stagedBakPath, false);

        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync(ct).ConfigureAwait(false);

        var (fla, flErr) = await SqlBakRestoreHelper.TryVerifyFileListOnlyAsync(connection, stagedBakPath, ct)
            .ConfigureAwait(false);
        // Once FILELISTONLY passes, a VERIFYONLY failure throws at once and no copy is tried.
        if (fla)
        {
            log?.Invoke("RESTORE FILELISTONLY probe succeeded on staged path.");
            var (voOk, voErr) = await SqlBakRestoreHelper.TryVerifyOnlyAsync(connection, stagedBakPath, ct)
                .ConfigureAwait(false);
            if (!voOk)
                throw new InvalidOperationException(
                    SqlRestoreErrorFormatter.FormatVerifyOnlyFailed(diagnostics, stagedBakPath, voErr ?? "—"));

            log?.Invoke("RESTORE VERIFYONLY succeeded on staged path.");
            return (stagedBakPath, false);
        }

        log?.Invoke($"RESTORE FILELISTONLY probe failed on staged path: {flErr}");

        // The reported BackupDirectory may be null or unusable here; the resolver validates it
        // locally before it is used.
        var backupDir = await SqlBakRestoreHelper.GetServerBackupDirectoryAsync(connection, ct).ConfigureAwait(false);
        string localRoot;
        try
        {
            localRoot = SqlRestoreBackupDirectoryResolver.ResolveLocalWritableStagingRoot(backupDir, log);
        }
        catch (Exception ex)
        {
            // A copy path of null makes the formatter leave out the copy lines, since no copy was
            // made.
            throw new InvalidOperationException(
                SqlRestoreErrorFormatter.FormatFileListOrCopyFailed(
                    diagnostics,
                    stagedBakPath,
                    flErr,
                    null,
                    ex.Message));
        }

        // The marker segment in this path is what the fallback branch of
        // TryGetSqlRestoreStagingSessionFolder recognizes, so the GUID folder can be deleted after
        // the restore.
        var session = Path.Combine(localRoot, SqlRestoreArchiveHelper.SqlRestoreBackupDirFallbackMarker, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(session);
        var name = Path.GetFileName(stagedBakPath);
        if (string.IsNullOrWhiteSpace(name))
            name = "restore.bak";
        var dest = Path.Combine(session, name);

        log?.Invoke($"SQL .bak local fallback copy: {stagedBakPath} → {dest}");
        // File.Copy is synchronous and ct does not cancel it.
        File.Copy(stagedBakPath, dest, overwrite: true);

        var (fla2, flErr2) = await SqlBakRestoreHelper.TryVerifyFileListOnlyAsync(connection, dest, ct).ConfigureAwait(false);
        if (!fla2)
        {
            // Both the original error and the error on the copy go into the message, so the
            // operator sees why both paths failed.
            throw new InvalidOperationException(
                SqlRestoreErrorFormatter.FormatFileListOrCopyFailed(
                    diagnostics,
                    stagedBakPath,
                    flErr,
                    dest,
                    flErr2));
        }

        var (vo2, voErr2) = await SqlBakRestoreHelper.TryVerifyOnlyAsync(connection, dest, ct).ConfigureAwait(false);
        if (!vo2)
        {
            throw new InvalidOperationException(
                SqlRestoreErrorFormatter.FormatVerifyOnlyFailed(diagnostics, dest, voErr2 ?? "—"));
        }

        log?.Invoke("RESTORE FILELISTONLY + VERIFYONLY succeeded after local fallback copy.");
        return (dest, true);
    }
}
