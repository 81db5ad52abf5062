/*
 * Finds and removes scheduler tasks that depend on a server or backup set, working on the
 * scheduler tasks JSON file directly. The Find methods load and normalize the task list, match
 * tasks by SetName or through the folder sync job they resolve to, and return them deduplicated by
 * Id. FormatSchedulerTasksForMessage renders such a list as capped bullet text.
 * RemoveSchedulerTasks deletes tasks by Id, unregisters their Task Scheduler entries when hooks
 * apply, and saves the file. Read and write failures are swallowed throughout.
 */
using System.IO;
using System.Text.Json;
using BackupClient.Core.Configuration;
using BackupClient.Core.Scheduling;
using Shared.Contracts.Models;

namespace BackupClient.UI.Helpers;

/// <summary>
/// Remove scheduler tasks tied to a backup server row or a TargetServer-backed folder sync job;
/// also unregister Windows Task Scheduler hooks when applicable.
/// </summary>
public static class BackupDeletionSchedulerCleanup
{
    /// <summary>
    /// Writes always target this path, while reads go through
    /// ClientPathsLayout.ResolveSchedulerTasksPathForReading, so the file read and the file written
    /// are resolved separately.
    /// </summary>
    private static string TasksWritePath => AbClientPaths.SchedulerTasksPath();

    /// <summary>
    /// A missing file, unreadable or invalid JSON, or a JSON null all yield an empty list; each
    /// task is normalized before callers compare its fields.
    /// </summary>
    private static List<SchedulerTask> LoadTasksNormalized()
    {
        try
        {
            var readPath = ClientPathsLayout.ResolveSchedulerTasksPathForReading();
            if (!File.Exists(readPath))
                return new List<SchedulerTask>();

            var normalized = JsonSerializer.Deserialize<List<SchedulerTask>>(
                    File.ReadAllText(readPath),
                    SchedulerTasksJsonOptions.ForFile)
                ?? new List<SchedulerTask>();

            foreach (var t in normalized)
                SchedulerTaskNormalizer.Normalize(t);

            return normalized;
        }
        catch
        {
            return new List<SchedulerTask>();
        }
    }

    /// <summary>
    /// Creates the folder if needed, writes the file, then hands the same JSON to
    /// ClientPathsLayout.TryMirrorSchedulerTasksJson; any exception is swallowed, so the caller
    /// cannot tell whether the save happened.
    /// </summary>
    private static void SaveTasks(List<SchedulerTask> tasks)
    {
        try
        {
            var dir = Path.GetDirectoryName(TasksWritePath);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(tasks, SchedulerTasksJsonOptions.ForFile);
            File.WriteAllText(TasksWritePath, json);
            ClientPathsLayout.TryMirrorSchedulerTasksJson(json);
        }
        catch
        {
        }
    }

