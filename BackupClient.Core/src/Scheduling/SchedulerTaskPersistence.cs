/*
 * Records the end of a scheduled run, writing first the sidecar and then the matching row in the
 * main scheduler task JSON, which is copied to the other task-file locations. The sidecar goes
 * first so the result survives when the main file is missing or lacks the task id. All of it runs
 * under FileGate, and errors are logged, never thrown.
 */
using System.Text.Json;
using BackupClient.Core.Configuration;
using Shared.Contracts;
using Shared.Contracts.Models;

namespace BackupClient.Core.Scheduling;

/// <summary>
/// Zamanlayıcı düzenlediği JSON göreviyle (sunucu/klasör yedeği) eşleşen satıra son koşuyu yazar.
/// Farklı kopyalar veya SQL kayıt sonrası yeni Guid ile mevcut JSON güncellenemez — oturum <see cref="SchedulerTasksJsonOptions.ForFile"/> ile uyumlu olmalı.
/// </summary>
public static class SchedulerTaskPersistence
{
    private static readonly object FileGate = new();
    private static readonly Serilog.ILogger LogContext = Serilog.Log.ForContext(typeof(SchedulerTaskPersistence));

    /// <summary>
    /// Shortcut for a run that finished without errors.
    /// </summary>
    public static void TryRecordSuccessfulRun(Guid taskId, DateTime utcNow, string? lastBackupType = null) =>
        TryRecordSchedulerRunFinished(taskId, utcNow, hadErrors: false, lastBackupType);

    /// <summary>Zamanlanmış yedek bitince sidecar + JSON (hata varsa LastSuccessfulRunUtc güncellenmez).</summary>
    public static void TryRecordSchedulerRunFinished(Guid taskId, DateTime utcNow, bool hadErrors, string? lastBackupType = null)
    {
        // The sidecar's own lock is taken inside this one, so the lock order is FileGate, then
        // Gate.
        lock (FileGate)
        {
            try
            {
                SchedulerRunStateSidecar.Record(taskId, utcNow, hadErrors, lastBackupType);

                var path = ClientPathsLayout.ResolveSchedulerTasksPathForReading();
                if (!File.Exists(path))
                {
                    LogContext.Warning(
                        "Zamanlayıcı ana görev dosyası yok: {Path}. Son koşu yalnızca ProgramData yan dosyasına yazıldı. Ortak liste için JALRIDEX_USE_COMMON_APPDATA=1 kullanılabilir.",
                        path);
                    SchedulerDiagnosticsLog.Append("Persistence", $"UYARI: scheduler_tasks.json yok (TaskId={taskId:D}) — yalnızca yan dosya yazıldı. Path={path}");
                    return;
                }

                var json = File.ReadAllText(path);
                // The same ForFile options are used for reading and writing, so the rewritten file
                // keeps its format.
                var list = JsonSerializer.Deserialize<List<SchedulerTask>>(json, SchedulerTasksJsonOptions.ForFile);
                if (list is null)
                {
                    LogContext.Warning("Zamanlayıcı görev listesi okunamadı veya boş: {Path}", path);
                    return;
                }

                // The match is by Id alone; a task saved again under a new Guid no longer matches.
                var row = list.FirstOrDefault(x => x.Id == taskId);
                if (row is null)
                {
                    LogContext.Warning(
                        "Zamanlayıcı görevi {TaskId} {Path} içinde yok; ana dosyada son koşu güncellenmedi (yan dosyada kayıt var).",
                        taskId,
                        path);
                    SchedulerDiagnosticsLog.Append("Persistence", $"UYARI: TaskId={taskId:D} bu JSON içinde yok — Son çalıştırma sütunu eşleşmez (SQL kayıt sonrası yeni Guid?). Path={path}");
                    return;
                }

                // utcNow is stored here as given, whereas the sidecar converts it to UTC by its
                // Kind.
                row.LastSchedulerRunUtc = utcNow;
                row.LastSchedulerRunHadErrors = hadErrors;
                if (!string.IsNullOrWhiteSpace(lastBackupType))
                    row.LastBackupType = lastBackupType;
                if (!hadErrors)
                    row.LastSuccessfulRunUtc = utcNow;

                var newJson = JsonSerializer.Serialize(list, SchedulerTasksJsonOptions.ForFile);
                // The path that was read is written first and gets the update even when a mirror
                // fails later.
                WriteAllEnsured(path, newJson);

                // Okunan yoldan farklı görev dosyası yollarına da yansıt
                var primary = AbClientPaths.SchedulerTasksPath();
                var secondaryProgramData = ClientPathsLayout.SchedulerTasksProgramDataPath();
                // Mirrors equal to the read path, compared case-insensitively, are skipped, and
                // each mirror's failure is logged without stopping the next.
                foreach (var mirror in new[] { primary, secondaryProgramData })
                {
                    if (string.Equals(mirror, path, StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        WriteAllEnsured(mirror, newJson);
                    }
                    catch (Exception mex)
                    {
                        LogContext.Warning(mex, "Zamanlayıcı görev dosyası yansı yolu yazılamadı: {Path}", mirror);
                        SchedulerDiagnosticsLog.Append("Persistence", $"scheduler_tasks yansı yazılamadı → {mirror}: {mex.Message}");
                    }
                }

                try
                {
                    // Its own try lets a failure here be logged without skipping the success log
                    // below.
                    ClientPathsLayout.TryMirrorSchedulerTasksJson(newJson);
                }
                catch (Exception cdmEx)
                {
                    LogContext.Warning(cdmEx, "TryMirrorSchedulerTasksJson başarısız.");
                }

                LogContext.Information(
                    "scheduler_tasks.json son koşu güncellendi: TaskId={TaskId} HadErrors={HadErrors} readPath={Read} primary={Primary}",
                    taskId,
                    hadErrors,
                    path,
                    primary);
                SchedulerDiagnosticsLog.Append("Persistence", $"scheduler_tasks.json güncellendi TaskId={taskId:D} Hata={hadErrors} read={path} primary={primary}");
            }
            catch (Exception ex)
            {
                LogContext.Warning(ex, "Zamanlayıcı görev dosyasına son koşu yazılırken hata oluştu.");
                SchedulerDiagnosticsLog.Append("Persistence", $"scheduler_tasks.json yazma hatası TaskId={taskId:D}: {ex.Message}");
            }
        }

        // Creates the target folder when needed; File.WriteAllText replaces any existing content.
        static void WriteAllEnsured(string path, string content)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(path, content);
        }
    }
}
