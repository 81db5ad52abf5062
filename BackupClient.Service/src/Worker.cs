using System.Text.Json;
using BackupClient.Core.Configuration;
using BackupClient.Core.Scheduling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Shared.Contracts.Models;

namespace BackupClient.Service;

/// <summary>
/// Zamanlama motoru <c>WindowsService</c> iken yaklaşık 30 sn'de bir <c>scheduler_tasks.json</c>'u yeniden
/// okur ve vadesi gelen her aktif görevi Control Center headless süreciyle başlatır
/// (<see cref="ClientUiProcessLauncher"/>). Diğer modlarda görevleri Windows Görev Zamanlayıcısı başlatır;
/// hizmet hiçbirini çalıştırmaz. Kilit, lisans ve koşu kaydı çocuk sürecin işidir.
/// </summary>
public sealed class Worker : BackgroundService
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(30);
    private readonly ILogger<Worker> _logger;

    /// <summary>
    /// When a task with no recorded run was first seen; its first fire is the next one after that,
    /// so a new task does not start at once.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _firstSeenLocal = new();

    /// <summary>
    /// Last launch per task. A child that ends without recording its run is then not started again
    /// for the same fire.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _lastLaunchLocal = new();

    /// <summary>Children being waited on; each wait ends when its child exits or the host stops.</summary>
    private readonly List<Task> _running = new();
    private string? _lastMode;

    public Worker(ILogger<Worker> logger) => _logger = logger;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Zamanlayıcı hizmeti başladı; görevler {Seconds} sn'de bir denetleniyor.", TickInterval.TotalSeconds);
        using var timer = new PeriodicTimer(TickInterval);
        try
        {
            do
            {
                try
                {
                    RunDueTasks(stoppingToken);
                }
                catch (Exception ex)
                {
                    // A bad task file or one failed launch costs this round only; the next tick
                    // reads everything again.
                    _logger.LogError(ex, "Zamanlayıcı turu başarısız oldu.");
                    SchedulerDiagnosticsLog.Append("Worker", "TICK HATA: " + ex.Message);
                }
            } while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException)
        {
        }

        // Stopping cancels the waits (the launcher returns at once); the children keep running.
        await Task.WhenAll(_running);
        _logger.LogInformation("Zamanlayıcı hizmeti durdu.");
    }

    private void RunDueTasks(CancellationToken ct)
    {
        _running.RemoveAll(t => t.IsCompleted);

        // The configuration is read every round, so a motor change in the Control Center takes
        // effect without restarting the service.
        var config = ClientPathsLayout.LoadClientConfigurationBestEffort();
        var mode = string.IsNullOrWhiteSpace(config.SchedulerTriggerMode) ? "TaskScheduler" : config.SchedulerTriggerMode.Trim();
        var modeChanged = !string.Equals(mode, _lastMode, StringComparison.OrdinalIgnoreCase);
        _lastMode = mode;
        if (!string.Equals(mode, "WindowsService", StringComparison.OrdinalIgnoreCase))
        {
            if (modeChanged)
                _logger.LogInformation("Zamanlama motoru {Mode}: görevleri Windows Görev Zamanlayıcısı başlatır, hizmet hiçbirini çalıştırmaz.", mode);
            _logger.LogDebug("Zamanlayıcı turu: motor {Mode}, görev çalıştırılmadı.", mode);
            SchedulerDiagnosticsLog.Append("Worker", $"TICK motor={mode} — görevler Windows Görev Zamanlayıcısında, hizmet çalıştırmaz.");
            return;
        }

        var path = ClientPathsLayout.ResolveSchedulerTasksPathForReading();
        var tasks = File.Exists(path)
            ? JsonSerializer.Deserialize<List<SchedulerTask>>(File.ReadAllText(path), SchedulerTasksJsonOptions.ForFile) ?? []
            : [];
        foreach (var task in tasks)
            SchedulerTaskNormalizer.Normalize(task);
        // Runs recorded in the sidecar but not yet written into the task file count as well.
        SchedulerRunStateSidecar.ApplyToTasks(tasks);
        if (modeChanged)
            _logger.LogInformation("Zamanlama motoru WindowsService: görevler {Path} dosyasından okunuyor.", path);
        SchedulerDiagnosticsLog.Append("Worker", $"TICK görev={tasks.Count} path={path}");

        var nowLocal = DateTime.Now;
        var launched = 0;
        foreach (var task in tasks)
        {
            if (!SchedulerTaskPlanner.IsActive(task))
            {
                _logger.LogDebug("Görev atlandı (aktif değil: {Status}): {TaskId} {Name}", task.Status, task.Id, task.SetName);
                SchedulerDiagnosticsLog.Append("Worker", $"DECISION taskId={task.Id:D} SKIP_INACTIVE status={task.Status}");
                continue;
            }

            var afterLocal = task.LastSchedulerRunUtc is { } lastRunUtc ? ToLocal(lastRunUtc) : FirstSeen(task.Id, nowLocal);
            if (_lastLaunchLocal.TryGetValue(task.Id, out var lastLaunch) && lastLaunch > afterLocal)
                afterLocal = lastLaunch;
            var nextLocal = SchedulerTaskPlanner.GetNextFireLocal(task, afterLocal);
            SchedulerDiagnosticsLog.Append("Worker", $"PLAN taskId={task.Id:D} tür={task.TaskKind} tetik={task.TriggerType} sonrası={afterLocal:yyyy-MM-dd HH:mm:ss} sonraki={nextLocal:yyyy-MM-dd HH:mm:ss}");
            if (nextLocal > nowLocal)
            {
                _logger.LogDebug("Görev bekliyor: {TaskId} {Name}, sonraki çalışma {Next}", task.Id, task.SetName, nextLocal);
                SchedulerDiagnosticsLog.Append("Worker", $"DECISION taskId={task.Id:D} WAIT sonraki={nextLocal:yyyy-MM-dd HH:mm:ss}");
                continue;
            }

            var isFolderSync = string.Equals(task.TaskKind, "FolderSync", StringComparison.OrdinalIgnoreCase);
            // As with Windows Task Scheduler registration, a folder sync without a job id is not run.
            if (isFolderSync && string.IsNullOrWhiteSpace(task.FolderSyncJobId))
            {
                _logger.LogWarning("Klasör eşitleme görevi atlandı (iş kimliği yok): {TaskId} {Name}", task.Id, task.SetName);
                SchedulerDiagnosticsLog.Append("Worker", $"DECISION taskId={task.Id:D} SKIP_NO_JOB_ID");
                continue;
            }

            _lastLaunchLocal[task.Id] = nowLocal;
            launched++;
            SchedulerDiagnosticsLog.Append("Worker", $"DECISION taskId={task.Id:D} LAUNCH plan={nextLocal:yyyy-MM-dd HH:mm:ss}");
            if (isFolderSync)
            {
                _logger.LogInformation("Zamanlanmış klasör eşitleme başlatılıyor: {TaskId} iş {JobId}, plan {Planned}", task.Id, task.FolderSyncJobId, nextLocal);
                _running.Add(WatchAsync(ClientUiProcessLauncher.RunFolderSyncAsync(task.FolderSyncJobId!, task.Id, _logger, ct), task.Id));
            }
            else
            {
                _logger.LogInformation("Zamanlanmış sunucu yedeği başlatılıyor: {TaskId} {Name}, plan {Planned}", task.Id, task.SetName, nextLocal);
                _running.Add(WatchAsync(ClientUiProcessLauncher.RunServerBackupAsync(task.SetName, task.ForceSqlFull, task.Id, _logger, ct), task.Id));
            }
        }

        _logger.LogDebug("Zamanlayıcı turu bitti: {Total} görev, {Launched} başlatıldı.", tasks.Count, launched);
    }

    /// <summary>
    /// The launcher logs the start, a skip and the exit code itself; a start that throws (for
    /// example an EXE that cannot be executed) is logged here instead of ending the service.
    /// </summary>
    private async Task WatchAsync(Task<int> child, Guid taskId)
    {
        try
        {
            await child;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Zamanlanmış görev süreci başlatılamadı: {TaskId}", taskId);
            SchedulerDiagnosticsLog.Append("Worker", $"HATA taskId={taskId:D}: {ex.Message}");
        }
    }

    private DateTime FirstSeen(Guid taskId, DateTime nowLocal)
    {
        if (!_firstSeenLocal.TryGetValue(taskId, out var seen))
            _firstSeenLocal[taskId] = seen = nowLocal;
        return seen;
    }

    /// <summary>An Unspecified Kind is taken as UTC, as the planner and the sidecar do.</summary>
    private static DateTime ToLocal(DateTime value) => value.Kind switch
    {
        DateTimeKind.Local => value,
        DateTimeKind.Utc => value.ToLocalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime(),
    };
}
