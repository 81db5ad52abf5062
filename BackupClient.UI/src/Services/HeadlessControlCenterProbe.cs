using System.Management;
using Serilog;
using Shared.Contracts;

namespace BackupClient.UI.Services;

/// <summary>
/// Zamanlayıcının (Windows servisi veya Görev Zamanlayıcı) <c>--scheduler-task-id</c> ile başlattığı
/// headless Control Center sürecini bulur.
/// </summary>
public static class HeadlessControlCenterProbe
{
    private const string SchedulerTaskIdArgument = "--scheduler-task-id";

    /// <summary>The Control Center's executable names, current and legacy.</summary>
    internal static readonly string[] ExeFileNames =
    [
        InstalledProductNames.ControlCenterExeFileName,
        InstalledProductNames.LegacyControlCenterExeFileName,
        InstalledProductNames.LegacyControlCenterExeFileNameBackupPlatform
    ];

    /// <summary>
    /// Looks for another Control Center process whose command line carries the task id after
    /// --scheduler-task-id. <paramref name="isSession0"/> is true when it runs in the services
    /// session, where its windows never reach the desktop. Any query failure counts as not found.
    /// </summary>
    public static bool TryFindRunningForSchedulerTask(Guid schedulerTaskId, out int processId, out bool isSession0)
    {
        processId = 0;
        isSession0 = false;
        var taskIdText = schedulerTaskId.ToString("D");
        try
        {
            var nameFilter = string.Join(" OR ", ExeFileNames.Select(n => $"Name = '{n}'"));
            using var searcher = new ManagementObjectSearcher($"SELECT ProcessId, SessionId, CommandLine FROM Win32_Process WHERE {nameFilter}");
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using var process = (ManagementObject)item;
                var pid = Convert.ToInt32(process["ProcessId"]);
                if (pid == Environment.ProcessId)
                    continue;

                var commandLine = process["CommandLine"] as string;
                var argIndex = commandLine?.IndexOf(SchedulerTaskIdArgument, StringComparison.OrdinalIgnoreCase) ?? -1;
                if (argIndex < 0 || commandLine!.IndexOf(taskIdText, argIndex, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                processId = pid;
                isSession0 = Convert.ToInt32(process["SessionId"]) == 0;
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Headless Control Center süreci aranamadı (görev={TaskId})", taskIdText);
        }

        return false;
    }
}
