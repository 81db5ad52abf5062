using System.Windows;
using BackupClient.Core.Alerts;
using BackupClient.Core.Scheduling;
using BackupClient.Core.Services;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Shared.Contracts.Models;

namespace BackupClient.UI;

/// <summary>
/// Headless start of the Control Center: the service (and Windows Task Scheduler) run a scheduled
/// server backup or folder sync with
/// <c>--run-server-backup NAME [--force-sql-full] --scheduler-task-id ID</c> or
/// <c>--run-folder-sync JOB --scheduler-task-id ID</c>. No window opens; the exit code says
/// whether the run succeeded.
/// </summary>
public partial class App
{
    /// <summary>Run finished without errors.</summary>
    private const int HeadlessExitSuccess = 0;

    /// <summary>Run finished with errors, or did not run (update lock, unknown server or job).</summary>
    private const int HeadlessExitFailure = 1;

    /// <summary>Arguments missing or malformed.</summary>
    private const int HeadlessExitBadArguments = 2;

    /// <summary>True in a headless run: nothing may wait for a user's answer.</summary>
    public static bool IsHeadlessRun { get; private set; }

    /// <summary>A parsed headless command line.</summary>
    private sealed record HeadlessRunRequest(string? ServerName, string? FolderSyncJobId, bool ForceSqlFull, Guid SchedulerTaskId);

