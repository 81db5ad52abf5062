/*
 * Schedules a forced full SQL backup for a configured server whose destination is SqlMirror,
 * finding it by trimmed, case-insensitive name in the ClientConfiguration taken from the service
 * provider. The backup runs later on the WPF dispatcher at background priority through
 * ServersViewModel.RunBackupForServerAsync. The method returns as soon as that work is queued, so
 * true means only that scheduling succeeded, not that the backup finished. Backup errors are
 * logged inside the queued delegate, and errors while scheduling are logged and returned as false.
 */
using System.Windows;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Shared.Contracts.Enums;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;

namespace BackupClient.UI.Services;

public sealed class MirrorAlertAutoRecoveryHandler : IMirrorAlertAutoRecoveryHandler
{
    private static readonly ILogger Log = Serilog.Log.ForContext<MirrorAlertAutoRecoveryHandler>();
    private readonly IServiceProvider _services;

    public MirrorAlertAutoRecoveryHandler(IServiceProvider services)
    {
        _services = services;
    }

    public bool TryScheduleFullSqlBackupForMirror(string serverName, string databaseName, string reasonTag)
    {
        try
        {
            var cfg = _services.GetRequiredService<ClientConfiguration>();
            // A null server name becomes empty, which matches only a server whose trimmed name is
            // also empty.
            var name = (serverName ?? string.Empty).Trim();
            var server = (cfg.Servers ?? new List<ServerConnection>()).FirstOrDefault(s =>
                string.Equals(s.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
            if (server == null)
            {
                Log.Warning("[{Reason}] Sunucu bulunamadı; tam yedek atlandı. Name={Name} Database={Db}", reasonTag, name,
                    databaseName);
                return false;
            }

            // Only SqlMirror destinations get the forced full backup; any other destination
            // returns false with nothing queued.
            if (server.BackupDestination != BackupDestinationType.SqlMirror)
            {
                Log.Information(
                    "[{Reason}] Hedef SqlMirror değil; tam yedek atlandı. Server={Server} Dest={Dest}",
                    reasonTag, server.Name, server.BackupDestination);
                return false;
            }

            var vm = _services.GetRequiredService<ServersViewModel>();
            var app = Application.Current;
            if (app?.Dispatcher == null)
            {
                Log.Warning("[{Reason}] Dispatcher yok; tam yedek atlandı.", reasonTag);
                return false;
            }

            // The dispatcher operation is discarded, so callers cannot await the backup, and the
            // delegate must catch its own errors.
            _ = app.Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    Log.Warning("[{Reason}] Tam SQL yedeklemesi başlatılıyor (forceSqlFull=true) Server={Server} Database={Db}",
                        reasonTag, server.Name, databaseName);
                    // Forces a full SQL backup, turns off the same-day skip, and skips selective
                    // SQL maintenance exports for this run.
                    await vm.RunBackupForServerAsync(server, forceSqlFull: true, skipIfSameDayWindowAfterFullCompleted: false,
                        skipSelectiveSqlMaintenanceExports: true).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[{Reason}] Tam SQL yedeklemesi sırasında hata Server={Server}", reasonTag, server.Name);
                }
            }, System.Windows.Threading.DispatcherPriority.Background);

            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[{Reason}] Zamanlama başarısız Database={Db}", reasonTag, databaseName);
            return false;
        }
    }
}
