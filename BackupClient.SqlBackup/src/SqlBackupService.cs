using System.Data;
using System.Globalization;
using BackupClient.Core.Restore;
using BackupClient.Core.Sql;
using Microsoft.Data.SqlClient;
using Serilog;
using Shared.Contracts;
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

/// <summary>
/// SQL Server backups of a profile: database discovery, the full/differential/skip policy and the
/// backup itself (.bak directly or through the SQL Client Agent, MDF file copy, T-SQL script).
/// One instance runs one database at a time.
/// </summary>
public sealed partial class SqlBackupService
{
    private const string DifferentialSkipMessagePrefix = "Atlandı: minimum fark süresi dolmadı ve diferansiyel dilimi değiştirilmemiş";

    private readonly ILogger _logger;

    public SqlBackupService(ILogger? logger = null)
    {
        _logger = logger ?? Log.ForContext<SqlBackupService>();
    }

    public sealed class SqlBackupPlanPeekResult
    {
        public string PlannedBackupType { get; init; } = "Full";

        /// <summary>
        /// The differential falls inside the minimum interval; it is skipped at run time only when
        /// SQL also reports no modified extents.
        /// </summary>
        public bool WouldSkip { get; init; }
    }

    public sealed class SqlBackupExecutionResult
    {
        public bool IsSkipped { get; init; }
        public string Message { get; init; } = string.Empty;
        public string BackupType { get; init; } = "Full";
        public string BackupPath { get; init; } = string.Empty;
        public bool AgentDirectUploadSucceeded { get; init; }
    }

    /// <summary>
    /// Online databases of the server, by name; tempdb never, the other system databases
    /// (master, model, msdb, ReportServer*, distribution) only on request.
    /// </summary>
    public async Task<List<string>> DiscoverDatabasesAsync(string connectionString, bool includeSystemDatabases, CancellationToken ct)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = new SqlCommand(
            """
            SELECT name FROM sys.databases
            WHERE state_desc = N'ONLINE' AND name <> N'tempdb'
              AND (@includeSystem = 1 OR (database_id > 4 AND is_distributor = 0 AND name NOT LIKE N'ReportServer%'))
            ORDER BY name;
            """,
            conn)
        {
            CommandTimeout = 60
        };
        cmd.Parameters.Add("@includeSystem", SqlDbType.Bit).Value = includeSystemDatabases;