    /// <summary>
    /// Null when the arguments ask for no headless run (a normal start). A headless switch with a
    /// missing name or task id sets <paramref name="error"/>.
    /// </summary>
    private static HeadlessRunRequest? ParseHeadlessArguments(IReadOnlyList<string> args, out string? error)
    {
        error = null;
        string? server = null, job = null, taskText = null;
        var forceSqlFull = false;
        var headless = false;
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--run-server-backup":
                    headless = true;
                    server = i + 1 < args.Count ? args[++i] : null;
                    break;
                case "--run-folder-sync":
                    headless = true;
                    job = i + 1 < args.Count ? args[++i] : null;
                    break;
                case "--force-sql-full":
                    forceSqlFull = true;
                    break;
                case "--scheduler-task-id":
                    taskText = i + 1 < args.Count ? args[++i] : null;
                    break;
            }
        }

        if (!headless)
            return null;
        if (string.IsNullOrWhiteSpace(server) == string.IsNullOrWhiteSpace(job))
        {
            error = "--run-server-backup veya --run-folder-sync için tek bir ad gerekli.";
            return null;
        }

        if (!Guid.TryParse(taskText?.Trim('"'), out var taskId))
        {
            error = "--scheduler-task-id geçerli bir görev kimliği değil.";
            return null;
        }

        return new HeadlessRunRequest(server?.Trim(), job?.Trim(), forceSqlFull, taskId);
    }

    /// <summary>
    /// Starts the headless run when the arguments ask for one and returns true (the process then
    /// shuts down with the run's exit code); false means a normal start.
    /// </summary>
    private bool TryStartHeadlessRun(StartupEventArgs e, ClientConfiguration config)
    {
        var isHeadless = e.Args.Any(a => string.Equals(a, "--run-server-backup", StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(a, "--run-folder-sync", StringComparison.OrdinalIgnoreCase));
        if (!isHeadless)
            return false;

        IsHeadlessRun = true;
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var request = ParseHeadlessArguments(e.Args, out var error);
        if (request == null)
        {
            Log.Error("Headless başlatma bağımsız değişkenleri geçersiz: {Error} Args={Args}", error, string.Join(" ", e.Args));
            Shutdown(HeadlessExitBadArguments);
            return true;
        }

        _ = RunHeadlessAsync(request, config);
        return true;
    }

    private async Task RunHeadlessAsync(HeadlessRunRequest request, ClientConfiguration config)
    {
        var exitCode = HeadlessExitFailure;
        try
        {
            var servers = ServiceProvider.GetRequiredService<ServersViewModel>();
            // As the interactive start: no run without a valid licence; the last accepted record
            // carries the run until its server-given next validation date, then the server decides.
            var licence = await ServiceProvider.GetRequiredService<LicenseService>().ValidateLicenseAsync(silent: true, preferLocal: true);
            if (!licence.IsValid || licence.License == null || !licence.License.IsActive())
            {
                Log.Error("Zamanlanmış çalışma: lisans geçerli değil, çalıştırılmadı. Kod={Code} Mesaj={Message} Görev={TaskId}", licence.ErrorCode, licence.ErrorMessage, request.SchedulerTaskId);
                SchedulerTaskPersistence.TryRecordSchedulerRunFinished(request.SchedulerTaskId, DateTime.UtcNow, true, null);
            }
            else if (request.ServerName != null)
            {
                var server = config.Servers.FirstOrDefault(s => string.Equals(s.Name, request.ServerName, StringComparison.OrdinalIgnoreCase));
                if (server == null)
                {
                    Log.Error("Zamanlanmış yedek: sunucu bulunamadı: {Server} Görev={TaskId}", request.ServerName, request.SchedulerTaskId);
                    SchedulerTaskPersistence.TryRecordSchedulerRunFinished(request.SchedulerTaskId, DateTime.UtcNow, true, null);
                }
                else
                {
                    Log.Information("Zamanlanmış yedek başlıyor: {Server} Görev={TaskId} SqlTamZorla={Force}", server.Name, request.SchedulerTaskId, request.ForceSqlFull);
                    await servers.RunSelectedServerBackupCoreAsync(
                        server,
                        autoShowProgressWindow: false,
                        schedulerTaskId: request.SchedulerTaskId,
                        forceSqlFull: request.ForceSqlFull,
                        showGlobalStatusBar: false);
                    exitCode = servers.LastServerBackupRunHadErrors ? HeadlessExitFailure : HeadlessExitSuccess;
                }
            }
            else
            {
                var job = config.FolderSyncJobs.FirstOrDefault(j => string.Equals(j.Id, request.FolderSyncJobId, StringComparison.OrdinalIgnoreCase));
                if (job == null)
                {
                    Log.Error("Zamanlanmış eşitleme: iş bulunamadı: {Job} Görev={TaskId}", request.FolderSyncJobId, request.SchedulerTaskId);
                    SchedulerTaskPersistence.TryRecordSchedulerRunFinished(request.SchedulerTaskId, DateTime.UtcNow, true, null);
                }
                else
                {
                    Log.Information("Zamanlanmış eşitleme başlıyor: {Job} Görev={TaskId}", job.Name, request.SchedulerTaskId);
                    // A failed sync throws; a finished one has recorded its scheduler result.
                    await servers.RunFolderSyncJobAsync(job, line => Log.Information("[Eşitleme] {Line}", line), CancellationToken.None, request.SchedulerTaskId);
                    exitCode = HeadlessExitSuccess;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Headless çalışma hata ile bitti.");
            if (request.FolderSyncJobId != null)
                SchedulerTaskPersistence.TryRecordSchedulerRunFinished(request.SchedulerTaskId, DateTime.UtcNow, true, null);
            exitCode = HeadlessExitFailure;
        }
        finally
        {
            SessionLogWriteQueue.Flush(TimeSpan.FromSeconds(10));
        }

        // Codes the run set itself (a busy server lock, a refused licence slot) win over the plain failure code.
        if (exitCode != HeadlessExitSuccess && Environment.ExitCode != 0)
            exitCode = Environment.ExitCode;
        Log.Information("Headless çalışma bitti. ExitCode={ExitCode}", exitCode);
        Shutdown(exitCode);
    }

    /// <summary>The Servers screen and the headless run resolve <see cref="ServersViewModel"/> with its services.</summary>
    private static void AddServersServices(IServiceCollection services)
    {
        services.AddSingleton<LicenseProfileClientService>();
        services.AddSingleton<LicenseConcurrentJobCoordinator>();
        services.AddSingleton<IMirrorAlertDashboardNotifier, MirrorAlertDashboardNotifier>();
        services.AddSingleton<Shared.Contracts.Interfaces.IMirrorAlertAutoRecoveryHandler, MirrorAlertAutoRecoveryHandler>();
        services.AddSingleton<MirrorAlertService>();
        services.AddSingleton<ServersViewModel>();
    }
}
