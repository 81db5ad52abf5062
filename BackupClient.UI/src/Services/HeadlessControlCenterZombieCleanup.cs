using System.Diagnostics;
using System.Management;

namespace BackupClient.UI.Services;

/// <summary>
/// A scheduled (headless) Control Center run ends any older headless instance still running the
/// same scheduler task, e.g. one left hanging by an earlier start.
/// </summary>
public static class HeadlessControlCenterZombieCleanup
{
    /// <summary>
    /// Kills every other Control Center process whose command line carries
    /// <c>--scheduler-task-id &lt;taskId&gt;</c>; the current process is never touched. Returns how many
    /// were ended; failures (no WMI, access denied) are logged and skipped.
    /// </summary>
    public static int TryTerminateStaleScheduledHeadless(Guid taskId, int currentProcessId)
    {
        var ended = 0;
        try
        {
            var where = string.Join(" OR ", HeadlessControlCenterProbe.ExeFileNames.Select(n => $"Name = '{n}'"));
            using var searcher = new ManagementObjectSearcher($"SELECT ProcessId, CommandLine FROM Win32_Process WHERE {where}");
            foreach (var process in searcher.Get().Cast<ManagementObject>())
            {
                var pid = Convert.ToInt32(process["ProcessId"]);
                var commandLine = process["CommandLine"] as string ?? string.Empty;
                if (pid == currentProcessId || !IsHeadlessRunOfTask(commandLine, taskId))
                    continue;
                try
                {
                    using var stale = Process.GetProcessById(pid);
                    stale.Kill(entireProcessTree: true);
                    ended++;
                    Serilog.Log.Warning("Aynı zamanlayıcı görevi için asılı kalmış headless Control Center sonlandırıldı: pid={Pid} task={TaskId}", pid, taskId);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning(ex, "Headless Control Center sonlandırılamadı: pid={Pid}", pid);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Headless Control Center süreç taraması yapılamadı.");
        }

        return ended;
    }

    private static bool IsHeadlessRunOfTask(string commandLine, Guid taskId)
    {
        var parts = commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (string.Equals(parts[i], "--scheduler-task-id", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParse(parts[i + 1].Trim('"'), out var id) && id == taskId)
                return true;
        }

        return false;
    }
}
