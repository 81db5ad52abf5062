/*
 * Classifies each SQL database reachable over a direct connection as changed, unchanged, never
 * backed up, due for a full backup, or failed. Candidate names are resolved first. Each database
 * is then probed and evaluated by the smart-selection planner in parallel, limited by a semaphore,
 * and the planner's skip flag and reason are mapped to a decision. Rows are sorted by name and
 * counted per decision, and a summary line can be logged. MDF, script-export and Remote Agent
 * configurations are not analyzed here; they get a single placeholder error row instead.
 */
using System.Diagnostics;
using Shared.Contracts.Models;
using Serilog;

namespace BackupClient.SqlBackup;

public static class SqlDatabaseActivityAnalyzer
{
    /// <summary>
    /// A fixed SourceContext keeps the summary lines under one logger name, whatever the calling
    /// class is.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext("SourceContext", "SqlDatabase.ActivityAnalysis");

    public static Task<SqlDatabaseActivityAnalysisResult> AnalyzeAsync(
        SqlBackupConfig config,
        SqlBackupService sqlService,
        IProgress<(int done, int total)> progress,
        int maxParallel = 8,
        CancellationToken ct = default)
    {
        // These modes have no direct SQL connection to analyze, so a completed task with one error
        // row is returned and SQL is never queried.
        if (config.UseMdfBackup || config.UseSqlScriptExport || config.UseRemoteAgent)
        {
            return Task.FromResult(BuildUnsupportedModeResult(config));
        }

        // Control Center listesi ve sihirbaz analizi: sistem DB'ler (master/msdb/model) yedek aday listesinde değil.
        return AnalyzeForLocalSqlAsync(
            config,
            sqlService,
            progress,
            maxParallel,
            includeSystemDatabasesWhenDiscovering: false,
            writeCcSummaryLog: true,
            ct: ct);
    }

    /// <summary>
    /// Yerel SQL yolu: istemci zaman analizi (NeverBackedUp / FullDue / aktif / değişmedi) aynı mantığı kullanır.
    /// </summary>
    public static Task<SqlDatabaseActivityAnalysisResult> AnalyzeForLocalSqlAsync(
        SqlBackupConfig configForLocalSql,
        SqlBackupService sqlService,
        IProgress<(int done, int total)> progress,
        int maxParallel,
        bool includeSystemDatabasesWhenDiscovering,
        bool writeCcSummaryLog,
        CancellationToken ct = default)
    {
        // A thin entry point that lets callers choose whether system databases are discovered and
        // whether the summary line is logged.
        return AnalyzeCoreAsync(
            configForLocalSql,
            sqlService,
            progress,
            maxParallel,
            includeSystemDatabasesWhenDiscovering,
            writeCcSummaryLog,
            ct);
    }

    /// <summary>
    /// Unlike the core path, this placeholder result always writes the summary log; no flag
    /// controls it.
    /// </summary>
    private static SqlDatabaseActivityAnalysisResult BuildUnsupportedModeResult(SqlBackupConfig config)
    {
        var sw = Stopwatch.StartNew();
        var result = new SqlDatabaseActivityAnalysisResult();
        // When several mode flags are set, the Remote Agent reason wins. The reason is a fixed key
        // string, not text meant for the user.
        var msg = config.UseRemoteAgent
            ? "analysis_requires_remote_agent_channel"
            : "analysis_requires_direct_sql_connection_no_mdf_script";
        result.Rows.Add(new SqlDatabaseActivityRow
        {
            DatabaseName = "—",
            Decision = SqlDatabaseActivityDecision.Error,
            LastDecision = SqlDatabaseActivityDecision.Error.ToString(),
            LastDecisionReason = msg,
            LastBackupStatus = "—"
        });
        result.Total = 1;
        result.Error = 1;
        result.DurationMs = sw.ElapsedMilliseconds;
        WriteSummaryLog(result);
        return result;
    }

