using System.Windows;
using BackupClient.Core.Configuration;
using BackupClient.Core.Services;
using BackupClient.Core.SqlMirror;
using BackupClient.Core.SupportDiagnostics;
using BackupClient.Network;
using BackupClient.Network.Nexus;
using BackupClient.Security;
using BackupClient.UI.Services;
using BackupClient.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Shared.Contracts.Interfaces;
using Shared.Contracts.Models;
using Shared.Logging;
using Shared.Security.Certificates;
using Shared.Security.Hashing;

namespace BackupClient.UI;

public partial class App : Application
{
    /// <summary>
    /// The container every window and page resolves its services from; set once in OnStartup.
    /// </summary>
    public static IServiceProvider ServiceProvider { get; private set; } = null!;

    /// <summary>
    /// True while the dashboard is opened straight from a provisioned installer; the dashboard then
    /// postpones its event wiring and first navigation to its Loaded handler and clears the flag.
    /// </summary>
    public static bool DeferDashboardNavigationForProvisionedStartup { get; set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SerilogConfigurator.Initialize("ControlCenter", ClientLogPath.GetLogDirectory());
        Log.Information("Control Center başlatılıyor. Sürüm={Version}", ClientApplicationVersion.GetForUpdateCheckAndDisplay());

        var config = ClientPathsLayout.LoadClientConfigurationBestEffort();
        ServiceProvider = ConfigureServices(config);
        // SQL Mirror failsafe: stale session folders (over 24 h) go once per start, off the UI thread;
        // a headless start comes at least daily while tasks are scheduled.
        _ = Task.Run(() =>
        {
            try
            {
                SqlMirrorWorkingDirectoryCleanup.RunFailsafeCleanup();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Mirror.Cleanup.Error] Başlangıç failsafe temizliği çalışmadı.");
            }
        });
        if (TryStartHeadlessRun(e, config))
            return;
        ThemeManager.ApplyFromConfiguration(config);

        try
        {
            await ServiceProvider.GetRequiredService<UiLanguageService>().InitializeAsync(config, showFirstRunPrompt: true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Arayüz dili yüklenemedi; paketli metinler kullanılıyor.");
        }

        ServiceProvider.GetRequiredService<ControlCenterCoordinatorInboundService>().EnsureStarted();
        DeferDashboardNavigationForProvisionedStartup = LicenseService.ShouldOpenDashboardFromProvisionedInstaller(out _);
        await ShowStartWindowAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            (ServiceProvider as IDisposable)?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Servisler kapatılırken hata oluştu.");
        }

        SerilogConfigurator.Shutdown();
        base.OnExit(e);
    }

    private static ServiceProvider ConfigureServices(ClientConfiguration config)
    {
        var services = new ServiceCollection();
        services.AddSingleton(config);
        services.AddSingleton<IBackupApiClient>(sp => new RestBackupApiClient(
            ClientApiServerResolver.ResolvePrimaryOrDefault(config, LicenseService.ShouldOpenDashboardFromProvisionedInstaller(out _))));
        services.AddSingleton<PasswordHasher>();
        services.AddSingleton<CertificateManager>();
        services.AddSingleton<ClientAuthService>();
        services.AddSingleton(sp => new LicenseService(
            sp.GetRequiredService<IBackupApiClient>(),
            config.ClientId ?? string.Empty,
            new NexusLicenseAuthority(NexusIntegrationService.Client)));
        services.AddSingleton<ConfigurationService>();
        services.AddSingleton<BrandingService>();
        services.AddSingleton<UiLanguageService>();
        services.AddSingleton<GlobalUiActivityService>();
        services.AddSingleton(sp => new AutoUpdateService(sp.GetRequiredService<IBackupApiClient>()));
        services.AddSingleton<IGlobalUpdateGuard, GlobalUpdateGuard>();
        services.AddSingleton<SupportPackageSendService>();
        services.AddSingleton<TicketService>();
        services.AddSingleton<ControlCenterLocalizationService>();
        services.AddSingleton<LinkedBackupAgentsStore>();
        services.AddSingleton<ControlCenterCoordinatorInboundService>();
        AddServersServices(services);
        services.AddSingleton<CloudContentCipher>();
        services.AddTransient<LinkedBackupsViewModel>();
        services.AddTransient<ChangePasswordViewModel>();
        AddShellWindows(services);
        // Every registration is checked when the container is built, so a missing dependency stops
        // the start here instead of when a page first asks for it.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }
}
