/*
 * Connects to a mirror SQL Server, checks that its version can take the backups of the chosen
 * source profiles, and restores a full backup, plus an optional differential, onto it. In direct
 * mode the files may first be copied to a per-job folder on a staging share. Then RestoreFullAsync
 * lists the backup's files, maps each to a physical path, forces other sessions off and restores
 * with REPLACE, and a differential restore follows. Every outcome, including a failed restore,
 * goes through the verification runner before the staging folder is deleted. The agent variant
 * hands the upload, restore and verification to the Remote Agent instead.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using BackupClient.Core.Sql;
using Microsoft.Data.SqlClient;
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

public sealed partial class SqlBackupService
{
    /// <summary>Target SQL Server of an SQL Mirror (direct, or as seen from the Remote Agent).</summary>
    public sealed class SqlMirrorTargetConfig
    {
        /// <summary>
        /// Trimmed when the connection string is built; a null value is treated as empty.
        /// </summary>
        public string Server { get; init; } = string.Empty;
        /// <summary>
        /// Appended as "server,port" when positive; zero or a negative value leaves DataSource as
        /// the bare server text.
        /// </summary>
        public int Port { get; init; } = 1433;
        public bool UseSqlAuth { get; init; }
        public string Username { get; init; } = string.Empty;
        public string Password { get; init; } = string.Empty;

        /// <summary>Share the target SQL Server reads the .bak from in direct mode.</summary>
        public string? StagingUncPath { get; init; }

        /// <summary>
        /// Not used here; it is passed unchanged to the verification runner or to the agent.
        /// </summary>
        public MirrorDataFreshnessSpec? DataFreshness { get; init; }
    }

    /// <summary>
    /// Warning covers both failed connections and version incompatibilities, so callers tell them
    /// apart by the ok flag.
    /// </summary>
    public enum MirrorConnectionTestSeverity
    {
        Success,
        Warning
    }

    /// <summary>SERVERPROPERTY('ProductVersion') split into parts, with the level and first line of @@VERSION.</summary>
    public sealed record SqlInstanceVersionSnapshot(int Major, int Minor, int Build, string? ProductLevel, string? VersionFirstLine);

    /// <summary>
    /// Example: Server " sql01 " and Port 1433 give DataSource "sql01,1433", plus the given catalog
    /// and a 15-second connect timeout.
    /// </summary>
    public static string BuildMirrorConnectionString(SqlMirrorTargetConfig target, string databaseName)
    {
        var server = (target.Server ?? string.Empty).Trim();
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = target.Port > 0 ? $"{server},{target.Port}" : server,
            InitialCatalog = databaseName,
            TrustServerCertificate = true,
            ConnectTimeout = 15
        };
        // With SQL authentication, a null username or password becomes an empty string rather than
        // being left unset.
        if (target.UseSqlAuth)
        {
            builder.IntegratedSecurity = false;
            builder.UserID = target.Username ?? string.Empty;
            builder.Password = target.Password ?? string.Empty;
        }
        else
        {
            // Integrated security signs in as the identity of whichever process opens the
            // connection.
            builder.IntegratedSecurity = true;
        }

        return builder.ConnectionString;
    }

    /// <summary>\\server\share[\folder...]; drive letters, local paths and \\?\ or \\.\ device paths are not.</summary>
    public static bool IsWellFormedMirrorStagingUnc(string? path)
    {
        // Leading and trailing whitespace is ignored before any check.
        var p = (path ?? string.Empty).Trim();
        // The path must start with two backslashes, must not be a \\?\ or \\.\ device path, and
        // must contain no characters that Path.GetInvalidPathChars returns.
        if (!p.StartsWith(@"\\", StringComparison.Ordinal) || p.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            p.StartsWith(@"\\.\", StringComparison.Ordinal) || p.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return false;
        }

        // Example: "\\srv\share\folder" splits into srv, share and folder and passes, while
        // "\\srv" or "\\srv\share\" (empty last segment) fails.
        var parts = p[2..].Split('\\');
        // Server and share must both be present and no segment may be empty, e.g. "\\srv\\x" fails.
        return parts.Length >= 2 && parts.All(s => s.Trim().Length > 0);
    }

    /// <summary>
    /// Opens the target's master database and reports its version against the selected mirror
    /// source profiles. Cancellation propagates; other failures return (false, message).
    /// </summary>
    public static async Task<(bool ok, string message, MirrorConnectionTestSeverity severity)> TestMirrorConnectionAsync(
        SqlMirrorTargetConfig target,
        CancellationToken ct,
        IReadOnlyList<SqlBackupConfig>? sourceProfiles = null)
    {
        // Only assigned inside the try; every failure path there either rethrows or returns, so it
        // is always set afterwards.
        SqlInstanceVersionSnapshot snapshot;
        try
        {
            // Connects to master, so the test works whether or not the mirror database exists yet.
            await using var conn = new SqlConnection(BuildMirrorConnectionString(target, "master"));
            await conn.OpenAsync(ct).ConfigureAwait(false);
            snapshot = await QueryVersionAsync(conn, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it as cancellation instead of a false
            // result.
            throw;
        }
        catch (Exception ex)
        {
            // The exception text is masked before it is returned because it may echo connection
            // details.
            return (false, SqlSensitiveLogMask.Mask(ex.Message), MirrorConnectionTestSeverity.Warning);
        }

        // A snapshot exists here, so no target error is passed; a null profile list becomes empty,
        // which yields a Success section.
        var (section, severity) = await GetMirrorSqlVersionCompatibilitySectionForRemoteTargetAsync(
            snapshot, null, sourceProfiles ?? [], ct).ConfigureAwait(false);
        return (true, "SQL Server bağlantısı kuruldu." + Environment.NewLine + Environment.NewLine + section, severity);
    }

    /// <summary>
    /// Text block comparing the target version with each source profile's; a .bak of a newer
    /// SQL Server version cannot be restored on an older one, so that case and any unread version
    /// make the result a warning.
    /// </summary>
    public static async Task<(string section, MirrorConnectionTestSeverity severity)> GetMirrorSqlVersionCompatibilitySectionForRemoteTargetAsync(
        SqlInstanceVersionSnapshot? target,
        string? targetError,
        IReadOnlyList<SqlBackupConfig> sourceProfiles,
        CancellationToken ct)
    {
        // Lines are appended one by one and the whole block is returned as a single string.
        var sb = new StringBuilder();
        sb.AppendLine("SQL sürüm uyumu:");
        if (target is null)
        {
            sb.AppendLine("• Hedef SQL sürümü okunamadı: " + (string.IsNullOrWhiteSpace(targetError) ? "bilinmeyen hata" : targetError));
            return (sb.ToString(), MirrorConnectionTestSeverity.Warning);
        }

        sb.AppendLine("• Hedef: " + Describe(target));
        // With no profiles there is nothing to compare, so a readable target version alone counts
        // as Success.
        if (sourceProfiles.Count == 0)
        {
            sb.AppendLine("• Karşılaştırılacak SQL Mirror kaynak profili seçilmedi.");
            return (sb.ToString(), MirrorConnectionTestSeverity.Success);
        }

        // Starts at Success and can only move to Warning, so one bad profile marks the whole
        // result.
        var severity = MirrorConnectionTestSeverity.Success;
        foreach (var profile in sourceProfiles)
        {
            // Profiles are queried one after another; a failing profile adds a line and the loop
            // continues with the next.
            var (source, error) = await TryGetSourceVersionAsync(profile, ct).ConfigureAwait(false);
            if (source is null)
            {
                sb.AppendLine($"• «{profile.Name}»: kaynak SQL sürümü okunamadı ({error}).");
                severity = MirrorConnectionTestSeverity.Warning;
            }
            else if (source.Major > target.Major || (source.Major == target.Major && source.Minor > target.Minor))
            {
                // Only major and minor are compared: source 16.0 against target 15.0 warns, while
                // 15.0.4000 against 15.0.2000 counts as compatible.
                sb.AppendLine($"• «{profile.Name}»: kaynak {Describe(source)} hedeften yeni; bu kaynağın .bak yedeği hedefe geri yüklenemez. Hedef SQL Server'ı en az kaynak sürümüne yükseltin.");
                severity = MirrorConnectionTestSeverity.Warning;
            }
            else
            {
                sb.AppendLine($"• «{profile.Name}»: kaynak {Describe(source)} — uyumlu.");
            }
        }

        return (sb.ToString(), severity);
    }

    /// <summary>
    /// Returns either a snapshot or a masked error text, never both; cancellation is the only
    /// exception that escapes.
    /// </summary>
    private static async Task<(SqlInstanceVersionSnapshot? Snapshot, string? Error)> TryGetSourceVersionAsync(
        SqlBackupConfig profile,
        CancellationToken ct)
    {
        try
        {
            // Agent profiles have the agent read the version using the resolved connection string,
            // instead of connecting from here.
            if (profile.UseSqlClientAgent)
            {
                using var client = CreateAgentClient(profile);
                var (ok, snap, err) = await client
                    .TryGetSqlInstanceVersionViaAgentAsync(SqlBackupConnectionStringHelper.Resolve(profile), ct)
                    .ConfigureAwait(false);
                // A missing agent error falls back to a generic text, which is also masked.
                return ok ? (snap, null) : (null, SqlSensitiveLogMask.Mask(err ?? "ajan hatası"));
            }

            // Keeps the profile's own connection string but overrides its connect timeout with 10
            // seconds.
            var builder = new SqlConnectionStringBuilder(SqlBackupConnectionStringHelper.Resolve(profile)) { ConnectTimeout = 10 };
            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            return (await QueryVersionAsync(conn, ct).ConfigureAwait(false), null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return (null, SqlSensitiveLogMask.Mask(ex.Message));
        }
    }

    /// <summary>
    /// Reads the version in one query; a missing row throws InvalidDataException, which both
    /// callers catch and report.
    /// </summary>
    private static async Task<SqlInstanceVersionSnapshot> QueryVersionAsync(SqlConnection conn, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(
            "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), CAST(SERVERPROPERTY('ProductLevel') AS nvarchar(128)), @@VERSION;",
            conn)
        {
            CommandTimeout = 30
        };
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            throw new InvalidDataException("SQL Server sürüm bilgisi dönmedi.");

        // ProductVersion looks like 15.0.2000.5.
        var parts = (reader.IsDBNull(0) ? string.Empty : reader.GetString(0)).Split('.');
        // Missing or non-numeric parts read as 0, and NumberStyles.None rejects signs and spaces.
        // Example: "15.0.2000.5" gives 15, 0, 2000; the fourth part is ignored, and an empty value
        // gives 0.0.0.
        int Part(int i) => parts.Length > i && int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0;
        var level = reader.IsDBNull(1) ? null : reader.GetString(1);
        // Only the first line of @@VERSION is kept; Trim also drops a trailing carriage return.
        var firstLine = reader.IsDBNull(2) ? null : reader.GetString(2).Split('\n')[0].Trim();
        return new SqlInstanceVersionSnapshot(Part(0), Part(1), Part(2), level, firstLine);
    }

    /// <summary>
    /// Example: 15.0.2000 with level RTM and a first line gives "15.0.2000 RTM (first line)"; blank
    /// parts are left out.
    /// </summary>
    private static string Describe(SqlInstanceVersionSnapshot s) =>
        $"{s.Major}.{s.Minor}.{s.Build}" + (string.IsNullOrWhiteSpace(s.ProductLevel) ? string.Empty : " " + s.ProductLevel) +
        (string.IsNullOrWhiteSpace(s.VersionFirstLine) ? string.Empty : " (" + s.VersionFirstLine + ")");

    /// <summary>
    /// Restores the full (and differential) .bak onto the mirror SQL Server with REPLACE, through
    /// the staging share when one is set, then runs the post-restore verification. A failed restore
    /// still goes through verification, which records it as Failed.
    /// </summary>
    public async Task<MirrorExecutionResult> RestoreToMirrorAsync(
        SqlMirrorTargetConfig target,
        string databaseName,
        string fullBackupPath,
        string? differentialBackupPath,
        CancellationToken ct,
        MirrorSourceCatalogSnapshot? sourceCatalog = null)
    {
        // Decides both the reported BackupType and whether the full restore ends with RECOVERY.
        var hasDiff = !string.IsNullOrWhiteSpace(differentialBackupPath);
        // The JobId also names the staging subfolder, so concurrent jobs do not share files.
        var seed = new MirrorExecutionResult
        {
            JobId = Guid.NewGuid(),
            DatabaseName = databaseName,
            Mode = "Direct",
            BackupType = hasDiff ? "Differential" : "Full",
            StartedAtUtc = DateTime.UtcNow
        };
        // The same master connection string is used for the restore, the MULTI_USER recovery and
        // the verification.
        var master = BuildMirrorConnectionString(target, "master");
        var restoreFull = fullBackupPath;
        // Point at the original files until staging replaces them with the copied paths.
        var restoreDiff = hasDiff ? differentialBackupPath : null;
        // Stays null when no staging share is set, and the finally block then has nothing to
        // delete.
        string? stagingDir = null;
        // Times the copy and the restore together; the result is stored in RestorePhaseMs before
        // verification starts.
        var sw = Stopwatch.StartNew();
        try
        {
            try
            {
                // With a staging share, the backups are copied there and the restore reads the
                // copies, so the path handed to SQL Server must be reachable from the target
                // machine.
                if (!string.IsNullOrWhiteSpace(target.StagingUncPath))
                {
                    // The "N" format gives 32 hex digits with no dashes, so each job gets a unique
                    // folder.
                    stagingDir = Path.Combine(target.StagingUncPath.Trim(), seed.JobId.ToString("N"));
                    Directory.CreateDirectory(stagingDir);
                    restoreFull = await CopyToDirectoryAsync(fullBackupPath, stagingDir, ct).ConfigureAwait(false);
                    if (hasDiff)
                        restoreDiff = await CopyToDirectoryAsync(differentialBackupPath!, stagingDir, ct).ConfigureAwait(false);
                }

                await using var conn = new SqlConnection(master);
                await conn.OpenAsync(ct).ConfigureAwait(false);
                // When a differential follows, the full is left in NORECOVERY so the differential
                // can still be applied.
                await RestoreFullAsync(conn, databaseName, restoreFull, recovery: !hasDiff, ct).ConfigureAwait(false);
                if (hasDiff)
                {
                    // The database is already restoring from the full, so this step needs no
                    // REPLACE, and RECOVERY brings it online.
                    await using var diffCmd = new SqlCommand("RESTORE DATABASE @db FROM DISK = @path WITH RECOVERY;", conn)
                    {
                        CommandTimeout = 3600
                    };
                    diffCmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = databaseName;
                    diffCmd.Parameters.Add("@path", SqlDbType.NVarChar, 4000).Value = restoreDiff;
                    await diffCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }

                // Reached only after every restore command has completed.
                seed.RestoreCommandSucceeded = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught here and passes straight to the finally block; any
                // other failure is recorded on the seed and verification still runs.
                _logger.Error(ex, "SQL Mirror restore hatası: {Db}", databaseName);
                // Undoes the SINGLE_USER switch RestoreFullAsync may have made; it uses its own
                // timeout rather than the caller's token.
                await TryRestoreMultiUserAsync(master, databaseName).ConfigureAwait(false);
                seed.RestoreCommandSucceeded = false;
                seed.Status = "Failed";
                seed.UserMessage = "Mirror restore komutu başarısız.";
                seed.TechnicalDetail = SqlSensitiveLogMask.Mask(ex.Message);
            }

            // Set before verification, so RestorePhaseMs excludes the verification time.
            seed.RestorePhaseMs = sw.ElapsedMilliseconds;
            // Verification receives the paths actually restored from, that is, the staged copies
            // when staging was used.
            return await SqlMirrorRestoreVerificationRunner.RunPostRestoreVerificationAsync(
                    seed,
                    master,
                    databaseName,
                    restoreFull,
                    restoreDiff,
                    sourceCatalog,
                    target.DataFreshness,
                    ct)
                .ConfigureAwait(false);
        }
        finally
        {
            // Runs after verification, so staged files exist for its whole duration; a failed
            // delete is only logged and does not change the result.
            if (stagingDir is not null)
            {
                try
                {
                    Directory.Delete(stagingDir, recursive: true);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "SQL Mirror staging klasörü silinemedi: {Dir}", stagingDir);
                }
            }
        }
    }

    /// <summary>
    /// Kicks other sessions off an existing database, then restores the full with REPLACE, moving
    /// each file onto the existing file of the same logical name or into the instance default
    /// data/log folder.
    /// </summary>
    private static async Task RestoreFullAsync(SqlConnection conn, string db, string backupPath, bool recovery, CancellationToken ct)
    {
        // The file list from the backup decides how many MOVE clauses the restore gets and which
        // file kind each one is.
        var files = new List<(string Logical, string Type)>();
        await using (var list = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @path;", conn) { CommandTimeout = 300 })
        {
            list.Parameters.Add("@path", SqlDbType.NVarChar, 4000).Value = backupPath;
            await using var reader = await list.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Reads the LogicalName and Type columns of each file in the backup.
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                files.Add((Convert.ToString(reader["LogicalName"], CultureInfo.InvariantCulture)!, Convert.ToString(reader["Type"], CultureInfo.InvariantCulture)!));
        }

        // Maps logical names, ignoring case, to the current physical paths; it stays empty when
        // the database does not exist, because DB_ID returns NULL.
        var existing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string dataDir, logDir;
        await using (var info = new SqlCommand(
                         """
                         SELECT name, physical_name FROM sys.master_files WHERE database_id = DB_ID(@db);
                         SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000)), CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(4000));
                         """,
                         conn) { CommandTimeout = 60 })
        {
            info.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = db;
            await using var reader = await info.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
                existing[reader.GetString(0)] = reader.GetString(1);
            // The second result set has one row with the instance default folders; a NULL log
            // folder falls back to the data folder.
            await reader.NextResultAsync(ct).ConfigureAwait(false);
            await reader.ReadAsync(ct).ConfigureAwait(false);
            dataDir = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            logDir = reader.IsDBNull(1) ? dataDir : reader.GetString(1);
        }

        // Runs only when the database exists and is ONLINE. ROLLBACK IMMEDIATE ends other sessions
        // so REPLACE can take the database. The name goes through QUOTENAME and dynamic SQL
        // because ALTER DATABASE does not accept a variable name.
        await using (var kick = new SqlCommand(
                         """
                         IF DB_ID(@db) IS NOT NULL AND DATABASEPROPERTYEX(@db, 'Status') = N'ONLINE'
                         BEGIN
                             DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET SINGLE_USER WITH ROLLBACK IMMEDIATE;';
                             EXEC (@sql);
                         END
                         """,
                         conn) { CommandTimeout = 120 })
        {
            kick.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = db;
            await kick.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // REPLACE overwrites any database of that name, even one created from another backup.
        var sql = new StringBuilder("RESTORE DATABASE @db FROM DISK = @path WITH REPLACE, ");
        sql.Append(recovery ? "RECOVERY" : "NORECOVERY");
        await using var restore = new SqlCommand { Connection = conn, CommandTimeout = 3600 };
        restore.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = db;
        restore.Parameters.Add("@path", SqlDbType.NVarChar, 4000).Value = backupPath;
        // Counts data files that receive new paths: the first gets .mdf and later ones .ndf.
        var dataIndex = 0;
        for (var i = 0; i < files.Count; i++)
        {
            var (logical, type) = files[i];
            // A file keeps the existing path of the same logical name. Otherwise, for db Sales,
            // log file "Sales_log" and log folder "D:\Log\", it becomes
            // "D:\Log\Sales_Sales_log.ldf"; types other than D and L get no extension.
            if (!existing.TryGetValue(logical, out var physical))
            {
                var isLog = string.Equals(type, "L", StringComparison.OrdinalIgnoreCase);
                var ext = isLog ? ".ldf" : string.Equals(type, "D", StringComparison.OrdinalIgnoreCase) ? (dataIndex++ == 0 ? ".mdf" : ".ndf") : string.Empty;
                physical = JoinServerPath(isLog ? logDir : dataDir, $"{db}_{logical}{ext}");
            }

            // Each file gets its own numbered parameters, such as @l0 and @p0, so names and paths
            // never enter the SQL text.
            sql.Append($", MOVE @l{i} TO @p{i}");
            restore.Parameters.Add($"@l{i}", SqlDbType.NVarChar, 128).Value = logical;
            restore.Parameters.Add($"@p{i}", SqlDbType.NVarChar, 4000).Value = physical;
        }

        // The statement is completed only after every file has its MOVE clause.
        restore.CommandText = sql.Append(';').ToString();
        await restore.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// After a failed restore the database the restore had switched to SINGLE_USER is opened to
    /// all users again; a database left RESTORING refuses this, which is ignored.
    /// </summary>
    private async Task TryRestoreMultiUserAsync(string masterConnectionString, string db)
    {
        try
        {
            // A separate 60-second token is used, so this still runs when the caller's token is
            // already cancelled.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await using var conn = new SqlConnection(masterConnectionString);
            await conn.OpenAsync(cts.Token).ConfigureAwait(false);
            await using var cmd = new SqlCommand(
                """
                IF DB_ID(@db) IS NOT NULL AND DATABASEPROPERTYEX(@db, 'UserAccess') = N'SINGLE_USER'
                BEGIN
                    DECLARE @sql nvarchar(max) = N'ALTER DATABASE ' + QUOTENAME(@db) + N' SET MULTI_USER;';
                    EXEC (@sql);
                END
                """,
                conn);
            cmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = db;
            await cmd.ExecuteNonQueryAsync(cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure, including on a database left in RESTORING, is only logged so the
            // original restore error stays the reported one.
            _logger.Warning(ex, "SQL Mirror veritabanı MULTI_USER moduna alınamadı: {Db}", db);
        }
    }

    /// <summary>Joins a folder of the SQL Server's machine with a file name, keeping its separator style.</summary>
    private static string JoinServerPath(string directory, string fileName)
    {
        // A folder that contains a slash but no backslash, such as "/var/opt/mssql/data/", keeps
        // '/'; anything else uses '\'. Trailing separators are trimmed first, so none is doubled.
        var sep = directory.Contains('/') && !directory.Contains('\\') ? '/' : '\\';
        return directory.TrimEnd('\\', '/') + sep + fileName;
    }

    /// <summary>
    /// Copies with 1 MiB asynchronous buffers. CreateNew throws if the destination file already
    /// exists, and the destination path is returned.
    /// </summary>
    private static async Task<string> CopyToDirectoryAsync(string sourcePath, string directory, CancellationToken ct)
    {
        var dest = Path.Combine(directory, Path.GetFileName(sourcePath));
        await using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        await using var dst = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true);
        await src.CopyToAsync(dst, ct).ConfigureAwait(false);
        return dest;
    }

    /// <summary>
    /// Mirror restore through the Remote Agent: pushes the backup API's TLS trust, sends the full
    /// (unless the agent already caches it) and the differential, then has the agent restore and
    /// verify. Agent and transfer errors throw.
    /// </summary>
    public async Task<MirrorExecutionResult> RestoreToMirrorViaAgentAsync(
        string agentHost,
        int agentPort,
        string? agentAuth,
        SqlMirrorTargetConfig target,
        string databaseName,
        string fullBackupPath,
        string? differentialBackupPath,
        CancellationToken ct,
        ServerConnection? backupApiServer = null,
        MirrorSourceCatalogSnapshot? sourceCatalog = null,
        string? backupTargetName = null,
        string? agentTlsThumbprint = null)
    {
        // The client is disposed when the method returns, on both success and failure.
        using var client = new SqlClientAgentClient(agentHost, agentPort, agentAuth ?? string.Empty, agentTlsThumbprint);
        // Capabilities are checked before any trust push or file transfer.
        await client.ProbeAgentMirrorCapabilitiesAsync(ct).ConfigureAwait(false);
        await SqlClientTlsTrustPublisher.TryPushToAgentAsync(client, backupApiServer, _logger, ct).ConfigureAwait(false);

        var sender = new SqlMirrorUploadSenderInfo { BackupTargetName = backupTargetName, DatabaseName = databaseName };
        // The agent is asked for a cached full matching this database, file name and byte length;
        // only a null answer triggers the upload.
        var agentFull = await client.TryGetMirrorCachedFullPathAsync(
                                databaseName,
                                Path.GetFileName(fullBackupPath),
                                new FileInfo(fullBackupPath).Length,
                                ct)
                            .ConfigureAwait(false)
                        ?? await client.UploadMirrorFileForRestoreAsync(fullBackupPath, ct, sender).ConfigureAwait(false);
        // Differentials are never looked up in the cache and are uploaded whenever one is given.
        var agentDiff = string.IsNullOrWhiteSpace(differentialBackupPath)
            ? null
            : await client.UploadMirrorFileForRestoreAsync(differentialBackupPath, ct, sender).ConfigureAwait(false);

        // The agent gets the master connection string built here and the paths on its own side,
        // then restores and verifies itself.
        return await client.RunMirrorRestoreAsync(
                BuildMirrorConnectionString(target, "master"),
                databaseName,
                agentFull,
                agentDiff,
                ct,
                sourceCatalog,
                target.DataFreshness)
            .ConfigureAwait(false);
    }
}
