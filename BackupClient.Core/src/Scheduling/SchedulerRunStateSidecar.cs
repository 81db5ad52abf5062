/*
 * Keeps a JSON file holding one Entry per scheduler task id, with the last finished run's UTC
 * time, error flag and backup type, stored apart from the main task list. Record reads the whole
 * file, replaces or appends that task's row and rewrites it. ApplyToTasks reads the file and
 * copies each entry onto a task object unless SidecarRunAlreadyReflectedOnTask finds the task
 * already shows that run or a newer one. Gate serializes file access within this process only, and
 * both methods log failures rather than throw.
 */
using System.Text.Json;
using Shared.Contracts;

namespace BackupClient.Core.Scheduling;

/// <summary>
/// Her zamanlı <see cref="Shared.Contracts.Models.SchedulerTask.Id"/> için son monitör/GUI koşusunu ayrı JSON'da tutar.
/// <c>scheduler_tasks.json</c> paylaşımlı yolda ağ kilidi veya düzenleme uyumsuzluğu nedeniyle güncellenmemiş olsa bile
/// son koşu bilgisi kaybolmaz.
/// </summary>
public static class SchedulerRunStateSidecar
{
    /// <summary>
    /// One row per task id; Record always stores FinishedUtc converted to UTC.
    /// </summary>
    public sealed class Entry
    {
        public Guid TaskId { get; set; }
        public DateTime FinishedUtc { get; set; }
        public bool HadErrors { get; set; }
        public string? LastBackupType { get; set; }
    }

    private static readonly Serilog.ILogger LogContext = Serilog.Log.ForContext(typeof(SchedulerRunStateSidecar));
    private static readonly object Gate = new();
    /// <summary>
    /// Case-insensitive reading accepts property names in any casing, so a hand-edited file still
    /// maps onto Entry.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static string FilePath =>
        Path.Combine(JalriDexEnvironment.ProgramDataRoot(), "backupplatform-scheduler-run-state.json");

