/*
 * Holds a process-wide map from scheduler task id to the PID of the last child launched for it,
 * guarded by a single lock. The launcher calls TryPrepareLaunch before starting a child,
 * RegisterLaunched after the start succeeds, and ClearIfExited once the child has exited.
 */
using BackupClient.Core.Scheduling;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Diagnostics;

namespace BackupClient.Service;

/// <summary>
/// Her <c>TaskId</c> için en son başlatılan headless sürecin PID'ini tutar; önceki süreç hâlâ çalışıyorsa
/// <see cref="ClientUiProcessLauncher"/> aynı görev için ikinci bir süreç başlatmaz.
/// </summary>
internal static class SchedulerChildProcessTracker
{
    private static readonly object Gate = new();
    private static readonly Dictionary<Guid, int> LastLaunchedPidByTaskId = new();

    /// <summary>
    /// Returns true when the task has no entry or its stored PID no longer refers to a running
    /// process, and false while that process is still running.
    /// </summary>
    public static bool TryPrepareLaunch(Guid taskId, ILogger logger)
    {
        lock (Gate)
        {
            if (!LastLaunchedPidByTaskId.TryGetValue(taskId, out var pid))
                return true;
            try
            {
                // GetProcessById throws when no process has that id; the catch below treats any
                // such failure as "process gone".
                using var p = Process.GetProcessById(pid);
                if (!p.HasExited)
                {
                    logger.LogInformation(
                        "Zamanlanmış yedek atlandı: aynı TaskId ile başlatılmış headless süreç hâlâ çalışıyor. TaskId={TaskId} PID={Pid}",
                        taskId,
                        pid);
                    SchedulerDiagnosticsLog.Append(
                        "Process",
                        $"SKIP_ALREADY_RUNNING taskId={taskId:D} pid={pid} (çift başlatmayı önle)");
                    return false;
                }
            }
            catch
            {
                /* süreç yok sayılabilir; devam */
            }

            // A stale entry is removed, so the caller starts from a clean state and registers its
            // new PID afterwards.
            LastLaunchedPidByTaskId.Remove(taskId);
            return true;
        }
    }

    public static void RegisterLaunched(Guid taskId, int pid)
    {
        // PIDs of zero or below are not stored.
        if (pid <= 0)
            return;
        lock (Gate)
            LastLaunchedPidByTaskId[taskId] = pid;
    }

    public static void ClearIfExited(Guid taskId, int pid)
    {
        lock (Gate)
        {
            // The PID must match, so an older run finishing late cannot remove the entry written
            // by a newer launch of the same task.
            if (LastLaunchedPidByTaskId.TryGetValue(taskId, out var p) && p == pid)
                LastLaunchedPidByTaskId.Remove(taskId);
        }
    }
}
