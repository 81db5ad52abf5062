/*
 * Stops or starts the background scheduling service when the user switches between Windows Task
 * Scheduler triggering and service-driven triggering. Both methods walk the candidate service
 * names from InstalledProductNames.ControlCenterWindowsServiceStopOrder, with case-insensitive
 * duplicates removed, and open each by name with ServiceController. A failure on one candidate is
 * logged as a warning and never thrown to the caller. Such failures include a service that is not
 * installed, missing administrator rights, or a 60-second wait that times out.
 */
using Serilog;
using Shared.Contracts;
using System.ServiceProcess;

namespace BackupClient.UI.Helpers;

/// <summary>
/// Starts or stops the scheduler engine Windows service when switching between service-driven and Task Scheduler triggering.
/// </summary>
public static class AbBackupControlCenterWindowsServiceToggle
{
    public const string ServiceName = "JalriDexControlCenterService";

    /// <summary>Option 2: scheduling is driven by schtasks only — stop the background hosted service if installed and starting or running.</summary>
    public static void TryStopForTaskSchedulerMode()
    {
        // Every candidate is visited, so all matching services that are starting or running get
        // stopped, not just the first one.
        var stopOrder = System.Linq.Enumerable.Distinct(InstalledProductNames.ControlCenterWindowsServiceStopOrder, StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in stopOrder)
        {
            try
            {
                using var svc = new ServiceController(candidate);
                var st = svc.Status;
                // Stopped, StopPending, Paused and other states are left alone; only StartPending
                // and Running are stopped.
                if (st != ServiceControllerStatus.StartPending && st != ServiceControllerStatus.Running)
                    continue;

                svc.Stop();
                svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                Log.Information("Zamanlama motoru Görev Zamanlayıcısı: {Service} hizmeti durduruldu.", candidate);
            }
            catch (Exception ex)
            {
                Log.Warning(ex,
                    "Zamanlama motoru Görev Zamanlayıcısı: {Service} hizmeti durdurulamadı (yüklü değilse veya yönetici hakları gerekebilir). schtasks tetikleri yine de çalışır.",
                    candidate);
            }
        }
    }

    /// <summary>Option 1: start the engine service unless one is already running.</summary>
    public static void TryStartForWindowsServiceMode()
    {
        // Walks the same candidate list as the stop path, but returns at the first candidate that
        // is already running or that reaches Running within 60 seconds; an exception on one
        // candidate moves on to the next.
        var startOrder = System.Linq.Enumerable.Distinct(InstalledProductNames.ControlCenterWindowsServiceStopOrder, StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in startOrder)
        {
            try
            {
                using var svc = new ServiceController(candidate);
                if (svc.Status == ServiceControllerStatus.Running)
                    return;

                svc.Start();
                svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                Log.Information("Zamanlama motoru Windows hizmeti: {Service} başlatıldı.", candidate);
                return;
            }
            catch (Exception ex)
            {
                Log.Warning(ex,
                    "Zamanlama motoru Windows hizmeti: {Service} başlatılamadı (yüklü değilse veya yönetici hakları gerekebilir).",
                    candidate);
            }
        }
    }
}
