/*
 * Fills the next-backup column of the scheduler list with a short label per task. Tasks that are
 * not server backups, or whose linked SQL backup config cannot be found, show their last backup
 * type; the rest are decided by a fixed order of checks ending in a per-database plan peek from
 * SqlBackupService. One service instance is shared by every task in a refresh, and each decided
 * label is also written to the debug log with details from the first database.
 */
using Microsoft.Extensions.DependencyInjection;
using BackupClient.Security;
using BackupClient.SqlBackup;
using Serilog;
using Shared.Contracts.Models;

namespace BackupClient.UI.Helpers;

/// <summary>Evaluates "next plan" text for SQL rows in the scheduler list.</summary>
public static class SchedulerSqlNextBackupPlanColumn
{
    private static readonly ILogger Logger = Serilog.Log.ForContext(typeof(SchedulerSqlNextBackupPlanColumn));

    /// <summary>
    /// Overwrites SqlNextBackupPlanDisplay on every task in place; preferTurkishUi chooses which of
    /// two label sets is used.
    /// </summary>
    public static void RefreshAll(
        IList<SchedulerTask> tasks,
        ClientConfiguration config,
        bool preferTurkishUi)
    {
        var sqlSvc = new SqlBackupService(null);
        foreach (var task in tasks)
        {
            task.SqlNextBackupPlanDisplay = ComputeOne(task, config, sqlSvc, preferTurkishUi);
        }
    }

    private static string ComputeOne(
        SchedulerTask task,
        ClientConfiguration config,
        SqlBackupService sqlSvc,
        bool tr)
    {
        // Only the TaskKind "ServerBackup" is evaluated; other kinds show their last backup type
        // trimmed, or a dash when it is null.
        if (!string.Equals(task.TaskKind, "ServerBackup", StringComparison.OrdinalIgnoreCase))
        {
            return task.LastBackupType?.Trim() ?? "—";
        }

        if (string.IsNullOrWhiteSpace(task.LinkedSqlBackupName))
        {
            if (!string.IsNullOrWhiteSpace(task.LastBackupType))
            {
                return task.LastBackupType;
            }

            return "—";
        }

        // The link is resolved by SQL backup name, ignoring case; the first match wins.
        var sql = config.SqlBackups?.FirstOrDefault(s =>
            string.Equals(s.Name, task.LinkedSqlBackupName, StringComparison.OrdinalIgnoreCase));
        if (sql is null)
        {
            if (!string.IsNullOrWhiteSpace(task.LastBackupType))
            {
                return task.LastBackupType;
            }

            return "—";
        }

        // The server is looked up by the task's set name and feeds only the log entry.
        var server = config.Servers?.FirstOrDefault(s =>
            string.Equals(s.Name, task.SetName, StringComparison.OrdinalIgnoreCase));
        var destinationType = server?.BackupDestination.ToString() ?? "—";
        DateTime? nowUtc = null;

        // Checks run in priority order: the SqlMirrorAutoFull template, a forced full, a config
        // not in full-plus-differential mode or also using MDF backup or script export, no
        // resolvable databases, and finally the per-database plan.
        if (string.Equals(task.TemplateTag, "SqlMirrorAutoFull", StringComparison.OrdinalIgnoreCase))
        {
            var label = tr ? "Full" : "Full";
            LogSchedulerRowDebug(task, sql, server?.Name, destinationType, task.ForceSqlFull, sqlSvc, label);
            return label;
        }

        if (task.ForceSqlFull)
        {
            var label = tr ? "Full (zorunlu)" : "Full (forced)";
            LogSchedulerRowDebug(task, sql, server?.Name, destinationType, forceSqlFull: true, sqlSvc, label);
            return label;
        }

        if (!sql.UseFullAndDifferential || sql.UseMdfBackup || sql.UseSqlScriptExport)
        {
            var label = tr ? "Full" : "Full";
            LogSchedulerRowDebug(task, sql, server?.Name, destinationType, task.ForceSqlFull, sqlSvc, label);
            return label;
        }

        var databaseNames = ResolveDatabaseNames(sql);
        if (databaseNames.Count == 0)
        {
            var label = tr ? "Full (ilk yedek)" : "Full (initial)";
            LogSchedulerRowDebug(task, sql, server?.Name, destinationType, task.ForceSqlFull, sqlSvc, label);
            return label;
        }

        var needsInitialFull = false;
        var anyWouldSkip = false;
        var allPlannedDifferential = true;

        foreach (var db in databaseNames)
        {
            // The plan is peeked with a null current time for every database, with no early exit,
            // so all three flags reflect every database.
            var plan = sqlSvc.PeekPlannedBackup(sql, db, null, nowUtc);
            if (!string.Equals(plan.PlannedBackupType, "Differential", StringComparison.OrdinalIgnoreCase))
                allPlannedDifferential = false;
            if (plan.WouldSkip)
                anyWouldSkip = true;

            var state = sql.DatabaseStates?.FirstOrDefault(s =>
                string.Equals(s.DatabaseName, db, StringComparison.OrdinalIgnoreCase));
            // A database with no stored state or no recorded last full backup forces an initial
            // full label for the whole task.
            var needsColdStartFull = state is null || !state.LastFullBackupUtc.HasValue;
            if (needsColdStartFull)
                needsInitialFull = true;
        }

        // With databases A and B, if B has never had a full the label is the initial full even
        // when A would skip; if both have fulls and A would skip, it is the waiting differential;
        // only when none skip and all plan Differential is it plain Differential, otherwise Full.
        var nextLabel = needsInitialFull
            ? (tr ? "Full (ilk yedek)" : "Full (initial)")
            : anyWouldSkip
                ? (tr ? "Fark (bekliyor)" : "Differential (waiting)")
                : allPlannedDifferential
                    ? (tr ? "Fark" : "Differential")
                    : (tr ? "Full" : "Full");

        LogSchedulerRowDebug(task, sql, server?.Name, destinationType, task.ForceSqlFull, sqlSvc, nextLabel);
        return nextLabel;
    }

