/*
 * Keeps the scheduler task list on disk, and the Windows Task Scheduler entries, in step with SQL
 * backup profiles. Deleting a profile drops the tasks linked to it; saving one rebuilds a
 * differential interval task and a full-backup task for each SqlMirror server that lists it. Both
 * public methods load the whole JSON list, edit it in memory, unregister and register OS tasks,
 * and then write the list back in one save. Reads come from a path resolver for reading, while
 * writes go to TasksPath and are then mirrored. Failures are swallowed so that profile edits still
 * go through.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Shared.Contracts.Enums;
using Shared.Contracts.Models;
using BackupClient.Core.Configuration;
using BackupClient.Core.Scheduling;

namespace BackupClient.UI.Helpers;

/// <summary>
/// SQL yedek profili kaydedildiğinde veya silindiğinde SQL Mirror otomatik zamanlayıcı görevlerini eşitler.
/// </summary>
public static class SqlMirrorScheduleSync
{
    /// <summary>
    /// This is the write target only; LoadTasks reads through a separate resolver.
    /// </summary>
    private static string TasksPath => AbClientPaths.SchedulerTasksPath();

    public static void RemoveTasksForDeletedSqlBackup(ClientConfiguration config, string sqlBackupName)
    {
        // A blank name returns before the file is touched.
        if (string.IsNullOrWhiteSpace(sqlBackupName))
        {
            return;
        }

        try
        {
            var list = LoadTasks();
            var removed = new System.Collections.Generic.List<SchedulerTask>();

            // Walks backwards so RemoveAt never shifts an entry that has not been visited yet.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var t = list[i];
                if (string.IsNullOrEmpty(t.LinkedSqlBackupName))
                {
                    continue;
                }

                // Matching is case-insensitive against the trimmed name, so "Sales " removes tasks
                // linked to "sales".
                if (!string.Equals(t.LinkedSqlBackupName, sqlBackupName.Trim(), System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                removed.Add(t);
                list.RemoveAt(i);
            }

            foreach (var t in removed)
            {
                // OS entries are deleted only outside WindowsService trigger mode, but the JSON
                // list is pruned in both modes.
                if (UseTaskSchedulerHooks(config))
                {
                    WindowsTaskSchedulerBridge.Unregister(t);
                }
            }

            // If LoadTasks threw, the catch skips this save, so an unreadable file is left as it
            // was.
            SaveTasks(list);
        }
        catch
        {
            // yalnızca temizlik; yedek silme başarıyla sürer
        }
    }

    public static void SyncAfterSqlBackupSave(ClientConfiguration config, string sqlBackupName)
    {
        try
        {
            // An unknown profile name leaves both the file and the OS tasks untouched.
            var sqlProfile = config.SqlBackups.FirstOrDefault(x =>
                string.Equals(x.Name, sqlBackupName, System.StringComparison.OrdinalIgnoreCase));
            if (sqlProfile is null)
            {
                return;
            }

            var list = LoadTasks();
            var toUnregister = new System.Collections.Generic.List<SchedulerTask>();

            // Removes matching tasks from list and collects them in toUnregister, walking
            // backwards for the same index reason as the delete path.
            void RemoveWhere(System.Predicate<SchedulerTask> match)
            {
                for (var i = list.Count - 1; i >= 0; i--)
                {
                    if (match(list[i]))
                    {
                        toUnregister.Add(list[i]);
                        list.RemoveAt(i);
                    }
                }
            }

            // First pass: every task linked to this backup is dropped before the new set is built,
            // whatever its server or tag.
            RemoveWhere(t =>
                string.Equals(t.LinkedSqlBackupName, sqlBackupName, System.StringComparison.OrdinalIgnoreCase));

            var servers = config.Servers
                .Where(s => s.BackupDestination == BackupDestinationType.SqlMirror &&
                            s.SqlBackupNames.Any(n => string.Equals(n, sqlBackupName, System.StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // Tasks are generated only when all three profile flags are set and at least one
            // SqlMirror server lists this backup. Otherwise only the removals from the
            // first pass are saved.
            var wantSync = sqlProfile.MirrorScheduleEnabled
                           && sqlProfile.UseSqlMirrorProfile
                           && sqlProfile.UseFullAndDifferential
                           && servers.Count > 0;

            if (!wantSync)
            {
                // On this path the collected tasks are unregistered without the hook check, and
                // only the pruned list is saved.
                foreach (var t in toUnregister)
                {
                    WindowsTaskSchedulerBridge.Unregister(t);
                }

                SaveTasks(list);
                return;
            }

            var setNames = new System.Collections.Generic.HashSet<string>(
                servers.Select(s => s.Name),
                System.StringComparer.OrdinalIgnoreCase);

            // Second pass: any automatic diff or full task on a chosen server is replaced, even
            // one linked to another SQL backup, so each server keeps a single pair of automatic
            // tasks. Tasks from other backups are not matched by TryReuseSchedulerTaskId, so their
            // replacements get new Ids.
            RemoveWhere(t =>
                (string.Equals(t.TemplateTag, "SqlMirrorAutoDiff", System.StringComparison.OrdinalIgnoreCase)
                 || string.Equals(t.TemplateTag, "SqlMirrorAutoFull", System.StringComparison.OrdinalIgnoreCase))
                && setNames.Contains(t.SetName));

            // After unregistering, the list is kept only as a source of old Ids, not as a set of
            // tasks to delete again.
            foreach (var t in toUnregister)
            {
                WindowsTaskSchedulerBridge.Unregister(t);
            }

            // The differential interval is clamped to 1–1439 minutes, which keeps it under one day
            // for the repeating trigger; for example, 0 gives 1 and 2000 gives 1439. The full
            // interval is at least 1 hour.
            var diffMin = System.Math.Clamp(sqlProfile.GetDifferentialIntervalTotalMinutes(), 1, 1439);
            var fullH = System.Math.Max(1, sqlProfile.FullBackupIntervalHours);

            foreach (var server in servers)
            {
                // The host:port string becomes TargetServer on both tasks of this server.
                var targetServer = $"{server.Host}:{server.Port}";
                var id = TryReuseSchedulerTaskId(
                    toUnregister,
                    server.Name,
                    "SqlMirrorAutoDiff",
                    sqlBackupName);

                var diffTask = new SchedulerTask
                {
                    Id = id,
                    TaskKind = "ServerBackup",
                    SetName = server.Name,
                    Frequency = $"{diffMin} Dakikada Bir",
                    Days = "Her gün",
                    Time = "00:00",
                    TargetServer = targetServer,
                    Status = "Aktif",
                    Description = "SQL Mirror otomatik fark (" + sqlBackupName + ")",
                    TriggerType = "Interval",
                    IntervalMinutes = diffMin,
                    TemplateTag = "SqlMirrorAutoDiff",
                    LinkedSqlBackupName = sqlBackupName
                };

                list.Add(diffTask);
                if (UseTaskSchedulerHooks(config))
                {
                    WindowsTaskSchedulerBridge.Register(diffTask);
                }

                SchedulerTask fullTask;
                // A full interval of up to 24 hours becomes a daily 01:00 run; for example, 0 is
                // raised to 1 and then treated as daily. A longer interval, such as 72, becomes a
                // weekly run on Sunday ("Paz") at 01:00, with the approximate hours kept only in
                // the description.
                if (fullH <= 24)
                {
                    fullTask = new SchedulerTask
                    {
                        Id = TryReuseSchedulerTaskId(
                            toUnregister,
                            server.Name,
                            "SqlMirrorAutoFull",
                            sqlBackupName),
                        TaskKind = "ServerBackup",
                        SetName = server.Name,
                        Frequency = "Günlük",
                        Days = "Her gün",
                        Time = "01:00",
                        TargetServer = targetServer,
                        Status = "Aktif",
                        Description = "SQL Mirror otomatik tam (" + sqlBackupName + ")",
                        TriggerType = "Daily",
                        ForceSqlFull = true,
                        TemplateTag = "SqlMirrorAutoFull",
                        LinkedSqlBackupName = sqlBackupName
                    };
                }
                else
                {
                    fullTask = new SchedulerTask
                    {
                        Id = TryReuseSchedulerTaskId(
                            toUnregister,
                            server.Name,
                            "SqlMirrorAutoFull",
                            sqlBackupName),
                        TaskKind = "ServerBackup",
                        SetName = server.Name,
                        Frequency = "Haftalık",
                        Days = "Paz",
                        Time = "01:00",
                        TargetServer = targetServer,
                        Status = "Aktif",
                        Description = "SQL Mirror otomatik tam (" + sqlBackupName + ", ~" + fullH + " saat)",
                        TriggerType = "Weekly",
                        ForceSqlFull = true,
                        TemplateTag = "SqlMirrorAutoFull",
                        LinkedSqlBackupName = sqlBackupName
                    };
                }

                list.Add(fullTask);
                if (UseTaskSchedulerHooks(config))
                {
                    WindowsTaskSchedulerBridge.Register(fullTask);
                }
            }

            // The list is saved once, after every server's tasks have been added.
            SaveTasks(list);
        }
        catch
        {
            // yedek kaydı önceliklidir; yineleme hatası UI'da yazılmaz
        }
    }

    private static bool UseTaskSchedulerHooks(ClientConfiguration config)
    {
        // «WindowsService» tetik modunda Windows Görev Zamanlayıcısı kaydı yapılmaz.
        return !string.Equals(config.SchedulerTriggerMode, "WindowsService", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks for a removed task with the same server, tag and backup name, and keeps its Id when
    /// that Id is non-empty; otherwise it makes a new Guid. TaskNameFor builds the OS task name
    /// from the Id, and the Id is also passed as --scheduler-task-id, so a resave keeps both
    /// unchanged.
    /// </summary>
    private static System.Guid TryReuseSchedulerTaskId(
        System.Collections.Generic.List<SchedulerTask> removed,
        string serverName,
        string templateTag,
        string sqlBackupName)
    {
        var match = removed.FirstOrDefault(t =>
            string.Equals(t.SetName, serverName, System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(t.TemplateTag ?? "", templateTag, System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(t.LinkedSqlBackupName ?? "", sqlBackupName, System.StringComparison.OrdinalIgnoreCase));
        return match is not null && match.Id != System.Guid.Empty ? match.Id : System.Guid.NewGuid();
    }

    /// <summary>
    /// A missing file or a JSON null gives an empty list. A file that exists but can't be read or
    /// parsed throws, so the callers skip the save instead of writing an empty list over it.
    /// </summary>
    private static List<SchedulerTask> LoadTasks()
    {
        var path = ClientPathsLayout.ResolveSchedulerTasksPathForReading();
        if (!File.Exists(path))
        {
            return new List<SchedulerTask>();
        }

        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<List<SchedulerTask>>(json, SchedulerTasksJsonOptions.ForFile) ?? new List<SchedulerTask>();
    }

    private static void SaveTasks(List<SchedulerTask> tasks)
    {
        try
        {
            // Creates the target folder if it is missing, writes the JSON, then hands the same
            // text to the mirror step. Any failure is swallowed, so callers can't tell whether the
            // save happened.
            var dir = Path.GetDirectoryName(TasksPath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(tasks, SchedulerTasksJsonOptions.ForFile);
            File.WriteAllText(TasksPath, json);
            ClientPathsLayout.TryMirrorSchedulerTasksJson(json);
        }
        catch
        {
            // sessiz; döngü bozulmasın
        }
    }
}
