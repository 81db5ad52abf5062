/*
 * Runs a scheduled server backup or folder sync by starting the client UI executable as a hidden
 * child process with command-line arguments, waiting for it to exit, and turning the outcome into
 * an int result. Both run methods follow the same order: resolve the executable, build the
 * arguments, log, ask SchedulerChildProcessTracker whether the previous child for the same
 * scheduler task id is still alive, start the child, register its PID, await exit, log the result,
 * and clear the tracker entry once the child has exited. The result is the child's exit code, -1
 * when the executable is missing, the start fails or the outcome stays unknown, -2 when
 * cancellation ended the wait, and -3 when the launch was skipped.
 */
using BackupClient.Core.Scheduling;
using Microsoft.Extensions.Logging;
using Shared.Contracts;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace BackupClient.Service;

/// <summary>
/// Windows hizmetinin zamanlanan işleri, yedeği <b>süreç içinde</b> çalıştırmaz;
/// aynı kurulumdaki <b>Control Center EXE</b> ile <c>--run-server-backup</c> çağırır (headless).
/// </summary>
/// <remarks>
/// Aynı <c>SchedulerTaskId</c> tekrar tetiklenirse önceki PID bitti mi diye <see cref="SchedulerChildProcessTracker"/> bakılır.
/// </remarks>
internal static class ClientUiProcessLauncher
{
    /// <summary>Servis durdu; alt süreç beklenirken iptal geldi.</summary>
    public const int ExitServiceStoppedDuringChildWait = -2;

    /// <summary>
    /// Aynı <c>SchedulerTaskId</c> için bir önceki headless çocuk hâlâ çalışıyor; yeni bir süreç başlatılmadı.
    /// </summary>
    public const int ExitSkippedAlreadyRunning = -3;

    /// <summary>
    /// Installed candidates from InstalledProductNames are tried first, in the order they are
    /// enumerated; the fixed file names next to the service's own base directory come second. The
    /// first path that exists is returned, and null means none was found.
    /// </summary>
    public static string? TryResolveClientUiExePath()
    {
        foreach (var exe in InstalledProductNames.EnumerateControlCenterExeCandidates())
        {
            if (File.Exists(exe))
                return exe;
        }

        // Fallback names are probed only inside AppContext.BaseDirectory, the folder the service
        // binary runs from.
        var baseDir = AppContext.BaseDirectory;
        // Derleme çıktısı / eski adlar: güvenlik ağı
        foreach (var name in new[] { "JalriDex.ControlCenter.exe", "Backup.ControlCenter.exe", "JalriDex Control Center.exe" })
        {
            var p = Path.Combine(baseDir, name);
            if (File.Exists(p))
                return p;
        }

        // Callers treat null as "no executable", log it and return -1 without touching the
        // tracker.
        return null;
    }

    /// <param name="schedulerTaskId">Zamanlayıcı görev kimliği; çocuğa <c>--scheduler-task-id</c> ile iletilir.</param>
    /// <param name="forceSqlFull">
    /// <c>true</c> ise çocuk <c>--force-sql-full</c> ile başlatılır.
    /// </param>
    /// <returns>Süreç kodu; hata yoksa 0. <c>-1</c> = başlatılamadı, <see cref="ExitServiceStoppedDuringChildWait"/> = hizmet kapandı, <see cref="ExitSkippedAlreadyRunning"/> = aynı TaskId zincir çalışıyordu.</returns>
    public static async Task<int> RunServerBackupAsync(
        string serverName,
        bool forceSqlFull,
        Guid schedulerTaskId,
        ILogger logger,
        CancellationToken ct)
    {
        var exe = TryResolveClientUiExePath();
        // The path is checked again with File.Exists, so a file removed after resolution also ends
        // here with -1 before any tracker state is read or written.
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            var baseDir = AppContext.BaseDirectory;
            logger.LogError(
                "Control Center EXE bulunamadı. BaseDirectory={BaseDir}. {PrimaryExe} veya {LegacyExe} / JalriDex Control Center.exe bu klasörde olmalı.",
                baseDir,
                "JalriDex.ControlCenter.exe",
                "Backup.ControlCenter.exe");
            SchedulerDiagnosticsLog.Append("Process", $"HATA: EXE yok. BaseDirectory={baseDir} Denenen: {"JalriDex.ControlCenter.exe"}, {"Backup.ControlCenter.exe"}, JalriDex Control Center.exe");
            return -1;
        }