        var list = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            list.Add(reader.GetString(0));
        return list;
    }

    /// <summary>The type the policy would choose now, without touching SQL Server.</summary>
    public SqlBackupPlanPeekResult PeekPlannedBackup(
        SqlBackupConfig config,
        string databaseName,
        SqlBackupPolicyOverrides? overrides,
        DateTime? nowUtc = null)
    {
        var (type, withinMinInterval) = DecidePlan(config, FindState(config, databaseName), overrides, nowUtc ?? DateTime.UtcNow);
        return new SqlBackupPlanPeekResult { PlannedBackupType = type, WouldSkip = withinMinInterval };
    }

    /// <summary>
    /// Full when forced, when the profile is not full+differential (or is MDF/script), when no full
    /// is recorded or the profile's full interval has passed since it; otherwise differential. The
    /// flag tells whether the differential falls inside the minimum differential interval.
    /// </summary>
    internal static (string BackupType, bool WithinMinInterval) DecidePlan(
        SqlBackupConfig config,
        SqlBackupDatabaseState? state,
        SqlBackupPolicyOverrides? overrides,
        DateTime nowUtc)
    {
        if (overrides?.ForceFullBackup == true ||
            !config.UseFullAndDifferential || config.UseMdfBackup || config.UseSqlScriptExport)
        {
            return ("Full", false);
        }

        var lastFull = state?.LastFullBackupUtc;
        if (!lastFull.HasValue ||
            (config.FullBackupIntervalHours > 0 && nowUtc - lastFull.Value >= TimeSpan.FromHours(config.FullBackupIntervalHours)))
        {
            return ("Full", false);
        }

        if (overrides?.BypassDifferentialMinimumInterval == true)
            return ("Differential", false);

        var minInterval = config.GetDifferentialIntervalTotalMinutes();
        var lastDiff = state!.LastDifferentialBackupUtc;
        var lastBackup = lastDiff.HasValue && lastDiff.Value > lastFull.Value ? lastDiff.Value : lastFull.Value;
        return ("Differential", minInterval > 0 && nowUtc - lastBackup < TimeSpan.FromMinutes(minInterval));
    }

    /// <summary>
    /// Backs up one database by the policy and records it in the profile's DatabaseStates. A
    /// differential inside the minimum interval with no modified extents is skipped. Backup and
    /// change-analysis failures throw.
    /// </summary>
    public async Task<SqlBackupExecutionResult> BackupDatabaseByPolicyAsync(
        SqlBackupConfig config,
        string databaseName,
        string outputDirectory,
        CancellationToken ct,
        Action<string>? log = null,
        SqlBackupPolicyOverrides? overrides = null)
    {
        var (result, analysisError) = await RunPolicyAsync(config, databaseName, outputDirectory, ct, log, overrides).ConfigureAwait(false);
        if (analysisError is not null)
            throw new InvalidOperationException(analysisError);
        return result!;
    }

    /// <summary>
    /// Same as <see cref="BackupDatabaseByPolicyAsync"/> with the outcome as text: skips and
    /// change-analysis failures come back as (false, message), backup failures throw.
    /// </summary>
    public async Task<(bool isSuccess, string message)> BackupDatabaseAsync(
        SqlBackupConfig config,
        string databaseName,
        string outputDirectory,
        Action<string>? log,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(databaseName))
            return (false, "SQL veritabani listesi bos, yedekleme atlandi.");

        var (result, analysisError) = await RunPolicyAsync(config, databaseName, outputDirectory, ct, log, null).ConfigureAwait(false);
        if (analysisError is not null)
            return (false, analysisError);
        if (result!.IsSkipped)
            return (false, result.Message);
        return (true, result.Message);
    }

    private async Task<(SqlBackupExecutionResult? Result, string? AnalysisError)> RunPolicyAsync(
        SqlBackupConfig config,
        string databaseName,
        string outputDirectory,
        CancellationToken ct,
        Action<string>? log,
        SqlBackupPolicyOverrides? overrides)
    {
        var db = databaseName.Trim();
        var nowUtc = DateTime.UtcNow;
        var (backupType, withinMinInterval) = DecidePlan(config, FindState(config, db), overrides, nowUtc);

        // The extent count needs a direct connection; through the SQL Client Agent the server may
        // not be reachable from here, so the differential is taken.
        if (withinMinInterval && !config.UseSqlClientAgent)
        {
            var (pages, error) = await QueryModifiedExtentPagesAsync(config, db, ct).ConfigureAwait(false);
            if (error is not null)
            {
                _logger.Warning("SqlDiffIntervalGate Db={Db} Result=AnalysisFailed Error={Error}", db, error);
                return (null, error);
            }

            _logger.Information("SqlDiffIntervalGate Db={Db} MinIntervalMinutes={Min} ModifiedExtentPages={Pages}",
                db, config.GetDifferentialIntervalTotalMinutes(), pages);
            if (pages == 0)
            {
                return (new SqlBackupExecutionResult
                {
                    IsSkipped = true,
                    BackupType = backupType,
                    Message = DifferentialSkipMessagePrefix + " (modified_extent_page_count=0)."
                }, null);
            }
        }

        Directory.CreateDirectory(outputDirectory);
        log?.Invoke($"    SQL yedek türü: {backupType} ({db})");

        string path;
        var directUpload = false;
        if (config.UseSqlScriptExport)
        {
            path = await ExportScriptAsync(config, db, outputDirectory, ct).ConfigureAwait(false);
        }
        else if (config.UseSqlClientAgent)
        {
            (path, directUpload) = await BackupViaAgentAsync(config, db, backupType, outputDirectory, ct).ConfigureAwait(false);
        }
        else if (config.UseMdfBackup)
        {
            path = await BackupMdfFilesAsync(config, db, outputDirectory, log, ct).ConfigureAwait(false);
        }
        else
        {
            path = Path.Combine(outputDirectory, BuildBackupFileName(db, backupType, nowUtc, ".bak"));
            await using var conn = new SqlConnection(SqlBackupConnectionStringHelper.Resolve(config));
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await SqlBackupEngine.ExecuteBackupCommandWithCompatibilityAsync(
                    conn,
                    db,
                    path,
                    config.UseCompression,
                    UseCopyOnlyFor(config, backupType),
                    config.UseChecksum,
                    backupType,
                    w => { _logger.Warning("{Warning}", w); log?.Invoke("    ⚠ " + w); },
                    ct)
                .ConfigureAwait(false);
        }

        RecordBackup(config, db, backupType, path, nowUtc);
        _logger.Information("SQL yedeği tamamlandı: Profile={Profile} Db={Db} Type={Type} Path={Path}", config.Name, db, backupType, path);
        return (new SqlBackupExecutionResult
        {
            BackupType = backupType,
            BackupPath = path,
            AgentDirectUploadSucceeded = directUpload,
            Message = $"{db} ({backupType}) yedeklendi."
        }, null);
    }

    /// <summary>
    /// A copy-only full cannot be a differential base, so copy-only applies only to profiles
    /// without full+differential.
    /// </summary>
    private static bool UseCopyOnlyFor(SqlBackupConfig config, string backupType) =>
        config.UseCopyOnly && !config.UseFullAndDifferential && string.Equals(backupType, "Full", StringComparison.OrdinalIgnoreCase);

    private async Task<(string Path, bool DirectUpload)> BackupViaAgentAsync(
        SqlBackupConfig config,
        string db,
        string backupType,
        string outputDirectory,
        CancellationToken ct)
    {
        using var client = CreateAgentClient(config);
        if (config.UseMdfBackup)
        {
            return (await client.RunMdfBackupToFileAsync(
                    SqlBackupConnectionStringHelper.Resolve(config),
                    db,
                    ResolveSqlServiceName(config.ServerName),
                    outputDirectory,
                    config.MdfFileBackupIncludeLogFiles,
                    ct)
                .ConfigureAwait(false), false);
        }

        return await client.RunBackupToFileAsync(
                SqlBackupConnectionStringHelper.Resolve(config),
                db,
                backupType,
                config.UseCompression,
                UseCopyOnlyFor(config, backupType),
                config.UseChecksum,
                outputDirectory,
                allowAgentDirectUpload: false,
                skipDownloadIfDirectOk: false,
                ct)
            .ConfigureAwait(false);
    }

    private static SqlClientAgentClient CreateAgentClient(SqlBackupConfig config) =>
        new(SqlClientAgentHost.Resolve(config.ServerName),
            JalriDexEnvironment.NormalizeRemoteAgentListenPort(config.SqlClientAgentPort > 0 ? config.SqlClientAgentPort : JalriDexEnvironment.RemoteAgentTcpPort),
            config.SqlClientAgentAuth ?? string.Empty);

    /// <summary>"PC\SQLEXPRESS" gives MSSQL$SQLEXPRESS; a default instance gives MSSQLSERVER.</summary>
    internal static string ResolveSqlServiceName(string? serverName)
    {
        var s = (serverName ?? string.Empty).Trim();
        var comma = s.IndexOf(',');
        if (comma >= 0)
            s = s[..comma];
        var slash = s.IndexOf('\\');
        return SqlWindowsServiceAccountResolver.GetWindowsServiceNameForInstance(slash >= 0 ? s[(slash + 1)..] : null);
    }

    /// <summary>
    /// Sum of modified extent pages since the last full backup (sys.dm_db_file_space_usage). A
    /// denied permission and any other failure come back as the message callers match.
    /// </summary>
    private static async Task<(long Pages, string? Error)> QueryModifiedExtentPagesAsync(
        SqlBackupConfig config,
        string db,
        CancellationToken ct)
    {
        try
        {
            var builder = new SqlConnectionStringBuilder(SqlBackupConnectionStringHelper.Resolve(config)) { InitialCatalog = db };
            await using var conn = new SqlConnection(builder.ConnectionString);
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = new SqlCommand(
                "SELECT CAST(ISNULL(SUM(modified_extent_page_count), 0) AS bigint) FROM sys.dm_db_file_space_usage;",
                conn)
            {
                CommandTimeout = 60
            };
            var scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            return (Convert.ToInt64(scalar, CultureInfo.InvariantCulture), null);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SqlException ex) when (ex.Number is 297 or 300)
        {
            return (0, $"{db}: {SqlDifferentialPermissionHints.ElevationDeniedMessageFragment} ({ex.Message})");
        }
        catch (SqlException ex)
        {
            return (0, $"{db}: modified_extent_page_count tabanli artimli fark tespit edilemedi ({ex.Message})");
        }
        catch (Exception ex)
        {
            return (0, $"{db}: artımlı analiz sırasında kritik hata oluştu ({ex.Message})");
        }
    }

    private static SqlBackupDatabaseState? FindState(SqlBackupConfig config, string databaseName) =>
        config.DatabaseStates?.FirstOrDefault(s =>
            string.Equals(s.DatabaseName, databaseName.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Stores the new backup in the profile's state; the caller saves the configuration.</summary>
    private static void RecordBackup(SqlBackupConfig config, string db, string backupType, string path, DateTime utc)
    {
        config.DatabaseStates ??= [];
        var state = FindState(config, db);
        if (state is null)
        {
            state = new SqlBackupDatabaseState { DatabaseName = db };
            config.DatabaseStates.Add(state);
        }

        if (string.Equals(backupType, "Differential", StringComparison.OrdinalIgnoreCase))
        {
            state.LastDifferentialBackupUtc = utc;
            state.LastDifferentialBackupPath = path;
        }
        else
        {
            state.LastFullBackupUtc = utc;
            state.LastFullBackupPath = path;
        }
    }

    /// <summary>e.g. Sales_Full_20240115_103000.bak; characters not allowed in file names become '_'.</summary>
    internal static string BuildBackupFileName(string db, string backupType, DateTime utc, string extension)
    {
        var safe = string.Concat(db.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '\\' or '/' or ':' ? '_' : c));
        return $"{safe}_{backupType}_{utc.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}{extension}";
    }
}