    private static bool UseTaskSchedulerHooks(ClientConfiguration? config)
    {
        if (config == null)
            return false;

        // A null or empty trigger mode, or any value other than WindowsService in any casing,
        // counts as Task Scheduler mode; only a null config turns the hooks off.
        return !string.Equals(config.SchedulerTriggerMode, "WindowsService", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsFolderSync(SchedulerTask t) =>
        string.Equals(t.TaskKind, "FolderSync", StringComparison.OrdinalIgnoreCase);

    private static FolderSyncJobConfig? ResolveFolderSyncJob(ClientConfiguration config, SchedulerTask t)
    {
        if (!IsFolderSync(t))
            return null;

        // The job id is tried first; when it is blank or matches no job, the task's SetName is
        // matched against job names instead.
        if (!string.IsNullOrWhiteSpace(t.FolderSyncJobId))
        {
            var byId = config.FolderSyncJobs?.FirstOrDefault(j =>
                string.Equals(j.Id, t.FolderSyncJobId, StringComparison.OrdinalIgnoreCase));
            if (byId != null)
                return byId;
        }

        return config.FolderSyncJobs?.FirstOrDefault(j =>
            string.Equals(j.Name, t.SetName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Tasks that would break if <paramref name="serverName"/> were removed.</summary>
    public static IReadOnlyList<SchedulerTask> FindSchedulerTasksReferencingServer(ClientConfiguration? config, string serverName)
    {
        if (string.IsNullOrWhiteSpace(serverName))
            return Array.Empty<SchedulerTask>();

        var sn = serverName.Trim();
        var list = LoadTasksNormalized();
        // Keyed by task Id, so tasks sharing an Id appear once, the later one in file order
        // replacing the earlier.
        var found = new Dictionary<Guid, SchedulerTask>();

        foreach (var t in list)
        {
            if (IsFolderSync(t))
            {
                // Folder sync tasks can only be tied to a server through their job's
                // TargetServerName, so without a config they are never reported.
                if (config == null)
                    continue;
                var job = ResolveFolderSyncJob(config, t);
                if (job != null && string.Equals(job.TargetServerName, sn, StringComparison.OrdinalIgnoreCase))
                    found[t.Id] = t;
                continue;
            }

            if (string.Equals(t.SetName, sn, StringComparison.OrdinalIgnoreCase))
                found[t.Id] = t;
        }

        return found.Values.ToList();
    }

    /// <summary>Folder sync tasks referencing a backup set (BackupSetSource jobs).</summary>
    public static IReadOnlyList<SchedulerTask> FindSchedulerTasksReferencingBackupSet(ClientConfiguration? config, string backupSetName)
    {
        if (string.IsNullOrWhiteSpace(backupSetName))
            return Array.Empty<SchedulerTask>();

        var bn = backupSetName.Trim();
        var jobIds = (config?.FolderSyncJobs ?? new List<FolderSyncJobConfig>())
            .Where(j => string.Equals(j.BackupSetSourceName, bn, StringComparison.OrdinalIgnoreCase))
            .Select(j => j.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A null config yields no job ids and returns here, which is why config can be passed with
        // the null-forgiving operator further down.
        if (jobIds.Count == 0)
            return Array.Empty<SchedulerTask>();

        var list = LoadTasksNormalized();
        var found = new Dictionary<Guid, SchedulerTask>();

        foreach (var t in list)
        {
            if (!IsFolderSync(t))
                continue;

            if (!string.IsNullOrWhiteSpace(t.FolderSyncJobId) && jobIds.Contains(t.FolderSyncJobId))
            {
                found[t.Id] = t;
                continue;
            }

            var job = ResolveFolderSyncJob(config!, t);
            if (job != null && jobIds.Contains(job.Id))
                found[t.Id] = t;
        }

        return found.Values.ToList();
    }

    public static string FormatSchedulerTasksForMessage(IReadOnlyList<SchedulerTask> tasks, int maxLines = 10)
    {
        if (tasks == null || tasks.Count == 0)
            return string.Empty;

        var lines = tasks.Take(maxLines).Select(t =>
        {
            var kind = IsFolderSync(t) ? "Klasör eşitleme" : "Sunucu yedeği";
            return $"  • {t.SetName} — {kind} ({t.Frequency})";
        });
        var text = string.Join(Environment.NewLine, lines);
        // For example, 12 tasks with the default maxLines of 10 give ten bullet lines plus a
        // trailer counting the 2 left out.
        if (tasks.Count > maxLines)
            text += $"{Environment.NewLine}  … ve {tasks.Count - maxLines} görev daha";

        return text;
    }

    public static void RemoveSchedulerTasks(ClientConfiguration? config, IReadOnlyList<SchedulerTask> tasksToRemove)
    {
        if (tasksToRemove == null || tasksToRemove.Count == 0)
            return;

        var ids = tasksToRemove.Select(t => t.Id).ToHashSet();
        try
        {
            var tasks = LoadTasksNormalized();
            var removed = new List<SchedulerTask>();
            // Walking backwards keeps RemoveAt from shifting the indices of entries not yet
            // visited.
            for (var i = tasks.Count - 1; i >= 0; i--)
            {
                if (!ids.Contains(tasks[i].Id))
                    continue;

                removed.Add(tasks[i]);
                tasks.RemoveAt(i);
            }

            // A failed read yields an empty list, so nothing matches and this returns before
            // SaveTasks; a read error therefore never overwrites the file with an empty list.
            if (removed.Count == 0)
                return;

            if (UseTaskSchedulerHooks(config))
            {
                // Task Scheduler entries are unregistered before the file is saved; with a null
                // config this step is skipped entirely.
                foreach (var t in removed)
                    WindowsTaskSchedulerBridge.Unregister(t);
            }

            SaveTasks(tasks);
        }
        catch
        {
            // Ignore persistence errors during delete flow.
        }
    }
}
