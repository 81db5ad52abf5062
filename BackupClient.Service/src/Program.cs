/*
 * Starts the worker as a Windows service. It sets up Serilog in the client log directory, logs
 * diagnostics about older services, and copies client config and scheduler task JSON from the
 * older roaming folder to the primary root. It then builds and runs the generic host until the
 * service stops. The host registers security, compression, configuration, API, license,
 * notification, scheduling and backup engine singletons, plus the Worker hosted service that
 * drives them.
 */
using BackupClient.BackupEngine.Engine;
using BackupClient.Core.Configuration;
using BackupClient.Core.Installation;
using BackupClient.Core.Notifications;
using BackupClient.Core.Orchestration;
using BackupClient.Core.Scheduling;
using BackupClient.Core.Services;
using BackupClient.Network;
using BackupClient.Network.Nexus;
using BackupClient.Network.Throttling;
using BackupClient.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using Shared.Logging;

namespace BackupClient.Service;

public class Program
{
    public static void Main(string[] args)
    {
        // Logging is set up first so that the migration and host startup messages below are
        // captured in the log directory.
        var logDir = ClientLogPath.GetLogDirectory();
        SerilogConfigurator.Initialize("BackupPlatform-ClientWorker", logDir);
        ServiceMigrationDiagnostics.LogLegacyControlCenterServicesIfPresent();
        // The migration is logged only when the call reports success and at least one of the two
        // files was copied.
        if (ClientPathsLayout.TryMigrateProcessRoamingJsonToPrimaryRoot(out var migCfg, out var migTasks)
            && (migCfg || migTasks))
        {
            Log.Information("Önceki AppData\\Roaming\\BackupPlatform yolundan birincil köke kopyalandı: client_config={Cfg}, scheduler_tasks={Tasks}", migCfg, migTasks);
            SchedulerDiagnosticsLog.Append(
                "RoamingMigrate",
                $"client_config={migCfg} scheduler_tasks={migTasks} primaryRoot={Shared.Contracts.Models.AbClientPaths.AppDataAbRoot()}");
        }

        try
        {
            // Run blocks until the host stops; the finally block shuts Serilog down even if
            // building or running the host throws.
            CreateHostBuilder(args).Build().Run();
        }
        finally
        {
            SerilogConfigurator.Shutdown();
        }
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService(options =>
            {
                // This is the service name the host runs under when started as a Windows service.
                options.ServiceName = "JalriDexControlCenterService";
            })
            .ConfigureServices((hostContext, services) =>
            {
                services.AddSingleton<Shared.Security.Hashing.PasswordHasher>();
                services.AddSingleton<Shared.Security.Certificates.CertificateManager>();
                services.AddSingleton<IEncryptionService, Shared.Security.Encryption.AesEncryptionService>();
                services.AddSingleton<IIntegrityService, Shared.Security.Integrity.HmacIntegrityService>();
                services.AddSingleton<ICompressionService, GZipCompressionService>();
                // The configuration is loaded once, on first resolution, and the same instance is
                // shared by every singleton that reads it.
                services.AddSingleton<ClientConfiguration>(_ => ClientPathsLayout.LoadClientConfigurationBestEffort());
                services.AddSingleton<ClientAuthService>();
                services.AddSingleton<IBackupApiClient>(sp =>
                {
                    var config = sp.GetRequiredService<ClientConfiguration>();
                    // The dashboard fallback flag is computed before the resolver runs and is
                    // passed both to the resolver and to the API client.
                    var dashboardFallback = LicenseService.ShouldOpenDashboardFromProvisionedInstaller(out var resolveMessage);
                    // Filled in by the resolver through out; it is only used after the resolver
                    // reports success.
                    ServerConnection server = default!;
                    // If no central server can be resolved, the process exits with code 3 the
                    // first time IBackupApiClient is requested from the container.
                    if (!ClientApiServerResolver.TryResolveCentralApiServer(config, dashboardFallback, out server, out resolveMessage))
                    {
                        Log.Fatal("ApiBaseUrl.Resolve failed: merkez sunucu adresi bulunamadı (Windows hizmeti).");
                        Environment.Exit(3);
                        throw new InvalidOperationException("Merkez sunucu adresi bulunamadı.");
                    }

                    return new RestBackupApiClient(server, null, null, dashboardFallback);
                });
                services.AddSingleton(sp =>
                {
                    var api = sp.GetRequiredService<IBackupApiClient>();
                    var config = sp.GetRequiredService<ClientConfiguration>();
                    // Without a ClientId the machine id falls back to the machine name; for
                    // example, PC01 gives "unregistered-PC01".
                    var machineId = string.IsNullOrWhiteSpace(config.ClientId)
                        ? "unregistered-" + Environment.MachineName
                        : config.ClientId;
                    return new LicenseService(api, machineId, new NexusLicenseAuthority(new NexusControlClient()));
                });
                services.AddSingleton<INotificationService>(sp => new EmailNotificationService(sp.GetRequiredService<ClientConfiguration>().SmtpSettings));
                services.AddSingleton<BackupScheduler>();
                services.AddSingleton<BackupOrchestrator>();
                services.AddSingleton<ChunkProcessor>();
                services.AddSingleton<ManifestManager>();
                services.AddSingleton<IncrementalBackupEngine>();
                // BandwidthLimitKbps is read once, when the throttler is first resolved; later
                // configuration changes do not reach it.
                services.AddSingleton(sp => new BandwidthThrottler(sp.GetRequiredService<ClientConfiguration>().BandwidthLimitKbps));
                // The host starts Worker after the container is built, and Worker is what first
                // pulls these singletons.
                services.AddHostedService<Worker>();
            });
}