    private static async Task<SqlDatabaseActivityAnalysisResult> AnalyzeCoreAsync(
        SqlBackupConfig config,
        SqlBackupService sqlService,
        IProgress<(int done, int total)> progress,
        int maxParallel,
        bool includeSystemDatabasesWhenDiscovering,
        bool writeCcSummaryLog,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new SqlDatabaseActivityAnalysisResult();

        List<string> candidates;
        try
        {
            candidates = await SqlBackupDatabaseNameResolver.ResolveCandidatesAsync(
                config,
                sqlService,
                ct,
                includeSystemDatabasesWhenDiscovering).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed name resolution returns one placeholder error row with the exception
            // message, Total=1 and Error=1, instead of throwing. Because all exceptions are
            // caught, cancellation during resolution ends here as well.
            result.Rows.Add(new SqlDatabaseActivityRow
            {
                DatabaseName = "—",
                Decision = SqlDatabaseActivityDecision.Error,
                LastDecision = SqlDatabaseActivityDecision.Error.ToString(),
                LastDecisionReason = ex.Message,
                LastBackupStatus = "—"
            });
            result.Total = 1;
            result.Error = 1;
            result.DurationMs = sw.ElapsedMilliseconds;
            if (writeCcSummaryLog)
            {
                WriteSummaryLog(result);
            }

            return result;
        }

        result.Total = candidates.Count;
        // With zero candidates, the result has no rows and all counters at zero apart from the
        // elapsed time.
        if (candidates.Count == 0)
        {
            result.DurationMs = sw.ElapsedMilliseconds;
            if (writeCcSummaryLog)
            {
                WriteSummaryLog(result);
            }

            return result;
        }

        // The caller's limit is forced into the range 2 to 16: 1 becomes 2, 32 becomes 16, and the
        // default of 8 stays 8.
        maxParallel = Math.Clamp(maxParallel, 2, 16);
        using var gate = new SemaphoreSlim(maxParallel, maxParallel);
        // A single timestamp is shared by every database, so all plans are judged against the same
        // moment.
        var analysisUtc = DateTime.UtcNow;
        // A one-element array gives Interlocked.Increment a shared ref target that every lambda
        // can capture.
        var progressCounter = new int[1];

        // All tasks start at once, but each waits on the gate, so at most maxParallel probes run
        // together. Cancellation throws from WaitAsync or ThrowIfCancellationRequested and faults
        // the WhenAll below.
        var tasks = candidates.Select(async db =>
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                ct.ThrowIfCancellationRequested();
                var probe = await SqlBackupDatabaseActivityProbe
                    .TryQueryAsync(config, db, ct)
                    .ConfigureAwait(false);
                // A probe error becomes an error row for that database alone and still advances
                // progress, so the remaining databases go on.
                if (!string.IsNullOrEmpty(probe.ErrorMessage))
                {
                    var pctE = Interlocked.Increment(ref progressCounter[0]);
                    progress?.Report((pctE, candidates.Count));
                    return BuildErrorRow(db, probe.ErrorMessage!);
                }

                var plan = await SqlBackupSmartSelectionPlanner
                    .EvaluateChangedSinceForSingleDatabaseAsync(config, db, analysisUtc, probe.MaxModifyUtc, ct)
                    .ConfigureAwait(false);
                var row = MapRow(config, db, plan, probe.SizeMb);
                // The counter counts finished databases across all tasks; with 10 candidates, the
                // third database to finish reports (3, 10) whatever its position in the list.
                var pct = Interlocked.Increment(ref progressCounter[0]);
                progress?.Report((pct, candidates.Count));
                return row;
            }
            finally
            {
                // Releasing in finally frees the slot even when the probe or the planner throws,
                // so waiting tasks are not blocked forever.
                gate.Release();
            }
        });

        var rows = await Task.WhenAll(tasks).ConfigureAwait(false);
        // Task.WhenAll returns rows in candidate order; they are then re-sorted by name, ignoring
        // case.
        result.Rows = rows.OrderBy(r => r.DatabaseName, StringComparer.OrdinalIgnoreCase).ToList();

        // Per-decision counters are rebuilt from the rows; Total keeps the candidate count set
        // earlier.
        foreach (var row in result.Rows)
        {
            switch (row.Decision)
            {
                case SqlDatabaseActivityDecision.ActiveChanged:
                    result.ActiveChanged++;
                    break;
                case SqlDatabaseActivityDecision.NoChange:
                    result.NoChange++;
                    break;
                case SqlDatabaseActivityDecision.NeverBackedUp:
                    result.NeverBackedUp++;
                    break;
                case SqlDatabaseActivityDecision.FullDue:
                    result.FullDue++;
                    break;
                case SqlDatabaseActivityDecision.Error:
                    result.Error++;
                    break;
            }
        }

        result.DurationMs = sw.ElapsedMilliseconds;
        if (writeCcSummaryLog)
        {
            WriteSummaryLog(result);
        }

        return result;
    }

    private static void WriteSummaryLog(SqlDatabaseActivityAnalysisResult r)
    {
        Logger.Information(
            "SqlDatabase.ActivityAnalysis Total={Total} ActiveChanged={ActiveChanged} NoChange={NoChange} NeverBackedUp={NeverBackedUp} FullDue={FullDue} Error={Error} DurationMs={DurationMs}",
            r.Total,
            r.ActiveChanged,
            r.NoChange,
            r.NeverBackedUp,
            r.FullDue,
            r.Error,
            r.DurationMs);
    }

    private static SqlDatabaseActivityRow BuildErrorRow(string db, string err)
    {
        return new SqlDatabaseActivityRow
        {
            DatabaseName = db,
            Decision = SqlDatabaseActivityDecision.Error,
            LastDecision = SqlDatabaseActivityDecision.Error.ToString(),
            LastDecisionReason = err,
            LastBackupStatus = "—"
        };
    }

    private static SqlDatabaseActivityRow MapRow(
        SqlBackupConfig config,
        string databaseName,
        SqlSmartSelectionPlanItem plan,
        double? sizeMb)
    {
        // Persisted state is matched by database name ignoring case. When none exists, an empty
        // state is used, so the display helpers fall back to null or "—".
        var persisted = config.DatabaseStates?.FirstOrDefault(s =>
            string.Equals(s.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase));
        persisted ??= new SqlBackupDatabaseState { DatabaseName = databaseName };

        var decision = Classify(plan);
        var lastType = ResolveLastBackupTypeDisplay(persisted);
        var lastUtc = plan.LastBackupTimestampUtc;
        // The planner's last-backup time wins. Only when it has none does the selection state
        // store supply the time, and it supplies the type only if the persisted state gave no
        // type.
        if (!lastUtc.HasValue &&
            SqlBackupSelectionStateStore.TryGetPersistedDatabase(
                config.Name,
                config.ServerName,
                databaseName,
                out var ipUtc,
                out var ipType,
                out _))
        {
            lastUtc = ipUtc;
            if (string.IsNullOrEmpty(lastType))
            {
                lastType = ipType;
            }
        }

        // Every decision that leads to a backup counts as changed; NoChange does not.
        var changed = decision is SqlDatabaseActivityDecision.ActiveChanged
            or SqlDatabaseActivityDecision.NeverBackedUp
            or SqlDatabaseActivityDecision.FullDue;

        return new SqlDatabaseActivityRow
        {
            DatabaseName = databaseName,
            LastKnownModifyDate = plan.MaxObjectModifyDateUtc,
            LastBackupTimeUtc = lastUtc,
            LastBackupType = lastType,
            IsChangedSinceLastBackup = changed,
            Decision = decision,
            LastDecision = decision.ToString(),
            LastDecisionReason = plan.Reason,
            EstimatedSizeMb = sizeMb,
            LastBackupDurationMs = null,
            LastBackupStatus = GuessBackupStatus(persisted)
        };
    }

    /// <summary>
    /// Specific reason strings are checked before the generic Skip flag. For example, Skip=false
    /// with "weekly_full_backup_required_7d" gives FullDue. Skip=true with any other reason still
    /// gives NoChange, and any other non-skip plan gives ActiveChanged.
    /// </summary>
    private static SqlDatabaseActivityDecision Classify(SqlSmartSelectionPlanItem p)
    {
        if (p.Skip && string.Equals(p.Reason, "no_sys_objects_changes_after_last_backup", StringComparison.OrdinalIgnoreCase))
        {
            return SqlDatabaseActivityDecision.NoChange;
        }

        if (!p.Skip && string.Equals(p.Reason, "never_backed_up_requires_full", StringComparison.OrdinalIgnoreCase))
        {
            return SqlDatabaseActivityDecision.NeverBackedUp;
        }

        if (!p.Skip && string.Equals(p.Reason, "weekly_full_backup_required_7d", StringComparison.OrdinalIgnoreCase))
        {
            return SqlDatabaseActivityDecision.FullDue;
        }

        if (p.Skip)
        {
            return SqlDatabaseActivityDecision.NoChange;
        }

        return SqlDatabaseActivityDecision.ActiveChanged;
    }

    /// <summary>
    /// The newer of the two persisted times decides the type. A tie gives "Differential", and when
    /// neither time is set the result is null.
    /// </summary>
    private static string? ResolveLastBackupTypeDisplay(SqlBackupDatabaseState s)
    {
        var lastFull = s.LastFullBackupUtc;
        var lastDiff = s.LastDifferentialBackupUtc;
        if (!lastDiff.HasValue)
        {
            return lastFull.HasValue ? "Full" : null;
        }

        if (!lastFull.HasValue)
        {
            return "Differential";
        }

        return lastDiff.Value >= lastFull.Value ? "Differential" : "Full";
    }

    /// <summary>
    /// A stored backup file path outranks a stored time; when neither exists, the dash placeholder
    /// is returned.
    /// </summary>
    private static string? GuessBackupStatus(SqlBackupDatabaseState s)
    {
        if (!string.IsNullOrWhiteSpace(s.LastFullBackupPath) || !string.IsNullOrWhiteSpace(s.LastDifferentialBackupPath))
        {
            return "Yedek dosyası kayıtlı";
        }

        if (s.LastFullBackupUtc.HasValue || s.LastDifferentialBackupUtc.HasValue)
        {
            return "Zaman kayıtlı";
        }

        return "—";
    }
}