    private static void LogSchedulerRowDebug(
        SchedulerTask task,
        SqlBackupConfig sql,
        string? serverName,
        string? destinationType,
        bool forceSqlFull,
        SqlBackupService sqlSvc,
        string nextDisplayText)
    {
        // Recomputes the database list and peeks only the first database, so the log shows that
        // sample rather than the loop's aggregate result.
        var databaseNames = ResolveDatabaseNames(sql);
        var firstDb = databaseNames.Count > 0 ? databaseNames[0] : "—";
        var state = sql.DatabaseStates?.FirstOrDefault(s =>
            string.Equals(s.DatabaseName, firstDb, StringComparison.OrdinalIgnoreCase));
        var plan = databaseNames.Count > 0
            ? sqlSvc.PeekPlannedBackup(sql, databaseNames[0], null, null)
            : null;
        // Only the logging call is guarded; a failure inside it is ignored.
        try
        {
            Logger.Debug(
                "SchedulerSqlPlan row: ServerName={ServerName} TaskId={TaskId} LinkedSql={Linked} DestinationType={Dest} ForceSqlFull={ForceSql} HasLastFull={HasLastFull} LastFullTime={LastFull:o} LastDifferentialTime={LastDiff:o} DifferentialIntervalMinutes={DiffMin} NextDisplayText={Next} (sampleDb={SampleDb} planned={Planned} wouldSkip={Skip})",
                serverName ?? task.SetName,
                task.Id,
                task.LinkedSqlBackupName ?? "—",
                destinationType,
                forceSqlFull,
                state?.LastFullBackupUtc.HasValue == true,
                state?.LastFullBackupUtc,
                state?.LastDifferentialBackupUtc,
                sql.GetDifferentialIntervalTotalMinutes(),
                nextDisplayText,
                firstDb,
                plan?.PlannedBackupType ?? "—",
                plan?.WouldSkip ?? false);
        }
        catch
        {
            // Diagnostic only.
        }
    }

    private static List<string> ResolveDatabaseNames(SqlBackupConfig cfg)
    {
        var list = new List<string>();
        if (cfg.Databases is not null)
        {
            foreach (var d in cfg.Databases)
            {
                if (!string.IsNullOrWhiteSpace(d))
                    list.Add(d.Trim());
            }
        }

        // Trimmed names are deduplicated ignoring case, keeping the first spelling in original
        // order, so ["Sales", " sales "] becomes ["Sales"].
        list = list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count > 0)
            return list;

        // With no explicit databases, the database named in the resolved connection string is
        // used; otherwise the empty list is returned.
        var fromInit = TryGetInitialCatalogFromConnectionString(BackupClient.Core.Sql.SqlBackupConnectionStringHelper.Resolve(cfg));
        if (!string.IsNullOrWhiteSpace(fromInit))
            return new List<string> { fromInit.Trim() };

        return list;
    }

    private static string? TryGetInitialCatalogFromConnectionString(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return null;

        // Each segment is split at its first "=", and segments with no key before it are skipped;
        // "Server=x;Database=Sales" returns "Sales".
        var segments = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            var idx = segment.IndexOf('=');
            if (idx <= 0)
                continue;

            var key = segment[..idx].Trim();
            var value = segment[(idx + 1)..].Trim();
            if (key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("Database", StringComparison.OrdinalIgnoreCase))
            {
                // The first Initial Catalog or Database key ends the search, and a blank value
                // returns null even if a later segment names a database.
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }

        return null;
    }
}
