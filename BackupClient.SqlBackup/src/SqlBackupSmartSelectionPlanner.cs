/*
 * Decides, for each database, whether a .bak backup can be skipped by comparing the newest
 * sys.objects modify date with the later of the recorded full and differential backup times.
 * BuildPlanAsync returns run-everything plans when the mode is not ChangedSinceLastBackup or when
 * MDF or script export is set. Otherwise it evaluates every candidate concurrently behind a
 * semaphore, logs each decision, and returns the items in candidate order. EvaluateOneAsync holds
 * the decision rules, and the public single-database wrapper can pass in an already fetched modify
 * date.
 */
using Shared.Contracts.Models;

namespace BackupClient.SqlBackup;

/// <summary>
/// Computes per-database execute/skip plan (sys.objects.modify_date vs last full|diff backup time) with bounded concurrency.
/// </summary>
public static class SqlBackupSmartSelectionPlanner
{
    private static readonly TimeSpan WeeklyFullSlidingWindow = TimeSpan.FromDays(7);

    /// <summary>
    /// Evaluates selection mode <see cref="SqlBackupSelectionMode.ChangedSinceLastBackup"/> for parallel backup workers.
    /// When <paramref name="config"/> uses MDF or T-SQL script export, all databases are executed (smart selection applies to .bak only).
    /// </summary>
    public static async Task<IReadOnlyList<SqlSmartSelectionPlanItem>> BuildPlanAsync(
        SqlBackupConfig config,
        IReadOnlyList<string> candidateDatabaseNames,
        CancellationToken ct)
    {
        if (config.DatabaseSelectionMode != SqlBackupSelectionMode.ChangedSinceLastBackup)
        {
            return candidateDatabaseNames.Select(db => new SqlSmartSelectionPlanItem(
                db, false, "mode_not_changed_since_last_backup", false, null, null)).ToList();
        }

        if (config.UseMdfBackup || config.UseSqlScriptExport)
        {
            return candidateDatabaseNames.Select(db => new SqlSmartSelectionPlanItem(
                db, false, "smart_selection_disabled_for_mdf_or_script_export", false, null, null)).ToList();
        }

        // Twice the core count, kept within 8 to 32: 2 cores gives 4, raised to 8; 6 cores gives
        // 12; 24 cores gives 48, capped at 32.
        var maxDegree = Math.Clamp(Environment.ProcessorCount * 2, 8, 32);
        using var gate = new SemaphoreSlim(maxDegree, maxDegree);
        // Taken once, so every database in this plan is measured against the same moment for the
        // 7-day full check.
        var utcNow = DateTime.UtcNow;

        var tasks = candidateDatabaseNames.Select(async db =>
        {
            // The wait sits outside the try, so a cancelled wait that never acquired a slot does
            // not release one in finally.
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                return await EvaluateOneAsync(config, db, utcNow, ct, null).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        });

        // Task.WhenAll keeps the input order, so results line up with candidateDatabaseNames, and
        // one failed evaluation faults the whole plan.
        var result = (await Task.WhenAll(tasks).ConfigureAwait(false)).ToList();

        foreach (var item in result)
        {
            SqlBackupSelectionLog.Write(
                config.Name,
                config.ServerName,
                item.DatabaseName,
                item.LastBackupTimestampUtc,
                item.MaxObjectModifyDateUtc,
                item.Skip ? "Skip" : "Run",
                item.Reason);
        }

        return result;
    }

    /// <summary>
    /// Evaluates execute/skip for a single database (parallel worker), optionally reusing max modify_date from the <c>SqlBackup</c> driver prefetch (no duplicate query).
    /// </summary>
    public static Task<SqlSmartSelectionPlanItem> EvaluateChangedSinceForSingleDatabaseAsync(
        SqlBackupConfig config,
        string databaseName,
        DateTime utcNow,
        DateTime? precomputedMaxObjectModifyUtc,
        CancellationToken ct)
        => EvaluateOneAsync(config, databaseName, utcNow, ct, precomputedMaxObjectModifyUtc);

    private static async Task<SqlSmartSelectionPlanItem> EvaluateOneAsync(
        SqlBackupConfig config,
        string databaseName,
        DateTime utcNow,
        CancellationToken ct,
        DateTime? precomputedMaxObjectModifyUtc)
    {
        // A null name becomes empty. The trimmed name is used for the state lookup, the probe and
        // the returned item.
        var db = (databaseName ?? string.Empty).Trim();
        // Matching ignores case, and the first match wins. A database with no stored state gets an
        // empty one with no timestamps, so it is treated as never backed up.
        var state = config.DatabaseStates?.FirstOrDefault(s => string.Equals(s.DatabaseName, db, StringComparison.OrdinalIgnoreCase))
                    ?? new SqlBackupDatabaseState { DatabaseName = db };

        var lastFull = state.LastFullBackupUtc;
        var lastDiff = state.LastDifferentialBackupUtc;
        var lastBackupUtc = MaxTimestamp(lastFull, lastDiff);

        // The probe runs only when no precomputed value is given. A null precomputed value still
        // triggers the query.
        var maxModifyUtc = precomputedMaxObjectModifyUtc
            ?? await SqlBackupObjectModifyDateProbe.TryQueryMaxModifyDateUtcAsync(config, db, ct).ConfigureAwait(false);

        // If neither full nor diff is recorded (first run), always execute — it's a safer default than skipping
        var requiresWeeklyFullRefresh = !lastFull.HasValue
            || (utcNow - lastFull.Value) >= WeeklyFullSlidingWindow;

        // Must come before the weekly check, because a missing full makes both conditions true. A
        // diff-only history falls through to the weekly reason.
        if (!lastFull.HasValue && !lastDiff.HasValue)
            return new SqlSmartSelectionPlanItem(db, false, "never_backed_up_requires_full", true, maxModifyUtc, lastBackupUtc);

        // The boundary counts as due: a full exactly 7 days old requires a refresh, one 6 days 23
        // hours old does not.
        if (requiresWeeklyFullRefresh)
            return new SqlSmartSelectionPlanItem(db, false, "weekly_full_backup_required_7d", true, maxModifyUtc, lastBackupUtc);

        // Query failed — conservative: execute
        if (!maxModifyUtc.HasValue)
            return new SqlSmartSelectionPlanItem(db, false, "modify_date_probe_failed_run_conservative", false, null, lastBackupUtc);

        // Equal timestamps count as unchanged. For example, a modify date of 10:00 against a last
        // diff at 12:00 gives a skip.
        if (lastBackupUtc.HasValue && maxModifyUtc.Value <= lastBackupUtc.Value)
            return new SqlSmartSelectionPlanItem(db, true, "no_sys_objects_changes_after_last_backup", false, maxModifyUtc, lastBackupUtc);

        return new SqlSmartSelectionPlanItem(db, false, "sys_objects_modified_after_last_backup", false, maxModifyUtc, lastBackupUtc);
    }

    /// <summary>
    /// Returns the later of the two, or the one present. Both null gives null, and a tie returns a.
    /// </summary>
    private static DateTime? MaxTimestamp(DateTime? a, DateTime? b)
    {
        if (!a.HasValue) return b;
        if (!b.HasValue) return a;
        return a.Value >= b.Value ? a : b;
    }
}