        // With UseShellExecute false and CreateNoWindow true, the executable starts directly and
        // shows no window. The working directory is the executable's folder, or the base directory
        // when GetDirectoryName returns null.
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory
        };
        // ArgumentList passes each item as a separate argument, so a server name with spaces
        // reaches the child as one argument. The order is the mode flag, the server name, the
        // optional full flag, then the task id in "D" format, the 36-character hyphenated Guid.
        psi.ArgumentList.Add("--run-server-backup");
        psi.ArgumentList.Add(serverName);
        if (forceSqlFull)
            psi.ArgumentList.Add("--force-sql-full");
        psi.ArgumentList.Add("--scheduler-task-id");
        psi.ArgumentList.Add(schedulerTaskId.ToString("D"));

        // This string is only a readable copy for the logs; the child receives the separate
        // ArgumentList items, not this quoting.
        var argsForLog = $"--run-server-backup \"{serverName}\"{(forceSqlFull ? " --force-sql-full" : "")} --scheduler-task-id {schedulerTaskId:D}";
        logger.LogInformation("Zamanlanmış yedek süreci başlatılıyor: Exe={Exe} Args={Args}", exe, argsForLog);
        SchedulerDiagnosticsLog.Append("Process", "Başlatılıyor: " + exe + " " + argsForLog);

        // The tracker check comes after the "starting" log lines, so a skipped run shows a start
        // entry followed by the tracker's SKIP_ALREADY_RUNNING entry.
        if (!SchedulerChildProcessTracker.TryPrepareLaunch(schedulerTaskId, logger))
            return ExitSkippedAlreadyRunning;

        // The using disposes only the Process handle when the method ends. A null result is
        // handled as a start failure, and no PID is registered.
        using var process = Process.Start(psi);
        if (process == null)
        {
            logger.LogError("İstemci süreci başlatılamadı (Process.Start null). Exe={Exe}", exe);
            SchedulerDiagnosticsLog.Append("Process", "HATA: Process.Start null → " + (exe ?? ""));
            return -1;
        }

        // The PID is registered only after a successful start, so the next trigger of the same
        // task id can find this child; the tracker ignores PIDs of zero or below.
        SchedulerChildProcessTracker.RegisterLaunched(schedulerTaskId, process.Id);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // If the service stops, ct is cancelled and WaitForExitAsync throws
            // OperationCanceledException. The child is not killed, so it may keep running after
            // the wait ends.
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // The cancellation is caught and only logged, so the finally block and the result
            // mapping below still run.
            logger.LogWarning(
                "Zamanlanmış yedek süreci bekleme iptal edildi (PID={Pid}). HasExited={Exited} Sunucu={Server} CtCancelled={Cancelled}",
                process.Id,
                process.HasExited,
                serverName,
                ct.IsCancellationRequested);
            SchedulerDiagnosticsLog.Append(
                "Process",
                $"Bekleme iptal PID={process.Id} HasExited={process.HasExited} Sunucu={serverName} TaskId={schedulerTaskId:D} ctCancelled={ct.IsCancellationRequested}");
        }
        finally
        {
            sw.Stop();
            // ExitCode can be read only after the process has exited, so a child that is still
            // running is logged as an unknown result instead.
            if (!process.HasExited)
            {
                logger.LogWarning(
                    "Zamanlanmış yedek süreci sonlandı ama PID={Pid} hâlâ çalışıyor olabilir; ExitCode okunmadı. SüreMs={ElapsedMs} Sunucu={Server}",
                    process.Id,
                    sw.ElapsedMilliseconds,
                    serverName);
                SchedulerDiagnosticsLog.Append(
                    "Process",
                    $"Sonuç belirsiz (sürüyor?) PID={process.Id} SüreMs={sw.ElapsedMilliseconds} Sunucu={serverName} TaskId={schedulerTaskId:D}");
            }
            else
            {
                var code = process.ExitCode;
                // Exit code 0 is logged at Information level and any other code at Warning; for
                // example, 1 gives a warning.
                var endLevel = code == 0 ? LogLevel.Information : LogLevel.Warning;
                logger.Log(
                    endLevel,
                    "Zamanlanmış yedek süreci bitti: PID={Pid} ExitCode={ExitCode} SüreMs={ElapsedMs} Sunucu={Server}",
                    process.Id,
                    code,
                    sw.ElapsedMilliseconds,
                    serverName);
                SchedulerDiagnosticsLog.Append(
                    "Process",
                    $"Bitti PID={process.Id} ExitCode={code} SüreMs={sw.ElapsedMilliseconds} Sunucu={serverName} TaskId={schedulerTaskId:D}");
            }

            // The entry is cleared only for an exited child. A child still running keeps its PID
            // in the tracker, so later triggers for the same task id are skipped until it ends.
            if (process.HasExited)
                SchedulerChildProcessTracker.ClearIfExited(schedulerTaskId, process.Id);
        }

        // An exited child's own exit code is returned unchanged, including 0 on success.
        if (process.HasExited)
            return process.ExitCode;

        // A child still running after the wait was cancelled maps to -2; a child still running
        // without cancellation falls through to -1.
        if (ct.IsCancellationRequested)
            return ExitServiceStoppedDuringChildWait;

        return -1;
    }

    /// <summary>
    /// Runs the same flow as RunServerBackupAsync, but with the folder sync mode and job id, and
    /// without a full-backup flag. The job id is passed through as given.
    /// </summary>
    public static async Task<int> RunFolderSyncAsync(
        string folderSyncJobId,
        Guid schedulerTaskId,
        ILogger logger,
        CancellationToken ct)
    {
        var exe = TryResolveClientUiExePath();
        // A missing executable returns -1 here too, before the tracker is consulted.
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            logger.LogError("Control Center EXE bulunamadı (klasör eşitleme). BaseDirectory={BaseDir}", AppContext.BaseDirectory);
            SchedulerDiagnosticsLog.Append("Process", "HATA: EXE yok (FolderSync). BaseDirectory=" + AppContext.BaseDirectory);
            return -1;
        }

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory
        };
        psi.ArgumentList.Add("--run-folder-sync");
        psi.ArgumentList.Add(folderSyncJobId);
        psi.ArgumentList.Add("--scheduler-task-id");
        psi.ArgumentList.Add(schedulerTaskId.ToString("D"));

        var argsForLog = $"--run-folder-sync \"{folderSyncJobId}\" --scheduler-task-id {schedulerTaskId:D}";
        logger.LogInformation("Zamanlanmış eşitleme süreci başlatılıyor: Exe={Exe} Args={Args}", exe, argsForLog);
        SchedulerDiagnosticsLog.Append("Process", "Başlatılıyor (sync): " + exe + " " + argsForLog);

        // A still-running child from an earlier trigger of this task id makes the method return -3
        // without starting anything.
        if (!SchedulerChildProcessTracker.TryPrepareLaunch(schedulerTaskId, logger))
            return ExitSkippedAlreadyRunning;

        using var process = Process.Start(psi);
        if (process == null)
        {
            logger.LogError("İstemci süreci başlatılamadı (FolderSync). Exe={Exe}", exe);
            SchedulerDiagnosticsLog.Append("Process", "HATA: Process.Start null (sync) → " + (exe ?? ""));
            return -1;
        }

        SchedulerChildProcessTracker.RegisterLaunched(schedulerTaskId, process.Id);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Cancellation behaves as in the backup path: the wait stops, but the sync child is
            // left running.
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            logger.LogWarning(
                "Zamanlanmış eşitleme bekleme iptal edildi (PID={Pid}). HasExited={Exited} JobId={JobId} CtCancelled={Cancelled}",
                process.Id,
                process.HasExited,
                folderSyncJobId,
                ct.IsCancellationRequested);
            SchedulerDiagnosticsLog.Append(
                "Process",
                $"Bekleme iptal (sync) PID={process.Id} HasExited={process.HasExited} Job={folderSyncJobId} TaskId={schedulerTaskId:D} ctCancelled={ct.IsCancellationRequested}");
        }
        finally
        {
            sw.Stop();
            if (!process.HasExited)
            {
                logger.LogWarning(
                    "Zamanlanmış eşitleme PID={Pid} bitmeden akış sonlandı; ExitCode okunmadı. SüreMs={ElapsedMs} JobId={JobId}",
                    process.Id,
                    sw.ElapsedMilliseconds,
                    folderSyncJobId);
                SchedulerDiagnosticsLog.Append(
                    "Process",
                    $"Sonuç belirsiz (sync) PID={process.Id} SüreMs={sw.ElapsedMilliseconds} Job={folderSyncJobId} TaskId={schedulerTaskId:D}");
            }
            else
            {
                var code = process.ExitCode;
                var endLevel = code == 0 ? LogLevel.Information : LogLevel.Warning;
                logger.Log(
                    endLevel,
                    "Zamanlanmış eşitleme bitti: PID={Pid} ExitCode={ExitCode} SüreMs={ElapsedMs} JobId={JobId}",
                    process.Id,
                    code,
                    sw.ElapsedMilliseconds,
                    folderSyncJobId);
                SchedulerDiagnosticsLog.Append(
                    "Process",
                    $"Bitti (sync) PID={process.Id} ExitCode={code} SüreMs={sw.ElapsedMilliseconds} Job={folderSyncJobId} TaskId={schedulerTaskId:D}");
            }

            // This entry is cleared only once the child has exited; the PID check inside
            // ClearIfExited protects an entry written by a newer launch.
            if (process.HasExited)
                SchedulerChildProcessTracker.ClearIfExited(schedulerTaskId, process.Id);
        }

        if (process.HasExited)
            return process.ExitCode;

        if (ct.IsCancellationRequested)
            return ExitServiceStoppedDuringChildWait;

        return -1;
    }
}
