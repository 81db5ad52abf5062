using System.Linq;
using System.ServiceProcess;
using Serilog;
using Shared.Contracts;

namespace BackupClient.Core.Installation;

/// <summary>
/// Eski Windows servis kayıtları için yalnız denetim; güncelleme/durdurma/disable yok.
/// </summary>
public static class ServiceMigrationDiagnostics
{
    public static void LogLegacyControlCenterServicesIfPresent()
    {
        // The first entry of the stop order is skipped, so only the remaining legacy names are
        // probed.
        foreach (var svc in InstalledProductNames.ControlCenterWindowsServiceStopOrder.Skip(1))
        {
            try
            {
                using var sc = new ServiceController(svc);
                // Durum elde edilebilirse servis kayıtlıdır; operatör incelemesi için loglanır
                _ = sc.Status;
                Log.Information("[ServiceMigration] old service found: {ServiceName}", svc);
            }
            catch (InvalidOperationException)
            {
                // İsim yok — normal (migrate edilmiş kurulum)
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[ServiceMigration] service probe skipped: {ServiceName}", svc);
            }
        }
    }
}