    public static void Record(Guid taskId, DateTime utcNow, bool hadErrors, string? lastBackupType = null)
    {
        lock (Gate)
        {
            try
            {
                // Unspecified times are taken as already UTC and not shifted, while Local times
                // are converted, e.g. 14:00 local at UTC+3 becomes 11:00 UTC.
                var u = utcNow.Kind switch
                {
                    DateTimeKind.Utc => utcNow,
                    DateTimeKind.Local => utcNow.ToUniversalTime(),
                    _ => DateTime.SpecifyKind(utcNow, DateTimeKind.Utc),
                };

                var path = FilePath;
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // A missing file starts an empty list and a JSON null gives an empty list, but
                // malformed JSON throws into the catch below, leaving the file unwritten.
                List<Entry> list;
                if (File.Exists(path))
                {
                    var raw = File.ReadAllText(path);
                    list = JsonSerializer.Deserialize<List<Entry>>(raw, Json) ?? new List<Entry>();
                }
                else
                {
                    list = new List<Entry>();
                }

                // Replacing in place keeps one row per task; if the file already holds duplicates,
                // only the first is replaced.
                var idx = list.FindIndex(e => e.TaskId == taskId);
                var row = new Entry
                {
                    TaskId = taskId,
                    FinishedUtc = u,
                    HadErrors = hadErrors,
                    LastBackupType = lastBackupType,
                };
                if (idx >= 0)
                    list[idx] = row;
                else
                    list.Add(row);

                // The whole list is rewritten on every call, not appended.
                File.WriteAllText(path, JsonSerializer.Serialize(list, Json));
                LogContext.Information(
                    "backupplatform-scheduler-run-state.json güncellendi: TaskId={TaskId} FinishedUtc={FinishedUtc:o} HadErrors={HadErrors} Path={Path}",
                    taskId,
                    u,
                    hadErrors,
                    path);
                SchedulerDiagnosticsLog.Append("RunState", $"Yazıldı TaskId={taskId:D} UTC={u:o} Hata={hadErrors} → {path}");
            }
            catch (Exception ex)
            {
                // Errors are logged to Serilog and the trace file and never reach the caller.
                LogContext.Warning(ex, "backupplatform-scheduler-run-state.json yazılamadı: TaskId={TaskId}", taskId);
                SchedulerDiagnosticsLog.Append("RunState", $"YAZMA HATASI TaskId={taskId:D}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Yan dosya ana görev kaydından yeni olan son koşuyu yansıtır, mevcut olanı ezer.
    /// Böylece GUI veya düzenlemede eski json içeriği diske yazıldığında FinishedUtc kaybolsa bile listede doğru saat görünür.
    /// </summary>
    public static void ApplyToTasks(IList<Shared.Contracts.Models.SchedulerTask> tasks)
    {
        // An empty task list returns before the file is touched.
        if (tasks.Count == 0)
            return;

        List<Entry>? list;
        // Only the file read is under the lock; merging works on the in-memory list afterwards.
        lock (Gate)
        {
            try
            {
                if (!File.Exists(FilePath))
                    return;
                // A file that deserializes to null, or any read or parse error, leaves every task
                // unchanged.
                list = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath), Json);
            }
            catch (Exception ex)
            {
                LogContext.Warning(ex, "backupplatform-scheduler-run-state.json okunamadı");
                SchedulerDiagnosticsLog.Append("RunState", "OKUMA HATASI: " + ex.Message);
                return;
            }
        }

        if (list == null || list.Count == 0)
            return;

        // If an id appears more than once, the later entry overwrites the earlier one here.
        var byId = new Dictionary<Guid, Entry>();
        foreach (var e in list)
            byId[e.TaskId] = e;

        var merged = 0;
        foreach (var t in tasks)
        {
            if (!byId.TryGetValue(t.Id, out var run))
                continue;

            var runUtc = ToUtc(run.FinishedUtc);
            if (SidecarRunAlreadyReflectedOnTask(t, run, runUtc))
                continue;

            // LastSuccessfulRunUtc moves only on an error-free run, so a failed run keeps the
            // earlier success time.
            t.LastSchedulerRunUtc = runUtc;
            t.LastSchedulerRunHadErrors = run.HadErrors;
            if (!string.IsNullOrWhiteSpace(run.LastBackupType))
                t.LastBackupType = run.LastBackupType;
            if (!run.HadErrors)
                t.LastSuccessfulRunUtc = runUtc;
            merged++;
        }

        if (merged > 0)
        {
            LogContext.Debug("backupplatform-scheduler-run-state.json görevlere uygulandı: {Merged} kayıt, {TaskCount} görev", merged, tasks.Count);
            SchedulerDiagnosticsLog.Append("RunState", $"Birleştirildi: yan dosyadan {merged} kayıt → {tasks.Count} göreve uygulandı.");
        }
    }

    /// <summary>
    /// Returns true when the task already shows this run or a newer one. Example with the task at
    /// 10:00: sidecar 09:00 gives true, 11:00 gives false. At equal times, differing error flags
    /// give false and a shared error flag gives true. For a shared success flag, a
    /// LastSuccessfulRunUtc that is set but differs from the run time gives false.
    /// </summary>
    private static bool SidecarRunAlreadyReflectedOnTask(Shared.Contracts.Models.SchedulerTask t, Entry run, DateTime runUtc)
    {
        if (t.LastSchedulerRunUtc is not { } lsu)
            return false;

        var taskLsUtc = ToUtc(lsu);
        if (runUtc < taskLsUtc)
            return true;
        if (runUtc > taskLsUtc)
            return false;

        if (t.LastSchedulerRunHadErrors != run.HadErrors)
            return false;

        if (run.HadErrors)
            return true;

        if (t.LastSuccessfulRunUtc is not { } lsw)
            return true;

        return ToUtc(lsw) == runUtc;
    }

    /// <summary>
    /// Same Kind handling as in Record, so sidecar and task times compare on one basis.
    /// </summary>
    private static DateTime ToUtc(DateTime dt) =>
        dt.Kind switch
        {
            DateTimeKind.Utc => dt,
            DateTimeKind.Local => dt.ToUniversalTime(),
            _ => DateTime.SpecifyKind(dt, DateTimeKind.Utc),
        };
}
